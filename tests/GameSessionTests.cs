using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using MileRel.AddressableAssets;
using MileRel.GameSession;
using MileRel.SingletonScriptableObject;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// Game keeps its ready states in statics with no reset; the order of a first start is checked by GameStartTests.
public class GameSessionFixture
{
    public GameSessionFixture()
    {
        GameSessionTests.Fresh();
        Game.InitializeGame();
        GameSessionTests.RunUntil(() => Game.IsGameEventHandlerReady);
    }
}

public class GameSessionTests : IClassFixture<GameSessionFixture>
{
    public class Audio : SingletonScriptableObject<Audio>
    {
        public int setCount;
        protected override void OnSetAsInstance() => setCount++;
    }

    public class Texts : SingletonScriptableObject<Texts> { }

    readonly GameSessionFixture m_Fixture;

    public GameSessionTests(GameSessionFixture fixture) { m_Fixture = fixture; }

    // Frames are paced so that the catalogue scan on a worker thread can hand back to the main thread.
    internal static bool RunUntil(Func<bool> condition) => Host.RunUntil(() => { Thread.Sleep(1); return condition(); });

    internal static GameObject Fresh()
    {
        Host.Reset();
        Addressables.Clear();
        MileRelAddressables.FlushCache();
        var session = Host.NewAsset("GameSession");
        Addressables.Register("GameSession", session);
        return session;
    }

    // A new scene and session object, with the event handler made again.
    static GameObject StartSession()
    {
        var session = Fresh();
        Game.InitializeGame();
        Assert.True(RunUntil(() => Game.GameEventHandler));
        Assert.Same(session, Game.GameSession);
        return session;
    }

    [Fact]
    public void LateWaitersAreCalledAtOnce()
    {
        int late = 0;
        Game.WhenGameSessionIsReady((s, e) => late++);
        Game.WhenGameIsReadyToLoad((s, e) => late++);
        Game.WhenGameEventHandlerIsReady((s, e) => late++);
        Assert.Equal(3, late);
    }

    [Fact]
    public void MissingGameSessionReportsItsError()
    {
        Fresh();
        Addressables.Clear();
        var logged = new List<string>();
        Application.LogCallback log = (message, stack, type) => logged.Add(message);
        Application.logMessageReceived += log;
        try
        {
            Game.InitializeGame();
            Host.RunFrames(2);
        }
        finally { Application.logMessageReceived -= log; }
        Assert.Contains(logged, m => m.Contains("A prefab addressable by \"GameSession\" must exist."));
    }

    [Fact]
    public void PausedAndTimeScaleDispatchTheirNewValues()
    {
        var session = StartSession();
        bool? paused = null;
        float? scale = null;
        EventSystem.Connect<BoolEvent>(session, Game.PausedStateChanged, e => paused = e);
        EventSystem.Connect<FloatEvent>(session, Game.TimeScaleChanged, e => scale = e);
        try
        {
            Game.Paused = true;
            Game.TimeScale = 0.5f;
            Assert.True(paused);
            Assert.Equal(0.5f, scale);
        }
        finally { Game.Paused = false; Game.TimeScale = 1; }
    }

    [Fact]
    public void SetPausedAndSetTimeScaleEventsChangeThem()
    {
        var session = StartSession();
        try
        {
            EventSystem.DispatchEvent(session, Game.SetPaused, new BoolEvent(true));
            EventSystem.DispatchEvent(session, Game.SetTimeScale, new FloatEvent(0.25f));
            Assert.True(Game.Paused);
            Assert.Equal(0.25f, Time.timeScale);
        }
        finally { Game.Paused = false; Game.TimeScale = 1; }
    }

    [Fact]
    public void GlobalCoroutinesRunOnTheHandler()
    {
        StartSession();
        int steps = 0;
        IEnumerator Count() { while (true) { steps++; yield return null; } }
        var routine = Count();
        Game.StartGlobalCoroutine(routine);
        Host.RunFrames(2);
        Game.StopGlobalCoroutine(routine);
        Host.RunFrames(2);
        Assert.Equal(3, steps);
    }

    [Fact]
    public void DeferredHelpersFireOnTheirFrameOnce()
    {
        StartSession();
        var target = new GameObject("target");
        int next = 0, late = 0, delayed = 0, called = 0;
        EventSystem.Connect(target, "Next", () => next++);
        EventSystem.Connect(target, "Delayed", () => delayed++);
        target.DispatchEventNextFrame("Next");
        target.CallFunctionOnLateUpdate(() => late++);
        target.DispatchDelayedEvent("Delayed", 0.15f);
        target.CallDelayedFunction(() => called++, 0.15f);
        Assert.Equal((0, 0, 0, 0), (next, late, delayed, called));
        Host.RunFrame(0.1f);
        Assert.Equal((1, 1, 0, 0), (next, late, delayed, called));
        Host.RunFrames(3, 0.1f);
        Assert.Equal((1, 1, 1, 1), (next, late, delayed, called));
    }

    [Fact]
    public void DontDestroyOnLoadSurvivesASingleModeSceneLoad()
    {
        StartSession();
        var kept = new GameObject("kept", typeof(DontDestroyOnLoad));
        var dropped = new GameObject("dropped");
        Host.RegisterScene("Next");
        Addressables.LoadSceneAsync("Next");
        Host.RunFrame();
        Assert.True(kept);
        Assert.False(dropped);
        Assert.True(Game.GameEventHandler);
    }

    [Fact]
    public void RuntimeSetsEverySingletonInstance()
    {
        var audio = ScriptableObject.CreateInstance<Audio>();
        var texts = ScriptableObject.CreateInstance<Texts>();
        Fresh();
        Addressables.Register("Settings/Audio", audio);
        Addressables.Register("Settings/Texts", texts);
        Game.InitializeGame();
        Assert.True(RunUntil(() => Game.GameEventHandler));
        Assert.Same(audio, Audio.Instance);
        Assert.Same(texts, Texts.Instance);
        Assert.Equal(1, audio.setCount);
        int called = 0;
        SingletonScriptableObjectRuntime.WhenInitialized((s, e) => called++);
        Assert.Equal(1, called);
    }
}
