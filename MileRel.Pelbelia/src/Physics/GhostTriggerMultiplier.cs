/*
 * Per-body tuning that GhostTrigger reads from a touched collider or its ancestors; MaxForce
 * applies only when OverrideMaxForce is true.
 */
using UnityEngine;

namespace MileRel.Pelbelia.Physics
{
    public class GhostTriggerMultiplier : MonoBehaviour
    {
        public bool OverrideMaxForce = false;
        public float ForceMultiplier = 1;
        public float XMultiplier = 1;
        public float YMultiplier = 1;
        public float MaxForce = 100000;
    }
}
