// Stand-in for UnityEngine.GameObject written for this build: components, activation and its messages,
// scenes, tags and the hierarchy copy that Instantiate makes. An asset (Host.NewAsset) is in no scene
// and gets no messages, as a prefab asset in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal SceneData m_Scene;
        bool m_ActiveSelf = true;
        int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, SceneManager.ActiveSceneData) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, SceneData scene)
        {
            this.name = name;
            m_Scene = scene;
            m_Scene?.roots.Add(this);
            AddComponentInternal(typeof(Transform));
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)m_Components[0];
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (transform.parent == null ? m_Scene != null : transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get => m_Layer; set => m_Layer = value; }
        public Scene scene => transform.root.gameObject.m_Scene?.handle ?? default;
        internal bool IsAsset => transform.root.gameObject.m_Scene == null;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Host.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = AddComponentInternal(componentType);
            Host.ComponentAdded(c);
            return c;
        }

        internal Component AddComponentInternal(Type componentType)
        {
            if (componentType == typeof(Transform) && m_Components.Count > 0) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            c.name = name;
            SerializedCopy.FillNulls(c);
            if (c is Transform && m_Components.Count > 0)
            {
                // A RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                var old = (Transform)m_Components[0];
                ((Transform)c).TakePlaceOf(old);
                m_Components[0] = c;
                return c;
            }
            m_Components.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_Destroyed);
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component; }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_Components.Where(c => type.IsInstanceOfType(c) && !c.m_Destroyed).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        // The object itself is searched whether or not it is active; includeInactive governs its children.
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponent(type) ?? GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var result = new List<Component>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy && !go.IsAsset) return;
                result.AddRange(go.GetComponents(type));
                foreach (var child in go.transform.m_Children) Walk(child.gameObject);
            }
            Walk(this);
            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy || t.gameObject.IsAsset) result.AddRange(t.gameObject.GetComponents(type));
            return result.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb) any |= Host.Invoke(mb, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in GetComponentsInChildren<MonoBehaviour>(true)) Host.Invoke(c, methodName, parameter);
        }

        public static GameObject Find(string name) => SceneManager.AllLoadedObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) => SceneManager.AllLoadedObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        internal void MoveToScene(SceneData scene)
        {
            if (m_Scene == scene) return;
            bool was = activeInHierarchy;
            m_Scene?.roots.Remove(this);
            m_Scene = scene;
            m_Scene?.roots.Add(this);
            Host.ActivationChanged(this, was);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            bool was = activeInHierarchy;
            foreach (var c in m_Components.ToArray().Reverse()) Host.ComponentDestroying(c, was);
            foreach (var c in m_Components) c.m_Destroyed = true;
            m_Destroyed = true;
            transform.SetParentInternal(null);
            m_Scene?.roots.Remove(this);
        }

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldSpace, Action<Transform> place)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(GameObject from, GameObject to)>();
            GameObject Make(GameObject from, Transform toParent)
            {
                var to = new GameObject(from.name, (SceneData)null) { m_ActiveSelf = from.m_ActiveSelf, tag = from.tag, layer = from.layer, hideFlags = from.hideFlags };
                map[from] = to;
                for (int i = 0; i < from.m_Components.Count; i++)
                {
                    var fc = from.m_Components[i];
                    map[fc] = to.AddComponentInternal(fc.GetType());
                }
                pairs.Add((from, to));
                to.transform.SetParentInternal(toParent);
                foreach (var child in from.transform.m_Children) Make(child.gameObject, to.transform);
                return to;
            }
            var root = Make(source, null);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs)
                for (int i = 0; i < from.m_Components.Count; i++)
                {
                    SerializedCopy.CopyFields(from.m_Components[i], to.m_Components[i], map);
                    if (from.m_Components[i] is Behaviour fb) ((Behaviour)to.m_Components[i]).m_Enabled = fb.m_Enabled;
                }
            var rootTransform = root.transform;
            rootTransform.CopyLocal(source.transform);
            if (parent != null)
            {
                if (worldSpace) { var p = source.transform.position; var r = source.transform.rotation; rootTransform.SetParentInternal(parent); rootTransform.position = p; rootTransform.rotation = r; }
                else rootTransform.SetParentInternal(parent);
            }
            else { root.m_Scene = SceneManager.ActiveSceneData; root.m_Scene.roots.Add(root); }
            place?.Invoke(rootTransform);
            Host.HierarchyCreated(root);
            return root;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
