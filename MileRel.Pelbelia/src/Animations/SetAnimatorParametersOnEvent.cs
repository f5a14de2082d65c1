/*
 * When the OnEvent base dispatches an event, applies a serialized list of parameter values to the
 * Animator on the same object. Each AnimatorParameter stores a single float and converts it to the
 * parameter's kind when applied, so one field serves all four kinds.
 */
using System.Collections.Generic;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.Animations
{
    [RequireComponent(typeof(Animator))]
    public class SetAnimatorParametersOnEvent : OnEvent.OnEvent
    {
        public List<AnimatorParameter> parametersToSet;

        public override void OnEventFunc(EventData data)
        {
            // The base handling runs before any parameters are written.
            base.OnEventFunc(data);
            var animator = this.GetComponent<Animator>();
            // RequireComponent keeps an Animator attached, but a destroyed one still fails this
            // check and skips everything.
            if (!animator) return;
            foreach (var param in parametersToSet)
            {
                param.SetParameter(animator);
            }
        }
    }

    [System.Serializable]
    public struct AnimatorParameter
    {
        public enum ParameterType
        {
            Float,
            Int,
            Bool,
            Trigger
        }

        public string parameterName;
        public ParameterType parameterType;
        /// <summary>
        /// Int truncates, so 2.7 becomes 2. Bool and Trigger treat any nonzero value as true.
        /// </summary>
        public float parameterValue;

        public void SetParameter(Animator animator)
        {
            switch (parameterType)
            {
                case ParameterType.Float:
                    animator.SetFloat(parameterName, parameterValue);
                    break;
                case ParameterType.Int:
                    animator.SetInteger(parameterName, (int)parameterValue);
                    break;
                case ParameterType.Bool:
                    animator.SetBool(parameterName, parameterValue != 0);
                    break;
                case ParameterType.Trigger:
                    // A value of 0 clears a pending trigger instead of firing it.
                    if(parameterValue != 0) animator.SetTrigger(parameterName);
                    else animator.ResetTrigger(parameterName);
                    break;
            }
        }
    }
}
