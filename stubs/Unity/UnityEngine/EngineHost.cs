// Stands in for the Unity engine's host: the player loop that a Unity player runs. Not a Unity API;
// the start (start/) and tests drive the stand-in through it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The stand-in's player loop: scenes registered by the start, frames stepped until Application.Quit.</summary>
    public static partial class EngineHost
    {
        /// <summary>Player-loop phases that engine packages (Entities) hook into.</summary>
        public enum Phase { Initialization, FixedUpdate, Update, PreLateUpdate, PostLateUpdate }

        /// <summary>Handle of the scene that holds DontDestroyOnLoad objects.</summary>
        internal const int DontDestroyOnLoadScene = 1;

        private sealed class SceneEntry
        {
            public string Name;
            public Action Compose;
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public MethodInfo Method;
            public double Due;
            public int Frame;
        }

        private sealed class PendingLoad
        {
            public AsyncOperation Operation;
            public int BuildIndex;
            public int RequestedFrame;
        }

        private static readonly List<SceneEntry> registeredScenes = new List<SceneEntry>();
        private static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<PendingLoad> pendingLoads = new List<PendingLoad>();
        private static readonly Dictionary<Phase, List<Action>> phaseCallbacks = new Dictionary<Phase, List<Action>>();
        private static readonly List<Action> shutdownCallbacks = new List<Action>();
        private static List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> initMethods;

        private static Stopwatch clock;
        private static double virtualClock;
        private static double lastFrameReal;
        private static double lastFrameStartReal;
        private static int nextSceneHandle = DontDestroyOnLoadScene + 1;
        private static bool booted;
        private static bool quitRequested;
        private static int requestedExitCode;

        /// <summary>When above 0, every frame advances the clocks by exactly this many seconds and the loop
        /// never sleeps (deterministic, fast tests). 0 means real time.</summary>
        public static float FixedFrameTime { get; set; }

        /// <summary>When set, Application.isBatchMode answers this instead of reading the command line.</summary>
        public static bool? BatchModeOverride { get; set; }

        /// <summary>When set, Application.persistentDataPath is this folder.</summary>
        public static string PersistentDataRoot { get; set; }

        /// <summary>When set, Application.dataPath is this folder.</summary>
        public static string DataPathOverride { get; set; }

        /// <summary>Company part of the default persistentDataPath.</summary>
        public static string CompanyName { get; set; } = "DefaultCompany";

        /// <summary>Product part of the default persistentDataPath and dataPath.</summary>
        public static string ProductName { get; set; } = "Game";

        /// <summary>Raised for every Debug.Log* line (any thread).</summary>
        public static event Action<string, LogType> LogReceived;

        /// <summary>True once Application.Quit went through (wantsToQuit did not cancel it).</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>The code given to Application.Quit.</summary>
        public static int ExitCode { get; private set; }

        /// <summary>True while a scene is being composed: Awake/OnEnable wait until the composition is done,
        /// so serialized fields set by the composer are in place first (as a loaded scene's are).</summary>
        internal static bool DeferLifeCycle { get; private set; }

        /// <summary>Handle of the scene new GameObjects go into.</summary>
        internal static int ActiveSceneHandle { get; private set; }

        /// <summary>Registers a scene; its build index is the registration order. A name already registered is replaced.</summary>
        public static void RegisterScene(string name, Action compose)
        {
            foreach (SceneEntry entry in registeredScenes)
            {
                if (entry.Name == name)
                {
                    entry.Compose = compose;
                    return;
                }
            }
            registeredScenes.Add(new SceneEntry { Name = name, Compose = compose });
        }

        /// <summary>Boots, loads the first scene and steps frames until Application.Quit; returns its exit code.</summary>
        public static int Run(string firstScene)
        {
            Boot();
            if (!LoadFirstScene(firstScene))
            {
                Shutdown();
                return 1;
            }
            ConsoleInput.StartIfAsked();
            while (!HasQuit)
            {
                ConsoleInput.Pump();
                Step();
            }
            int code = ExitCode;
            Shutdown();
            return code;
        }

        /// <summary>Starts the clocks and calls the RuntimeInitializeOnLoadMethod methods of the load types
        /// SubsystemRegistration, AfterAssembliesLoaded and BeforeSplashScreen.</summary>
        public static void Boot()
        {
            if (booted)
            {
                Shutdown();
            }
            booted = true;
            clock = Stopwatch.StartNew();
            virtualClock = 0d;
            lastFrameReal = 0d;
            lastFrameStartReal = 0d;
            scenes[DontDestroyOnLoadScene] = new SceneInfo(DontDestroyOnLoadScene, "DontDestroyOnLoad", -1) { Loaded = true };
            initMethods = FindInitMethods();
            RunInitMethods(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitMethods(RuntimeInitializeLoadType.BeforeSplashScreen);
        }

        /// <summary>Loads the first scene: BeforeSceneLoad methods, the scene's composition, Awake/OnEnable,
        /// then AfterSceneLoad methods. False (with an error) when no scene has that name.</summary>
        public static bool LoadFirstScene(string name)
        {
            int index = registeredScenes.FindIndex(e => e.Name == name);
            if (index < 0)
            {
                Debug.LogError("[EngineHost] No scene named '" + name + "' is registered.");
                return false;
            }
            SceneInfo info = NewScene(index);
            RunInitMethods(RuntimeInitializeLoadType.BeforeSceneLoad);
            Compose(info, index);
            RunInitMethods(RuntimeInitializeLoadType.AfterSceneLoad);
            lastFrameReal = ReadRealClock();
            return true;
        }

        /// <summary>Runs the given number of frames.</summary>
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        /// <summary>Runs one frame: clocks; Initialization callbacks; scene loads; fixed steps (FixedUpdate,
        /// FixedUpdate callbacks); Start; Update; coroutines; Update callbacks; LateUpdate; PreLateUpdate and
        /// PostLateUpdate callbacks; end-of-frame Destroy; quitting.</summary>
        public static void Step()
        {
            Pace();
            AdvanceClock();
            RunCallbacks(Phase.Initialization);
            ProcessSceneLoads();

            RunStarts();
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.frameTime + 1e-9 && Time.fixedDeltaTime > 0f)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    CallOnStarted(b => b.Messages.FixedUpdate);
                    RunCallbacks(Phase.FixedUpdate);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }

            RunStarts();
            CallOnStarted(b => b.Messages.Update);
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.Tick();
            }
            RunInvokes();
            RunCallbacks(Phase.Update);
            CallOnStarted(b => b.Messages.LateUpdate);
            RunCallbacks(Phase.PreLateUpdate);
            RunCallbacks(Phase.PostLateUpdate);
            ProcessDestroys();
            ProcessQuit();
        }

        /// <summary>Destroys every GameObject (OnDisable, OnDestroy), calls the shutdown callbacks and resets
        /// all engine state so that Boot can run again in this process. Registered scenes and host settings stay.</summary>
        public static void Shutdown()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (Object.IsAlive(go) && go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
            for (int i = shutdownCallbacks.Count - 1; i >= 0; i--)
            {
                Guard(shutdownCallbacks[i]);
            }
            shutdownCallbacks.Clear();
            phaseCallbacks.Clear();
            gameObjects.Clear();
            components.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            pendingLoads.Clear();
            scenes.Clear();
            initMethods = null;
            ActiveSceneHandle = 0;
            DeferLifeCycle = false;
            quitRequested = false;
            requestedExitCode = 0;
            HasQuit = false;
            ExitCode = 0;
            booted = false;
            Time.Reset();
            Application.Reset();
            Cursor.lockState = CursorLockMode.None;
            QualitySettings.vSyncCount = 0;
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            AudioListener.volume = 1f;
            AudioListener.pause = false;
        }

        /// <summary>Adds a callback run once a frame (FixedUpdate: once per fixed step) at the phase.</summary>
        public static void AddPhaseCallback(Phase phase, Action callback)
        {
            if (!phaseCallbacks.TryGetValue(phase, out List<Action> list))
            {
                list = new List<Action>();
                phaseCallbacks[phase] = list;
            }
            list.Add(callback);
        }

        /// <summary>Removes a callback added by AddPhaseCallback.</summary>
        public static void RemovePhaseCallback(Phase phase, Action callback)
        {
            if (phaseCallbacks.TryGetValue(phase, out List<Action> list))
            {
                list.Remove(callback);
            }
        }

        /// <summary>Adds a callback that Shutdown runs (last added, first run) before it resets the engine.</summary>
        public static void AddShutdownCallback(Action callback)
        {
            shutdownCallbacks.Add(callback);
        }

        /// <summary>Runs an action; an exception is logged and swallowed, as Unity does for script code.</summary>
        internal static void Guard(Action action)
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

        internal static void RaiseLog(string text, LogType kind)
        {
            LogReceived?.Invoke(text, kind);
        }

        /// <summary>Real seconds since Boot (the virtual clock when FixedFrameTime is set).</summary>
        internal static double ReadRealClock()
        {
            if (FixedFrameTime > 0f)
            {
                return virtualClock;
            }
            return clock != null ? clock.Elapsed.TotalSeconds : 0d;
        }

        internal static void RequestQuit(int exitCode)
        {
            quitRequested = true;
            requestedExitCode = exitCode;
        }

        private static void Pace()
        {
            int fps = Application.targetFrameRate;
            if (fps <= 0 || FixedFrameTime > 0f || clock == null)
            {
                return;
            }
            double due = lastFrameStartReal + 1d / fps;
            double now = clock.Elapsed.TotalSeconds;
            if (now < due)
            {
                Thread.Sleep(TimeSpan.FromSeconds(due - now));
            }
            lastFrameStartReal = clock.Elapsed.TotalSeconds;
        }

        private static void AdvanceClock()
        {
            if (FixedFrameTime > 0f)
            {
                virtualClock += FixedFrameTime;
            }
            double now = ReadRealClock();
            float unscaled = (float)(now - lastFrameReal);
            lastFrameReal = now;
            Time.frameCount++;
            Time.frameUnscaledDelta = unscaled;
            Time.frameUnscaledTime = now;
            float delta = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
            Time.frameDelta = delta;
            Time.frameTime += delta;
        }

        private static void RunCallbacks(Phase phase)
        {
            if (phaseCallbacks.TryGetValue(phase, out List<Action> list) && list.Count > 0)
            {
                foreach (Action callback in list.ToArray())
                {
                    Guard(callback);
                }
            }
        }

        /// <summary>Runs Start on every enabled, active behaviour that has not started yet (again while
        /// Start itself makes new ones).</summary>
        private static void RunStarts()
        {
            for (int round = 0; round < 8; round++)
            {
                bool any = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (!b.started && b.awoken && b.isActiveAndEnabled)
                    {
                        any = true;
                        b.RunStart();
                    }
                }
                if (!any)
                {
                    return;
                }
            }
        }

        private static void CallOnStarted(Func<MonoBehaviour, MethodInfo> message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled)
                {
                    MethodInfo m = message(b);
                    if (m != null)
                    {
                        b.Messages.Call(b, m);
                    }
                }
            }
        }

        private static void ProcessQuit()
        {
            if (!quitRequested || HasQuit)
            {
                return;
            }
            quitRequested = false;
            if (!Application.AskWantsToQuit())
            {
                return;
            }
            HasQuit = true;
            ExitCode = requestedExitCode;
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (Object.IsAlive(b) && b.awoken)
                {
                    b.Messages.Call(b, b.Messages.OnApplicationQuit);
                }
            }
        }

        // ---- Registries -------------------------------------------------------------------------

        /// <summary>
        /// Turns a GameObject built in code into a prefab asset, as a prefab file is in Unity: it leaves
        /// every scene (no life cycle, not found, kept across scene loads) and Instantiate makes live copies.
        /// </summary>
        public static void MakeAsset(GameObject root)
        {
            root.transform.SetParent(null, false);
            root.isAsset = true;
            root.sceneHandle = -1;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                gameObjects.Remove(t.gameObject);
                foreach (Component c in t.gameObject.Components)
                {
                    components.Remove(c);
                    if (c is MonoBehaviour mb)
                    {
                        behaviours.Remove(mb);
                    }
                }
            }
        }

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
        }

        internal static void Register(Component component)
        {
            components.Add(component);
            if (component is MonoBehaviour mb)
            {
                behaviours.Add(mb);
            }
        }

        internal static void AddInvoke(MonoBehaviour target, MethodInfo method, float delay)
        {
            invokes.Add(new PendingInvoke { Target = target, Method = method, Due = Time.timeAsDouble + delay, Frame = Time.frameCount });
        }

        /// <summary>Calls the Invoke requests that are due (made in an earlier frame); drops those of destroyed behaviours.</summary>
        private static void RunInvokes()
        {
            if (invokes.Count == 0)
            {
                return;
            }
            double now = Time.timeAsDouble;
            foreach (PendingInvoke invoke in invokes.ToArray())
            {
                if (!Object.IsAlive(invoke.Target))
                {
                    invokes.Remove(invoke);
                }
                else if (invoke.Due <= now && invoke.Frame < Time.frameCount)
                {
                    invokes.Remove(invoke);
                    invoke.Target.Messages.Call(invoke.Target, invoke.Method);
                }
            }
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
        }

        /// <summary>Live GameObjects or components of a type, in creation order; inactive ones only when asked.</summary>
        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                for (int i = 0; i < gameObjects.Count; i++)
                {
                    GameObject go = gameObjects[i];
                    if (Object.IsAlive(go) && (includeInactive || go.activeInHierarchy))
                    {
                        yield return go;
                    }
                }
                if (type == typeof(GameObject))
                {
                    yield break;
                }
            }
            for (int i = 0; i < components.Count; i++)
            {
                Component c = components[i];
                if (Object.IsAlive(c) && type.IsInstanceOfType(c) && c.owner != null && (includeInactive || c.owner.activeInHierarchy))
                {
                    yield return c;
                }
            }
        }

        /// <summary>The live root GameObjects of a scene, in creation order.</summary>
        internal static GameObject[] RootsOf(int sceneHandle)
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in gameObjects)
            {
                if (Object.IsAlive(go) && go.transform.parent == null && go.sceneHandle == sceneHandle)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }

        internal static SceneInfo FindScene(int handle)
        {
            return scenes.TryGetValue(handle, out SceneInfo info) ? info : null;
        }

        // ---- Destroy ----------------------------------------------------------------------------

        internal static void QueueDestroy(Object obj)
        {
            if (!Object.IsAlive(obj) || obj.destroyQueued)
            {
                return;
            }
            obj.destroyQueued = true;
            destroyQueue.Add(obj);
        }

        /// <summary>Runs the queued Destroy calls (and those their OnDestroy makes), then drops dead entries.</summary>
        private static void ProcessDestroys()
        {
            for (int round = 0; round < 16 && destroyQueue.Count > 0; round++)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
            Compact();
        }

        private static void Compact()
        {
            gameObjects.RemoveAll(g => g.destroyed);
            components.RemoveAll(c => c.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.Finished);
        }

        /// <summary>Destroys at once: a GameObject with its children, a component, or a plain object.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject '" + t.name + "' instead.");
                obj.destroyQueued = false;
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            DisableForDestroy(c);
            if (c.awoken)
            {
                Guard(c.EngineDestroy);
            }
            c.destroyed = true;
            c.owner?.Detach(c);
        }

        /// <summary>OnDisable (when OnEnable ran) and the end of the component's coroutines, before it is destroyed.</summary>
        private static void DisableForDestroy(Component c)
        {
            if (c is Behaviour b && b.enableCalled)
            {
                b.enableCalled = false;
                Guard(c.EngineDisable);
            }
            (c as MonoBehaviour)?.StopCoroutinesInternal();
        }

        private static void DestroyGameObject(GameObject root)
        {
            GameObject[] tree = Array.ConvertAll(root.GetComponentsInChildren<Transform>(true), t => t.gameObject);
            foreach (GameObject go in tree)
            {
                go.destroyQueued = true;
                foreach (Component c in go.Components.ToArray())
                {
                    DisableForDestroy(c);
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    if (c.awoken && !c.destroyed)
                    {
                        Guard(c.EngineDestroy);
                    }
                    c.destroyed = true;
                }
            }
            root.transform.DetachFromParent();
            foreach (GameObject go in tree)
            {
                go.destroyed = true;
            }
        }

        // ---- Scenes -----------------------------------------------------------------------------

        internal static int BuildIndexOf(string name)
        {
            return registeredScenes.FindIndex(e => e.Name == name);
        }

        /// <summary>Queues a scene switch by build index; null (with an error) when there is no such scene.</summary>
        internal static AsyncOperation QueueSceneLoad(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= registeredScenes.Count)
            {
                Debug.LogError("[SceneManager] Scene with build index " + buildIndex + " is not registered.");
                return null;
            }
            var op = new AsyncOperation();
            pendingLoads.Add(new PendingLoad { Operation = op, BuildIndex = buildIndex, RequestedFrame = Time.frameCount });
            return op;
        }

        private static void ProcessSceneLoads()
        {
            if (pendingLoads.Count == 0)
            {
                return;
            }
            PendingLoad load = pendingLoads[0];
            if (load.RequestedFrame >= Time.frameCount)
            {
                return;
            }
            if (load.Operation.progress < 0.9f)
            {
                load.Operation.progress = 0.9f;
            }
            if (!load.Operation.allowSceneActivation)
            {
                return;
            }
            pendingLoads.RemoveAt(0);
            SwitchTo(load.BuildIndex);
            load.Operation.Finish();
        }

        /// <summary>Destroys every root not kept by DontDestroyOnLoad, then composes the scene.</summary>
        private static void SwitchTo(int buildIndex)
        {
            foreach (SceneInfo old in scenes.Values.ToArray())
            {
                if (old.Handle == DontDestroyOnLoadScene || !old.Loaded)
                {
                    continue;
                }
                foreach (GameObject root in RootsOf(old.Handle))
                {
                    DestroyNow(root);
                }
                old.Loaded = false;
                scenes.Remove(old.Handle);
            }
            foreach (GameObject root in RootsOf(0))
            {
                DestroyNow(root);
            }
            Compact();
            SceneInfo info = NewScene(buildIndex);
            Compose(info, buildIndex);
        }

        private static SceneInfo NewScene(int buildIndex)
        {
            var info = new SceneInfo(nextSceneHandle++, registeredScenes[buildIndex].Name, buildIndex) { Loaded = true };
            scenes[info.Handle] = info;
            ActiveSceneHandle = info.Handle;
            foreach (GameObject go in gameObjects)
            {
                if (go.sceneHandle == 0 && go.transform.parent == null)
                {
                    go.sceneHandle = info.Handle;
                }
            }
            return info;
        }

        private static void Compose(SceneInfo info, int buildIndex)
        {
            DeferLifeCycle = true;
            try
            {
                registeredScenes[buildIndex].Compose?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                DeferLifeCycle = false;
            }
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (Object.IsAlive(go) && go.transform.parent == null)
                {
                    go.SyncHierarchy();
                }
            }
        }

        // ---- RuntimeInitializeOnLoadMethod ------------------------------------------------------

        private static void RunInitMethods(RuntimeInitializeLoadType loadType)
        {
            if (initMethods == null)
            {
                return;
            }
            foreach (KeyValuePair<MethodInfo, RuntimeInitializeLoadType> entry in initMethods)
            {
                if (entry.Value != loadType)
                {
                    continue;
                }
                try
                {
                    entry.Key.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>The stand-in's own methods first, then those of every loaded assembly that references it
        /// (the game assembly "Game" is loaded first when it sits beside the program).</summary>
        private static List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> FindInitMethods()
        {
            Assembly self = typeof(EngineHost).Assembly;
            string selfName = self.GetName().Name;
            LoadGameAssembly();
            var assemblies = new List<Assembly> { self };
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != self && !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == selfName))
                .OrderBy(a => a.FullName, StringComparer.Ordinal));
            var found = new List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>>();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && method.GetParameters().Length == 0)
                        {
                            found.Add(new KeyValuePair<MethodInfo, RuntimeInitializeLoadType>(method, attr.loadType));
                        }
                    }
                }
            }
            return found;
        }

        private static void LoadGameAssembly()
        {
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Game"))
            {
                return;
            }
            string path = Path.Combine(AppContext.BaseDirectory, "Game.dll");
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                Assembly.Load(new AssemblyName("Game"));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[EngineHost] Could not load Game.dll: " + e.Message);
            }
        }
    }
}
