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
        [SerializeField] private Quaternion _Rotation;
        public Vector3 Scale;

        /// <summary>
        /// A default TransformInfo holds no rotation, which reads as the identity, so rotations
        /// can be added to it.
        /// </summary>
        public Quaternion Rotation
        {
            get => _Rotation.x == 0 && _Rotation.y == 0 && _Rotation.z == 0 && _Rotation.w == 0 ? Quaternion.identity : _Rotation;
            set => _Rotation = value;
        }

        public TransformInfo(Transform transform)
        {
            Position = transform.position;
            _Rotation = transform.rotation;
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
