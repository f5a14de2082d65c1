using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MileRel.Collections.Serializable;
using MileRel.Pelbelia;
using MileRel.Pelbelia.Debugging;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using TMPro;
using Xunit;

/// <summary>The scene pieces the room and world jobs need, made as the game's scenes hold them.</summary>
public static class RoomScene
{
    public static readonly List<string> Errors = new List<string>();
    // The command registry is static and keeps the first CommandHandler's commands, so each later one logs them as taken.
    static RoomScene() => Application.logMessageReceived += (m, s, t) =>
    {
        if ((t == LogType.Error || t == LogType.Exception) && !m.EndsWith("is already registered.")) Errors.Add(m + s);
    };

    public static GameObject Boot()
    {
        var session = BootedGame.Fresh();
        // The catalogues these scenes do not use are emptied, with any load a reset left counted in them.
        var assets = AssetManager.Instance;
        foreach (var db in new AssetReferenceDatabase[] { assets.Characters, assets.Dates, assets.YarnScripts, assets.MusicCues, assets.SoundCues, assets.InventoryObjects, assets.Shops })
            db.ClearDatabase();
        Errors.Clear();
        MileRel.GameSession.Game.Paused = false;
        Time.timeScale = 1;
        return session;
    }

    /// <summary>The pause menu, with its blocking background.</summary>
    public static PauseMenuManager PauseMenu()
    {
        var menu = new GameObject("PauseMenu");
        menu.SetActive(false);
        var pause = menu.AddComponent<PauseMenuManager>();
        pause.BlockingBackground = new GameObject("Blocker");
        pause.BlockingBackground.AddComponent<Canvas>();
        pause.BlockingBackground.SetActive(false);
        menu.SetActive(true);
        return pause;
    }

    /// <summary>A hidden menu layer that hides itself on "SetInactive", as the menu's screens do.</summary>
    public static UILayerObject MenuLayer(int blocking)
    {
        var go = new GameObject("Layer" + blocking);
        go.SetActive(false);
        var layer = go.AddComponent<UILayerObject>();
        layer.BlockingLayer = blocking;
        var close = go.AddComponent<MileRel.OnEvent.CallUnityEventOnEvent>();
        close.listenEventName = "SetInactive";
        close.Event.AddListener(layer.ToggleActive);
        return layer;
    }

    /// <summary>Records the named events dispatched on the object, in order.</summary>
    public static List<string> Record(GameObject target, params string[] names)
    {
        var seen = new List<string>();
        foreach (var name in names) EventSystem.Connect(target, name, () => seen.Add(name));
        return seen;
    }

    /// <summary>The persistent UI: the global screen fade (tagged FadeInOut), the UI toggle, the dialogue and command objects.</summary>
    public static FadeController PersistentUI(bool uiOn = false, bool commands = false, bool saves = false)
    {
        var ui = new GameObject("UI");
        ui.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(ui);
        var fade = new GameObject("Fade") { tag = "FadeInOut" };
        fade.transform.SetParent(ui.transform);
        var sprite = new GameObject("FadeSprite").AddComponent<Image>();
        sprite.transform.SetParent(fade.transform);
        sprite.color = Color.clear;
        var fader = fade.AddComponent<FadeController>();
        fader.Global = true;
        fader.FadeInOutSprite = sprite;
        var toggle = new GameObject("Toggled");
        toggle.transform.SetParent(ui.transform);
        toggle.SetActive(uiOn);
        ui.AddComponent<UIVisibilityController>().UIToggleObj = toggle;
        // The dialogue object stays idle: these scenes run no dialogue scripts.
        var dialogue = ui.AddComponent<DialogueManager>();
        dialogue.VariableStorageObject = ui.AddComponent<VariableStorageManager>();
        dialogue.enabled = false;
        if (commands || saves) ui.AddComponent<CommandHandler>();
        if (saves)
        {
            // What a save reads besides: the text box with its history, the music and the main camera.
            var box = new GameObject("TextBox").AddComponent<TextBoxProController>();
            box.transform.SetParent(ui.transform);
            box.Settings = TextSettings.Instance;
            var wayback = ui.AddComponent<WaybackMachine>();
            wayback.ListenTextBox = box;
            wayback.TextSettings = TextSettings.Instance;
            ui.AddComponent<MusicController>();
            var camera = new GameObject("Camera") { tag = "MainCamera" };
            camera.transform.SetParent(ui.transform);
            camera.AddComponent<Camera>();
            SaveGameManager.Instance.ThumbnailTexture = new RenderTexture(64, 36, 0);
        }
        ui.SetActive(true);
        return fader;
    }

    /// <summary>Puts a room prefab in the room catalogue as the AssetManager asset's data holds it.</summary>
    public static Room AddRoom(string scene, string name)
    {
        var prefab = Host.NewAsset(name);
        var room = prefab.AddComponent<Room>();
        var key = name + Guid.NewGuid().ToString("N");
        Addressables.Register(key, prefab);
        var rooms = AssetManager.Instance.Rooms;
        var map = (SerializableDictionary<string, AssetReferenceObject>)typeof(AssetReferenceDatabase)
            .GetField("AssetMap", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rooms);
        map[name] = new AssetReferenceObject(key);
        rooms.RoomToSceneMap[name] = scene;
        if (!rooms.SceneToRoomsMap.TryGetValue(scene, out var list)) rooms.SceneToRoomsMap[scene] = list = new RoomDatabase.RoomList(2);
        if (!list.Contains(name)) list.Add(name);
        return room;
    }

    /// <summary>Registers a scene whose root holds a RoomLoader, and returns its rooms' prefabs.</summary>
    public static Room[] AddScene(string scene, params string[] rooms)
    {
        var prefabs = rooms.Select(room => AddRoom(scene, room)).ToArray();
        var root = Host.NewAsset(scene + "Root");
        root.AddComponent<RoomLoader>();
        Host.RegisterScene(scene, root);
        return prefabs;
    }

    /// <summary>Loads a room through RoomManager and runs frames until it is shown.</summary>
    public static void Enter(string room)
    {
        bool shown = false;
        EventRoutine.Create(MileRel.GameSession.Game.GameSession, "PostRoomLoaded", () => shown = true);
        RoomManager.LoadRoom(room);
        Assert.True(Run(() => shown && !RoomManager.IsRoomBeingLoaded), "room not loaded: " + room + string.Join("\n", Errors));
    }

    public static void NoErrors() => Assert.True(Errors.Count == 0, string.Join("\n", Errors));

    public static bool Run(Func<bool> until) => Host.RunUntil(() => { System.Threading.Thread.Sleep(1); return until(); }, 3000);
}

public class RoomTests
{
    static readonly string[] RoomEvents = { "UIOff", "FadeOut", "FadeOutDone", "RoomExit", "PreRoomLoaded", "FadeIn", "FadeInDone", "RoomLoaded", "PostRoomLoaded" };

    [Fact]
    public void LoadRoomGoesToItsSceneBehindTheFadeThenAnEventSwitchesRoomsInsideIt()
    {
        var session = RoomScene.Boot();
        var fader = RoomScene.PersistentUI();
        RoomScene.AddScene("Town", "Square", "Inn");
        var events = RoomScene.Record(session, RoomEvents);

        RoomScene.Enter("Square");
        Assert.Equal("Town", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal("Square", RoomLoader.CurrentRoom.Name);
        Assert.Equal("Square", VariableStorage.GetVariable("$CurrentRoom").AsString);

        var square = RoomLoader.CurrentRoom;
        var door = new GameObject("Door");
        door.SetActive(false);
        var onClick = door.AddComponent<LoadRoomOnEvent>();
        onClick.listenEventName = "Clicked";
        onClick.RoomName = "Inn";
        door.SetActive(true);
        events.Clear();
        EventSystem.DispatchEvent(door, "Clicked");
        EventSystem.DispatchEvent(door, "Clicked");
        Assert.True(RoomScene.Run(() => events.LastOrDefault() == "PostRoomLoaded"));
        Assert.Equal(RoomEvents, events);
        Assert.Equal("Inn", RoomLoader.CurrentRoom.Name);
        Assert.False(square.gameObject.activeSelf);
        Assert.False(fader.FadeInOutSprite.gameObject.activeSelf);
        RoomScene.NoErrors();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StartingRoomLoadsWithItsSceneOnceTheUIIsInitialized(bool uiOn)
    {
        var session = RoomScene.Boot();
        RoomScene.PersistentUI(uiOn);
        var hill = RoomScene.AddRoom("Meadow" + uiOn, "Hill" + uiOn);
        var root = Host.NewAsset("MeadowRoot");
        root.AddComponent<RoomLoader>().StartingRoom = hill;
        Host.RegisterScene("Meadow" + uiOn, root);
        EventSystem.DispatchEvent(session, "UIInitialized");
        bool shown = false;
        EventRoutine.Create(session, "PostRoomLoaded", () => shown = true);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Meadow" + uiOn);
        Assert.True(RoomScene.Run(() => shown));
        Assert.Equal("Hill" + uiOn, RoomLoader.CurrentRoom.Name);
        RoomScene.NoErrors();
    }

    [Fact]
    public void RoomSettingsSetTheStoryVariablesAndTheDebugDropdownFollowsAndLoadsRooms()
    {
        var session = RoomScene.Boot();
        RoomScene.PersistentUI();
        var harbor = "Harbor" + Guid.NewGuid().ToString("N");
        var rooms = RoomScene.AddScene(harbor, "Dock", "Pier");
        rooms[1].OverrideLightingColor = true;
        rooms[1].LightingColor = new Color(1, 0, 0, 0.5f);
        rooms[1].MapToOpen = Room.MapType.EverfreeMap;
        RoomScene.Enter("Dock");

        var debug = new GameObject("Debug");
        var dropdown = debug.AddComponent<RoomLoaderDropdown>();
        dropdown.SceneDropdown = debug.AddComponent<TMP_Dropdown>();
        dropdown.SceneDropdown.captionText = new GameObject("SceneCaption").AddComponent<TextMeshProUGUI>();
        dropdown.RoomDropdown = new GameObject("Rooms").AddComponent<TMP_Dropdown>();
        dropdown.RoomDropdown.captionText = new GameObject("RoomCaption").AddComponent<TextMeshProUGUI>();
        Host.RunFrame();
        Assert.Equal(harbor, dropdown.SceneDropdown.captionText.text);
        Assert.Equal(new[] { "No Room Selected", "Dock", "Pier" }, dropdown.RoomDropdown.options.Select(o => o.text));
        Assert.Equal("Dock", dropdown.RoomDropdown.captionText.text);

        RoomScene.Enter("Pier");
        Assert.Equal("Pier", dropdown.RoomDropdown.captionText.text);
        Assert.Equal("#FF000080", VariableStorage.GetVariable("LightingColor").AsString);
        Assert.Equal(new Color(1, 0, 0, 128 / 255f), GameGlobals.Instance.CurrentLightingColor);
        string mapWhileToggled = null;
        EventSystem.Connect(session, "ToggleMap", () => mapWhileToggled = VariableStorage.GetVariable("$PTemp.MapType").AsString);
        RoomLoader.CurrentRoom.OpenTownMap();
        Assert.Equal("TownMap", mapWhileToggled);
        Assert.Equal("EverfreeMap", VariableStorage.GetVariable("$PTemp.MapType").AsString);

        var debugLoads = RoomScene.Record(session, "DebugRoomLoaded");
        dropdown.RoomDropdown.value = 1;
        bool shown = false;
        EventRoutine.Create(session, "PostRoomLoaded", () => shown = true);
        dropdown.LoadSelectedRoom();
        Assert.True(RoomScene.Run(() => shown));
        Assert.Single(debugLoads);
        Assert.Equal("Dock", RoomLoader.CurrentRoom.Name);
        Assert.False(VariableStorage.TryGetVariable("LightingColor", out _));

        // The game's reset puts the debug dropdowns back on their empty entries.
        EventSystem.DispatchEvent(session, "ResetState");
        Assert.Equal(0, dropdown.SceneDropdown.value);
        Assert.Equal("No Room Selected", dropdown.RoomDropdown.captionText.text);
        RoomScene.NoErrors();
    }

    [Fact]
    public void ScreenFadeFollowsTheColourAndDurationEvents()
    {
        var session = RoomScene.Boot();
        var fader = RoomScene.PersistentUI();
        var done = RoomScene.Record(fader.gameObject, "FadeOutDone", "FadeInDone");
        var sprite = fader.FadeInOutSprite;

        EventSystem.DispatchEvent(session, "SetFadeColor", new EventData<Color>(Color.red));
        EventSystem.DispatchEvent(session, "SetFadeDuration", new FloatEvent(0.5f));
        fader.FadeOut();
        Host.RunFrames(15);
        Assert.True(sprite.gameObject.activeSelf);
        Assert.InRange(sprite.color.a, 0.1f, 0.9f);
        Host.RunFrames(16);
        Assert.Equal(Color.red, sprite.color);
        Assert.Equal(new[] { "FadeOutDone" }, done);

        EventSystem.DispatchEvent(session, "SetFadeDuration");
        Assert.Equal(0.275f, fader.FadeDuration);
        EventSystem.DispatchEvent(session, "FadeIn");
        Host.RunFrames(18);
        Assert.Equal(new Color(1, 0, 0, 0), sprite.color);
        Assert.False(sprite.gameObject.activeSelf);
        Assert.Equal(new[] { "FadeOutDone", "FadeInDone" }, done);
        // A fade toward what the screen already shows still calls back.
        bool called = false;
        fader.FadeIn(() => called = true);
        Assert.True(called);
        RoomScene.NoErrors();
    }

    [Fact]
    public void ScreenFadeStateComesBackWithALoadedSave()
    {
        var session = RoomScene.Boot();
        var fader = RoomScene.PersistentUI(saves: true);
        fader.InstantSetOnLoad = true;
        RoomScene.AddScene("Cellar", "Stairs");
        RoomScene.Enter("Stairs");
        EventSystem.DispatchEvent(session, "ResetState");
        fader.SetFadeColor(Color.red);
        fader.FadeOut();
        Host.RunFrames(20);
        EventSystem.DispatchEvent(session, "SetFadeDuration", new FloatEvent(1));
        var save = "Fade" + Guid.NewGuid().ToString("N");
        SaveGameManager.SaveGame(save);

        // The load pauses the game, which holds fade tweens, so it starts behind a dark screen.
        fader.SetFadeColor(Color.blue);
        fader.FadeOut();
        Host.RunFrames(70);
        bool loaded = false;
        EventSystem.Connect(session, "PostGameLoaded", () => loaded = true);
        SaveGameManager.LoadGame(save);
        var shown = new List<Color>();
        EventSystem.Connect(session, "PreRoomLoaded", () => shown.Add(fader.FadeInOutSprite.color));
        Assert.True(RoomScene.Run(() => loaded && !RoomManager.IsRoomBeingLoaded));
        Assert.Equal(new[] { Color.red }, shown);
        Assert.Equal(1, fader.FadeDuration);
        Host.RunFrames(70);
        Assert.False(fader.FadeInOutSprite.gameObject.activeSelf);
        RoomScene.NoErrors();
    }

    [Fact]
    public void PauseMenuLayersPauseOnTheFirstAndResumeOnTheLast()
    {
        var session = RoomScene.Boot();
        var pause = RoomScene.PauseMenu();
        var canvas = pause.BlockingBackground.GetComponent<Canvas>();
        var options = RoomScene.MenuLayer(5);
        var confirm = RoomScene.MenuLayer(8);
        var followups = RoomScene.Record(session, "EscapePressedFollowup");

        options.gameObject.SetActive(true);
        confirm.gameObject.SetActive(true);
        Assert.True(MileRel.GameSession.Game.Paused);
        Assert.Equal(0, Time.timeScale);
        Assert.True(pause.BlockingBackground.activeSelf);
        Assert.Equal(5, canvas.sortingOrder);

        options.gameObject.SetActive(false);
        Assert.True(PauseMenuManager.IsPaused);
        EventSystem.DispatchEvent(session, "EscapePressed");
        Assert.False(confirm.gameObject.activeSelf);
        Assert.Equal(0, Time.timeScale);
        confirm.gameObject.SetActive(true);
        EventSystem.DispatchEvent(session, "RemoveAllUILayers");
        Assert.False(PauseMenuManager.IsPaused);
        Assert.False(MileRel.GameSession.Game.Paused);
        Assert.Equal(1, Time.timeScale);
        Assert.False(pause.BlockingBackground.activeSelf);
        EventSystem.DispatchEvent(session, "EscapePressed");
        Assert.Single(followups);

        EventSystem.DispatchEvent(session, "FadeOut");
        Assert.False(PauseMenuManager.CanActivatePauseMenu);
        EventSystem.DispatchEvent(session, "FadeInDone");
        Assert.True(PauseMenuManager.CanActivatePauseMenu);
        RoomScene.NoErrors();
    }

    [Fact]
    public void UIVisibilityFollowsUIOffAndUIOnAndSaveButtonsFollowTheSavePermission()
    {
        var session = RoomScene.Boot();
        RoomScene.PersistentUI(uiOn: true);
        EventSystem.DispatchEvent(session, "UIOff");
        Assert.False(UIVisibilityController.IsUIOn);
        Assert.True(UIVisibilityController.WasUIOn);
        EventSystem.DispatchEvent(session, "UIOn");
        Assert.True(UIVisibilityController.IsUIOn);
        Assert.False(UIVisibilityController.WasUIOn);

        var save = new GameObject("SaveButton");
        var holder = new GameObject("Menu");
        holder.SetActive(false);
        var rule = holder.AddComponent<ActivateIffSavingGameAllowed>();
        rule.Target = save;
        holder.SetActive(true);
        Assert.Equal(SaveGameManager.IsSavingGameAllowed, save.activeSelf);
        holder.SetActive(false);
        rule.Invert = true;
        holder.SetActive(true);
        Assert.Equal(!SaveGameManager.IsSavingGameAllowed, save.activeSelf);

        // A destroyed controller leaves the scene-load event.
        var old = new GameObject("Old");
        old.SetActive(false);
        old.AddComponent<UIVisibilityController>().UIToggleObj = save;
        old.SetActive(true);
        UnityEngine.Object.DestroyImmediate(old);
        var loaded = (Delegate)typeof(UnityEngine.SceneManagement.SceneManager).GetField("sceneLoaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.DoesNotContain(loaded.GetInvocationList(), d => d.Target is UIVisibilityController c && !c);
        RoomScene.NoErrors();
    }

    [Fact]
    public void HudShowsWithTheRoomAndFadesForDialogueAtItsSpeed()
    {
        var session = RoomScene.Boot();
        RoomScene.PersistentUI();
        RoomScene.AddScene("Park", "Bench");
        VariableStorage.SetVariable("HasMapAndBackpack", new Yarn.Value(true));
        var hud = new GameObject("Hud");
        hud.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(hud);
        var fade = hud.AddComponent<GameCanvasFadeController>();
        fade.ToggledUI = new GameObject("Backpack");
        fade.ToggledUI.transform.SetParent(hud.transform);
        fade.FadeGroup = new GameObject("Group").AddComponent<CanvasGroup>();
        fade.FadeGroup.transform.SetParent(hud.transform);
        fade.Raycaster = fade.FadeGroup.gameObject.AddComponent<GraphicRaycaster>();
        fade.FadeSpeed = 1;
        hud.SetActive(true);
        Host.RunFrame();
        RoomScene.Enter("Bench");
        Assert.Equal(1, fade.FadeGroup.alpha);
        Assert.True(fade.ToggledUI.activeSelf);
        Assert.True(fade.Raycaster.enabled);

        // Two dialogue events in one frame still fade at FadeSpeed alpha per second.
        EventSystem.DispatchEvent(session, "DialogueClosed");
        EventSystem.DispatchEvent(session, "DialogueStarted");
        Host.RunFrames(31);
        Assert.InRange(fade.FadeGroup.alpha, 0.45f, 0.55f);
        Assert.False(fade.Raycaster.enabled);
        Host.RunFrames(31);
        Assert.False(fade.FadeGroup.gameObject.activeSelf);

        // Deactivated mid-fade, the hud fades again once active.
        EventSystem.DispatchEvent(session, "DialogueClosed");
        Host.RunFrames(5);
        hud.SetActive(false);
        hud.SetActive(true);
        EventSystem.DispatchEvent(session, "DialogueStarted");
        Host.RunFrames(62);
        Assert.False(fade.FadeGroup.gameObject.activeSelf);
        RoomScene.NoErrors();
    }

    [Fact]
    public void LoadingOverlayFadesInAfterItsDelayAndOut()
    {
        RoomScene.Boot();
        var go = new GameObject("Loading");
        go.SetActive(false);
        var overlay = go.AddComponent<BootstrapLoadingAnimation>();
        overlay.FadeGroup = go.AddComponent<CanvasGroup>();
        overlay.LoadingText = new GameObject("Text").AddComponent<TextMeshProUGUI>();
        overlay.LoadingSlider = new GameObject("Slider").AddComponent<Slider>();
        overlay.AnimationDelay = 0.5f;
        overlay.FadeSpeed = 2;
        go.SetActive(true);
        Assert.Equal(0, overlay.FadeGroup.alpha);

        overlay.Visible = true;
        Host.RunFrames(20);
        Assert.Equal(0, overlay.FadeGroup.alpha);
        Assert.True(overlay.FadeGroup.blocksRaycasts);
        Host.RunFrames(45);
        Assert.Equal(1, overlay.FadeGroup.alpha);
        Assert.Equal(Color.white, overlay.LoadingText.color);

        overlay.Visible = false;
        Host.RunFrame();
        Assert.False(overlay.FadeGroup.blocksRaycasts);
        Host.RunFrames(40);
        Assert.Equal(0, overlay.FadeGroup.alpha);

        // Deactivated mid-fade, it shows at once when active again.
        overlay.Visible = true;
        Host.RunFrames(5);
        go.SetActive(false);
        go.SetActive(true);
        Assert.Equal(1, overlay.FadeGroup.alpha);
        RoomScene.NoErrors();
    }

    [Fact]
    public void AspectRatioEnforcerBoxesTheCameraOnResolutionChanged()
    {
        var session = RoomScene.Boot();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var enforcer = camera.gameObject.AddComponent<AspectRatioEnforcer>();
        Assert.Equal(new Rect(0, 0, 1, 1), camera.rect);
        try
        {
            Resize(session, 2560, 1080);
            Assert.Equal(1920, enforcer.screenWidth);
            Assert.Equal(320, enforcer.xOffset);
            var background = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c != camera);
            Assert.Equal(0, background.cullingMask);
            Assert.Equal(-int.MaxValue, background.depth);

            Resize(session, 1600, 1200);
            Assert.Equal(900, enforcer.screenHeight);
            Assert.Equal(150, enforcer.yOffset);
            MileRel.Pelbelia.InputManager.PelbeliaInputActions.Instance.UI.Point.Press(new Vector2(800, 600));
            Host.RunFrame();
            Assert.Equal(new Vector3(800, 450, 0), enforcer.mousePosition);

            Resize(session, 1920, 1080);
            Assert.Equal(new Rect(0, 0, 1, 1), camera.rect);
            Host.RunFrame();
            Assert.Single(UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None));
        }
        finally { Screen.SetSize(1920, 1080); }
        RoomScene.NoErrors();
    }

    static void Resize(GameObject session, int width, int height)
    {
        var old = new Vector2Int(Screen.width, Screen.height);
        Screen.SetSize(width, height);
        EventSystem.DispatchEvent(session, "ResolutionChanged", new ResolutionEventData(old, new Vector2Int(width, height)));
    }
}
