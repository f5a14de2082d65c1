/*
 * Wraps a Unity Coroutine handle in one shared type. Any Coroutine converts implicitly into it
 * through the constructor, which sets IsEditor to false.
 */
using UnityEngine;

namespace MileRel.AgnosticCoroutines
{
    public class AgnosticCoroutine
    {
        public bool IsEditor { get; protected set; }
        public Coroutine PlayerRoutine { get; protected set; }

        public AgnosticCoroutine(Coroutine playerRoutine)
        {
            this.IsEditor = false;
            this.PlayerRoutine = playerRoutine;
        }

        public static implicit operator AgnosticCoroutine(Coroutine routine) {
            return new AgnosticCoroutine(routine);
        }
    }
}
