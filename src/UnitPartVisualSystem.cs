/*
 * Builds a rendered proxy entity for each body part of units and spawn markers, and moves those
 * parts every frame before transforms are computed. OnUpdate runs its steps in a fixed order.
 * First, new units and new markers get proxies, and SetFor loads each part set only once per
 * model. Next, unit body poses are computed, and unit part proxies then combine those poses with
 * their own chain and motion into a PostTransformMatrix. Last, marker proxies whose marker is gone
 * are destroyed. Unit proxies copy their owner's transform each frame, while marker proxies are
 * parented to a hidden rendered child of the marker.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Graphics;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Gives every unit and spawn marker its body parts as rendered entities of their own, and
/// animates the unit bodies that carry a pose.
/// </summary>
[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(TransformSystemGroup))]
public partial class UnitPartVisualSystem : SystemBase
{
    public UnitPartVisualSystem()
    {
    }
    // Parts are stored per model path, not per unit type.
    private readonly List<UnitPartLibrary.PartSet> sets = new();
    /// <summary>
    /// Maps a catalog model key to an index in sets, or to -1 when the library has no set for it,
    /// so a missing model is looked up only once.
    /// </summary>
    private readonly Dictionary<string, int> setIndexByModel = new();
    /// <summary>
    /// Caches the result of SetFor per unit type id, including -1 for ids outside the catalog or
    /// with an empty model key.
    /// </summary>
    private readonly Dictionary<int, int> setByType = new();
    /// <summary>
    /// Units already handled by SpawnForNewUnits, whether or not they got proxies; entries for
    /// destroyed entities are pruned every 120 frames.
    /// </summary>
    private readonly HashSet<Entity> seen = new();
    /// <summary>
    /// Animation state for units whose set has a body; UpdateBodies drops entries once the unit is
    /// gone or dead, and UpdateProxies reads Pose from here in the same frame.
    /// </summary>
    private readonly Dictionary<Entity, BodyState> bodies = new();
    /// <summary>
    /// Reused copy of the bodies keys, so UpdateBodies can remove entries while it walks them.
    /// </summary>
    private readonly List<Entity> bodyKeys = new();
    /// <summary>
    /// Markers that are finished, either given proxies or found to have no parts; a marker whose
    /// hidden child is not found yet stays out and is checked again next frame.
    /// </summary>
    private readonly HashSet<Entity> seenMarkers = new();

    /// <summary>
    /// World-space beam start point per healer owner, rebuilt every frame by UpdateProxies; being
    /// static, it is readable without a reference to this system.
    /// </summary>
    public static readonly Dictionary<Entity, float3> BeamTips = new();

    // Per owner: its cooldown last frame, and whether it attacked this frame (worked out once a
    // frame however many parts it has).
    private readonly Dictionary<Entity, float> ownerCooldowns = new();
    /// <summary>
    /// Cleared at the start of every UpdateProxies, so each owner's attack check runs once per
    /// frame.
    /// </summary>
    private readonly Dictionary<Entity, bool> ownerAttacked = new();
    /// <summary>
    /// Owners whose beam tip was written this frame; it keeps one tip per owner and marks which
    /// BeamTips keys to keep.
    /// </summary>
    private readonly HashSet<Entity> tipOwners = new();
    /// <summary>
    /// Reused list of BeamTips keys to remove after enumeration.
    /// </summary>
    private readonly List<Entity> tipKeys = new();

    /// <summary>
    /// Units with type, team, transform and health; every match is offered to SpawnForNewUnits.
    /// </summary>
    private EntityQuery unitQuery;
    private EntityQuery markerQuery;

    /// <summary>
    /// Counts updates; every 120th one prunes the seen sets.
    /// </summary>
    private int frame = 0;
    /// <summary>
    /// Makes the body motion log line below appear at most once per system lifetime.
    /// </summary>
    private bool bodyDiagnosed = false;

    /// <summary>
    /// Read once when the type is initialised: the -spPartProxies command-line switch keeps the
    /// system running in batch mode or without a main camera.
    /// </summary>
    static readonly bool ForceInHeadless = Array.IndexOf(Environment.GetCommandLineArgs(), "-spPartProxies") >= 0;
    protected override void OnCreate()
    {
        unitQuery = GetEntityQuery(ComponentType.ReadOnly<UnitTypeId>(), ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<LocalTransform>(), ComponentType.ReadOnly<UnitHealth>());
        markerQuery = GetEntityQuery(ComponentType.ReadOnly<SpawnerData>(), ComponentType.ReadOnly<LinkedEntityGroup>());
    }

    /// <summary>
    /// BeamTips is static, so it is cleared here as well as the per-instance caches.
    /// </summary>
    protected override void OnDestroy()
    {
        seen.Clear();
        bodies.Clear();
        ownerCooldowns.Clear();
        ownerAttacked.Clear();
        BeamTips.Clear();
    }

    protected override void OnUpdate()
    {
        if (!ForceInHeadless && (Application.isBatchMode || Camera.main == null)) return;            // no camera: nothing to render into
        // Nothing is spawned or animated until the unit catalog singleton buffer exists.
        if (!SystemAPI.TryGetSingletonBuffer<UnitCatalogEntry>(out var reader)) return;
        // Spawning comes first so that units and markers created since last frame are placed in
        // this same update.
        SpawnForNewUnits(reader);
        SpawnForNewMarkers(reader);
        // Bodies must update before proxies, because UpdateProxies multiplies every part by its
        // owner's body Pose from this frame.
        UpdateBodies();
        UpdateProxies();
        UpdateMarkerProxies();
        frame++;
        // Entity equality includes the version, so a recycled index is treated as a new entity;
        // the pruning only keeps these sets from growing without bound.
        if (frame % 120 == 0)
        {
            seen.RemoveWhere(e => !EntityManager.Exists(e));
            seenMarkers.RemoveWhere(e => !EntityManager.Exists(e));
        }
    }

    /// <summary>
    /// Returns the index into sets of a unit type's part set, or -1 when the type id is outside the
    /// catalog, its IconKey is empty, or UnitPartLibrary.Get returns null. Types that share an
    /// IconKey share one PartSet.
    /// </summary>
    private int SetFor(int typeId, DynamicBuffer<UnitCatalogEntry> catalog)
    {
        if (setByType.TryGetValue(typeId, out var existing)) return existing;
        // Proxy creation makes structural changes, so the catalog buffer is fetched again here.
        catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>(true);
        int index = -1;
        if (typeId >= 0 && typeId < catalog.Length)
        {
            // The catalog entry's IconKey serves as the model key for the part library.
            string model = catalog[typeId].IconKey.ToString();
            if (!string.IsNullOrEmpty(model))
            {
                if (!setIndexByModel.TryGetValue(model, out index))
                {
                    var set = UnitPartLibrary.Get(model);
                    // The index is taken before Add, so it equals the slot the set will occupy;
                    // with two sets loaded, the new one gets index 2.
                    index = set != null ? sets.Count : -1;
                    if (set != null) sets.Add(set);
                    // A null set is cached too, as -1, so the library is not asked again for that
                    // model.
                    setIndexByModel[model] = index;
                }
            }
        }
        setByType[typeId] = index;
        return index;
    }

    /// <summary>
    /// Builds proxies for each unit not seen before. One proxy entity is made per material of each
    /// part, so a part with three material indices yields three proxies with the same PartIndex,
    /// told apart by submesh index.
    /// </summary>
    private void SpawnForNewUnits(DynamicBuffer<UnitCatalogEntry> catalog)
    {
        // Temp array, released in the finally block even if a component lookup throws.
        var entities = unitQuery.ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < entities.Length; i++)
            {
                Entity unit = entities[i];
                // The unit is recorded before any check, so a unit whose type has no part set is
                // never tried again.
                if (!seen.Add(unit)) continue;
                int typeId = EntityManager.GetComponentData<UnitTypeId>(unit).Value;
                int setIndex = SetFor(typeId, catalog);
                if (setIndex < 0) continue;
                var set = sets[setIndex];
                float3 ownerPos = EntityManager.GetComponentData<LocalTransform>(unit).Position;
                // The hash of index and version gives each unit a stable pseudo-random phase and
                // rate. The low 16 bits map to a phase in 0..2π (32768 gives about π), and the
                // high 16 bits map to a rate in 0.92..1.08.
                uint h = math.hash(new int2(unit.Index, unit.Version));
                float phase = (h & 0xFFFF) / 65535f * math.PI * 2f;
                float rate = 0.92f + ((h >> 16) & 0xFFFF) / 65535f * 0.16f;
                // Only sets with a body get a BodyState, and the unit then needs its own
                // PostTransformMatrix because UpdateBodies writes the body pose into it.
                if (set.HasBody)
                {
                    // AttackAge starts far past any tip hold or recoil so a new unit is not caught
                    // mid-attack; Step starts at the phase so walk cycles are offset.
                    bodies[unit] = new BodyState
                    {
                        SetIndex = setIndex, Phase = phase, Rate = rate, LastPosition = ownerPos,
                        Pose = float4x4.identity, Step = phase,
                        AttackAge = 99f,
                    };
                    if (!EntityManager.HasComponent<PostTransformMatrix>(unit)) EntityManager.AddComponentData(unit, new PostTransformMatrix { Value = float4x4.identity });
                }

                // A glow colour already on the unit wins; otherwise the team's colour is looked up
                // by team id, and every proxy gets a copy.
                var team = EntityManager.HasComponent<UnitTeamGlowColor>(unit) ? EntityManager.GetComponentData<UnitTeamGlowColor>(unit).Value : TeamGlowColors.Get(EntityManager.GetComponentData<UnitTeam>(unit).Id);
                for (int p = 0; p < set.Parts.Length; p++)
                {
                    var part = set.Parts[p];
                    for (int s = 0; s < part.MaterialIndices.Length; s++)
                    {
                        // Unit proxies have no Parent: UpdateProxies copies the owner's transform
                        // onto them each frame.
                        var proxy = EntityManager.CreateEntity();
                        // Unit part proxies neither cast nor receive shadows, unlike marker
                        // proxies.
                        var desc = new RenderMeshDescription(ShadowCastingMode.Off, receiveShadows: false);
                        RenderMeshUtility.AddComponents(proxy, EntityManager, desc, set.Array,
                            MaterialMeshInfo.FromRenderMeshArrayIndices(part.MaterialIndices[s], part.MeshIndex, (ushort)s));
                        // These identity values are overwritten by UpdateProxies later in the same
                        // update.
                        EntityManager.AddComponentData(proxy, LocalTransform.FromPositionRotationScale(float3.zero, quaternion.identity, 1.0f));
                        EntityManager.AddComponentData(proxy, new LocalToWorld { Value = float4x4.identity });
                        EntityManager.AddComponentData(proxy, new PostTransformMatrix { Value = float4x4.identity });
                        // UpdateProxies uses SetIndex and PartIndex to find the part description;
                        // the submesh index is already baked into MaterialMeshInfo.
                        EntityManager.AddComponentData(proxy, new UnitPartProxy { Owner = unit, SetIndex = setIndex, PartIndex = p });
                        // A Deploy of -1 makes the first UpdateProxies snap to the owner's current
                        // deploy state instead of easing, and a SwingTime of 99 starts recoil and
                        // swing at rest.
                        EntityManager.AddComponentData(proxy, new UnitPartProxyState
                        {
                            Angle = phase, Rate = rate, Speed = part.RestSpeed, LastOwnerPosition = ownerPos,
                            Started = 1,
                            SwingTime = 99f,
                            Deploy = -1f,
                        });
                        EntityManager.AddComponentData(proxy, new UnitTeamGlowColor { Value = team });
                    }
                }
            }
        }
        finally { entities.Dispose(); }
    }

    /// <summary>
    /// Builds shadow-casting part proxies for spawn markers, parented to a hidden rendered child of
    /// the marker so the transform system carries them. Markers without parts are marked done at
    /// once. Markers without such a child stay unmarked and are checked again each frame.
    /// </summary>
    private void SpawnForNewMarkers(DynamicBuffer<UnitCatalogEntry> catalog)
    {
        var entities = markerQuery.ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < entities.Length; i++)
            {
                Entity marker = entities[i];
                // Only a check here: the marker is marked seen once it has no parts or once its
                // host is found.
                if (seenMarkers.Contains(marker)) continue;
                var spawner = EntityManager.GetComponentData<SpawnerData>(marker);
                int setIndex = SetFor(spawner.UnitType, catalog);
                if (setIndex < 0 || sets[setIndex].Parts.Length == 0)
                {
                    seenMarkers.Add(marker);
                    continue;
                }

                // The marker's hidden rendered child is the one the parts attach to.
                Entity host = Entity.Null;
                var linked = EntityManager.GetBuffer<LinkedEntityGroup>(marker);
                for (int l = 0; l < linked.Length; l++)
                {
                    Entity child = linked[l].Value;
                    if (child == marker) continue;
                    // The host is the first linked child, other than the marker itself, that has a
                    // mesh and DisableRendering.
                    if (EntityManager.HasComponent<DisableRendering>(child) && EntityManager.HasComponent<MaterialMeshInfo>(child))
                    {
                        host = child;
                        break;
                    }
                }
                if (host == Entity.Null) continue;

                seenMarkers.Add(marker);
                var set = sets[setIndex];
                // Proxies share the host's RenderFilterSettings, so they render with the same
                // layer and filtering.
                var filter = EntityManager.GetSharedComponent<RenderFilterSettings>(host);
                var team = TeamGlowColors.Get(spawner.TeamId);
                // Same hashed phase and rate scheme as for units, seeded by the marker's index and
                // version.
                uint h = math.hash(new int2(marker.Index, marker.Version));
                float phase = (h & 0xFFFF) / 65535f * math.PI * 2f;
                float rate = 0.92f + ((h >> 16) & 0xFFFF) / 65535f * 0.16f;
                for (int p = 0; p < set.Parts.Length; p++)
                {
                    var part = set.Parts[p];
                    for (int s = 0; s < part.MaterialIndices.Length; s++)
                    {
                        var proxy = EntityManager.CreateEntity();
                        var desc = new RenderMeshDescription(ShadowCastingMode.On, receiveShadows: true);
                        RenderMeshUtility.AddComponents(proxy, EntityManager, desc, set.Array,
                            MaterialMeshInfo.FromRenderMeshArrayIndices(part.MaterialIndices[s], part.MeshIndex, (ushort)s));
                        EntityManager.SetSharedComponent(proxy, filter);
                        // Marker parts sit at their rest pivot and rotation relative to the host,
                        // with uniform scale taken from BaseScale.x; nothing in this system moves
                        // them afterwards.
                        EntityManager.AddComponentData(proxy, LocalTransform.FromPositionRotationScale(part.Pivot, part.BaseRotation, part.BaseScale.x));
                        EntityManager.AddComponentData(proxy, new LocalToWorld { Value = float4x4.identity });
                        // With Parent set, the transform system places the part relative to the
                        // host every frame.
                        EntityManager.AddComponentData(proxy, new Parent { Value = host });
                        EntityManager.AddComponentData(proxy, new MarkerPartProxy { Marker = marker, SetIndex = setIndex, PartIndex = p, Angle = phase, Rate = rate });
                        EntityManager.AddComponentData(proxy, new UnitTeamGlowColor { Value = team });
                    }
                }
            }
        }
        finally { entities.Dispose(); }
    }

    /// <summary>
    /// Destroys marker proxies whose marker entity no longer exists. They are collected first and
    /// destroyed after the query loop, since structural changes cannot happen while iterating.
    /// </summary>
    private void UpdateMarkerProxies()
    {
        var stale = new NativeList<Entity>(Allocator.Temp);
        foreach (var (proxy, entity) in SystemAPI.Query<RefRO<MarkerPartProxy>>().WithEntityAccess())
        {
            if (!EntityManager.Exists(proxy.ValueRO.Marker)) stale.Add(entity);
        }
        for (int i = 0; i < stale.Length; i++)
            EntityManager.DestroyEntity(stale[i]);
        stale.Dispose();
    }

    /// <summary>
    /// Returns a part's matrix from its own Aim or Deploy transform with its ancestors' chain
    /// applied on the left, recursively. Recursion ends at a part with no valid parent or that is
    /// its own parent. Aim rotates about the pivot by yaw around Y, then pitch around X; other
    /// kinds than Aim and Deploy add identity.
    /// </summary>
    private static float4x4 ChainPose(UnitPartLibrary.Part[] parts, UnitPartLibrary.Part part, float deploy, float aimYaw, float aimPitch)
    {
        float4x4 local = float4x4.identity;
        if (part.Kind == PartMotionKind.Aim)
        {
            quaternion aim = math.mul(quaternion.AxisAngle(new float3(0f, 1f, 0f), aimYaw), quaternion.AxisAngle(new float3(1f, 0f, 0f), aimPitch));
            local = math.mul(float4x4.Translate(part.Pivot), math.mul(new float4x4(aim, float3.zero), float4x4.Translate(-part.Pivot)));
        }
        if (part.Kind == PartMotionKind.Deploy)
        {
            // Maps deploy into this part's own window: DeployStart 0.2, DeployEnd 0.6 and deploy
            // 0.4 give progress 0.5, and values outside the window clamp to 0 or 1.
            float progress = math.saturate((deploy - part.DeployStart) / (part.DeployEnd - part.DeployStart));
            float packed = 1f - progress;
            // Smoothstep on the packed amount eases both ends: 0.5 stays 0.5, while 0.25 becomes
            // 0.0625 × 2.5 ≈ 0.156.
            packed = packed * packed * (3f - 2f * packed);
            quaternion fold = math.slerp(quaternion.identity, part.PackRotation, packed);
            // The arc is zero when fully packed or deployed and peaks halfway (sin(π·0.5) = 1), so
            // the part swings out along PackArc instead of sliding straight.
            float3 arc = part.PackArc * math.sin(math.PI * progress);
            local = math.mul(float4x4.Translate(part.Pivot + part.PackOffset * packed + arc), math.mul(new float4x4(fold, float3.zero), float4x4.Translate(-part.Pivot)));
        }
        if (part.ParentIndex < 0 || part.ParentIndex >= parts.Length || ReferenceEquals(parts[part.ParentIndex], part))
            return local;
        // The parent's matrix goes on the left, so ancestor motion carries this part along with
        // it.
        return math.mul(ChainPose(parts, parts[part.ParentIndex], deploy, aimYaw, aimPitch), local);
    }

    /// <summary>
    /// Walks from the part through at most three ancestors (four hops) and returns the index of the
    /// first Aim part, or -1; the proxy's aim angles track that part.
    /// </summary>
    private static int AimSource(UnitPartLibrary.Part[] parts, UnitPartLibrary.Part part)
    {
        for (int hops = 0; hops < 4 && part != null; hops++)
        {
            if (part.Kind == PartMotionKind.Aim) return Array.IndexOf(parts, part);
            part = part.ParentIndex >= 0 && part.ParentIndex < parts.Length ? parts[part.ParentIndex] : null;
        }
        return -1;
    }

    /// <summary>
    /// The same four-hop walk returns true when the part or one of its first three ancestors is a
    /// Deploy part; UpdateProxies only advances Deploy then.
    /// </summary>
    private static bool ChainHasDeploy(UnitPartLibrary.Part[] parts, UnitPartLibrary.Part part)
    {
        for (int hops = 0; hops < 4 && part != null; hops++)
        {
            if (part.Kind == PartMotionKind.Deploy) return true;
            part = part.ParentIndex >= 0 && part.ParentIndex < parts.Length ? parts[part.ParentIndex] : null;
        }
        return false;
    }

    /// <summary>
    /// Turns the stored aim angles toward the owner's target at no more than AimSpeed radians per
    /// second. A heal beam's first target takes priority over the combat target. With no target, or
    /// one under 0.05 away horizontally, the goal is ahead and level, so the part slews back to
    /// rest.
    /// </summary>
    private static void SlewAim(ref UnitPartProxyState s, UnitPartLibrary.Part aim, Entity owner, LocalTransform ownerT, float dt, ComponentLookup<CombatState> combatLookup, BufferLookup<HealBeamTarget> beamLookup, ComponentLookup<LocalTransform> transformLookup)
    {
        float yaw = 0f;
        float pitch = 0f;
        Entity target = Entity.Null;
        if (beamLookup.HasBuffer(owner) && beamLookup[owner].Length > 0)
            target = beamLookup[owner][0].Target;
        else if (combatLookup.HasComponent(owner))
            target = combatLookup[owner].Target;

        if (target != Entity.Null && transformLookup.HasComponent(target))
        {
            // The offset is taken in the owner's rotation frame, so yaw 0 means straight ahead on
            // +Z.
            float3 local = math.mul(math.inverse(ownerT.Rotation), transformLookup[target].Position - ownerT.Position);
            float flat = math.length(new float2(local.x, local.z));
            if (flat > 0.05f)
            {
                yaw = math.atan2(local.x, local.z);
                // Pitch is measured from the aim pivot's height scaled by the owner. A target
                // below the pivot gives positive pitch, and rotation about +X by a positive angle
                // tips the front down.
                pitch = math.atan2(aim.Pivot.y * ownerT.Scale - local.y, flat);
            }
        }
        yaw = math.clamp(yaw, -aim.AimYawLimit, aim.AimYawLimit);
        // A pitch limit of zero or less locks the part level.
        pitch = aim.AimPitchLimit > 0f ? math.clamp(pitch, -aim.AimPitchLimit, aim.AimPitchLimit) : 0f;
        float maxStep = aim.AimSpeed * dt;
        // The yaw difference is wrapped into -π..π so the part turns the short way: from 170° to
        // -170° the step is +20°, not -340°.
        float yawDelta = math.atan2(math.sin(yaw - s.AimYaw), math.cos(yaw - s.AimYaw));
        s.AimYaw += math.clamp(yawDelta, -maxStep, maxStep);
        s.AimPitch += math.clamp(pitch - s.AimPitch, -maxStep, maxStep);
    }

    // Part motion tuning: deploy parts unfold in 0.8 s; recoil kicks a barrel 0.12 back; a swing
    // takes 0.35 s; sway tips 0.08 rad; jitter shakes 0.012.
    private const float DeployRate = 1.25f;
    private const float RecoilDistance = 0.12f;
    private const float SwingSeconds = 0.35f;
    /// <summary>
    /// Peak swing angle, reached halfway through SwingSeconds.
    /// </summary>
    private const float SwingRadians = 1.1f;
    private const float SwayRadians = 0.08f;
    private const float JitterDistance = 0.012f;

    /// <summary>
    /// Places every unit part proxy on its owner each frame: the proxy takes the owner's transform,
    /// and its PostTransformMatrix carries the owner's body pose, the pose of its chain (deploy
    /// unfolding and turret aim, via <see cref="ChainPose"/>), its own motion and its rest place in
    /// the model. Proxies of dead or missing owners are destroyed. The muzzle tip of a healer's aim
    /// part is published in <see cref="BeamTips"/>.
    /// </summary>
    private void UpdateProxies()
    {
        float dt = UnityEngine.Time.deltaTime;
        // Time is reduced modulo 100000 s before the float conversion, so sine phases keep their
        // precision in long sessions.
        float t = (float)(UnityEngine.Time.timeAsDouble % 100000d);
        var transforms = SystemAPI.GetComponentLookup<LocalTransform>(true);
        var healths = SystemAPI.GetComponentLookup<UnitHealth>(true);
        var combats = SystemAPI.GetComponentLookup<CombatState>(true);
        var beams = SystemAPI.GetBufferLookup<HealBeamTarget>(true);
        var stale = new NativeList<Entity>(Allocator.Temp);
        // ownerCooldowns is not cleared here: it must carry last frame's cooldowns, and it only
        // loses owners whose proxies turn stale.
        ownerAttacked.Clear();
        tipOwners.Clear();

        foreach (var (proxy, partState, xform, post, entity) in SystemAPI
            .Query<RefRO<UnitPartProxy>, RefRW<UnitPartProxyState>, RefRW<LocalTransform>, RefRW<PostTransformMatrix>>()
            .WithEntityAccess())
        {
            Entity owner = proxy.ValueRO.Owner;
            int setIndex = proxy.ValueRO.SetIndex;
            int partIndex = proxy.ValueRO.PartIndex;
            // A proxy outlives nothing: a destroyed or dead owner sends it away.
            if (!EntityManager.Exists(owner) || !transforms.HasComponent(owner)
                || (healths.HasComponent(owner) && healths[owner].IsDead))
            {
                // Destruction waits until after the loop, since structural changes would break the
                // query iteration.
                stale.Add(entity);
                ownerCooldowns.Remove(owner);
                continue;
            }

            var set = sets[setIndex];
            var part = set.Parts[partIndex];
            LocalTransform ownerT = transforms[owner];
            // A working copy of the state, written back once after all steps.
            var s = partState.ValueRO;

            // Each proxy keeps its own last owner position, so all proxies of one owner get the
            // same ground speed.
            float3 moved = ownerT.Position - s.LastOwnerPosition;
            s.LastOwnerPosition = ownerT.Position;
            // Horizontal speed only; a zero dt gives 0 instead of dividing.
            float groundSpeed = dt > 0f ? math.length(new float2(moved.x, moved.z)) / dt : 0f;
            // SwingTime resets to 0 on the frame the owner attacked and grows otherwise; recoil
            // and swing read it.
            s.SwingTime = OwnerAttacked(owner, combats) ? 0f : s.SwingTime + dt;

            if (ChainHasDeploy(set.Parts, part))
            {
                // Deployed while the owner stands (or holds in range), packed while it moves. The
                // first frame snaps to the state the owner is already in.
                bool inRange = combats.HasComponent(owner) && combats[owner].InAttackRange;
                // At DeployRate 1.25 and dt 0.02, Deploy moves at most 0.025 per frame toward the
                // target.
                float deployTarget = groundSpeed < 0.1f || inRange ? 1f : 0f;
                s.Deploy = s.Deploy < 0f
                    ? deployTarget
                    : s.Deploy + math.clamp(deployTarget - s.Deploy, -DeployRate * dt, DeployRate * dt);
            }

            int aimIndex = AimSource(set.Parts, part);
            if (aimIndex >= 0)
            {
                SlewAim(ref s, set.Parts[aimIndex], owner, ownerT, dt, combats, beams, transforms);
            }

            // Deploy stays at -1 for chains without a deploy part, and the max keeps that sentinel
            // out of ChainPose.
            float4x4 chain = ChainPose(set.Parts, part, math.max(s.Deploy, 0f), s.AimYaw, s.AimPitch);
            float4x4 motion = OwnMotion(part, ref s, dt, groundSpeed, t);
            // Rest place with the part's own motion taken in its own (unscaled) frame.
            float4x4 rest = math.mul(float4x4.Translate(part.Pivot),
                math.mul(new float4x4(part.BaseRotation, float3.zero), math.mul(motion, float4x4.Scale(part.BaseScale))));
            float4x4 bodyPose = bodies.TryGetValue(owner, out var body) ? body.Pose : float4x4.identity;
            // Read from the right: the scaled rest place with the part's own motion, then its
            // chain, then the owner's body pose. All of it sits in PostTransformMatrix, under the
            // owner transform copied below.
            float4x4 pose = math.mul(bodyPose, math.mul(chain, rest));

            partState.ValueRW = s;
            // Unparented, so this LocalTransform is the proxy's world placement, matching the
            // owner.
            xform.ValueRW = LocalTransform.FromPositionRotationScale(ownerT.Position, ownerT.Rotation, ownerT.Scale);
            post.ValueRW = new PostTransformMatrix { Value = pose };

            // A healer's beam leaves from the front of its aim part.
            if (partIndex == aimIndex && beams.HasBuffer(owner) && !tipOwners.Contains(owner))
            {
                // Fallback: half a unit ahead on the part's local +Z, used when the mesh or its
                // bounds are missing.
                float3 tipLocal = new float3(0f, 0f, 0.5f);
                var mesh = set.Array.GetMesh(MaterialMeshInfo.FromRenderMeshArrayIndices(
                    part.MaterialIndices.Length != 0 ? part.MaterialIndices[0] : 0, part.MeshIndex, 0));
                if (mesh != null && mesh.bounds.size != Vector3.zero)
                {
                    // Front centre of the mesh bounds: the centre pushed forward by the z extent.
                    tipLocal = (float3)mesh.bounds.center + new float3(0f, 0f, mesh.bounds.extents.z);
                }
                float4x4 ownerMatrix = float4x4.TRS(ownerT.Position, ownerT.Rotation, new float3(ownerT.Scale));
                // The owner's TRS times the part pose is the proxy's drawn matrix, so the tip
                // lands where the part is rendered.
                BeamTips[owner] = math.transform(math.mul(ownerMatrix, pose), tipLocal);
                tipOwners.Add(owner);
            }
        }

        for (int i = 0; i < stale.Length; i++)
        {
            EntityManager.DestroyEntity(stale[i]);
        }
        stale.Dispose();

        // Tips nobody drew this frame (owner gone or no longer healing) are dropped.
        tipKeys.Clear();
        // Keys are gathered first because the dictionary cannot change while its keys are
        // enumerated.
        foreach (var key in BeamTips.Keys)
        {
            if (!tipOwners.Contains(key)) tipKeys.Add(key);
        }
        for (int i = 0; i < tipKeys.Count; i++)
        {
            BeamTips.Remove(tipKeys[i]);
        }
    }

    /// <summary>
    /// True when the owner's attack cooldown jumped up since last frame (it just attacked).
    /// Worked out once per owner per frame.
    /// </summary>
    private bool OwnerAttacked(Entity owner, ComponentLookup<CombatState> combats)
    {
        if (ownerAttacked.TryGetValue(owner, out bool attacked)) return attacked;
        // Owners without CombatState read as cooldown 0, so they never count as attacking.
        float cooldown = combats.HasComponent(owner) ? combats[owner].CooldownRemaining.ToFloat() : 0f;
        // With no history, the first frame never counts. Cooldown 0.1 then 1.5 is an attack; 1.5
        // then 1.48 is not.
        attacked = ownerCooldowns.TryGetValue(owner, out float last) && cooldown > last + 0.05f;
        ownerCooldowns[owner] = cooldown;
        ownerAttacked[owner] = attacked;
        return attacked;
    }

    /// <summary>
    /// The part's own motion in its frame: spinning (faster while the owner moves), recoil and
    /// swing on each attack, a slow sway, or a fine jitter. Aim and deploy parts move through
    /// their chain pose instead.
    /// </summary>
    private static float4x4 OwnMotion(UnitPartLibrary.Part part, ref UnitPartProxyState s, float dt, float groundSpeed, float time)
    {
        // Movement factor from 0 to 1, full at 3 units per second of ground speed.
        float moving = math.saturate(groundSpeed / 3f);
        switch (part.Kind)
        {
            case PartMotionKind.Spin:
            {
                // Spin reaches 2.5× RestSpeed at full movement and eases toward its target at rate
                // 3 per second; the proxy's Rate adds up to ±8%.
                float targetSpeed = part.RestSpeed * (1f + 1.5f * moving);
                s.Speed = math.lerp(s.Speed, targetSpeed, 1f - math.exp(-dt * 3f));
                // The angle wraps at 2π so it stays small; Sway uses the same Angle field.
                s.Angle = math.fmod(s.Angle + s.Speed * s.Rate * dt, math.PI * 2f);
                return new float4x4(quaternion.AxisAngle(new float3(0f, 1f, 0f), s.Angle), float3.zero);
            }
            case PartMotionKind.Recoil:
            {
                // A sharp kick back that eases home.
                float kick = s.SwingTime < 1f ? RecoilDistance * math.exp(-s.SwingTime * 14f) : 0f;
                return float4x4.Translate(new float3(0f, 0f, -kick));
            }
            case PartMotionKind.Swing:
            {
                // Half a sine over 0.35 s: 0 at the attack, 1.1 rad at 0.175 s, back to 0 at 0.35
                // s; the negative angle about X tips the front up.
                float swing = s.SwingTime < SwingSeconds ? math.sin(math.PI * s.SwingTime / SwingSeconds) : 0f;
                return new float4x4(quaternion.AxisAngle(new float3(1f, 0f, 0f), -SwingRadians * swing), float3.zero);
            }
            case PartMotionKind.Sway:
            {
                // Sway frequency defaults to 1 when RestSpeed is not positive, and doubles at full
                // movement.
                float rate = part.RestSpeed > 0f ? part.RestSpeed : 1f;
                s.Angle = math.fmod(s.Angle + rate * s.Rate * (1f + moving) * dt, math.PI * 2f);
                return new float4x4(quaternion.AxisAngle(new float3(0f, 0f, 1f), SwayRadians * math.sin(s.Angle)), float3.zero);
            }
            case PartMotionKind.Jitter:
            {
                // Runs on the clock at about 31 rad/s times Rate, offset by the stored angle; each
                // axis uses a different multiplier, and no axis moves more than 0.012.
                float phase = time * 31f * s.Rate + s.Angle;
                return float4x4.Translate(new float3(math.sin(phase * 1.7f), math.sin(phase * 2.3f), math.sin(phase * 1.3f)) * JitterDistance);
            }
            // Aim, Deploy and any other kinds add no motion of their own.
            default:
                return float4x4.identity;
        }
    }

    /// <summary>
    /// Advances each body unit's pose and writes it into the unit's PostTransformMatrix. The pose
    /// combines lean into motion, a walk or hover cycle, an optional tip back on attack and an
    /// optional squash and stretch. It is also stored in BodyState so UpdateProxies applies the
    /// same pose to every part.
    /// </summary>
    private void UpdateBodies()
    {
        if (bodies.Count == 0) return;
        float dt = UnityEngine.Time.deltaTime;
        float t = (float)(UnityEngine.Time.timeAsDouble % 100000d);
        var transforms = SystemAPI.GetComponentLookup<LocalTransform>(true);
        var healths = SystemAPI.GetComponentLookup<UnitHealth>(true);
        var combats = SystemAPI.GetComponentLookup<CombatState>(true);
        bodyKeys.Clear();
        // Keys are copied so entries for gone or dead units can be removed inside the loop.
        bodyKeys.AddRange(bodies.Keys);
        for (int k = 0; k < bodyKeys.Count; k++)
        {
            Entity unit = bodyKeys[k];
            if (!EntityManager.Exists(unit) || !transforms.HasComponent(unit) || (healths.HasComponent(unit) && healths[unit].IsDead))
            {
                bodies.Remove(unit);
                continue;
            }
            var body = bodies[unit];
            var set = sets[body.SetIndex];
            float3 pos = transforms[unit].Position;
            float3 move = pos - body.LastPosition;
            body.LastPosition = pos;
            if (dt > 0f)
                body.MoveSmoothed = math.lerp(body.MoveSmoothed, math.length(new float2(move.x, move.z)) / dt, 1f - math.exp(-dt * 6f));
            // Lean grows linearly with smoothed speed, up to LeanRadians at LeanReferenceSpeed;
            // half that speed gives half the lean.
            float targetLean = set.LeanRadians * math.saturate(body.MoveSmoothed / set.LeanReferenceSpeed);
            body.Lean = math.lerp(body.Lean, targetLean, 1f - math.exp(-dt * 4f));

            float bob, weave, roll;
            if (set.Walk)
            {
                // Step advances π per StepLength·Rate of distance. The |sin| bob peaks once per
                // step, and roll's sin completes one cycle every two steps.
                body.Step = math.fmod(body.Step + math.length(new float2(move.x, move.z)) / (set.StepLength * body.Rate) * math.PI, math.PI * 2f);
                // Walking blends in between 0.2 and 1.2 units per second; below that, idle
                // breathing takes over.
                float walking = math.saturate((body.MoveSmoothed - 0.2f) / 1f);
                bob = walking * set.WalkBounce * math.abs(math.sin(body.Step)) + (1f - walking) * set.IdleBreath * math.sin(t * 1.6f * body.Rate + body.Phase);
                roll = walking * set.WalkSwayRadians * math.sin(body.Step);
                weave = 0f;
            }
            else
            {
                // Hover bobs at HoverHz, weaves at 0.6 of that and rolls at 0.17 Hz, each scaled
                // by Rate and given a differently scaled phase so units and axes stay out of sync.
                bob = set.HoverAmplitude * math.sin(t * set.HoverHz * body.Rate * math.PI * 2f + body.Phase);
                weave = set.WeaveAmplitude * math.sin(t * set.HoverHz * 0.6f * body.Rate * math.PI * 2f + body.Phase * 2.3f);
                roll = set.RollRadians * math.sin(t * 0.17f * body.Rate * math.PI * 2f + body.Phase * 1.7f);
            }
            quaternion tilt = math.mul(quaternion.AxisAngle(new float3(1f, 0f, 0f), body.Lean), quaternion.AxisAngle(new float3(0f, 0f, 1f), roll));
            // Lean and roll pivot PivotHeight above the origin: translate down, tilt, then
            // translate back up with bob and weave added.
            float4x4 pose = math.mul(float4x4.Translate(new float3(weave, set.PivotHeight + bob, 0f)), math.mul(new float4x4(tilt, float3.zero), float4x4.Translate(new float3(0f, -set.PivotHeight, 0f))));

            if (set.TipBackRadians > 0f || set.Squish > 0f)
            {
                // Attacks are detected and AttackAge advanced once a frame, before the tip-back and
                // squish blocks that both read it. A cooldown that jumps up by more than 0.05 since
                // last frame counts as a fresh attack and restarts AttackAge; a cooldown that only
                // ticks down never restarts it.
                float cooldown = combats.HasComponent(unit) ? combats[unit].CooldownRemaining.ToFloat() : 0f;
                if (cooldown > body.LastCooldown + 0.05f) body.AttackAge = 0f;
                body.AttackAge += dt;
                body.LastCooldown = cooldown;
            }

            if (set.TipBackRadians > 0f)
            {
                // The tip target is 1 for TipHold seconds after an attack; it rises fast at rate
                // 16 and settles back at rate 3.5.
                float tipTarget = body.AttackAge < set.TipHold ? 1f : 0f;
                body.Tip = math.lerp(body.Tip, tipTarget, 1f - math.exp(-dt * (tipTarget > 0.5f ? 16f : 3.5f)));
                // The tip-back rotates about a point TipPivotZ behind the origin along -Z.
                var tipPivot = new float3(0f, 0f, -set.TipPivotZ);
                pose = math.mul(pose, math.mul(float4x4.Translate(tipPivot), math.mul(new float4x4(quaternion.AxisAngle(new float3(1f, 0f, 0f), -set.TipBackRadians * body.Tip), float3.zero), float4x4.Translate(-tipPivot))));
            }

            if (set.Squish > 0f)
            {
                float moving = math.saturate((body.MoveSmoothed - 0.2f) / 1f);
                // Wave runs from -1 to 1: walkers follow the step (|sin| remapped), other units
                // oscillate at 4.4 rad/s.
                float wave = set.Walk ? 2f * math.abs(math.sin(body.Step)) - 1f : math.sin(t * 4.4f * body.Rate + body.Phase);
                float stride = moving * wave * set.Squish;
                float breathe = (1f - 0.5f * moving) * 0.35f * set.Squish * math.sin(t * 2.1f * set.SquishHz * body.Rate + body.Phase);
                // Attack recoil is a damped ring: -1.3·Squish at the attack, decaying at rate 5
                // and oscillating at 22 rad/s; at the initial AttackAge of 99 it is effectively
                // zero.
                float recoil = -1.3f * set.Squish * math.exp(-body.AttackAge * 5f) * math.cos(body.AttackAge * 22f);
                float stretch = 1f + set.SquishSlug * moving * set.Squish * 1.6f * math.sin(set.Walk ? body.Step : t * 2.2f * body.Rate + body.Phase);
                stretch = math.clamp(stretch, 0.6f, 1.6f);
                // Stretch 1.44 gives thin ≈ 0.833. The product of the three scale axes below is 1
                // − wobble², so volume stays nearly constant.
                float thin = 1f / math.sqrt(stretch);
                // Height is clamped to 0.55..1.6, which also keeps the square root in widen
                // positive.
                float height = math.clamp(1f + (1f - set.SquishSlug) * stride + breathe + recoil, 0.55f, 1.6f);
                float wobble = 0.5f * set.Squish * math.sin(t * 3.3f * set.SquishHz * body.Rate + body.Phase * 1.7f) * (0.4f + moving);
                float widen = 1f / math.sqrt(height);
                // Post-multiplied, so the squash acts in the body's own frame after lean and tilt.
                pose = math.mul(pose, float4x4.Scale(new float3(thin * widen * (1f + wobble), thin * height, stretch * widen * (1f - wobble))));
            }

            body.Pose = pose;
            bodies[unit] = body;

            // Logs once after the clock passes 3 s; drawn and simulated heights differ by the bob
            // when the pose reaches rendering.
            if (!bodyDiagnosed && t > 3f && EntityManager.HasComponent<LocalToWorld>(unit))
            {
                bodyDiagnosed = true;
                float drawnHeight = EntityManager.GetComponentData<LocalToWorld>(unit).Value.c3.y;
                float simHeight = transforms[unit].Position.y;
                Debug.Log(string.Format(
                    "[UnitPartVisual] body motion check (one line): {0} bob {1:F3} weave {2:F3} lean {3:F3} | drawn height {4:F3} vs simulation height {5:F3} (they differ by the bob when it is working) | has PostTransformMatrix {6}",
                    sets[body.SetIndex].ModelName, bob, weave, body.Lean, drawnHeight, simHeight,
                    EntityManager.HasComponent<PostTransformMatrix>(unit)));
            }

            // Only units that still carry PostTransformMatrix receive the pose.
            if (EntityManager.HasComponent<PostTransformMatrix>(unit))
            {
                EntityManager.SetComponentData(unit, new PostTransformMatrix { Value = pose });
                EntityManager.SetComponentData(unit, transforms[unit]);
            }
        }
    }

    /// <summary>
    /// Per-unit animation state. It is a struct, so each frame copies it out of bodies and stores
    /// it back.
    /// </summary>
    private struct BodyState
    {
        public int SetIndex;
        public float Phase;
        public float Rate;
        public float3 LastPosition;
        public float MoveSmoothed;
        public float Lean;
        public float Tip;
        /// <summary>
        /// Cooldown from last frame, compared each frame to spot a new attack.
        /// </summary>
        public float LastCooldown;
        /// <summary>
        /// Seconds since the last detected attack.
        /// </summary>
        public float AttackAge;
        /// <summary>
        /// Walk cycle angle, kept in 0..2π.
        /// </summary>
        public float Step;
        /// <summary>
        /// Latest body matrix, read by UpdateProxies for every part of this unit.
        /// </summary>
        public float4x4 Pose;
    }
}
