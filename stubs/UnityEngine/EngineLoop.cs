// The engine stand-in's player loop (not an engine name): it holds the scene and the prefabs,
// sends the MonoBehaviour messages, runs coroutines, invokes and physics steps, and advances Time.
// The host feeds it input, assets and webcams, runs it in real time and shuts it down; tests step
// it frame by frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> enabledNotified = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<Coroutine, int> lastAdvancedFrame = new Dictionary<Coroutine, int>();
        private static readonly List<(Object target, float due)> destroyQueue = new List<(Object, float)>();
        private static readonly HashSet<GameObject> prefabs = new HashSet<GameObject>();
        private static readonly List<(MonoBehaviour owner, string method, float due, float rate)> invokes = new List<(MonoBehaviour, string, float, float)>();
        private static bool startupMethodsRun;
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> messageCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        private static float fixedTimeAccumulator;
        private static volatile bool quitRequested;

        /// <summary>Runs at the start of every frame, before Start and Update (the host feeds input here).</summary>
        public static event Action FrameStarting;

        internal static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        internal static void RequestQuit() => quitRequested = true;

        /// <summary>Queues an action to run on the main thread at the start of the next frame.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>
        /// Takes a GameObject hierarchy out of the scene as a prefab: Find and the Find*ObjectsOfType
        /// calls do not see it, it gets no messages, and Instantiate copies it into the scene. Register
        /// the root before adding scripts to it or its children, so that none of them wakes up.
        /// </summary>
        public static GameObject RegisterPrefab(GameObject prefab)
        {
            prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>Makes an asset loadable with Resources.Load(path); a GameObject becomes a prefab.</summary>
        public static void RegisterResource(string path, Object asset)
        {
            if (asset is GameObject go) RegisterPrefab(go);
            Resources.registered[path] = asset;
        }

        /// <summary>Makes a scene loadable with SceneManager.LoadScene(name): build creates its objects.</summary>
        public static void RegisterScene(string name, Action build) => SceneManagement.SceneManager.registered[name] = build;

        /// <summary>Adds a camera to WebCamTexture.devices (a device stand-in calls this).</summary>
        public static void AddWebCamDevice(string name)
        {
            lock (WebCamTexture.registered) WebCamTexture.registered.Add(new WebCamDevice { name = name });
        }

        /// <summary>A key goes down: Input sees it from the start of the next frame.</summary>
        public static void KeyDown(KeyCode key) => Input.Queue(0, key, default, 0);

        /// <summary>A key comes up at the start of the next frame.</summary>
        public static void KeyUp(KeyCode key) => Input.Queue(1, key, default, 0);

        /// <summary>A mouse button is pressed at a screen point (pixels, origin bottom-left) at the start of the next frame.</summary>
        public static void MouseDown(Vector2 screenPosition, int button = 0) => Input.Queue(2, KeyCode.None, screenPosition, button);

        /// <summary>The host calls this at shutdown: OnApplicationQuit to every script, then PlayerPrefs are saved.</summary>
        public static void Shutdown()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.destroyed && awoken.Contains(mb)) SendMessage(mb, "OnApplicationQuit");
            }
            PlayerPrefs.Save();
        }

        /// <summary>Runs frames in real time until quit is requested or keepRunning says stop.</summary>
        public static void Run(Func<bool> keepRunning, int framesPerSecond = 60)
        {
            var clock = Stopwatch.StartNew();
            double last = 0, frame = 1.0 / framesPerSecond;
            while (!quitRequested && keepRunning())
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
                double wait = frame - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>Runs one frame of deltaTime seconds (unscaled).</summary>
        public static void Step(float deltaTime)
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (!startupMethodsRun) RunStartupMethods();
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.smoothDeltaTime = Time.frameCount == 1 ? Time.deltaTime : Time.smoothDeltaTime * 0.8f + Time.deltaTime * 0.2f;
            Time.time += Time.deltaTime;

            Application.FlushThreadedLog();
            while (posted.TryDequeue(out var action)) Guard(action);
            FrameStarting?.Invoke();
            Input.NextFrame();

            CallStarts();
            fixedTimeAccumulator += Time.deltaTime;
            while (Time.fixedDeltaTime > 0 && fixedTimeAccumulator >= Time.fixedDeltaTime)
            {
                fixedTimeAccumulator -= Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Broadcast("Update");
            RunInvokes();
            ResumeCoroutines(endOfFrame: false);
            Broadcast("LateUpdate");
            CheckVisibility();
            ResumeCoroutines(endOfFrame: true);
            ProcessDestroyQueue();
        }

        /// <summary>Destroys every object at once and resets time: a fresh, empty scene.</summary>
        public static void Reset()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // Scripts may create objects while they are torn down (a singleton looked up in
            // OnDisable): those go too.
            while (gameObjects.Any(go => !go.destroyed))
            {
                foreach (var go in gameObjects.ToArray())
                {
                    if (go.transform.parent == null && !go.destroyed) Guard(go.DestroyNow);
                }
            }
            prefabs.Clear();
            Resources.registered.Clear();
            invokes.Clear();
            Input.Reset();
            Physics.Reset();
            gameObjects.Clear();
            behaviours.Clear();
            awoken.Clear();
            enabledNotified.Clear();
            started.Clear();
            coroutines.Clear();
            lastAdvancedFrame.Clear();
            destroyQueue.Clear();
            while (posted.TryDequeue(out _)) { }
            Time.time = Time.deltaTime = Time.smoothDeltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            fixedTimeAccumulator = 0f;
            quitRequested = false;
            RunStartupMethods();
        }

        /// <summary>Runs the static methods marked [RuntimeInitializeOnLoadMethod], once per session.</summary>
        private static void RunStartupMethods()
        {
            startupMethodsRun = true;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(EngineLoop).Assembly.GetName().Name)))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                {
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && method.GetParameters().Length == 0) Guard(() => method.Invoke(null, null));
                }
            }
        }

        internal static void InvokeRepeating(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            invokes.Add((owner, methodName, Time.time + time, repeatRate));
        }

        /// <summary>Calls the methods named to InvokeRepeating that are due, on scaled time.</summary>
        private static void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var (owner, method, due, rate) = invokes[i];
                if (owner.destroyed) { invokes.RemoveAt(i--); continue; }
                if (due > Time.time || !owner.gameObject.activeInHierarchy) continue;
                invokes[i] = (owner, method, rate > 0f ? due + rate : float.MaxValue, rate);
                if (FindMessage(owner.GetType(), method, 0) == null) Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called.");
                else SendMessage(owner, method);
            }
        }

        /// <summary>Sends OnBecameInvisible when a renderer's bounds leave the main camera's view.</summary>
        private static void CheckVisibility()
        {
            var camera = Camera.main;
            foreach (Renderer renderer in FindComponents(typeof(Renderer), true).ToArray())
            {
                bool visible = renderer.enabled && renderer.gameObject.activeInHierarchy && camera != null && camera.Sees(renderer.bounds);
                if (renderer.wasVisible && !visible)
                {
                    foreach (var mb in renderer.GetComponents<MonoBehaviour>()) SendMessage(mb, "OnBecameInvisible");
                }
                renderer.wasVisible = visible;
            }
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static void Unregister(GameObject go) => gameObjects.Remove(go);

        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(g => !g.destroyed && !IsPrefabPart(g)).ToArray();

        internal static bool IsPrefabPart(GameObject go)
        {
            var root = go.transform;
            while (root.parent != null) root = root.parent;
            return prefabs.Contains(root.gameObject);
        }

        internal static IEnumerable<Component> FindComponents(Type type, bool includeInactive)
        {
            foreach (var go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (c.destroyed || !type.IsInstanceOfType(c)) continue;
                    if (!includeInactive && c is Behaviour b && !b.enabled) continue;
                    yield return c;
                }
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (c.gameObject.activeInHierarchy && !IsPrefabPart(c.gameObject)) Activate(c);
        }

        internal static void HierarchyActivationChanged(GameObject go, bool isActive)
        {
            if (IsPrefabPart(go)) return;
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (isActive) Activate(c);
                else Deactivate(c);
            }
            foreach (var child in go.transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf) HierarchyActivationChanged(child.gameObject, isActive);
            }
        }

        internal static void BehaviourEnabledChanged(Behaviour b)
        {
            if (!b.gameObject.activeInHierarchy || !awoken.Contains(b)) return;
            if (b.enabled) Activate(b);
            else Deactivate(b);
        }

        internal static void ComponentDestroyed(Component c)
        {
            if (c.gameObject.activeInHierarchy) Deactivate(c);
            if (awoken.Remove(c)) SendMessage(c, "OnDestroy");
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                behaviours.Remove(mb);
            }
            enabledNotified.Remove(c);
            started.Remove(c);
        }

        private static void Activate(Component c)
        {
            if (awoken.Add(c)) SendMessage(c, "Awake");
            if (c.destroyed || !(c is Behaviour b) || !b.enabled || !c.gameObject.activeInHierarchy) return;
            if (enabledNotified.Add(c)) SendMessage(c, "OnEnable");
        }

        private static void Deactivate(Component c)
        {
            if (enabledNotified.Remove(c)) SendMessage(c, "OnDisable");
            if (c is MonoBehaviour mb && !mb.gameObject.activeInHierarchy) StopAllCoroutines(mb);
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            destroyQueue.Add((target, Time.time + Math.Max(0f, delay)));
        }

        private static void ProcessDestroyQueue()
        {
            var due = destroyQueue.Where(d => d.due <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.due <= Time.time);
            foreach (var (target, _) in due)
            {
                if (!target.destroyed) Guard(target.DestroyNow);
            }
        }

        private static void CallStarts()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || started.Contains(mb) || !mb.isActiveAndEnabled || !awoken.Contains(mb)) continue;
                started.Add(mb);
                SendMessage(mb, "Start");
            }
        }

        private static void Broadcast(string message)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || !started.Contains(mb) || !mb.isActiveAndEnabled) continue;
                SendMessage(mb, message);
            }
        }

        /// <summary>
        /// Calls the most-derived declaration of a message method, whatever its access.
        /// </summary>
        internal static void SendMessage(Component c, string message, params object[] args)
        {
            var method = FindMessage(c.GetType(), message, args.Length);
            if (method == null) return;
            try
            {
                var result = method.Invoke(c, args);
                if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            if (messageCache.TryGetValue(key, out var cached)) return cached;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition);
                if (found != null) break;
            }
            messageCache[key] = found;
            return found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null) return;
            routine.finished = true;
            coroutines.Remove(routine);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.owner == (object)owner && c.routine == routine).ToArray()) StopCoroutine(owner, c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) StopCoroutine(owner, c);
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.finished || c.waitForEndOfFrame != endOfFrame) continue;
                if (!endOfFrame && lastAdvancedFrame.TryGetValue(c, out int frame) && frame == Time.frameCount) continue;
                if (c.waitFor != null)
                {
                    if (!c.waitFor.finished) continue;
                    c.waitFor = null;
                }
                if (c.waitUntilScaled >= 0f)
                {
                    if (Time.time < c.waitUntilScaled) continue;
                    c.waitUntilScaled = -1f;
                }
                c.waitForEndOfFrame = false;
                Advance(c);
            }
        }

        /// <summary>
        /// Runs a coroutine until it yields something that waits. A yielded enumerator (also a
        /// CustomYieldInstruction) runs nested, so hand-pumped enumerators stay plain.
        /// </summary>
        private static void Advance(Coroutine c)
        {
            lastAdvancedFrame[c] = Time.frameCount;
            while (!c.finished && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (c.finished) return;
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        return;
                    case WaitForSeconds wait:
                        c.waitUntilScaled = Time.time + wait.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.waitForEndOfFrame = true;
                        return;
                    case Coroutine other:
                        if (other.finished) continue;
                        c.waitFor = other;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
            c.finished = true;
            coroutines.Remove(c);
            lastAdvancedFrame.Remove(c);
        }

        private static void Guard(Action action)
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
    }
}
