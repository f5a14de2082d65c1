using System;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// A saved transform: world position and rotation, local scale, as node transformations use
    /// them.
    /// </summary>
    [Serializable]
    public struct TransformInfo
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;

        public TransformInfo(Transform transform)
        {
            Position = transform.position;
            Rotation = transform.rotation;
            Scale = transform.localScale;
        }

        public void CopyTo(Transform transform)
        {
            transform.position = Position;
            transform.rotation = Rotation;
            transform.localScale = Scale;
        }
    }
}
