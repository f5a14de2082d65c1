// Stand-in for Unity's Animator, its controller, parameters, state infos and StateMachineBehaviour, written
// for this build: no clip is sampled; the animator keeps its parameters and, per layer, the current state, its
// time and a cross-fade, and calls the states' behaviours (enter, update, exit) once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_ShortName;
        internal float m_Time, m_Length;
        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_ShortName;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_FullPath || h == m_ShortName; }
    }

    public struct AnimatorTransitionInfo
    {
        internal float m_Time, m_Duration;
        public float normalizedTime => m_Time;
        public float duration => m_Duration;
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>An animator controller asset. Not Unity API: the start and the tests build it with AddParameter,
    /// AddLayer and AddState (the first state of a layer is its default state).</summary>
    public class RuntimeAnimatorController : Object
    {
        public class State
        {
            public string name;
            public float length;
            public int layer;
            public StateMachineBehaviour[] behaviours;
        }

        internal readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        internal readonly List<string> m_Layers = new List<string> { "Base Layer" };
        internal readonly List<State> m_States = new List<State>();

        public AnimatorControllerParameter AddParameter(string name, AnimatorControllerParameterType type)
        {
            var p = new AnimatorControllerParameter { name = name, type = type };
            m_Parameters.Add(p);
            return p;
        }
        public int AddLayer(string name) { m_Layers.Add(name); return m_Layers.Count - 1; }
        public State AddState(string name, float length, params StateMachineBehaviour[] behaviours) => AddState(0, name, length, behaviours);
        public State AddState(int layer, string name, float length, params StateMachineBehaviour[] behaviours)
        {
            var s = new State { name = name, length = length, layer = layer, behaviours = behaviours };
            m_States.Add(s);
            return s;
        }
    }

    public class Animator : Behaviour
    {
        class Layer
        {
            public string name;
            public float weight, time, nextTime, fade, fadeLength;
            public RuntimeAnimatorController.State current, next;
            public bool entered, nextEntered;
        }

        [SerializeField] RuntimeAnimatorController m_Controller;
        readonly Dictionary<int, double> m_Values = new Dictionary<int, double>();
        Layer[] m_Run;
        Dictionary<RuntimeAnimatorController.State, StateMachineBehaviour[]> m_Behaviours;

        public Animator() { Host.BeforeFrame += Tick; }

        void Tick()
        {
            if (m_Destroyed) return;
            Host.BeforeFrame += Tick;
            if (!isActiveAndEnabled) return;
            try { Update(Time.deltaTime); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { m_Controller = value; m_Run = null; } }
        public AnimatorControllerParameter[] parameters => m_Controller == null ? new AnimatorControllerParameter[0] : m_Controller.m_Parameters.ToArray();

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return (int)~crc;
        }

        // Values are kept by hash whether or not the controller declares the parameter.
        double Value(int id) { _ = Run; return m_Values.TryGetValue(id, out var v) ? v : 0; }
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => (float)Value(id);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_Values[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)Value(id);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_Values[id] = value ? 1 : 0;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Value(id) != 0;
        public void SetTrigger(string name) => SetBool(name, true);
        public void SetTrigger(int id) => SetBool(id, true);
        public void ResetTrigger(string name) => SetBool(name, false);
        public void ResetTrigger(int id) => SetBool(id, false);

        Layer[] Run
        {
            get
            {
                if (m_Run != null) return m_Run;
                var c = m_Controller;
                m_Run = c == null ? new Layer[0] : c.m_Layers.Select((n, i) => new Layer { name = n, weight = i == 0 ? 1 : 0, current = c.m_States.FirstOrDefault(s => s.layer == i) }).ToArray();
                // Each animator gets its own copies of the states' behaviours.
                m_Behaviours = c?.m_States.ToDictionary(s => s, s => s.behaviours.Select(b => Instantiate(b)).ToArray());
                foreach (var p in c?.m_Parameters ?? Enumerable.Empty<AnimatorControllerParameter>())
                    if (!m_Values.ContainsKey(p.nameHash))
                        m_Values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1 : 0;
                return m_Run;
            }
        }
        Layer At(int i) => i >= 0 && i < Run.Length ? Run[i] : null;

        public int GetLayerIndex(string layerName) => Array.FindIndex(Run, l => l.name == layerName);
        public void SetLayerWeight(int layerIndex, float weight) => Run[layerIndex].weight = weight;
        public float GetLayerWeight(int layerIndex) => Run[layerIndex].weight;
        internal void DestroyBehaviours() { foreach (var b in m_Behaviours?.Values.SelectMany(x => x) ?? Enumerable.Empty<StateMachineBehaviour>()) b.DestroyNow(); }
        public T[] GetBehaviours<T>() where T : StateMachineBehaviour => Run.Length == 0 ? new T[0] : m_Behaviours.Values.SelectMany(b => b).OfType<T>().ToArray();

        AnimatorStateInfo Info(int layer, RuntimeAnimatorController.State s, float time) => s == null ? default : new AnimatorStateInfo
        {
            m_FullPath = StringToHash(Run[layer].name + "." + s.name), m_ShortName = StringToHash(s.name),
            m_Length = s.length, m_Time = s.length > 0 ? time / s.length : 0
        };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var l = At(layerIndex); return l == null ? default : Info(layerIndex, l.current, l.time); }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = At(layerIndex);
            if (l?.next == null) return default;
            return new AnimatorTransitionInfo { m_Duration = l.fadeLength, m_Time = l.fadeLength > 0 ? Mathf.Clamp01(l.fade / l.fadeLength) : 1 };
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => GoTo(stateName, layer, 0f, normalizedTime);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f)
            => GoTo(stateName, layer, normalizedTransitionDuration, normalizedTimeOffset);

        // The switch happens in the next update, as a transition of the given length (a fraction of the current state's).
        void GoTo(string stateName, int layer, float duration, float offset)
        {
            for (int i = 0; i < Run.Length; i++)
            {
                var l = Run[i];
                var s = layer < 0 || layer == i ? m_Controller.m_States.FirstOrDefault(x => x.layer == i && (x.name == stateName || l.name + "." + x.name == stateName)) : null;
                if (s == null) continue;
                if (l.next != null && l.nextEntered) Send(i, l.next, l.nextTime, 2);
                l.next = s; l.nextEntered = false; l.nextTime = offset * s.length;
                l.fade = 0; l.fadeLength = duration * (l.current?.length ?? 0);
                return;
            }
            Debug.LogWarning($"Animator: state '{stateName}' could not be found");
        }

        /// <summary>Moves every layer on by deltaTime seconds; the host calls it once a frame.</summary>
        public void Update(float deltaTime)
        {
            for (int i = 0; i < Run.Length; i++)
            {
                var l = Run[i];
                if (l.current == null && l.next != null) { l.current = l.next; l.time = l.nextTime; l.next = null; }
                if (l.current == null) continue;
                if (!l.entered) { l.entered = true; Send(i, l.current, l.time, 0); }
                else { l.time += deltaTime; Send(i, l.current, l.time, 1); }
                if (l.next == null) continue;
                if (!l.nextEntered) { l.nextEntered = true; Send(i, l.next, l.nextTime, 0); }
                else { l.nextTime += deltaTime; l.fade += deltaTime; Send(i, l.next, l.nextTime, 1); }
                if (l.next != null && l.fade >= l.fadeLength)
                {
                    Send(i, l.current, l.time, 2);
                    l.current = l.next; l.time = l.nextTime; l.next = null;
                }
            }
        }

        void Send(int layer, RuntimeAnimatorController.State s, float time, int message)
        {
            var info = Info(layer, s, time);
            foreach (var b in m_Behaviours[s])
            {
                if (message == 0) b.OnStateEnter(this, info, layer);
                else if (message == 1) b.OnStateUpdate(this, info, layer);
                else b.OnStateExit(this, info, layer);
            }
        }
    }
}
