/*
 * On each event, loads the room named RoomName through RoomManager; requests made while a room
 * load is in progress or with an empty name are dropped, not queued.
 */
using MileRel.OnEvent;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class LoadRoomOnEvent : MileRel.OnEvent.OnEvent
    {
        [HideInInspector]
        public string RoomName;

        public override void OnEventFunc(EventData data)
        {
            LoadRoom();
        }

        public void LoadRoom()
        {
            if (RoomManager.IsRoomBeingLoaded || string.IsNullOrEmpty(RoomName))
            {
                return;
            }
            RoomManager.LoadRoom(RoomName);
        }
    }
}
