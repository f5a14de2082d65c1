// Stand-in for the Unity engine types UnityEngine.AnimationCurve and UnityEngine.Keyframe, written for this build.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }

        // Slopes (value per unit of time) arriving at and leaving the key; infinity makes a step.
        public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }
        public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
    }

    // Keys joined by cubic Hermite segments; the value holds still before the first key and after the last.
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] private Keyframe[] m_Curve;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve()
        {
            m_Curve = new Keyframe[0];
        }

        // A copy of the keys sorted by time; setting replaces them all.
        public Keyframe[] keys
        {
            get { return (Keyframe[])m_Curve.Clone(); }
            set
            {
                Keyframe[] copy = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
                m_Curve = copy;
            }
        }

        public int length { get { return m_Curve.Length; } }

        public Keyframe this[int index] { get { return m_Curve[index]; } }

        public float Evaluate(float time)
        {
            Keyframe[] k = m_Curve;
            if (k.Length == 0) return 0f;
            if (k.Length == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;

            int i = 0;
            while (i < k.Length - 2 && time >= k[i + 1].time) i++;
            Keyframe a = k[i];
            Keyframe b = k[i + 1];

            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;

            float s = (time - a.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float m0 = a.outTangent * dt;
            float m1 = b.inTangent * dt;
            return (2f * s3 - 3f * s2 + 1f) * a.value
                + (s3 - 2f * s2 + s) * m0
                + (-2f * s3 + 3f * s2) * b.value
                + (s3 - s2) * m1;
        }

        // Adds a key with flat tangents; returns its index, or -1 when a key already sits at that time.
        public int AddKey(float time, float value)
        {
            return AddKey(new Keyframe(time, value));
        }

        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Curve.Length; i++)
            {
                if (m_Curve[i].time == key.time) return -1;
            }
            List<Keyframe> list = new List<Keyframe>(m_Curve);
            int index = 0;
            while (index < list.Count && list[index].time < key.time) index++;
            list.Insert(index, key);
            m_Curve = list.ToArray();
            return index;
        }

        // Replaces the key at index and returns where it lands after sorting.
        public int MoveKey(int index, Keyframe key)
        {
            RemoveKey(index);
            int result = AddKey(key);
            return result;
        }

        public void RemoveKey(int index)
        {
            List<Keyframe> list = new List<Keyframe>(m_Curve);
            list.RemoveAt(index);
            m_Curve = list.ToArray();
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, tangent, tangent),
                new Keyframe(timeEnd, valueEnd, tangent, tangent));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, 0f),
                new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_Curve.Length != other.m_Curve.Length) return false;
            for (int i = 0; i < m_Curve.Length; i++)
            {
                Keyframe a = m_Curve[i];
                Keyframe b = other.m_Curve[i];
                if (!a.time.Equals(b.time) || !a.value.Equals(b.value) || !a.inTangent.Equals(b.inTangent) || !a.outTangent.Equals(b.outTangent))
                    return false;
            }
            return true;
        }

        public override bool Equals(object o) { return Equals(o as AnimationCurve); }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (Keyframe k in m_Curve) hash = hash * 31 + k.time.GetHashCode() * 7 + k.value.GetHashCode();
            return hash;
        }
    }
}
