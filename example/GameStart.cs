using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.SingletonScriptableObject;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;

namespace MileRel.Example
{
    /// <summary>
    /// The host's part of the start: the first scene's object with BootstrapGame, the assets the start
    /// loads from the catalogue, and frames until the startup scene is loaded.
    /// </summary>
    public static class GameStart
    {
        public const string StartupScene = "StartupScene";

        /// <summary>Boots the game once; returns the steps seen, in order, or throws when it stalls.</summary>
        public static List<string> Boot(int maxFrames = 3000)
        {
            var steps = new List<string>();
            RegisterAssets();
            SceneManager.sceneLoaded += (scene, mode) => steps.Add($"scene loaded: {scene.name}");

            var bootstrap = new GameObject("Bootstrap");
            bootstrap.SetActive(false);
            var game = bootstrap.AddComponent<BootstrapGame>();
            game.startupScene = new AssetReference(StartupScene);
            game.bootstrapLoadingIndicator = new GameObject("LoadingIndicator");
            bootstrap.SetActive(true);

            Game.WhenGameSessionIsReady((s, e) => steps.Add("session ready"));
            Game.WhenGameIsReadyToLoad((s, e) =>
            {
                steps.Add("ready to load");
                EventSystem.Connect(Game.GameSession, "SettingsLoaded", () => steps.Add("settings loaded"));
            });
            Game.WhenGameEventHandlerIsReady((s, e) => steps.Add("handler ready"));

            if (!Host.RunUntil(() => { System.Threading.Thread.Sleep(1); return !bootstrap && SceneManager.GetActiveScene().name == StartupScene; }, maxFrames))
                throw new TimeoutException("The start stalled after: " + string.Join(", ", steps));
            return steps;
        }

        /// <summary>Fills the catalogue with what the start loads; returns the GameSession asset.</summary>
        public static GameObject RegisterAssets()
        {
            var session = Host.NewAsset("GameSession");
            Addressables.Register("GameSession", session);

            // The settings file names the settings assets by their address, which SaveGameManager loads.
            var settings = new List<ScriptableObject>();
            // The English locale the game offers (GameGlobals) and selects (TextSettings), with its string table.
            var table = ScriptableObject.CreateInstance<StringTable>();
            table.LocaleIdentifier = new LocaleIdentifier("en");
            table.TableCollectionName = "Dialogue";
            LocalizationSettings.AddTable(table);
            var english = ScriptableObject.CreateInstance<LocaleSettings>();
            english.DisplayName = "English";
            english.LocalizationTable = table;
            foreach (var type in typeof(BootstrapGame).Assembly.GetTypes().Where(IsSingletonAsset))
            {
                var asset = ScriptableObject.CreateInstance(type);
                // Their asset files hold these fields; GameGlobals reads its locales when enabled, so it is a loaded copy.
                if (asset is GameGlobals)
                {
                    typeof(GameGlobals).GetField("availableLocales", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(asset, new[] { english });
                    asset = ScriptableObject.Instantiate(asset);
                }
                if (asset is TextSettings) JsonUtility.FromJsonOverwrite("{\"currentLocale\":{\"m_Code\":\"en\"}}", asset);
                asset.name = type.Name;
                bool isSetting = asset is AudioSettings || asset is TextSettings || asset is GraphicsSettings || asset is ColorSettings;
                Addressables.Register(isSetting ? $"Assets/Addressable/ScriptableObjects/Settings/{type.Name}.asset" : type.Name, asset);
                if (isSetting) settings.Add(asset);
            }

            var handler = Host.NewAsset("GameEventHandler");
            handler.AddComponent<GameEventHandler>();
            handler.AddComponent<DontDestroyOnLoad>();
            handler.AddComponent<Settings>().SettingsList.AddRange(settings);
            handler.AddComponent<SaveGameManager>();
            Addressables.Register("GameEventHandler", handler);

            Host.RegisterScene(StartupScene, Host.NewAsset("StartupSceneRoot"));
            return session;
        }

        static bool IsSingletonAsset(Type type)
        {
            if (type.IsAbstract) return false;
            for (var t = type.BaseType; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(SingletonScriptableObject<>)) return true;
            return false;
        }
    }
}
