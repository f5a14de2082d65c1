/*
 * One inventory entry: a stack count, an infinite-stock flag and an Addressables reference to the
 * item asset, which is loaded on demand. The item name is cached from the loaded asset's
 * identifier or, failing that, looked up as the asset's tag. Copies share the asset reference and
 * loaded object but get no event subscribers.
 */
using System;
using MileRel.SingletonScriptableObject;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MileRel.Pelbelia.ScriptableObjects
{
    [Serializable]
    public class InventoryObjectInfo
    {
        public event Action<int> OnUpdateStackCount;
        [SerializeField] [HideInInspector] private int _StackCount;
        private string _Name;
        /// <summary>
        /// The event fires on every assignment, even when the value has not changed.
        /// </summary>
        public int StackCount { get => _StackCount; set { _StackCount = value; OnUpdateStackCount?.Invoke(value); } }
        public string Name {
            get {
                // An empty cached name triggers the tag lookup again on each read until one is
                // found.
                if (string.IsNullOrEmpty(_Name))
                {
                    _Name = AssetManager.Instance.InventoryObjects.GetTagForAsset(AssetRef);
                }
                return _Name;
            }
            private set => _Name = value;
        }

        public bool InfiniteStock;

        public AssetReference AssetRef;
        private InventoryObject LoadedObject;
        public InventoryObject Object
        {
            get => LoadedObject;
            set
            {
                // Clearing the object empties the cached name, so the next read of Name falls back
                // to the tag lookup.
                Name = value ? value.ConstantIdentifier : string.Empty;
                LoadedObject = value;
            }
        }

        public InventoryObjectInfo(InventoryObjectInfo rhs)
        {
            StackCount = rhs.StackCount;
            AssetRef = rhs.AssetRef;
            InfiniteStock = rhs.InfiniteStock;
            Object = rhs.LoadedObject;
        }

        public InventoryObjectInfo Clone()
        {
            return new(this);
        }

        /// <summary>
        /// SetLoadedObject is attached before the caller's callback, so Object is already set when
        /// onLoaded runs.
        /// </summary>
        public AsyncOperationHandle<InventoryObject> Load(Action<InventoryObjectInfo, InventoryObject> onLoaded)
        {
            var op = LoadAssetAsync();
            op.Completed += SetLoadedObject;
            if (onLoaded != null) op.Completed += (o) => onLoaded(this, o.Result);
            return op;
        }

        public AsyncOperationHandle<InventoryObject> Load(Action<InventoryObject> onLoaded) => Load(onLoaded == null ? null : new Action<InventoryObjectInfo, InventoryObject>((_, o) => onLoaded(o)));

        public AsyncOperationHandle<InventoryObject> Load() => Load(default(Action<InventoryObjectInfo, InventoryObject>));

        private AsyncOperationHandle<InventoryObject> LoadAssetAsync()
        {
            // A reference that already has a valid handle reuses it instead of starting a second
            // load of the same asset.
            if (!AssetRef.IsValid())
            {
                return AssetRef.LoadAssetAsync<InventoryObject>();
            }
            else
            {
                return AssetRef.OperationHandle.Convert<InventoryObject>();
            }
        }

        private void SetLoadedObject(AsyncOperationHandle<InventoryObject> obj)
        {
            Object = obj.Result;
        }

        public InventoryObjectInfo(AssetReference assetRef, bool infiniteStock, InventoryObject loadedObject = null, int stackCount = 1)
        {
            StackCount = stackCount;
            InfiniteStock = infiniteStock;
            AssetRef = assetRef;
            Object = loadedObject;
        }
    }
}
