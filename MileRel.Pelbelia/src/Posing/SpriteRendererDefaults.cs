/*
 * Captures the SpriteRenderer's color at Awake into InitialColor, which reads white until Awake
 * has run.
 */
using UnityEngine;

namespace MileRel.Pelbelia.Posing
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class SpriteRendererDefaults : MonoBehaviour
    {
        public Color InitialColor { get; private set; } = Color.white;
        void Awake()
        {
            var renderer = GetComponent<SpriteRenderer>();
            InitialColor = renderer.color;
        }
    }
}
