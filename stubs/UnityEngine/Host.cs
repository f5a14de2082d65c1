// Not part of Unity: the host side of this build's engine stand-in. It sends the messages (Awake,
// OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy...), runs coroutines, Invoke and deferred
// Destroy, and RunFrame() runs one frame. The start and the tests drive the game through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> s_Destroys = new List<(Object, float)>();
        static readonly List<(MonoBehaviour target, string method, float time, float repeat)> s_Invokes = new List<(MonoBehaviour, string, float, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
        static bool s_Booted, s_EndOfFrame;
        static readonly FrameContext s_Context = new FrameContext();

        // As the engine's main thread context: work posted from anywhere runs at the start of the next frame.
        sealed class FrameContext : System.Threading.SynchronizationContext
        {
            public override void Post(System.Threading.SendOrPostCallback d, object state) => BeforeFrame += () => d(state);
            public override void Send(System.Threading.SendOrPostCallback d, object state) => d(state);
        }

        /// <summary>Handlers added here run once, at the start of the next frame.</summary>
        public static event Action BeforeFrame;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods that come before the first scene, once.</summary>
        public static void Boot()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(s_Context);
            if (s_Booted) return;
            s_Booted = true;
            RunInitializeMethods(m => m != RuntimeInitializeLoadType.AfterSceneLoad);
            RunInitializeMethods(m => m == RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs one frame of deltaTime seconds (scaled by Time.timeScale for game time).</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Boot();
            System.Threading.SynchronizationContext.SetSynchronizationContext(s_Context);
            Time.Advance(deltaTime);
            // Taken atomically: Awaitable.MainThreadAsync adds handlers from worker threads.
            var before = System.Threading.Interlocked.Exchange(ref BeforeFrame, null);
            if (before != null)
                foreach (Action handler in before.GetInvocationList())
                    try { handler(); } catch (Exception e) { Debug.LogException(e); }
            foreach (var b in s_Behaviours.ToArray())
                if (!b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; Invoke(b, "Start", null); }
            Broadcast("FixedUpdate");
            Physics2D.Simulate();
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(false);
            Broadcast("LateUpdate");
            foreach (var camera in Object.FindObjectsOfType<Camera>().OrderBy(c => c.depth)) camera.RenderFrame();
            s_EndOfFrame = true;
            RunCoroutines(true);
            s_EndOfFrame = false;
            foreach (var d in s_Destroys.ToArray())
                if (d.time <= Time.time) { s_Destroys.Remove(d); d.obj.DestroyNow(); }
        }

        /// <summary>Runs frames until the condition holds; false if it still does not after maxFrames.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 1000, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                RunFrame(deltaTime);
            }
            return condition();
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) RunFrame(deltaTime); }

        /// <summary>Makes a prefab-like asset: in no scene, its components get no messages until it is instantiated.</summary>
        public static GameObject NewAsset(string name) => new GameObject(name, (SceneData)null);

        /// <summary>Registers a scene by name as a list of asset objects, copied into the scene when it loads.</summary>
        public static void RegisterScene(string name, params GameObject[] roots) => SceneManager.Register(name, roots);

        /// <summary>Destroys every loaded object and forgets queued work, leaving one empty scene; for tests.</summary>
        public static void Reset()
        {
            foreach (var go in SceneManager.AllLoadedObjects().Where(g => g.transform.parent == null).ToArray()) go.DestroyNow();
            s_Destroys.Clear(); s_Invokes.Clear(); s_Coroutines.Clear(); s_Behaviours.Clear();
            BeforeFrame = null;
            SceneManager.ResetScenes();
        }

        static void RunInitializeMethods(Func<RuntimeInitializeLoadType, bool> which)
        {
            foreach (var asm in Assemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && which(a.loadType) && !m.ContainsGenericParameters) m.Invoke(null, null);
                    }
            }
        }

        static IEnumerable<Assembly> Assemblies()
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            if (Assembly.GetEntryAssembly() != null) queue.Enqueue(Assembly.GetEntryAssembly());
            var self = typeof(Host).Assembly.GetName().Name;
            while (queue.Count > 0)
            {
                var asm = queue.Dequeue();
                if (!seen.Add(asm.FullName)) continue;
                var refs = asm.GetReferencedAssemblies();
                if (asm.GetName().Name == self || refs.Any(r => r.Name == self)) yield return asm;
                foreach (var r in refs)
                    if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && !r.Name.StartsWith("xunit"))
                        try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
            }
        }

        static void Broadcast(string message)
        {
            foreach (var b in s_Behaviours.ToArray())
                if (b.isActiveAndEnabled) Invoke(b, message, null);
        }

        /// <summary>Sends a message such as Unity does: any method of that name, private or public.</summary>
        internal static bool Invoke(object target, string message, object arg)
        {
            var m = FindMethod(target.GetType(), message, arg == null ? 0 : 1) ?? (arg == null ? null : FindMethod(target.GetType(), message, 0));
            if (m == null) return false;
            object result;
            try { result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return true; }
            if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            return true;
        }

        static MethodInfo FindMethod(Type type, string name, int args)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name, args), out var found)) return found;
                for (var t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args && !m.IsAbstract && !m.ContainsGenericParameters);
                return s_Methods[(type, name, args)] = found;
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                s_Behaviours.Add(mb);
                Invoke(mb, "Awake", null);
                if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled) Invoke(mb, "OnEnable", null);
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            Walk(go, now, true);
        }

        internal static void HierarchyCreated(GameObject root)
        {
            if (root.activeInHierarchy) Walk(root, true, true);
        }

        static void Walk(GameObject go, bool active, bool isRoot)
        {
            if (!isRoot && !go.activeSelf) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.m_Destroyed) continue;
                if (active) { if (go.activeInHierarchy) Activate(mb); }
                else if (mb.m_Awoken)
                {
                    if (mb.m_Enabled) Invoke(mb, "OnDisable", null);
                    mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.transform.m_Children.ToArray()) Walk(child.gameObject, active, false);
        }

        internal static void EnabledChanged(Behaviour b, bool wasActiveAndEnabled)
        {
            if (!(b is MonoBehaviour mb) || !mb.m_Awoken || b.isActiveAndEnabled == wasActiveAndEnabled) return;
            Invoke(mb, b.isActiveAndEnabled ? "OnEnable" : "OnDisable", null);
        }

        internal static void ComponentDestroying(Component c, bool wasActive)
        {
            // The engine destroys an animator's state behaviours with it.
            if (c is Animator animator) animator.DestroyBehaviours();
            if (!(c is MonoBehaviour mb) || !mb.m_Awoken) return;
            if (wasActive && mb.m_Enabled) Invoke(mb, "OnDisable", null);
            mb.StopAllCoroutines();
            Invoke(mb, "OnDestroy", null);
            s_Behaviours.Remove(mb);
            CancelInvoke(mb, null);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => s_Destroys.Add((obj, Time.time + delay));

        internal static void Schedule(MonoBehaviour target, string method, float time, float repeat) => s_Invokes.Add((target, method, Time.time + time, repeat));
        internal static void CancelInvoke(MonoBehaviour target, string method) => s_Invokes.RemoveAll(i => i.target == (object)target && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour target, string method) => s_Invokes.Any(i => i.target == (object)target && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var i in s_Invokes.ToArray())
            {
                if (i.time > Time.time || !s_Invokes.Remove(i)) continue;
                if (!i.target) continue;
                if (i.repeat >= 0) s_Invokes.Add((i.target, i.method, i.time + Math.Max(i.repeat, 0.0001f), i.repeat));
                if (i.target.isActiveAndEnabled || i.repeat < 0) Invoke(i.target, i.method, null);
            }
        }

        internal static void StepCoroutine(Coroutine c)
        {
            if (!s_Coroutines.Contains(c)) s_Coroutines.Add(c);
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Stop(); return; }
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { c.Stop(); return; }
                    continue;
                }
                c.m_Wait = top.Current;
                c.m_WaitFrame = Time.frameCount;
                c.m_WaitUntil = top.Current is WaitForSeconds ws ? Time.time + ws.m_Seconds : 0f;
                if (top.Current is IEnumerator nested && !(top.Current is Coroutine)) { c.m_Stack.Push(nested); continue; }
                return;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) { s_Coroutines.Remove(c); continue; }
                if (Ready(c, endOfFrame)) StepCoroutine(c);
            }
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.m_Wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= c.m_WaitUntil;
                case YieldInstruction y when y.KeepWaiting: return false;
                case YieldInstruction _: return !endOfFrame;
                default: return !endOfFrame && Time.frameCount > c.m_WaitFrame;
            }
        }

        internal static bool InEndOfFrame => s_EndOfFrame;
    }
}
