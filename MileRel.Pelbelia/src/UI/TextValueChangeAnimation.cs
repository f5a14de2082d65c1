/*
 * Watches a numeric Yarn variable, caps it at a maximum read from another variable, and, for each
 * change seen between frames, spawns a copy of this text that shows the difference and drifts down
 * while fading out.
 */
using MileRel.Extensions.GameObject;
using MileRel.Pelbelia.Yarn;
using System.Collections;
using TMPro;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.UI
{
    public class TextValueChangeAnimation : MonoBehaviour
    {

        public string yarnVariableName;
        public float lerpSpeed = 1.0f;
        public float fadeSpeed = 1.0f;
        public string maxCashVariableName = "$MaxCash";
        /// <summary>
        /// Kept when the cap variable does not exist.
        /// </summary>
        int maxCash = 9999;

        int lastValue;
        int currentValue;


        /// <summary>
        /// Syncing both values on enable keeps a change made while disabled from showing a popup.
        /// </summary>
        void OnEnable()
        {
            if (VariableStorage.TryGetVariable(yarnVariableName, out Value valueAsObject))
            {
                // Casting to int drops any fraction, e.g. 12.7 becomes 12.
                lastValue = (int)valueAsObject.AsNumber;
                currentValue = (int)valueAsObject.AsNumber;
            }

            if (VariableStorage.TryGetVariable(maxCashVariableName, out Value maxCashAsObject))
            {
                maxCash = (int)maxCashAsObject.AsNumber;
            }
        }

        void Update()
        {

            if (VariableStorage.TryGetVariable(yarnVariableName, out Value valueAsObject))
            {
                currentValue = (int)valueAsObject.AsNumber;
                // Values above the cap are clamped and written back to the watched variable.
                if (currentValue > maxCash)
                {
                    VariableStorage.SetVariable(yarnVariableName, new Value(maxCash), true);
                    currentValue = maxCash;
                }

                // A value of 100 falling to 75 gives -25, shown as "-$25"; each change starts its
                // own coroutine, so several can be in flight.
                if (currentValue != lastValue)
                {
                    var valueDifference = currentValue - lastValue;
                    StartCoroutine(SpawnChange(valueDifference));
                }

                lastValue = currentValue;
            }
        }

        IEnumerator SpawnChange(int diff)
        {
            // The copy is a clone of this object, parented here, that only shows the change: its
            // copy of this script and of any copies still in flight are dropped.
            var copy = Instantiate(gameObject, transform, true);
            copy.GetComponent<TextValueChangeAnimation>().enabled = false;
            foreach (Transform child in copy.transform)
                Destroy(child.gameObject);
            var copyText = copy.GetComponent<TMP_Text>();

            // The copy moves down lerpSpeed units and loses fadeSpeed alpha per second; starting
            // at alpha 1 with fadeSpeed 1, it lasts about a second.
            while (copyText.color.a > 0)
            {
                if (diff < 0)
                {
                    copyText.text = $"-${Mathf.Abs(diff)}";
                }
                else
                {
                    copyText.text = $"+${diff}";
                }

                copy.transform.position -= new Vector3(0, lerpSpeed * Time.deltaTime, 0);
                copyText.color = new Color(copyText.color.r, copyText.color.g, copyText.color.b, copyText.color.a - fadeSpeed * Time.deltaTime);
                yield return null;
            }

            copyText.gameObject.DestroyAgnostic();
        }
    }
}
