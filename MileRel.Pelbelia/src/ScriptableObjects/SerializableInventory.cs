/*
 * Holds a serializable list of inventory entries, adds items by asset name and removes them by
 * name or by entry. Adding is asynchronous: the named asset reference is loaded through
 * Addressables, and the entry is created only when the load completes, raising OnItemAdded for
 * each new entry. Stackable items keep one entry with a stack count, while non-stackable items get
 * one entry per unit. Removal takes a shared count across all matching entries and drops entries
 * whose stack runs out.
 */
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.Utility;
using System.Collections.Generic;

using SerializeField = UnityEngine.SerializeField;
using Object = UnityEngine.Object;
using AssetReference = UnityEngine.AddressableAssets.AssetReference;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [System.Serializable]
    public class SerializableInventory : System.Collections.Generic.IEnumerable<InventoryObjectInfo>
    {
        /// <summary>
        /// Field is replaced, not cleared, by ClearInventory.
        /// </summary>
        [SerializeField] private List<InventoryObjectInfo> Inventory;
        /// <summary>
        /// Raised once for each new entry, so five non-stackable units raise it five times; raising
        /// a stack count on an existing entry does not raise it.
        /// </summary>
        public event System.Action<InventoryObjectInfo> OnItemAdded;
        public int Count => Inventory.Count;

        public void ClearInventory()
        {
            // Swaps in a new list without raising any event.
            Inventory = new List<InventoryObjectInfo>();
        }

        public SerializableInventory(SerializableInventory copyFrom = null)
        {
            if (copyFrom != null)
            {
                this.Inventory = new List<InventoryObjectInfo>(copyFrom.Inventory.Count);
                foreach (var item in copyFrom.Inventory)
                {
                    // Copies are made by calling Clone on each entry, so the two inventories don't
                    // share entry objects.
                    this.Inventory.Add(item.Clone());
                }
            }
            else
            {
                this.Inventory = new List<InventoryObjectInfo>();
            }
        }

        public SerializableInventory Clone()
        {
            return new SerializableInventory(this);
        }

        /// <summary>
        /// Returns before the item is added; HasItem called straight after may still be false.
        /// </summary>
        public void AddItem(string name, int count = 1, bool infiniteStock = false)
        {
            var item = SingletonScriptableObject<AssetManager>.Instance.InventoryObjects.GetAsset(name);
            if (item != null)
            {
                AddressableAssetExtensions.LoadMultipleAsync<InventoryObject>(item)
                    .Completed += (handle) => AddItem(item, handle.Result, count, name, infiniteStock);
            }
            else
            {
                UnityEngine.Debug.LogWarning($"No item with name {name} could be found.");
            }
        }

        void AddItem(AssetReference assetRef, InventoryObject item, int count, string name, bool infiniteStock)
        {
            // A failed load shows a confirmation popup and adds nothing.
            if (!item)
            {
                GameGlobals.SpawnOkConfirmation($"Failed to load object: {name}");
                return;
            }

            if (item.Unique || item.Stackable)
            {
                // Existing entries are looked up with the item's ConstantIdentifier, which
                // TryGetItem compares with each entry's Name.
                if (TryGetItem(item.ConstantIdentifier, out var existingItem))
                {
                    if (item.Stackable)
                        existingItem.StackCount += count;

                    // An existing entry's InfiniteStock is overwritten by each new add; a unique,
                    // non-stackable item already held is not added again.
                    existingItem.InfiniteStock = infiniteStock;

                    return;
                }
            }

            if (item.Stackable)
            {
                var info = new InventoryObjectInfo(assetRef, infiniteStock, item, count);
                Inventory.Add(info);
                OnItemAdded?.Invoke(info);
            }
            else
            {
                // Example: adding 3 of a non-stackable item adds three entries of one unit each; a
                // count of 0 or less adds none.
                while (count > 0)
                {
                    var info = new InventoryObjectInfo(assetRef, infiniteStock, item, 1);
                    Inventory.Add(info);
                    OnItemAdded?.Invoke(info);
                    count--;
                }
            }
        }

        public bool HasItem(string name)
        {
            return TryGetItem(name, out _);
        }

        public void LoadAllItems()
        {
            foreach (var info in Inventory)
            {
                info.Load();
            }
        }

        /// <summary>
        /// Returns the first entry whose name matches, in list order.
        /// </summary>
        public bool TryGetItem(string name, out InventoryObjectInfo info)
        {
            info = null;
            foreach (var item in Inventory)
            {
                if (item.Name == name)
                {
                    info = item;
                    return true;
                }
            }
            return false;
        }

        // Returns true if the item should be removed:
        bool SubtractItem(InventoryObjectInfo info, ref int count, bool infiniteStock)
        {
            // With infinite stock the entry is removed at once and count is not reduced.
            if (infiniteStock)
                return true;

            // Doesn't use a for loop because we don't know if we're going to succeed at first:
            while (info.StackCount > 0 && count > 0)
            {
                info.StackCount--;

                count--;
            }

            // After count reaches 0, later matches are still removed if their stack is already 0
            // or less.
            return info.StackCount <= 0;
        }

        void RemoveItemInternal(System.Predicate<InventoryObjectInfo> match, int count, bool infiniteStock)
        {
            // Zero or negative counts throw instead of doing nothing.
            if (count <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(count));

            // The count is shared by the matching entries, so removing 2 by name takes 2 in total.
            Inventory.RemoveAll((info) =>
            {
                // The removal predicate also carries out the subtraction, so stack counts on the
                // matched entries that are kept are changed as well.
                return match(info) && SubtractItem(info, ref count, infiniteStock);
            });
        }

        /// <summary>
        /// Just does nothing if something with that name isn't in the inventory.
        /// </summary>
        /// <param name="name"></param>
        public void RemoveItem(string name, int count = 1, bool infiniteStock = false)
        {
            RemoveItemInternal((item) => { return item.Name == name; }, count, infiniteStock);
        }

        /// <summary>
        /// Just does nothing if it isn't in the inventory.
        /// </summary>
        /// <param name="count">If item is stackable, reduce the stack by this much. If unstackable, remove this many instances of this item.</param>
        public void RemoveItem(InventoryObjectInfo value, int count = 1, bool infiniteStock = false)
        {
            RemoveItemInternal((info) => { return info == value; }, count, infiniteStock);
        }

        public IEnumerator<InventoryObjectInfo> GetEnumerator()
            => Inventory.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => Inventory.GetEnumerator();
    }
}
