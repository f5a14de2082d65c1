/*
 * Relays chosen events from one game object to another. On enable, one handler per listed event is
 * connected on ListenTarget, and each handler re-dispatches that event kind to Forwardtarget. On
 * disable, those same handlers are disconnected.
 */
using UnityEngine;

namespace MileRel.Pelbelia.Utility
{
    /// <summary>
    /// Forwards events between two gameobjects
    /// </summary>
    public class ForwardEvents : MonoBehaviour
    {
        [SerializeField]
        private Events[] EventsToForward = new Events[0];
        public GameObject ListenTarget = null;
        public GameObject Forwardtarget = null;
        System.Action<EventData>[] _forwardedEvents;

        private void OnEnable()
        {
            _forwardedEvents = new System.Action<EventData>[EventsToForward.Length];
            int index = 0;
            foreach (Events toForward in EventsToForward)
            {
                // Each lambda captures its own loop variable, so it re-dispatches the event kind
                // it was connected for; the incoming data is not passed on.
                _forwardedEvents[index] = (EventData data) => { EventSystem.DispatchEvent(Forwardtarget, toForward); };
                EventSystem.Connect(ListenTarget, toForward, _forwardedEvents[index]);
                ++index;
            }
        }

        private void OnDisable()
        {
            int index = 0;
            foreach (Events toForward in EventsToForward)
            {
                // The stored delegate instances are used here because a newly made lambda would
                // not match the connected one.
                EventSystem.Disconnect(ListenTarget, toForward, _forwardedEvents[index]);
                ++index;
            }
        }
    }
}
