/*
 * Hands Unity one WaitForSecondsRealtime through a hand-driven enumerator. The first MoveNext
 * yields the wait object as Current, the next returns false.
 */
using System.Collections;
using UnityEngine;

namespace MileRel.AgnosticCoroutines
{
    public class AgnosticWaitForSecondsRealtime : IEnumerator
    {
        protected IEnumerator enumerator;

        public object Current => enumerator.Current;

        public AgnosticWaitForSecondsRealtime(float duration)
        {
            enumerator = WaitRoutine(duration);
        }

        public bool MoveNext() => enumerator.MoveNext();
        /// <summary>
        /// Compiler-generated iterators from yield blocks throw NotSupportedException on Reset.
        /// </summary>
        public void Reset() => enumerator.Reset();

        static IEnumerator WaitRoutine(float duration) 
        {
            yield return new WaitForSecondsRealtime(duration);
        }
    }
}
