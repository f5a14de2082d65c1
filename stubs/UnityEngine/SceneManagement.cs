// Stand-in for UnityEngine.SceneManagement written for this build: a scene is a named list of objects.
// Scenes are registered by the host (Host.RegisterScene) as asset objects copied in when they load;
// a single-mode load destroys every object of the loaded scenes but those kept by DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int s_NextHandle;
        public readonly List<GameObject> roots = new List<GameObject>();
        public readonly string name;
        public readonly int buildIndex;
        public readonly Scene handle;
        public bool loaded = true;
        public SceneData(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; handle = new Scene(++s_NextHandle); }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => SceneManager.Find(m_Handle);
        public int handle => m_Handle;
        public string name => Data?.name;
        public string path => Data == null ? null : "Assets/Scenes/" + Data.name + ".unity";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null;
        public int rootCount => Data?.roots.Count ?? 0;
        public GameObject[] GetRootGameObjects() => Data?.roots.ToArray() ?? new GameObject[0];
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, (int index, GameObject[] roots)> s_Registered = new Dictionary<string, (int, GameObject[])>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static SceneData s_Active, s_DontDestroy;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();

        internal static SceneData ActiveSceneData => s_Active;
        internal static SceneData DontDestroyOnLoadScene => s_DontDestroy;
        internal static SceneData Find(int handle) => s_Loaded.FirstOrDefault(s => s.handle.handle == handle) ?? (s_DontDestroy.handle.handle == handle ? s_DontDestroy : null);

        internal static void ResetScenes()
        {
            s_Loaded.Clear();
            s_Active = new SceneData("Main", 0);
            s_Loaded.Add(s_Active);
            s_DontDestroy = new SceneData("DontDestroyOnLoad", -1);
        }

        internal static void Register(string name, GameObject[] roots) => s_Registered[name] = (s_Registered.Count + 1, roots);

        internal static IEnumerable<GameObject> AllLoadedObjects()
        {
            IEnumerable<GameObject> Walk(GameObject go) => new[] { go }.Concat(go.transform.m_Children.SelectMany(c => Walk(c.gameObject)));
            return s_Loaded.Concat(new[] { s_DontDestroy }).SelectMany(s => s.roots.ToArray()).SelectMany(Walk).ToList();
        }

        public static int sceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings => s_Registered.Count + 1;
        public static Scene GetActiveScene() => s_Active.handle;
        public static bool SetActiveScene(Scene scene)
        {
            var data = scene.Data;
            if (data == null || data == s_DontDestroy) return false;
            var old = s_Active.handle;
            s_Active = data;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => s_Loaded[index].handle;
        public static Scene GetSceneByName(string name) => s_Loaded.FirstOrDefault(s => s.name == name)?.handle ?? default;
        public static Scene CreateScene(string sceneName)
        {
            var data = new SceneData(sceneName, -1);
            s_Loaded.Add(data);
            return data.handle;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.MoveToScene(scene.Data);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            Host.BeforeFrame += () => { Load(sceneName, mode); op.Complete(); };
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            Host.BeforeFrame += () => { Unload(scene.Data); op.Complete(); };
            return op;
        }

        static string NameOf(int index) => s_Registered.FirstOrDefault(r => r.Value.index == index).Key;

        /// <summary>Loads a registered scene now; Addressables and the async forms call this on a later frame.</summary>
        internal static Scene Load(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || !s_Registered.TryGetValue(sceneName, out var entry))
                throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
            if (mode == LoadSceneMode.Single)
                foreach (var s in s_Loaded.ToArray()) Unload(s);
            var data = new SceneData(sceneName, entry.index);
            s_Loaded.Add(data);
            var previous = s_Active;
            if (mode == LoadSceneMode.Single || s_Active == null) s_Active = data;
            var roots = new List<GameObject>();
            foreach (var template in entry.roots)
            {
                var go = (GameObject)Object.Instantiate(template, (Transform)null, false);
                go.name = template.name;
                go.MoveToScene(data);
            }
            sceneLoaded?.Invoke(data.handle, mode);
            if (previous != s_Active) activeSceneChanged?.Invoke(previous?.handle ?? default, s_Active.handle);
            return data.handle;
        }

        internal static void Unload(SceneData scene)
        {
            if (scene == null || !s_Loaded.Remove(scene)) return;
            scene.loaded = false;
            foreach (var go in scene.roots.ToArray()) go.DestroyNow();
            if (s_Active == scene) s_Active = s_Loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(scene.handle);
        }
    }
}
