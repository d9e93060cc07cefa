// Stands in for UnityEngine.Object, Component, Behaviour, MonoBehaviour and GameObject (object model, life cycle, Instantiate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Base of every engine object: a name, an instance id, and "destroyed equals null".</summary>
    public partial class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId;
        private string objectName;

        /// <summary>Set once Destroy has taken effect; such an object then compares equal to null.</summary>
        internal bool destroyed;

        /// <summary>Set when Destroy was asked for, so a second Destroy is not queued again.</summary>
        internal bool destroyQueued;

        /// <summary>Makes an object with a fresh instance id.</summary>
        public Object()
        {
            instanceId = Interlocked.Increment(ref nextInstanceId);
        }

        /// <summary>The object's name (a component shares its GameObject's name).</summary>
        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        /// <summary>Editor flags; kept only.</summary>
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName()
        {
            return objectName ?? string.Empty;
        }

        internal virtual void SetName(string value)
        {
            objectName = value;
        }

        /// <summary>A number unique to this object in this process.</summary>
        internal int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>True when the object exists and has not been destroyed.</summary>
        internal static bool IsAlive(Object o)
        {
            return !(o is null) && !o.destroyed;
        }

        /// <summary>Equal when both are the same live object, or both are null or destroyed.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = IsAlive(a);
            bool bAlive = IsAlive(b);
            if (!aAlive || !bAlive)
            {
                return aAlive == bAlive && (!aAlive || ReferenceEquals(a, b));
            }
            return ReferenceEquals(a, b);
        }

        /// <summary>The opposite of ==.</summary>
        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>True when the object exists and has not been destroyed.</summary>
        public static implicit operator bool(Object o)
        {
            return IsAlive(o);
        }

        /// <summary>Same rule as ==.</summary>
        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && destroyed;
        }

        /// <summary>The instance id.</summary>
        public override int GetHashCode()
        {
            return instanceId;
        }

        /// <summary>"name (Type)".</summary>
        public override string ToString()
        {
            return destroyed ? "null" : GetName() + " (" + GetType().FullName + ")";
        }

        /// <summary>Destroys the object at the end of this frame.</summary>
        public static void Destroy(Object obj)
        {
            EngineHost.QueueDestroy(obj);
        }

        /// <summary>Keeps the object's root GameObject alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go))
            {
                return;
            }
            go.transform.root.gameObject.sceneHandle = EngineHost.DontDestroyOnLoadScene;
        }

        /// <summary>Some live object of type T in the loaded scenes (active GameObjects only), or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (Object o in EngineHost.LiveObjects(typeof(T), false))
            {
                return (T)o;
            }
            return null;
        }

        /// <summary>Every live object of type T in the loaded scenes (active GameObjects only).</summary>
        public static T[] FindObjectsByType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None);
        }

        /// <summary>Every live object of type T in the loaded scenes (active GameObjects only).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in EngineHost.LiveObjects(typeof(T), false))
            {
                found.Add((T)o);
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        /// <summary>A copy of the original (a GameObject with its children and components, a component's
        /// GameObject, or a plain object) placed under parent, keeping its local position.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, false, default(Vector3), default(Quaternion));
        }

        /// <summary>A copy at the given world position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)ObjectCloner.Clone(original, null, true, position, rotation);
        }

        /// <summary>A copy under parent at the given world position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, true, position, rotation);
        }

        /// <summary>A shallow copy of this object with a fresh instance id (Instantiate of a plain object).</summary>
        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            Unsafe.SetId(copy);
            return copy;
        }

        private static class Unsafe
        {
            private static readonly FieldInfo IdField = typeof(Object).GetField(nameof(instanceId), BindingFlags.Instance | BindingFlags.NonPublic);

            public static void SetId(Object copy)
            {
                IdField.SetValue(copy, Interlocked.Increment(ref nextInstanceId));
                copy.destroyed = false;
                copy.destroyQueued = false;
            }
        }
    }

    /// <summary>Whether FindObjectsByType sorts its answer.</summary>
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    /// <summary>A part attached to a GameObject.</summary>
    public partial class Component : Object
    {
        /// <summary>The GameObject this component is attached to (set by AddComponent).</summary>
        internal GameObject owner;

        /// <summary>True once Awake has run (the GameObject was active at least once).</summary>
        internal bool awoken;

        /// <summary>The GameObject this component is attached to.</summary>
        public GameObject gameObject => owner;

        /// <summary>The GameObject's Transform.</summary>
        public Transform transform => owner?.transform;

        internal override string GetName()
        {
            return owner != null ? owner.name : base.GetName();
        }

        internal override void SetName(string value)
        {
            if (owner != null)
            {
                owner.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        /// <summary>The first component of type T on the same GameObject, or null.</summary>
        public T GetComponent<T>()
        {
            return owner != null ? owner.GetComponent<T>() : default(T);
        }

        /// <summary>The first component of type T on this GameObject or its children (active ones only).</summary>
        public T GetComponentInChildren<T>()
        {
            return owner != null ? owner.GetComponentInChildren<T>() : default(T);
        }

        /// <summary>Every component of type T on this GameObject and its children (active ones only).</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return owner != null ? owner.GetComponentsInChildren<T>(false) : new T[0];
        }

        /// <summary>Every component of type T on this GameObject and its children.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner != null ? owner.GetComponentsInChildren<T>(includeInactive) : new T[0];
        }

        /// <summary>Runs when the GameObject is active for the first time (MonoBehaviour: Awake).</summary>
        internal virtual void EngineAwake()
        {
        }

        /// <summary>Runs when the component starts counting as enabled (MonoBehaviour: OnEnable).</summary>
        internal virtual void EngineEnable()
        {
        }

        /// <summary>Runs when the component stops counting as enabled (MonoBehaviour: OnDisable).</summary>
        internal virtual void EngineDisable()
        {
        }

        /// <summary>Runs when the component is destroyed after having woken (MonoBehaviour: OnDestroy).</summary>
        internal virtual void EngineDestroy()
        {
        }

        /// <summary>Whether the component's own switch is on (only Behaviours have one).</summary>
        internal virtual bool SelfEnabled => true;

        /// <summary>Brings the life cycle in line with the GameObject's state: Awake once it is active,
        /// OnEnable/OnDisable as it comes to count as enabled or not.</summary>
        internal void SyncLifeCycle()
        {
            if (destroyed || owner == null || EngineHost.DeferLifeCycle || owner.IsAsset)
            {
                return;
            }
            bool active = owner.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                EngineHost.Guard(EngineAwake);
                if (destroyed || owner == null)
                {
                    return;
                }
                active = owner.activeInHierarchy;
            }
            if (this is Behaviour behaviour)
            {
                bool shouldRun = active && behaviour.SelfEnabled && awoken;
                if (shouldRun && !behaviour.enableCalled)
                {
                    behaviour.enableCalled = true;
                    EngineHost.Guard(EngineEnable);
                }
                else if (!shouldRun && behaviour.enableCalled)
                {
                    behaviour.enableCalled = false;
                    EngineHost.Guard(EngineDisable);
                }
            }
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public partial class Behaviour : Component
    {
        private bool enabledValue = true;

        /// <summary>True while OnEnable has run and OnDisable has not yet followed.</summary>
        internal bool enableCalled;

        /// <summary>The component's own switch; changing it on an active GameObject runs OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                SyncLifeCycle();
            }
        }

        /// <summary>Sets the switch without running OnEnable/OnDisable (Instantiate, before waking).</summary>
        internal void SetEnabledSilently(bool value)
        {
            enabledValue = value;
        }

        /// <summary>Enabled and on an active GameObject.</summary>
        public bool isActiveAndEnabled => !destroyed && enabledValue && owner != null && owner.activeInHierarchy;

        internal override bool SelfEnabled => enabledValue;
    }

    /// <summary>A game script. Its messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate,
    /// OnDisable, OnDestroy, OnApplicationQuit), public or private, are found by reflection and called by EngineHost.</summary>
    public partial class MonoBehaviour : Behaviour
    {
        private MessageTable messages;

        /// <summary>True once Start has run.</summary>
        internal bool started;

        /// <summary>The coroutines this behaviour runs.</summary>
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal MessageTable Messages => messages ?? (messages = MessageTable.For(GetType()));

        /// <summary>Starts a coroutine: it runs to its first yield now and goes on in later frames.
        /// Null (with an error) when the GameObject is inactive.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("StartCoroutine: routine is null");
            }
            if (destroyed || owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            EngineHost.AddCoroutine(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        /// <summary>Calls the named parameterless method of this behaviour (any visibility) once time game
        /// seconds have passed, after a later frame's Update; dropped if the behaviour is destroyed first.</summary>
        public void Invoke(string methodName, float time)
        {
            MethodInfo method = MessageTable.Find(GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            EngineHost.AddInvoke(this, method, time);
        }

        /// <summary>Stops every coroutine of this behaviour (deactivation and destruction).</summary>
        internal void StopCoroutinesInternal()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.Stop();
            }
            coroutines.Clear();
        }

        internal override void EngineAwake()
        {
            Messages.Call(this, Messages.Awake);
        }

        internal override void EngineEnable()
        {
            Messages.Call(this, Messages.OnEnable);
        }

        internal override void EngineDisable()
        {
            Messages.Call(this, Messages.OnDisable);
        }

        internal override void EngineDestroy()
        {
            Messages.Call(this, Messages.OnDestroy);
        }

        /// <summary>Runs Start (a Start that returns IEnumerator runs as a coroutine).</summary>
        internal void RunStart()
        {
            started = true;
            MethodInfo start = Messages.Start;
            if (start == null)
            {
                return;
            }
            object result = Messages.Call(this, start);
            if (result is IEnumerator routine && !destroyed)
            {
                StartCoroutine(routine);
            }
        }
    }

    /// <summary>The message methods a MonoBehaviour type declares, found once per type by reflection.</summary>
    internal sealed class MessageTable
    {
        private static readonly Dictionary<Type, MessageTable> Cache = new Dictionary<Type, MessageTable>();

        public MethodInfo Awake;
        public MethodInfo OnEnable;
        public MethodInfo Start;
        public MethodInfo Update;
        public MethodInfo LateUpdate;
        public MethodInfo FixedUpdate;
        public MethodInfo OnDisable;
        public MethodInfo OnDestroy;
        public MethodInfo OnApplicationQuit;

        public static MessageTable For(Type type)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out MessageTable table))
                {
                    table = new MessageTable
                    {
                        Awake = Find(type, "Awake"),
                        OnEnable = Find(type, "OnEnable"),
                        Start = Find(type, "Start"),
                        Update = Find(type, "Update"),
                        LateUpdate = Find(type, "LateUpdate"),
                        FixedUpdate = Find(type, "FixedUpdate"),
                        OnDisable = Find(type, "OnDisable"),
                        OnDestroy = Find(type, "OnDestroy"),
                        OnApplicationQuit = Find(type, "OnApplicationQuit"),
                    };
                    Cache[type] = table;
                }
                return table;
            }
        }

        /// <summary>The most derived parameterless instance method of that name below MonoBehaviour.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>Calls the message; an exception is logged, as Unity does, and the loop goes on.</summary>
        public object Call(MonoBehaviour target, MethodInfo method)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }
    }
    /// <summary>An object in a scene: a Transform, components, an active switch, a layer.</summary>
    public sealed partial class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        /// <summary>The scene this GameObject belongs to when it is a root (children use their root's).</summary>
        internal int sceneHandle;

        /// <summary>Set on a prefab asset's root (EngineHost.MakeAsset): in no scene, no life cycle.</summary>
        internal bool isAsset;

        /// <summary>Whether the object belongs to a prefab asset rather than a scene.</summary>
        internal bool IsAsset => transform.root.gameObject.isAsset;

        /// <summary>Makes an active, empty GameObject in the active scene.</summary>
        public GameObject(string name)
        {
            SetName(name);
            sceneHandle = EngineHost.ActiveSceneHandle;
            var t = new Transform();
            t.owner = this;
            transform = t;
            components.Add(t);
            EngineHost.Register(this);
        }

        /// <summary>Its Transform.</summary>
        public Transform transform { get; private set; }

        /// <summary>The GameObject itself.</summary>
        public GameObject gameObject => this;

        /// <summary>The layer (0..31).</summary>
        public int layer { get; set; }

        /// <summary>The object's own active switch.</summary>
        public bool activeSelf => activeSelfValue;

        /// <summary>Active itself and all its parents.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfValue)
                    {
                        return false;
                    }
                }
                return !destroyed;
            }
        }

        /// <summary>The scene the object's root belongs to.</summary>
        public UnityEngine.SceneManagement.Scene scene => new UnityEngine.SceneManagement.Scene(transform.root.gameObject.sceneHandle);

        /// <summary>The attached components, Transform first.</summary>
        internal List<Component> Components => components;

        /// <summary>Switches the object on or off; OnEnable/OnDisable (and Awake on first activation) follow
        /// for it and its children, and coroutines stop when it goes inactive.</summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed)
            {
                return;
            }
            activeSelfValue = value;
            SyncHierarchy();
        }

        /// <summary>Runs the life cycle of this object and its children after a change of activity.</summary>
        internal void SyncHierarchy()
        {
            if (EngineHost.DeferLifeCycle)
            {
                return;
            }
            bool active = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                c.SyncLifeCycle();
                if (!active && c is MonoBehaviour mb)
                {
                    mb.StopCoroutinesInternal();
                }
            }
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transform.ChildrenSnapshot())
            {
                child.gameObject.SyncHierarchy();
            }
        }

        /// <summary>Adds a component of type T (and first any RequireComponent types it lacks).</summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component of the given type (and first any RequireComponent types it lacks).
        /// On an active object Awake and OnEnable run before this returns.</summary>
        internal Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type that can be added");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponentExact(componentType) != null)
            {
                Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because it already has one and does not allow multiple");
                return null;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { rc.m_Type0, rc.m_Type1 })
                {
                    if (required != null && GetComponentOf(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            return component;
        }

        /// <summary>Attaches a made component and wakes it if the object is active.</summary>
        internal void Attach(Component component)
        {
            AttachWithoutWaking(component);
            if (!EngineHost.DeferLifeCycle)
            {
                component.SyncLifeCycle();
            }
        }

        /// <summary>Attaches a component without running its life cycle (Instantiate wakes the whole tree after).</summary>
        internal void AttachWithoutWaking(Component component)
        {
            component.owner = this;
            components.Add(component);
            EngineHost.Register(component);
        }

        /// <summary>Takes a destroyed component off the object.</summary>
        internal void Detach(Component component)
        {
            components.Remove(component);
        }

        private Component GetComponentExact(Type type)
        {
            foreach (Component c in components)
            {
                if (c.GetType() == type && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        private object GetComponentOf(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>The first component of type T (a class or an interface), or null.</summary>
        public T GetComponent<T>()
        {
            object c = GetComponentOf(typeof(T));
            return c == null ? default(T) : (T)c;
        }

        /// <summary>The first component of type T on this object or its children (active ones only).</summary>
        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>Every component of type T on this object and its active children, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        /// <summary>Every component of type T on this object and its children, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy))
            {
                return;
            }
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in transform.ChildrenSnapshot())
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }
    }
    /// <summary>Instantiate's copying: a GameObject tree with its components. Game scripts get their
    /// serialized fields (public or [SerializeField], not [NonSerialized]) copied, lists, arrays and
    /// [Serializable] classes deeply, other fields keep their initial values; the stand-in's own components
    /// are copied field by field. References to objects inside the copied tree point to the copies.</summary>
    internal static class ObjectCloner
    {
        private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static Object Clone(Object original, Transform parent, bool placeInWorld, Vector3 position, Quaternion rotation)
        {
            if (!Object.IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                return original.CloneShallow();
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copyRoot = CopyTree(sourceRoot, map, pairs);
            copyRoot.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, map);
            }

            copyRoot.transform.SetParent(parent, false);
            if (placeInWorld)
            {
                copyRoot.transform.position = position;
                copyRoot.transform.rotation = rotation;
            }
            copyRoot.SyncHierarchy();
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            bool defer = EngineHost.DeferLifeCycle;
            var copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyLocal(source.transform);
            foreach (Component c in source.Components)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = made;
                pairs.Add(new KeyValuePair<Component, Component>(c, made));
            }
            foreach (Transform child in source.transform.ChildrenSnapshot())
            {
                if (child.gameObject.destroyed)
                {
                    continue;
                }
                GameObject childCopy = CopyTree(child.gameObject, map, pairs);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>Copies the fields, then attaches the copy without waking it (the caller wakes the tree).</summary>
        private static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engineLevel = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(FieldFlags))
                {
                    if (f.IsInitOnly || f.IsLiteral)
                    {
                        continue;
                    }
                    if (engineLevel)
                    {
                        f.SetValue(copy, Remap(f.GetValue(source), map));
                    }
                    else if (IsSerialized(f))
                    {
                        f.SetValue(copy, DeepCopy(f.GetValue(source), map, 0));
                    }
                }
            }
            if (source is Behaviour sb && copy is Behaviour cb)
            {
                cb.SetEnabledSilently(sb.enabled);
            }
            GameObject owner = (GameObject)map[source.gameObject];
            owner.AttachWithoutWaking(copy);
        }

        /// <summary>A component type of the stand-in itself (copied field by field), not a game script.</summary>
        private static bool IsEngineType(Type t)
        {
            return t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("Unity", StringComparison.Ordinal);
        }

        /// <summary>Unity's serialization rule for a field: not static or [NonSerialized]; public or [SerializeField].</summary>
        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsNotSerialized)
            {
                return false;
            }
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object mapped))
            {
                return mapped;
            }
            return value;
        }

        private static object DeepCopy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || depth > 10)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(DeepCopy(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)value;
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in source)
                {
                    copy.Add(DeepCopy(item, map, depth + 1));
                }
                return copy;
            }
            if (type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(FieldFlags))
                    {
                        if (!f.IsStatic)
                        {
                            f.SetValue(copy, IsSerialized(f) ? DeepCopy(f.GetValue(value), map, depth + 1) : f.GetValue(value));
                        }
                    }
                }
                return copy;
            }
            return value;
        }
    }
}
