// Working replacement of the event and action toolkit, written for this build: the data sent with an event.
/// <summary>The data a dispatch passes to its handlers; events without data pass null.</summary>
public class EventData { }

public class EventData<T> : EventData
{
    public T value;

    public EventData(T value) { this.value = value; }

    /// <summary>Null data (for instance the result of an "as" that failed) gives default(T).</summary>
    public static implicit operator T(EventData<T> data) => data == null ? default : data.value;
}

public class EventData<T1, T2> : EventData
{
    public T1 value;
    public T2 value2;

    public EventData(T1 value, T2 value2)
    {
        this.value = value;
        this.value2 = value2;
    }
}

public class BoolEvent : EventData<bool> { public BoolEvent(bool value) : base(value) { } }

public class IntEvent : EventData<int> { public IntEvent(int value) : base(value) { } }

public class FloatEvent : EventData<float> { public FloatEvent(float value) : base(value) { } }

public class StringEvent : EventData<string> { public StringEvent(string value) : base(value) { } }
