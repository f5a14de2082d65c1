/*
 * Keeps every inventory in the game in one singleton asset, keyed by label: the player's under
 * "Player" and each shop's under its shop identifier. Static helpers add, find, remove and use
 * items in the inventory for a label. The asset also tracks the selected item and mirrors it to
 * the cursor minicon through "SetMinicon" events. After all texts are initialised it takes a
 * cloned snapshot that "ResetState" restores. "GameLoaded" replaces the whole map from the save,
 * repairs older saves, loads every item asset and then dispatches "InventoryLoaded".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using MileRel.Pelbelia.Yarn;
using MileRel.Collections.Serializable;
using System.Threading.Tasks;
using MileRel.Extensions;
using UnityEngine.ResourceManagement.AsyncOperations;
using Game = MileRel.GameSession.Game;
using MileRel.Pelbelia.UI;
using MileRel.SingletonScriptableObject;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [CreateAssetMenu(fileName = "InventoryManager", menuName = "Settings/InventoryManager", order = 9)]
    public class InventoryManager : SingletonScriptableObject<InventoryManager>
    {
        /// <summary>
        /// Serializable form of the label-to-inventory map, built from a plain dictionary.
        /// </summary>
        [Serializable]
        public class InventoryStorage : SerializableDictionaryData<string, SerializableInventory>
        {
            public InventoryStorage(Dictionary<string, SerializableInventory> dict) : base(dict)
            {
            }
        }

        public const string PlayerInventoryLabel = "Player";

        private static InventoryObjectInfo selectedObjectInfo;
        public static InventoryObjectInfo SelectedObjectInfo
        {
            get => selectedObjectInfo;
            // Null clears the minicon sprite, and any other value shows its item sprite. A value
            // whose asset isn't loaded yet is logged as an error and then loaded synchronously,
            // blocking until it finishes.
            set
            {
                if (value == null)
                {
                    EventSystem.DispatchEvent(Game.GameSession, "SetMinicon", new EventData<Sprite>(null));
                }
                else
                {
                    var obj = value.Object;
                    if (!obj)
                    {
                        Debug.LogError("The value set should already have been loaded.");
                        obj = value.Load().WaitForCompletion();
                    }
                    EventSystem.DispatchEvent(Game.GameSession, "SetMinicon", new EventData<Sprite>(obj.ItemSprite));

                    MouseMinicon.MiniconIsRaycastTarget = true;
                }
                selectedObjectInfo = value;
            }
        }

        /// <summary>
        /// Starts with one empty player inventory. Shop inventories are added on demand by AddItem,
        /// GetOrAddInventory and AddShop.
        /// </summary>
        public Dictionary<string, SerializableInventory> Inventories = new()
        {
            { PlayerInventoryLabel, new() }
        }; // Maps string labels to inventories

        /// <summary>
        /// Shortcut to the player inventory. The dictionary indexer throws if the "Player" key has
        /// been removed.
        /// </summary>
        public SerializableInventory Inventory
        {
            get => Inventories[PlayerInventoryLabel];
            set => Inventories[PlayerInventoryLabel] = value;
        }

        /// <summary>
        /// Cloned snapshot that ResetState restores. It stays null until AllTextsInitialized has
        /// fired.
        /// </summary>
        private Dictionary<string, SerializableInventory> OriginalInventories;

        private InputAction useSelectedInventoryObjectAction;

        #region Lifecycle
        protected override void OnEnable()
        {
            base.OnEnable();
            OnValidate();
            // ResetState is not connected here but in OnAllTextsInitialized, so a reset can only
            // arrive once the snapshot exists.
            Game.WhenGameSessionIsReady((s, e) =>
            {
                EventSystem.Connect(Game.GameSession, "GameLoaded", OnGameLoaded);
                EventSystem.Connect(Game.GameSession, "AllTextsInitialized", OnAllTextsInitialized);
            });
            // The input action exists only after the input asset is initialised, so the handler is
            // attached from that callback.
            InputManager.PelbeliaInputActions.Initialized += () =>
            {
                useSelectedInventoryObjectAction = InputManager.PelbeliaInputActions.Instance.UI.UseSelectedInventoryObject;
                useSelectedInventoryObjectAction.performed += OnUseSelectedItemActionPerformed;
            };
        }

        private void OnAllTextsInitialized(EventData obj)
        {
            EventSystem.Connect(Game.GameSession, "ResetState", OnResetState);
            GetOriginalInventories();
        }

        private void GetOriginalInventories()
        {
            // Each inventory is cloned so that later edits to the live map do not change the
            // snapshot.
            OriginalInventories = new(Inventories.Count);
            foreach (var (key, inventory) in Inventories)
            {
                OriginalInventories.Add(key, inventory.Clone());
            }
        }

        private async void OnGameLoaded(EventData eventData)
        {
            // The event payload is unwrapped to the save file info by two explicit conversions.
            var gameLoadedData = (SaveGameManager.SaveFileInfo)(EventData<SaveGameManager.SaveFileInfo>)eventData;
            Inventories = gameLoadedData.PlayerInventories.ToDictionary();
            // The repair must finish before items are loaded and InventoryLoaded is sent, because
            // it may add entries.
            await MaybeRestoreInfiniteStockItemsAsync(gameLoadedData);
            foreach (var (_label, inventory) in Inventories)
            {
                inventory.LoadAllItems();
            }
            EventSystem.DispatchEvent(Game.GameSession, "InventoryLoaded");
        }

        /// <summary>
        /// Only for saves older than file version 6.5: it loads all shop assets and every item in
        /// every inventory at the same time. Then, for each shop inventory, every initial-stock
        /// entry marked infinite either flags the matching item as infinite or adds one infinite
        /// copy. ToDictionary throws if two shops share an identifier.
        /// </summary>
        private async Task MaybeRestoreInfiniteStockItemsAsync(SaveGameManager.SaveFileInfo info)
        {
            if (info.FileVersion < new FileVersion(6, 5))
            {
                var shopsTask = Task.WhenAll(AssetManager.Instance.Shops.LoadAllAssets().Select(op => op.Task));
                await Task.WhenAll(
                    Inventories.Values.Select(
                        inventory => inventory.Select<InventoryObjectInfo, Task>(item => item.Load().Task)
                    ).Aggregate((a, b) => a.Concat(b)).Append(shopsTask)
                );
                var shops = shopsTask.Result.ToDictionary(shop => shop.ConstantIdentifier);
                ForEachShopInventory(Inventories, (label, inventory) =>
                    ForEachInitialItem(shops, label, stock =>
                    {
                        if (stock.InfiniteStock)
                        {
                            if (inventory.TryGetItem(stock.Item.ConstantIdentifier, out var itemInfo))
                            {
                                itemInfo.InfiniteStock = true;
                            }
                            else
                            {
                                inventory.AddItem(stock.Item.ConstantIdentifier, 1, true);
                            }
                        }
                    })
                );
            }
        }

        /// <summary>
        /// The selection is cleared only when UseObject reports that the item was consumed or
        /// triggered dialogue, so an item with neither stays selected.
        /// </summary>
        private void OnUseSelectedItemActionPerformed(InputAction.CallbackContext obj)
        {
            if (SelectedObjectInfo != null)
            {
                if (UseObject(SelectedObjectInfo))
                {
                    SelectedObjectInfo = null;
                }
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (useSelectedInventoryObjectAction != null)
            {
                useSelectedInventoryObjectAction.performed -= OnUseSelectedItemActionPerformed;
                useSelectedInventoryObjectAction = null;
            }
            EventSystem.Disconnect(Game.GameSession, "GameLoaded", OnGameLoaded);
            EventSystem.Disconnect(Game.GameSession, "ResetState", OnResetState);
            EventSystem.Disconnect(Game.GameSession, "AllTextsInitialized", OnAllTextsInitialized);
        }

        private void OnResetState(EventData obj)
        {
            // The live map becomes the snapshot itself, and a fresh clone is taken at once so that
            // the next reset again starts from the untouched state.
            Inventories = OriginalInventories;
            GetOriginalInventories();
        }

        public void ResetToDefault()
        {
            ClearInventory();
        }

        public void Reload()
        {
            OnValidate();
        }
        #endregion Lifecycle

        #region Inventory management
        /// <summary>
        /// An unknown label does nothing. The inventory stays in the map, only emptied.
        /// </summary>
        public void ClearInventory(string label = PlayerInventoryLabel)
        {
            if (Inventories.TryGetValue(label, out var inventory))
            {
                inventory.ClearInventory();
            }
        }

        /// <summary>
        /// An unknown label creates an empty inventory under that label first, so adding to a new
        /// shop name starts a new inventory.
        /// </summary>
        public static void AddItem(string name, int count = 1, bool infiniteStock = false, string label = PlayerInventoryLabel)
        {
            if (!Instance.Inventories.TryGetValue(label, out SerializableInventory inv))
            {
                inv = new();
                Instance.Inventories.Add(label, inv);
            }
            inv.AddItem(name, count, infiniteStock);
        }

        public static SerializableInventory GetOrAddInventory(string shopName)
        {
            if (!Instance.Inventories.TryGetValue(shopName, out SerializableInventory inv))
            {
                inv = new();
                Instance.Inventories.Add(shopName, inv);
            }
            return inv;
        }

        /// <summary>
        /// Rebuilds the shop's inventory from its initial stock, dropping whatever was there. Each
        /// enabled entry is added one unit at a time, so an entry with Amount 3 makes three AddItem
        /// calls with count 1. If no entry adds anything, no inventory is left under the shop's
        /// label.
        /// </summary>
        public static void AddShop(ItemShop shop)
        {
            Instance.Inventories.Remove(shop.ConstantIdentifier);
            foreach (var entry in shop.InitialStock)
            {
                if (!entry.Disabled)
                {
                    for (int i = 0; i < entry.Amount; i++)
                    {
                        AddItem(entry.Item.ConstantIdentifier, 1, entry.InfiniteStock, shop.ConstantIdentifier);
                    }
                }
            }
        }

        public static bool HasItem(string name, string label = PlayerInventoryLabel)
        {
            return TryGetItem(name, out _, label);
        }

        /// <summary>
        /// Returns false with null info when the label has no inventory.
        /// </summary>
        public static bool TryGetItem(string name, out InventoryObjectInfo info, string label = PlayerInventoryLabel)
        {
            if (Instance.Inventories.TryGetValue(label, out var itemInv))
            {
                return itemInv.TryGetItem(name, out info);
            }

            info = null;
            return false;
        }

        /// <summary>
        /// Both overloads do nothing for an unknown label.
        /// </summary>
        public static void RemoveItem(string name, int count = 1, bool infiniteStock = false, string label = PlayerInventoryLabel)
        {
            if (Instance.Inventories.TryGetValue(label, out var inv))
            {
                inv.RemoveItem(name, count, infiniteStock);
            }
        }

        public static void RemoveItem(InventoryObjectInfo value, int count = 1, bool infiniteStock = false, string label = PlayerInventoryLabel)
        {
            if (Instance.Inventories.TryGetValue(label, out var inv))
            {
                inv.RemoveItem(value, count, infiniteStock);
            }
        }

        /// <summary>
        /// Loads the asset synchronously if needed, after logging an error. A non-empty
        /// InteractionNodeName starts that dialogue node, and RemoveAfterUse takes one unit from
        /// the player inventory. The result is true if either happened.
        /// </summary>
        public static bool UseObject(InventoryObjectInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            var obj = info.Object;
            if (!obj)
            {
                Debug.LogError("The value set should already have been loaded.");
                obj = info.Load().WaitForCompletion();
            }

            var removed = false;
            if (!string.IsNullOrEmpty(obj.InteractionNodeName))
            {
                DialogueManager.Instance.StartDialogue(obj.InteractionNodeName, true, true);
                removed = true;
            }

            if (obj.RemoveAfterUse)
            {
                RemoveItem(info, 1, false, PlayerInventoryLabel);
                removed = true;
            }

            return removed;
        }

        /// <summary>
        /// Passes every inventory except the player's to the action.
        /// </summary>
        internal static void ForEachShopInventory(Dictionary<string, SerializableInventory> inventories, Action<string, SerializableInventory> action)
        {
            foreach (var (label, inventory) in inventories)
            {
                if (label != PlayerInventoryLabel)
                {
                    action(label, inventory);
                }
            }
        }

        /// <summary>
        /// Runs the action for every initial-stock entry of the shop whose identifier equals the
        /// label, disabled ones included. A label with no shop only logs a warning.
        /// </summary>
        internal static void ForEachInitialItem(Dictionary<string, ItemShop> shops, string label, Action<ItemShop.ItemStock> action)
        {
            if (shops.TryGetValue(label, out var shop))
            {
                foreach (var stock in shop.InitialStock)
                {
                    action(stock);
                }
            }
            else
            {
                Debug.LogWarning($"Shop \"{label}\" not found.");
            }
        }
        #endregion Inventory management
    }
}
