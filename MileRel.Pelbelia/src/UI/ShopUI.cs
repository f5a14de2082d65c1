using System.Collections.Generic;
using MileRel.Extensions.GameObject;
using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.SingletonScriptableObject;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.UI
{
    /// <summary>
    /// The shop panel. While a shop is open, items the inventory sells ("SellItem") go into that
    /// shop's inventory, and an ordinary shop pays their sell price in bits; a storage shop only
    /// keeps them. The shop's stock is shown one slot per item: clicking a slot buys the item for
    /// its price (free from storage), and infinite stock stays in the shop.
    /// </summary>
    public class ShopUI : MonoBehaviour
    {
        private static ShopUI Instance;

        public GameObject Panel;
        public TMP_Text TitleText;
        public InventoryObjectUI InventoryObjectPrefab;
        public Transform ChildParent;

        private readonly List<InventoryObjectUI> Slots = new List<InventoryObjectUI>();
        private SerializableInventory Stock;

        public static ItemShop CurrentShop { get; private set; }
        public static bool IsShopOpen => CurrentShop != null;

        private void Awake()
        {
            Instance = this;
            EventSystem.Connect(Game.GameSession, "SellItem", OnSellItem);
        }

        private void OnDestroy()
        {
            CurrentShop = null;
            ClearStock();
            EventSystem.Disconnect(Game.GameSession, "SellItem", OnSellItem);
        }

        /// <summary>
        /// Opens the shop once its asset, found by name, has loaded.
        /// </summary>
        public static void OpenShop(string shopName)
        {
            SingletonScriptableObject<AssetManager>.Instance.Shops.LoadAsset(shopName, false, handle => OpenShop(handle.Result));
        }

        /// <summary>
        /// Shows the panel and sends "OpenShop" on the game session with the shop.
        /// </summary>
        public static void OpenShop(ItemShop shop)
        {
            if (!shop || !Instance)
            {
                Debug.LogWarning("Attempted to open a shop that could not be loaded, or with no shop panel in the scene.");
                return;
            }
            CurrentShop = shop;
            Instance.FillStock();
            Instance.Panel.SetActive(true);
            Instance.TitleText.text = shop.DisplayName;
            EventSystem.DispatchEvent(Game.GameSession, "OpenShop", new EventData<ItemShop>(shop));
        }

        public void CloseShop()
        {
            ClearStock();
            CurrentShop = null;
            Panel.SetActive(false);
        }

        private void OnSellItem(EventData data)
        {
            var item = (InventoryObject)(data as EventData<InventoryObject>);
            if (!IsShopOpen || !item)
                return;
            InventoryManager.AddItem(item.ConstantIdentifier, 1, false, CurrentShop.ConstantIdentifier);
            if (!CurrentShop.IsStorage)
                SingletonScriptableObject<WorldManager>.Instance.Bits += item.SellPrice;
            UpdateBuyable();
        }

        private void FillStock()
        {
            ClearStock();
            Stock = InventoryManager.GetOrAddInventory(CurrentShop.ConstantIdentifier);
            Stock.OnItemAdded += AddSlot;
            foreach (var info in Stock)
                AddSlot(info);
        }

        private void ClearStock()
        {
            if (Stock != null)
                Stock.OnItemAdded -= AddSlot;
            Stock = null;
            foreach (var slot in Slots)
                if (slot)
                    slot.gameObject.Destroy();
            Slots.Clear();
        }

        private void AddSlot(InventoryObjectInfo info)
        {
            var slot = Instantiate(InventoryObjectPrefab, ChildParent);
            Slots.Add(slot);
            slot.SetItem(info);
            info.Load(obj => UpdateBuyable(slot));
            EventSystem.Connect(slot.gameObject, "ItemTriggered", OnBuyItem);
        }

        /// <summary>
        /// Only items the player can afford stay clickable; storage gives everything back.
        /// </summary>
        private void UpdateBuyable(InventoryObjectUI slot)
        {
            if (slot && slot.ItemInfo.Object && IsShopOpen && !CurrentShop.IsStorage)
                slot.UpdateBuyableObject(slot.ItemInfo, slot.ItemInfo.Object);
        }

        private void UpdateBuyable()
        {
            foreach (var slot in Slots)
                UpdateBuyable(slot);
        }

        private void OnBuyItem(EventData data)
        {
            var info = ((InventoryObjectUI)(data as EventData<InventoryObjectUI>)).ItemInfo;
            if (!IsShopOpen || !info.Object)
                return;
            if (!CurrentShop.IsStorage)
                SingletonScriptableObject<WorldManager>.Instance.Bits -= info.Object.BuyPrice;
            InventoryManager.AddItem(info.Name);
            if (!info.InfiniteStock)
                InventoryManager.RemoveItem(info, 1, false, CurrentShop.ConstantIdentifier);
            UpdateBuyable();
        }
    }
}
