using UnityEngine;

namespace MileRel.OnEvent
{
    /// <summary>
    /// Runs OnEventFunc when listenEventName is dispatched on the object it names (this object
    /// when it names none), then dispatches dispatchEventData the same way unless delayedDispatch
    /// leaves that to a later DispatchEvent call.
    /// </summary>
    public class OnEvent : MonoBehaviour
    {
        public Events listenEventName;
        public EventsWithData dispatchEventData;
        public bool delayedDispatch;

        // The object the handler is connected on; null until Awake.
        private GameObject listenTarget;

        /// <summary>
        /// Setting it after Awake moves the connection to the new event.
        /// </summary>
        public Events ListenEventName
        {
            get => listenEventName;
            set
            {
                bool connected = listenTarget;
                if (connected)
                {
                    EventSystem.Disconnect(listenTarget, listenEventName, OnEventDispatched);
                }
                listenEventName = value;
                if (connected)
                {
                    Connect();
                }
            }
        }

        public virtual void Awake()
        {
            Connect();
        }

        private void Connect()
        {
            listenTarget = listenEventName.EventObject ? listenEventName.EventObject : gameObject;
            EventSystem.Connect(listenTarget, listenEventName, OnEventDispatched);
        }

        private void OnEventDispatched(EventData data)
        {
            OnEventFunc(data);
            if (!delayedDispatch)
            {
                DispatchEvent();
            }
        }

        public virtual void OnEventFunc(EventData data)
        {
        }

        public void DispatchEvent()
        {
            var target = dispatchEventData.EventObject ? dispatchEventData.EventObject : gameObject;
            EventSystem.DispatchEvent(target, dispatchEventData.EventName, dispatchEventData.EventData);
        }
    }
}
