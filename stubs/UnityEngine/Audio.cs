// Stand-in for Unity's AudioSource, AudioClip and AudioListener written for this build: nothing is heard; a
// playing source's time runs on with the frames' unscaled time and its pitch, wraps when it loops and stops at
// the clip's end otherwise.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] float m_Volume = 1f;
        double m_Time, m_Delay;
        bool m_Playing, m_Ticking;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public int priority { get; set; } = 128;
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool isPlaying => m_Playing;
        public float time { get => (float)m_Time; set => m_Time = Math.Clamp(value, 0, Length); }
        public int timeSamples
        {
            get => clip == null ? 0 : (int)Math.Floor(m_Time * clip.frequency + 1e-6);
            set => m_Time = clip == null || clip.frequency == 0 ? 0 : Math.Clamp((double)value / clip.frequency, 0, Length);
        }
        double Length => clip == null || clip.frequency == 0 ? 0 : (double)clip.samples / clip.frequency;

        public void Play() => PlayDelayed(0f);
        public void PlayDelayed(float delay)
        {
            if (m_Playing) m_Time = 0;
            m_Playing = true;
            m_Delay = delay;
            if (!m_Ticking) { m_Ticking = true; Host.BeforeFrame += Tick; }
        }
        public void Stop() { m_Playing = false; m_Time = 0; m_Delay = 0; }

        void Tick()
        {
            m_Ticking = false;
            if (m_Destroyed || !m_Playing) return;
            if (!isActiveAndEnabled) { Stop(); return; }
            m_Ticking = true;
            Host.BeforeFrame += Tick;
            double dt = Time.unscaledDeltaTime;
            if (m_Delay > 0) { m_Delay -= dt; if (m_Delay >= 0) return; dt = -m_Delay; m_Delay = 0; }
            m_Time += dt * Math.Abs(pitch);
            if (m_Time < Length) return;
            if (loop && Length > 0) m_Time %= Length;
            else Stop();
        }
    }
}
