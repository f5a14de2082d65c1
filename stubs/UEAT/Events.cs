// Working replacement of the event and action toolkit, written for this build: event names and their declarations.
using System;
using UnityEngine;

/// <summary>An event name, as serialized fields hold it; converts to and from string.</summary>
[Serializable]
public struct Events
{
    public string EventName;
    public GameObject EventObject;

    public Events(string eventName, GameObject eventObject = null)
    {
        EventName = eventName;
        EventObject = eventObject;
    }

    public static implicit operator Events(string eventName) => new Events(eventName);
    public static implicit operator string(Events events) => events.EventName;
    public override string ToString() => EventName;

    // Names of the game's own events that its files write as Events.X.
    public const string SettingsLoaded = "SettingsLoaded", PreSceneActivate = "PreSceneActivate", GameLoaded = "GameLoaded",
        ResetState = "ResetState", WorldTimeUpdated = "WorldTimeUpdated", DebugRoomLoaded = "DebugRoomLoaded", SetMusic = "SetMusic",
        SetMusicVolume = "SetMusicVolume", SetDefaultMusic = "SetDefaultMusic", PostRoomLoaded = "PostRoomLoaded";
}

/// <summary>An event name with the data to send and the object to send it to.</summary>
[Serializable]
public struct EventsWithData
{
    public string EventName;
    public EventData EventData;
    public GameObject EventObject;

    public EventsWithData(string eventName, EventData data, GameObject eventObject)
    {
        EventName = eventName;
        EventData = data;
        EventObject = eventObject;
    }
}

/// <summary>Declares the events a class sends or listens to and the type of their data; read by no code at run time.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RegisterEventsAttribute : Attribute
{
    public Type DataType { get; }
    public string[] EventNames { get; }

    public RegisterEventsAttribute(params string[] eventNames) : this(null, eventNames) { }
    public RegisterEventsAttribute(Type dataType, params string[] eventNames)
    {
        DataType = dataType;
        EventNames = eventNames;
    }
}

/// <summary>Names of the engine-loop events that the game's event handler sends on the session object.</summary>
public static class Update
{
    public static class Events
    {
        public const string Update = "Update/Update", LateUpdate = "Update/LateUpdate", FixedUpdate = "Update/FixedUpdate";
    }
}

public static class Initialization
{
    public static class Events
    {
        public const string Start = "Initialization/Start";
    }
}
