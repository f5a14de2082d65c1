/*
 * On each event, checks a list of Yarn variable comparisons in order. For each one that passes, it
 * sets the listed animator layer weights and then the listed parameters on the sibling Animator.
 * Comparisons are independent, so several can pass, and later ones overwrite earlier values for
 * the same layer or parameter. Layers are looked up by name, and unknown names are ignored.
 */
using System.Collections.Generic;
using MileRel.OnEvent;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using Yarn;

namespace MileRel.Pelbelia.Animations
{
    [RequireComponent(typeof(Animator))]
    public class SetYarnConditionalAnimatorParametersOnEvent : OnEvent.OnEvent
    {
        [System.Serializable]
        public class AnimationComparison
        {
            /// <summary>
            /// By default the variable is compared EqualTo true.
            /// </summary>
            public Value value = new Value(true);
            public YarnComparison.ComparisonType comparison = YarnComparison.ComparisonType.EqualTo;
            public string variableName;
            public bool useDefaultIfNotFound = true;
            public List<AnimatorLayerWeight> layersToSet;
            public List<AnimatorParameter> parametersToSet;

            public void Invoke(Animator animator)
            {
                // The comparison is rebuilt on every call, so changes to these fields take effect
                // on the next event.
                var cmp = new YarnComparison(value, comparison, variableName);

                if (cmp.Evaluate(useDefaultIfNotFound))
                {
                    // Layer weights are applied before parameters; both lists must be non-null for
                    // ForEach.
                    layersToSet.ForEach(i => i.SetWeight(animator));
                    parametersToSet.ForEach(i => i.SetParameter(animator));
                }
            }
        }

        public List<AnimationComparison> comparisons;

        public override void OnEventFunc(EventData data)
        {
            base.OnEventFunc(data);
            var animator = this.GetComponent<Animator>();
            // A destroyed Animator skips all comparisons.
            if (!animator) return;

           foreach (var c in comparisons)
            {
                c.Invoke(animator);
            }
        }
    }

    [System.Serializable]
    public struct ExistingAnimatorParameter
    {
        public enum ParameterType
        {
            Float,
            Int,
            Bool,
            Trigger
        }

        public string parameterName;
        public float parameterValue;
    }

    [System.Serializable]
    public struct AnimatorLayerWeight
    {
        public string layerName;
        public float layerWeight;

        public void SetWeight(Animator animator)
        {
            var layerIndex = animator.GetLayerIndex(layerName);
            // GetLayerIndex returns -1 for a name the controller lacks, so such entries do
            // nothing.
            if(layerIndex != -1) animator.SetLayerWeight(layerIndex, layerWeight);
        }
    }
}
