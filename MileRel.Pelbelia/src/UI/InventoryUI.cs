/*
 * Builds the inventory grid from the player's inventory, making one prefab instance per entry and
 * binding it once that entry's item definition has loaded. Each bound instance reports Selected,
 * Deselected, ItemTriggered, ItemUsed and Destroyed events back to this component. Those events
 * fill the description panel, sell or use the item, or mark it as the selected object and hide the
 * panel. Game session events refill the grid after dialogue or inventory loads and clear the
 * selection. `Children` mirrors the live instances, and entries leave it when their instance
 * reports Destroyed.
 */
using MileRel.Pelbelia.InputManager;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI.ScriptedUI;
using MileRel.Pelbelia.Yarn;
using MileRel.Extensions.GameObject;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using InventoryManager = MileRel.Pelbelia.ScriptableObjects.InventoryManager;

namespace MileRel.Pelbelia.UI
{
    public class InventoryUI : MonoBehaviour
    {
        /// <summary>
        /// Pairs one spawned InventoryObjectUI with its inventory entry. The instance is created at
        /// once, but it is bound and wired only when Load hands back the InventoryObject.
        /// </summary>
        public class InventoryObjectChild
        {
            public InventoryUI InventoryParent { get; private set; }

            public bool HasLoaded { get { return LoadedObject != null; } }
            public InventoryObject LoadedObject { get; private set; }
            public InventoryObjectUI InventoryObjectInstance { get; private set; }

            public InventoryObjectChild(InventoryUI childParent, InventoryObjectInfo childInfo)
            {
                InventoryParent = childParent;
                InventoryObjectInstance = Instantiate(InventoryParent.InventoryObjectPrefab, InventoryParent.ChildParent);
                childInfo.Load(AddLoadedItem);
            }

            public void Clear()
            {
                InventoryParent = null;
                if (InventoryObjectInstance)
                    InventoryObjectInstance.gameObject.Destroy();
            }

            /// <summary>
            /// Load callback. A second call is logged and ignored. A null parent means Clear ran
            /// before loading finished, so nothing is wired. An entry with a zero stack count is
            /// never bound or connected.
            /// </summary>
            void AddLoadedItem(InventoryObjectInfo item, InventoryObject loadedObj)
            {
                if (LoadedObject)
                {
                    Debug.LogError("AddLoadedItem called twice!");
                    return;
                }

                if (!InventoryParent)
                    return;

                if (item.StackCount == 0)
                    return;

                InventoryObjectInstance.SetItem(item);
                LoadedObject = loadedObj;

                // In a non-storage shop the button is only interactable for sellable items, which
                // also gates OnPointerClick.
                if (ShopUI.IsShopOpen && !ShopUI.CurrentShop.IsStorage)
                {
                    InventoryObjectInstance.UpdateSellableObject(item, loadedObj);
                }

                GameObject inventoryObj = InventoryObjectInstance.gameObject;
                EventSystem.Connect(inventoryObj, "ItemTriggered", InventoryParent.OnItemTriggered);
                EventSystem.Connect(inventoryObj, "ItemUsed", InventoryParent.OnItemUsed);
                EventSystem.Connect(inventoryObj, "Selected", InventoryParent.OnSelected);
                EventSystem.Connect(inventoryObj, "Deselected", InventoryParent.OnDeselected);
                EventSystem.Connect(inventoryObj, "Destroyed", InventoryParent.OnDestroyed);
                // Any loaded item hides the empty-inventory label that FillInventory may have just
                // shown.
                InventoryParent.NoItemsText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// One entry per spawned instance, in inventory order. Entries are removed by OnDestroyed
        /// or dropped all at once by ClearChildren.
        /// </summary>
        List<InventoryObjectChild> Children = new List<InventoryObjectChild>();

        /// <summary>
        /// Read from the manager on every access and may be null, so callers check it each time.
        /// </summary>
        SerializableInventory Inventory
        {
            get
            {
                return InventoryManager.Instance.Inventory;
            }
        }

        public InventoryObjectUI InventoryObjectPrefab;
        public Transform ChildParent;
        public TMP_Text TitleText;
        public TMP_Text DescriptionText;
        public TMP_Text NoItemsText;
        public GraphicObject PriceItem;
        public GraphicObject UseItem;
        public GraphicObject InteractItem;
        private InventoryObjectUI SelectedObject;

        /// <summary>
        /// Connected in Awake rather than OnEnable, so these handlers also run while the panel is
        /// hidden; OnDialogueClosed and OnLogicUpdate rely on that.
        /// </summary>
        void Awake()
        {
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "Update/Update", OnLogicUpdate);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "ObjectUsed", OnObjectUsed);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "DialogueClosed", OnDialogueClosed);
            EventSystem.Connect(MileRel.GameSession.Game.GameSession, "InventoryLoaded", OnInventoryLoaded);
        }

        /// <summary>
        /// The refill is deferred until the next PreRoomLoaded event, but the selection is cleared
        /// right away.
        /// </summary>
        void OnInventoryLoaded(EventData obj)
        {
            // Refilling the inventory and clearing the selected object immediately causes errors in scene transitions
            EventRoutine.Create(MileRel.GameSession.Game.GameSession, "PreRoomLoaded", () => FillInventory(), false);

            if (InventoryManager.SelectedObjectInfo != null || SelectedObject)
            {
                InventoryManager.SelectedObjectInfo = null;
                SelectedObject = null;
            }
        }

        /// <summary>
        /// Refreshes the grid only while visible, then always drops any selection made before the
        /// dialogue.
        /// </summary>
        void OnDialogueClosed(EventData obj)
        {
            if (gameObject.activeInHierarchy)
            {
                // An empty inventory closes the screen.
                if (Inventory != null && Inventory.Count > 0)
                    FillInventory();
                else
                    gameObject.SetActive(false);
            }

            if (InventoryManager.SelectedObjectInfo != null || SelectedObject)
            {
                InventoryManager.SelectedObjectInfo = null;
                SelectedObject = null;
            }
        }

        /// <summary>
        /// Removes a single unit of the used item by name when its definition asks for removal
        /// after use.
        /// </summary>
        void OnObjectUsed(EventData data)
        {
            var item = (InventoryObject)(data as EventData<InventoryObject>);
            if (item.RemoveAfterUse)
            {
                InventoryManager.RemoveItem(item.name, 1, false, "Player");
            }
        }

        /// <summary>
        /// Subscribing to OnItemAdded lets new items append a child while the panel is open,
        /// without a full rebuild.
        /// </summary>
        void OnEnable()
        {
            var inventory = Inventory;
            if (inventory != null)
                inventory.OnItemAdded += AddItem;

            FillInventory();
            ClearDescription();
        }

        void OnDisable()
        {
            var inventory = Inventory;
            if (inventory != null)
                inventory.OnItemAdded -= AddItem;
        }

        /// <summary>
        /// Does nothing while inactive, because OnEnable rebuilds anyway. Otherwise it clears all
        /// children and spawns one per entry, so an inventory of 3 entries yields 3 instances. The
        /// empty label is set from the count here and later hidden by AddLoadedItem.
        /// </summary>
        public void FillInventory()
        {
            if (!gameObject.activeInHierarchy)
                return;

            ClearChildren();

            if (Inventory != null)
            {
                foreach (InventoryObjectInfo obj in Inventory)
                {
                    Children.Add(new InventoryObjectChild(this, obj));
                }
            }
            NoItemsText.gameObject.SetActive(Inventory == null || Inventory.Count == 0);
        }

        /// <summary>
        /// Appends without clearing, unlike FillInventory.
        /// </summary>
        void AddItem(InventoryObjectInfo item)
        {
            Children.Add(new InventoryObjectChild(this, item));
        }

        /// <summary>
        /// Removes only the first child whose instance matches, keeping Children in step with
        /// instances destroyed when their stack reaches zero.
        /// </summary>
        void OnDestroyed(EventData data)
        {
            var inventoryObject = (InventoryObjectUI)(data as EventData<InventoryObjectUI>);

            for (int i = 0; i < Children.Count; ++i)
            {
                if (Children[i].InventoryObjectInstance == inventoryObject)
                {
                    Children.RemoveAt(i);
                    return;
                }
            }
        }

        void ClearDescription()
        {
            TitleText.text = "";
            DescriptionText.text = "";
            PriceItem.gameObject.SetActive(false);
            UseItem.gameObject.SetActive(false);
            InteractItem.gameObject.SetActive(false);
        }

        /// <summary>
        /// Loads the item definition first, and SelectObject fills the panel once it arrives.
        /// </summary>
        void OnSelected(EventData data)
        {
            InventoryObjectUI obj = (InventoryObjectUI)(data as EventData<InventoryObjectUI>);
            obj.ItemInfo.Load(SelectObject);
        }

        /// <summary>
        /// Fills the description panel in one of three modes: outside a shop (Use, plus Interact
        /// when the item has an interaction node), storage (Store), or selling (Sell, shown only if
        /// sellable). A sellable item with SellPrice 15 shows "15b". InteractItem is switched off
        /// only by ClearDescription.
        /// </summary>
        void SelectObject(InventoryObject obj)
        {
            var title = TextPreprocessor.PreprocessText(obj.DisplayName);
            var desc = TextPreprocessor.PreprocessText(obj.Description);

            TitleText.SetTextTypographic(title);
            DescriptionText.SetTextTypographic(desc);

            UseItem.gameObject.SetActive(true);

            if (!ShopUI.IsShopOpen)
            {
                UseItem.TitleText = "Use:";
                if (!string.IsNullOrEmpty(obj.InteractionNodeName))
                    InteractItem.gameObject.SetActive(true);
            }
            else if (ShopUI.CurrentShop.IsStorage)
            {
                UseItem.TitleText = "Store:";
            }
            else
            {
                UseItem.gameObject.SetActive(obj.Sellable);
                UseItem.TitleText = "Sell:";
            }

            PriceItem.gameObject.SetActive(obj.Sellable);
            if (obj.Sellable)
                PriceItem.TitleText = $"{obj.SellPrice}b";

            // Forces the layout to rebuild now, so the resized titles lay out correctly in this
            // frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(UseItem.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(UseItem.transform.parent as RectTransform);
        }

        void OnDeselected(EventData obj)
        {
            ClearDescription();
        }

        /// <summary>
        /// Ignored while dialogue runs. Unity's current EventSystem is disabled until the load
        /// callback has run the action, so no other UI input is handled in between. It also shows
        /// the empty label if that action emptied the inventory.
        /// </summary>
        void HandleItemTriggered(EventData data, HandleItemTriggeredAction action)
        {
            if (DialogueManager.Instance.IsDialogueRunning)
                return;

            var triggerData = data as EventData<InventoryObjectUI>;
            InventoryObjectUI obj = triggerData.value;
            var currentEventSystem = UnityEngine.EventSystems.EventSystem.current;

            if (currentEventSystem != null)
                currentEventSystem.enabled = false;

            obj.ItemInfo.Load((InventoryObject loadedObj) =>
            {
                action(obj, loadedObj);

                if (currentEventSystem != null)
                    currentEventSystem.enabled = true;

                if (Inventory.Count == 0)
                    NoItemsText.gameObject.SetActive(true);
            });
        }

        delegate void HandleItemTriggeredAction(InventoryObjectUI obj, InventoryObject loadedObj);

        /// <summary>
        /// In any open shop, including storage, it dispatches SellItem and removes one unit.
        /// Otherwise it stores the selection and hides the panel, which also runs OnDisable.
        /// </summary>
        void OnItemTriggered(EventData data)
        {
            HandleItemTriggered(data, (InventoryObjectUI obj, InventoryObject loadedObj) =>
            {
                if (ShopUI.IsShopOpen)
                {
                    EventSystem.DispatchEvent(MileRel.GameSession.Game.GameSession, "SellItem", new EventData<InventoryObject>(loadedObj));
                    InventoryManager.RemoveItem(obj.ItemInfo, 1, false, "Player");
                }
                else
                {
                    InventoryManager.SelectedObjectInfo = obj.ItemInfo;
                    SelectedObject = obj;
                    gameObject.SetActive(false);
                }
            });
        }

        /// <summary>
        /// Inside a shop this does nothing beyond the event-system toggle in HandleItemTriggered.
        /// </summary>
        void OnItemUsed(EventData data)
        {
            HandleItemTriggered(data, (InventoryObjectUI obj, InventoryObject loadedObj) =>
            {
                if (!ShopUI.IsShopOpen)
                {
                    InventoryManager.UseObject(obj.ItemInfo);
                }
            });
        }

        /// <summary>
        /// Runs every frame even while hidden, so the Deselect action can clear a selection made by
        /// OnItemTriggered.
        /// </summary>
        void OnLogicUpdate(EventData data)
        {
            if (SelectedObject)
            {
                InputAction deselectAction = PelbeliaInputActions.Instance.Player.Deselect;

                if (deselectAction.WasPerformedThisFrame())
                {
                    SelectedObject = null;
                    InventoryManager.SelectedObjectInfo = null;
                }
            }
        }

        /// <summary>
        /// Clear nulls each child's parent, so a Load callback still pending for an old child
        /// returns without wiring anything.
        /// </summary>
        void ClearChildren()
        {
            foreach (InventoryObjectChild child in Children)
            {
                child.Clear();
            }

            Children.Clear();
        }
    }
}
