// Working replacement of the event and action toolkit, written for this build: easing curves for timed actions.
using System;
using UnityEngine;

namespace ActionSystem
{
    /// <summary>An easing curve over 0..1; default(Curve) is linear.</summary>
    [Serializable]
    public struct Curve
    {
        internal enum Shape { Linear, Smooth, InOut }

        [SerializeField] Shape m_Shape;

        internal Curve(Shape shape) { m_Shape = shape; }

        /// <summary>The eased progress for t in 0..1 (t is clamped).</summary>
        public float Sample(float t)
        {
            t = Mathf.Clamp01(t);
            if (t >= 1f) return 1f;
            switch (m_Shape)
            {
                case Shape.Smooth: return t * t * (3f - 2f * t);
                case Shape.InOut: return 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI);
                default: return t;
            }
        }

        /// <summary>From at t = 0, exactly to at t = 1.</summary>
        public float Sample(float t, float from, float to) => t >= 1f ? to : from + (to - from) * Sample(t);

        /// <summary>Over a duration: exactly to once t reaches it.</summary>
        public float Sample(float t, float from, float to, float duration) => t >= duration ? to : Sample(t / duration, from, to);
    }

    public static class Ease
    {
        public static Curve Linear => new Curve(Curve.Shape.Linear);
        public static Curve Smooth => new Curve(Curve.Shape.Smooth);
        public static Curve InOut => new Curve(Curve.Shape.InOut);
    }
}
