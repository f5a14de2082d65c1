/*
 * Cross-fades two sprite renderers by splitting one stored fraction between them. Sprite A's alpha
 * is PercentageA times the alpha it had when captured, and sprite B gets the remainder times its
 * own captured alpha. Setting either percentage clamps the value to 0–1, rewrites the shared
 * fraction and reapplies both alphas. Enabling the component reapplies them as well.
 */
using UnityEngine;

namespace MileRel.Pelbelia.Scenes.Intro
{
    public class CrossFadeSprite : MonoBehaviour
    {
        public SpriteRenderer SpriteA;
        public SpriteRenderer SpriteB;
        private float InitialAlphaA;
        private float InitialAlphaB;

        [SerializeField, Range(0f, 1f)]
        private float _PercentageA = 1f;

        public float PercentageA
        {
            get => _PercentageA;
            set
            {
                _PercentageA = Mathf.Clamp01(value);
                UpdateAlphas();
            }
        }
        public float PercentageB
        {
            get => 1 - _PercentageA;
            set
            {
                // Only the A fraction is stored, so setting B to 0.3 stores 0.7 for A, and the two
                // always sum to 1.
                _PercentageA = 1f - Mathf.Clamp01(value);
                UpdateAlphas();
            }
        }

        private void Awake()
        {
            UpdateInitialAlphas();
        }

        /// <summary>
        /// Records the current alphas as full strength; calling this after a fade has run would
        /// record the faded alphas instead.
        /// </summary>
        public void UpdateInitialAlphas()
        {
            if (SpriteA)
                InitialAlphaA = SpriteA.color.a;

            if (SpriteB)
                InitialAlphaB = SpriteB.color.a;
        }

        public void OnEnable()
        {
            UpdateAlphas();
        }

        /// <summary>
        /// Example: captured alphas of 0.8 and 1 with PercentageA at 0.25 give A an alpha of 0.2
        /// and B an alpha of 0.75.
        /// </summary>
        public void UpdateAlphas()
        {
            if (SpriteA)
            {
                var color = SpriteA.color;
                color.a = PercentageA * InitialAlphaA;
                SpriteA.color = color;
            }
            if (SpriteB)
            {
                var color = SpriteB.color;
                color.a = PercentageB * InitialAlphaB;
                SpriteB.color = color;
            }
        }
    }
}
