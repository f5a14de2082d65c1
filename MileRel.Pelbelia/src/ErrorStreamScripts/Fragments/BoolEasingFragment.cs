/*
 * Eases a value between 0 and 1, toward 1 while a predicate holds and toward 0 while it fails, and
 * exposes it through an animation curve.
 */
using System.Linq;
using System;
using UnityEngine;

namespace MileRel.Pelbelia.ErrorStreamScripts.Fragments
{
    public class BoolEasingFragment
    {
        public readonly Func<bool> Predicate;
        public readonly AnimationCurve Curve;
        public readonly float Duration;

        private float _alpha;
        public float Alpha => Curve.Evaluate(_alpha);

        public BoolEasingFragment(Func<bool> predicate, AnimationCurve curve = null, float? duration = null)
        { 
            Predicate = predicate;
            Duration = duration ?? 1.0f;
            Curve = curve ?? AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// Each call moves _alpha by dt/Duration in the predicate's direction, clamped to [0,1];
        /// with Duration 2 and dt 0.5 it moves 0.25, so a full fade takes two seconds.
        /// </summary>
        public void Update(float dt) => _alpha = Math.Max(0.0f, Math.Min(1.0f, _alpha + dt * (Predicate() ? 1.0f : -1.0f) * (1.0f / Duration)));

        public void Reset(float v) => _alpha = v;

        public void Reset() => _alpha = Predicate() ? 1.0f : 0.0f;
    }
}
