using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using MileRel.Pelbelia.Yarn.CommandParser;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using Value = Yarn.Value;

/// <summary>The game's dialogue scene for the command and variable jobs, and script runs through its DialogueManager.</summary>
public static class DialogueScene
{
    public static List<string> Errors;
    public static DialogueStage Stage;

    /// <summary>The game's dialogue scene with the scripts loaded, kept over scene loads as the game's UI is, and
    /// the global screen fade; returns the fade.</summary>
    public static FadeController Make(params string[] scripts)
    {
        var s = Stage = DialogueStage.Load(scripts);
        Errors = s.Errors;
        Time.timeScale = 1;
        var root = s.Dialogue.transform.parent.gameObject;
        Object.DontDestroyOnLoad(root);
        DialogueManager.Instance.InstantComplete = false;
        return Fade("FadeInOut", root, true);
    }

    /// <summary>The scene of <see cref="Make"/> running the node "Start" up to its first line.</summary>
    public static DialogueStage Play(string start, System.Action setup = null)
    {
        Make("title: Start\n---\n" + start + "\n===\n");
        setup?.Invoke();
        DialogueManager.Instance.StartDialogue("Start");
        Host.RunFrames(30);
        return Stage;
    }

    /// <summary>A screen fade object with its sprite, tagged as the game finds it.</summary>
    public static FadeController Fade(string tag, GameObject parent = null, bool global = false)
    {
        var go = new GameObject(tag) { tag = tag };
        go.SetActive(false);
        if (parent) go.transform.SetParent(parent.transform);
        var sprite = new GameObject("Sprite").AddComponent<Image>();
        sprite.transform.SetParent(go.transform);
        sprite.color = Color.clear;
        var fade = go.AddComponent<FadeController>();
        fade.FadeInOutSprite = sprite;
        fade.Global = global;
        go.SetActive(true);
        return fade;
    }

    /// <summary>Runs script text through the game's DialogueManager, as a node's body.</summary>
    public static void Run(string script) => DialogueManager.Instance.ExecuteRaw(script);

    /// <summary>What the navigator sends as the next line starts.</summary>
    public static void NextLine() => EventSystem.DispatchEvent(Game.GameSession, "LineStarted");

    public static List<EventData> Record(string eventName)
    {
        var list = new List<EventData>();
        EventSystem.Connect(Game.GameSession, eventName, (System.Action<EventData>)list.Add);
        return list;
    }

    public static void NoErrors() => Assert.True(Errors.Count == 0, string.Join("\n", Errors));

    /// <summary>Puts assets into a catalogue database as its asset's data holds them (label = asset name).</summary>
    public static void Catalogue(AssetReferenceDatabase database, params Object[] assets)
    {
        foreach (var asset in assets) Addressables.Register("cmd/" + asset.GetInstanceID(), asset);
        JsonUtility.FromJsonOverwrite("{\"AssetMap\":{\"keys\":[" + string.Join(",", assets.Select(a => $"\"{a.name}\""))
            + "],\"values\":[" + string.Join(",", assets.Select(a => $"{{\"m_AssetGUID\":\"cmd/{a.GetInstanceID()}\"}}")) + "]}}", database);
    }

    /// <summary>A character asset as loaded (fields before OnEnable), mapped by a Settings object.</summary>
    public static CharacterSettings Character(string initials, string name, params string[] poses)
    {
        var template = new CharacterSettings();
        var prefabs = poses.Select(Pose).ToArray();
        JsonUtility.FromJsonOverwrite(("{'_YarnInitials':'@','_FirstName':{'Tag':'@_F','Name':'" + name + "'},'_HasVoice':true,'_NameColor':{'r':1,'g':0,'b':0,'a':1},"
            + "'PoseDatabase':{'AssetMap':{'keys':[" + string.Join(",", poses.Select(p => "'" + p + "'")) + "],'values':["
            + string.Join(",", prefabs.Select(p => "{'m_AssetGUID':'" + p.GetComponent<UniqueIdentifier>().Id + "'}")) + "]}}}")
            .Replace('\'', '"').Replace("@", initials), template);
        var c = Object.Instantiate(template);
        c.name = initials;
        return c;
    }

    /// <summary>A pose prefab: a BasicCharacter with an Animator and a sprite, found by its UniqueIdentifier.</summary>
    static GameObject Pose(string pose)
    {
        var prefab = Host.NewAsset(pose);
        prefab.AddComponent<Animator>();
        prefab.AddComponent<BasicCharacter>();
        var id = prefab.AddComponent<UniqueIdentifier>().Id = pose + System.Guid.NewGuid();
        var sprite = Host.NewAsset("Sprite");
        sprite.transform.SetParent(prefab.transform, false);
        sprite.AddComponent<SpriteRenderer>();
        Addressables.Register(id, prefab);
        return prefab;
    }

    public static void LoadCharacters(params CharacterSettings[] characters)
    {
        Catalogue(AssetManager.Instance.Characters, characters);
        bool done = false;
        EventRoutine.Create(Game.GameSession, "AllCharactersLoaded", () => done = true);
        new GameObject("Settings").AddComponent<Settings>();
        Assert.True(Host.RunUntil(() => done, 100));
    }
}

public class CommandTests
{
    [Fact]
    public void CommandRunsFinishesAndADelayableOneWaitsALine()
    {
        var log = new List<string>();
        var s = DialogueScene.Play("First.\n<<dispatchEvent Ping>>\n<<delay 0>>\n<<flash>>\n<<noSuchCommand a b>>\nLast.", () =>
        {
            foreach (var name in new[] { "Ping", "TriggerFlash", "LineStarted", "CommandFinished" })
                EventSystem.Connect(Game.GameSession, name, () => log.Add(name));
        });
        Assert.Equal(new[] { "LineStarted", "Ping", "CommandFinished", "CommandFinished", "CommandFinished", "CommandFinished" }, log);
        log.Clear();
        s.Next();
        Assert.Equal(new[] { "TriggerFlash", "LineStarted" }, log);
        Assert.Equal(new[] { "First.", "Last." }, s.Shown);

        // Instant completion (as at a node's start) runs a delayable command at once.
        DialogueScene.Run("<<flash>>");
        Assert.Single(log, "TriggerFlash");
        DialogueManager.Instance.InstantComplete = true;
        DialogueScene.Run("<<flash>>");
        Assert.Equal(2, log.Count(e => e == "TriggerFlash"));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void CharacterInitialsAsACommandMakeThemSpeakOnTheNextLine()
    {
        var ann = DialogueScene.Character("AN", "Ann");
        List<EventData> speakers = null;
        var s = DialogueScene.Play("First.\n<<AN>>\nSecond.\n<<mysterySpeaking AN>>\nThird.\nFourth.", () =>
        {
            DialogueScene.LoadCharacters(ann, DialogueScene.Character("???", "???"));
            speakers = DialogueScene.Record("CharacterSpeakingInfo");
        });
        s.Next();
        Assert.Equal(new[] { "First.", "Second." }, s.Shown);
        Assert.Same(ann, DialogueManager.CharacterSpeaking);
        s.Next();
        Assert.Equal("???", DialogueManager.CharacterSpeaking.YarnInitials);
        Assert.Same(ann.Voice, Settings.GetCharacterSettings("???").Voice);
        s.Next();
        Assert.Equal(new[] { "AN", "???" }, speakers.Select(e => ((CharacterSettings)(EventData<CharacterSettings>)e).YarnInitials));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void StagingCommandsPlacePoseStyleMoveAndClearACharacter()
    {
        CharacterSettings ann = null;
        var s = DialogueScene.Play("First.\n<<place AN node=H13Left pose=Default>>\nSecond.\n<<pose AN Smile flipX=true>>\n<<setColor AN #00FF00 instant=true>>\n"
            + "<<setAlpha AN 0.4 instant=true>>\n<<setAlpha AN>>\n<<setColor AN>>\n<<flipxOff AN>>\nThird.\n<<move AN H13Right>>\n<<flipxOn AN>>\nFourth.\n<<clear H13Right instant=true>>\nFifth.", () =>
        {
            ann = DialogueScene.Character("AN", "Ann", "Default");
            DialogueScene.LoadCharacters(ann);
            foreach (var (node, x) in new[] { ("H13Left", 2), ("H13Right", -2) })
            {
                var go = new GameObject(node);
                go.transform.position = new Vector3(x, 0, 0);
                go.AddComponent<CharacterNode>();
            }
        });
        GameObject Instance() => PoseManager.GetNodeByInitials("AN")?.CharacterInstance;
        s.Next(80);
        Assert.Equal(new Vector3(2, 0, 0), Instance().transform.position);
        s.Next(80);
        var sprite = Instance().GetComponentInChildren<SpriteRenderer>();
        Assert.True(Instance().GetComponent<Animator>().GetBool("Smile"));
        Assert.Equal((new Color(0, 1, 0, 0.4f), false), (sprite.color, sprite.flipX));
        s.Next(80);
        Assert.Equal(("H13Right", new Vector3(-2, 0, 0), true), (ann.ActiveNode.NodeName, Instance().transform.position, sprite.flipX));
        s.Next(80);
        Assert.Null(Instance());
        Assert.Equal("Fifth.", s.Shown.Last());
        DialogueScene.NoErrors();
    }

    [Fact]
    public void PendingCommandsAndTriggersAreSavedAndRestoredOnLoad()
    {
        DialogueScene.Make();
        DialogueScene.Run("<<flash>>\n<<yarnTrigger T Pong type=EventSend triggerEvents=Ping>>");
        DialogueScene.NextLine();
        DialogueScene.Run("<<flash>>");
        string json = JsonUtility.ToJson(CommandHandler.Instance);

        DialogueScene.Make();
        var flash = DialogueScene.Record("TriggerFlash");
        var pong = DialogueScene.Record("Pong");
        var info = new SaveGameManager.SaveFileInfo { CommandHandlerJSON = json };
        info.RoomInfoData = new SaveGameManager.SaveFileInfo.RoomInfo("Nowhere", null, new Dictionary<string, int>(), 1, false, null, null, null, false, default, new List<string>());
        EventSystem.DispatchEvent(Game.GameSession, "GameLoaded", new EventData<SaveGameManager.SaveFileInfo>(info));
        DialogueScene.Errors.Clear();
        EventSystem.DispatchEvent(Game.GameSession, "PreRoomLoaded");
        DialogueScene.NextLine();
        EventSystem.DispatchEvent(Game.GameSession, "Ping");
        Assert.Single(flash);
        Assert.Single(pong);

        DialogueManager.Instance.InstantComplete = false;
        EventSystem.DispatchEvent(Game.GameSession, "ResetState");
        DialogueScene.Run("<<flash>>");
        EventSystem.DispatchEvent(Game.GameSession, "ResetState");
        DialogueScene.NextLine();
        Assert.Single(flash);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void ParserSplitsNamedQuotedAndEscapedArgumentsAndRejectsBadText()
    {
        var (name, args) = CommandParser.Parse("  setMusic Theme \"two words\" key=\"a\\tb\\u00e9\" x=y=z \"\\x41\"");
        Assert.Equal("setMusic", name);
        Assert.Equal(new[] { ("", "Theme"), ("", "two words"), ("key", "a\tb\u00e9"), ("x", "y=z"), ("", "A") }, args.Select(a => (a.name, a.value)));
        Assert.Throws<CommandParserParseCommandException>(() => CommandParser.Parse("   "));
        Assert.Throws<CommandParserParseArgumentsException>(() => CommandParser.Parse("cmd \"a\\q\""));
        Assert.Throws<CommandParserParseArgumentsException>(() => CommandParser.Parse("cmd = x"));
        Assert.Throws<CommandParserParseArgumentsException>(() => CommandParser.Parse("cmd \"\\u12\""));
        Assert.Equal("\u0004", CommandParser.Parse("cmd \"\\x4").arguments[0].value);
    }

    [Fact]
    public void YarnTriggersFireOnTheirEventsAndAreRemoved()
    {
        DialogueScene.Make();
        var pong = DialogueScene.Record("Pong");
        var pang = DialogueScene.Record("Pang");
        void Ping() => EventSystem.DispatchEvent(Game.GameSession, "Ping");

        DialogueScene.Run("<<yarnTrigger Once Pong type=EventSend triggerEvents=Ping>>\n"
            + "<<yarnTrigger Kept \"dispatchEvent Pang\" type=Command triggerEvents=Ping removeOnTrigger=false removeEvents=Stop>>");
        DialogueScene.NextLine();
        Ping();
        Ping();
        Assert.Single(pong);
        Assert.Equal(2, pang.Count);
        EventSystem.DispatchEvent(Game.GameSession, "Stop");
        Ping();
        Assert.Equal(2, pang.Count);

        DialogueScene.Run("<<yarnTrigger Named Pong type=EventSend removeOnTrigger=false triggerEvents=Ping>>\n<<trigger Named>>\n<<removeYarnTrigger Named>>");
        DialogueScene.NextLine();
        Ping();
        Assert.Equal(2, pong.Count);
        DialogueScene.Run("<<yarnTrigger Any Pong type=EventSend triggerEvents=Ping>>\n<<clearYarnTriggers>>");
        DialogueScene.NextLine();
        Ping();
        Assert.Equal(2, pong.Count);

        // A new scene's CommandHandler starts with none of the old triggers, and the old one's listeners are gone.
        DialogueScene.Run("<<yarnTrigger Old Pong type=EventSend triggerEvents=Ping>>");
        DialogueScene.NextLine();
        var old = CommandHandler.Instance;
        DialogueScene.Make();
        Ping();
        Assert.Equal(2, pong.Count);
        var events = (System.Collections.IDictionary)typeof(MileRel.Pelbelia.UEATResources.EventHandler).GetField("m_Events", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(Game.GameSession.GetComponent<MileRel.Pelbelia.UEATResources.EventHandler>());
        Assert.DoesNotContain(events.Values.Cast<IEnumerable<object>>().SelectMany(l => l), c => ((System.Delegate)c.GetType().GetField("Handler").GetValue(c)).Target == old);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void RoomChangeAndTimeCommands()
    {
        var s = DialogueScene.Play("First.\n<<room CmdBar room=CmdCafe>>\n<<setTime Afternoon>>\nSecond.\n<<passTime duration=0.2>>\nThird.", () =>
        {
            RoomScene.AddScene("CmdScene", "CmdBar", "CmdCafe");
            WorldManager.Instance.CurrentTime = WorldManager.WorldTime.Night;
        });
        Assert.True(CommandHandler.Instance.RoomWillBeLoaded);
        s.Next();
        Assert.True(RoomScene.Run(() => s.Shown.Count == 2));
        Assert.Equal(("CmdCafe", WorldManager.WorldTime.Afternoon), (RoomLoader.CurrentRoom.Name, WorldManager.Instance.CurrentTime));

        Host.RunFrames(10);
        Assert.True(CommandHandler.Instance.TimeWillPass);
        s.Next();
        Assert.True(RoomScene.Run(() => s.Shown.Count == 3 && !WorldManager.PassingTime));
        Assert.Equal(WorldManager.WorldTime.Night, WorldManager.Instance.CurrentTime);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void ScreenEffectCommands()
    {
        var fade = DialogueScene.Make();
        var below = DialogueScene.Fade("FadeInOutBelowUI");
        below.FadeInOutSprite.color = Color.black;
        var camera = new GameObject("Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        var animator = camera.AddComponent<Animator>();
        var shake = DialogueScene.Record("ScreenShake");
        var flash = DialogueScene.Record("TriggerFlash");
        var uiOff = DialogueScene.Record("SetUIVisualsOff");

        DialogueScene.Run("<<fadeOut instant color=#FF0000 duration=2>>\n<<uiOff instant>>\n<<setObjectTrigger camera Shake instant>>\n"
            + "<<fadeInBelowUI>>\n<<screenShake intensity=0.5 duration=infinite vertical=true>>\n<<flash>>\n<<desaturationOn>>\n<<blurOn endWithDialogue=true>>");
        Assert.Equal((FadeController.FadeState.FadingOut, Color.red, 2f), (fade.CurrentState, fade.FadeColor, fade.FadeDuration));
        Assert.Equal((1, true, 0), (uiOff.Count, animator.GetBool("Shake"), shake.Count));

        DialogueScene.NextLine();
        Assert.Equal(FadeController.FadeState.FadingIn, below.CurrentState);
        var data = Assert.IsType<ShakeOnEvent.ShakeEvent>(Assert.Single(shake));
        Assert.Equal((float.PositiveInfinity, 0.5f, "vertical"), (data.Duration, data.Intensity, data.Direction));
        Assert.Equal((1, true, true), (flash.Count, animator.GetBool("Desaturation"), WorldManager.Instance.BackgroundBlurOn));
        EventSystem.DispatchEvent(Game.GameSession, "DialogueClosed");
        Assert.False(WorldManager.Instance.BackgroundBlurOn);

        // The next scene's commands act on its own fade.
        var next = DialogueScene.Make();
        DialogueScene.Run("<<fadeOut instant>>");
        Assert.Equal(FadeController.FadeState.FadingOut, next.CurrentState);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void AudioCommands()
    {
        DialogueScene.Make();
        var theme = ScriptableObject.CreateInstance<MusicCue>();
        theme.name = "CmdTheme";
        var ding = ScriptableObject.CreateInstance<SoundCue>();
        ding.name = "CmdDing";
        ding.SoundClip = AudioClip.Create("CmdDing", 500, 1, 1000, false);
        DialogueScene.Catalogue(AssetManager.Instance.MusicCues, theme);
        DialogueScene.Catalogue(AssetManager.Instance.SoundCues, ding);
        var music = DialogueScene.Record("SetMusic").Cast<MusicController.SetMusicCueEvent>();
        var defaultMusic = DialogueScene.Record("SetDefaultMusic");

        DialogueScene.Run("<<setMusic CmdTheme instant duration=3 channel=sfx>>\n<<setMusic Unknown instant>>\n<<stopMusic duration=1>>\n<<setMusicToRoomDefault>>\n<<playSound CmdDing>>\n<<playVoice AN>>");
        Host.RunFrames(2);
        Assert.Equal(new[] { (null, null, null), ("CmdTheme", (float?)3f, (MusicController.MusicChannelType?)MusicController.MusicChannelType.SFX) },
            music.Select(m => (m.MusicCue ? m.MusicCue.name : null, m.Duration, m.ChannelType)));
        Assert.Single(defaultMusic);
        DialogueScene.NextLine();
        Host.RunFrames(2);
        Assert.Equal((null, 1f), (music.Last().MusicCue, music.Last().Duration));
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.clip && s.clip.name == "CmdDing" && s.isPlaying);
        DialogueScene.NoErrors();
    }

    [Fact]
    public void FlowCommandsHoldTheDialogueUntilTheyFinish()
    {
        var s = DialogueScene.Play("First.\n<<delay 1 hideText=true>>\nSecond.\n<<delay 0>>\n<<waitLine>>\nThird.\n<<playLoop next=NoSuchCue>>\nFourth.\n"
            + "<<noop>>\n<<print plain $nothing>>\n<<dispatchEventOnClick Clicked>>\nFifth.", () => new GameObject("YarnGameUI(Clone)").AddComponent<LoopController>());
        var clicked = DialogueScene.Record("Clicked");
        s.Next(10);
        Assert.Single(s.Shown);
        Host.RunFrames(60);
        s.Next();
        Assert.Equal("Second.", s.Shown.Last());
        s.Next();
        Assert.Equal(2, s.Shown.Count);
        s.Next();
        Assert.Equal("Third.", s.Shown.Last());
        s.Next();
        Assert.Equal(("Fourth.", 0), (s.Shown.Last(), clicked.Count));
        s.Next();
        Assert.Equal(("Fifth.", 1), (s.Shown.Last(), clicked.Count));
        DialogueScene.NoErrors();
    }

    [Fact]
    public void GameStateCommands()
    {
        DialogueScene.Make();
        var inventory = DialogueScene.Record("OpenInventory");
        VariableStorage.SetVariable("$CmdA", new Value(1));
        VariableStorage.SetVariable("$Temp.CmdB", new Value(2));

        EventSystem.DispatchEvent(Game.GameSession, "ResetState");
        new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        SaveGameManager.Instance.ThumbnailTexture = new RenderTexture(8, 8, 0);

        DialogueScene.Run("<<remove $CmdA,Temp.CmdB>>\n<<setOnClick $CmdClick unused Max(2,7)>>\n<<openInventory>>\n<<autosave>>");
        Assert.False(VariableStorage.TryGetVariable("CmdA", out _) || VariableStorage.TryGetVariable("Temp.CmdB", out _) || inventory.Count > 0);
        DialogueScene.NextLine();
        Assert.Equal((7f, 1), (VariableStorage.GetVariable("CmdClick").AsNumber, inventory.Count));
        Host.RunFrames(3);
        Assert.True(SaveGameManager.Instance.SaveFileList.ContainsKey("Autosave"));
        DialogueScene.NoErrors();
    }
}
