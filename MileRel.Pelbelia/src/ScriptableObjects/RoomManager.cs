/*
 * Loads rooms by name, using AssetManager's room database to find the scene that holds each room.
 * LoadRoom places the room at once when its scene is already active; otherwise it fades out, loads
 * the scene through Addressables and activates it. The steps are coordinated through game-session
 * events: "FadeOut" is sent, a "FadeOutDone" reply sets IsFadedOut, and LoadScene waits on that
 * flag. LoadScene then reports "Loading" progress, sends "PreSceneActivate", activates the scene,
 * waits for RoomLoader and finally sends "NewSceneLoaded". Loading a saved game sets ReloadScene,
 * so the scene is loaded again even when it is already active.
 */
using MileRel.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Component = UnityEngine.Component;
using Debug = UnityEngine.Debug;
using HideInInspector = UnityEngine.HideInInspector;
using Object = UnityEngine.Object;
using Scene = UnityEngine.SceneManagement.Scene;
using SerializeField = UnityEngine.SerializeField;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [CreateAssetMenu(fileName = "RoomManager", menuName = "Settings/RoomManager", order = 3)]
    public class RoomManager : SingletonScriptableObject<RoomManager>, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Set as soon as the room name is found in the map, before its scene or room has finished
        /// loading.
        /// </summary>
        public static string CurrentRoomName;

        /// <summary>
        /// Forces one full scene load even when the target scene is already active; it is cleared
        /// as soon as that load starts.
        /// </summary>
        private bool ReloadScene;

        /// <summary>
        /// Set by the "FadeOutDone" routine and cleared once the new scene's rooms are ready, so
        /// each scene load waits for its own fade.
        /// </summary>
        private static bool IsFadedOut;

        /// <summary>
        /// True from the start of LoadRoom until RoomLoader's completion callback runs or the room
        /// name is unknown; if no RoomLoader exists when the scene finishes, it stays true.
        /// </summary>
        public static bool IsRoomBeingLoaded { get; private set; } = false;

        public Scene CurrentScene => SceneManager.GetActiveScene();

        public Dictionary<string, string> RoomToSceneMap =>
            SingletonScriptableObject<AssetManager>.Instance.Rooms.RoomToSceneMap;

        public Dictionary<string, RoomDatabase.RoomList> SceneToRoomsMap =>
            SingletonScriptableObject<AssetManager>.Instance.Rooms.SceneToRoomsMap;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Every change of active scene sends "SceneChanged", deferred until the game session
            // is ready.
            SceneManager.activeSceneChanged += OnSceneChanged;
        }


        protected override void OnSetAsInstance()
        {
            base.OnSetAsInstance();

            // Registers the handler of the singleton instance, and only once this asset has become
            // that instance.
            Game.GameSession.Connect("GameLoaded", Instance.OnGameLoaded);
        }

        private void OnGameLoaded(EventData eventData)
        {
            // The "GameLoaded" payload carries the save file info, whose room info names the room
            // to return to.
            var saveData = (SaveGameManager.SaveFileInfo)(eventData as EventData<SaveGameManager.SaveFileInfo>);
            ReloadScene = true;
            LoadRoom(saveData.RoomInfoData.CurrentRoomName);
        }

        private void OnSceneChanged(Scene previousScene, Scene newScene)
        {
            Game.WhenGameSessionIsReady((s, e) => { Game.GameSession.DispatchEventNextTwoFrames("SceneChanged"); });
        }

        public void Reload()
        {
            SingletonScriptableObject<AssetManager>.Instance.Rooms.ReloadDatabase();
        }

        public void LoadRoomInstance(string roomName)
        {
            LoadRoom(roomName);
        }

        public void LoadRoomInstance(Room room)
        {
            LoadRoom(room.Name);
        }

        public static void LoadRoom(string roomName)
        {
            IsRoomBeingLoaded = true;
            if (Instance.RoomToSceneMap.TryGetValue(roomName, out string sceneName))
            {
                Debug.Log($"Loading room: {roomName}");
                CurrentRoomName = roomName;
                // Example: if "Town" is active and the room maps to "Town", only the room is
                // placed; if it maps to "Cave", or a save was just loaded, the whole scene is
                // loaded.
                if (sceneName != Instance.CurrentScene.name || Instance.ReloadScene)
                {
                    Instance.ReloadScene = false;
                    // The routine is registered before "FadeOut" is sent, so a "FadeOutDone" sent
                    // in response to it is still caught.
                    EventRoutine.Create(Game.GameSession, "FadeOutDone",
                        () =>
                        {
                            IsFadedOut = true;
                            EventSystem.DispatchEvent(Game.GameSession, "StartSceneLoad");
                        }, false);
                    EventSystem.DispatchEvent(Game.GameSession, "FadeOut");
                    // Loading starts at once on a global coroutine while the fade runs; activation
                    // waits until IsFadedOut is set.
                    Game.StartGlobalCoroutine(LoadScene(sceneName, roomName));
                }
                else
                    OnSceneFinishedLoading(roomName);
            }
            else
            {
                Debug.LogWarning($"Could not find room with name: {roomName}");
                IsRoomBeingLoaded = false;
            }
        }


        private static IEnumerator LoadScene(string scene, string roomName)
        {
            // The scene is loaded without activation, so it can load during the fade and is only
            // switched in by ActivateAsync below.
            var async = Addressables.LoadSceneAsync(scene, LoadSceneMode.Single, false);

            yield return new WaitUntil(() => IsFadedOut);

            while (!async.IsDone)
            {
                // Scene loading fills the first third of the progress bar: at 50% complete the
                // reported value is 0.165.
                EventSystem.DispatchEvent(Game.GameSession, "Loading", new FloatEvent(async.PercentComplete * 0.33f));
                yield return null;
            }

            EventSystem.DispatchEvent(Game.GameSession, "PreSceneActivate");

            var activateOp = async.Result.ActivateAsync();
            yield return activateOp;
            // The activated scene supplies RoomLoader; this waits for it to exist and then for its
            // rooms to finish loading.
            while (!RoomLoader.Instance)
            {
                yield return null;
            }
            while (RoomLoader.Instance.AreRoomsLoading)
            {
                yield return null;
            }
            // Reset so the next scene load waits for a new fade-out.
            IsFadedOut = false;
            OnSceneFinishedLoading(roomName);
            Game.GameSession.DispatchEventNextTwoFrames("NewSceneLoaded");
        }

        private static void OnSceneFinishedLoading(string roomName)
        {
            // Runs on every room load, including a room change that stays in the same scene.
            Resources.UnloadUnusedAssets();
            if (RoomLoader.Instance)
            {
                // The room counts as loaded only when RoomLoader calls back.
                RoomLoader.LoadRoomFromList(roomName, () => { IsRoomBeingLoaded = false;
                });
            }
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
        }
    }
}
