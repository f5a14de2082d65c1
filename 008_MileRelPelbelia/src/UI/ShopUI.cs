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
    /// keeps them.
    /// </summary>
    public class ShopUI : MonoBehaviour
    {
        private static ShopUI Instance;

        public GameObject Panel;
        public TMP_Text TitleText;

        public static ItemShop CurrentShop { get; private set; }
        public static bool IsShopOpen => CurrentShop != null;

        private void Awake()
        {
            Instance = this;
            EventSystem.Connect(Game.GameSession, "SellItem", OnSellItem);
        }

        private void OnDestroy()
        {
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
            Instance.Panel.SetActive(true);
            Instance.TitleText.text = shop.DisplayName;
            EventSystem.DispatchEvent(Game.GameSession, "OpenShop", new EventData<ItemShop>(shop));
        }

        public void CloseShop()
        {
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
        }
    }
}
