// Stand-in for the engine's player loop: lifecycle calls, coroutines, the main-thread context, scene loading and
// the frame clock. The host (example/) registers scenes and runs it; tests step it frame by frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Player
    {
        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Player.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread) d(state);
                else
                {
                    using var doneEvent = new ManualResetEventSlim();
                    Player.Post(() => { try { d(state); } finally { doneEvent.Set(); } });
                    doneEvent.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private sealed class SceneLoad
        {
            public string Name;
            public AsyncOperation Operation;
        }

        private static readonly MainThreadContext context = new MainThreadContext();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methodCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static List<GameObject> liveObjects = new List<GameObject>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<SceneLoad> sceneLoads = new List<SceneLoad>();
        private static List<Component> deferredAwake;
        private static int assetDepth;
        private static bool initializedOnLoad;
        private static Thread mainThread;

        internal static bool QuitRequested;
        internal static string ActiveScene = "";

        /// <summary>Raised at the end of every frame, after destruction and scene loads.</summary>
        internal static event Action FrameEnded;

        internal static bool BuildingAsset => assetDepth > 0;

        /// <summary>Registers a scene by name; build makes its objects as the scene file would hold them.</summary>
        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>Builds a prefab: objects made inside build stay out of the world until instantiated.</summary>
        public static GameObject Prefab(Func<GameObject> build)
        {
            using (AsAsset()) return build();
        }

        internal static IDisposable AsAsset()
        {
            assetDepth++;
            return new Scope(() => assetDepth--);
        }

        private sealed class Scope : IDisposable
        {
            private readonly Action onDispose;
            public Scope(Action onDispose) => this.onDispose = onDispose;
            public void Dispose() => onDispose();
        }

        /// <summary>Runs the start-up methods once, then loads the first scene.</summary>
        public static void Start(string firstScene)
        {
            EnsureMainThread();
            if (!initializedOnLoad)
            {
                initializedOnLoad = true;
                // Every static method marked RuntimeInitializeOnLoadMethod runs here, before the
                // first scene is built, and the attribute's load type is never read. Unity runs
                // methods with the default AfterSceneLoad type only after the first scene's Awake
                // calls.
                RunInitializeOnLoadMethods();
            }
            Screen.Restore();
            LoadSceneNow(firstScene);
        }

        /// <summary>Destroys every object and clears loop state, for a fresh start in the same process.</summary>
        public static void Reset()
        {
            EnsureMainThread();
            foreach (var go in liveObjects.ToList()) DestroyNow(go);
            liveObjects = new List<GameObject>();
            destroyQueue.Clear();
            coroutines.Clear();
            sceneLoads.Clear();
            while (posted.TryDequeue(out _)) { }
            ActiveScene = "";
            QuitRequested = false;
            Application.OpenedUrls.Clear();
            Screen.Reset();
            Time.Reset();
        }

        /// <summary>The live loop: frames at about 60 a second until Application.Quit.</summary>
        public static void Run()
        {
            EnsureMainThread();
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Each frame's deltaTime is capped at 0.1 s, so a 0.5 s stall advances time by
                // only 0.1. Unity's own default cap, Time.maximumDeltaTime, is about 0.333 s.
                Frame((float)Math.Min(0.1, now - last));
                last = now;
                double spare = 1.0 / 60 - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
        }

        /// <summary>Queues an action for the main thread; it runs at the start of the next frame.</summary>
        internal static void Post(Action action) => posted.Enqueue(action);

        private static void EnsureMainThread()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Runs one frame; deltaTime defaults to a 60 Hz step.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            EnsureMainThread();
            Time.Advance(deltaTime);

            int count = posted.Count;
            for (int i = 0; i < count && posted.TryDequeue(out var action); i++) Safe(action);

            foreach (var b in Behaviours().Where(b => !b.started && b.onEnableCalled).ToList())
            {
                if (b.destroyed || !b.enabled) continue;
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in Behaviours().Where(b => b.started && b.onEnableCalled).ToList())
                if (!b.destroyed && b.enabled) Call(b, "Update");

            foreach (var c in coroutines.ToList()) Step(c);
            coroutines.RemoveAll(c => c.finished);

            foreach (var b in Behaviours().Where(b => b.started && b.onEnableCalled).ToList())
                if (!b.destroyed && b.enabled) Call(b, "LateUpdate");

            ProcessDestroyQueue();
            ProcessSceneLoads();
            FrameEnded?.Invoke();
        }

        internal static IEnumerable<GameObject> LiveObjects() => liveObjects.Where(g => !g.destroyed);

        internal static void Register(GameObject go)
        {
            go.live = true;
            liveObjects.Add(go);
        }

        private static IEnumerable<Behaviour> Behaviours()
        {
            return LiveObjects()
                .SelectMany(g => g.components.OfType<Behaviour>())
                .Where(b => b.awoken)
                .OrderBy(b => ExecutionOrder(b.GetType()));
        }

        private static int ExecutionOrder(Type type)
        {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return attr?.order ?? 0;
        }

        // ----- lifecycle -----

        /// <summary>Awake then OnEnable for each component; while a scene is being built they wait for the build to end.</summary>
        internal static void Awaken(List<Component> components)
        {
            if (deferredAwake != null)
            {
                deferredAwake.AddRange(components);
                return;
            }
            foreach (var c in components.OfType<Behaviour>().OrderBy(b => ExecutionOrder(b.GetType())).ToList())
            {
                if (c.destroyed || c.awoken) continue;
                Call(c, "Awake");
                c.awoken = true;
                if (c.enabled && !c.destroyed) CallEnable(c);
            }
        }

        internal static void CallEnable(Behaviour b)
        {
            b.onEnableCalled = true;
            Call(b, "OnEnable");
        }

        internal static void CallDisable(Behaviour b)
        {
            b.onEnableCalled = false;
            Call(b, "OnDisable");
        }

        internal static void Call(Component target, string method)
        {
            var m = FindMethod(target.GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (!methodCache.TryGetValue(type, out var methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                methodCache[type] = methods;
            }
            if (methods.TryGetValue(name, out var found)) return found;
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            methods[name] = found;
            return found;
        }

        internal static void CallOnEveryBehaviour(string method)
        {
            foreach (var b in Behaviours().ToList())
                if (!b.destroyed) Call(b, method);
        }

        private static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ----- destruction -----

        internal static void ScheduleDestroy(Object obj)
        {
            if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        private static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
                go.destroyed = true;
                go.transform.SetParent(null);
                liveObjects.Remove(go);
                return;
            }
            if (obj is Behaviour b && b.awoken)
            {
                if (b.onEnableCalled) CallDisable(b);
                obj.destroyed = true;
                Call(b, "OnDestroy");
            }
            obj.destroyed = true;
            foreach (var c in coroutines.Where(c => c.owner == obj)) c.stopped = true;
        }

        // ----- coroutines -----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        /// <summary>Runs the coroutine until its next wait; the innermost nested routine runs first.</summary>
        private static void Step(Coroutine c)
        {
            while (true)
            {
                if (c.finished) return;
                if (c.stopped || c.owner.destroyed)
                {
                    c.finished = true;
                    return;
                }
                if (c.waitingOn is AsyncOperation op && !op.isDone) return;
                if (c.waitingOn is Coroutine inner && !inner.finished) return;
                c.waitingOn = null;

                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.finished = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        c.finished = true;
                        return;
                    }
                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case AsyncOperation asyncOperation:
                        c.waitingOn = asyncOperation;
                        return;
                    case Coroutine other:
                        c.waitingOn = other;
                        return;
                    default:
                        return;
                }
            }
        }

        // ----- scenes -----

        internal static AsyncOperation RequestSceneLoad(string name, bool async)
        {
            if (!scenes.ContainsKey(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered");
                return null;
            }
            var op = new AsyncOperation();
            sceneLoads.Add(new SceneLoad { Name = name, Operation = op });
            if (!async) op.progressValue = 0.9f;
            return op;
        }

        private static void ProcessSceneLoads()
        {
            foreach (var load in sceneLoads.ToList())
            {
                var op = load.Operation;
                if (op.progressValue < 0.9f)
                {
                    // An async load gains a fixed 0.3 per frame instead of following real work.
                    // Starting from 0, it reads 0.3, then 0.6, then 0.9. On the next frame after
                    // that, if allowSceneActivation is set, the scene is built and done is set.
                    op.progressValue = Math.Min(0.9f, op.progressValue + 0.3f);
                    continue;
                }
                if (!op.allowSceneActivation) continue;
                sceneLoads.Remove(load);
                LoadSceneNow(load.Name);
                op.progressValue = 1f;
                op.done = true;
            }
        }

        private static void LoadSceneNow(string name)
        {
            foreach (var go in liveObjects.Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToList())
                DestroyNow(go);
            ActiveScene = name;
            deferredAwake = new List<Component>();
            try
            {
                scenes[name]();
            }
            finally
            {
                var woken = deferredAwake;
                deferredAwake = null;
                Awaken(woken);
            }
            SceneManager.RaiseSceneLoaded(new Scene(name));
        }

        private static void RunInitializeOnLoadMethods()
        {
            try
            {
                Assembly.Load("Game");
            }
            catch
            {
                // The game assembly is optional for a bare engine.
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine.CoreModule")) continue;
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var t in types)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null) continue;
                        try
                        {
                            m.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }
    }
}
