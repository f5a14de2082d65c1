using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MileRel.GameSession;
using MileRel.Pelbelia;
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.UI.ScriptedUI;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Value = Yarn.Value;

/// <summary>
/// Inventories, items and shops as the game's scenes hold them: items and shops in AssetManager's
/// catalogues, the dialogue object with the scripts, and the inventory, shop and money panels.
/// </summary>
public class InventoryTests : IDisposable
{
    const string Script = "title: Inv_UseKey\n---\n<<set $Inv_KeyUsed to true>>\n===\n"
        + "title: Inv_AnnTalk\n---\n<<set $Inv_AnnTalked to true>>\n===\n"
        + "title: Inv_AnnApple\n---\n<<set $Inv_AnnAte to true>>\n===\n";

    readonly List<string> errors = new List<string>();
    readonly GameObject session;
    readonly InventoryObject apple, rock, key;

    public InventoryTests()
    {
        session = BootedGame.Fresh();
        Application.logMessageReceived += OnLog;
        JsonUtility.FromJsonOverwrite("{\"InventoryObjects\":{\"AssetMap\":{}},\"Shops\":{\"AssetMap\":{}},\"YarnScripts\":{\"AssetMap\":{}}}", AssetManager.Instance);
        apple = Item("Apple", 10, stackable: true);
        rock = Item("Rock", 4);
        key = Item("Key", 0, node: "Inv_UseKey");
        key.RemoveAfterUse = false;
        EventSystem.DispatchEvent(session, "ResetState");
        InventoryManager.Instance.Inventories = new Dictionary<string, SerializableInventory> { { InventoryManager.PlayerInventoryLabel, new SerializableInventory() } };
        InventoryManager.SelectedObjectInfo = null;
        VariableStorage.SetVariable("$Bits", new Value(100));
    }

    // The shops go, so that a later start loads none: a load cut off by the next test's reset would keep counting.
    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        JsonUtility.FromJsonOverwrite("{\"Shops\":{\"AssetMap\":{}}}", AssetManager.Instance);
    }

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
    }

    void NoErrors() => Assert.True(errors.Count == 0, string.Join("\n", errors));

    static void AddToDatabase(AssetReferenceDatabase db, string label, Object asset)
    {
        var key = "inv/" + label + Guid.NewGuid();
        ((IDictionary)typeof(AssetReferenceDatabase).GetField("AssetMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db))[label] = new AssetReferenceObject(key);
        Addressables.Register(key, asset);
    }

    static InventoryObject Item(string name, int price, bool stackable = false, string node = "")
    {
        var item = ScriptableObject.CreateInstance<InventoryObject>();
        item.name = name;
        item.DisplayName = name + "!";
        item.Description = "A " + name;
        item.BuyPrice = price;
        item.Buyable = item.Sellable = price > 0;
        item.Stackable = stackable;
        item.InteractionNodeName = node;
        item.ItemSprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        AddToDatabase(AssetManager.Instance.InventoryObjects, name, item);
        return item;
    }

    static ItemShop Shop(string name, bool storage, params (InventoryObject item, int amount, bool infinite)[] stock)
    {
        var shop = ScriptableObject.CreateInstance<ItemShop>();
        shop.name = name;
        shop.DisplayName = name + "!";
        shop.IsStorage = storage;
        foreach (var (item, amount, infinite) in stock)
            shop.InitialStock.Add(new ItemShop.ItemStock { Item = item, Amount = amount, InfiniteStock = infinite });
        AddToDatabase(AssetManager.Instance.Shops, name, shop);
        return shop;
    }

    /// <summary>The dialogue object with the scripts, and the text box and history a save reads.</summary>
    void DialogueScene()
    {
        AddToDatabase(AssetManager.Instance.YarnScripts, "InventoryTests", new TextAsset(Script));
        bool done = false;
        EventRoutine.Create(session, "AllTextsLoaded", () => done = true);
        var root = new GameObject("Game");
        root.SetActive(false);
        var box = new GameObject("TextBox").AddComponent<TextBoxProController>();
        box.transform.SetParent(root.transform);
        box.Settings = TextSettings.Instance;
        root.AddComponent<DialogueManager>().VariableStorageObject = root.AddComponent<VariableStorageManager>();
        var wayback = root.AddComponent<WaybackMachine>();
        wayback.ListenTextBox = box;
        wayback.TextSettings = TextSettings.Instance;
        root.SetActive(true);
        Assert.True(Host.RunUntil(() => { System.Threading.Thread.Sleep(1); return done; }, 2000), "the scripts did not load");
    }

    static GameObject Ui(string name, Transform parent) => Ui<RectTransform>(name, parent).gameObject;
    static T Ui<T>(string name, Transform parent) where T : Component
    {
        var go = parent ? new GameObject(name, typeof(RectTransform)) : Host.NewAsset(name);
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    static GraphicObject Label(string name, Transform parent)
    {
        var label = Ui<GraphicObject>(name, parent);
        label.Title = Ui<TextMeshProUGUI>("Title", label.transform);
        return label;
    }

    /// <summary>The slot prefab: a button with the item image, a stack counter and an outline.</summary>
    static InventoryObjectUI SlotPrefab()
    {
        var slot = Ui<InventoryObjectUI>("Slot", null);
        slot.gameObject.AddComponent<Button>();
        slot.UIImage = slot.gameObject.AddComponent<Image>();
        slot.ObjectOutline = slot.gameObject.AddComponent<Outline>();
        slot.StackCounter = Ui("Counter", slot.transform);
        Ui<TextMeshProUGUI>("Count", slot.StackCounter.transform);
        return slot;
    }

    /// <summary>The inventory screen under the main canvas, inactive until opened.</summary>
    static InventoryUI InventoryScreen(Transform parent = null)
    {
        if (!parent)
            parent = new GameObject("MainCanvas", typeof(RectTransform), typeof(Canvas)) { tag = "MainCanvas" }.transform;
        var go = Ui("Inventory", parent);
        go.SetActive(false);
        var ui = go.AddComponent<InventoryUI>();
        ui.InventoryObjectPrefab = SlotPrefab();
        ui.ChildParent = Ui("Grid", go.transform).transform;
        ui.TitleText = Ui<TextMeshProUGUI>("Title", go.transform);
        ui.DescriptionText = Ui<TextMeshProUGUI>("Description", go.transform);
        ui.NoItemsText = Ui<TextMeshProUGUI>("NoItems", go.transform);
        var labels = Ui("Labels", go.transform).transform;
        ui.PriceItem = Label("Price", labels);
        ui.UseItem = Label("Use", labels);
        ui.InteractItem = Label("Interact", labels);
        return ui;
    }

    static InventoryObjectUI[] Slots(Component grid) => grid.GetComponentsInChildren<InventoryObjectUI>();
    static InventoryObjectUI Slot(Component grid, InventoryObject item) => Slots(grid).First(s => s.ItemInfo.Object == item);

    static void Click(InventoryObjectUI slot, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        slot.OnPointerClick(new PointerEventData(null) { button = button });
        Host.RunFrames(2);
    }

    static bool Flag(string name) => VariableStorage.TryGetVariable(name, out var v) && v.AsBool;

    [Fact]
    public void InventoriesStackCountAndRemoveItems()
    {
        var added = new List<string>();
        InventoryManager.Instance.Inventory.OnItemAdded += info => added.Add(info.Name);
        InventoryManager.AddItem("Apple", 2);
        InventoryManager.AddItem("Apple");
        InventoryManager.AddItem("Rock", 3);
        InventoryManager.AddItem("Rock", 1, false, "Chest");
        Host.RunFrames(2);

        Assert.Equal(new[] { "Apple", "Rock", "Rock", "Rock" }, added);
        Assert.True(InventoryManager.TryGetItem("Apple", out var apples));
        Assert.Equal(3, apples.StackCount);
        Assert.Same(apple, apples.Object);
        Assert.Same(InventoryManager.GetOrAddInventory("Chest"), InventoryManager.GetOrAddInventory("Chest"));
        Assert.True(InventoryManager.HasItem("Rock", "Chest"));
        Assert.False(InventoryManager.HasItem("Apple", "Chest"));

        InventoryManager.RemoveItem("Apple", 2);
        InventoryManager.RemoveItem("Rock");
        Assert.Equal(1, apples.StackCount);
        Assert.Equal(2, InventoryManager.Instance.Inventory.Count(i => i.Name == "Rock"));
        InventoryManager.RemoveItem("Apple", 5);
        Assert.False(InventoryManager.HasItem("Apple"));
        NoErrors();
    }

    [Fact]
    public void InventoriesAreSavedAndRestoredWithTheGame()
    {
        DialogueScene();
        InventoryManager.AddItem("Apple", 2);
        InventoryManager.AddItem("Rock", 1, false, "Chest");
        Host.RunFrames(2);
        var save = "inventory" + Guid.NewGuid();
        SaveGameManager.SaveGame(save);
        InventoryManager.RemoveItem("Apple", 2);

        // The names are known as soon as the inventories are loaded, before their items load.
        int applesOnLoad = 0;
        EventSystem.Connect(session, "InventoryLoaded", () => applesOnLoad = InventoryManager.TryGetItem("Apple", out var a) ? a.StackCount : -1);
        SaveGameManager.LoadGame(save);
        EventSystem.DispatchEvent(session, "NewSceneLoaded");
        Assert.Equal(2, applesOnLoad);
        Host.RunFrames(2);
        Assert.Same(apple, InventoryManager.Instance.Inventory.Single().Object);
        Assert.True(InventoryManager.HasItem("Rock", "Chest"));
        NoErrors();
    }

    [Fact]
    public void SelectingAndUsingAnItem()
    {
        DialogueScene();
        var minicon = new GameObject("Minicon", typeof(RectTransform));
        minicon.SetActive(false);
        var cursor = minicon.AddComponent<MouseMinicon>();
        cursor.UICamera = minicon.AddComponent<Camera>();
        cursor.MiniconImage = minicon.AddComponent<Image>();
        cursor.MiniconCollider = Ui<Image>("Collider", minicon.transform);
        minicon.SetActive(true);
        InventoryManager.AddItem("Key");
        InventoryManager.AddItem("Rock", 2);
        Host.RunFrames(2);

        InventoryManager.TryGetItem("Key", out var keyInfo);
        InventoryManager.SelectedObjectInfo = keyInfo;
        Assert.Same(key.ItemSprite, cursor.MiniconImage.sprite);
        PelbeliaInputActions.Instance.UI.UseSelectedInventoryObject.Trigger();
        Host.RunFrames(2);
        Assert.True(Flag("$Inv_KeyUsed"));
        Assert.True(InventoryManager.HasItem("Key"));
        Assert.Null(InventoryManager.SelectedObjectInfo);
        Assert.Null(cursor.MiniconImage.sprite);

        // A consumable with no dialogue is used up, one copy at a time.
        InventoryManager.TryGetItem("Rock", out var rockInfo);
        Assert.True(InventoryManager.UseObject(rockInfo));
        Assert.Single(InventoryManager.Instance.Inventory, i => i.Name == "Rock");
        NoErrors();
    }

    [Fact]
    public void UsingAnItemOnACharacterStartsTheItemsDialogue()
    {
        DialogueScene();
        var screen = InventoryScreen();
        var ann = new GameObject("Ann");
        ann.AddComponent<InteractiveObject>();
        var use = ann.AddComponent<StartDialogueOnInventoryObjectUse>();
        use.NoItemDialogue = "Inv_AnnTalk";
        use.ItemDialoguePairs.Add(new StartDialogueOnInventoryObjectUse.ObjectEventPair { ObjectName = "Apple", NodeName = "Inv_AnnApple" });
        InventoryManager.AddItem("Apple", 2);
        InventoryManager.AddItem("Rock");
        Host.RunFrames(2);
        void ClickAnn()
        {
            PelbeliaInputActions.Instance.Player.Select.Trigger();
            Host.RunFrames(2);
            foreach (var handler in ann.GetComponents<IPointerClickHandler>())
                handler.OnPointerClick(new PointerEventData(null));
            Host.RunFrames(2);
        }

        ClickAnn();
        Assert.True(Flag("$Inv_AnnTalked"));
        InventoryManager.TryGetItem("Rock", out var rockInfo);
        InventoryManager.SelectedObjectInfo = rockInfo;
        Assert.False(use.SelectedItemIsValid());
        screen.gameObject.SetActive(true);
        Host.RunFrames(2);
        Click(Slot(screen, apple));
        Assert.True(use.SelectedItemIsValid());
        var apples = InventoryManager.SelectedObjectInfo;
        ClickAnn();
        Assert.True(Flag("$Inv_AnnAte"));
        Assert.Null(InventoryManager.SelectedObjectInfo);
        Assert.Equal(1, apples.StackCount);
        NoErrors();
    }

    [Fact]
    public void UsingTheSelectedObjectOnASceneObject()
    {
        var group = new GameObject("Group").AddComponent<ToggleableObjectGroup>();
        var right = new GameObject("Lever");
        var door = new GameObject("Door");
        door.SetActive(false);
        var use = door.AddComponent<DispatchEventsOnObjectUse>();
        use.SelectableGroup = group;
        var pair = new DispatchEventsOnObjectUse.ObjectEventPair { Object = right, OnUsedEvent = new UnityEngine.Events.UnityEvent() };
        pair.OnUsedEvent.AddListener(() => use.ToggleBoolVariable("$Inv_DoorOpen"));
        use.ObjectEventPairs.Add(pair);
        door.SetActive(true);
        var seen = new List<string>();
        foreach (var name in new[] { "NoObject", "WrongObject", "RightObject", "AnyObject" })
            EventSystem.Connect(door, name, () => seen.Add(name));

        EventSystem.DispatchEvent(door, "Mouse/MouseUpAsButton");
        group.Toggle(new GameObject("Stone"));
        EventSystem.DispatchEvent(door, "Mouse/MouseUpAsButton");
        group.Toggle(right);
        EventSystem.DispatchEvent(door, "Mouse/MouseUpAsButton");
        Assert.Equal(new[] { "NoObject", "AnyObject", "WrongObject", "AnyObject", "RightObject", "AnyObject" }, seen);
        Assert.True(Flag("$Inv_DoorOpen"));
        NoErrors();
    }

    [Fact]
    public void ShopsSellToAndBuyFromThePlayer()
    {
        var shop = Shop("Inv_Shop", false, (apple, 2, false), (rock, 1, true));
        Shop("Inv_Storage", true);
        DialogueScene();
        // The shops are stocked as the game starts: a Settings object loads them once the scripts are in.
        Host.RunFrames(10);
        bool stocked = false;
        EventRoutine.Create(session, "AllShopsLoaded", () => stocked = true);
        new GameObject("Settings").AddComponent<Settings>();
        Assert.True(Host.RunUntil(() => stocked, 100), "the shops did not load");
        var canvas = InventoryScreen().transform.parent;
        var panel = Ui("ShopPanel", canvas);
        panel.SetActive(false);
        var shopUI = Ui<ShopUI>("Shop", canvas);
        shopUI.Panel = panel;
        shopUI.TitleText = Ui<TextMeshProUGUI>("Title", panel.transform);
        shopUI.InventoryObjectPrefab = SlotPrefab();
        shopUI.ChildParent = Ui("Stock", panel.transform).transform;
        var inventory = InventoryScreen(panel.transform);
        inventory.gameObject.SetActive(true);
        var stall = new GameObject("Stall");
        stall.SetActive(false);
        JsonUtility.FromJsonOverwrite("{\"ShopRef\":" + JsonUtility.ToJson(AssetManager.Instance.Shops.GetAsset("Inv_Shop")) + "}", stall.AddComponent<OpenShopOnEvent>());
        stall.SetActive(true);
        bool opened = false;
        EventSystem.Connect(session, "OpenShop", () => opened = true);
        VariableStorage.SetVariable("$Bits", new Value(14));
        InventoryManager.AddItem("Rock");
        InventoryManager.AddItem("Key");
        Host.RunFrames(2);

        EventSystem.DispatchEvent(stall, "Mouse/MouseUpAsButton");
        Assert.True(AssetManager.AreAssetsLoading);
        Host.RunFrames(3);
        Assert.True(opened && ShopUI.IsShopOpen && panel.activeSelf);
        Assert.Same(shop, ShopUI.CurrentShop);
        Assert.Equal("Inv_Shop!", shopUI.TitleText.text);
        Assert.False(Slot(inventory, key).ObjectButton.interactable);

        // Buying: the price is paid, infinite stock stays in the shop, what is too dear can't be clicked.
        Click(Slot(shopUI.ChildParent, apple));
        Click(Slot(shopUI.ChildParent, rock));
        Click(Slot(shopUI.ChildParent, apple));
        Assert.Equal(0, WorldManager.Instance.Bits);
        Assert.Equal(1, Slot(shopUI.ChildParent, apple).ItemInfo.StackCount);
        Assert.False(Slot(shopUI.ChildParent, apple).ObjectButton.interactable);
        Assert.True(InventoryManager.HasItem("Apple") && InventoryManager.HasItem("Rock", shop.ConstantIdentifier));

        // Selling a rock: paid half its price, the shop gets it.
        Slot(inventory, rock).OnPointerEnter(new PointerEventData(null));
        Host.RunFrames(2);
        Assert.Equal("Sell:", inventory.UseItem.TitleText);
        Assert.Equal("2b", inventory.PriceItem.TitleText);
        Click(Slot(inventory, rock));
        Assert.Equal(2, WorldManager.Instance.Bits);
        Assert.Single(InventoryManager.Instance.Inventory, i => i.Name == "Rock");
        Assert.Equal(3, Slots(shopUI.ChildParent).Count(s => s.ItemInfo.Object == rock || s.ItemInfo.Object == apple));

        shopUI.CloseShop();
        Assert.False(ShopUI.IsShopOpen || panel.activeSelf);

        // A storage shop keeps what is stored, for free, and gives it back.
        ShopUI.OpenShop("Inv_Storage");
        Host.RunFrames(3);
        Assert.True(ShopUI.CurrentShop.IsStorage);
        Click(Slot(inventory, rock));
        Assert.Equal(2, WorldManager.Instance.Bits);
        Assert.True(InventoryManager.HasItem("Rock", "Inv_Storage") && !InventoryManager.HasItem("Rock"));
        Click(Slot(shopUI.ChildParent, rock));
        Assert.True(InventoryManager.HasItem("Rock") && !InventoryManager.HasItem("Rock", "Inv_Storage"));
        shopUI.CloseShop();
        NoErrors();
    }

    [Fact]
    public void TheInventoryScreenShowsDescribesAndUsesItems()
    {
        DialogueScene();
        var ui = InventoryScreen();
        InventoryManager.AddItem("Apple", 2);
        InventoryManager.AddItem("Key");
        ui.gameObject.SetActive(true);
        Host.RunFrames(3);
        Assert.False(ui.NoItemsText.gameObject.activeSelf);
        Assert.Equal("2", Slot(ui, apple).StackCount.text);
        InventoryManager.AddItem("Rock");
        Host.RunFrames(2);
        Assert.Equal(3, Slots(ui).Length);

        Slot(ui, key).OnPointerEnter(new PointerEventData(null));
        Host.RunFrames(2);
        Assert.Equal("Key!", ui.TitleText.text);
        Assert.Equal("Use:", ui.UseItem.TitleText);
        Assert.True(ui.InteractItem.gameObject.activeSelf);
        Assert.False(ui.PriceItem.gameObject.activeSelf);
        Slot(ui, key).OnPointerExit(new PointerEventData(null));
        Assert.Equal("", ui.TitleText.text);

        // The outline follows the pointer.
        PelbeliaInputActions.Instance.UI.Point.Press(new Vector2(0, 0));
        Host.RunFrames(2);
        Assert.True(Slot(ui, key).ObjectOutline.enabled);
        PelbeliaInputActions.Instance.UI.Point.Press(new Vector2(500, 500));
        Host.RunFrames(2);
        Assert.False(Slot(ui, key).ObjectOutline.enabled);

        // Right click uses; left click selects and closes the screen.
        Click(Slot(ui, key), PointerEventData.InputButton.Right);
        Assert.True(Flag("$Inv_KeyUsed"));
        Click(Slot(ui, apple));
        Assert.Same(apple, InventoryManager.SelectedObjectInfo.Object);
        Assert.False(ui.gameObject.activeSelf);

        // Reopened empty, a closing dialogue closes it.
        InventoryManager.Instance.ClearInventory();
        ui.gameObject.SetActive(true);
        Assert.True(ui.NoItemsText.gameObject.activeSelf);
        EventSystem.DispatchEvent(session, "DialogueClosed");
        Assert.False(ui.gameObject.activeSelf);

        // With no inventory yet, the same.
        InventoryManager.Instance.Inventory = null;
        ui.NoItemsText.gameObject.SetActive(false);
        ui.gameObject.SetActive(true);
        Assert.True(ui.NoItemsText.gameObject.activeSelf);
        EventSystem.DispatchEvent(session, "DialogueClosed");
        Assert.False(ui.gameObject.activeSelf);
        NoErrors();
    }

    [Fact]
    public void MoneyDisplaysAndBets()
    {
        var bits = new GameObject("Bits", typeof(RectTransform));
        bits.SetActive(false);
        var display = bits.AddComponent<PlayerBitsDisplay>();
        display.TimeText = Ui<TextMeshProUGUI>("Time", bits.transform);
        display.TimeText.text = "Time: {0}";
        display.BitsText = Ui<TextMeshProUGUI>("Amount", bits.transform);
        display.BitsText.text = "{0}b";
        bits.SetActive(true);
        Host.RunFrame();
        Assert.Equal("100b", display.BitsText.text);
        Assert.Equal("Time: " + WorldManager.Instance.CurrentTime, display.TimeText.text);

        VariableStorage.SetVariable("$MaxCash", new Value(150));
        var text = new GameObject("Change", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.gameObject.SetActive(false);
        var change = text.gameObject.AddComponent<TextValueChangeAnimation>();
        change.yarnVariableName = "$Bits";
        change.fadeSpeed = 4;
        text.gameObject.SetActive(true);
        VariableStorage.SetVariable("$Bits", new Value(120));
        Host.RunFrames(2);
        VariableStorage.SetVariable("$Bits", new Value(200));
        Host.RunFrames(2);
        Assert.Equal(150, WorldManager.Instance.Bits);
        Assert.Equal(new[] { "+$20", "+$30" }, text.GetComponentsInChildren<TMP_Text>().Skip(1).Select(t => t.text));
        Host.RunFrames(60);
        Assert.Single(text.GetComponentsInChildren<TMP_Text>());

        VariableStorage.SetVariable("$MinBet", new Value(50));
        VariableStorage.SetVariable("$MaxBet", new Value(500));
        VariableStorage.SetVariable("$Cash", new Value(200));
        var bet = new GameObject("Bet").AddComponent<BetMenu>();
        Assert.Equal(200, VariableStorage.GetVariable("$CurrentBet").AsNumber);
        VariableStorage.SetVariable("$Cash", new Value(1000));
        bet.AddToBet(250);
        Assert.Equal(450, VariableStorage.GetVariable("$CurrentBet").AsNumber);
        bet.AddToBet(250);
        Assert.Equal(500, VariableStorage.GetVariable("$CurrentBet").AsNumber);
        bet.SetMinBet();
        Assert.Equal(50, VariableStorage.GetVariable("$CurrentBet").AsNumber);
        NoErrors();
    }
}

