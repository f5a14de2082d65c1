/*
 * Records the animator object's world position, world rotation and local scale. It records them
 * the first time the state is entered while it is actually the layer's current state. On every
 * later entry it restores those values.
 */
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class ResetTransform : StateMachineBehaviour
    {
        private bool Initialized = false;

        private Vector3 InitialPosition;
        private Quaternion InitialRotation;
        private Vector3 InitialScale;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (!Initialized)
            {
                // Only captures when this state really is the current one on the layer; otherwise
                // nothing is stored yet, so nothing is applied.
                if (animator.GetCurrentAnimatorStateInfo(layerIndex).shortNameHash == stateInfo.shortNameHash)
                {
                    Initialized = true;
                    InitialPosition = animator.transform.position;
                    InitialRotation = animator.transform.rotation;
                    InitialScale = animator.transform.localScale;
                }
                // The entry that does the capture returns without restoring; restoring starts from
                // the next entry.
                return;
            }

            animator.transform.position = InitialPosition;
            animator.transform.rotation = InitialRotation;
            animator.transform.localScale = InitialScale;
        }
    }
}
