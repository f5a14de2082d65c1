using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MileRel.Pelbelia;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.UI.ScriptedUI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;
using Xunit;
using AudioSettings = MileRel.Pelbelia.ScriptableObjects.AudioSettings;
using Object = UnityEngine.Object;
using static RoomScene;

/// <summary>Save files, settings and names through SaveGameManager, and the screens that drive them.</summary>
public class SaveGameTests
{
    static readonly List<string> Errors = new List<string>();
    static SaveGameTests() => Application.logMessageReceived += (m, s, t) => { if (t == LogType.Error || t == LogType.Exception) Errors.Add(m + s); };
    static void NoErrors() => Assert.True(Errors.Count == 0, string.Join("\n", Errors));

    static CharacterSettings Character;

    static string SavePath(string name) => Path.Combine(Application.persistentDataPath, "Saves", name + ".pone");
    static SaveGameManager.SaveFileInfo Read(string name) => JsonUtility.FromJson<SaveGameManager.SaveFileInfo>(File.ReadAllText(SavePath(name)));

    static void AddAsset(AssetReferenceDatabase db, string label, Object asset)
    {
        var key = "SaveGameTests/" + Guid.NewGuid();
        Addressables.Register(key, asset);
        ((IDictionary)typeof(AssetReferenceDatabase).GetField("AssetMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db))[label] = new AssetReferenceObject(key);
    }

    /// <summary>A child of a scene object, or of a prefab when the parent is one.</summary>
    static GameObject Child(GameObject parent, string name)
    {
        var go = parent.scene.IsValid() ? new GameObject(name) : Host.NewAsset(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A running game whose catalogues hold no other test's assets, but for the character given.</summary>
    static GameObject Boot(CharacterSettings character = null)
    {
        if (!AssetManager.Instance) BootedGame.Fresh();
        var assets = AssetManager.Instance;
        foreach (var db in new AssetReferenceDatabase[] { assets.Characters, assets.Dates, assets.YarnScripts, assets.MusicCues, assets.InventoryObjects, assets.Shops }) db.ClearDatabase();
        if (character) AddAsset(assets.Characters, character.YarnInitials, character);
        Errors.Clear();
        var session = BootedGame.Fresh();
        MileRel.GameSession.Game.Paused = false;
        Time.timeScale = 1;
        // Runs what the start posted for the next frame.
        Host.RunFrame();
        return session;
    }

    /// <summary>A scene whose root holds a RoomLoader, with its rooms, as the AssetManager asset's data holds them.</summary>
    static void AddScene(string scene, params string[] rooms)
    {
        var db = AssetManager.Instance.Rooms;
        db.SceneToRoomsMap[scene] = new RoomDatabase.RoomList(rooms.Length);
        foreach (var name in rooms)
        {
            AddAsset(db, name, Host.NewAsset(name).AddComponent<Room>().gameObject);
            db.RoomToSceneMap[name] = scene;
            db.SceneToRoomsMap[scene].Add(name);
        }
        var root = Host.NewAsset(scene + "Root");
        root.AddComponent<RoomLoader>();
        Host.RegisterScene(scene, root);
    }

    static void Enter(string room)
    {
        bool shown = false;
        EventRoutine.Create(MileRel.GameSession.Game.GameSession, "PostRoomLoaded", () => shown = true);
        RoomManager.LoadRoom(room);
        Assert.True(Run(() => shown && !RoomManager.IsRoomBeingLoaded), "room not loaded: " + room + string.Join("\n", Errors));
    }

    /// <summary>
    /// A running game with the persistent objects a save reads and the main canvas for popups, and a character "SG"
    /// loaded by the game's Settings, with its names file read.
    /// </summary>
    static GameObject Game()
    {
        // A character asset as loaded: its fields are filled before OnEnable runs. Its own asset name keeps names
        // and saves of other tests off it.
        if (!AssetManager.Instance) BootedGame.Fresh();
        var data = new CharacterSettings();
        JsonUtility.FromJsonOverwrite("{\"_YarnInitials\":\"SG\",\"_HasVoice\":true,\"_FirstName\":{\"Tag\":\"SG_F\",\"Name\":\"Sage\"},\"_LastName\":{\"Tag\":\"SG_L\",\"Name\":\"Grey\"},\"_Nickname\":{\"Tag\":\"SG_N\",\"Name\":\"Sagey\"}}", data);
        Character = Object.Instantiate(data);
        Character.name = "SG-" + Guid.NewGuid();
        var session = Boot(Character);
        AddAsset(AssetManager.Instance.YarnScripts, "Chat", new TextAsset("title: Chat\n---\nHello.\nBye.\n===\n") { name = "Chat" });
        var waves = ScriptableObject.CreateInstance<MusicCue>();
        waves.name = "Waves";
        waves.MusicData = new MusicController.SetMusicData(AudioClip.Create("Waves", 5000, 1, 1000, false), 0.5f, 1, true, 0);
        AddAsset(AssetManager.Instance.MusicCues, "Waves", waves);
        var shell = ScriptableObject.CreateInstance<InventoryObject>();
        shell.name = "Shell";
        AddAsset(AssetManager.Instance.InventoryObjects, "Shell", shell);
        // The persistent objects: the screen fade, the UI toggle, dialogue with its commands and navigator, the text
        // box with its history, the music, the main camera and the main canvas for popups.
        bool texts = false;
        EventRoutine.Create(session, "AllTextsLoaded", () => texts = true);
        var ui = new GameObject("UI");
        ui.SetActive(false);
        Object.DontDestroyOnLoad(ui);
        var fader = Child(ui, "Fade").AddComponent<FadeController>();
        (fader.Global, fader.FadeInOutSprite) = (true, Child(fader.gameObject, "FadeSprite").AddComponent<Image>());
        fader.FadeInOutSprite.color = Color.clear;
        ui.AddComponent<UIVisibilityController>().UIToggleObj = Child(ui, "Toggled");
        var box = Child(ui, "TextBox").AddComponent<TextBoxProController>();
        box.Settings = TextSettings.Instance;
        ui.AddComponent<DialogueManager>().VariableStorageObject = ui.AddComponent<VariableStorageManager>();
        ui.AddComponent<CommandHandler>();
        var nav = ui.AddComponent<DialogueNavigator>();
        (nav.TextBoxTarget, nav.Settings) = (box.gameObject, TextSettings.Instance);
        var wayback = ui.AddComponent<WaybackMachine>();
        (wayback.ListenTextBox, wayback.TextSettings) = (box, TextSettings.Instance);
        ui.AddComponent<MusicController>();
        Child(ui, "Camera").AddComponent<Camera>().tag = "MainCamera";
        var canvas = Child(ui, "Canvas");
        canvas.tag = "MainCanvas";
        canvas.AddComponent<Canvas>();
        ui.SetActive(true);
        SaveGameManager.Instance.ThumbnailTexture = new RenderTexture(64, 36, 0);
        GameGlobals.Instance.SaveFileExtension = "pone";
        GameGlobals.Instance.ConfirmationPrefab = Popup();
        // Names are read once all characters have loaded ("AllCharactersLoaded"); the scripts load meanwhile.
        Assert.True(Run(() => texts && SaveGameManager.Instance.CharacterNamesFile?.saveData.ObjectList.Contains(Character) == true), "the game did not load" + string.Join("\n", Errors));
        return session;
    }

    /// <summary>The confirmation popup prefab: a title and a row of buttons, each with its label.</summary>
    static ConfirmationObject Popup()
    {
        var popup = Host.NewAsset("Popup").AddComponent<ConfirmationObject>();
        popup.Title = Child(popup.gameObject, "Title").AddComponent<TextMeshProUGUI>();
        popup.ButtonParent = popup.transform;
        var button = Host.NewAsset("Button");
        Child(button, "Label").AddComponent<TextMeshProUGUI>();
        popup.ButtonPrefab = button.AddComponent<Button>();
        return popup;
    }

    /// <summary>Clicks the button of that label on the open popup; returns the popup's title.</summary>
    static string Answer(string label)
    {
        var popup = Object.FindObjectOfType<ConfirmationObject>();
        Assert.True(popup, "no popup is open");
        var title = popup.Title.text;
        popup.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == label).onClick.Invoke();
        Host.RunFrame();
        return title;
    }

    /// <summary>
    /// Runs the test with two languages, as GameGlobals' asset would list them, each with its string table; then puts
    /// back the languages offered and chosen before.
    /// </summary>
    static void WithLocales(Action<LocaleSettings[]> test)
    {
        var (offered, chosen) = (GameGlobals.Instance.AvailableLocales, TextSettings.Instance.CurrentLocale);
        var locales = new[] { "en", "fr" }.Select(code =>
        {
            var table = ScriptableObject.CreateInstance<StringTable>();
            table.LocaleIdentifier = new LocaleIdentifier(code);
            table.TableCollectionName = "Lines";
            LocalizationSettings.AddTable(table);
            var locale = ScriptableObject.CreateInstance<LocaleSettings>();
            (locale.DisplayName, locale.LocalizationTable) = (code, table);
            return locale;
        }).ToArray();
        var property = typeof(GameGlobals).GetProperty(nameof(GameGlobals.AvailableLocales));
        property.SetValue(GameGlobals.Instance, Array.AsReadOnly(locales));
        test(locales);
        property.SetValue(GameGlobals.Instance, offered);
        if (chosen) TextSettings.Instance.CurrentLocale = chosen;
    }

    [Fact]
    public void SettingsFileRoundTripsTheSettingsAssetsWhichReactToSettingsLoaded() => WithLocales(locales =>
    {
        var session = Boot();
        var (audio, graphics, colors, text) = (AudioSettings.Instance, GraphicsSettings.Instance, ColorSettings.Instance, TextSettings.Instance);
        if (!colors.TryGetColorTheme("Night", out _)) colors.Themes.Add(new ColorSettings.ColorTheme { Name = "Night" });
        EventSystem.DispatchEvent(session, "ResolutionChanged", new ResolutionEventData(new Vector2Int(1920, 1080), new Vector2Int(1280, 720)));
        audio.GlobalVolume = 0.5f;
        audio.MusicVolume = 0.25f;
        text.CharacterDelay = 0.05f;
        text.CurrentLocale = locales[1];
        // The maximum equals the tier the 1280 wide screen already applies.
        graphics.MaximumOutlineRes = GraphicsSettings.PostProcessQuality.RES_1280x720;
        colors.SetThemeByName("Night");
        Assert.True(SaveGameManager.SaveSettings());
        var file = Path.Combine(Application.persistentDataPath, "Settings.pone");
        var saved = File.ReadAllText(file);
        Assert.Contains("\\\"_MusicVolume\\\":0.25", saved);

        // Other values, then the file as saved: choosing the language saves the settings.
        audio.GlobalVolume = audio.MusicVolume = 1;
        text.CharacterDelay = 0.01f;
        text.CurrentLocale = locales[0];
        graphics.MaximumOutlineRes = GraphicsSettings.PostProcessQuality.RES_1920x1080;
        colors.SetThemeByName("DefaultColorTheme");
        File.WriteAllText(file, saved);
        float music = -1;
        string theme = null;
        UnityEngine.Events.UnityAction<float> onMusic = v => music = v;
        AudioSettings.OnMusicVolumeUpdated.AddListener(onMusic);
        colors.OnUIThemeChanged.AddListener(t => theme = t.Name);
        // The game asks for its settings again through this event.
        EventSystem.DispatchEvent(session, "LoadSettings");
        Host.RunFrames(2);
        AudioSettings.OnMusicVolumeUpdated.RemoveListener(onMusic);
        Assert.Equal((0.5f, 0.25f, 0.25f, 0.5f), (audio.GlobalVolume, audio.MusicVolume, music, AudioListener.volume));
        Assert.Equal((0.05f, locales[1]), (text.CharacterDelay, text.CurrentLocale));
        Assert.Equal(GraphicsSettings.PostProcessQuality.RES_1280x720, graphics.MaximumOutlineRes);
        Assert.Equal("Night", theme);

        // The defaults other tests expect; loaded on the small screen, the maximum applies at the screen's tier.
        audio.GlobalVolume = audio.MusicVolume = 1;
        text.CharacterDelay = 0.01f;
        graphics.MaximumOutlineRes = GraphicsSettings.PostProcessQuality.RES_1920x1080;
        SaveGameManager.SaveSettings();
        EventSystem.DispatchEvent(session, "LoadSettings");
        Assert.Equal(GraphicsSettings.PostProcessQuality.RES_1280x720, GraphicsSettings.PP_Quality);
        EventSystem.DispatchEvent(session, "ResolutionChanged", new ResolutionEventData(new Vector2Int(1280, 720), new Vector2Int(1920, 1080)));
        NoErrors();
    });

    [Fact]
    public void CharacterEditorEditsNamesWhichTheNamesFileKeeps()
    {
        Game();
        var editor = new GameObject("Editor");
        editor.SetActive(false);
        var ui = editor.AddComponent<CharacterEditor>();
        ui.FirstName = Child(editor, "First").AddComponent<TMP_InputField>();
        ui.LastName = Child(editor, "Last").AddComponent<TMP_InputField>();
        ui.Nickname = Child(editor, "Nick").AddComponent<TMP_InputField>();
        foreach (var field in new[] { ui.FirstName, ui.LastName, ui.Nickname }) field.textComponent = Child(field.gameObject, "Text").AddComponent<TextMeshProUGUI>();
        ui.CharacterColor = Child(editor, "Color").AddComponent<Image>();
        ui.MuteVoiceToggle = Child(editor, "Mute").AddComponent<ToggleObject>();
        ui.MuteVoiceToggle.gameObject.SetActive(false);
        ui.Character = Character;
        editor.SetActive(true);
        Assert.Equal(("Sage", "Grey", "Sagey"), (ui.FirstName.text, ui.LastName.text, ui.Nickname.text));
        Assert.True(ui.MuteVoiceToggle.gameObject.activeSelf);

        ui.FirstName.text = "Rowan";
        ui.Nickname.text = "Ro";
        ui.UpdatePreviewColor(Color.blue);
        Assert.Equal(Color.blue, ui.FirstName.textComponent.color);
        ui.MuteVoice = true;
        ui.UpdateSettingsFromCharacters();
        Assert.Equal(("Rowan", "Ro", Color.blue), (Character.FirstName.Name, Character.Nickname.Name, Character.NameColor));
        Assert.Contains("Rowan", File.ReadAllText(Path.Combine(Application.persistentDataPath, "CharacterNames.pone")));

        ui.SetNewFirstName("Kit");
        Character.NameColor = Color.red;
        ui.MuteVoice = false;
        SaveGameManager.LoadNames();
        Assert.Equal(("Rowan", Color.blue, true), (Character.FirstName.Name, Character.NameColor, Character.MuteVoice));
        NoErrors();
    }

    /// <summary>
    /// Puts state into each part a save holds: the world's variables, a character's pose, music, an item, and a
    /// dialogue showing its first line (so also the history) with a command waiting for the next line.
    /// </summary>
    static void Play(GameObject session)
    {
        EventSystem.DispatchEvent(session, "ResetState");
        VariableStorage.SetVariable("$Gold", new Yarn.Value(7));
        Character.AddPersistentPose("Bench", "Sit", setPose: false);
        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(AssetManager.Instance.MusicCues.LoadAsset("Waves").WaitForCompletion()));
        InventoryManager.AddItem("Shell");
        DialogueManager.Instance.StartDialogue("Chat");
        Host.RunFrames(60);
        DialogueManager.Instance.ExecuteRaw("<<flash>>");
    }

    /// <summary>Runs a load until the room shows after "PostGameLoaded", and the game runs again.</summary>
    static void Load(System.Action load)
    {
        bool loaded = false;
        // Connected, not an EventRoutine: a load culls the pending routines.
        System.Action onLoaded = () => loaded = true;
        EventSystem.Connect(MileRel.GameSession.Game.GameSession, "PostGameLoaded", onLoaded);
        load();
        Assert.True(Run(() => loaded && !RoomManager.IsRoomBeingLoaded), "not loaded: " + string.Join("\n", Errors));
        EventSystem.Disconnect(MileRel.GameSession.Game.GameSession, "PostGameLoaded", onLoaded);
        Host.RunFrames(70);
        Assert.False(SaveGameManager.LoadingGame || MileRel.GameSession.Game.Paused || Time.timeScale != 1);
    }

    [Fact]
    public void SaveGameWritesTheGameStateAndAsksBeforeOverwriting()
    {
        var session = Game();
        SaveGameManager.DeleteSaveGame("Slot");
        Play(session);
        bool? saved = null;
        SaveGameManager.SaveGame("Slot", new Texture2D(8, 4), false, ok => saved = ok);
        Assert.True(saved);
        var info = Read("Slot");
        Assert.Equal(new FileVersion(6, 5), info.FileVersion);
        Assert.True(new FileVersion(1, 9).ToFloat() < new FileVersion(1, 10).ToFloat() && new FileVersion(1, 10).ToFloat() < new FileVersion(2, 0).ToFloat());
        Assert.Contains("\"Gold\"", info.WorldManagerJSON);
        Assert.Contains("\"Hello.\"", info.WaybackMachineJSON);
        Assert.Contains("\"flash\"", info.CommandHandlerJSON);
        Assert.Contains("Waves", info.MusicControllerJSON);
        Assert.Contains("Bench", info.ObjectData.Single(d => d.Name == Character.name).ObjectData);
        Assert.Equal(InventoryManager.Instance.Inventories["Player"].Count, info.PlayerInventories.ToDictionary()["Player"].Count);
        Assert.Contains("\"Chat\"", info.RoomInfoData.SerializedDialogue);
        Assert.Equal("Hello.", info.RoomInfoData.LastLine);
        Assert.NotNull(info.PoseManagerJSON);
        Assert.Equal((8, 4), (info.TextureDimensions.x, info.TextureDimensions.y));
        var png = new Texture2D(1, 1);
        Assert.True(png.LoadImage(Convert.FromBase64String(info.Base64Thumbnail)) && png.width == 8);

        saved = null;
        SaveGameManager.SaveGame("Slot", new Texture2D(2, 2), false, ok => saved = ok);
        Assert.Null(saved);
        Assert.Equal("Are you sure you want to overwrite this save?", Answer("No"));
        Assert.False(saved);
        SaveGameManager.SaveGame("Slot", new Texture2D(2, 2), false, ok => saved = ok);
        Answer("Yes");
        Assert.True(saved);
        Assert.Equal(2, Read("Slot").TextureDimensions.x);

        // The thumbnail goes through the camera's outline effect, and the game sees no other screen size.
        Camera.main.gameObject.AddComponent<OutlinePostProcess>();
        Host.RunFrame();
        var sizes = Record(session, "ResolutionChanged");
        SaveGameManager.Autosave();
        Host.RunFrame();
        Assert.Empty(sizes);
        Assert.True(Read("Autosave").IsAutosave);
        Assert.Equal(64, Read("Autosave").TextureDimensions.x);
        // The thumbnail gives its temporary texture back.
        var (w, h) = (Camera.main.pixelWidth, Camera.main.pixelHeight);
        var pooled = RenderTexture.GetTemporary(w, h);
        RenderTexture.ReleaseTemporary(pooled);
        SaveGameManager.GenerateThumbnail();
        Assert.Same(pooled, RenderTexture.GetTemporary(w, h));
        NoErrors();
    }

    [Fact]
    public void LoadGameBringsBackEachPartsStateThroughTheLoadEvents()
    {
        var session = Game();
        AddScene("Harbor", "Pier", "Deck");
        Enter("Pier");
        Play(session);
        SaveGameManager.SaveGame("Voyage" + Guid.NewGuid());
        var name = SaveGameManager.GetNewestSaveFileName();
        var items = InventoryManager.Instance.Inventories["Player"].Count;

        EventSystem.DispatchEvent(session, "EndDialogue");
        Enter("Deck");
        EventSystem.DispatchEvent(session, "ResetState");
        Character.RemovePersistentPoses(new[] { "Bench" });
        EventSystem.DispatchEvent(session, "SetMusic", new EventData<MusicCue>(ScriptableObject.CreateInstance<MusicCue>()));
        Host.RunFrames(3);
        VariableStorage.SetVariable("$Gold", new Yarn.Value(0));
        InventoryManager.Instance.Inventories = new Dictionary<string, SerializableInventory> { { "Player", new SerializableInventory() } };
        Assert.Empty(WaybackMachine.Instance.PageList);
        var events = Record(session, "PreGameLoaded", "GameLoaded", "PostGameLoaded", "TriggerFlash");
        Load(() =>
        {
            SaveGameManager.LoadGame(name);
            Assert.True(SaveGameManager.LoadingGame && MileRel.GameSession.Game.Paused && Time.timeScale == 0);
        });

        Assert.Equal(new[] { "PreGameLoaded", "GameLoaded", "PostGameLoaded" }, events);
        Assert.True(SaveGameManager.IsSavingGameAllowed);
        Assert.Equal("Pier", RoomLoader.CurrentRoom.Name);
        Assert.Equal(7, VariableStorage.GetVariable("$Gold").AsNumber);
        Assert.Contains(Character.PersistentPoses, p => p.NodeName == "Bench");
        Assert.True(DialogueManager.Instance.IsDialogueRunning);
        Assert.Equal("Hello.", TextBoxProController.Instance.TextComp.text);
        Assert.Equal("Hello.", WaybackMachine.Instance.PageList.Last().Text);
        Assert.Equal("Waves", MusicController.CurrentCue.name);
        Assert.True(InventoryManager.HasItem("Shell") && InventoryManager.Instance.Inventories["Player"].Count == items);
        EventSystem.DispatchEvent(DialogueManager.Instance.gameObject, "NextPage");
        Host.RunFrames(60);
        Assert.Equal("Bye.", TextBoxProController.Instance.TextComp.text);
        Assert.Contains("TriggerFlash", events);
        NoErrors();
    }

    [Fact]
    public void AtStartOlderSavesLoadIncompatibleOrCorruptOnesAreRemovedAndAMissingFolderIsMade()
    {
        var session = Game();
        if (Directory.Exists(Path.GetDirectoryName(SavePath("")))) Directory.Delete(Path.GetDirectoryName(SavePath("")), true);
        session = Game();
        Assert.Empty(SaveGameManager.Instance.SaveFileList);
        AddScene("Isle", "Beach");
        Enter("Beach");
        Play(session);
        SaveGameManager.SaveGame("Current");
        // A save of 6.3 keeps the music as one cue name on the controller; one of major 5 is no longer read.
        var text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(SavePath("Current")), "\"MusicControllerJSON\": \".*\",", "\"MusicControllerJSON\": \"{\\\"LastCueName\\\":\\\"Waves\\\",\\\"LastVolume\\\":1}\",");
        File.WriteAllText(SavePath("Older"), text.Replace("\"MinorVersion\": 5", "\"MinorVersion\": 3"));
        File.WriteAllText(SavePath("Ancient"), text.Replace("\"MajorVersion\": 6", "\"MajorVersion\": 5"));
        File.WriteAllText(SavePath("Broken"), "{\"Version\":");
        var settings = Path.Combine(Application.persistentDataPath, "Settings.pone");
        File.WriteAllText(settings, "{\"MajorVersion\":");

        session = Game();
        // The unreadable settings file is written anew, so the settings save again.
        Assert.Contains("\"AudioSettings\"", File.ReadAllText(settings));
        Assert.Equal(new[] { "Current", "Older" }, SaveGameManager.Instance.SaveFileList.Keys.OrderBy(k => k));
        Assert.False(File.Exists(SavePath("Ancient")) || File.Exists(SavePath("Broken")));
        EventSystem.DispatchEvent(session, "ResetState");
        Assert.Equal("Older save files were incompatable and have been cleared.", Answer("Ok"));

        Load(() => SaveGameManager.LoadGame("Older"));
        Assert.Equal("Beach", RoomLoader.CurrentRoom.Name);
        Assert.Equal("Waves", MusicController.CurrentCue?.name);
        NoErrors();
    }

    [Fact]
    public void GallerySceneLoadsWithSavingOffAndEndsBackInTheGame()
    {
        var session = Game();
        AddScene("Studio", "Stage", "Lobby");
        Enter("Stage");
        Play(session);
        // A gallery scene holds a save's text, here of the same game in the other room.
        var scene = SaveGameManager.GetSaveJson().Replace("\"CurrentRoomName\":\"Stage\"", "\"CurrentRoomName\":\"Lobby\"");
        var dispatcher = new GameObject("Gallery").AddComponent<GallerySceneDispatcher>();
        dispatcher.GalleryScene = GalleryScene.Create(new TextAsset(scene));
        var kept = "Kept" + Guid.NewGuid();
        SaveGameManager.SaveGame(kept);
        SaveGameManager.Autosave();
        Host.RunFrame();
        Load(dispatcher.Dispatch);
        Assert.Equal("Lobby", RoomLoader.CurrentRoom.Name);
        Assert.False(SaveGameManager.IsSavingGameAllowed);
        // With saving off, a confirmed overwrite and an autosave keep the saves they would replace.
        SaveGameManager.SaveGame(kept);
        Assert.ThrowsAny<Exception>(() => Answer("Yes"));
        SaveGameManager.Autosave();
        Host.RunFrame();
        Assert.True(File.Exists(SavePath(kept)) && SaveGameManager.SaveExists(kept) && SaveGameManager.SaveExists("Autosave"));
        Assert.NotNull(SaveGameManager.GalleryOriginatingState);

        Load(() =>
        {
            DialogueManager.Instance.ExecuteRaw("<<endGalleryScene>>");
            EventSystem.DispatchEvent(session, "LineStarted");
        });
        Assert.Equal("Stage", RoomLoader.CurrentRoom.Name);
        Assert.True(SaveGameManager.IsSavingGameAllowed);
        Assert.Null(SaveGameManager.GalleryOriginatingState);
        NoErrors();
    }

    [Fact]
    public void RenameAndDeleteRejectTakenNamesAndTheNameFieldDropsBadCharacters()
    {
        var session = Game();
        EventSystem.DispatchEvent(session, "ResetState");
        foreach (var name in new[] { "One", "Two", "Three" }) SaveGameManager.DeleteSaveGame(name);
        SaveGameManager.SaveGame("One");
        SaveGameManager.SaveGame("Two");
        Assert.False(SaveGameManager.RenameSaveGame("One", "Two"));
        Assert.False(SaveGameManager.RenameSaveGame("Nothing", "Three"));
        Assert.True(SaveGameManager.RenameSaveGame("One", "Three"));
        Assert.True(File.Exists(SavePath("Three")) && !File.Exists(SavePath("One")));
        SaveGameManager.DeleteSaveGame("Three");
        Assert.False(File.Exists(SavePath("Three")) || SaveGameManager.SaveExists("Three"));

        var validator = new GameObject("Name").AddComponent<FilenameInputValidator>();
        validator.InputField = validator.gameObject.AddComponent<TMP_InputField>();
        validator.enabled = false;
        validator.enabled = true;
        validator.InputField.TypeText("a/b:c?d*e|f\"g\u200Bh\ti<j>");
        Assert.Equal("abcdefghij", validator.InputField.text);
        NoErrors();
    }

    /// <summary>The save list screen: a header, then one row prefab per save (name field, date and thumbnail).</summary>
    static SaveFileList SaveList(bool saving)
    {
        var row = Host.NewAsset("Row").AddComponent<SaveFileScript>();
        Child(row.gameObject, "Title").AddComponent<TMP_InputField>().textComponent = Child(row.gameObject, "TitleText").AddComponent<TextMeshProUGUI>();
        typeof(SaveFileScript).GetField("DateText", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(row, Child(row.gameObject, "Date").AddComponent<TextMeshProUGUI>());
        row.Thumbnail = Child(row.gameObject, "Thumbnail").AddComponent<Image>();
        var screen = new GameObject("Saves");
        screen.SetActive(false);
        new GameObject("Header").transform.SetParent(screen.transform);
        var list = screen.AddComponent<SaveFileList>();
        list.SaveFilePrefab = row;
        list.Saving = saving;
        screen.SetActive(true);
        return list;
    }

    static SaveFileScript[] Rows(SaveFileList list) => list.GetComponentsInChildren<SaveFileScript>();
    static SaveFileScript Row(SaveFileList list, string name) => Rows(list).Single(r => r.SaveFileName == name);

    [Fact]
    public void SaveListShowsSavesNewestFirstAndSavesLoadsRenamesAndDeletesFromItsRows()
    {
        Game();
        if (Directory.Exists(Path.GetDirectoryName(SavePath("")))) Directory.Delete(Path.GetDirectoryName(SavePath("")), true);
        var session = Game();
        AddScene("ListScene", "Study");
        Enter("Study");
        EventSystem.DispatchEvent(session, "ResetState");
        VariableStorage.SetVariable("$Gold", new Yarn.Value(3));
        SaveGameManager.SaveGame("Early", new Texture2D(8, 4));
        VariableStorage.SetVariable("$Gold", new Yarn.Value(0));
        SaveGameManager.SaveGame("Late");
        File.SetLastWriteTime(SavePath("Early"), DateTime.Now.AddDays(-1));
        SaveGameManager.Autosave();
        Host.RunFrame();
        File.SetLastWriteTime(SavePath("Autosave"), DateTime.Now.AddDays(-2));

        var list = SaveList(saving: false);
        Assert.Equal(new[] { "Late", "Early", "Autosave" }, Rows(list).Select(r => r.SaveFileName));
        var early = Row(list, "Early");
        var when = File.GetLastWriteTime(SavePath("Early"));
        Assert.Equal($"{when.Hour}:{when.Minute} {when.Year}/{when.Month}/{when.Day}", early.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Date").text);
        Assert.Equal(8, early.Thumbnail.sprite.texture.width);
        // As shown: 8 bits a channel.
        Assert.Equal(new Color32(0, 185, 100, 255), (Color32)Row(list, "Autosave").GetComponentInChildren<TMP_InputField>().textComponent.color);
        var late = Row(list, "Late");
        var field = late.GetComponentInChildren<TMP_InputField>();
        var seen = Record(late.gameObject, "InvalidName", "NameExists");
        foreach (var (name, popup) in new[] { (" ", "Please enter a valid file name."), ("Early", "A save named Early already exists.") })
        {
            late.PrepareFilenameUpdate();
            field.text = name;
            late.UpdateFilename();
            Assert.Equal(popup, Answer("Ok"));
            Host.RunFrames(2);
            Assert.Equal("Late", field.text);
        }
        Assert.Equal(new[] { "InvalidName", "NameExists" }, seen);
        late.PrepareFilenameUpdate();
        field.text = "Final";
        late.UpdateFilename();
        Assert.True(File.Exists(SavePath("Final")));
        late.DeleteFile();
        Assert.Equal("Empty Save", field.text);
        Assert.False(SaveGameManager.SaveExists("Final"));

        // Saving from the list: a new row named after the scene, then the same row saved again over it.
        list.Saving = true;
        list.AddSaveFile();
        Host.RunFrame();
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        var added = Row(list, scene);
        Assert.Equal(1, added.transform.GetSiblingIndex());
        Assert.True(File.Exists(SavePath(scene)));
        list.gameObject.SetActive(false);
        Host.RunFrame();
        list.gameObject.SetActive(true);
        added = Row(list, scene);
        EventSystem.DispatchEvent(added.gameObject, "Selected");
        Host.RunFrame();
        Answer("Yes");
        Assert.Equal(64, Read(scene).TextureDimensions.x);
        Assert.Equal(1, added.transform.GetSiblingIndex());

        // Loading from a list of the load screen, in the pause menu, asks first.
        var menu = RoomScene.PauseMenu();
        Object.DontDestroyOnLoad(menu);
        RoomScene.MenuLayer(5).gameObject.SetActive(true);
        early = Row(list, "Early");
        early.Saving = false;
        Load(() =>
        {
            EventSystem.DispatchEvent(early.gameObject, "Selected");
            Assert.Equal("Are you sure?\nAny unsaved progress will be lost.", Answer("Yes"));
        });
        Assert.Equal(("Study", 3f), (RoomLoader.CurrentRoom.Name, VariableStorage.GetVariable("$Gold").AsNumber));
        Assert.False(PauseMenuManager.IsPaused);
        Object.Destroy(menu.gameObject);

        // On the main menu, a save of a version no longer read is not loaded.
        AddScene("MenuScene", "MainMenu");
        Enter("MainMenu");
        File.WriteAllText(SavePath("Early"), File.ReadAllText(SavePath("Early")).Replace("\"MajorVersion\": 6", "\"MajorVersion\": 5"));
        early = Row(SaveList(saving: false), "Early");
        EventSystem.DispatchEvent(early.gameObject, "Selected");
        Assert.Equal("This save file is depricated, and cannot be loaded.\nI'm sorry. :(", Answer("Ok"));
        Assert.False(SaveGameManager.LoadingGame);
        NoErrors();
    }

    [Fact]
    public void SettingsScreensApplyQualityResolutionFullscreenAndLanguage() => WithLocales(locales =>
    {
        Game();
        TextSettings.Instance.CurrentLocale = locales[0];
        var (level, mode) = (QualitySettings.GetQualityLevel(), Screen.currentResolution);
        var screen = new GameObject("SettingsScreen");
        screen.SetActive(false);
        var quality = screen.AddComponent<QualityOptions>();
        quality.dropdown = Child(screen, "Quality").AddComponent<TMP_Dropdown>();
        var resolution = screen.AddComponent<ResolutionOptions>();
        resolution.dropdown = Child(screen, "Resolution").AddComponent<TMP_Dropdown>();
        resolution.isFullscreen = Child(screen, "Fullscreen").AddComponent<Toggle>();
        var language = screen.AddComponent<LanguagePicker>();
        language.Dropdown = Child(screen, "Language").AddComponent<TMP_Dropdown>();
        screen.SetActive(true);
        Host.RunFrame();

        Assert.Equal(QualitySettings.names, quality.dropdown.options.Select(o => o.text));
        Assert.Equal(level, quality.dropdown.value);
        quality.dropdown.value = level == 1 ? 2 : 1;
        Assert.Equal(quality.dropdown.value, QualitySettings.GetQualityLevel());
        quality.dropdown.value = level;

        // Labels and frame cap round the refresh rate: 59.94 and 60 both read 60.
        var labels = resolution.dropdown.options.Select(o => o.text).ToList();
        Assert.Equal($"{mode.width} x {mode.height} @ 60", labels[resolution.dropdown.value]);
        Assert.All(labels, label => Assert.EndsWith(" @ 60", label));
        var current = resolution.dropdown.value;
        resolution.dropdown.value = Array.FindIndex(Screen.resolutions, r => r.width == 1280 && r.refreshRateRatio.value == 60);
        Assert.Equal((1280, 720, 60), (Screen.width, Screen.height, Application.targetFrameRate));
        resolution.dropdown.value = current;
        resolution.isFullscreen.isOn = false;
        Assert.False(Screen.fullScreen);
        resolution.isFullscreen.isOn = true;

        Assert.Equal(new[] { "en", "fr" }, language.Dropdown.options.Select(o => o.text));
        language.Dropdown.value = 1;
        Assert.Equal(locales[1], TextSettings.Instance.CurrentLocale);
        Assert.Contains("\\\"m_Code\\\":\\\"fr\\\"", File.ReadAllText(Path.Combine(Application.persistentDataPath, "Settings.pone")));
        // The picker follows a language chosen elsewhere.
        TextSettings.Instance.CurrentLocale = locales[0];
        Assert.Equal(0, language.Dropdown.value);
        screen.SetActive(false);
        // A picker with no dropdown does nothing.
        new GameObject("Unset").AddComponent<LanguagePicker>().enabled = false;
        NoErrors();
    });
}
