/*
 * Listens for mouse-up-as-button by default. When clicked, it fires the Yarn trigger registered
 * under its tag, or falls back to the inherited UnityEvent behavior when no trigger exists.
 */
using MileRel.GameSession;
using MileRel.OnEvent;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class InteractiveTrigger : CallUnityEventOnEvent
    {
        [SerializeField]
        [HideInInspector]
        private string TriggerTag_;

        public InteractiveTrigger()
        {
            // Default event name for the inherited listener.
            this.listenEventName = "Mouse/MouseUpAsButton";
        }

        public string TriggerTag
        {
            get
            {
                // Built once from the object name, prefixed with the parent Room's Name and an
                // underscore, then cached in the serialized field. Example: object Door under room
                // Hall gives Hall_Door.
                if (string.IsNullOrEmpty(TriggerTag_))
                {
                    string name = gameObject.name;
                    var room = GetComponentInParent<Room>();
                    if (room)
                    {
                        name = room.Name + "_" + name;
                    }
                    TriggerTag_ = name;
                }
                return TriggerTag_;
            }
            set => TriggerTag_ = value;
        }

        public override void OnEventFunc(EventData data)
        {
            // A matching Yarn trigger replaces the base behavior rather than adding to it.
            if (CommandHandler.TryGetYarnTrigger(TriggerTag, out CommandHandler.YarnTrigger yarnTrigger))
            {
                yarnTrigger.Trigger();
            }
            else
            {
                base.OnEventFunc(data);
            }
        }

        public void LoadRoom(Room room)
        {
            RoomManager.LoadRoom(room.Name);
        }

        public void StartDialogue(string nodeName)
        {
            EventSystem.DispatchEvent(Game.GameSession, "StartDialogue", new StringEvent(nodeName));
        }
    }
}
