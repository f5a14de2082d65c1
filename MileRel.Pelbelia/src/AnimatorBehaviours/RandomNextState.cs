/*
 * After a state has looped a random number of times, fires one randomly chosen trigger near the
 * end of a loop. Entering the state rolls the delay and clears the choice. Each update counts the
 * delay down and, once it has run out, picks a trigger at the set point in the loop. Exiting the
 * state stops any further firing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class RandomNextState : StateMachineBehaviour
    {
        public bool AffectedByConditional = true;
        public float DelayPercentage = .75f;
        public int MinNumberOfLoops = 3;
        public int MaxNumberOfLoops = 5;
        public List<string> TriggerNames = new List<string>();

        private float Delay;
        private bool HasExited = false;
        private int TriggerIndex = -1;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // The integer overload of Random.Range excludes the maximum. With 3 and 5 that gives 3
            // or 4 loops, so a 2-second clip waits 6 or 8 seconds.
            Delay = Random.Range(MinNumberOfLoops, MaxNumberOfLoops) * stateInfo.length;
            TriggerIndex = -1;
            HasExited = false;
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // The countdown continues while AutoChange is off, so turning it on later can fire
            // straight away.
            Delay -= Time.deltaTime;

            if (!animator.GetBool("AutoChange") && AffectedByConditional) return;

            if (Delay <= 0)
            {
                // normalizedTime % 1 is the position within the current loop. With 0.75, a pick
                // happens once the last quarter of a loop is reached, and only one pick is made
                // per entry.
                if (stateInfo.normalizedTime % 1 >= DelayPercentage && TriggerNames.Count > 0 && TriggerIndex == -1)
                {
                    TriggerIndex = Random.Range(0, TriggerNames.Count);
                }

                if (TriggerIndex != -1 && !HasExited)
                {
                    // The chosen trigger is set again on every update until the state exits.
                    animator.SetTrigger(TriggerNames[TriggerIndex]);
                }
            }
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            HasExited = true;
        }
    }
}
