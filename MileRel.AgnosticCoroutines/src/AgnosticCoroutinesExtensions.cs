/*
 * Starts and stops coroutines on a MonoBehaviour through the wrapper. The started Coroutine
 * converts implicitly on return, and stopping unwraps the stored PlayerRoutine handle.
 */
using System.Collections;
using UnityEngine;

namespace MileRel.AgnosticCoroutines
{
    public static class AgnosticCoroutinesExtensions
    {
        public static AgnosticCoroutine StartAgnosticCoroutine(this MonoBehaviour me, IEnumerator routine)
        {
            return me.StartCoroutine(routine);
        }

        public static void StopAgnosticCoroutine(this MonoBehaviour me, AgnosticCoroutine routine)
        {
            me.StopCoroutine(routine.PlayerRoutine);
        }
    }
}
