using System;
using System.Collections.Generic;
using System.Linq;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Yarn;
using MileRel.SingletonScriptableObject;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using static RoomScene;

/// <summary>
/// The dialogue part of the game's scene as it holds it: the DialogueManager object (with its variable storage,
/// DialogueNavigator and CommandHandler) and the game UI (UIVisibilityController with an EventSystem, the history,
/// and the toggled dialogue UI with the text box, the option picker and the input). Scripts go into the catalogue
/// and AssetManager.YarnScripts, as the game loads them.
/// </summary>
public sealed class DialogueStage
{
    public GameObject Session, Dialogue, GameUI, DialogueUI, TextBox, Options, Input;
    public DialogueManager Manager;
    public TextBoxProController Box;
    public TextMeshProUGUI Text;
    public WaybackMachine Wayback;
    public CharacterSettings Character;
    public readonly List<string> Logs = new List<string>();
    public readonly List<string> Errors = new List<string>();
    public readonly List<string> Shown = new List<string>();
    static TextSettings Settings => SingletonScriptableObject<TextSettings>.Instance;
    static DialogueStage s_Current;

    static DialogueStage() => Application.logMessageReceived += (m, st, t) =>
    {
        if (t == LogType.Error || t == LogType.Exception) s_Current?.Errors.Add(t == LogType.Exception ? m + st : m);
        else s_Current?.Logs.Add(m);
    };

    /// <summary>Boots the game, builds the scene and waits until the scripts are loaded ("AllTextsLoaded").</summary>
    public static DialogueStage Load(params string[] scripts) => Build(scripts, true);

    public static DialogueStage Build(string[] scripts, bool waitForTexts)
    {
        var s = new DialogueStage();
        // The game loads its scripts once per run; every scene here starts as a new run.
        typeof(DialogueManager).GetProperty(nameof(DialogueManager.IsYarnTextLoading)).SetValue(null, true);
        AssetManager.OtherAssetsLoading = 0;
        s.Session = BootedGame.Fresh();
        // Routines a former scene's dialogue left waiting on the session go, as on a game load.
        EventSystem.DispatchEvent(s.Session, "CullEventRoutines");
        SetScripts(scripts);
        s.Character = ScriptableObject.CreateInstance<CharacterSettings>();
        string pose = "pose/" + Guid.NewGuid().ToString("N");
        Addressables.Register(pose, Host.NewAsset("HappyPose"));
        JsonUtility.FromJsonOverwrite("{\"_YarnInitials\":\"AB\",\"_FirstName\":{\"Tag\":\"AB_F\",\"Name\":\"Abel\"},\"_LastName\":{\"Tag\":\"AB_L\",\"Name\":\"Baker\"},"
            + "\"_DefaultDialogueColor\":{\"r\":1,\"g\":0,\"b\":0,\"a\":1},\"PoseDatabase\":{\"AssetMap\":{\"keys\":[\"happy\"],\"values\":[{\"m_AssetGUID\":\"" + pose + "\"}]}}}", s.Character);
        string character = "character/" + Guid.NewGuid().ToString("N");
        Addressables.Register(character, s.Character);
        JsonUtility.FromJsonOverwrite("{\"Characters\":{\"AssetMap\":{\"keys\":[\"AB\"],\"values\":[{\"m_AssetGUID\":\"" + character + "\"}]}}}", SingletonScriptableObject<AssetManager>.Instance);
        s_Current = s;
        Settings.CharacterDelay = 0.01f;
        Settings.OptionsDelay = 0.1f;
        Settings.InstantComplete = false;
        Settings.InstantCompleteText = false;

        var root = new GameObject("Scene");
        root.SetActive(false);
        s.Dialogue = Child(root, "DialogueManager");
        var storage = s.Dialogue.AddComponent<VariableStorageManager>();
        s.Manager = s.Dialogue.AddComponent<DialogueManager>();
        s.Manager.VariableStorageObject = storage;
        s.GameUI = Child(root, "GameUI");
        s.DialogueUI = Child(s.GameUI, "DialogueUI");
        s.TextBox = Child(s.DialogueUI, "TextBox");
        s.Text = s.TextBox.AddComponent<TextMeshProUGUI>();
        s.Box = s.TextBox.AddComponent<TextBoxProController>();
        s.Box.Settings = Settings;
        s.Box.TextComp = s.Text;
        var navigator = s.Dialogue.AddComponent<DialogueNavigator>();
        navigator.TextBoxTarget = s.TextBox;
        navigator.Settings = Settings;
        s.Dialogue.AddComponent<CommandHandler>();
        var ui = s.GameUI.AddComponent<UIVisibilityController>();
        ui.UIToggleObj = s.DialogueUI;
        Child(s.GameUI, "EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        s.Wayback = Child(s.GameUI, "History").AddComponent<WaybackMachine>();
        s.Wayback.ListenTextBox = s.Box;
        s.Wayback.TextSettings = Settings;
        var log = Child(s.GameUI, "ChatLog").AddComponent<ChatLog>();
        log.speakerPrefab = Host.NewAsset("Speaker").AddComponent<TextMeshProUGUI>();
        log.contentPrefab = Host.NewAsset("Content").AddComponent<TextMeshProUGUI>();
        s.Text.rectTransform.sizeDelta = new Vector2(800, 200);
        var link = s.TextBox.AddComponent<LinkEventHandler>();
        link.TextMesh = s.Text;
        link.EventTarget = s.TextBox;
        s.Options = Child(s.DialogueUI, "Options");
        var picker = s.Options.AddComponent<OptionPicker>();
        picker.Settings = Settings;
        picker.ChoiceFormat = ChoiceFormat();
        s.Input = Child(s.DialogueUI, "Input");
        var input = s.Input.AddComponent<GameInputManager>();
        input.DispatchTarget = s.Dialogue;
        input.LinkEventListenTarget = s.TextBox;
        EventSystem.Connect(s.TextBox, "SetText", d => s.Shown.Add(((StringEvent)d).value));
        root.SetActive(true);
        if (waitForTexts)
        {
            bool loaded = false;
            EventRoutine.Create(s.Session, "AllCharactersLoaded", () => loaded = true);
            Assert.True(Wait(() => loaded), "the scripts did not load");
        }
        return s;
    }

    /// <summary>Runs frames until the condition holds, giving the scripts' compile threads time on a busy machine.</summary>
    public static bool Wait(Func<bool> condition) => Host.RunUntil(() => { System.Threading.Thread.Sleep(2); return condition(); }, 3000);

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>Puts the scripts into the catalogue and into AssetManager.YarnScripts, as its asset would hold them.</summary>
    public static void SetScripts(params string[] scripts)
    {
        var keys = new List<string>();
        foreach (var script in scripts)
        {
            string key = "yarn/" + Guid.NewGuid().ToString("N");
            if (script != null) Addressables.Register(key, new TextAsset(script) { name = "Script" + keys.Count });
            keys.Add(key);
        }
        JsonUtility.FromJsonOverwrite("{\"YarnScripts\":{\"AssetMap\":{\"keys\":[" + string.Join(",", keys.Select(k => "\"" + k + "\""))
            + "],\"values\":[" + string.Join(",", keys.Select(k => "{\"m_AssetGUID\":\"" + k + "\"}")) + "]}}}", SingletonScriptableObject<AssetManager>.Instance);
    }

    static ChoiceFormatInfo ChoiceFormat()
    {
        var format = ScriptableObject.CreateInstance<ChoiceFormatInfo>();
        format.ChoiceContainerPrefab = Host.NewAsset("Choices");
        var button = Host.NewAsset("Choice");
        format.ChoiceButtonPrefab = button.AddComponent<Button>();
        var label = Host.NewAsset("Label");
        label.transform.SetParent(button.transform, false);
        label.AddComponent<TextMeshProUGUI>();
        return format;
    }

    /// <summary>The shown part of the text box's current page.</summary>
    public string Page
    {
        get
        {
            var parsed = Text.GetParsedText();
            int first = Box.CurrentPage.firstCharacterIndex, end = Math.Min(parsed.Length, Math.Min(Text.maxVisibleCharacters, Box.CurrentPage.lastCharacterIndex + 1));
            return end > first ? parsed.Substring(first, end - first) : "";
        }
    }

    /// <summary>Presses the next-page key for one frame, then runs frames until the page is typed.</summary>
    public void Next(int frames = 60)
    {
        PelbeliaInputActions.Instance.Player.NextPage.Trigger();
        Host.RunFrames(frames);
    }
}

public class DialogueTests
{
    const string Chat = "title: Start\n---\nHello there.\n-> Red\n    You chose red.\n-> Blue\n    You chose blue.\nBye.\n===\n";

    static Button[] Buttons(DialogueStage s) => s.Options.GetComponentsInChildren<Button>();

    [Fact]
    public void StartedDialogueTypesItsLinesRunsThePickedOptionAndClosesOnTheNextPage()
    {
        var s = DialogueStage.Load(Chat);
        var log = Record(s.Session, "DialogueStarted", "DialogueEnded", "DialogueClosed", "UIOff");
        EventSystem.DispatchEvent(s.Session, "StartDialogue", new StringEvent("Start"));
        Host.RunFrame();
        Assert.True(s.DialogueUI.activeSelf);
        Assert.InRange(s.Page.Length, 1, 5);
        Assert.True(Host.RunUntil(() => s.Page == "Hello there.", 30));
        Host.RunFrames(4);
        Assert.Empty(Buttons(s));
        Host.RunFrames(4);
        Assert.Equal(new[] { "Red", "Blue" }, Buttons(s).Select(b => b.GetComponentInChildren<TMP_Text>().text));
        Buttons(s)[1].onClick.Invoke();
        Host.RunFrames(30);
        Assert.Equal("You chose blue.", s.Page);
        Assert.Empty(Buttons(s));
        s.Next();
        Assert.Equal("Bye.", s.Page);
        Assert.Equal(new[] { "DialogueStarted", "DialogueEnded" }, log);
        s.Next();
        Assert.Equal(new[] { "DialogueStarted", "DialogueEnded", "DialogueClosed", "UIOff" }, log);
        Assert.False(s.DialogueUI.activeSelf);
        Assert.False(s.Manager.IsDialogueRunning);
        Assert.Equal(new[] { "Hello there.", "You chose blue.", "Bye." }, s.Shown);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ScriptsLoadFromTheCatalogueIntoOneProgramAndAStartWaitsForThem()
    {
        var s = DialogueStage.Build(new[] { "title: A\n---\nFrom A.\n===\n", "title: B\n---\nFrom B.\n[[A]]\n===\n" }, false);
        var loaded = Record(s.Session, "AllTextsLoaded");
        EventSystem.DispatchEvent(s.Session, "StartDialogue", new StringEvent("B"));
        Assert.Equal(new[] { "B" }, s.Manager.DialogueQueue);
        Assert.True(DialogueStage.Wait(() => s.Page == "From B."));
        Assert.Single(loaded);
        Assert.Equal(0, AssetManager.OtherAssetsLoading);
        s.Next();
        Assert.Equal(new[] { "From B.", "From A." }, s.Shown);
        Assert.Empty(s.Errors);
    }

    [Theory]
    [InlineData(null, "Failed to load text")]
    [InlineData("title: C\n---\n<<if $x>>\nNo end.\n===\n", "endif")]
    public void AFailedScriptStillEndsTheLoadingCount(string bad, string error)
    {
        var s = DialogueStage.Build(new[] { "title: A\n---\nFrom A.\n===\n", bad }, false);
        DialogueStage.Wait(() => s.Errors.Count > 0 && AssetManager.OtherAssetsLoading == 0);
        Assert.Contains(s.Errors, e => e.Contains(error));
        Assert.Equal(0, AssetManager.OtherAssetsLoading);
    }

    [Fact]
    public void UnknownNodeWarnsAndAStartDuringADialogueRunsAfterItThroughItsJumps()
    {
        var s = DialogueStage.Load("title: A\n---\nLine A.\n===\ntitle: B\n---\nLine B.\n[[C]]\n===\ntitle: C\n---\nLine C.\n===\n");
        s.Manager.StartDialogue("Nope");
        Assert.Contains(s.Logs, l => l.StartsWith("No Yarn node named: Nope"));
        Assert.False(s.Manager.IsDialogueRunning);
        EventSystem.DispatchEvent(s.Session, "StartDialogue", new StringEvent("A"));
        EventSystem.DispatchEvent(s.Session, "StartDialogue", new StringEvent("B"));
        Assert.Equal(new[] { "B" }, s.Manager.DialogueQueue);
        Host.RunFrames(30);
        s.Next();
        s.Next();
        Assert.Equal(new[] { "Line A.", "Line B.", "Line C." }, s.Shown);
        Assert.Equal(1, s.Manager.Dialogue.visitedNodeCount["B"]);
        s.Next();
        Assert.False(s.Manager.IsDialogueRunning);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ACommandGoesToTheCommandHandlerAndTheDialogueGoesOnWhenItFinishes()
    {
        var s = DialogueStage.Load("title: Cmd\n---\nBefore.\n<<dispatchEvent Ping>>\nAfter.\n===\n");
        var log = Record(s.Session, "Ping", "CommandFinished");
        s.Manager.StartDialogue("Cmd");
        Host.RunFrames(30);
        Assert.Equal(new[] { "Before." }, s.Shown);
        s.Next();
        Assert.Equal(new[] { "Before.", "After." }, s.Shown);
        Assert.Equal(new[] { "Ping", "CommandFinished" }, log);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void NumberKeysPickAnOptionAndAKeyPastTheOptionsIsIgnored()
    {
        var s = DialogueStage.Load(Chat);
        s.Manager.StartDialogue("Start");
        Host.RunFrames(40);
        Assert.Equal(2, Buttons(s).Length);
        PelbeliaInputActions.Instance.Player.Option3.Trigger();
        Host.RunFrames(2);
        Assert.Equal(2, Buttons(s).Length);
        PelbeliaInputActions.Instance.Player.Option2.Trigger();
        Host.RunFrames(30);
        Assert.Equal("You chose blue.", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void OptionsShownWhenTheDialogueEndsGoWithItAndTheirKeysPickNothing()
    {
        var s = DialogueStage.Load(Chat);
        s.Manager.StartDialogue("Start");
        Host.RunFrames(40);
        var picked = Record(s.Dialogue, "OptionPicked");
        EventSystem.DispatchEvent(s.Session, "EndDialogue");
        PelbeliaInputActions.Instance.Player.Option1.Trigger();
        Host.RunFrames(2);
        Assert.Equal((0, 0), (s.Options.transform.childCount, picked.Count));
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ATrackedOptionSendsItsAnalyticsEventWhenClicked()
    {
        var s = DialogueStage.Load(Chat.Replace("-> Red", "-> Red|TrackAs: colour_red"));
        s.Manager.StartDialogue("Start");
        Host.RunFrames(40);
        UnityEngine.Analytics.Analytics.Sent.Clear();
        Buttons(s)[0].onClick.Invoke();
        var sent = Assert.Single(UnityEngine.Analytics.Analytics.Sent);
        Assert.Equal(("colour_red", "Red"), (sent.name, (string)sent.data["label"]));
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ALineTypesAtTheCharacterDelayPageByPage()
    {
        var s = DialogueStage.Load("title: P\n---\nFirst page here.<page>Second page.\nLast.\nAfter.\n===\n");
        var box = Record(s.TextBox, "PageFinished", "TextFinished");
        // Inactive, the history skips its own page count on "NextPage" and keeps the page SetText recorded.
        s.Wayback.gameObject.SetActive(false);
        var text = SingletonScriptableObject<TextSettings>.Instance;
        text.CharacterDelay = 0.05f;
        // Paused twice, the text types on at that delay once unpaused.
        text.Paused = true;
        text.Paused = true;
        text.Paused = false;
        s.Manager.StartDialogue("P");
        Host.RunFrames(30);
        Assert.InRange(s.Page.Length, 8, 11);
        Assert.True(Host.RunUntil(() => s.Page == "First page here.", 60));
        Assert.Equal(new[] { "PageFinished" }, box);
        s.Next(15);
        Assert.InRange(s.Page.Length, 3, 6);
        Assert.True(Host.RunUntil(() => s.Page == "Second page.", 60));
        Assert.Equal(new[] { "PageFinished", "PageFinished", "TextFinished" }, box);
        s.Next();
        Assert.Equal("Last.", s.Page);
        // The first press on a one-page line after a longer one goes on.
        s.Next();
        Assert.Equal("After.", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ThePressAfterTheUIWasHiddenShowsItAgain()
    {
        var s = DialogueStage.Load(Chat);
        s.Manager.StartDialogue("Start");
        Host.RunFrames(20);
        EventSystem.DispatchEvent(s.Session, "UIOff");
        Assert.False(s.DialogueUI.activeSelf);
        s.Next(2);
        Assert.True(s.DialogueUI.activeSelf);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void SkipHeldRunsThroughLinesAndHistoryPagesBackAndForth()
    {
        var s = DialogueStage.Load("title: H\n---\nOne.\nTwo a.<page>Two b.\nThree.\n===\n");
        s.Manager.StartDialogue("H");
        Host.RunFrames(20);
        s.Next();
        s.Next();
        Assert.Equal("Two b.", s.Page);
        var up = PelbeliaInputActions.Instance.Player.PageUp;
        up.Trigger();
        Host.RunFrames(2);
        Assert.Equal("Two a.", s.Page);
        up.Trigger();
        Host.RunFrames(2);
        Assert.Equal("One.", s.Page);
        Assert.True(s.Wayback.IsInHistory);
        PelbeliaInputActions.Instance.Player.PageDown.Trigger();
        Host.RunFrames(2);
        Assert.Equal("Two a.", s.Page);
        s.Next(2);
        Assert.Equal("Two b.", s.Page);
        Assert.False(s.Wayback.IsInHistory);
        var skip = PelbeliaInputActions.Instance.Player.Skip;
        skip.Press();
        Host.RunFrames(10);
        skip.Release();
        Host.RunFrames(2);
        Assert.Equal(new[] { "One.", "Two a.<page>Two b.", "Three." }, s.Shown);
        Assert.False(s.Manager.IsDialogueRunning);
        Assert.Equal(new[] { "One.", "Two a.<page>Two b.", "Three." }, s.GameUI.GetComponentInChildren<ChatLog>().GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t != ""));
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void HistoryKeptOverACloseStillPagesBack()
    {
        var s = DialogueStage.Load("title: H\n---\nOne.\nTwo a.<page>Two b.\n===\n");
        s.Wayback.ClearHistoryOnClose = false;
        s.Manager.StartDialogue("H");
        Host.RunFrames(20);
        s.Next();
        s.Next();
        s.Next();
        Assert.False(s.Manager.IsDialogueRunning);
        s.Wayback.OnPageUp();
        Assert.Equal("Two a.", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void HoveringALinkHighlightsItAndHoldsTheNextPage()
    {
        var s = DialogueStage.Load("title: L\n---\n<link=\"x\">Here</link> is a link.\nNext.\n===\n");
        var links = Record(s.TextBox, "LinkEnter", "LinkExit");
        s.Manager.StartDialogue("L");
        Host.RunFrames(40);
        var point = PelbeliaInputActions.Instance.UI.Point;
        point.Press(new Vector2(-380, 85));
        Host.RunFrames(2);
        Assert.Equal(new[] { "LinkEnter" }, links);
        Assert.Contains("<style=\"LinkHover\"><link=\"x\">Here</link></style>", s.Text.text);
        s.Next();
        Assert.Single(s.Shown);
        point.Press(new Vector2(300, -90));
        Host.RunFrames(2);
        Assert.Equal(new[] { "LinkEnter", "LinkExit" }, links);
        Assert.Equal("<link=\"x\">Here</link> is a link.", s.Text.text);
        point.Release();
        s.Next();
        Assert.Equal("Next.", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void AJumpToAMissingNodeEndsTheDialogueSoTheNextStartRuns()
    {
        var s = DialogueStage.Load("title: A\n---\nLine A.\n[[Missing]]\n===\ntitle: B\n---\nLine B.\n===\n");
        s.Manager.StartDialogue("A");
        Host.RunFrames(30);
        s.Next();
        s.Manager.StartDialogue("B");
        Host.RunFrames(30);
        Assert.Equal(new[] { "Line A.", "Line B." }, s.Shown);
        // B is queued while A runs, so A's missing jump must start it.
        var t = DialogueStage.Load("title: A\n---\nLine A.\n[[Missing]]\n===\ntitle: B\n---\nLine B.\n===\ntitle: C\n---\nLine C.\n===\n");
        t.Manager.StartDialogue("A");
        t.Manager.StartDialogue("B");
        t.Next();
        t.Next();
        t.Next();
        t.Manager.StartDialogue("C");
        Host.RunFrames(30);
        Assert.Equal(new[] { "Line A.", "Line B.", "Line C." }, t.Shown);
    }

    [Fact]
    public void EndDialogueEventStartsTheQueuedNodeAndLeavesItRunning()
    {
        var s = DialogueStage.Load("title: A\n---\nLine A.\nLine A2.\n===\ntitle: B\n---\nLine B.\nLine B2.\n===\n");
        s.Manager.StartDialogue("A");
        s.Manager.StartDialogue("B");
        Host.RunFrames(30);
        EventSystem.DispatchEvent(s.Session, "EndDialogue");
        Host.RunFrames(30);
        Assert.True(s.Manager.IsDialogueRunning);
        s.Next();
        Assert.Equal(new[] { "Line A.", "Line B.", "Line B2." }, s.Shown);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void SnippetsRunAtOnceGiveTheirValueAndLeaveTheDialogueRunning()
    {
        var s = DialogueStage.Load("title: Snip\n---\n<<set $snip to 7>>\n<<dispatchEvent Ping>>\nNot shown.\n===\ntitle: Talk\n---\nOne.\nTwo.\n===\n");
        var ping = Record(s.Session, "Ping");
        s.Manager.StartDialogue("Talk");
        Host.RunFrames(30);
        var dm = s.Manager;
        Assert.Equal(3f, dm.ExecuteRaw("<<set $gold to 3>>").AsNumber);
        Assert.Equal(5f, dm.ExecuteStatement("$gold + 2").AsNumber);
        Assert.True(dm.ExecuteLine("set $flag to true").AsBool);
        Assert.Equal(7f, dm.ExecuteExistingNode("Snip").AsNumber);
        Assert.Equal(2f, dm.ExecuteNode("<<set $n to $snip - 5>>\n<<dispatchEvent Ping>>").AsNumber);
        Assert.Equal(2, ping.Count);
        Assert.False(dm.Dialogue.visitedNodeCount.ContainsKey("Snip"));
        var shown = new GameObject("Shown");
        var holder = new GameObject("Condition");
        holder.SetActive(false);
        var condition = holder.AddComponent<ActivateIffYarnCondition>();
        condition.Target = shown;
        condition.Expression = "$gold > 4 && $flag";
        holder.SetActive(true);
        Assert.False(shown.activeSelf);
        dm.ExecuteRaw("<<set $gold to 5>>");
        condition.Evaluate();
        Assert.True(shown.activeSelf);
        s.Next();
        Assert.Equal(new[] { "One.", "Two." }, s.Shown);
        Assert.True(dm.IsDialogueRunning);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void LinesExpandCustomTagsLineTagsAndExpressions()
    {
        var s = DialogueStage.Load("title: T\n---\nGreeting. #line:hi\nA<sp/>B<br/>C, <CC_First/> has <$gold * 2/>: <line:hi/> <nope(/> <line:gone/> <b>bold</b>\n===\n");
        s.Manager.ExecuteRaw("<<set $gold to 3>>\n<<set $CurrentCharacter to \"AB\">>");
        s.Manager.StartDialogue("T");
        Host.RunFrames(30);
        s.Next();
        Assert.Equal("A B\nC, Abel has 6: Greeting. nope( <line:gone/> <b>bold</b>", System.Text.RegularExpressions.Regex.Replace(s.Shown[1], "</?color[^>]*>", ""));
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void StylesLeftOpenAtAPageSplitAreClosedThereAndOpenedAgainOnTheNextPage()
    {
        var pages = new[] { "<b>Bold <color=red>red", "on</color>, x < y</b>", "z" };
        TagProcesser.FillInSplitTags(pages);
        Assert.Equal(new[] { "<b>Bold <color=red>red</b></color>", "<color=red><b>on</color>, x < y</b>", "z" }, pages);
    }

    [Fact]
    public void TheSpeakerSendsItsNameAndColoursTheTextAndANullSpeakerShowsTheNameBox()
    {
        var s = DialogueStage.Load("title: S\n---\n<<speaking AB>>\nI am Abel.\n===\n");
        var log = new List<string>();
        foreach (var n in new[] { "ShowCharacterName", "HideCharacterName", "CharacterSpeaking" })
            EventSystem.Connect(s.Session, n, d => log.Add(n + ":" + (d as StringEvent)?.value));
        GameGlobals.Instance.UseCharacterTextColor = true;
        s.Manager.StartDialogue("S");
        Host.RunFrames(30);
        Assert.Equal("I am Abel.", s.Page);
        Assert.Same(s.Character, DialogueManager.CharacterSpeaking);
        Assert.Equal("CharacterSpeaking:" + s.Character.FullName, log[1]);
        Assert.Contains("Abel", s.Character.FullName);
        Assert.Equal(new Color(1, 0, 0, 1), s.Text.color);
        log.Clear();
        DialogueManager.CharacterSpeaking = null;
        Assert.Same(s.Character, DialogueManager.LastCharacterSpeaking);
        Assert.Equal(new[] { "ShowCharacterName:", "CharacterSpeaking:" }, log);
        Assert.Empty(s.Errors);
    }

    static LocaleSettings[] s_Locales;

    /// <summary>French and German locales offered by GameGlobals, whose string tables replace the line tagged "line:greet".</summary>
    static LocaleSettings[] Locales()
    {
        if (s_Locales != null) return s_Locales;
        s_Locales = new[] { ("fr", "Bonjour."), ("de", "Hallo.") }.Select(l =>
        {
            var table = ScriptableObject.CreateInstance<UnityEngine.Localization.Tables.StringTable>();
            table.LocaleIdentifier = new UnityEngine.Localization.LocaleIdentifier(l.Item1);
            table.TableCollectionName = "Dialogue";
            table.AddEntry("line:greet", l.Item2);
            table.AddEntry("line:empty", "");
            UnityEngine.Localization.Settings.LocalizationSettings.AddTable(table);
            var locale = ScriptableObject.CreateInstance<LocaleSettings>();
            locale.LocalizationTable = table;
            return locale;
        }).ToArray();
        typeof(GameGlobals).GetProperty(nameof(GameGlobals.AvailableLocales)).SetValue(GameGlobals.Instance, Array.AsReadOnly(s_Locales));
        return s_Locales;
    }

    [Fact]
    public void AChosenLocaleTableReplacesTaggedLinesThatHaveAText()
    {
        var s = DialogueStage.Load("title: G\n---\nHello friend. #line:greet\nHow are you? #line:empty\n===\n");
        var text = SingletonScriptableObject<TextSettings>.Instance;
        text.CurrentLocale = Locales()[1];
        text.CurrentLocale = Locales()[0];
        s.Manager.StartDialogue("G");
        Host.RunFrames(30);
        Assert.Equal("Bonjour.", s.Page);
        s.Next();
        Assert.Equal("How are you?", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ALocaleChosenBeforeTheDialogueExistsAppliesToItsFirstLines()
    {
        BootedGame.Fresh();
        SingletonScriptableObject<TextSettings>.Instance.CurrentLocale = Locales()[1];
        var s = DialogueStage.Load("title: G\n---\nHello friend. #line:greet\n===\n");
        s.Manager.StartDialogue("G");
        Host.RunFrames(30);
        Assert.Equal("Hallo.", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void PosesOfComingCommandsArePreloadedAndReleasedOnClose()
    {
        var s = DialogueStage.Load("title: Pose\n---\nHi.\n[[Go|Next]]\n===\ntitle: Next\n---\n<<if false>>\n<<pose AB happy>>\n<<endif>>\nBye.\n===\n");
        s.Manager.StartDialogue("Pose");
        Host.RunFrames(2);
        Assert.Contains(s.Logs, l => l.StartsWith("Preloaded 1 prefabs:") && l.Contains("HappyPose"));
        Host.RunFrames(30);
        Buttons(s)[0].onClick.Invoke();
        Host.RunFrames(30);
        s.Next();
        Assert.Equal(new[] { "Hi.", "Bye." }, s.Shown);
        Assert.Contains(s.Logs, l => l.StartsWith("Unload preloaded prefabs.") && l.Contains("HappyPose"));
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ASavedDialogueResumesAtItsLineAndPage()
    {
        var s = DialogueStage.Load("title: Talk\n---\nOne.\nTwo a.<page>Two b.\nThree.\n===\n");
        s.Manager.StartDialogue("Talk");
        Host.RunFrames(20);
        s.Next();
        s.Next();
        Assert.Equal("Two b.", s.Page);
        var save = SaveGameManager.GetSaveJson();
        s = DialogueStage.Load("title: Talk\n---\nOne.\nTwo a.<page>Two b.\nThree.\n===\n");
        var info = JsonUtility.FromJson<SaveGameManager.SaveFileInfo>(save);
        info.DeserializeFile();
        var log = Record(s.Session, "DialogueLoaded", "SetPage");
        EventSystem.DispatchEvent(s.Session, "GameLoaded", new EventData<SaveGameManager.SaveFileInfo>(info));
        EventSystem.DispatchEvent(s.Session, "PostRoomLoaded");
        Host.RunFrames(30);
        Assert.Equal(new[] { "DialogueLoaded", "SetPage" }, log);
        Assert.Equal("Two b.", s.Page);
        s.Next();
        Assert.Equal("Three.", s.Page);
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void APagePastTheLastShowsTheLastPage()
    {
        var s = DialogueStage.Load("title: P\n---\nOne.<page>Two.\n===\n");
        s.Manager.StartDialogue("P");
        Host.RunFrame();
        EventSystem.DispatchEvent(s.Session, "SetPage", new IntEvent(3));
        Host.RunFrames(30);
        Assert.Equal(s.Text.GetParsedText().Length, s.Text.maxVisibleCharacters);
    }

    [Fact]
    public void TextSetAtAPageTypesItsNextPageFromThatPagesEnd()
    {
        var s = DialogueStage.Load("title: P\n---\nOne.\n===\n");
        s.Box.SetTextAndPage("A first page that is long enough to take a while to type.<page>Two.", null);
        EventSystem.DispatchEvent(s.TextBox, "NextPage");
        Assert.True(Host.RunUntil(() => s.Page == "Two.", 20));
        Assert.Empty(s.Errors);
    }

    [Fact]
    public void ALineHeldForARoomLoadStartsOnce()
    {
        var s = DialogueStage.Load("title: R\n---\nHi.\n<<room Nowhere>>\nAfter.\n===\n");
        var fade = new GameObject("Fade");
        fade.SetActive(false);
        fade.tag = "FadeInOut";
        var fader = fade.AddComponent<FadeController>();
        fader.Global = true;
        fader.FadeInOutSprite = new GameObject("Sprite").AddComponent<Image>();
        fade.SetActive(true);
        var started = Record(s.Session, "LineStarted");
        s.Manager.StartDialogue("R");
        Host.RunFrames(30);
        s.Next();
        Assert.Single(s.Shown);
        EventSystem.DispatchEvent(s.Session, "PreRoomLoaded");
        Host.RunFrames(30);
        Assert.Equal(new[] { "Hi.", "After." }, s.Shown);
        Assert.Equal(2, started.Count);
        Assert.Empty(s.Errors);
    }
}
