/*
 * Re-sends Unity lifecycle callbacks of this GameObject as named events through
 * EventSystem.DispatchEvent, one event per callback, each named under the "Initialization/"
 * prefix.
 */
using UnityEngine;

namespace MileRel.Pelbelia.UEATResources.ReactiveScripts
{
    public class DispatchInitializationEvents : MonoBehaviour
    {
        bool Active { get => enabled;
            set => enabled = value; }
        /// <summary>
        /// Unity calls OnEnable before Start, so listeners receive OnEnable first.
        /// </summary>
        void Start()
        {
            EventSystem.DispatchEvent(gameObject, "Initialization/Start");
        }

        void OnEnable()
        {
            EventSystem.DispatchEvent(gameObject, "Initialization/OnEnable");
        }

        void OnDisable()
        {
            EventSystem.DispatchEvent(gameObject, "Initialization/OnDisable");
        }

        void OnDestroy()
        {
            EventSystem.DispatchEvent(gameObject, "Initialization/OnDestroy");
        }
    }
}
