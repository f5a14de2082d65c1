/*
 * Defines a custom Input System interaction that turns a press, drag and release into a swipe. The
 * static constructor registers it under "Pelbelia/Swipe", and the empty Initialize method runs
 * before scene load, which makes that constructor run before any binding can refer to the name.
 * Process saves the sibling position control's value when the bound control is pressed and starts
 * the action. On release it measures the drag, scaled by the screen's shorter side, and performs
 * only if the drag reaches past the threshold vector along its direction and stays close to its
 * angle; otherwise it cancels. Reset clears the saved press point.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace MileRel.Pelbelia.InputManager
{
    public class SwipeInteraction : IInputInteraction
    {
        /// <summary>
        /// Threshold components are fractions of the screen's shorter side, matching
        /// NormalizeForScreen; the vector sets both the required direction and the required length.
        /// </summary>
        public float thresholdX;
        public float thresholdY;
        /// <summary>
        /// Twice the angle between drag and threshold must stay below this, so the default of 30
        /// degrees allows up to 15 degrees either side.
        /// </summary>
        public float thresholdAngle = Mathf.Deg2Rad * 30f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize()
        {
        }

        static SwipeInteraction()
        {
            InputSystem.RegisterInteraction<SwipeInteraction>(
                "Pelbelia/Swipe");
        }

        public Vector2 threshold
        {
            get => new Vector2(thresholdX, thresholdY);
            set
            {
                thresholdX = value.x;
                thresholdY = value.y;
            }
        }

        /// <summary>
        /// Raw position value saved at press time; null until a press starts the interaction and
        /// again after Reset.
        /// </summary>
        private Vector2? pressPosition = null;

        public void Process(ref InputInteractionContext context)
        {
            // Looks for a "position" control next to the pressed control under the same parent,
            // such as a pointer's position beside its press button; without one, the phase is left
            // unchanged.
            var position = context.control.parent?.GetChildControl<Vector2Control>("position");
            if (position == null)
            {
                Debug.LogError($"The swipe interaction expects a sibling \"position\" control to be available. Action: {context.action}");
                return;
            }

            switch (context.phase)
            {
                case InputActionPhase.Waiting:
                    if (context.control.IsPressed())
                    {
                        pressPosition = position.value;
                        context.Started();
                        return;
                    }

                    break;

                case InputActionPhase.Started:
                    if (!context.control.IsPressed())
                    {
                        // Example on a 1920x1080 screen: a 540-pixel drag to the right gives delta
                        // (0.5, 0); with threshold (0.3, 0), dot/sqrMag is 0.15/0.09 ≈ 1.67 and
                        // the angle is 0, so the swipe performs.
                        var delta = NormalizeForScreen(
                            position.value - pressPosition.Value);
                        // A zero threshold makes dot/sqrMag 0/0, which is NaN, so the comparison
                        // fails and the release cancels.
                        var th = threshold;
                        var sqrMag = th.sqrMagnitude;
                        var dot = Vector2.Dot(delta, th);
                        // dot/sqrMag > 1 means the projection onto the threshold direction is longer
                        // than the threshold itself.
                        if (dot / sqrMag > 1
                            && 2f * Angle(delta, sqrMag, dot) < thresholdAngle)
                        {
                            context.Performed();
                            return;
                        }

                        // Releases that are too short or off-angle report Canceled instead of
                        // Performed.
                        context.Canceled();
                        return;
                    }

                    break;
            }

            return;

            // Angle in radians between drag and threshold, from the cosine dot / (|threshold| *
            // |drag|).
            float Angle(Vector2 displacement, float threshMagSq, float dot)
            {
                var t = Mathf.Sqrt(threshMagSq);
                return Mathf.Acos(dot / (t * displacement.magnitude));
            }
        }

        public void Reset()
        {
            pressPosition = null;
        }

        /// <summary>
        /// Dividing by the shorter side keeps thresholds the same fraction of the screen at any
        /// resolution or orientation.
        /// </summary>
        private static Vector2 NormalizeForScreen(Vector2 position)
        {
            var shorterSide = Mathf.Min(Screen.width, Screen.height);
            return position / shorterSide;
        }
    }
}
