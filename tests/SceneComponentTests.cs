using System;
using System.Collections.Generic;
using System.Linq;
using MileRel.Pelbelia;
using MileRel.Pelbelia.Debugging;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.Logic;
using MileRel.Pelbelia.Physics;
using MileRel.Pelbelia.Scenes.Intro;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UEATResources.CustomOnEventScripts;
using MileRel.Pelbelia.UEATResources.CustomOnEventScripts.UI;
using MileRel.Pelbelia.UEATResources.ReactiveScripts;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Xunit;

public class SceneComponentTests
{
    // The project's layers, as its layer table names them.
    public SceneComponentTests() => LayerMask.AddLayerNames("Outline", "PostOutline", "Lighting", "UIOutline");

    static int Outline => LayerMask.NameToLayer("Outline");
    static int UIOutline => LayerMask.NameToLayer("UIOutline");

    /// <summary>Errors and exceptions logged from now on.</summary>
    internal static List<string> Errors()
    {
        var list = new List<string>();
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Error || type == LogType.Exception) list.Add(message); };
        return list;
    }

    /// <summary>An inactive object with the components, for the scene's fields to be set before it wakes.</summary>
    internal static GameObject Make(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    internal static Sprite NewSprite(string name) { var s = Sprite.Create(new Texture2D(32, 64), new Rect(0, 0, 32, 64), new Vector2(0.5f, 0.75f)); s.name = name; return s; }

    static PelbeliaInputActions.PlayerActions Player => PelbeliaInputActions.Instance.Player;
    static string Var(string name) => VariableStorage.GetVariable(name).AsString;
    static void PointAt(float x, float y) { PelbeliaInputActions.Instance.UI.Point.Press(new Vector2(x, y)); Host.RunFrame(); }
    static void Press() { Player.Select.Press(); Host.RunFrame(); }
    static void Release() { Player.Select.Release(); Host.RunFrame(); }

    /// <summary>A property delegate on a component's property, as the inspector sets one.</summary>
    static T Prop<T>(T prop, Component target, string property) where T : UnityPropertyDelegate
    {
        prop.SetTargetObject(target, UnityPropertyDelegate.TargetObjectType.Component);
        prop.SetMemberInfo(target.GetType().GetProperty(property));
        return prop;
    }

    /// <summary>The main camera (orthographic, scene raycasts, outlines), the event system with its input module and the minicon.</summary>
    static MouseMinicon Scene()
    {
        var camera = Make("Main Camera", typeof(Camera), typeof(Physics2DRaycaster), typeof(OutlinePostProcess));
        camera.tag = "MainCamera";
        camera.GetComponent<Camera>().orthographic = true;
        camera.transform.position = new Vector3(0, 0, -10);
        camera.SetActive(true);
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem), typeof(InputSystemUIInputModule));
        var minicon = Make("Minicon", typeof(RectTransform), typeof(MouseMinicon)).GetComponent<MouseMinicon>();
        minicon.UICamera = camera.GetComponent<Camera>();
        minicon.MiniconImage = new GameObject("Image").AddComponent<Image>();
        minicon.MiniconCollider = new GameObject("Collider").AddComponent<Image>();
        minicon.gameObject.SetActive(true);
        return minicon;
    }

    [Fact]
    public void HoveringAndClickingASceneObjectOutlinesTintsSwapsTheMiniconAndRunsItsTrigger()
    {
        var session = BootedGame.Fresh();
        var errors = Errors();
        GameGlobals.Instance.InteractiveObjectTintColor = Color.red;
        var minicon = Scene();
        int highlighted = UIOutlinePostProcess.HighlightedUICount;
        var door = Make("Door", typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(InteractionMinicon), typeof(InteractiveObject), typeof(InteractiveTrigger));
        door.GetComponent<BoxCollider2D>().size = new Vector2(2, 2);
        var icon = door.GetComponent<InteractionMinicon>();
        (icon.MouseEnterSprite, icon.MouseDownSprite) = (NewSprite("enter"), NewSprite("down"));
        var hover = door.GetComponent<InteractiveObject>();
        hover.Outline = hover.Tint = true;
        var shadow = Make("Shadow", typeof(InteractiveObject));
        shadow.layer = 3;
        shadow.SetActive(true);
        hover.OutlineBehindObjects.Add(shadow.GetComponent<InteractiveObject>());
        int clicked = 0;
        door.GetComponent<InteractiveTrigger>().Event.AddListener(() => clicked++);
        door.SetActive(true);
        var mouse = new List<string>();
        foreach (var name in new[] { "Mouse/MouseEnter", "Mouse/MouseExit", "Mouse/MouseDown", "Mouse/MouseUp", "Mouse/MouseUpAsButton" })
            EventSystem.Connect(door, name, () => mouse.Add(name.Substring(6)));

        PointAt(960, 540);
        Assert.Equal((true, Outline, LayerMask.NameToLayer("PostOutline"), Color.red), (hover.IsMouseOver, door.layer, shadow.layer, door.GetComponent<SpriteRenderer>().color));
        Assert.Equal((icon.MouseEnterSprite, true, false), (minicon.MiniconImage.sprite, MouseMinicon.MiniconHighlight, Cursor.visible));
        Press();
        Assert.Same(icon.MouseDownSprite, minicon.MiniconImage.sprite);
        Release();
        Assert.Equal((1, icon.MouseEnterSprite), (clicked, minicon.MiniconImage.sprite));

        // A UI-layer panel under the pointer, drawn behind the scene, blocks: the next move sends an exit and clicks go nowhere.
        var panel = Make("Panel", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        panel.GetComponent<Canvas>().sortingOrder = -1;
        var block = new GameObject("Block", typeof(RectTransform), typeof(Image)) { layer = 5 };
        block.transform.SetParent(panel.transform);
        block.transform.position = new Vector3(960, 540);
        ((RectTransform)block.transform).sizeDelta = new Vector2(200, 200);
        panel.SetActive(true);
        PointAt(961, 540);
        Assert.Equal((false, 0, 3, Color.white), (hover.IsMouseOver, door.layer, shadow.layer, door.GetComponent<SpriteRenderer>().color));
        Press();
        Release();
        Assert.Equal(1, clicked);

        panel.SetActive(false);
        PointAt(960, 540);
        Assert.True(hover.IsMouseOver);
        PointAt(100, 100);
        Assert.Equal((false, null, true), (hover.IsMouseOver, minicon.MiniconImage.sprite, Cursor.visible));
        Assert.Equal(new[] { "MouseEnter", "MouseDown", "MouseUp", "MouseUpAsButton", "MouseExit", "MouseEnter", "MouseExit" }, mouse);
        Assert.Equal(highlighted, UIOutlinePostProcess.HighlightedUICount);
        Assert.Empty(errors);
    }

    [Fact]
    public void RoomObjectRunsItsYarnTriggerUIHighlightsUnderThePointerAndAnEventSetsTheMinicon()
    {
        var session = BootedGame.Fresh();
        var errors = Errors();
        var minicon = Scene();
        int highlighted = UIOutlinePostProcess.HighlightedUICount;

        // A room's object: its own mouse dispatcher replaces the one InteractiveObject adds, and its trigger tag is Room_Object.
        var room = Make("Hall", typeof(Room));
        var lamp = Make("Lamp", typeof(BoxCollider2D), typeof(InteractiveObject), typeof(InteractiveMouseEvents), typeof(InteractiveTrigger));
        lamp.transform.SetParent(room.transform);
        lamp.SetActive(true);
        room.SetActive(true);
        room.SetActive(true);
        Assert.IsType<InteractiveMouseEvents>(Assert.Single(lamp.GetComponents<DispatchMouseEventsBlockableByUI>()));
        var commands = Make("Commands", typeof(CommandHandler)).GetComponent<CommandHandler>();
        commands.AddYarnTrigger(new CommandHandler.YarnTrigger("Hall_Lamp", "LampUsed", CommandHandler.YarnTrigger.TriggerType.EventSend, false));
        int used = 0, fallback = 0;
        EventSystem.Connect(session, "LampUsed", () => used++);
        lamp.GetComponent<InteractiveTrigger>().Event.AddListener(() => fallback++);
        PointAt(960, 540);
        Press();
        Release();
        CommandHandler.RemoveYarnTrigger("Hall_Lamp");
        Assert.Equal((1, 0), (used, fallback));

        // A UI button outlines while hovered and interactable.
        var canvas = Make("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(InteractiveHighlightUI));
        button.transform.SetParent(canvas.transform);
        button.transform.position = new Vector3(200, 200);
        ((RectTransform)button.transform).sizeDelta = new Vector2(100, 50);
        canvas.SetActive(true);
        PointAt(200, 200);
        Assert.Equal((UIOutline, highlighted + 1), (button.layer, UIOutlinePostProcess.HighlightedUICount));
        PointAt(100, 100);
        button.GetComponent<Button>().interactable = false;
        PointAt(200, 200);
        Assert.Equal((0, highlighted), (button.layer, UIOutlinePostProcess.HighlightedUICount));

        // An event sets the minicon, and whether it stays shown in dialogue.
        var setter = Make("Setter", typeof(SetMiniconOnEvent)).GetComponent<SetMiniconOnEvent>();
        setter.listenEventName = "ShowIcon";
        setter.MiniconSprite = NewSprite("icon");
        setter.ShowMiniconWithDialogue = true;
        setter.gameObject.SetActive(true);
        EventSystem.DispatchEvent(setter.gameObject, "ShowIcon");
        EventSystem.DispatchEvent(session, "DialogueStarted");
        Assert.Equal((setter.MiniconSprite, new Vector2(0.5f, 0.75f), true), (minicon.MiniconImage.sprite, MouseMinicon.Offset, minicon.gameObject.activeSelf));
        setter.ShowMiniconWithDialogue = false;
        EventSystem.DispatchEvent(setter.gameObject, "ShowIcon");
        EventSystem.DispatchEvent(session, "DialogueStarted");
        Assert.False(minicon.gameObject.activeSelf);
        EventSystem.DispatchEvent(session, "DialogueClosed");
        Assert.True(minicon.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void CameraOutlinesObjectsLightsRoomsAndReportsResolutionChanges()
    {
        var session = BootedGame.Fresh();
        var errors = Errors();
        var dialogue = Make("DialogueManager", typeof(VariableStorageManager), typeof(DialogueManager), typeof(TextBoxProController));
        dialogue.GetComponent<DialogueManager>().VariableStorageObject = dialogue.GetComponent<VariableStorageManager>();
        dialogue.SetActive(true);
        GraphicsSettings.Instance._MaximumOutlineRes = GraphicsSettings.PostProcessQuality.RES_1920x1080;
        var resolutions = new List<ResolutionEventData>();
        EventSystem.Connect<ResolutionEventData>(session, "ResolutionChanged", resolutions.Add);
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(OutlinePostProcess)).GetComponent<Camera>();
        var post = camera.GetComponent<OutlinePostProcess>();
        var ui = Make("UICamera", typeof(Camera), typeof(UIOutlinePostProcess));
        ui.GetComponent<UIOutlinePostProcess>().outlineCanvas = new GameObject("OutlineCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).GetComponent<Canvas>();
        ui.SetActive(true);
        var hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        hud.renderMode = RenderMode.ScreenSpaceCamera;
        hud.worldCamera = ui.GetComponent<Camera>();
        Host.RunFrame();
        Assert.Equal(new Vector2Int(1920, 1080), Assert.Single(resolutions).NewRes);

        // Outlined objects go to the Outline layer and are drawn at the outline resolution, which follows the screen's.
        var chair = new GameObject("Chair") { layer = 3 };
        OutlinePostProcess.AddOutlinedObject(chair);
        camera.rect = new Rect(0, 0, 0.5f, 1);
        Host.RunFrames(2);
        var outlineCamera = camera.transform.Find("OutlineCamera").GetComponent<Camera>();
        Assert.Equal((new Vector2Int(960, 1080), Outline, 1 << Outline), (resolutions[1].NewRes, chair.layer, outlineCamera.cullingMask));
        Assert.Equal((1024, 576), (outlineCamera.targetTexture.width, outlineCamera.targetTexture.height));
        // A camera starting while the chair is outlined sets itself up and keeps the chair's own layer.
        var second = new GameObject("Second Camera", typeof(Camera), typeof(OutlinePostProcess));
        Host.RunFrame();
        Assert.NotNull(second.GetComponent<UnityStandardAssets.ImageEffects.Blur>());
        UnityEngine.Object.Destroy(second);
        OutlinePostProcess.RemoveOutlinedObject(chair);
        Assert.Equal(3, chair.layer);
        camera.rect = new Rect(0, 0, 1, 1);

        // The room's lighting colour: the Yarn override, else the world's; a lerp ends at once when a line starts.
        VariableStorage.SetVariable(OutlinePostProcess.LightingColorOverrideVariable, new Yarn.Value("#FF000080"));
        EventSystem.DispatchEvent(session, "PreRoomLoaded");
        Assert.Equal(new Color(1, 0, 0, 128 / 255f), post.LightingColor);
        VariableStorage.RemoveVariable(OutlinePostProcess.LightingColorOverrideVariable);
        VariableStorage.RemoveVariable("LightingColor");
        EventSystem.DispatchEvent(session, "PreRoomLoaded");
        Assert.Equal(GameGlobals.Instance.CurrentLightingColor, post.LightingColor);
        post.LerpLightingColor(Color.blue, 0.5f);
        Host.RunFrames(40);
        Assert.Equal(Color.blue, post.LightingColor);
        post.LerpLightingColor(Color.green, 10);
        Host.RunFrames(2);
        EventSystem.DispatchEvent(session, "LineStarted");
        Host.RunFrame();
        Assert.Equal(Color.green, post.LightingColor);

        // The background blur takes the spread that the world sets.
        (post.BlurIterations, post.BlurSpread) = (2.5f, 0.5f);
        Host.RunFrame();
        Assert.Equal((2.5f, 0.5f), UnityStandardAssets.ImageEffects.Blur.LastBlur);
        post.BlurIterations = post.BlurSpread = 0;

        // The UI outline pass draws highlighted UI through its own camera and gives the canvases back.
        var button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(InteractiveHighlightUI));
        button.GetComponent<InteractiveHighlightUI>().OnPointerEnter(null);
        Host.RunFrames(2);
        Assert.Same(ui.GetComponent<Camera>(), hud.worldCamera);
        Assert.Equal(1 << UIOutline, ui.transform.Find("OutlineCamera").GetComponent<Camera>().cullingMask);
        button.GetComponent<InteractiveHighlightUI>().OnPointerExit(null);
        Assert.Empty(errors);
    }

    [Fact]
    public void EventComponentsReactForwardFunnelAndDispatch()
    {
        var session = BootedGame.Fresh();
        var errors = Errors();
        var seen = new List<string>();
        var go = new GameObject("Reactor");
        foreach (var name in new[] { "Initialization/OnEnable", "Initialization/Start", "Initialization/OnDisable", "Initialization/OnDestroy", "Text", "Picked", "B", "Done", "Pressed" })
            EventSystem.Connect(go, name, data => seen.Add(name + (data is EventData<Color> c ? ":" + c.value : data == null ? "" : ":" + data.GetType().Name)));
        go.AddComponent<DispatchInitializationEvents>();
        Host.RunFrame();
        go.SetActive(false);

        // Layers cycle through the list and back to the object's own; a sprite is copied from another renderer.
        var cycle = Make("Cycle", typeof(CycleLayerOnEvent), typeof(MatchSpriteOnEvent));
        var match = cycle.GetComponent<MatchSpriteOnEvent>();
        cycle.GetComponent<CycleLayerOnEvent>().VariableList.AddRange(new Layer[] { 3, 4 });
        cycle.GetComponent<CycleLayerOnEvent>().listenEventName = match.listenEventName = "Cycle";
        match.SpriteToCopy = new GameObject("Source").AddComponent<SpriteRenderer>();
        match.SpriteToCopy.sprite = NewSprite("lamp");
        cycle.SetActive(true);
        var layers = new List<int>();
        for (int i = 0; i < 4; i++) { EventSystem.DispatchEvent(cycle, "Cycle"); layers.Add(cycle.layer); }
        Assert.Equal(new[] { 3, 4, 0, 3 }, layers);
        Assert.Same(match.SpriteToCopy.sprite, cycle.GetComponent<SpriteRenderer>().sprite);

        // Typographic text from a StringEvent, at once or after its delay, then its own event, after the text.
        var text = Make("Text", typeof(TextMeshProUGUI), typeof(EditTextProTypographicOnEvent));
        var edit = text.GetComponent<EditTextProTypographicOnEvent>();
        (edit.listenEventName, edit.NewText, edit.dispatchEventData, edit.DispatchOnFinish) = ("Name", "Hi \"{0}\"", new EventsWithData("Text", null, go), true);
        text.SetActive(true);
        var shown = new List<string>();
        foreach (var (name, delay) in new[] { ("Ann", 0f), ("Bo", 0.5f) })
        {
            edit.Delay = delay;
            EventSystem.DispatchEvent(text, "Name", new StringEvent(name));
            shown.Add(text.GetComponent<TMP_Text>().text);
        }
        Assert.Single(seen, "Text");
        Host.RunFrames(40);
        Assert.Equal(new[] { "Hi \u201CAnn\u201D", "Hi \u201CAnn\u201D", "Hi \u201CBo\u201D" }, shown.Append(text.GetComponent<TMP_Text>().text));

        // A colour picker opens on the UI canvas with the initial colour and reports the pick.
        new GameObject("UI", typeof(RectTransform), typeof(Canvas)).tag = "MainCanvas";
        var prefab = Host.NewAsset("Picker");
        prefab.AddComponent<ColorSaturationBrightnessPicker>();
        var pick = Make("Pick", typeof(SpriteRenderer), typeof(PickColorOnEvent)).GetComponent<PickColorOnEvent>();
        pick.GetComponent<SpriteRenderer>().color = Color.red;
        (pick.listenEventName, pick.ColorPickerPrefab, pick.dispatchEventData) = ("Pick", prefab, new EventsWithData("Picked", null, go));
        Prop(pick.InitialColor, pick.GetComponent<SpriteRenderer>(), "color");
        Color picked = default;
        pick.OnColorPicked.AddListener(c => picked = c);
        pick.gameObject.SetActive(true);
        EventSystem.DispatchEvent(pick.gameObject, "Pick");
        var picker = GameGlobals.Instance.UICanvas.GetComponentInChildren<ColorSaturationBrightnessPicker>();
        Assert.Equal(Color.red, picker.RGBColor);
        picker.SetHue(2 / 3f);
        picker.Confirm();
        Host.RunFrame();
        Assert.Equal((Color.blue, false), (picked, (bool)picker));

        // Forwarded events, a funnel of two events into one, and an input action that dispatches.
        var forward = Make("Forward", typeof(ForwardEvents)).GetComponent<ForwardEvents>();
        JsonUtility.FromJsonOverwrite("{\"EventsToForward\":[{\"EventName\":\"A\"}]}", forward);
        (forward.ListenTarget, forward.Forwardtarget) = (session, go);
        forward.gameObject.SetActive(true);
        FunnelEventRoutine.Create(go, new Events[] { "A", "B" }, go, "Done", new StringEvent("ok"));
        EventSystem.DispatchEvent(session, "A");
        EventSystem.DispatchEvent(go, "B");
        EventSystem.DispatchEvent(session, "A");
        int any = 0;
        MultiEventRoutine.Create(session, new Events[] { "X", "Y" }, () => any++, MultiEventRoutine.DispatchMode.AnyEvent);
        EventSystem.DispatchEvent(session, "Y");
        EventSystem.DispatchEvent(session, "X");
        Assert.Equal(1, any);
        var input = new GameObject("Input").AddComponent<DispatchEventOnInput>();
        (input.dispatchEventName, input.targetObject, input.Action, input.ignoreIfPaused) = ("Pressed", go, Player.Deselect, true);
        foreach (var scale in new[] { 1, 0 })
        {
            Time.timeScale = scale;
            Player.Deselect.Trigger();
            Host.RunFrames(2);
        }
        Time.timeScale = 1;
        UnityEngine.Object.Destroy(go);
        Host.RunFrame();
        Assert.Equal(new[] { "Initialization/OnEnable", "Initialization/Start", "Initialization/OnDisable", "Text", "Text",
            "Picked:RGBA(0.000, 0.000, 1.000, 1.000)", "B", "Done:StringEvent", "Pressed", "Initialization/OnDestroy" }, seen);
        Assert.Empty(errors);
    }

    [Fact]
    public void InspectorBindingsSetObjectsFromVariablesStylesCollidersAndSprites()
    {
        var session = BootedGame.Fresh();
        var errors = Errors();
        var door = Make("Door", typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(Scrollbar), typeof(DeserializationUtility));
        var knob = new GameObject("Knob", typeof(SpriteRenderer), typeof(BoxCollider2D));
        knob.transform.SetParent(door.transform);
        var util = door.GetComponent<DeserializationUtility>();
        util.RemoveVariableOnDestroy = true;
        door.SetActive(true);
        util.SetSpriteAndCollider2DEnabledRecursive = false;
        Assert.False(knob.GetComponent<SpriteRenderer>().enabled || knob.GetComponent<BoxCollider2D>().enabled || door.GetComponent<BoxCollider2D>().enabled);
        util.ChangeScrollbarValue(0.25f);
        Assert.Equal(0.25f, door.GetComponent<Scrollbar>().value);
        VariableStorage.SetVariable("Object_Door", new Yarn.Value(true));
        int opened = 0;
        EventSystem.Connect(door, "Event_Door", () => opened++);
        util.DispatchEventIfVariableAsBool = true;
        util.SetActiveToVariableEqualsValue = util.DispatchEventIfVariableAsBool = false;
        Assert.Equal((1, false), (opened, door.activeSelf));
        util.ToggleObjectActive();
        UnityEngine.Object.Destroy(door);
        Host.RunFrame();
        Assert.False(VariableStorage.TryGetVariable("Object_Door", out _));

        // A bool split into two events, through an inverter.
        var split = new GameObject("Split", typeof(InvertBoolUnityEvent)).AddComponent<SplitBooleanEvent>();
        var invert = split.GetComponent<InvertBoolUnityEvent>();
        var results = new List<bool>();
        split.OnTrue.AddListener(() => results.Add(true));
        split.OnFalse.AddListener(() => results.Add(false));
        invert.InvertedEvent.AddListener(split.SendEvent);
        invert.Invoke(false);
        invert.Invoke(true);
        Assert.Equal(new[] { true, false }, results);

        // Text colour and style flags; a flag set false stays off.
        var label = new GameObject("Label", typeof(TextMeshProUGUI), typeof(TMProTextProperties)).GetComponent<TMProTextProperties>();
        label.TextColorHTML = "#FF000080";
        label.TextColorHTML = "not a colour";
        Assert.Equal("#FF000080", label.TextColorHTML);
        label.Bold = true;
        label.Italic = label.Underline = false;
        Assert.Equal(FontStyles.Bold, label.TextComp.fontStyle);
        label.Bold = false;
        label.Bold = false;
        Assert.Equal(FontStyles.Normal, label.TextComp.fontStyle);

        // An image's hit threshold, and a collider fitted to its rect in the world.
        var image = Make("Image", typeof(RectTransform), typeof(Image), typeof(AlphaHitTestThreshold), typeof(UIBoxCollider2D));
        var rect = (RectTransform)image.transform;
        (rect.sizeDelta, rect.pivot, rect.localScale) = (new Vector2(100, 50), Vector2.zero, new Vector3(2, 2, 1));
        JsonUtility.FromJsonOverwrite("{\"_AlphaHitTestMinimumThreshhold\":0.5}", image.GetComponent<AlphaHitTestThreshold>());
        image.SetActive(true);
        Host.RunFrame();
        Assert.Equal(0.5f, image.GetComponent<Image>().alphaHitTestMinimumThreshold);
        Assert.Equal(new Bounds(new Vector3(100, 50), new Vector3(200, 100)), image.GetComponent<BoxCollider2D>().bounds);

        // A sprite property copied when enabled and before each render.
        new GameObject("Camera", typeof(Camera));
        var from = new GameObject("From").AddComponent<SpriteRenderer>();
        from.sprite = NewSprite("a");
        var copy = Make("To", typeof(SpriteRenderer), typeof(MatchSpriteProperty)).GetComponent<MatchSpriteProperty>();
        (copy.FromProp, copy.ToProp) = (Prop(new SpritePropertyDelegate(), from, "sprite"), Prop(new SpritePropertyDelegate(), copy.GetComponent<SpriteRenderer>(), "sprite"));
        copy.gameObject.SetActive(true);
        Assert.Same(from.sprite, copy.GetComponent<SpriteRenderer>().sprite);
        from.sprite = NewSprite("b");
        Host.RunFrame();
        Assert.Same(from.sprite, copy.GetComponent<SpriteRenderer>().sprite);
        Assert.Empty(errors);
    }

    [Fact]
    public void VisualHelpersAnimateSpritesKeepAPrefabChildRoundCornersAndRunProjectiles()
    {
        BootedGame.Fresh();
        var errors = Errors();
        // A sprite in text steps through its frames.
        var text = Make("Text", typeof(TextMeshProUGUI), typeof(TextMeshSpriteAnimation));
        text.GetComponent<TMP_Text>().text = "A<sprite index=0>B";
        var anim = text.GetComponent<TextMeshSpriteAnimation>();
        anim.AnimatedAsset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        anim.AnimatedAsset.name = "Flame";
        (anim.CharacterIndex, anim.StartFrame, anim.EndFrame, anim.FrameRate) = (1, 0, 3, 10);
        text.SetActive(true);
        var frames = new List<string>();
        for (int i = 0; i < 3; i++) { Host.RunFrames(7); frames.Add(text.GetComponent<TMP_Text>().text); }
        Assert.Equal(new[] { "A<sprite=\"Flame\" index=1>B", "A<sprite=\"Flame\" index=2>B", "A<sprite=\"Flame\" index=0>B" }, frames);

        // One copy of the prefab as a child on this layer, made again when lost, the collider fitted to it.
        var prefab = Host.NewAsset("Gem");
        prefab.AddComponent<SpriteRenderer>().sprite = NewSprite("gem");
        var holder = Make("Holder", typeof(BoxCollider2D), typeof(PrefabChild));
        holder.layer = 3;
        holder.GetComponent<PrefabChild>().ChildPrefab = prefab;
        holder.SetActive(true);
        Host.RunFrame();
        var child = holder.GetComponent<PrefabChild>().PrefabInstance;
        Assert.Equal(("Gem", 3, holder.transform), (child.name, child.layer, child.transform.parent));
        Assert.Equal(new Vector2(0.32f, 0.64f), holder.GetComponent<BoxCollider2D>().size);
        UnityEngine.Object.Destroy(child);
        Host.RunFrames(2);
        Assert.Single(holder.GetComponentsInChildren<SpriteRenderer>());

        // Corner radii and scale go to the rounded-corner material.
        var card = new GameObject("Card", typeof(SpriteRenderer), typeof(RoundedCorners));
        card.transform.localScale = new Vector3(2, 3, 1);
        card.GetComponent<RoundedCorners>().TopLeft = 0.2f;
        var panel = Make("Panel", typeof(RectTransform), typeof(Image), typeof(RoundedCornersUI));
        ((RectTransform)panel.transform).sizeDelta = new Vector2(200, 50);
        panel.SetActive(true);
        panel.GetComponent<RoundedCornersUI>().BottomRight = 0.3f;
        Host.RunFrame();
        var material = card.GetComponent<Renderer>().sharedMaterial;
        var uiMaterial = panel.GetComponent<Image>().material;
        Assert.Equal((0.2f, 2f, 3f), (material.GetFloat("_TopLeftRadius"), material.GetFloat("_ScaleX"), material.GetFloat("_ScaleY")));
        Assert.Equal((0.3f, 2f, 0.5f), (uiMaterial.GetFloat("_BottomRightRadius"), uiMaterial.GetFloat("_ScaleX"), uiMaterial.GetFloat("_ScaleY")));
        // The radii set in the inspector reach the material too.
        Assert.Equal(0.12f, uiMaterial.GetFloat("_TopLeftRadius"));

        // Projectiles update at their frequency until their duration ends, or end when finished.
        Assert.Equal(0, ProjectileManager.Launch(new Projectile()));
        new GameObject("Projectiles", typeof(ProjectileManager));
        var steps = new List<float>();
        int ended = 0;
        ProjectileManager.Launch(new Projectile(1, 10, steps.Add, () => ended++));
        int slow = ProjectileManager.Launch(new Projectile(5, 1, null, () => ended += 10));
        Host.RunFrames(30);
        ProjectileManager.Finish(slow);
        Host.RunFrames(40);
        Assert.Equal(11, ended);
        Assert.InRange(steps.Count, 8, 10);
        Assert.All(steps, t => Assert.InRange(t, 0.09f, 1f));
        Assert.Empty(errors);
    }

    [Fact]
    public void IntroNamePromptStoresTheNameFadesOutAndStartsTheDialogueWhileGlowsLightTheRoom()
    {
        var session = BootedGame.Fresh();
        var errors = Errors();
        VariableStorage.SetVariable("$IntroDream_ShowNamePrompt", new Yarn.Value(true));
        var prompt = Make("Prompt", typeof(EnterName));
        var group = new GameObject("Group", typeof(CanvasGroup));
        group.transform.SetParent(prompt.transform);
        typeof(EnterName).GetField("_nameInputGroup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(prompt.GetComponent<EnterName>(), group.GetComponent<CanvasGroup>());
        prompt.SetActive(true);
        string started = null;
        EventSystem.Connect<StringEvent>(session, "StartDialogue", e => started = e.value);
        Host.RunFrame();
        Assert.Equal(1f, group.GetComponent<CanvasGroup>().alpha);
        prompt.GetComponent<EnterName>().SubmitName("  Ann Marie Lee ");
        Assert.Equal(("Ann Marie Lee", "Ann", "Marie Lee", "IntroTrain_DreamConfirm"), (Var("MC_name"), Var("MC_first"), Var("MC_last"), started));
        Host.RunFrames(10);
        Assert.False(group.activeSelf);

        // The darkness fades by the sum of the lit glows, unblocking below its threshold, and each glow cross-fades with it.
        var room = Make("Anon", typeof(BoxCollider2D), typeof(AnonRoomLighting));
        var dark = new GameObject("Dark").AddComponent<SpriteRenderer>();
        dark.color = new Color(0, 0, 0, 0.8f);
        dark.transform.SetParent(room.transform);
        room.GetComponent<AnonRoomLighting>().DarknessSprite = dark;
        var glows = new List<SpriteGlowObject>();
        for (int i = 0; i < 2; i++)
        {
            var glow = new GameObject("Glow", typeof(SpriteRenderer), typeof(SpriteGlowObject));
            glow.transform.SetParent(room.transform);
            glows.Add(glow.GetComponent<SpriteGlowObject>());
        }
        room.SetActive(true);
        Assert.Equal((0.4f, false, 0.4f), ((float)Math.Round(dark.color.a, 4), room.GetComponent<BoxCollider2D>().enabled, (float)Math.Round(glows[0].GetComponent<SpriteRenderer>().color.a, 4)));
        glows[0].gameObject.SetActive(false);
        Assert.Equal((0.6f, false), ((float)Math.Round(dark.color.a, 4), glows[0].GetComponent<SpriteRenderer>().enabled));
        glows[1].enabled = false;
        Assert.Equal((0.8f, true), ((float)Math.Round(dark.color.a, 4), room.GetComponent<BoxCollider2D>().enabled));
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("   ", "Indigo Tango", "Indigo", "Tango")]
    [InlineData("Cher", "Cher", "Cher", "Cher")]
    [InlineData("Ann  Lee", "Ann  Lee", "Ann", "Lee")]
    [InlineData("Abcdefghijklmnopqrs Tuvwxyz", "Abcdefghijklmnopqrs", "Abcdefghijklmnopqrs", "Abcdefghijklmnopqrs")]
    public void EnteredNamesAreTrimmedCutToTwentyAndSplitIntoFirstAndLast(string entered, string name, string first, string last)
    {
        BootedGame.Fresh();
        new GameObject("Prompt").AddComponent<EnterName>().SubmitName(entered);
        Assert.Equal((name, first, last), (Var("MC_name"), Var("MC_first"), Var("MC_last")));
    }

    [Fact]
    public void HairBecomesJointedLinksThatAGhostTriggerPushesWhilePressed()
    {
        BootedGame.Fresh();
        var errors = Errors();
        var room = Make("Room", typeof(Room));
        var head = Make("Head", typeof(DynamicHair));
        head.transform.SetParent(room.transform);
        var links = new List<Transform>();
        for (Transform parent = head.transform; links.Count < 3; parent = links[links.Count - 1])
        {
            var link = new GameObject("Link" + links.Count).transform;
            link.SetParent(parent);
            link.localPosition = new Vector3(0, -1, 0);
            links.Add(link);
        }
        links[1].localEulerAngles = new Vector3(0, 0, 30);
        links[2].gameObject.AddComponent<BoxCollider2D>();
        var hair = head.GetComponent<DynamicHair>();
        hair.AddGhostTriggerScale = hair.ChangeMinicon = true;
        (hair.EndGhostTriggerSettings.ForceMultiplier, hair.EndGhostTriggerSettings.OverrideMaxForce) = (4, true);
        hair.StartGhostTriggerSettings.MaxForce = hair.EndGhostTriggerSettings.MaxForce = 5000;
        room.SetActive(true);
        head.SetActive(true);
        room.SetActive(true);

        Assert.Equal(RigidbodyType2D.Static, links[0].GetComponent<Rigidbody2D>().bodyType);
        var joint = links[1].GetComponent<RelativeJoint2D>();
        Assert.Equal((links[0].GetComponent<Rigidbody2D>(), room.transform), (joint.connectedBody, links[1].parent));
        Assert.True(Vector2.Distance(new Vector2(0, 1), links[2].GetComponent<RelativeJoint2D>().linearOffset) < 1e-4f);
        Assert.Equal(30 * Mathf.Deg2Rad, joint.angularOffset, 4);
        Assert.NotNull(links[2].GetComponent<InteractionMinicon>());
        var multiplier = links[2].GetComponent<GhostTriggerMultiplier>();
        Assert.Equal((3f, true), (multiplier.ForceMultiplier, multiplier.OverrideMaxForce));

        // A moving ghost trigger over the last link pushes it only while the button is held, capped per axis.
        var hand = new GameObject("Hand", typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(GhostTrigger));
        hand.transform.position = links[2].position;
        hand.GetComponent<BoxCollider2D>().isTrigger = true;
        hand.GetComponent<Rigidbody2D>().linearVelocity = new Vector2(20, 1);
        Host.RunFrames(3);
        var body = links[2].GetComponent<Rigidbody2D>();
        Assert.Equal(Vector2.zero, body.linearVelocity);
        Press();
        Host.RunFrame();
        Release();
        Host.RunFrame();
        Assert.Equal(new Vector2(5000, 300) * Time.fixedDeltaTime * 2, body.linearVelocity);
        Assert.Empty(errors);
    }

    [Fact]
    public void DebuggingShowsTheFrameRateSelfTestsTheEventBusAndReportsAllocationsEachPeriod()
    {
        BootedGame.Fresh();
        var logs = new List<string>();
        Application.LogCallback log = (message, stack, type) => logs.Add(type + ": " + message);
        Application.logMessageReceived += log;
        var fps = new GameObject("FPS", typeof(TextMeshProUGUI), typeof(FPSCounter));
        new GameObject("Profiler", typeof(EventSystemProfiler));
        new GameObject("Actions").AddComponent<ActionSystemProfiler>().MemoryTestDuration = 0.03f;
        Host.RunFrame(0.25f);
        Assert.Equal("FPS: 4", fps.GetComponent<TMP_Text>().text);
        Assert.True(Host.RunUntil(() => { System.Threading.Thread.Sleep(10); return logs.FindAll(l => l.StartsWith("Log: A total of")).Count >= 2; }, 100));
        Application.logMessageReceived -= log;
        Assert.Contains("Log: UnitTest3: Success", logs);
        Assert.DoesNotContain(logs, l => l.StartsWith("Error") || l.StartsWith("Exception"));
    }

    [Fact]
    public void EditorUpdateCallsItsEventEachUpdateAndWebGLDisablesTheObject()
    {
        BootedGame.Fresh();
        int updates = 0;
        new GameObject("Editor").AddComponent<CallUnityEventOnEditorUpdate>().Event.AddListener(() => updates++);
        var linux = new GameObject("Linux", typeof(DisableIfWebGL));
        Host.RunFrames(2);
        Application.platform = RuntimePlatform.WebGLPlayer;
        var web = new GameObject("Web", typeof(DisableIfWebGL));
        Host.RunFrame();
        Application.platform = RuntimePlatform.LinuxPlayer;
        Assert.Equal((3, true, false), (updates, linux.activeSelf, web.activeSelf));
    }
}
