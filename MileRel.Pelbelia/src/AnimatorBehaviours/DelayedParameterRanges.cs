/*
 * After a delay from state entry, rolls a random value for every entry in ParameterRanges and
 * applies them all to the animator, once per entry. The delay can span several plays of the state,
 * plus a fixed or random extra time. OnStateEnter sets the delay up and OnStateUpdate counts it
 * down.
 */
using System.Collections.Generic;
using MileRel.Extensions.IList;
using UnityEngine;
using MileRel.Pelbelia.AnimatorUtils;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class DelayedParameterRanges : StateMachineBehaviour
    {
        public float DelayTime { 
            get { return DelayRange.x; }
            set { DelayRange.x = value; } 
        }
        public Vector2 DelayRange = new Vector2(1f, 2f);
        public bool RandomRange = false;

        public bool AfterAnimation = true;
        public Vector2Int AnimationCountRange = new Vector2Int(1, 1);
        public List<SerializedAnimatorControllerParameterRange> ParameterRanges = new List<SerializedAnimatorControllerParameterRange>();

        private float delay;
        private bool hasTriggered = false;
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // The +1 makes the play count inclusive: a 2 s state with range (1, 3) waits 2, 4 or 6
            // s before the extra delay is added.
            delay = AfterAnimation? stateInfo.length * Random.Range(AnimationCountRange.x,AnimationCountRange.y + 1) : 0f;
            delay += RandomRange ? Random.Range(DelayRange.x, DelayRange.y) : DelayTime;
            hasTriggered = false;
			// Running one update straight away lets a zero delay fire on the entry frame, though
			// it also subtracts one frame's deltaTime from the delay.
			OnStateUpdate(animator, stateInfo, layerIndex);
		}

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            delay -= Time.deltaTime;
            if (delay > 0f) return;

            if (ParameterRanges.Count == 0 || hasTriggered) return;

            foreach(SerializedAnimatorControllerParameterRange parameter in ParameterRanges)
            {
                SerializedAnimatorControllerParameter param = parameter.ToRandomParameterValue();
                animator.SetParameter(param);
            }
            hasTriggered = true;
        }
    }
}
