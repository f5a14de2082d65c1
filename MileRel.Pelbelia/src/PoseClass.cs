using System.Collections.Generic;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// One class of poses of a PoseClassCharacter. Only the pose object named by Pose is active, and
    /// every sprite below takes Color with its alpha scaled by both visibilities.
    /// </summary>
    public class PoseClass : MonoBehaviour
    {
        public List<GameObject> Poses = new List<GameObject>();

        [SerializeField] private Color _Color = Color.white;
        [SerializeField] private string _Pose;
        private float _GlobalVisibility = 1f;
        private float _LocalVisibility = 1f;

        public float GlobalVisibility { set { _GlobalVisibility = value; ApplyColor(); } }
        public float LocalVisibility { set { _LocalVisibility = value; ApplyColor(); } }
        public Color Color { get => _Color; set { _Color = value; ApplyColor(); } }

        public string Pose
        {
            get => _Pose;
            set
            {
                _Pose = value;
                foreach (var pose in Poses)
                    pose.SetActive(pose.name == value);
            }
        }

        private void ApplyColor()
        {
            var color = _Color;
            color.a *= _GlobalVisibility * _LocalVisibility;
            foreach (var renderer in GetComponentsInChildren<SpriteRenderer>(true))
                renderer.color = color;
        }
    }
}
