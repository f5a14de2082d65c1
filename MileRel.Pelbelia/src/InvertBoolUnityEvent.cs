/*
 * Forwards a bool negated to InvertedEvent, so Invoke(true) raises it with false and Invoke(false)
 * with true.
 */
using MileRel.Pelbelia.UI;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class InvertBoolUnityEvent : MonoBehaviour
    {
        public BoolUnityEvent InvertedEvent = new BoolUnityEvent();

        public void Invoke(bool value)
        {
            InvertedEvent.Invoke(!value);
        }
    }
}
