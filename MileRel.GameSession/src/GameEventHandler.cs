/*
 * Turns Unity's lifecycle callbacks on this component into named events dispatched on
 * Game.GameSession, so listeners connect there instead of on their own objects. Game creates one
 * copy from a preloaded prefab, or from a hidden fallback object, and uses it to host global
 * coroutines.
 */
using UnityEngine;

namespace MileRel.GameSession
{
    public class GameEventHandler : MonoBehaviour
    {
        private void Start()
            => EventSystem.DispatchEvent(Game.GameSession, Initialization.Events.Start);

        private void Update()
            => EventSystem.DispatchEvent(Game.GameSession, "Update/Update");

        private void LateUpdate()
            => EventSystem.DispatchEvent(Game.GameSession, "Update/LateUpdate");

        private void FixedUpdate()
            => EventSystem.DispatchEvent(Game.GameSession, "Update/FixedUpdate");

        /// <summary>
        /// Unity passes true when the application gains focus and false when it loses it, and each
        /// case sends its own event.
        /// </summary>
        private void OnApplicationFocus(bool focusStatus)
        {
            if (focusStatus)
                EventSystem.DispatchEvent(Game.GameSession, "Application/ApplicationGainFocus");
            else
                EventSystem.DispatchEvent(Game.GameSession, "Application/ApplicationLoseFocus");
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            if (pauseStatus)
                EventSystem.DispatchEvent(Game.GameSession, "Application/ApplicationPause");
            else
                EventSystem.DispatchEvent(Game.GameSession, "Application/ApplicationResume");
        }
    }
}
