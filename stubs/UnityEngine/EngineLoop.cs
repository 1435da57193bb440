// Stand-in for the Unity engine's player loop: the object registry, the life cycle messages
// (found by reflection like the engine), coroutines, Invoke, end-of-frame destroys, scene loads,
// and a SynchronizationContext that brings await continuations back to the next frame.
// The host and the tests drive it with Start/Tick; nothing here renders anything.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _startQueue = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<Object> _destroyQueue = new List<Object>();
        private static readonly List<(Object obj, float at)> _delayedDestroys = new List<(Object, float)>();
        private static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();
        private static readonly Dictionary<string, Action> _sceneBuilders = new Dictionary<string, Action>();
        private static readonly List<MonoBehaviour> _pendingBuild = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly EngineSyncContext _sync = new EngineSyncContext();
        private static Assembly[] _gameAssemblies = Array.Empty<Assembly>();
        private static string _pendingScene;
        private static readonly List<AsyncOperation> _pendingOps = new List<AsyncOperation>();
        private static bool _firstSceneLoaded;

        internal static bool CreatingAsset;
        internal static bool Building;
        internal static readonly SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad", -1);

        /// <summary>Hooks for the other stand-ins (networking, tweens): run each frame.</summary>
        internal static event Action BeforeUpdate;
        internal static event Action AfterUpdate;
        internal static event Action AfterLateUpdate;
        /// <summary>Raised by Reset so the other stand-ins drop their state.</summary>
        internal static event Action Resetting;

        public static bool QuitRequested { get; internal set; }
        /// <summary>Counts the starts (Reset calls): the stand-in stores reload their files on a new one.</summary>
        public static int Generation { get; private set; }
        public static string DataPath { get; private set; }
        public static bool InTick { get; private set; }

        private sealed class InvokeEntry { public MonoBehaviour Target; public string Method; public float At; public float Repeat; }

        // ---------------------------------------------------------------- host API

        /// <summary>Registers the code that builds a scene's root objects, by scene name.</summary>
        public static void RegisterScene(string sceneName, Action build) => _sceneBuilders[sceneName] = build;

        /// <summary>For scene builders: the serialized field stays empty (no scene placeholder), as the scene file leaves it.</summary>
        public static void LeaveUnassigned(Object target, string fieldName) => Placeholders.LeaveUnassigned(target, fieldName);

        /// <summary>Clears the world and points the data folder (PlayerPrefs, stand-in stores) at dataPath.</summary>
        public static void Reset(string dataPath)
        {
            SynchronizationContext.SetSynchronizationContext(_sync);
            foreach (var go in _objects.Where(g => g.transform.parent == null).ToArray())
            {
                try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
            }
            _objects.Clear(); _behaviours.Clear(); _startQueue.Clear(); _coroutines.Clear();
            _destroyQueue.Clear(); _delayedDestroys.Clear(); _invokes.Clear(); _pendingBuild.Clear(); _pendingOps.Clear();
            Placeholders.ClearUnassigned();
            _pendingScene = null; _firstSceneLoaded = false; QuitRequested = false; Building = false; CreatingAsset = false;
            _sync.Clear();
            DataPath = dataPath;
            Generation++;
            System.IO.Directory.CreateDirectory(dataPath);
            Time.Reset();
            PlayerPrefs.Load();
            Resources.ClearCache();
            InputSystem.InputState.Clear();
            SceneManager.ResetScenes();
            Application.Reset();
            Resetting?.Invoke();
        }

        /// <summary>Runs the RuntimeInitializeOnLoadMethod methods of the game's assemblies around loading the first scene.</summary>
        public static void Start(string firstScene, params Assembly[] gameAssemblies)
        {
            _gameAssemblies = gameAssemblies;
            foreach (var t in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                      RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunInitializers(t);
            LoadSceneNow(firstScene);
        }

        private static void RunInitializers(RuntimeInitializeLoadType type)
        {
            foreach (var asm in _gameAssemblies)
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != type || m.GetParameters().Length != 0) continue;
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    }
        }

        /// <summary>Runs one frame of deltaTime seconds (unscaled).</summary>
        public static void Tick(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(_sync);
            InTick = true;
            try
            {
                Time.Advance(deltaTime);
                _sync.Drain();
                RunStarts();
                BeforeUpdate?.Invoke();
                RunStarts();
                // There is no FixedUpdate or physics step: only Update and LateUpdate are sent,
                // and only to scripts whose Start has run.
                foreach (var b in _behaviours.ToArray())
                    if (b._started && b.isActiveAndEnabled) Send(b, "Update");
                RunInvokes();
                RunCoroutines(false);
                AfterUpdate?.Invoke();
                foreach (var b in _behaviours.ToArray())
                    if (b._started && b.isActiveAndEnabled) Send(b, "LateUpdate");
                AfterLateUpdate?.Invoke();
                // WaitForEndOfFrame coroutines resume here, after LateUpdate, with no rendering in
                // between.
                RunCoroutines(true);
                RunDestroys();
                if (_pendingScene != null)
                {
                    var s = _pendingScene; _pendingScene = null;
                    LoadSceneNow(s);
                }
                InputSystem.InputState.EndFrame();
            }
            finally { InTick = false; }
        }

        // ---------------------------------------------------------------- registry

        internal static void Register(GameObject go)
        {
            _objects.Add(go);
            go._scene = SceneManager.ActiveData;
        }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (var go in _objects.ToArray())
                if (!go._destroyed && !go.IsAsset) yield return go;
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform._children.ToArray())
                foreach (var g in Subtree(child.gameObject)) yield return g;
        }

        // ---------------------------------------------------------------- life cycle

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour b) || c.gameObject.IsAsset) return;
            _behaviours.Add(b);
            if (Building) { _pendingBuild.Add(b); return; }
            if (c.gameObject.activeInHierarchy) Wake(b);
        }

        /// <summary>Awake then OnEnable, as the engine does when a script becomes active.</summary>
        internal static void Wake(MonoBehaviour b)
        {
            if (!b._awoken)
            {
                b._awoken = true;
                Send(b, "Awake");
            }
            if (b.enabled && !b._destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }

        private static void Enable(MonoBehaviour b)
        {
            if (b._enabledCalled) return;
            b._enabledCalled = true;
            Send(b, "OnEnable");
            if (!b._started && !_startQueue.Contains(b)) _startQueue.Add(b);
        }

        private static void Disable(MonoBehaviour b)
        {
            if (!b._enabledCalled) return;
            b._enabledCalled = false;
            Send(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour beh)
        {
            if (!(beh is MonoBehaviour b) || !b._awoken || b._destroyed) return;
            if (b.enabled && b.gameObject.activeInHierarchy) Enable(b);
            else if (!b.enabled) Disable(b);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            if (go.IsAsset) return;
            foreach (var g in Subtree(go).ToArray())
            {
                if (g._destroyed) continue;
                foreach (var b in g._components.OfType<MonoBehaviour>().ToArray())
                {
                    if (b._destroyed || _pendingBuild.Contains(b)) continue;
                    if (nowActive)
                    {
                        if (g.activeInHierarchy) Wake(b);
                    }
                    else
                    {
                        Disable(b);
                        foreach (var co in b._coroutines.ToArray()) co.Stop();
                    }
                }
            }
        }

        private static void RunStarts()
        {
            while (_startQueue.Count > 0)
            {
                var batch = _startQueue.ToArray();
                _startQueue.Clear();
                foreach (var b in batch)
                {
                    if (b._started || b._destroyed || !b.isActiveAndEnabled) continue;
                    b._started = true;
                    var r = Send(b, "Start");
                    if (r is IEnumerator e && !b._destroyed && b.isActiveAndEnabled) b.StartCoroutine(e);
                }
            }
        }

        /// <summary>Calls a message method by name if the object's class (or a base class) declares it.</summary>
        internal static object Send(Object target, string message, object arg = null)
        {
            var m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            lock (_messageCache)
            {
                if (_messageCache.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                             .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethod);
                _messageCache[(type, name)] = found;
                return found;
            }
        }

        /// <summary>OnApplicationPause / OnApplicationQuit / OnApplicationFocus to every live script.</summary>
        internal static void Broadcast(string message, object arg = null)
        {
            foreach (var b in _behaviours.ToArray())
                if (!b._destroyed && b._awoken) Send(b, message, arg);
        }

        // ---------------------------------------------------------------- scenes

        internal static void RequestSceneLoad(string name, AsyncOperation op = null)
        {
            _pendingScene = name;
            if (op != null) _pendingOps.Add(op);
        }

        internal static void LoadSceneNow(string name)
        {
            var old = SceneManager.ActiveData;
            foreach (var go in _objects.Where(g => !g._destroyed && g.transform.parent == null && g._scene == old).ToArray())
                DestroyNow(go);
            _objects.RemoveAll(g => g._destroyed);
            if (old != null) { old.isLoaded = false; SceneManager.RaiseUnloaded(old); }

            var data = new SceneData(name, SceneManager.BuildIndexOf(name));
            SceneManager.SetActive(data);
            Building = true;
            _pendingBuild.Clear();
            try
            {
                if (_sceneBuilders.TryGetValue(name, out var build)) build();
                else Debug.LogWarning($"[Engine] No builder registered for scene '{name}'");
                for (int i = 0; i < _pendingBuild.Count; i++) Placeholders.Fill(_pendingBuild[i]);
            }
            catch (Exception e) { Debug.LogException(e); }
            finally { Building = false; }
            var pending = _pendingBuild.ToArray();
            _pendingBuild.Clear();
            Placeholders.ClearUnassigned();
            foreach (var b in pending)
                if (!b._destroyed && b.gameObject.activeInHierarchy) Wake(b);
            data.isLoaded = true;
            // Every pending AsyncOperation finishes with this load, whatever its
            // allowSceneActivation, so its progress jumps straight from 0 to 1.
            foreach (var op in _pendingOps.ToArray()) op.Complete();
            _pendingOps.Clear();
            SceneManager.RaiseLoaded(data);
            if (!_firstSceneLoaded)
            {
                _firstSceneLoaded = true;
                RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            }
        }

        // ---------------------------------------------------------------- destroy

        internal static void QueueDestroy(Object obj)
        {
            if (!_destroyQueue.Contains(obj)) _destroyQueue.Add(obj);
        }

        internal static void DestroyLater(Object obj, float seconds) => _delayedDestroys.Add((obj, Time.time + seconds));

        private static void RunDestroys()
        {
            for (int i = _delayedDestroys.Count - 1; i >= 0; i--)
                if (_delayedDestroys[i].at <= Time.time) { QueueDestroy(_delayedDestroys[i].obj); _delayedDestroys.RemoveAt(i); }
            while (_destroyQueue.Count > 0)
            {
                var batch = _destroyQueue.ToArray();
                _destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            _objects.RemoveAll(g => g._destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is GameObject go)
            {
                var all = Subtree(go).ToArray();
                var scripts = all.SelectMany(g => g._components.OfType<MonoBehaviour>()).Where(b => !b._destroyed).ToArray();
                if (!go.IsAsset)
                {
                    foreach (var b in scripts) { Disable(b); foreach (var co in b._coroutines.ToArray()) co.Stop(); }
                    foreach (var b in scripts) if (b._awoken) Send(b, "OnDestroy");
                }
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                foreach (var g in all)
                {
                    g._destroyed = true;
                    foreach (var c in g._components) c._destroyed = true;
                }
                foreach (var b in scripts) { _behaviours.Remove(b); _startQueue.Remove(b); }
                _invokes.RemoveAll(i => i.Target._destroyed);
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
                if (c is MonoBehaviour b && !c.gameObject.IsAsset)
                {
                    Disable(b);
                    foreach (var co in b._coroutines.ToArray()) co.Stop();
                    if (b._awoken) Send(b, "OnDestroy");
                    _behaviours.Remove(b); _startQueue.Remove(b);
                    _invokes.RemoveAll(i => i.Target == b);
                }
                c.gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else
            {
                if (obj is ScriptableObject) { Send(obj, "OnDisable"); Send(obj, "OnDestroy"); }
                obj._destroyed = true;
            }
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            owner._coroutines.Add(co);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void RemoveCoroutine(Coroutine co) => _coroutines.Remove(co);

        private static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Stop(); return; }
                if (co.Done) return;
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { co.Stop(); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Wait = y;
                co.WaitUntil = y is WaitForSeconds w ? Time.time + w.Seconds : 0f;
                return;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                var w = co.Wait;
                bool ready;
                // WaitForFixedUpdate, null and any other yielded value fall through to ready, so
                // they resume on the next frame's Update pass, where Unity resumes
                // WaitForFixedUpdate after a physics step.
                if (w is WaitForEndOfFrame) ready = endOfFrame;
                else if (endOfFrame) continue;
                else if (w is WaitForSeconds) ready = Time.time >= co.WaitUntil;
                else if (w is CustomYieldInstruction cy) ready = !cy.keepWaiting;
                else if (w is Coroutine other) ready = other.Done;
                else if (w is AsyncOperation op) ready = op.isDone;
                else ready = true;
                if (ready) Step(co);
            }
        }

        // ---------------------------------------------------------------- Invoke

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float delay, float repeat)
            => _invokes.Add(new InvokeEntry { Target = target, Method = method, At = Time.time + delay, Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour target, string method)
            => _invokes.RemoveAll(i => i.Target == target && (method == null || i.Method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method)
            => _invokes.Any(i => i.Target == target && i.Method == method);

        private static void RunInvokes()
        {
            foreach (var e in _invokes.ToArray())
            {
                if (e.At > Time.time || !_invokes.Contains(e)) continue;
                if (e.Repeat > 0) e.At += e.Repeat; else _invokes.Remove(e);
                if (!e.Target._destroyed) Send(e.Target, e.Method);
            }
        }

        // ---------------------------------------------------------------- synchronization context

        private sealed class EngineSyncContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Clear() { while (_queue.TryDequeue(out _)) { } }
            public void Drain()
            {
                int n = _queue.Count;
                for (int i = 0; i < n && _queue.TryDequeue(out var item); i++)
                {
                    try { item.cb(item.state); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal float WaitUntil;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Root = routine; Stack.Push(routine); }
        internal void Stop()
        {
            if (Done) return;
            Done = true;
            Owner._coroutines.Remove(this);
            EngineLoop.RemoveCoroutine(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private float _until = -1f;
        public WaitForSecondsRealtime(float time) { _seconds = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + _seconds;
                return Time.realtimeSinceStartup < _until;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// Only stored: false doesn't hold the load at 0.9 as it does in Unity.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }
}
