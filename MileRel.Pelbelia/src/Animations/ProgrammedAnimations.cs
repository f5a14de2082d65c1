/*
 * Animates GameObjects and their child sprite renderers. LerpToPosition and LerpToScale start a
 * coroutine on an ObjectActions component fetched through GetOrAddComponent. Each frame the
 * coroutine moves the value part of the way toward the target, then snaps it exactly onto the
 * target when it arrives, when the object is gone, or when a "LineStarted" event on the game
 * session fires. FadeSpriteWithAnimator is a coroutine the caller starts; it ties a sprite's alpha
 * to the progress of a layer-0 animator transition. GetFade and GetColorShift create an
 * ActionGroup, or append to one passed in, so several calls can build up a single group.
 */
using ActionSystem;
using ActionSystem.Internal;
using MileRel.Extensions.GameObject;
using System.Collections;
using System.Linq.Expressions;
using UnityEngine;

namespace MileRel.Pelbelia.Animations
{
    public static class ProgrammedAnimations
    {
        /// <summary>
        /// Multiplied by smoothDeltaTime to get the fraction of the remaining gap covered each
        /// frame. At 60 fps that is 3 × ~0.0167 ≈ 0.05, about 5% per frame, so the motion eases out
        /// and never lands exactly without the final snap.
        /// </summary>
        const float LERP_SPEED = 3;

        public static void LerpToPosition(this GameObject obj, Vector3 pos)
        {
            // The coroutine runs on a component of obj itself, so it stops if obj is disabled or
            // destroyed.
            obj.GetOrAddComponent<ObjectActions>().StartCoroutine(LerpToPositionRoutine(obj, pos));
        }

        public static void LerpToScale(this GameObject obj, Vector3 scale)
        {
            obj.GetOrAddComponent<ObjectActions>().StartCoroutine(LerpToScaleRoutine(obj, scale));
        }

        static IEnumerator LerpToPositionRoutine(GameObject obj, Vector3 pos)
        {
            // Hard break if a line has started
            var instant = false;
            // The callback only flips the local captured by the closure; the loop below reads it
            // on its next frame and falls through to the snap.
            EventRoutine.Create(GameSession.Game.GameSession,
                                "LineStarted",
                                () =>
                                {
                                    instant = true;
                                }
            );

            // Unity's Vector3 inequality uses a small tolerance, so the exponential approach does
            // end. A destroyed object compares equal to null here and also ends the loop.
            while (obj != null && obj.transform.position != pos && !instant)
            {
                obj.transform.position = Vector3.Lerp(obj.transform.position, pos, Time.smoothDeltaTime * LERP_SPEED);
                yield return null;
            }

            // The snap closes the small leftover gap and also applies the target at once after
            // LineStarted; it is skipped if obj was destroyed.
            if (obj)
            {
                obj.transform.position = pos;
            }
        }

        static IEnumerator LerpToScaleRoutine(GameObject obj, Vector3 scale)
        {
            // Hard break if a line has started
            var instant = false;
            EventRoutine.Create(GameSession.Game.GameSession,
                                "LineStarted",
                                () =>
                                {
                                    instant = true;
                                }
            );

            // Same pattern as the position loop, applied to localScale.
            while (obj != null && obj.transform.localScale != scale && !instant)
            {
                obj.transform.localScale = Vector3.Lerp(obj.transform.localScale, scale, Time.smoothDeltaTime * LERP_SPEED);
                yield return null;
            }

            if (obj)
            {
                obj.transform.localScale = scale;
            }
        }

        public static IEnumerator FadeSpriteWithAnimator(SpriteRenderer spriteToFade, Animator animatorToFollow, float targetAlpha, Curve curve = default, System.Action callback = null)
        {
            float start = spriteToFade.color.a;
            float progress = 0;
            // The loop ends when the alpha exactly equals targetAlpha or when the sprite is
            // destroyed; start is captured once, before the loop.
            while (spriteToFade && spriteToFade.color.a != targetAlpha)
            {
                if (!animatorToFollow)
                {
                    // Leaving here skips the callback; it runs only when the loop ends normally.
                    yield break;
                }

                // Only layer 0 is followed. For example, readings of 0.3, 0.7 and then 0 after the
                // transition ends give progress 0.3, 0.7 and then 1.
                AnimatorTransitionInfo transitionInfo = animatorToFollow.GetAnimatorTransitionInfo(0);

                // Outside a transition normalizedTime is 0, so the alpha stays at the start value
                // until one begins; once it has ended, progress counts as complete.
                progress = transitionInfo.normalizedTime < progress ? 1 : transitionInfo.normalizedTime;
                var newAlpha = curve.Sample(progress, start, targetAlpha, 1);

                var newColor = spriteToFade.color;
                newColor.a = newAlpha;
                spriteToFade.color = newColor;
                yield return null;
            }

            // This also runs when the sprite was destroyed partway through the fade.
            callback?.Invoke();
            yield break;
        }

        /// <summary>
        /// Requires obj to carry an ICharacter component. The fade itself is built by that
        /// component and added to grp.
        /// </summary>
        public static ActionGroup GetFade(this GameObject obj,
                                                 float target,
                                                 float duration,
                                                 Curve curve = default,
                                                 ActionGroup grp = null)
        {
            if (grp == null)
            {
                grp = new ActionGroup();
            }

            grp.AddAction(obj.GetComponent<ICharacter>().GetFade(target, duration, curve));

            return grp;
        }

        /// <summary>
        /// Not an extension method. It adds one colour tween per SpriteRenderer on obj and its
        /// active children, all sharing the same target, duration and curve.
        /// </summary>
        public static ActionGroup GetColorShift(GameObject obj,
                                                 Color target,
                                                 float duration,
                                                 Curve curve = default,
                                                 ActionGroup grp = null)
        {
            if (grp == null)
            {
                grp = new ActionGroup();
            }

            var allRenderers = obj.GetComponentsInChildren<SpriteRenderer>();

            foreach (var r in allRenderers)
            {
                // The expression selects the color member of this renderer, which is the value the
                // action animates.
                var prop = r.GetProperty(o => o.color);
                Action.Property(grp, prop, target, duration, curve);
            }

            return grp;
        }

        /// <summary>
        /// Sets the colour outright, alpha included, on obj and its active children.
        /// </summary>
        public static void SetColorAll(this GameObject obj, Color color)
        {
            var allRenderers = obj.GetComponentsInChildren<SpriteRenderer>();

            foreach (var r in allRenderers)
            {
                r.color = color;
            }
        }

        public static void SetFlipxAll(this GameObject obj, bool value)
        {
            var allRenderers = obj.GetComponentsInChildren<SpriteRenderer>();

            foreach (var r in allRenderers)
            {
                r.flipX = value;
            }
        }

        /// <summary>
        /// Keeps each renderer's own alpha. For example, a renderer at alpha 0.5 given opaque red
        /// becomes red at alpha 0.5.
        /// </summary>
        public static void SetRGBAll(this GameObject obj, Color color)
        {
            var allRenderers = obj.GetComponentsInChildren<SpriteRenderer>();

            foreach (var r in allRenderers)
            {
                r.color = new Color(color.r, color.g, color.b, r.color.a);
            }
        }
    }
}
