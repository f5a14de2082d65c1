// Working replacement of the event and action toolkit, written for this build: the per-object event bus.
using System;
using System.Collections.Generic;
using UnityEngine;
using Handler = MileRel.Pelbelia.UEATResources.EventHandler;

/// <summary>
/// Named events per GameObject. A dispatch calls the handlers connected to that object and name at
/// once, in connection order; handlers connected during a dispatch wait for the next one.
/// </summary>
public static class EventSystem
{
    internal sealed class Connection
    {
        public Delegate Handler;
        public Action<EventData> Invoke;
        public bool Removed;
    }

    public static void Connect(GameObject target, string eventName, Action handler) => Add(target, eventName, handler, data => handler());
    public static void Connect(GameObject target, string eventName, Action<EventData> handler) => Add(target, eventName, handler, handler);
    /// <summary>The handler runs only for data that is a T, so typed handlers can share a name.</summary>
    public static void Connect<T>(GameObject target, string eventName, Action<T> handler) where T : EventData
        => Add(target, eventName, handler, data => { if (data is T typed) handler(typed); });

    public static void Disconnect(GameObject target, string eventName, Action handler) => Remove(target, eventName, handler);
    public static void Disconnect(GameObject target, string eventName, Action<EventData> handler) => Remove(target, eventName, handler);
    public static void Disconnect<T>(GameObject target, string eventName, Action<T> handler) where T : EventData => Remove(target, eventName, handler);

    /// <summary>Removes every handler of that event whose delegate belongs to owner.</summary>
    public static void EventDisconnect(GameObject target, string eventName, object owner)
    {
        var list = Connections(target, eventName, false);
        if (list == null) return;
        foreach (var c in list.ToArray())
            if (ReferenceEquals(c.Handler.Target, owner)) Drop(list, c);
    }

    public static void DispatchEvent(GameObject target, string eventName) => DispatchEvent(target, eventName, null);
    public static void DispatchEvent(GameObject target, string eventName, EventData data)
    {
        if (eventName == EventRoutine.CullEventName) EventRoutine.KillAll();
        var list = Connections(target, eventName, false);
        if (list == null) return;
        foreach (var c in list.ToArray())
        {
            if (c.Removed) continue;
            // A handler whose object was destroyed is dropped instead of called.
            if (c.Handler.Target is UnityEngine.Object owner && !owner) { Drop(list, c); continue; }
            c.Invoke(data);
        }
    }

    static void Add(GameObject target, string eventName, Delegate handler, Action<EventData> invoke)
    {
        if (handler == null) return;
        Connections(target, eventName, true)?.Add(new Connection { Handler = handler, Invoke = invoke });
    }

    // Removes the first connection of that delegate; a duplicate stays connected.
    static void Remove(GameObject target, string eventName, Delegate handler)
    {
        var list = Connections(target, eventName, false);
        var c = list?.Find(x => x.Handler.Equals(handler));
        if (c != null) Drop(list, c);
    }

    static void Drop(List<Connection> list, Connection c)
    {
        c.Removed = true;
        list.Remove(c);
    }

    // A null or destroyed target, or a null name, has no connections.
    static List<Connection> Connections(GameObject target, string eventName, bool create)
    {
        if (!target || eventName == null) return null;
        var handler = target.GetComponent<Handler>();
        if (!handler)
        {
            if (!create) return null;
            handler = target.AddComponent<Handler>();
        }
        return handler.Get(eventName, create);
    }
}

/// <summary>The event calls written on the GameObject itself.</summary>
public static class EventSystemExtensions
{
    public static void Connect(this GameObject target, string eventName, Action<EventData> handler) => EventSystem.Connect(target, eventName, handler);
    public static void Disconnect(this GameObject target, string eventName, Action<EventData> handler) => EventSystem.Disconnect(target, eventName, handler);
    public static void DispatchEvent(this GameObject target, string eventName) => EventSystem.DispatchEvent(target, eventName);
    public static void DispatchEvent(this GameObject target, string eventName, EventData data) => EventSystem.DispatchEvent(target, eventName, data);
}

// Not in the global namespace nor in MileRel: there it would hide System.EventHandler, which the
// game's files use by its simple name.
namespace MileRel.Pelbelia.UEATResources
{
    /// <summary>Holds the event connections of its GameObject; EventSystem adds it on the first Connect.</summary>
    public class EventHandler : MonoBehaviour
    {
        readonly Dictionary<string, List<EventSystem.Connection>> m_Events = new Dictionary<string, List<EventSystem.Connection>>();

        internal List<EventSystem.Connection> Get(string eventName, bool create)
        {
            if (!m_Events.TryGetValue(eventName, out var list) && create) m_Events[eventName] = list = new List<EventSystem.Connection>();
            return list;
        }
    }
}
