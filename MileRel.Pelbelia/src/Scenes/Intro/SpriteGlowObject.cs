/*
 * Fades a sprite by a darkness level passed in from outside. Awake adds or reuses a
 * CrossFadeSprite and sets this object's SpriteRenderer as its SpriteA. UpdateAlphaBasedOnDarkness
 * hides SpriteA when darkness is exactly 0. Otherwise it sets the crossfade's A percentage from
 * DropOffCurve plus DarknessAlphaOffset. Enabling or disabling the component dispatches
 * UpdateLights to the game session.
 */
using MileRel.Extensions.Component;
using UnityEngine;

namespace MileRel.Pelbelia.Scenes.Intro
{
    public class SpriteGlowObject : MonoBehaviour
    {
        [Range(0, 1)]
        public float BrightnessLevel = 0.25f;
        public bool AffectSprites = true;
        [Range(-1, 1)]
        public float DarknessAlphaOffset;
        public float DropoffRate = 1f;
        public ActionSystem.Curve DropOffCurve = ActionSystem.Ease.Linear;
        private CrossFadeSprite Crossfade;

        private void Awake()
        {
            var spriteRenderer = GetComponent<SpriteRenderer>();
            // Without a SpriteRenderer, Crossfade stays null and every later method returns early.
            if (spriteRenderer)
            {
                Crossfade = this.GetOrAddComponent<CrossFadeSprite>();
                if (!Crossfade.SpriteA)
                    Crossfade.SpriteA = spriteRenderer;
                Crossfade.UpdateInitialAlphas();
            }
        }


        public void UpdateAlphaBasedOnDarkness(float darknessAlpha)
        {
            if (!Crossfade || !AffectSprites)
                return;
            if (darknessAlpha == 0)
            {
                Disable();
                return;
            }
            // SpriteA is shown again before its share is set; for example, darkness 0.5 with
            // DropoffRate 2 samples DropOffCurve at 0.25.
            Enable();
            // Take the ratio, then drop it off in alpha to 1, then add the offset.
            Crossfade.PercentageA = DropOffCurve.Sample(darknessAlpha / DropoffRate) + DarknessAlphaOffset;
        }


        public void OnEnable()
        {
            Enable();
            Tevarin.Events.EventSystem.DispatchEvent(MileRel.GameSession.Game.GameSession, "UpdateLights");
        }
        public void OnDisable()
        {
            Disable();
            Tevarin.Events.EventSystem.DispatchEvent(MileRel.GameSession.Game.GameSession, "UpdateLights");
        }
        private void Disable()
        {
            if (!Crossfade)
                return;
            // When disabled, SpriteA is hidden and SpriteB, if present, is made fully opaque.
            if (AffectSprites)
            {
                Crossfade.SpriteA.enabled = false;
                if (Crossfade.SpriteB)
                {
                    var color = Crossfade.SpriteB.color;
                    color.a = 1;
                    Crossfade.SpriteB.color = color;
                }
            }
        }
        private void Enable()
        {
            if (!Crossfade)
                return;
            if (AffectSprites)
            {
                Crossfade.SpriteA.enabled = true;
                Crossfade.UpdateAlphas();
            }
        }
    }
}
