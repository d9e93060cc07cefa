/*
 * Draws rising ember dots as UI Toolkit elements over living units that have an active
 * damage-over-time status effect. When a camera, the default world and an attached panel all
 * exist, Update queries units that have status buffers, transforms and health. It builds up a
 * fractional spawn budget for each burning entity, spawns particles up to a global cap, then ages
 * each live particle, projects it to panel coordinates and styles its dot. Retired particles hide
 * their element and wait on a stack, so new elements are made only when that pool is empty.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UIElements;
using static Unity.Mathematics.math;
using Random = UnityEngine.Random;

public class BurnFx
{
    /// <summary>
    /// Spawning stops at this many live particles, and any unspent budget stays in carry.
    /// </summary>
    const int MaxParticles = 240;
    const float SpawnPerSecond = 9;
    const float RiseSpeed = 1.1f;
    const float SwayAmplitude = 0.32f;
    static readonly Color Orange = new(1f, 0.55f, 0.16f);
    static readonly Color Yellow = new(1f, 0.88f, 0.45f);

    /// <summary>
    /// The Element is created once and kept across reuse, and the other fields are reset by Spawn.
    /// </summary>
    sealed class Particle
    {
        public VisualElement Element;
        public Vector3 Start;
        public Vector3 Velocity;
        public Vector3 Side;
        public float Age;
        public float Life;
        public float Size;
        public float Phase;
    }

    readonly VisualElement layer;
    EntityQuery query;
    World queryWorld;
    readonly List<Particle> live = new();
    readonly Stack<Particle> spare = new();
    /// <summary>
    /// Spawn budget kept between frames for each entity, so 9 per second at 60 fps (0.15 per frame)
    /// still gives about one particle every seventh frame.
    /// </summary>
    readonly Dictionary<Entity, float> carry = new();
    /// <summary>
    /// Scratch list of carry keys not seen burning this frame, which are removed after the chunk
    /// loop.
    /// </summary>
    readonly List<Entity> stale = new();

    public BurnFx(VisualElement hudRoot)
    {
        // Ignoring picking keeps the overlay from taking pointer input, and inserting at index 0
        // draws it beneath the other HUD children.
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        layer.style.visibility = Visibility.Visible;
        hudRoot.Insert(0, layer);
    }

    public void Update(Camera camera)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        // With nothing to project onto, every live particle is retired, but carry is kept.
        if (camera == null || world == null || !world.IsCreated || layer.panel == null)
        {
            Clear();
            return;
        }

        EntityManager manager = world.EntityManager;
        // When the default world changes, the query is rebuilt and carry is emptied, because its
        // entity keys belong to the old world.
        if (!ReferenceEquals(queryWorld, world) || !queryWorld.IsCreated)
        {
            query = manager.CreateEntityQuery(
                ComponentType.ReadOnly<ActiveStatusEffect>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>());
            queryWorld = world;
            Clear(); carry.Clear();
        }

        // Unscaled time keeps embers moving during pauses, and the 0.1 s clamp stops a hitch from
        // causing a burst or a jump.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        Vector3 right = camera.transform.right;

        stale.Clear();
        foreach (Entity e in carry.Keys) stale.Add(e);

        BufferTypeHandle<ActiveStatusEffect> statusHandle = manager.GetBufferTypeHandle<ActiveStatusEffect>(true);
        ComponentTypeHandle<LocalTransform> transformHandle = manager.GetComponentTypeHandle<LocalTransform>(true);
        ComponentTypeHandle<UnitHealth> healthHandle = manager.GetComponentTypeHandle<UnitHealth>(true);
        EntityTypeHandle entityHandle = manager.GetEntityTypeHandle();

        using (NativeArray<ArchetypeChunk> chunks = query.ToArchetypeChunkArray(Allocator.Temp))
        for (int c = 0; c < chunks.Length; c++)
        {
            ArchetypeChunk chunk = chunks[c];
            BufferAccessor<ActiveStatusEffect> statuses = chunk.GetBufferAccessor(ref statusHandle);
            NativeArray<LocalTransform> transforms = chunk.GetNativeArray(ref transformHandle);
            NativeArray<UnitHealth> healths = chunk.GetNativeArray(ref healthHandle);
            NativeArray<Entity> entities = chunk.GetNativeArray(entityHandle);
            for (int i = 0; i < chunk.Count; i++)
            {
                // A dead unit is skipped, so its carry entry stays stale and is dropped.
                if (healths[i].IsDead) continue;

                DynamicBuffer<ActiveStatusEffect> buffer = statuses[i];
                bool burning = false;
                for (int e = 0; e < buffer.Length; e++)
                    if (buffer[e].Type == StatusEffectType.DamageOverTime && buffer[e].TimeRemaining.Raw > 0)
                    { burning = true; break; }
                if (!burning) continue;

                stale.Remove(entities[i]);
                carry.TryGetValue(entities[i], out float spawn);
                spawn += dt * SpawnPerSecond;
                // Example: a budget of 0.95 plus 0.15 gives 1.10, which spawns one particle and
                // leaves 0.10.
                for (; spawn >= 1f && live.Count < MaxParticles; spawn -= 1f)
                    Spawn(transforms[i].Position, right);
                // The cap of 2 stops an entity held back by MaxParticles from banking a large
                // burst.
                carry[entities[i]] = Mathf.Min(spawn, 2f);
            }
        }

        foreach (Entity e in stale) carry.Remove(e);

        // The loop runs backwards so that RemoveAt in Retire does not skip the next particle.
        for (int i = live.Count - 1; i >= 0; i--)
        {
            Particle p = live[i];
            p.Age += dt;
            if (p.Age >= p.Life) { Retire(i); continue; }

            float along = p.Age / p.Life;
            // The particle rises in a straight line and sways along the camera's right vector from
            // spawn time, making one full sine cycle over its life.
            Vector3 world_ = p.Start + p.Velocity * p.Age +
                             p.Side * (SwayAmplitude * Mathf.Sin(p.Phase + along * Mathf.PI * 2f));
            Vector3 at = camera.WorldToScreenPoint(world_);
            // A point behind the camera is hidden but keeps aging.
            if (at.z <= 0f) { p.Element.style.display = DisplayStyle.None; continue; }

            // Screen y starts at the bottom and panel y at the top, so y is flipped before
            // conversion.
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(at.x, Screen.height - at.y));
            // At half its life a dot is 75% of its size and has opacity 0.25.
            float size = p.Size * (1f - 0.5f * along);
            p.Element.style.display = DisplayStyle.Flex;
            p.Element.style.width = p.Element.style.height = size;
            p.Element.style.left = panel.x - size * 0.5f;
            p.Element.style.top = panel.y - size * 0.5f;
            p.Element.style.opacity = (1f - along) * (1f - along);
        }
    }

    void Spawn(float3 at, Vector3 side)
    {
        Particle p = spare.Count > 0 ? spare.Pop() : NewParticle();
        p.Age = 0f;
        p.Life = Random.Range(1f, 1.8f);
        p.Size = Random.Range(3f, 6f);
        p.Side = side;
        p.Phase = Random.Range(0f, Mathf.PI * 2f);
        // The start point is offset up to 0.5 sideways and 0.2 to 1.3 above the unit.
        p.Start = new Vector3(at.x + Random.Range(-0.5f, 0.5f), at.y + Random.Range(0.2f, 1.3f), at.z + Random.Range(-0.5f, 0.5f));
        p.Velocity = new Vector3(0f, RiseSpeed * Random.Range(0.7f, 1.3f), 0f);
        p.Element.style.backgroundColor = Random.value < 0.35f ? Yellow : Orange;
        // The dot stays hidden until the aging loop positions it.
        p.Element.style.display = DisplayStyle.None;
        live.Add(p);
    }

    Particle NewParticle()
    {
        VisualElement dot = new() { pickingMode = PickingMode.Ignore };
        dot.style.position = Position.Absolute;
        // A radius of 4 on dots 3 to 6 pixels wide makes them round.
        dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius = dot.style.borderBottomLeftRadius = dot.style.borderBottomRightRadius = 4;
        layer.Add(dot);
        return new Particle { Element = dot };
    }

    void Retire(int index)
    {
        Particle p = live[index];
        // The element stays in the layer so it can be reused.
        p.Element.style.display = DisplayStyle.None;
        live.RemoveAt(index);
        spare.Push(p);
    }

    void Clear()
    {
        // Only particles are retired here, and callers clear carry themselves when needed.
        for (int i = live.Count - 1; i >= 0; i--) Retire(i);
    }
}
