using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Events;

namespace MileRel.CreditsGenerator{
    public class CreditsGenerator : MonoBehaviour
    {
        [Tooltip("The content child's transform used by the scroll rect")]
        public Transform ContentChild;

        [Tooltip("How long it will take for the credits to start scrolling in seconds")]
        public float StartDelay = 3;

        [Tooltip("How long to sit on the credits before returning loading a different scene")]
        public float EndDelay = 3;

        [Tooltip("The speed the credits will scroll during a constant scroll")]
        public float ScrollSpeed = 30;

        public CreditScrollType ScrollSetting;

        [Tooltip("The event that dispatched when the credits end or the user clicks the screen")]
        public UnityEvent onCreditsEnd;

        public enum CreditScrollType { ConstantRate }

        IEnumerator ConstantCreditScroll()
        {
            //wait for all elements in ui to setup then set its length
            yield return new WaitForEndOfFrame();
            yield return new WaitForSeconds(StartDelay);
            // GetComponentInParent checks the object itself first, so this is ContentChild's own
            // RectTransform.
            RectTransform contentRect = ContentChild.GetComponentInParent<RectTransform>();
            ScrollRect scrollRect = ContentChild.GetComponentInParent<ScrollRect>();
            float CreditHeight = contentRect.rect.height;
            float CurPosition = CreditHeight;
            bool Scroll = true;

            while (Scroll)
            {
                // Moves the position down by ScrollSpeed units per second. With a height of 600
                // and a speed of 30, the scroll takes 20 seconds. A ScrollSpeed of zero or less
                // never reaches zero, so the loop never ends.
                CurPosition -= ScrollSpeed * Time.smoothDeltaTime;
                // A normalized position of 1 is the top and 0 is the bottom. Clamping keeps an
                // overshoot below zero at the bottom.
                scrollRect.verticalNormalizedPosition = Mathf.Clamp(CurPosition / CreditHeight, 0, 1);

                // The frame that sets the bottom position still yields once before the end delay.
                if (CurPosition <= 0)
                {
                    Scroll = false;
                }
                yield return null;
            }

            yield return new WaitForSeconds(EndDelay);
            OnCreditsEnd();
        }

        bool CreditsComplete;//in the case of weird scroll events where the childs move upwards on future update events, this prevents the ending events from firing twice

        /// <summary>
        /// This function is used to dispatch the credits' end events; later calls do nothing
        /// </summary>
        public void OnCreditsEnd()
        {
            // The scroll can call this and so can outside handlers, but listeners fire only once.
            if (CreditsComplete)
            {
                return;
            }

            CreditsComplete = true;
            // The null check lets this run when no event is assigned.
            onCreditsEnd?.Invoke();
        }

        public void Start()
        {
            switch (ScrollSetting)
            {
                case CreditScrollType.ConstantRate:
                    StartCoroutine(ConstantCreditScroll());
                    break;
                default:
                    break;
            }
        }
    }
}
