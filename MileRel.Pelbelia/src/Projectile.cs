/*
 * Immutable bundle of a duration, a frequency and two optional callbacks, one taking a float and
 * one ending; defaults are 1, 60 and no callbacks.
 */
using System;

namespace MileRel.Pelbelia
{
    public class Projectile
    {

        public readonly float Duration;
        public readonly float Frequency;
        public readonly Action<float> Updater;
        public readonly Action End;

        public Projectile(float duration = 1, float frequency = 60, Action<float> updater = null, Action end = null)
        {
            this.Duration = duration;
            this.Frequency = frequency;
            this.Updater = updater;
            this.End = end;
        }
    }
}
