/*
 * Routes a boolean to one of two UnityEvents, invoking OnTrue for true and OnFalse for false.
 */
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia.Logic
{
    public class SplitBooleanEvent : MonoBehaviour
    {
        public UnityEvent OnTrue;
        public UnityEvent OnFalse;
        public void SendEvent(bool val)
        {
            if (val)
                OnTrue.Invoke();
            else
                OnFalse.Invoke();
        }
    }
}
