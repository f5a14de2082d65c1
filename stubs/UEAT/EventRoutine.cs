// Working replacement of the event and action toolkit, written for this build: listeners that run a function when an event arrives.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs its function when the event arrives on the target, then disconnects unless KeepAlive is set.
/// A "CullEventRoutines" dispatch kills every routine still pending.
/// </summary>
public class EventRoutine
{
    public const string CullEventName = "CullEventRoutines";
    static readonly List<EventRoutine> s_Pending = new List<EventRoutine>();

    Action<EventData> m_Func;
    bool m_Killed;

    public GameObject ListenTarget { get; private set; }
    public Events EventName { get; private set; }
    public bool KeepAlive { get; set; }

    /// <summary>A null name connects nothing; subclasses then connect their own listeners.</summary>
    public EventRoutine(GameObject target, Events eventName, Action func)
        : this(target, eventName, func == null ? null : new Action<EventData>(data => func())) { }

    public EventRoutine(GameObject target, Events eventName, Action<EventData> func)
    {
        ListenTarget = target;
        EventName = eventName;
        m_Func = func;
        s_Pending.Add(this);
        if (eventName.EventName != null) EventSystem.Connect(target, eventName, OnEventFunc);
    }

    protected EventRoutine(GameObject target, Events eventName, Action<EventRoutine> func)
        : this(target, eventName, (Action<EventData>)null)
    {
        if (func != null) m_Func = data => func(this);
    }

    // queue and once are accepted for the callers that name them; a routine always connects at
    // once and is never run by the dispatch that is under way when it is made.
    public static EventRoutine Create(GameObject target, Events eventName, Action func, bool keepAlive = false, bool queue = false, bool once = false)
        => new EventRoutine(target, eventName, func) { KeepAlive = keepAlive };

    public static EventRoutine Create(GameObject target, Events eventName, Action<EventData> func, bool queue = false)
        => new EventRoutine(target, eventName, func);

    public static EventRoutine Create(GameObject target, Events eventName, Action<EventRoutine> func, bool keepAlive)
        => new EventRoutine(target, eventName, func) { KeepAlive = keepAlive };

    public static EventRoutine Create<T>(GameObject target, Events eventName, Action<EventRoutine> func, T storedData, bool keepAlive)
        => EventRoutine<T>.Create(target, eventName, func, storedData, keepAlive, false);

    protected void OnEventFunc(EventData data)
    {
        if (m_Killed) return;
        // Spent before its function runs, so the same event sent from inside the function does not run it again.
        if (!KeepAlive) KillRoutine();
        m_Func?.Invoke(data);
    }

    /// <summary>Stops listening; ListenTarget is kept for subclasses that disconnect more.</summary>
    public virtual void KillRoutine()
    {
        if (m_Killed) return;
        m_Killed = true;
        s_Pending.Remove(this);
        if (EventName.EventName != null) EventSystem.Disconnect(ListenTarget, EventName, OnEventFunc);
    }

    internal static void KillAll()
    {
        foreach (var routine in s_Pending.ToArray()) routine.KillRoutine();
    }
}

/// <summary>A routine carrying a value that its function can read and change.</summary>
public class EventRoutine<T> : EventRoutine
{
    public T StoredData { get; set; }

    public EventRoutine(GameObject target, Events eventName, Action<EventRoutine> func, T storedData) : base(target, eventName, func)
    {
        StoredData = storedData;
    }

    public static EventRoutine<T> Create(GameObject target, Events eventName, Action<EventRoutine> func, T storedData, bool keepAlive, bool queue)
        => new EventRoutine<T>(target, eventName, func, storedData) { KeepAlive = keepAlive };
}
