using UnityEngine;
using MileRel.Extensions.SpriteRenderer;

namespace MileRel.Pelbelia.Scenes.Intro
{
    public class AnonRoomLighting : MonoBehaviour
    {
        [Range(0, 1)]
        public float MinBlockingAlpha = 0.8f;
        public SpriteRenderer DarknessSprite;
        private float InitialAlpha;
        private Collider2D BlockingCollider;

        private void Awake()
        {
            InitialAlpha = DarknessSprite.color.a;
            BlockingCollider = GetComponent<Collider2D>();

            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "UpdateLights", OnUpdateLights);
        }

        private void OnUpdateLights(EventData obj)
        {
            //Find out how many lights we have on us in total
            var spriteGlowObjects = GetComponentsInChildren<SpriteGlowObject>();
            
            //Add up glow from all
            float glow = 0;
            foreach (var so in spriteGlowObjects)
            {
                if (so.isActiveAndEnabled)
                    glow += so.BrightnessLevel;
            }

            //Update our alpha
            float alpha = Mathf.Clamp01(1 - glow);
            // Full darkness is capped at the sprite's starting alpha. For example, with a total
            // glow of 0.25 and a starting alpha of 0.8, the alpha becomes 0.75 × 0.8 = 0.6.
            alpha *= InitialAlpha;

            //Make sure we actually have a sprite
            if (DarknessSprite)
                DarknessSprite.SetAlpha(alpha);

            //Make sure we actually have a blocking collider
            if (BlockingCollider)
            {
                // The collider is turned off once the alpha drops below MinBlockingAlpha of the
                // starting alpha, which is 0.64 with the default values above.
                if (alpha < MinBlockingAlpha * InitialAlpha)
                    BlockingCollider.enabled = false;
                else
                    BlockingCollider.enabled = true;
            }

            //Update children too.
            foreach (var glowObject in spriteGlowObjects)
                glowObject.UpdateAlphaBasedOnDarkness(alpha);
        }

        private void OnDestroy()
        {
            // The handler is disconnected here because the session object outlives this scene
            // object.
            EventSystem.Disconnect(MileRel.GameSession.Game.GameSession, "UpdateLights", OnUpdateLights);
        }
    }
}
