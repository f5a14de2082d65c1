// Stand-in for UnityEngine.Events written for this build: UnityEvents hold persistent listeners (the
// inspector's, added here through AddPersistentListener) and runtime listeners, and call both on Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_Persistent = new List<Delegate>();
        [NonSerialized] internal List<UnityEventCallState> m_States = new List<UnityEventCallState>();
        [NonSerialized] internal List<Delegate> m_Runtime = new List<Delegate>();

        public int GetPersistentEventCount() => m_Persistent.Count;
        public Object GetPersistentTarget(int index) => m_Persistent[index].Target as Object;
        public string GetPersistentMethodName(int index) => m_Persistent[index].Method.Name;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_States[index] = state;
        public UnityEventCallState GetPersistentListenerState(int index) => m_States[index];
        public void RemoveAllListeners() => m_Runtime.Clear();

        internal void AddPersistent(Delegate d) { m_Persistent.Add(d); m_States.Add(UnityEventCallState.RuntimeOnly); }
        protected void Add(Delegate d) => m_Runtime.Add(d);
        protected void Remove(Delegate d) => m_Runtime.Remove(d);
        protected void Call(params object[] args)
        {
            var calls = new List<Delegate>();
            for (int i = 0; i < m_Persistent.Count; i++)
                if (m_States[i] != UnityEventCallState.Off) calls.Add(m_Persistent[i]);
            calls.AddRange(m_Runtime);
            foreach (var d in calls) d.DynamicInvoke(args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);
        public void Invoke() => Call();
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void AddPersistentListener(UnityAction<T0> call) => AddPersistent(call);
        public void Invoke(T0 arg0) => Call(arg0);
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void AddPersistentListener(UnityAction<T0, T1> call) => AddPersistent(call);
        public void Invoke(T0 arg0, T1 arg1) => Call(arg0, arg1);
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => Call(arg0, arg1, arg2);
    }
}
