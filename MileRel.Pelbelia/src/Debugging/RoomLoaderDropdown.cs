/*
 * Drives two debug dropdowns, one listing scenes and one listing the rooms in the chosen scene,
 * from RoomManager's scene-to-room map, and loads the chosen room on request. Changing the scene
 * refills the room list through the onValueChanged listener. Room-load and reset events from the
 * game session move both selections to match. Index 0 of each dropdown is always a placeholder
 * entry.
 */
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using static MileRel.Pelbelia.ScriptableObjects.RoomDatabase;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MileRel.Pelbelia.Debugging
{
    public class RoomLoaderDropdown : MonoBehaviour
    {
        public TMP_Dropdown SceneDropdown;
        public TMP_Dropdown RoomDropdown;


        void Start()
        {
            // Rooms are filled after scenes because FillRoomsDropdown reads the scene selection.
            // The listener is added afterwards, so this first fill has to be done by hand.
            FillSceneDropdown();
            FillRoomsDropdown();

            SceneDropdown.onValueChanged.AddListener(UpdateRooms);

			EventSystem.Connect(Game.GameSession, "PreRoomLoaded", OnRoomLoaded);
			EventSystem.Connect(Game.GameSession, "ResetState", OnResetData);
		}

		private void OnResetData(EventData obj)
		{
			SceneDropdown.value = 0;
			RoomDropdown.value = 0;
		}

		private void OnRoomLoaded(EventData obj)
		{
			Room room = (Room)(obj as EventData<Room>);
			// The scene is updated first because changing its value refills the room options, so
			// UpdateRoom then searches the new scene's rooms.
			UpdateScene();
			UpdateRoom(room.Name);
		}

		void UpdateRooms(int val)
        {
            FillRoomsDropdown();
        }

		void UpdateScene()
		{
			string sceneName = SceneManager.GetActiveScene().name;
			// A matching caption means the right option is already shown, so the value is left
			// alone and no refill is triggered.
			if (sceneName == SceneDropdown.captionText.text) return;
			TMP_Dropdown.OptionData optionData;
			int i;
			for (i = 0; i < SceneDropdown.options.Count; i++)
			{
				optionData = SceneDropdown.options[i];
				if (sceneName == optionData.text)
				{
					break;
				}
			}
			SceneDropdown.value = i;
		}
		void UpdateRoom(string roomName)
		{
			if (roomName == RoomDropdown.captionText.text) return;
			TMP_Dropdown.OptionData optionData;
			int i;
			for (i = 0; i < RoomDropdown.options.Count; i++)
			{
				optionData = RoomDropdown.options[i];
				if (roomName == optionData.text)
				{
					break;
				}
			}
			RoomDropdown.value = i;
		}
		void FillSceneDropdown()
        {
            SceneDropdown.ClearOptions();
            Dictionary<string, RoomList>.KeyCollection scenes = RoomManager.Instance.SceneToRoomsMap.Keys;
            // Options are offset by one for the placeholder: keys A and B with active scene B give
            // [placeholder, A, B] and value 2. An active scene that is not in the map leaves the
            // value at 0.
            List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>(scenes.Count + 1);
            data.Add(new TMP_Dropdown.OptionData("No Scene Selected"));
            string activeScene = SceneManager.GetActiveScene().name;
            int i = 1;
            int activeSceneValue = 0;
            foreach (string scene in scenes)
            {
                data.Add(new TMP_Dropdown.OptionData(scene));
                if (activeScene == scene) activeSceneValue= i;
                i++;
            }
            SceneDropdown.options = data;
            SceneDropdown.value = activeSceneValue;
        }
        void FillRoomsDropdown()
        {
            RoomDropdown.ClearOptions();
            TMP_Dropdown.OptionData noneSelected = new TMP_Dropdown.OptionData("No Room Selected");
            // With no scene chosen, the room list holds only its placeholder.
            if (SceneDropdown.value == 0)
            {
                RoomDropdown.AddOptions(new List<TMP_Dropdown.OptionData> { noneSelected });
                RoomDropdown.value = 0;
                return;
            }

            RoomManager.Instance.SceneToRoomsMap.TryGetValue(SceneDropdown.options[SceneDropdown.value].text, out RoomList rooms);
            List<TMP_Dropdown.OptionData> data = new List<TMP_Dropdown.OptionData>(rooms.Count + 1);
            data.Add(noneSelected);
            string curRoom = RoomManager.CurrentRoomName;
            int i = 1;
            int curRoomValue = 0;
            foreach (string room in rooms)
            {
                data.Add(new TMP_Dropdown.OptionData(room));
                if(curRoom == room) curRoomValue = i;
                i++;
            }
            RoomDropdown.options = data;
            RoomDropdown.value = curRoomValue;
        }

        public void LoadSelectedRoom()
        {
            // Dispatched before the load starts, so listeners hear about the debug load first. The
            // room is chosen by the text of the option currently shown.
            EventSystem.DispatchEvent(Game.GameSession, "DebugRoomLoaded");
            RoomManager.LoadRoom(RoomDropdown.captionText.text);
        }
    }
}
