using System.Collections.Generic;
using ActionSystem;
using UnityEngine;
using Xunit;

public class EventSystemTests
{
    public class Listener : MonoBehaviour
    {
        public int Calls;
        public void On(EventData data) => Calls++;
    }

    [Fact]
    public void HandlerThatDisconnectsItselfMidDispatchDoesNotSkipTheNext()
    {
        Host.Reset();
        var session = Host.NewAsset("GameSession");
        var log = new List<string>();
        System.Action<EventData> self = null;
        self = d => { log.Add("self"); EventSystem.Disconnect(session, "E", self); };
        EventSystem.Connect(session, "E", d => log.Add("a"));
        EventSystem.Connect(session, "E", self);
        EventSystem.Connect(session, "E", () => log.Add("c"));
        EventSystem.DispatchEvent(session, "E");
        EventSystem.DispatchEvent(session, "E");
        Assert.Equal(new[] { "a", "self", "c", "a", "c" }, log);
    }

    [Fact]
    public void DestroyedListenerIsSkippedOnAnInactiveObject()
    {
        Host.Reset();
        var target = new GameObject("room");
        target.SetActive(false);
        var gone = new GameObject("gone").AddComponent<Listener>();
        var kept = new GameObject("kept").AddComponent<Listener>();
        target.Connect("E", gone.On);
        target.Connect("E", kept.On);
        Object.DestroyImmediate(gone);
        target.DispatchEvent("E");
        Assert.Equal(0, gone.Calls);
        Assert.Equal(1, kept.Calls);
    }

    [Fact]
    public void TypedHandlerRunsOnlyForItsDataType()
    {
        Host.Reset();
        var session = Host.NewAsset("GameSession");
        float scale = 0; int paused = 0;
        EventSystem.Connect<FloatEvent>(session, "Time", e => scale = e);
        EventSystem.Connect<BoolEvent>(session, "Time", e => paused++);
        EventSystem.DispatchEvent(session, "Time", new FloatEvent(0.5f));
        Assert.Equal(0.5f, scale);
        Assert.Equal(0, paused);
    }

    [Fact]
    public void OneShotRoutineFiresOnceKeptAliveUntilKilledAndCullKillsPending()
    {
        Host.Reset();
        var session = Host.NewAsset("GameSession");
        int once = 0, alive = 0, culled = 0;
        EventRoutine.Create(session, "E", () => once++);
        EventRoutine.Create(session, "E", (EventRoutine r) => { if (++alive == 2) r.KillRoutine(); }, true);
        for (int i = 0; i < 3; i++) EventSystem.DispatchEvent(session, "E");
        Assert.Equal(1, once);
        Assert.Equal(2, alive);

        EventRoutine.Create(session, "Loaded", () => culled++);
        EventSystem.DispatchEvent(session, "CullEventRoutines");
        EventRoutine.Create(session, "Loaded", () => culled += 10);
        EventSystem.DispatchEvent(session, "Loaded");
        Assert.Equal(10, culled);
    }

    [Fact]
    public void TweenReadsItsStartWhenItStartsAndInstantCompleteRunsTheRestInOrder()
    {
        float v = 1;
        var prop = new PropertyDelegate<float>(() => v, x => v = x);
        var log = new List<string>();
        var seq = new ActionSequence();
        Action.Property(seq, prop, 0f, 0.5f);
        seq.Call(() => v = 5);
        Action.Property(seq, prop, 3f, 1f);
        seq.Update(0.5f);
        seq.Update(0.5f);
        Assert.Equal(4f, v);

        seq.Call(() => log.Add("call " + v));
        Action.Delay(seq, 10f);
        seq.Call(() => log.Add("done"));
        seq.InstantComplete();
        Assert.Equal(new[] { "call 3", "done" }, log);
        Assert.True(seq.IsCompleted());
    }
}
