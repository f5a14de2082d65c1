using UnityEngine;

namespace MileRel.Pelbelia.Tevarin.Events
{
    /// <summary>
    /// The intro scene's name for the event bus: it forwards to the one bus, so its listeners (on
    /// the main EventSystem) hear it.
    /// </summary>
    public static class EventSystem
    {
        public static void DispatchEvent(GameObject target, string eventName)
        {
            global::EventSystem.DispatchEvent(target, eventName);
        }
    }
}
