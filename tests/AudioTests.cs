using System;
using System.Collections.Generic;
using System.Linq;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.Physics;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UEATResources.CustomOnEventScripts;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using Xunit;
using AudioSettings = MileRel.Pelbelia.ScriptableObjects.AudioSettings;
using Channel = MileRel.Pelbelia.MusicController.MusicChannelType;

/// <summary>Music, sound cues and the hover sound, run in the booted game.</summary>
public class AudioTests : IDisposable
{
    readonly List<string> errors = new List<string>();
    readonly GameObject session;

    public AudioTests()
    {
        session = BootedGame.Fresh();
        Game.Paused = false;
        Time.timeScale = 1;
        Application.logMessageReceived += OnLog;
        AudioSettings.Instance.MusicVolume = 0.8f;
        AudioSettings.Instance.SFXVolume = 0.5f;
        AudioSettings.Instance.VoiceVolume = 0.5f;
        SetRoom(null);
    }

    public void Dispose() => Application.logMessageReceived -= OnLog;

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
    }

    static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);

    static MusicCue Music(string name, float seconds = 5, float loopStart = 0)
    {
        var cue = ScriptableObject.CreateInstance<MusicCue>();
        cue.name = name;
        cue.MusicData = new MusicController.SetMusicData(Clip(name, seconds), 0.5f, 1, true, loopStart);
        return cue;
    }

    static SoundCue Sound(string name)
    {
        var cue = ScriptableObject.CreateInstance<SoundCue>();
        cue.name = name;
        cue.SoundClip = Clip(name, 0.5f);
        cue.Volume = 0.5f;
        return cue;
    }

    static void SetRoom(Room room) => typeof(RoomLoader).GetProperty(nameof(RoomLoader.CurrentRoom)).SetValue(null, room);

    static Room NewRoom(MusicCue music)
    {
        var room = new GameObject("Room").AddComponent<Room>();
        room.DefaultMusic = music;
        return room;
    }

    // The catalogue's address of each asset is new, so assets of earlier tests are never found instead.
    static void Catalogue<T>(MileRel.Pelbelia.Utility.AssetReferenceDatabase<T> database, params T[] assets) where T : UnityEngine.Object
    {
        foreach (var asset in assets) Addressables.Register($"audio/{asset.GetInstanceID()}", asset);
        JsonUtility.FromJsonOverwrite("{\"AssetMap\":{\"keys\":[" + string.Join(",", assets.Select(a => $"\"{a.name}\""))
            + "],\"values\":[" + string.Join(",", assets.Select(a => $"{{\"m_AssetGUID\":\"audio/{a.GetInstanceID()}\"}}")) + "]}}", database);
    }

    static AudioSource[] Playing() => UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).ToArray();
    static string PlayingNames() => string.Join(",", Playing().Select(s => s.clip.name).OrderBy(n => n));
    static AudioSource Source(string clip) => UnityEngine.Object.FindObjectsOfType<AudioSource>().SingleOrDefault(s => s.clip && s.clip.name == clip);

    [Fact]
    public void MusicCrossFadesBetweenCuesAndFadesItsVolumeScaledByTheMusicSetting()
    {
        var controller = new GameObject("Music").AddComponent<MusicController>();
        Assert.Equal(4, controller.GetComponents<AudioSource>().Length);

        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(Music("A")));
        Host.RunFrames(61);
        Assert.Equal("A", PlayingNames());
        Assert.Equal(0.4f, Source("A").volume, 3);

        EventSystem.DispatchEvent(session, "SetMusic", new MusicController.SetMusicCueEvent(Music("B"), 0.5f, null));
        Host.RunFrames(15);
        Assert.Equal("A,B", PlayingNames());
        Assert.InRange(Source("A").volume, 0.1f, 0.3f);
        Host.RunFrames(16);
        Assert.Equal("B", PlayingNames());
        Assert.Equal(0.4f, Source("B").volume, 3);

        EventSystem.DispatchEvent(session, "SetMusicVolume", new MusicController.SetMusicVolumeEvent(0.25f, 0.5f));
        Host.RunFrames(31);
        Assert.Equal(0.2f, Source("B").volume, 3);
        AudioSettings.Instance.MusicVolume = 0.5f;
        Assert.Equal(0.25f, Source("B").volume, 3);
        Assert.Equal("B", MusicController.CurrentCue.name);
        Assert.Empty(errors);
    }

    [Fact]
    public void RoomDefaultMusicPlaysAfterEachRoomUnlessACueOverridesIt()
    {
        new GameObject("Music").AddComponent<MusicController>();
        var roomA = NewRoom(Music("A"));
        var roomB = NewRoom(Music("B"));
        var player = new GameObject("Jukebox");
        player.SetActive(false);
        var onEvent = player.AddComponent<PlayMusicOnEvent>();
        onEvent.listenEventName = "Clicked";
        onEvent.Music = Music("C");
        player.SetActive(true);

        SetRoom(roomA);
        EventSystem.DispatchEvent(session, "PostRoomLoaded");
        Host.RunFrames(61);
        Assert.Equal("A", PlayingNames());

        EventSystem.DispatchEvent(player, "Clicked");
        SetRoom(roomB);
        EventSystem.DispatchEvent(session, "PostRoomLoaded");
        Host.RunFrames(61);
        Assert.Equal("C", PlayingNames());

        EventSystem.DispatchEvent(session, "SetDefaultMusic");
        Host.RunFrames(61);
        Assert.Equal("B", PlayingNames());
        SetRoom(roomA);
        EventSystem.DispatchEvent(session, "PostRoomLoaded");
        Host.RunFrames(61);
        Assert.Equal("A", PlayingNames());
        Assert.Empty(errors);
    }

    [Fact]
    public void MusicWrappingToItsStartResumesAtTheLoopPoint()
    {
        new GameObject("Music").AddComponent<MusicController>();
        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(Music("A", 2, loopStart: 0.5f)));
        Host.RunFrames(125);
        // The playing source itself moves to the loop point, at full volume, with no second copy fading in.
        var resumed = Assert.Single(Playing());
        Assert.Equal((0.5f, 0.4f), (Mathf.Floor(resumed.time * 10) / 10, resumed.volume));
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData(6, 5)]
    [InlineData(6, 3)]
    public void MusicIsRestoredFromASaveAfterTheNextRoomLoad(int major, int minor)
    {
        var controller = new GameObject("Music").AddComponent<MusicController>();
        MusicCue a = Music("A"), b = Music("B");
        Catalogue(AssetManager.Instance.MusicCues, a, b);
        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(a));
        EventSystem.DispatchEvent(session, "SetMusic", new MusicController.SetMusicCueEvent(b, null, Channel.SFX));
        var save = JsonUtility.FromJson<SaveGameManager.SaveFileInfo>($"{{\"Version\":{{\"MajorVersion\":{major},\"MinorVersion\":{minor}}}}}");
        save.MusicControllerJSON = minor < 4 ? "{\"LastCueName\":\"A\",\"LastVolume\":0.25}" : JsonUtility.ToJson(controller);

        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(Music("C")));
        Host.RunFrames(61);
        // As SaveGameManager sends GameLoaded, to the controller alone: the other singletons stay as they are.
        typeof(MusicController).GetMethod("OnGameLoaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(controller, new object[] { new EventData<SaveGameManager.SaveFileInfo>(save) });
        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(Music("D")));
        EventSystem.DispatchEvent(session, "PostRoomLoaded");
        Host.RunFrames(70);
        Assert.Equal("A,B", PlayingNames());
        Assert.Equal(minor < 4 ? 0.2f : 0.4f, Source("A").volume, 3);
        Assert.Equal(0.5f, a.MusicData.Volume);
        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(Music("E")));
        Host.RunFrames(61);
        Assert.Contains("E", PlayingNames());
        // The save is applied on the first room load only.
        EventSystem.DispatchEvent(session, "PostRoomLoaded");
        Host.RunFrames(61);
        Assert.Contains("E", PlayingNames());
        Assert.Empty(errors);
    }

    [Fact]
    public void SoundCuePlaysAfterItsDelayAtItsTypeVolumeAndEndsWithItsClip()
    {
        var cue = Sound("S");
        int completed = 0;
        var source = cue.Play(0.25f, onComplete: () => completed++);
        Assert.Equal(0.25f, source.volume, 3);
        Host.RunFrames(14);
        Assert.Equal(0f, source.time);
        Host.RunFrames(30);
        Assert.True(source && source.isPlaying);
        Assert.Equal(0, completed);
        Host.RunFrames(2);
        Assert.False(source);
        Assert.Equal(1, completed);

        cue.Play(0, repeat: 2);
        Host.RunFrames(32);
        Assert.Equal("S", PlayingNames());
        Host.RunFrames(31);
        Assert.Empty(Playing());

        source = cue.Play(0, endOnNextLine: true, onComplete: () => completed++);
        Host.RunFrame();
        EventSystem.DispatchEvent(session, "LineStarted");
        Host.RunFrame();
        Assert.False(source);
        Assert.Equal(2, completed);
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void SoundCueGroupWithoutRepeatNeverPlaysTheSameCueTwiceInARowWhenItHasAnother(int count)
    {
        var group = ScriptableObject.CreateInstance<SoundCueGroup>();
        group.dontRepeat = true;
        for (int i = 0; i < count; i++) group.soundCues.Add(Sound("S" + i));
        var played = Enumerable.Range(0, 6).Select(_ => group.PlayRandomCue().name).ToList();
        for (int i = 1; i < played.Count; i++)
            Assert.Equal(count > 1, played[i] != played[i - 1]);
        Assert.Empty(errors);
    }

    [Fact]
    public void SoundCueFromTheCataloguePlaysAndPlaySoundCueOnEventDispatchesWhenItEnds()
    {
        var cue = Sound("S");
        Catalogue(AssetManager.Instance.SoundCues, cue);
        AssetManager.Instance.SoundCues.LoadAsset("S", onComplete: o => o.Result.Play());
        Host.RunFrame();
        Assert.Equal("S", PlayingNames());
        Host.RunFrames(31);

        var go = new GameObject("Speaker");
        go.SetActive(false);
        var onEvent = go.AddComponent<PlaySoundCueOnEvent>();
        onEvent.listenEventName = "Clicked";
        onEvent.Sounds.Add(cue);
        onEvent.Delay = 0.25f;
        onEvent.DispatchOnFinish = true;
        onEvent.dispatchEventData = new EventsWithData("SoundDone", null, null);
        go.SetActive(true);
        int done = 0;
        EventSystem.Connect(go, "SoundDone", () => done++);
        EventSystem.DispatchEvent(go, "Clicked");
        Assert.False(Source("S").GetComponent<DontDestroyOnLoad>());
        Host.RunFrames(44);
        Assert.Equal(0, done);
        Host.RunFrames(2);
        Assert.Equal(1, done);
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void SpawnSoundOnEventPlaysAtItsTypeVolumeUntilItsClipEnds(bool loop, bool withClip)
    {
        var go = new GameObject("Spawner");
        go.SetActive(false);
        var onEvent = go.AddComponent<SpawnSoundOnEvent>();
        onEvent.listenEventName = "Clicked";
        onEvent.SoundType = AudioSettings.SoundType.Voice;
        onEvent.Volume = 0.8f;
        onEvent.Loop = loop;
        onEvent.SoundClip = withClip ? Clip("V", 0.5f) : null;
        go.SetActive(true);
        EventSystem.DispatchEvent(go, "Clicked");
        var spawned = GameObject.Find("Spawned Sound (Clone)");
        Assert.Equal(0.4f, spawned.GetComponent<AudioSource>().volume, 3);
        Host.RunFrames(40);
        Assert.Equal(loop, (bool)spawned);
        Assert.Empty(errors);
    }

    [Fact]
    public void HoverSoundPlaysItsCuesInTurnWhileHoveredWithTheButtonDown()
    {
        var input = PelbeliaInputActions.Instance;
        input.Player.Select.Enable();
        input.UI.Point.Enable();
        input.Player.Select.Press();
        input.UI.Point.Press(new Vector2(5, 5));
        Host.RunFrame();
        var go = new GameObject("Curtain");
        var hover = go.AddComponent<InteractionSound>();
        foreach (var name in new[] { "H1", "H2", "H3" })
        {
            var cue = Sound(name);
            cue.Clips.Add(Clip(name, 1));
            cue.StopDelay = new SoundCue.DelayRange { Min = 0.25f, Max = 0.25f };
            hover.SoundsToPlay.Add(cue);
        }

        ((IPointerEnterHandler)hover).OnPointerEnter(null);
        Host.RunFrames(2);
        // A pointer resting on the object plays nothing; moving over it does.
        Assert.Empty(Playing());
        input.UI.Point.Press(new Vector2(6, 5));
        Host.RunFrames(2);
        input.Player.Select.Release();
        Assert.Equal("H1", PlayingNames());
        Assert.Equal(0.5f, Playing()[0].volume, 3);
        Host.RunFrames(16);
        Assert.Equal("H2", PlayingNames());
        ((IPointerExitHandler)hover).OnPointerExit(null);
        Host.RunFrames(20);
        Assert.Empty(Playing());
        Assert.Empty(errors);
    }
}
