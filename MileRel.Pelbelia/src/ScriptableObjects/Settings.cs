/*
 * Keeps game-wide setting state on a MonoBehaviour singleton. In Awake it saves the JSON of each
 * listed setting asset as its default, so "ResetSettings" can restore it. Once Yarn text has
 * loaded, Start fills static maps of characters and shops from Addressable assets: characters
 * first, then shops (followed by "AllShopsLoaded"), then dates, and "AllCharactersLoaded" is sent
 * last. Character lookups go through GetCharacterSettings by Yarn initials. It also adds up
 * unscaled playtime and, when destroyed, sends an analytics event about renamed characters at most
 * once per game version.
 */
using MileRel.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Versioning;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using FileHelpers;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Analytics;
using UnityEngine.InputSystem.UI;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Scene = UnityEngine.SceneManagement.Scene;

using Component = UnityEngine.Component;
using Debug = UnityEngine.Debug;
using Missing = System.Reflection.Missing;
using SerializeField = UnityEngine.SerializeField;


namespace MileRel.Pelbelia.ScriptableObjects
{
    public class Settings : MonoBehaviour
    {
        public static Settings Instance;

        [field:SerializeField] public List<ScriptableObject> NonSerializedSettingsList { get; private set; } = new List<ScriptableObject>();

        public List<ScriptableObject> SettingsList = new List<ScriptableObject>();
        /// <summary>
        /// JSON of each SettingsList asset as it was in Awake; ResetSetting restores from this.
        /// </summary>
        private Dictionary<ScriptableObject, string> DefaultSettingsList;

        public static Dictionary<string, ItemShop> ShopMap = new Dictionary<string, ItemShop>();
        /// <summary>
        /// Keyed by Yarn initials and static, so it is shared by every instance and cleared each
        /// time loading starts.
        /// </summary>
        private static Dictionary<string, CharacterSettings> CharacterMap = new Dictionary<string, CharacterSettings>();

        public static Dictionary<string, CharacterSettings>.ValueCollection CharacterList => CharacterMap.Values;
        public static float TotalPlaytime { get; private set; }

        public void Awake()
        {
            Instance = this;
            DefaultSettingsList = new Dictionary<ScriptableObject, string>(SettingsList.Count);
            foreach (var setting in SettingsList)
            {
                // Assets added to SettingsList after Awake have no snapshot, and ResetSetting
                // leaves them unchanged.
                DefaultSettingsList.Add(setting, JsonUtility.ToJson(setting));
            }

            Game.GameSession.Connect("ResetSettings", OnResetAllSettings);
            Game.GameSession.Connect("ResetVariables", OnResetAllCharacters);
        }

        private void Start()
        {
            StartCoroutine(LoadCharactersAndDates());
        }

        private IEnumerator LoadCharactersAndDates()
        {
            while (DialogueManager.IsYarnTextLoading)
            {
                yield return null;
            }

            CharacterMap.Clear();

            // Starts empty so the loop below does nothing if the load routine gives no result.
            AsyncOperationHandle<CharacterSettings>[] characters = new AsyncOperationHandle<CharacterSettings>[] { };

            yield return StartCoroutine(SingletonScriptableObject<AssetManager>.Instance.Characters.LoadAllAssetsRoutine((AsyncOperationHandle<CharacterSettings>[] o) => { characters = o; }));

            foreach (var character in characters)
            {
                CharacterSettings current = character.Result;
                // When two characters share initials the first one loaded is kept and the others
                // are only logged.
                if (!CharacterMap.ContainsKey(current.YarnInitials))
                {
                    CharacterMap.Add(current.YarnInitials, current);
                }
                else
                {
                    Debug.LogWarning(string.Format("Multiple instances of character with initials: {0}", current.YarnInitials));
                }
            }

            AsyncOperationHandle<ItemShop>[] shops = new AsyncOperationHandle<ItemShop>[] { };

            yield return StartCoroutine(SingletonScriptableObject<AssetManager>.Instance.Shops.LoadAllAssetsRoutine((AsyncOperationHandle<ItemShop>[] o) => { shops = o; }));

            foreach (var shop in shops)
            {
                ItemShop current = shop.Result;
                // A later shop with the same identifier replaces the earlier one in ShopMap, but
                // each loaded shop is still passed to InventoryManager.
                ShopMap[current.ConstantIdentifier] = current;
                InventoryManager.AddShop(current);
            }

            EventSystem.DispatchEvent(Game.GameSession, "AllShopsLoaded");
            AsyncOperationHandle<DateInfo>[] dates = new AsyncOperationHandle<DateInfo>[] { };

            yield return StartCoroutine(SingletonScriptableObject<AssetManager>.Instance.Dates.LoadAllAssetsRoutine(((AsyncOperationHandle<DateInfo>[] o) => { dates = o; })));

            foreach (var dateInfo in dates)
            {
                // Runs only after CharacterMap is filled, so dates are filled once every character
                // is in the map.
                dateInfo.Result.FillCharacterDates();
            }

            EventSystem.DispatchEvent(Game.GameSession, "AllCharactersLoaded");
        }

        private void OnResetAllCharacters(EventData obj)
        {
            ResetAllCharacters();
        }

        public static CharacterSettings GetCharacterSettings(string yarnInitials)
        {
            // Null initials return null without logging a warning.
            if (yarnInitials == null)
            {
                return null;
            }
            CharacterSettings character = null;
            // "CC" stands for whichever character the Yarn variable CurrentCharacter names; if
            // that variable is not set, "CC" is looked up as it is.
            if (yarnInitials == "CC" && VariableStorage.TryGetVariable("CurrentCharacter", out global::Yarn.Value currentYarnInitials))
            {
                yarnInitials = currentYarnInitials.AsString;
            }
            CharacterMap.TryGetValue(yarnInitials, out character);
            if (character == null)
            {
                // A missing character logs every known key and returns null; callers must handle
                // null.
                Debug.LogWarning(String.Format("Character not found: {0}\nAvailable characters: \n{1}\n", yarnInitials, String.Join("\n", CharacterMap.Keys)));
            }
            return character;
        }

        private void ResetSetting(ScriptableObject setting)
        {
            if (!DefaultSettingsList.TryGetValue(setting, out string rawJson))
                return;

            JsonUtility.FromJsonOverwrite(rawJson, setting);
        }

        private void OnResetAllSettings(EventData data)
        {
            ResetAllSettings();
            ResetAllCharacterNames();
            ResetLabels();
        }

        private void Update()
        {
            // Static and based on unscaled time, so it counts across the session and ignores the
            // time scale.
            TotalPlaytime += Time.unscaledDeltaTime;
        }

        private void ResetAllSettings()
        {
            foreach (var setting in SettingsList)
            {
                ResetSetting(setting);
            }
            EventSystem.DispatchEvent(Game.GameSession, "SettingsLoaded");
        }

        private void ResetAllCharacters()
        {
            foreach (var charSettings in CharacterMap.Values)
            {
                charSettings.ResetToDefault();
            }
            EventSystem.DispatchEvent(Game.GameSession, "CharactersLoaded");
        }

        void ResetAllCharacterNames()
        {
            foreach (var charSettings in CharacterMap.Values)
            {
                charSettings.ResetNamesToDefault();
            }
            EventSystem.DispatchEvent(Game.GameSession, "CharacterNamesLoaded");
        }

        void ResetLabels()
        {
            SingletonScriptableObject<GameGlobals>.Instance.ResetToDefault();
        }

        void OnDestroy()
        {
            CollectFirstTimeData();
        }

        static void CollectFirstTimeData()
        {
            // Less than 180 seconds (three minutes) of playtime sends nothing.
            if (TotalPlaytime < 180)
            {
                return;
            }

            // If the version was never stored, it defaults to Zero, so the first session with
            // enough playtime sends the event.
            if ((UnityApplicationVersion)PlayerPrefs.GetString("LastCollectedVersion", UnityApplicationVersion.Zero.ToString()) < GameGlobals.CurrentVersion)
            {
                SendNameChangedEvents();

                // Storing the current version means later sessions on the same version skip the
                // event.
                PlayerPrefs.SetString("LastCollectedVersion", GameGlobals.CurrentVersion);
                PlayerPrefs.Save();
            }
        }

        public static void SendNameChangedEvents()
        {
            List<CharacterSettings> list = new(6);
            list.Add(GetCharacterSettings("TS"));
            list.Add(GetCharacterSettings("RD"));
            list.Add(GetCharacterSettings("PP"));
            list.Add(GetCharacterSettings("RY"));
            list.Add(GetCharacterSettings("FS"));
            list.Add(GetCharacterSettings("AJ"));
            var analyticData = new Dictionary<string, object>();
            bool isAny = false;
            foreach (var character in list)
            {
                // Characters not found are left out of the data, but "any" and "version" are
                // always sent.
                if (character)
                {
                    analyticData[character.YarnInitials] = character.HasBeenRenamed;
                    if (character.HasBeenRenamed)
                    {
                        isAny = true;
                    }
                }
            }
            analyticData["any"] = isAny;
            analyticData["version"] = GameGlobals.CurrentVersion;

            Analytics.CustomEvent("Names_Changed", analyticData);
        }
    }
}
