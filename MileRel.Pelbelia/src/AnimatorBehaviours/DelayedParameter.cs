/*
 * Waits for a delay after the state is entered, then applies one parameter picked from Parameters
 * to the animator, once per entry. OnStateEnter computes the delay and clears the fired flag.
 * OnStateUpdate counts the delay down by frame time and fires when it reaches zero.
 */
using MileRel.Extensions.IList;
using MileRel.Pelbelia.AnimatorUtils;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class DelayedParameter : StateMachineBehaviour
    {
        /// <summary>
        /// Aliases DelayRange.x, so the fixed delay and the lower bound of the random range are the
        /// same value.
        /// </summary>
        public float DelayTime { 
            get { return DelayRange.x; }
            set { DelayRange.x = value; } 
        }
        public Vector2 DelayRange = new Vector2(1f, 2f);
        public bool RandomRange = false;

        public bool AfterAnimation = true;
        public List<SerializedAnimatorControllerParameter> Parameters = new List<SerializedAnimatorControllerParameter>();

        private float delay;
        private bool hasTriggered = false;
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Example: a 1.5 s state with AfterAnimation set and a fixed DelayTime of 1 waits 2.5
            // s before firing.
            delay = AfterAnimation ? stateInfo.length : 0f;
            delay += RandomRange ? Random.Range(DelayRange.x, DelayRange.y) : DelayTime;
            hasTriggered = false;
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            delay -= Time.deltaTime;
            if (delay > 0f) return;

            if (Parameters.Count > 0 && !hasTriggered)
            {
                SerializedAnimatorControllerParameter trigger = Parameters.RandomFrom();
                animator.SetParameter(trigger);
                hasTriggered = true;
            }
        }
    }
}
