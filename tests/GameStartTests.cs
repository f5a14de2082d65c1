using System;
using System.Diagnostics;
using System.IO;
using MileRel.AddressableAssets;
using MileRel.Example;
using MileRel.GameSession;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

/// <summary>
/// The game as the start joins it, shared by the job tests. Game keeps its ready flags for the process,
/// so the session starts once; later tests get a new scene and a new GameEventHandler copy (with the
/// SaveGameManager and Settings on it), as after a scene change.
/// </summary>
public static class BootedGame
{
    static GameObject s_Session;

    public static GameObject Fresh()
    {
        bool loaded = false;
        // Loads a test left pending finish first: Host.Reset forgets them, and their databases would stay counted as loading.
        Host.RunFrames(3);
        Host.Reset();
        if (s_Session == null)
        {
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "MileRelTests", Guid.NewGuid().ToString("N"));
            Addressables.Clear();
            MileRelAddressables.FlushCache();
            s_Session = GameStart.RegisterAssets();
            EventRoutine.Create(s_Session, "SettingsLoaded", () => loaded = true);
            Game.InitializeGame();
        }
        else
        {
            EventRoutine.Create(s_Session, "SettingsLoaded", () => loaded = true);
            Game.InitializeGameEventHandler();
        }
        Assert.True(Host.RunUntil(() => { System.Threading.Thread.Sleep(1); return loaded; }, 3000), "the game did not start");
        return s_Session;
    }
}

public class GameStartTests
{
    [Fact]
    public void StartReachesTheStartupSceneAndTheSecondReadsTheSettingsTheFirstWrote()
    {
        var dir = Path.Combine(Path.GetTempPath(), "MileRelTests", Guid.NewGuid().ToString("N"));
        var first = RunStart(dir);
        Assert.Contains("step: session ready\nstep: ready to load\nstep: handler ready\nstep: settings loaded\nstep: scene loaded: StartupScene\nsettings written to", first);
        Assert.Single(Directory.GetFiles(dir, "Settings.*"));
        Assert.Contains("settings read from", RunStart(dir));
    }

    [Fact]
    public void FreshGameHasItsHandlerAndSettings()
    {
        var session = BootedGame.Fresh();
        Assert.Same(session, Game.GameSession);
        Assert.True(Game.GameEventHandler);
        Assert.True(MileRel.Pelbelia.SaveGameManager.Instance);
    }

    static string RunStart(string dataPath)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll")) { RedirectStandardOutput = true };
        info.Environment["MILEREL_DATA_PATH"] = dataPath;
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEnd().Replace("\r", "");
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
