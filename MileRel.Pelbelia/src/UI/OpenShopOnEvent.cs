/*
 * When this object receives the Mouse/MouseUpAsButton event and no inventory item is selected,
 * loads the referenced ItemShop asset asynchronously and opens ShopUI with it once loading
 * completes.
 */
using MileRel.SingletonScriptableObject;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MileRel.Pelbelia.UI
{
    public class OpenShopOnEvent : OnEvent.OnEvent
    {
        [SerializeField, HideInInspector] AssetReference ShopRef;

        public OpenShopOnEvent() => listenEventName = (Events)"Mouse/MouseUpAsButton";

        public override void OnEventFunc(EventData data)
        {
            // Clicking while an inventory item is selected does nothing.
            if (InventoryManager.SelectedObjectInfo != null) return;

            SingletonScriptableObject<AssetManager>.Instance.Shops.LoadAsset<ItemShop>(this.ShopRef, false, OpenShop);
        }

        private static void OpenShop(AsyncOperationHandle<ItemShop> itemShopOperation) => ShopUI.OpenShop(itemShopOperation.Result);
    }
}
