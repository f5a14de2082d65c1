// Working replacement of the event and action toolkit, written for this build: timed actions (delays, calls, property tweens) in groups and sequences.
using System;
using System.Collections.Generic;
using MileRel.PropertyDelegate;
using UnityEngine;

namespace ActionSystem
{
    /// <summary>Something that runs over time when its group is updated; the statics add actions to a group.</summary>
    public abstract class Action
    {
        public abstract bool IsCompleted();
        public abstract void Update(float deltaTime);
        /// <summary>Jumps to the end: applies end values and runs pending calls, in order.</summary>
        public abstract void InstantComplete();

        /// <summary>
        /// Both forms run while ObjectActions.Paused is set: the game's load pauses, then waits on a default-form
        /// fade and on a "NewSceneLoaded" sent through a sequence made with pausable false.
        /// </summary>
        public static ActionSequence Sequence(ActionGroup parent, bool pausable = true) => Add(parent, new ActionSequence());

        public static ActionGroup Group(ActionGroup parent, bool serial) => Add(parent, new ActionGroup(serial));
        public static Action Delay(ActionGroup seq, float seconds) => Add(seq, new Internal.DelayAction(seconds));
        public static Action Call(ActionGroup seq, System.Action func) => Add(seq, new Internal.CallAction(func));
        public static Action Call<T>(ActionGroup seq, Action<T> func, T arg) => Call(seq, () => func(arg));
        public static Action Call<T1, T2>(ActionGroup seq, Action<T1, T2> func, T1 arg1, T2 arg2) => Call(seq, () => func(arg1, arg2));
        public static Action Call<T1, T2, T3>(ActionGroup seq, Action<T1, T2, T3> func, T1 arg1, T2 arg2, T3 arg3) => Call(seq, () => func(arg1, arg2, arg3));

        /// <summary>Tweens the property to target over duration seconds, from the value it has when the tween starts.</summary>
        public static Action Property<T>(ActionGroup parent, IPropertyDelegate<T> prop, T target, float duration, Curve curve = default)
            => Add(parent, new Internal.PropertyAction<T>(prop, target, duration, curve));

        static T Add<T>(ActionGroup parent, T action) where T : Action
        {
            parent.AddAction(action);
            return action;
        }
    }

    /// <summary>Actions run one after another (serial) or all together.</summary>
    public class ActionGroup : Action
    {
        readonly List<Action> m_Actions = new List<Action>();
        readonly bool m_Serial;
        int m_Index;

        public ActionGroup() : this(false) { }
        public ActionGroup(bool serial) { m_Serial = serial; }

        public void AddAction(Action action) => m_Actions.Add(action);
        public ActionSequence Sequence() => Sequence(this);
        public ActionGroup Group() => Group(this, false);
        public Action Call(System.Action func) => Call(this, func);
        public Action Call<T>(Action<T> func, T arg) => Call(this, func, arg);
        public Action Property<T>(IPropertyDelegate<T> prop, T target, double duration, Curve curve = default) => Property(this, prop, target, (float)duration, curve);

        public override bool IsCompleted() => m_Serial ? m_Index >= m_Actions.Count : m_Actions.TrueForAll(a => a.IsCompleted());

        public override void Update(float deltaTime)
        {
            if (!m_Serial)
            {
                foreach (var a in m_Actions.ToArray()) a.Update(deltaTime);
                m_Actions.RemoveAll(a => a.IsCompleted());
                return;
            }
            // What follows a finished action starts in the same update, so calls after a delay run
            // the frame it ends.
            while (m_Index < m_Actions.Count)
            {
                int i = m_Index;
                var a = m_Actions[i];
                a.Update(deltaTime);
                if (!a.IsCompleted()) return;
                m_Index = Math.Max(m_Index, i + 1);
                deltaTime = 0f;
            }
        }

        public override void InstantComplete()
        {
            // A call may complete this group again; finished actions then do nothing.
            if (m_Serial)
            {
                for (int i = m_Index; i < m_Actions.Count; i++) m_Actions[i].InstantComplete();
                m_Index = m_Actions.Count;
                return;
            }
            foreach (var a in m_Actions.ToArray()) a.InstantComplete();
            m_Actions.RemoveAll(a => a.IsCompleted());
        }
    }

    public class ActionSequence : ActionGroup
    {
        public ActionSequence() : base(true) { }
    }
}

namespace ActionSystem.Internal
{
    public sealed class DelayAction : Action
    {
        readonly float m_Seconds;
        float m_Time;
        bool m_Done;

        public DelayAction(float seconds) { m_Seconds = seconds; }

        public override bool IsCompleted() => m_Done;
        public override void Update(float deltaTime)
        {
            m_Time += deltaTime;
            if (m_Time >= m_Seconds) m_Done = true;
        }
        public override void InstantComplete() => m_Done = true;
    }

    public sealed class CallAction : Action
    {
        readonly System.Action m_Func;
        bool m_Done;

        public CallAction(System.Action func) { m_Func = func; }

        public override bool IsCompleted() => m_Done;
        public override void Update(float deltaTime) => InstantComplete();
        public override void InstantComplete()
        {
            if (m_Done) return;
            m_Done = true;
            m_Func?.Invoke();
        }
    }

    public sealed class PropertyAction<T> : Action
    {
        static readonly Func<T, T, float, T> s_Lerp = (Func<T, T, float, T>)(
            typeof(T) == typeof(float) ? new Func<float, float, float, float>(Mathf.LerpUnclamped)
            : typeof(T) == typeof(Color) ? new Func<Color, Color, float, Color>(Color.LerpUnclamped)
            : typeof(T) == typeof(Vector3) ? (Delegate)new Func<Vector3, Vector3, float, Vector3>(Vector3.LerpUnclamped)
            : null);

        readonly IPropertyDelegate<T> m_Prop;
        readonly T m_Target;
        readonly float m_Duration;
        readonly Curve m_Curve;
        T m_Start;
        float m_Time;
        bool m_Started, m_Done;

        public PropertyAction(IPropertyDelegate<T> prop, T target, float duration, Curve curve)
        {
            if (s_Lerp == null) throw new NotSupportedException("No tween for properties of type " + typeof(T).Name);
            m_Prop = prop;
            m_Target = target;
            m_Duration = duration;
            m_Curve = curve;
        }

        public override bool IsCompleted() => m_Done;

        public override void Update(float deltaTime)
        {
            if (m_Done) return;
            if (!m_Started)
            {
                m_Started = true;
                m_Start = m_Prop.GetValue();
            }
            m_Time += deltaTime;
            if (m_Time >= m_Duration) InstantComplete();
            else m_Prop.SetValue(s_Lerp(m_Start, m_Target, m_Curve.Sample(m_Time / m_Duration)));
        }

        public override void InstantComplete()
        {
            if (m_Done) return;
            m_Done = true;
            m_Prop.SetValue(m_Target);
        }
    }
}
