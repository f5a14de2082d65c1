/*
 * Whenever the state is entered, clears every trigger parameter on the animator; floats, ints and
 * bools keep their values.
 */
using UnityEngine;

namespace MileRel.Pelbelia.AnimatorBehaviours
{
    public class ResetTriggers : StateMachineBehaviour
    {
        override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {           
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger)
                    animator.ResetTrigger(parameter.nameHash);
            }
        }

    }
}
