using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Yarn;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Loads rooms, disabling all that are not current.
    /// </summary>
    public class RoomLoader : MonoBehaviour
    {
        /// <summary>
        /// Switches between instantiated rooms by fading out, swapping the active room and fading
        /// back in, with room events sent at each step.
        /// </summary>
        public static RoomLoader Instance { get; set; } = null;
        public static Room CurrentRoom { get; private set; } = null;

        public Room StartingRoom;

        public bool AreRoomsLoading { get; private set; }

        /// <summary>
        /// A static list of rooms that is populated with which rooms have been loaded.
        /// </summary>
        private static List<Room> LoadedRooms = new List<Room>();

        private void Awake()
        {
            Instance = this;

            // We don't need to remove them from LoadedRooms because these will all be destroyed on scene load.
            LoadedRooms.Clear();

            if(RoomManager.Instance.SceneToRoomsMap.TryGetValue(gameObject.scene.name, out RoomDatabase.RoomList rooms))
            {
                AreRoomsLoading = true;
                // Room loading runs as a coroutine; until OnRoomsLoaded runs, LoadRoomFromList
                // defers through the RoomsLoaded event.
                StartCoroutine(rooms.InstantiateAllRooms(OnRoomsLoaded));
            }
        }

        private void OnRoomsLoaded(Room[] rooms)
        {
            foreach (Room room in rooms)
            {
                // Null checks because the addressable might have been null.
                if (room)
                {
                    // Make sure the room is zeroed out after instantiation.
                    room.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                    // Remove the "(Clone)" from the instantiation.
                    room.name = room.name.Remove(room.name.Length - "(Clone)".Length);
                    // Disable all rooms that are not current
                    if (room.Name != RoomManager.CurrentRoomName || Application.isEditor)
                    {
                        // Diable room that will be loaded by other means.
                        room.gameObject.SetActive(false);
                    }
                    else
                    {
                        CurrentRoom = room;
                        // Make sure current game object is enabled
                        room.gameObject.SetActive(true);
                    }
                    
                    LoadedRooms.Add(room);
                }
            }

            AreRoomsLoading = false;
            // Sent before the starting room loads, so anything waiting in LoadRoomFromList runs
            // first and can set CurrentRoom, which then stops LoadStartingRoom.
            EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.RoomsLoaded);

            LoadFirstRoom();
        }

        private void LoadFirstRoom()
        {
            // Loads now if the UI is set up; otherwise waits for the UIInitialized event.
            if (UIVisibilityController.UIInitialized)
            {
                LoadStartingRoom();
            }
            else
            {
                EventRoutine
                .Create(
                    Game.GameSession,
                    GameSessionEvents.UIInitialized,
                    LoadStartingRoom,
                    false);
            }
        }

        private void LoadStartingRoom()
        {
            // Each check keeps the starting room from replacing a room that a save, another room
            // load or dialogue already sets up.
            if(StartingRoom 
                && !SaveGameManager.LoadingGame // Don't start a fresh game if a save game is being continued.
                && !CurrentRoom 
                && !RoomManager.IsRoomBeingLoaded
                && !DialogueManager.IsDialogueLoading)
            {
                RoomManager.LoadRoom(StartingRoom.Name);
            }
        }

        /// <summary>
        /// Quick and dirty way of loading a room.
        /// </summary>
        public static void LoadRoomFromList(string roomName, System.Action onRoomEnabled = null)
        {
            // If rooms are loading, the loaded rooms list might be empty right now.
            if (Instance.AreRoomsLoading)
            {
                // Wait until rooms are loaded before attempting to load the room from the list.
                EventRoutine.Create(
                    Game.GameSession,
                    GameSessionEvents.RoomsLoaded,
                    () => 
                    {
                        LoadRoomInternal(roomName, onRoomEnabled);
                    }, false);
            }
            else
            {
                LoadRoomInternal(roomName, onRoomEnabled);
            }
        }

        /// <summary>
        /// Matches on ConstantIdentifier and does nothing when no room matches.
        /// </summary>
        private static void LoadRoomInternal(string roomName, System.Action onRoomEnabled = null)
        {
            foreach (Room room in LoadedRooms)
            {
                if (room.ConstantIdentifier == roomName)
                {
                    EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.UIOff);

                    // Fades out only when a room is already showing; the first load swaps rooms at
                    // once.
                    if (CurrentRoom)
                    {
                        // Fade out before disabling current room
                        EventRoutine.Create(
                            Game.GameSession,
                            GameSessionEvents.FadeOutDone,
                            () =>
                            {
                                OnFadeOutDone(room, onRoomEnabled);
                            },
                            false
                        );

                        // Start the fade out
                        EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.FadeOut);
                    }
                    else
                    {
                        OnFadeOutDone(room, onRoomEnabled);
                    }
                }
            }
        }

        private static void OnFadeOutDone(Room room, System.Action onRoomEnabled = null)
        {
            if (CurrentRoom)
            {
                // Dispatch room exit events before disabling rooms.
                EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.RoomExit);
                EventSystem.DispatchEvent(CurrentRoom.gameObject, GameSessionEvents.RoomExit);
                CurrentRoom.gameObject.SetActive(false);
            }

            CurrentRoom = room;
            CurrentRoom.gameObject.SetActive(true);
            // Runs after the new room is active and before the Yarn variable and PreRoomLoaded
            // events.
            onRoomEnabled?.Invoke();

            VariableStorage.SetVariable("$CurrentRoom", new global::Yarn.Value(CurrentRoom.Name), false);

            EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.PreRoomLoaded, new EventData<Room>(room));
            EventSystem.DispatchEvent(room.gameObject, GameSessionEvents.PreRoomLoaded);
            // Dispatch OnRoomLoaded after fade in completes
            EventRoutine.Create(
                Game.GameSession, 
                GameSessionEvents.FadeInDone, 
                () => 
                {
                    // Turns the UI back on only if it was on before and dialogue is still running.
                    if (UIVisibilityController.WasUIOn && DialogueManager.Instance.IsDialogueRunning)
                    {
                        EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.UIOn);
                    }

                    // The room may have been destroyed before the fade in finishes.
                    if (room)
                    {
                        EventSystem.DispatchEvent(room.gameObject, GameSessionEvents.RoomLoaded);
                        EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.RoomLoaded, new EventData<Room>(room));
                        EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.PostRoomLoaded);
                    }
                }, 
                false
            );

            // Start fading In
            Instance.StartCoroutine(WaitForFadeIn());
        }

        /// <summary>
        /// Wait for all assets to be loaded before fading in.
        /// </summary>
        private static IEnumerator WaitForFadeIn()
        {
            // Checked once per frame, so the fade in waits at least until assets finish loading.
            while (AssetManager.AreAssetsLoading)
            {
                yield return null;
            }

            EventSystem.DispatchEvent(Game.GameSession, GameSessionEvents.FadeIn);
        }
    }
}
