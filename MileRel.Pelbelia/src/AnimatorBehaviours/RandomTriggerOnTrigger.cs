/*
 * While in the state, waits for the ListenTrigger parameter to be set. It then fires one random
 * trigger from TriggerNames and clears ListenTrigger. HasTriggered limits this to once per entry
 * into the state.
 */
using MileRel.Extensions.IList;
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class RandomTriggerOnTrigger : StateMachineBehaviour
    {
        public string ListenTrigger = "";
        public List<string> TriggerNames = new List<string>();

        private bool HasTriggered;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            HasTriggered = false;
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // GetBool also reads whether a trigger parameter is currently set.
            if(!animator.GetBool(ListenTrigger)) return;

            if (TriggerNames.Count > 0 && !HasTriggered)
            {
                var trigger = TriggerNames.RandomFrom();
                animator.SetTrigger(trigger);
                // Clearing the listened trigger keeps it from also driving another transition.
                animator.ResetTrigger(ListenTrigger);
                HasTriggered = true;
            }
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            
        }
    }
}
