/*
 * Drives a BoolEasingFragment from a named variable in VariableStorage, so Alpha eases in while
 * that variable is true and out while it is false.
 */
using MileRel.Pelbelia.Yarn;
using UnityEngine;

namespace MileRel.Pelbelia.ErrorStreamScripts.Fragments
{
    public class BoundVariableFragment
    {
        public readonly string VariableName;
        private readonly BoolEasingFragment _frg;

        /// <summary>
        /// A variable that cannot be found counts as inactive.
        /// </summary>
        private bool _variableIsActive() => VariableStorage.GetVariable(VariableName)?.AsBool ?? false;
        public float Alpha => _frg.Alpha;

        public bool Active => _variableIsActive();

        public BoundVariableFragment(string variableName = "", float? duration = null, AnimationCurve curve = null)
        {
            VariableName = variableName;
            _frg = new BoolEasingFragment(_variableIsActive, curve, duration);
        }

        public void Update(float dt) => _frg.Update(dt);
        /// <summary>
        /// Snaps the eased value to the variable's current state without any fade.
        /// </summary>
        public void Reset() => _frg.Reset(_variableIsActive() ? 1.0f : 0.0f);
    }
}
