/*
 * Drives a quaternion property from one float: setting Value writes a LerpUnclamped between the
 * property's value at construction and a fixed end rotation.
 */
using UnityEngine;

namespace MileRel.Pelbelia.Utility
{
    public class QuaternionLerpAdapter
    {
        protected float value;
        public float Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // Because the lerp is unclamped, values outside 0 to 1 extrapolate beyond the
                // start or end rotation.
                setter.SetValue(Quaternion.LerpUnclamped(startVal, endVal, value));
            }
        }

        protected Quaternion startVal;
        protected Quaternion endVal;
        protected PropertyDelegate<Quaternion> setter;

        public QuaternionLerpAdapter(PropertyDelegate<Quaternion> property, Quaternion endVal)
        {
            value = 0f;
            setter = property;
            this.startVal = setter.GetValue();
            this.endVal = endVal;
        }
    }
}
