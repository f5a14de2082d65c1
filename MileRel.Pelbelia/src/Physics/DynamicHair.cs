/*
 * Turns a transform hierarchy into a chain of 2D physics bodies. On enable it walks the children
 * depth-first. The node at RootDepth gets a static Rigidbody2D, and each deeper node gets a
 * dynamic Rigidbody2D and a RelativeJoint2D to its parent. Their mass, damping, joint limits and
 * optional ghost-trigger multipliers are blended from Start to End settings by depth through
 * LerpCurve. In play mode, nodes at or below StartUnparentDepth are recorded in Hierarchy and
 * moved under the enclosing Room, so they no longer inherit their original parent's transform.
 * UpdateSettings puts those nodes back, rebuilds, and detaches them again.
 */
using System;
using System.Collections.Generic;
using MileRel.Extensions.GameObject;
using ActionSystem;
using MileRel.Pelbelia.UEATResources;
using UnityEngine;
using MileRel.Extensions.Component;
using MileRel.Extensions.Transform;
using MileRel.Extensions;

namespace MileRel.Pelbelia.Physics
{
    public class DynamicHair : MonoBehaviour
    {
        /// <summary>
        /// Depth of the anchor node, counted with this object's direct children as 0; shallower
        /// nodes are still walked but get no body.
        /// </summary>
        public int RootDepth = 0;
        /// <summary>
        /// Only nodes at this depth or deeper are detached at play time; nodes between RootDepth
        /// and this get bodies and joints but keep their parents.
        /// </summary>
        public int StartUnparentDepth = 0;
        public HairSettings StartSettings = new HairSettings();
        public HairSettings EndSettings = new HairSettings();
        public bool AddGhostTriggerScale;
        public GhostTriggerSettings StartGhostTriggerSettings = new GhostTriggerSettings();
        public GhostTriggerSettings EndGhostTriggerSettings = new GhostTriggerSettings();
        public bool ChangeMinicon;
        public MiniconSettings MouseMiniconSettings = new MiniconSettings();
        /// <summary>
        /// Maps each node's depth ratio to a blend between the Start and End values.
        /// </summary>
        public Curve LerpCurve = Ease.Linear;
        public List<Transform> IgnoredParents = new List<Transform>();
        /// <summary>
        /// Holds each detached node with its original parent and local position; not serialized, so
        /// it is rebuilt on every enable.
        /// </summary>
        [NonSerialized] public List<ParentChildPair> Hierarchy = new List<ParentChildPair>();
        /// <summary>
        /// GetDepth of this transform, taken in CreateChildren and used as the divisor of each
        /// node's blend ratio.
        /// </summary>
        private int MaxDepth;

        /// <summary>
        /// Bodies and joints are also set up outside play mode, but nodes are detached only while
        /// playing.
        /// </summary>
        private void OnEnable()
        {
            CreateChildren();
            if (Application.isPlaying)
                UnparentChildren();

        }

        /// <summary>
        /// Clearing Hierarchy first keeps repeated enables from listing the same node twice.
        /// </summary>
        private void CreateChildren()
        {
            MaxDepth = transform.GetDepth();
            Hierarchy.Clear();
            foreach (Transform child in transform)
                ApplySettingsToChildrenRecursive(child, 0);
        }

        /// <summary>
        /// Nodes must be back under their original parents before CreateChildren walks the tree, or
        /// the detached ones would be missed.
        /// </summary>
        private void UpdateSettings()
        {
            ReparentChildren();
            CreateChildren();
            UnparentChildren();
        }

        /// <summary>
        /// Snapshot of a detached node's original parent and local position.
        /// </summary>
        [Serializable]
        public struct ParentChildPair
        {
            public Transform Parent;
            public Transform Child;
            public Vector3 LocalPosition;

            public ParentChildPair(Transform child)
            {
                Parent = child.parent;
                Child = child;
                LocalPosition = child.transform.localPosition;
            }

        }

        [Serializable]
        public class HairSettings
        {
            public float Mass = 1f;
            public float Drag = 5f;
            public float AngularDrag = 50f;
            public float MaxForce = 50000f;
            public float MaxTorque = 50000f;
            public float CorrectionScale = 0.3f;
        }
        [Serializable]
        public class GhostTriggerSettings
        {
            public bool OverrideMaxForce = false;
            public float ForceMultiplier = 1;
            public float XMultiplier = 1;
            public float YMultiplier = 1;
            public float MaxForce = 100000;
        }

        [Serializable]
        public class MiniconSettings
        {
            public Sprite MouseEnterSprite;
            public Sprite MouseDownSprite;
        }

        /// <summary>
        /// Editor clamp that keeps 0 &lt;= RootDepth &lt;= StartUnparentDepth &lt;= GetDepth of
        /// this transform.
        /// </summary>
        private void OnValidate()
        {
            int depth = transform.GetDepth();
            RootDepth = Mathf.Clamp(RootDepth, 0, depth);
            StartUnparentDepth = Mathf.Clamp(StartUnparentDepth, RootDepth, depth);
        }

        /// <summary>
        /// An ignored node is skipped along with its whole subtree, because the return comes before
        /// the recursion.
        /// </summary>
        private void ApplySettingsToChildrenRecursive(Transform node, int depth)
        {
            if (IgnoredParents.Contains(node))
                return;
            // Example: with MaxDepth 4, a node at depth 2 samples LerpCurve at 0.5; a MaxDepth of
            // 0 makes the ratio NaN or infinity.
            float ratio = (float)depth / MaxDepth;
            // Nodes deeper than RootDepth become dynamic and jointed, the node exactly at
            // RootDepth gets a static body for the first jointed level to connect to, and
            // shallower nodes get nothing.
            if (depth > RootDepth)
            {
                AddSettings(node.gameObject, ratio);
                if (depth >= StartUnparentDepth)
                    Hierarchy.Add(new ParentChildPair(node));
            }
            else if (depth == RootDepth)
                node.GetOrAddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Static;

            foreach (Transform child in node)
            {
                ApplySettingsToChildrenRecursive(child, depth + 1);
            }

        }

        private void AddSettings(GameObject obj, float ratio)
        {
            var body = obj.GetOrAddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            body.mass = LerpCurve.Sample(ratio, StartSettings.Mass, EndSettings.Mass);
            body.linearDamping = LerpCurve.Sample(ratio, StartSettings.Drag, EndSettings.Drag);
            body.angularDamping = LerpCurve.Sample(ratio, StartSettings.AngularDrag, EndSettings.AngularDrag);
            var joint = obj.GetOrAddComponent<RelativeJoint2D>();
            // The parent's Rigidbody2D already exists, because the depth-first walk handles the
            // parent first, at RootDepth or deeper, and the transform parent is still the original
            // one here.
            joint.connectedBody = obj.transform.parent.GetComponent<Rigidbody2D>();
            joint.autoConfigureOffset = false;
            joint.maxForce = LerpCurve.Sample(ratio, StartSettings.MaxForce, EndSettings.MaxForce);
            joint.maxTorque = LerpCurve.Sample(ratio, StartSettings.MaxTorque, EndSettings.MaxTorque);
            joint.correctionScale = LerpCurve.Sample(ratio, StartSettings.CorrectionScale, EndSettings.CorrectionScale);
            // Angular offset is the child's z rotation minus its parent's, in radians: a child at
            // 50° under a parent at 20° gives 30°, about 0.524 rad.
            float childAngle = obj.transform.eulerAngles.z;
            float parentAngle = obj.transform.parent.eulerAngles.z;
            float rotationDifference = childAngle - parentAngle;
            if (Mathf.Sign(childAngle) != Mathf.Sign(parentAngle))
                rotationDifference = -rotationDifference;
            rotationDifference *= Mathf.Deg2Rad;
            joint.angularOffset = rotationDifference;
            Vector2 parentPos = obj.transform.parent.position;
            // Linear offset is the vector from the child to its parent, expressed in the child's
            // local axes and then multiplied by its lossy scale.
            Vector2 offset = (Vector2)obj.transform.InverseTransformVector(parentPos - (Vector2)obj.transform.position);
            offset.Scale(obj.transform.lossyScale);
            joint.linearOffset = offset;
            if (AddGhostTriggerScale)
            {
                var multiplier = obj.GetOrAddComponent<GhostTriggerMultiplier>();
                multiplier.ForceMultiplier = LerpCurve.Sample(ratio, StartGhostTriggerSettings.ForceMultiplier, EndGhostTriggerSettings.ForceMultiplier);
                multiplier.MaxForce = LerpCurve.Sample(ratio, StartGhostTriggerSettings.MaxForce, EndGhostTriggerSettings.MaxForce);
                multiplier.XMultiplier = LerpCurve.Sample(ratio, StartGhostTriggerSettings.XMultiplier, EndGhostTriggerSettings.XMultiplier);
                multiplier.YMultiplier = LerpCurve.Sample(ratio, StartGhostTriggerSettings.YMultiplier, EndGhostTriggerSettings.YMultiplier);
                // A bool can't be blended, so it is sampled as 0 or 1 and compared with 0.5; with
                // Start true, End false and a linear curve, nodes with a ratio below 0.5 override
                // and the rest don't.
                multiplier.OverrideMaxForce = LerpCurve.Sample(ratio
                    , StartGhostTriggerSettings.OverrideMaxForce ? 1 : 0, EndGhostTriggerSettings.OverrideMaxForce ? 1 : 0) > 0.5f;
            }
            if (ChangeMinicon)
            {
                var minicon = obj.GetOrAddComponent<InteractionMinicon>();
                minicon.MouseDownSprite = MouseMiniconSettings.MouseDownSprite;
                minicon.MouseEnterSprite = MouseMiniconSettings.MouseEnterSprite;
            }
        }

        /// <summary>
        /// Needs a Room on this object or one of its ancestors; the parent setter keeps each node's
        /// world position.
        /// </summary>
        private void UnparentChildren()
        {
            var room = GetComponentInParent<Room>();
            foreach (var pair in Hierarchy)
            {
                pair.Child.parent = room.transform;
            }
        }

        /// <summary>
        /// The local position is restored after the parent, because the parent setter keeps world
        /// position, not local position.
        /// </summary>
        private void ReparentChildren()
        {
            foreach (var pair in Hierarchy)
            {
                pair.Child.parent = pair.Parent;
                pair.Child.localPosition = pair.LocalPosition;
            }
        }
    }
}
