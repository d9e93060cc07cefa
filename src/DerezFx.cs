/*
 * Each Update scans every living unit whose status buffer holds a Derez effect with time remaining
 * and turns it into HUD flecks. A per-entity carry table accumulates owed spawns and drops entries
 * for units no longer found. Particles come from a pooled stack, are stepped and projected into
 * the layer, and return to the pool when their life ends. Losing the camera, the world or the
 * panel retires every particle, and a new world rebuilds the query and clears the carry table.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UIElements;

// Small rising pixel flecks over anything currently Derezed. The simulation only marks the affliction; this
// only reads it and never feeds back. A particle is spawned from a per-unit accumulator so the rate is
// independent of frame rate, and each living particle is projected every frame from its immutable launch
// state, so it rises in world space and holds still with the camera. Positions are UI pixels in panel space.
public class DerezFx
{
    /// <summary>
    /// Hard cap on live particles; once it is reached, owed spawns wait in the carry table instead
    /// of being created.
    /// </summary>
    const int MaxParticles = 240;
    /// <summary>
    /// Per unit: at 60 frames a second each frame adds about 0.117, so a fleck appears roughly
    /// every nine frames.
    /// </summary>
    const float SpawnPerSecond = 7f;
    const float RiseSpeed = 1.1f;
    static readonly Color Violet = new Color(0.78f, 0.49f, 1.00f);
    static readonly Color White = new Color(0.96f, 0.92f, 1.00f);

    /// <summary>
    /// A reference type, so the same instance moves between live and spare together with its
    /// element.
    /// </summary>
    sealed class Particle
    {
        public VisualElement Element;
        public UnityEngine.Vector3 Start;
        public UnityEngine.Vector3 Velocity;
        public float Age;
        public float Life;
        public float Size;
    }

    readonly VisualElement layer;
    readonly List<Particle> live = new List<Particle>();
    /// <summary>
    /// Retired particles, whose elements stay in the layer, hidden, for reuse; elements are never
    /// removed.
    /// </summary>
    readonly Stack<Particle> spare = new Stack<Particle>();
    /// <summary>
    /// Fractional spawns owed to each derezed entity, carried across frames.
    /// </summary>
    readonly Dictionary<Entity, float> carry = new Dictionary<Entity, float>();
    /// <summary>
    /// Scratch list of carry keys not found this frame, reused every frame rather than reallocated.
    /// </summary>
    readonly List<Entity> stale = new List<Entity>();
    EntityQuery query;
    World queryWorld;

    public DerezFx(VisualElement hudRoot)
    {
        // A full-size overlay with picking ignored, so it never receives pointer events meant for
        // the HUD.
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        layer.style.visibility = Visibility.Visible;
        // Inserted as the first child, so it draws beneath the rest of the HUD.
        hudRoot.Insert(0, layer);
    }

    public void Update(Camera camera)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        // Without a camera, a live world or an attached panel nothing can be projected, so all
        // particles are retired; the carry table is kept.
        if (camera == null || world == null || !world.IsCreated || layer.panel == null)
        {
            Clear();
            return;
        }
        EntityManager entityManager = world.EntityManager;
        // The query belongs to one world, so a replaced or destroyed world needs a new query; the
        // existing particles and carry entries refer to the old world.
        if (!ReferenceEquals(queryWorld, world) || !queryWorld.IsCreated)
        {
            query = entityManager.CreateEntityQuery(
                ComponentType.ReadOnly<ActiveStatusEffect>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>());
            queryWorld = world;
            Clear();
            carry.Clear();
        }

        // Capped at 0.1 s, so one long frame cannot age particles or owe spawns by much at once.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

        stale.Clear();
        // Every carried entity starts out stale and is struck off when found derezed, so entries
        // for units that died, recovered or vanished are removed after the scan.
        foreach (Entity entity in carry.Keys) stale.Add(entity);
        BufferTypeHandle<ActiveStatusEffect> statusHandle = entityManager.GetBufferTypeHandle<ActiveStatusEffect>(isReadOnly: true);
        ComponentTypeHandle<LocalTransform> transformHandle = entityManager.GetComponentTypeHandle<LocalTransform>(isReadOnly: true);
        ComponentTypeHandle<UnitHealth> healthHandle = entityManager.GetComponentTypeHandle<UnitHealth>(isReadOnly: true);
        EntityTypeHandle entityHandle = entityManager.GetEntityTypeHandle();
        using (NativeArray<ArchetypeChunk> chunks = query.ToArchetypeChunkArray(Allocator.Temp))
        {
            for (int chunkIndex = 0; chunkIndex < chunks.Length; chunkIndex++)
            {
                ArchetypeChunk chunk = chunks[chunkIndex];
                BufferAccessor<ActiveStatusEffect> statusAccessor = chunk.GetBufferAccessor<ActiveStatusEffect>(ref statusHandle);
                NativeArray<LocalTransform> transforms = chunk.GetNativeArray(ref transformHandle);
                NativeArray<UnitHealth> healthStates = chunk.GetNativeArray(ref healthHandle);
                NativeArray<Entity> entities = chunk.GetNativeArray(entityHandle);
                for (int i = 0; i < chunk.Count; i++)
                {
                    // Dead units show no flecks even while the effect is still on them.
                    if (healthStates[i].IsDead) continue;
                    DynamicBuffer<ActiveStatusEffect> statuses = statusAccessor[i];
                    bool derezed = false;
                    for (int s = 0; s < statuses.Length; s++)
                    {
                        // Only a Derez entry whose raw remaining time is positive counts.
                        if (statuses[s].Type == StatusEffectType.Derez && statuses[s].TimeRemaining.Raw > 0)
                        {
                            derezed = true;
                            break;
                        }
                    }
                    if (!derezed) continue;
                    stale.Remove(entities[i]);
                    carry.TryGetValue(entities[i], out float owed);
                    owed += dt * SpawnPerSecond;
                    // At the particle cap the owed amount is kept, then limited by the line below.
                    while (owed >= 1f && live.Count < MaxParticles)
                    {
                        Spawn(transforms[i].Position);
                        owed -= 1f;
                    }
                    carry[entities[i]] = Mathf.Min(owed, 2f); // a stall cannot bank a burst
                }
            }
        }
        foreach (Entity entity in stale) carry.Remove(entity);

        // Iterates backwards so that Retire's RemoveAt does not skip the next particle.
        for (int i = live.Count - 1; i >= 0; i--)
        {
            Particle particle = live[i];
            particle.Age += dt;
            if (particle.Age >= particle.Life)
            {
                Retire(i);
                continue;
            }
            // Position is recomputed from the launch state and age each frame, not integrated step
            // by step.
            UnityEngine.Vector3 world3 = particle.Start + particle.Velocity * particle.Age;
            UnityEngine.Vector3 screen = camera.WorldToScreenPoint(world3);
            // Points behind the camera are hidden instead of being placed at a mirrored screen
            // position.
            if (screen.z <= 0f)
            {
                particle.Element.style.display = DisplayStyle.None;
                continue;
            }
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel,
                new Vector2(screen.x, Screen.height - screen.y));
            float t = particle.Age / particle.Life;
            // Shrinks linearly to half size and fades quadratically; at half life the size is 75%
            // and the opacity 0.25.
            float size = particle.Size * (1f - 0.5f * t);
            particle.Element.style.display = DisplayStyle.Flex;
            particle.Element.style.width = size;
            particle.Element.style.height = size;
            particle.Element.style.left = panel.x - size * 0.5f;
            particle.Element.style.top = panel.y - size * 0.5f;
            particle.Element.style.opacity = (1f - t) * (1f - t);
        }
    }

    void Spawn(float3 at)
    {
        Particle particle = spare.Count > 0 ? spare.Pop() : NewParticle();
        particle.Age = 0f;
        // Lives 0.8 to 1.5 s and rises at 0.77 to 1.43 units per second, starting up to half a
        // unit to the side and 0.2 to 1.3 units above the unit's position.
        particle.Life = UnityEngine.Random.Range(0.8f, 1.5f);
        particle.Size = UnityEngine.Random.Range(3f, 7f);
        particle.Start = new UnityEngine.Vector3(at.x + UnityEngine.Random.Range(-0.5f, 0.5f),
            at.y + UnityEngine.Random.Range(0.2f, 1.3f), at.z + UnityEngine.Random.Range(-0.5f, 0.5f));
        particle.Velocity = new UnityEngine.Vector3(UnityEngine.Random.Range(-0.15f, 0.15f),
            RiseSpeed * UnityEngine.Random.Range(0.7f, 1.3f), UnityEngine.Random.Range(-0.15f, 0.15f));
        // About 30% of flecks are near-white and the rest violet.
        particle.Element.style.backgroundColor = UnityEngine.Random.value < 0.3f ? White : Violet;
        // Hidden until the projection loop later in the same Update positions it, so a reused
        // element does not show at its previous spot.
        particle.Element.style.display = DisplayStyle.None;
        live.Add(particle);
    }

    Particle NewParticle()
    {
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.style.position = Position.Absolute;
        // Added to the layer once and kept there for as long as the pool exists.
        layer.Add(element);
        return new Particle { Element = element };
    }

    void Retire(int index)
    {
        Particle particle = live[index];
        particle.Element.style.display = DisplayStyle.None;
        // RemoveAt shifts later items down, which is why the loops that call this run backwards.
        live.RemoveAt(index);
        spare.Push(particle);
    }

    void Clear()
    {
        for (int i = live.Count - 1; i >= 0; i--) Retire(i);
    }
}
