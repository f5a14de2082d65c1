using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System;

namespace MileRel.Pelbelia.Utility
{
    /// <summary>
    /// A simple openned-up class for AssetReferenceT
    /// </summary>
    [Serializable]
    public class AssetReferenceObject : AssetReferenceT<UnityEngine.Object>
    {
        public AssetReferenceObject(string guid) : base(guid)
        {
        }
    }

    /// <summary>
    /// A utility class extending AssetReference.
    /// </summary>
    public static class AddressableAssetExtensions
    {
        /// <summary>
        /// Loads into a given UnityEngine.Object type from an asset reference
        /// </summary>
        public static AsyncOperationHandle<T> LoadMultipleAsync<T>(this AssetReference assetRef) where T : UnityEngine.Object
        {
            // Each call starts a separate Addressables load of the referenced asset.
            return Addressables.LoadAssetAsync<T>(assetRef);
        }

        /// <summary>
        /// Instantiates the asset from the given asset reference
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateMultipleAsync(this AssetReference assetRef)
        {
            return Addressables.InstantiateAsync(assetRef);
        }
    }
}
