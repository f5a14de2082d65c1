/*
 * Pushes rigidbodies that stay inside this trigger in the direction the trigger is moving. Each
 * physics step, and by default only while Select is held, it applies its own velocity times
 * ForceScale. That force is scaled by any GhostTriggerMultiplier on the other collider or its
 * ancestors, and each axis is clamped to MaxForce or to the multiplier's cap.
 */
using ActionSystem;
using MileRel.AgnosticCoroutines;
using MileRel.GameSession;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.SceneManagement.Middlewares;
using UnityEngine;

namespace MileRel.Pelbelia.Physics
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class GhostTrigger : MonoBehaviour
    {
        public float ForceScale = 100;
        public float MaxForce = 1000;
        public bool OnlyOnMouseDown = true;
        private void OnTriggerStay2D(Collider2D collision)
        {
            if (!collision.attachedRigidbody)
                return;
            if (OnlyOnMouseDown)
            {
                if (!PelbeliaInputActions.Instance.Player.Select.IsPressed())
                    return;
            }
            var forceToAdd = GetComponent<Rigidbody2D>().linearVelocity * ForceScale;
            var multiplier = collision.transform.GetComponentInParent<GhostTriggerMultiplier>();
            float max = MaxForce;
            if (multiplier)
            {
                forceToAdd *= multiplier.ForceMultiplier;
                forceToAdd.x *= multiplier.XMultiplier;
                forceToAdd.y *= multiplier.YMultiplier;
                max = multiplier.OverrideMaxForce ? multiplier.MaxForce : max;
            }
            // Clamps each axis, not the length: with max 1000, a force of (1500, -300) becomes
            // (1000, -300).
            forceToAdd.x = Mathf.Sign(forceToAdd.x) * Mathf.Min(Mathf.Abs(forceToAdd.x), max);
            forceToAdd.y = Mathf.Sign(forceToAdd.y) * Mathf.Min(Mathf.Abs(forceToAdd.y), max);
            collision.attachedRigidbody.AddForce(forceToAdd);
        }
    }
}
