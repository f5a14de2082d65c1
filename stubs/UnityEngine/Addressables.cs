// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets) written for this build.
// The catalogue maps keys to assets; the start or a test fills it with Addressables.Register. Loads
// complete at the start of the next frame, or at once through WaitForCompletion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public enum MergeMode { Union = 2 }

        sealed class Location : IResourceLocation
        {
            internal readonly object m_Key;
            internal readonly Object m_Asset;
            internal Location(object key, Object asset) { m_Key = key; m_Asset = asset; }
            public string InternalId => PrimaryKey;
            public string PrimaryKey => m_Key.ToString();
            public Type ResourceType => m_Asset.GetType();
        }

        sealed class Catalogue : IResourceLocator
        {
            internal readonly List<Location> m_Locations = new List<Location>();
            public IEnumerable<IResourceLocation> AllLocations { get { lock (m_Locations) return m_Locations.ToArray(); } }
        }

        static readonly Catalogue s_Catalogue = new Catalogue();
        static readonly List<IResourceLocator> s_Locators = new List<IResourceLocator> { s_Catalogue };

        // The objects Addressables made as instances; only these are released by ReleaseInstance.
        internal static readonly HashSet<GameObject> s_Instances = new HashSet<GameObject>();

        public static ResourceManager ResourceManager { get; } = new ResourceManager();

        public static IEnumerable<IResourceLocator> ResourceLocators { get { lock (s_Locators) return s_Locators.ToArray(); } }

        /// <summary>Not part of Unity: puts an asset in the catalogue under a key (a string, or an AssetReference's runtime key).</summary>
        public static void Register(object key, Object asset)
        {
            lock (s_Catalogue.m_Locations) s_Catalogue.m_Locations.Add(new Location(KeyOf(key), asset));
        }

        /// <summary>Not part of Unity: empties the catalogue and drops added locators; for tests.</summary>
        public static void Clear()
        {
            lock (s_Catalogue.m_Locations) s_Catalogue.m_Locations.Clear();
            lock (s_Locators) s_Locators.RemoveAll(l => l != s_Catalogue);
            s_Instances.Clear();
        }

        public static void AddResourceLocator(IResourceLocator locator)
        {
            lock (s_Locators) s_Locators.Add(locator);
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync() => Start(() => (IResourceLocator)s_Catalogue);

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => Start(() => Load<TObject>(key));

        /// <summary>Loads the assets of every key (keys that match nothing are skipped), calling callback on each.</summary>
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IEnumerable keys, Action<TObject> callback, MergeMode mode, bool releaseDependenciesOnFailure = true)
            => Start(() =>
            {
                var all = keys.Cast<object>().ToList();
                IList<TObject> assets = all.SelectMany(Find).OfType<TObject>().Distinct().ToList();
                if (all.Count > 0 && assets.Count == 0)
                    throw new Exception($"InvalidKeyException: No Location found for Keys={string.Join(", ", all.Select(KeyOf))}, Type={typeof(TObject)}");
                foreach (var asset in assets) callback?.Invoke(asset);
                return assets;
            });

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
            => Start(() =>
            {
                var instance = (GameObject)Object.Instantiate(Load<GameObject>(key), parent, instantiateInWorldSpace);
                s_Instances.Add(instance);
                return instance;
            });

        /// <summary>The key names a scene registered with Host.RegisterScene.</summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
            => Start(() => new SceneInstance(KeyOf(key) as string, loadMode, activateOnLoad));

        /// <summary>Destroys an instance that Addressables made and returns true; any other object is left alone.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance == null || !s_Instances.Remove(instance)) return false;
            Object.Destroy(instance);
            return true;
        }

        static AsyncOperationHandle<T> Start<T>(Func<T> work) => ResourceManager.StartOperation(new DeferredOperation<T>(work), default);

        static object KeyOf(object key) => key is AssetReference reference ? reference.RuntimeKey : key;

        static IEnumerable<Object> Find(object key)
        {
            key = KeyOf(key);
            if (key is Location location) return new[] { location.m_Asset };
            lock (s_Catalogue.m_Locations) return s_Catalogue.m_Locations.Where(l => Equals(l.m_Key, key)).Select(l => l.m_Asset).ToArray();
        }

        static TObject Load<TObject>(object key)
        {
            foreach (var asset in Find(key))
                if (asset is TObject found) return found;
            throw new Exception($"InvalidKeyException: No Location found for Key={KeyOf(key)}, Type={typeof(TObject)}");
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";
        AsyncOperationHandle m_Operation;

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid; }

        public virtual object RuntimeKey => m_AssetGUID;
        public AsyncOperationHandle OperationHandle => m_Operation;
        public bool IsValid() => m_Operation.IsValid();

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = handle;
            return handle;
        }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<IResourceLocation> AllLocations { get; }
    }
}
