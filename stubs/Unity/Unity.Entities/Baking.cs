// Stands in for Unity (Unity.Entities: Baker, TransformUsageFlags) and, not a Unity API, SceneBaking: the
// conversion of a composed scene's authoring components into entities that Unity's SubScene import does.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>Which transform components a baked entity needs.</summary>
    [Flags]
    public enum TransformUsageFlags
    {
        None = 0,
        Renderable = 1,
        Dynamic = 2,
        WorldSpace = 4,
        NonUniformScale = 8,
        ManualOverride = 16
    }

    /// <summary>The non-generic part of every baker (how SceneBaking drives it).</summary>
    public abstract class IBaker
    {
        internal BakingContext context;
        internal GameObject current;

        internal abstract Type AuthoringType { get; }
        internal abstract void BakeComponent(Component authoring);
    }

    /// <summary>Turns one authoring component type into components on entities.</summary>
    public abstract class Baker<TAuthoring> : IBaker where TAuthoring : Component
    {
        internal override Type AuthoringType => typeof(TAuthoring);
        internal override void BakeComponent(Component authoring) => Bake((TAuthoring)authoring);

        public abstract void Bake(TAuthoring authoring);

        /// <summary>The primary entity of the GameObject being baked.</summary>
        public Entity GetEntity(TransformUsageFlags flags) => context.PrimaryEntity(current, flags);

        /// <summary>The primary entity of another GameObject; one outside the scene is baked as a prefab.</summary>
        public Entity GetEntity(GameObject gameObject, TransformUsageFlags flags) =>
            gameObject == null ? Entity.Null : context.PrimaryEntity(gameObject, flags);

        public Entity GetEntity(Component component, TransformUsageFlags flags) =>
            component == null ? Entity.Null : context.PrimaryEntity(component.gameObject, flags);

        public void AddComponent<T>(Entity entity, in T component) => context.Manager.AddComponentData(entity, component);

        public void AddComponent<T>(Entity entity) => context.Manager.AddComponent<T>(entity);

        /// <summary>Unity's bakers record into a command buffer, so this handle outlives later baker calls.</summary>
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct => new DynamicBuffer<T>(context.Manager.AddBuffer<T>(entity).raw);

        /// <summary>Registers a blob with the bake (nothing to own or deduplicate here).</summary>
        public void AddBlobAsset<T>(ref BlobAssetReference<T> blobAssetReference, out Hash128 objectHash) where T : struct
        {
            objectHash = default;
        }

        /// <summary>Re-bake dependency; baking runs once here, so nothing to track.</summary>
        public void DependsOn<T>(T dependency) where T : UnityEngine.Object { }
    }

    /// <summary>State of one SceneBaking.Bake call.</summary>
    internal sealed class BakingContext
    {
        public EntityManager Manager;
        public HashSet<GameObject> SceneObjects = new HashSet<GameObject>();
        public readonly Dictionary<GameObject, Entity> Primary = new Dictionary<GameObject, Entity>();
        public readonly Dictionary<GameObject, TransformUsageFlags> Usage = new Dictionary<GameObject, TransformUsageFlags>();

        /// <summary>Prefab roots baked so far (shared by every Bake call into the same world).</summary>
        public Dictionary<GameObject, Entity> Prefabs;
        public Dictionary<Type, List<Type>> Bakers;

        public Entity PrimaryEntity(GameObject go, TransformUsageFlags flags)
        {
            if (!Primary.ContainsKey(go) && !SceneObjects.Contains(go))
            {
                return SceneBaking.BakePrefab(this, go, flags);
            }
            Usage[go] = Usage.TryGetValue(go, out TransformUsageFlags old) ? old | flags : flags;
            return Primary[go];
        }
    }

    /// <summary>
    /// Not a Unity API: the start's entry point for what Unity's SubScene baking does. Runs every
    /// Baker&lt;T&gt; of the loaded assemblies over the authoring components of the given GameObjects
    /// and their children, one primary entity per GameObject, in the given world.
    /// </summary>
    public static class SceneBaking
    {
        private static readonly Dictionary<World, Dictionary<GameObject, Entity>> prefabsByWorld = new Dictionary<World, Dictionary<GameObject, Entity>>();

        /// <summary>Bakes the roots and their children into <paramref name="world"/>.</summary>
        public static void Bake(World world, IEnumerable<GameObject> roots)
        {
            foreach (World gone in prefabsByWorld.Keys.Where(w => !w.IsCreated).ToList())
            {
                prefabsByWorld.Remove(gone);
            }
            if (!prefabsByWorld.TryGetValue(world, out Dictionary<GameObject, Entity> prefabs))
            {
                prefabs = new Dictionary<GameObject, Entity>();
                prefabsByWorld[world] = prefabs;
            }
            var context = new BakingContext { Manager = world.EntityManager, Prefabs = prefabs, Bakers = FindBakers() };
            var objects = new List<GameObject>();
            foreach (GameObject root in roots)
            {
                Collect(root, objects);
            }
            context.SceneObjects = new HashSet<GameObject>(objects);
            BakeObjects(context, objects, false);
        }

        /// <summary>Bakes a GameObject outside the scene as a prefab (once per world) and returns its root entity.</summary>
        internal static Entity BakePrefab(BakingContext scene, GameObject prefab, TransformUsageFlags flags)
        {
            if (scene.Prefabs.TryGetValue(prefab, out Entity existing) && scene.Manager.Exists(existing))
            {
                return existing;
            }
            var objects = new List<GameObject>();
            Collect(prefab, objects);
            var context = new BakingContext { Manager = scene.Manager, Prefabs = scene.Prefabs, Bakers = scene.Bakers };
            context.SceneObjects = new HashSet<GameObject>(objects);
            foreach (GameObject go in objects)
            {
                context.Primary[go] = context.Manager.CreateEntity();
            }
            Entity root = context.Primary[prefab];
            scene.Prefabs[prefab] = root;
            context.Usage[prefab] = flags;
            BakeObjects(context, objects, true);
            DynamicBuffer<LinkedEntityGroup> group = context.Manager.AddBuffer<LinkedEntityGroup>(root);
            foreach (GameObject go in objects)
            {
                group.Add(new LinkedEntityGroup { Value = context.Primary[go] });
            }
            return root;
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            if (go == null)
            {
                return;
            }
            into.Add(go);
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i).gameObject, into);
            }
        }

        private static void BakeObjects(BakingContext context, List<GameObject> objects, bool asPrefab)
        {
            EntityManager em = context.Manager;
            foreach (GameObject go in objects)
            {
                if (!context.Primary.ContainsKey(go))
                {
                    context.Primary[go] = em.CreateEntity();
                }
            }
            foreach (GameObject go in objects)
            {
                foreach (Component component in go.Components.ToArray())
                {
                    if (component == null || !context.Bakers.TryGetValue(component.GetType(), out List<Type> bakerTypes))
                    {
                        continue;
                    }
                    foreach (Type bakerType in bakerTypes)
                    {
                        var baker = (IBaker)Activator.CreateInstance(bakerType, true);
                        baker.context = context;
                        baker.current = go;
                        try
                        {
                            baker.BakeComponent(component);
                        }
                        catch (Exception e)
                        {
                            UnityEngine.Debug.LogError($"[SceneBaking] {bakerType.Name} failed on '{go.name}': {e}");
                        }
                    }
                }
            }
            // A dynamic child keeps its parent dynamic too, so the hierarchy survives.
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                GameObject go = objects[i];
                Transform parent = go.transform.parent;
                if (parent != null && context.Primary.ContainsKey(parent.gameObject)
                    && context.Usage.TryGetValue(go, out TransformUsageFlags flags) && (flags & TransformUsageFlags.Dynamic) != 0)
                {
                    context.Usage[parent.gameObject] = (context.Usage.TryGetValue(parent.gameObject, out TransformUsageFlags p) ? p : 0) | TransformUsageFlags.Dynamic;
                }
            }
            foreach (GameObject go in objects)
            {
                Entity entity = context.Primary[go];
                AddTransform(context, go, entity);
                if (asPrefab)
                {
                    em.AddComponent<Prefab>(entity);
                }
                if (!go.activeInHierarchy)
                {
                    em.AddComponent<Disabled>(entity);
                }
            }
        }

        /// <summary>LocalTransform (+ Parent) and LocalToWorld as the usage flags ask; non-uniform scale goes to PostTransformMatrix.</summary>
        private static void AddTransform(BakingContext context, GameObject go, Entity entity)
        {
            EntityManager em = context.Manager;
            if (!context.Usage.TryGetValue(go, out TransformUsageFlags flags) || flags == TransformUsageFlags.None || (flags & TransformUsageFlags.ManualOverride) != 0)
            {
                return;
            }
            Transform t = go.transform;
            Transform parent = t.parent;
            bool dynamic = (flags & TransformUsageFlags.Dynamic) != 0;
            bool childOfDynamic = dynamic && (flags & TransformUsageFlags.WorldSpace) == 0 && parent != null
                && context.Primary.ContainsKey(parent.gameObject) && context.Usage.TryGetValue(parent.gameObject, out TransformUsageFlags pf)
                && (pf & TransformUsageFlags.Dynamic) != 0;
            float3 position = childOfDynamic ? (float3)t.localPosition : (float3)t.position;
            quaternion rotation = childOfDynamic ? (quaternion)t.localRotation : (quaternion)t.rotation;
            Vector3 scale = childOfDynamic ? t.localScale : t.lossyScale;
            bool uniform = Mathf.Approximately(scale.x, scale.y) && Mathf.Approximately(scale.x, scale.z);
            var local = LocalTransform.FromPositionRotationScale(position, rotation, uniform ? scale.x : 1f);
            float4x4 world = local.ToMatrix();
            if (!uniform)
            {
                var post = float4x4.Scale(scale.x, scale.y, scale.z);
                em.AddComponentData(entity, new PostTransformMatrix { Value = post });
                world = math.mul(world, post);
            }
            if (dynamic)
            {
                em.AddComponentData(entity, local);
            }
            if (childOfDynamic)
            {
                Entity parentEntity = context.Primary[parent.gameObject];
                em.AddComponentData(entity, new Parent { Value = parentEntity });
                if (em.HasComponent<LocalToWorld>(parentEntity))
                {
                    world = math.mul(em.GetComponentData<LocalToWorld>(parentEntity).Value, world);
                }
            }
            em.AddComponentData(entity, new LocalToWorld { Value = world });
        }

        /// <summary>Authoring type -> baker types (by full name), from the stand-in and the assemblies that reference it.</summary>
        private static Dictionary<Type, List<Type>> FindBakers()
        {
            var result = new Dictionary<Type, List<Type>>();
            foreach (Type[] types in DefaultWorldInitialization.TypesByAssembly())
            {
                foreach (Type type in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (type.IsAbstract || type.ContainsGenericParameters || !typeof(IBaker).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    var probe = (IBaker)Activator.CreateInstance(type, true);
                    if (!result.TryGetValue(probe.AuthoringType, out List<Type> list))
                    {
                        list = new List<Type>();
                        result[probe.AuthoringType] = list;
                    }
                    list.Add(type);
                }
            }
            return result;
        }
    }
}
