/*
 * Fires one animator trigger, picked from TriggerNames, after a delay from state entry, and only
 * once until the state is entered again. The delay is the state's length when AfterAnimation is
 * set, plus either DelayTime or a random value within DelayRange.
 */
using MileRel.Extensions.IList;
using MileRel.Pelbelia.AnimatorUtils;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class DelayedTrigger : StateMachineBehaviour
    {
        public float DelayTime { 
            get { return DelayRange.x; }
            set { DelayRange.x = value; } 
        }
        public Vector2 DelayRange = new Vector2(1f, 2f);
        public bool RandomRange = false;

        public bool AfterAnimation = true;
        public List<string> TriggerNames = new List<string>();

        private float delay;
        private bool hasTriggered = false;
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            delay = AfterAnimation ? stateInfo.length : 0f;
            delay += RandomRange ? Random.Range(DelayRange.x, DelayRange.y) : DelayTime;
            hasTriggered = false;
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            delay -= Time.deltaTime;
            // After firing, delay keeps falling below zero; hasTriggered is what prevents a second
            // trigger.
            if (delay > 0f) return;

            if (TriggerNames.Count > 0 && !hasTriggered)
            {
                string trigger = TriggerNames.RandomFrom();
                animator.SetTrigger(trigger);
                hasTriggered = true;
            }
        }
    }
}
