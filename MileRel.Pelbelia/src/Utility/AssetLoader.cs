using MileRel.Collections.Serializable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;


namespace MileRel.Pelbelia.Utility
{
    /// <summary>
    /// Helper class for loading data from the AssetDatabase even outside the editor
    /// </summary>
    public static class AssetLoader
    {
        /// <summary>
        /// Searches for all assets of type T agnostic of whether it is loaded or not. Works outside of editor.
        /// <para/>
        /// Optional filters:
        /// <para/>
        /// If predicate is defined, this function only collects assets that meets the predicate.
        /// If editorSearchPattern is defined, the editor will use this pattern search for the asset,
        /// build will ignore this pattern
        /// </summary>
        public static T[] FindAllObjectsOfTypeAgnostic<T>(string editorSearchPattern = "*", Func<T, bool> predicate = null) where T : UnityEngine.Object
        {
            return FindAllObjectsOfTypeAgnostic<T>(new string[] { editorSearchPattern }, predicate);
        }

        /// <summary>
        /// Searches for all assets of type T agnostic of whether it is loaded or not. Works outside of editor.
        /// <para/>
        /// Optional filters:
        /// <para/>
        /// If predicate is defined, this function only collects assets that meets the predicate.
        /// If editorSearchPattern is defined, the editor will use this pattern search for the asset,
        /// build will ignore this pattern
        /// </summary>
        public static T[] FindAllObjectsOfTypeAgnostic<T>(string[] editorSearchPatterns, Func<T, bool> predicate = null) where T : UnityEngine.Object
        {
            HashSet<T> uniqueLoadedAssets = new HashSet<T>();
            uniqueLoadedAssets.AddRange(Resources.FindObjectsOfTypeAll<T>());
#if UNITY_EDITOR
            foreach(var pattern in editorSearchPatterns)
            for(int i=0; i<UnityEditor.AssetDatabase.FindAssets($"{pattern} t:{typeof(T).Name}")?.Length; ++i)
            {
                string guid = UnityEditor.AssetDatabase.FindAssets($"{pattern} t:{typeof(T).Name}")[i];
                string path = UnityEditor.AssetDatabase.GUIDToAssetPath(guid);
                uniqueLoadedAssets.Add(UnityEditor.AssetDatabase.LoadAssetAtPath<T>(path));
            }
#endif
            IEnumerable<T> objects = uniqueLoadedAssets;
            if (predicate != null)
                objects = objects.Where(predicate);

            return objects.ToArray();
        }

        /// <summary>
        /// Replaces the given collection with all assets of type T agnostic of whether it is loaded or not. Works outside of editor.
        /// <para />
        /// Optional filters:
        /// <para />
        /// If predicate is defined, this function only collects assets that meets the predicate.
        /// If editorSearchPattern is defined, the editor will use this pattern search for the asset,
        /// build will ignore this pattern
        /// </summary>
        public static void LoadWithAssets<T>(this ICollection<T> collection, string editorSearchPattern = "*", Func<T, bool> predicate = null, bool clearCollection = true) where T : UnityEngine.Object
        {
            LoadWithAssets(collection, new string[] { editorSearchPattern }, predicate, clearCollection);
        }

        /// <summary>
        /// Replaces the given collection with all assets of type T agnostic of whether it is loaded or not. Works outside of editor.
        /// <para />
        /// Optional filters:
        /// <para />
        /// If predicate is defined, this function only collects assets that meets the predicate.
        /// If editorSearchPattern is defined, the editor will use this pattern search for the asset,
        /// build will ignore this pattern
        /// </summary>
        public static void LoadWithAssets<T>(this ICollection<T> collection, string[] editorSearchPatterns, Func<T, bool> predicate = null, bool clearCollection = true) where T : UnityEngine.Object
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));

            if (clearCollection)
                collection.Clear();

            T[] loadedAssets = FindAllObjectsOfTypeAgnostic<T>(editorSearchPatterns, predicate);
            collection.AddRange(loadedAssets);
        }

        /// <summary>
        /// Only replaces the keys of the given dictionary with all assets of type T agnostic of whether it is loaded or not. Works outside of editor.
        /// <para />
        /// Note that if removeOldKeys is false, you may have a memory leak as your dictionary will grow forever.
        /// <para />
        /// Optional filters:
        /// <para />
        /// If predicate is defined, this function only collects assets that meets the predicate.
        /// If editorSearchPattern is defined, the editor will use this pattern search for the asset,
        /// build will ignore this pattern
        /// </summary>
        public static void LoadWithAssetKeys<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, string editorSearchPattern = "*", Func<TKey, bool> keyPredicate = null, bool removeOldKeys = true) where TKey : UnityEngine.Object
        {
            LoadWithAssetKeys(dictionary, new string[] { editorSearchPattern }, keyPredicate, removeOldKeys);
        }

        /// <summary>
        /// Only replaces the keys of the given dictionary with all assets of type T agnostic of whether it is loaded or not. Works outside of editor.
        /// <para />
        /// Note that if removeOldKeys is false, you may have a memory leak as your dictionary will grow forever.
        /// <para />
        /// Optional filters:
        /// <para />
        /// If predicate is defined, this function only collects assets that meets the predicate.
        /// If editorSearchPattern is defined, the editor will use this pattern search for the asset,
        /// build will ignore this pattern
        /// </summary>
        public static void LoadWithAssetKeys<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, string[] editorSearchPatterns, Func<TKey, bool> keyPredicate = null, bool removeOldKeys = true) where TKey : UnityEngine.Object
        {
            if (dictionary == null)
                throw new ArgumentNullException(nameof(dictionary));

            TKey[] loadedAssets = FindAllObjectsOfTypeAgnostic(editorSearchPatterns, keyPredicate);
            KeyValuePair<TKey, TValue>[] newValues = new KeyValuePair<TKey, TValue>[loadedAssets.Length];
            for (int i = 0; i < loadedAssets.Length; ++i)
            {
                TKey key = loadedAssets[i];
                dictionary.TryGetValue(key, out var val);
                newValues[i] = new KeyValuePair<TKey, TValue>(key, val);
            }
            // CLEAR MAP
            if (removeOldKeys)
                dictionary.Clear();

            // Keys still held keep their entry, with the value read above.
            foreach (var pair in newValues)
                dictionary[pair.Key] = pair.Value;
        }

        private static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> range)
        {
            foreach (var r in range)
                collection.Add(r);
        }
    }

    [Serializable]
    public class AssetReferenceDatabase : ISerializationCallbackReceiver
    {
        /// <summary>
        /// A class that holds information about an asset addressable when processing them
        /// in a Text Editor 
        /// </summary>
        public class ProcessObjectInfo
        {
            public string AssetPath { get; set; }
            public AssetReference AssetRef { get; private set; }
            public string Label { get; set; } = string.Empty;

            public ProcessObjectInfo(AssetReference assetRef)
            {
                this.AssetRef = assetRef;
            }
        }

        [SerializeField]
        protected SerializableDictionary<string, AssetReferenceObject> AssetMap = new SerializableDictionary<string, AssetReferenceObject>();

        public int NumberOfAssetsLoading { get; protected set; } = 0;
        public bool AreAssetsLoading => NumberOfAssetsLoading > 0;

        public Dictionary<string, AssetReferenceObject>.KeyCollection AssetLabels => AssetMap.Keys;
        public int Count => AssetMap.Count;

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        public virtual void ClearDatabase()
        {
            NumberOfAssetsLoading = 0;
            AssetMap.Clear();
        }

        public AssetReference GetAsset(string label)
        {
            _ = AssetMap.TryGetValue(label, out var asset);
            return asset;
        }

        public AssetReference[] GetAllAssets()
        {
            return AssetMap.Values.ToArray();
        }

        public string GetTagForAsset(AssetReference assetToFind)
        {
            return AssetMap.FirstOrDefault(x => Equals(x.Value.RuntimeKey, assetToFind.RuntimeKey)).Key;
        }

        public bool HasAsset(string label) => AssetMap.ContainsKey(label);

        public AsyncOperationHandle<T> LoadAsset<T>(AssetReference assetRef, bool instantiate = false, Action<AsyncOperationHandle<T>> onComplete = null) where T : UnityEngine.Object
        {
            AsyncOperationHandle<T> status;
            if (instantiate)
                status = ((AsyncOperationHandle)assetRef.InstantiateMultipleAsync()).Convert<T>();
            else
                status = assetRef.LoadMultipleAsync<T>();

            void WaitForDatabaseAssetLoaded(AsyncOperationHandle<T> o)
            {
                NumberOfAssetsLoading--;
            }
            if (status.IsDone)
            {
                onComplete?.Invoke(status);
            }
            else
            {
                NumberOfAssetsLoading++;
                status.Completed += WaitForDatabaseAssetLoaded;
                status.Completed += onComplete;
            }
            return status;
        }

        public virtual AsyncOperationHandle<T> LoadAsset<T>(string label, bool instantiate = false, Action<AsyncOperationHandle<T>> onComplete = null) where T : UnityEngine.Object
        {
            var assetRef = GetAsset(label);
            if (assetRef != null)
                return LoadAsset<T>(assetRef, instantiate, onComplete);
            else
                return default;
        }


        public virtual AsyncOperationHandle<T>[] LoadAllAssets<T>() where T : UnityEngine.Object
        {
            AssetReference[] assets = GetAllAssets();
            AsyncOperationHandle<T>[] ops = new AsyncOperationHandle<T>[assets.Length];
            NumberOfAssetsLoading += ops.Length;

            for (int i = 0; i < ops.Length; i++)
            {
                ops[i] = assets[i].LoadMultipleAsync<T>();

                void WaitForDatabaseAssetLoaded(AsyncOperationHandle<T> o)
                {
                    NumberOfAssetsLoading--;
                }

                ops[i].Completed += WaitForDatabaseAssetLoaded;
            }

            return ops;
        }

        public virtual IEnumerator LoadAllAssetsRoutine<T>(Action<AsyncOperationHandle<T>[]> callback) where T : UnityEngine.Object
        {
            AsyncOperationHandle<T>[] handles = LoadAllAssets<T>();
            foreach (AsyncOperationHandle<T> handle in handles)
                yield return handle;
            callback?.Invoke(handles);

        }

        public virtual void ReloadDatabase()
        {
        }

        // IT MUST RETURN TRUE IN ORDER TO ADD THE ELEMENT
        public virtual bool OnProcessObject(ProcessObjectInfo objectInfo)
        {
            return true;
        }
    }

    [Serializable]
    public class AssetReferenceDatabase<T> : AssetReferenceDatabase where T : UnityEngine.Object
    {
        public virtual AsyncOperationHandle<T> LoadAsset(AssetReference assetRef, bool instantiate = false, Action<AsyncOperationHandle<T>> onComplete = null)
        {
            return LoadAsset<T>(assetRef, instantiate, onComplete);
        }

        public virtual AsyncOperationHandle<T> LoadAsset(string label, bool instantiate = false, Action<AsyncOperationHandle<T>> onComplete = null)
        {
            return LoadAsset<T>(label, instantiate, onComplete);
        }

        public virtual AsyncOperationHandle<T>[] LoadAllAssets(Action<AsyncOperationHandle<T>> onObjectLoaded = null)
        {
            var ops = LoadAllAssets<T>();

            if (onObjectLoaded != null)
            {
                foreach (var o in ops)
                {
                    o.Completed += onObjectLoaded;
                }
            }

            return ops;
        }

        public virtual IEnumerator LoadAllAssetsRoutine(Action<AsyncOperationHandle<T>[]> callback)
        {
            return LoadAllAssetsRoutine<T>(callback);
        }
    }

    /// <summary>
    /// A type of database that only holds object with a certian component <typeparamref name="T"/>. When loaded, only those
    /// objects which have the gameobject with the component <typeparamref name="T"/> will be added to this database. This is
    /// useful if you only want addressables that have component Ship for instance from one reference pool (of type GameObject).
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ComponentAssetReferenceDatabase<T> : AssetReferenceDatabase<GameObject> where T : Component
    {
        public virtual bool OnProcessComponent(ProcessObjectInfo objectInfo, T comp)
        {
            return true;
        }
    }
}
