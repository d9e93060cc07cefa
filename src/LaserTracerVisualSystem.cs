using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Renders weapon tracers. Owns the render data (a beam mesh and a per-team
/// material cache) and drains <see cref="LaserTracerEvent"/> into short-lived
/// standalone beam, bolt, round and flak entities.
///
/// Beams are unlit flat color; this never touches health.
/// </summary>
public partial struct LaserTracerVisualSystem : ISystem
{
    private const float LifetimeSeconds = 0.12f;
    private const float BeamWidth = 0.12f;

    // Projectile rounds: a fixed-length streak travelling from muzzle to hit
    // point, in the shot color (style 1) or a default color.
    private const float BulletSpeed = 70f;
    private const float BulletLength = 0.5f;
    private const float BulletWidth = 0.07f;
    private const uint BulletDefault = 0xFFFFCC33u;
    private const float BulletBoost = 5f;

    private const int PulseBeads = 3;
    private const float PulseSpeed = 48f;
    private const float PulseLength = 0.4f;
    private const float PulseWidth = 0.13f;
    private const float PulseGap = 0.07f;
    private const uint PulseDefault = 0xFFFF9A4Du;

    // Needles are the projectile round scaled down and sped up into a thin
    // stroke.
    private const float NeedleSpeed = 130f;
    private const float NeedleLength = 1.5f;
    private const float NeedleWidth = 0.04f;
    private const uint NeedleDefault = 0xFFD8F4FFu;

    // The bolt is a zigzag of short segments with a thinner core segment
    // drawn along each one.
    private const float BoltWidth = 0.09f;
    private const float BoltCoreWidth = 0.035f;
    private const float BoltLife = 0.16f;
    private const float BoltJitter = 0.28f;

    // flak timing -- the shell's burst point along the shot, and the speeds of
    // the shell and the fragments it bursts into.
    private const float FlakBurstFraction = 0.5f;
    private const float FlakShellSpeed = 16f;
    private const float FlakMicroSpeed = 20.8f;
    private const float FlakHitSpread = 0.5f;
    private const int FlakClusters = 4;
    private const int FlakMicrosPerCluster = 3;
    private const uint FlakDefault = 0xFFFFB04Du;

    // Style 10: a team-colored ribbon streaked along the projectile's own arc,
    // left behind to dissolve in place where the shot flew.
    private const float PathTrailStep = 0.3f;
    private const float PathTrailLife = 0.4f;

    private struct PathRibbon
    {
        public float3 From;
        public float3 To;
        public uint Color;
        public float Width;
    }

    private Entity renderDataEntity;
    private bool built;

    public void OnUpdate(ref SystemState state)
    {
        // Nothing is built or spawned until the config singleton exists.
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>())
        {
            return;
        }

        EntityManager em = state.EntityManager;
        // built stays false while the shader is missing, so the setup is retried, and the error
        // logged, every frame until it is assigned.
        if (!built)
        {
            Shader unlitShader = SystemAPI.GetSingleton<FlyingBeaconConfig>().UnlitShader.Value;
            if (unlitShader == null)
            {
                Debug.LogError("[LaserTracerVisualSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- laser tracers will not render until that's fixed.");
                return;
            }

            renderDataEntity = em.CreateEntity();
            em.AddComponentData(renderDataEntity, new LaserTracerRenderData
            {
                UnlitShader = unlitShader,
                BeamMesh = BuildBeamMesh(),
                MaterialCache = new Dictionary<TeamID, Material>()
            });
            built = true;
        }

        TickLifetimes(ref state, em);
        SpawnFromEvents(ref state, em);
        SpawnFlakSplits(ref state, em);
    }

    private void SpawnFlakSplits(ref SystemState state, EntityManager em)
    {
        // Each split request becomes an airburst at its split point whose
        // fragments land within the request's duration.
        EntityQuery flakQuery = SystemAPI.QueryBuilder().WithAll<FlakSplitRequest>().Build();
        if (flakQuery.IsEmpty)
        {
            return;
        }

        NativeArray<Entity> entities = flakQuery.ToEntityArray(Allocator.Temp);
        LaserTracerRenderData renderData = em.GetComponentData<LaserTracerRenderData>(renderDataEntity);
        RenderMeshDescription desc = new RenderMeshDescription(ShadowCastingMode.Off, receiveShadows: false);
        for (int i = 0; i < entities.Length; i++)
        {
            FlakSplitRequest request = em.GetComponentData<FlakSplitRequest>(entities[i]);
            // The request's From becomes the shell's To, because SpawnFlakBurst bursts at
            // shell.To. The request's Duration is passed as landIn, so every fragment lands within
            // it.
            SpawnFlakBurst(em, desc, renderData, new CurvedStreak
            {
                To = request.From,
                FinalTo = request.To,
                Color = request.Color,
                TeamColor = request.TeamColor
            }, request.Duration);
            // Each request is destroyed once it is spawned, so it bursts only once.
            em.DestroyEntity(entities[i]);
        }

        entities.Dispose();
    }

    private static float3 PathPoint(in CurvedStreak s, float t)
    {
        // The sine term is zero at t = 0 and t = 1 and at its full size at t = 0.5, so Offset bows
        // the path sideways while both endpoints stay exact.
        return math.lerp(s.From, s.To, t) + s.Offset * math.sin(math.PI * t);
    }

    private void SpawnFromEvents(ref SystemState state, EntityManager em)
    {
        if (!SystemAPI.HasSingleton<LaserTracerEvent>())
        {
            return;
        }

        DynamicBuffer<LaserTracerEvent> events = SystemAPI.GetSingletonBuffer<LaserTracerEvent>();
        if (events.Length == 0)
        {
            return;
        }

        // Copy the events out, then clear the buffer so each is drawn once.
        NativeArray<LaserTracerEvent> batch = events.ToNativeArray(Allocator.Temp);
        // The buffer is cleared right after the copy, so an event never draws twice even though
        // spawning continues from the copy.
        events.Clear();

        LaserTracerRenderData renderData = em.GetComponentData<LaserTracerRenderData>(renderDataEntity);
        RenderMeshDescription desc = new RenderMeshDescription(ShadowCastingMode.Off, receiveShadows: false);
        for (int i = 0; i < batch.Length; i++)
        {
            LaserTracerEvent evt = batch[i];
            // Every event is queued to RaceShotFx regardless of its style.
            RaceShotFx.QueueInstant(in evt);
            switch (evt.Style)
            {
                case 1:
                case 8:
                case 9:
                    SpawnRounds(em, desc, renderData, evt);
                    break;
                case 4:
                    SpawnBolt(em, desc, renderData, evt);
                    break;
                case 7:
                    SpawnFlak(em, desc, renderData, evt);
                    break;
                default:
                    SpawnLaser(em, desc, renderData, evt);
                    break;
            }
        }

        batch.Dispose();
    }

    /// <summary>
    /// The round's fire pattern: single, twin, a spaced salvo, a scattered
    /// spread, a two-streak barrage or one charged round. Each pattern scales
    /// the rounds' width, length and speed.
    /// </summary>
    private static void SpawnRounds(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData, LaserTracerEvent evt)
    {
        float3 shot = evt.To - evt.From;
        float range = math.length(shot);
        float3 dir = math.normalizesafe(shot, new float3(0f, 0f, 1f));
        // Falls back to +X when the shot is vertical.
        float3 side = math.normalizesafe(math.cross(dir, math.up()), new float3(1f, 0f, 0f));
        switch (evt.Rhythm)
        {
            case 1:
                // Twin shot: the hit points are offset to opposite sides, and the second round
                // fires 0.075 seconds later.
                SpawnRound(em, desc, renderData, evt, evt.From, evt.To - side * 0.10f, 0f, 0.9f, 1f, 1f);
                SpawnRound(em, desc, renderData, evt, evt.From, evt.To + side * 0.14f, 0.075f, 0.9f, 1f, 1f);
                break;
            case 2:
                for (int s = 0; s < 3; s++)
                {
                    SpawnRound(em, desc, renderData, evt, evt.From,
                        evt.To + side * ((s - 1) * 0.22f) + math.up() * (s % 2) * 0.08f,
                        s * 0.07f, 0.85f, 1f, 1f);
                }
                break;
            case 3:
                // Pellets scattered around the hit point, staggered in time.
                for (int s = 0; s < 7; s++)
                {
                    SpawnRound(em, desc, renderData, evt, evt.From,
                        evt.To + side * ((UnityEngine.Random.value - 0.5f) * 0.7f)
                        + math.up() * ((UnityEngine.Random.value - 0.5f) * 0.3f),
                        s * 0.055f, 0.65f, 0.8f, 1f);
                }
                break;
            case 4:
                // Two streaks side by side in quick succession.
                SpawnRound(em, desc, renderData, evt, evt.From - side * 0.22f, evt.To - side * 0.12f,
                    0f, 1.0f, 1.0f, 1.0f);
                SpawnRound(em, desc, renderData, evt, evt.From + side * 0.22f, evt.To + side * 0.12f,
                    0.09f, 1f, 1f, 1f);
                break;
            case 5:
                // One wider, longer, slower round after a short charge delay.
                SpawnRound(em, desc, renderData, evt, evt.From, evt.To, 0.12f, 1.8f, 1.3f, 0.6f);
                RaceShotFx.QueueCharge(in evt);
                break;
            default:
                SpawnRound(em, desc, renderData, evt, evt.From, evt.To, 0f, 1f, 1f, 1f);
                break;
        }
    }

    private static void SpawnRound(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt, float3 from, float3 to, float delay,
        float widthMul, float lengthMul, float speedMul)
    {
        evt.From = from;
        evt.To = to;
        // One random side is chosen per round and passed to every layer of it, so all of its
        // layers agree.
        float streakSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        // A zero color never goes through RaceShotFx.
        bool race = evt.Color != 0 && RaceShotFx.BodyLeads(evt.Color);
        if (race)
        {
            // RaceShotFx drives the body's per-frame motion for this color.
            float bodySpeed = (evt.Style == 1 ? BulletSpeed
                : evt.Style == 8 ? PulseSpeed : NeedleSpeed) * speedMul;
            // This uses the same flight-time formula as SpawnStreakShot with the same per-style
            // speed, so the body RaceShotFx drives and the streaks arrive together. Keep the two
            // in step.
            float bodyTime = math.max(NeedleWidth, math.length(to - from) / bodySpeed);
            if (evt.ShotPath != ShotPaths.Straight)
            {
                bodyTime = math.max(bodyTime, ShotPaths.MinDrawnFlightSeconds);
            }

            RaceShotFx.QueueBody(in evt,
                new Vector3(from.x, from.y, from.z), new Vector3(to.x, to.y, to.z),
                streakSide, delay, bodyTime);
        }

        switch (evt.Style)
        {
            case 1:
                if (evt.Color != 0)
                {
                    // The projectile in the weapon's own color inside a
                    // team-colored halo.
                    SpawnBulletHalo(em, desc, renderData, evt, BulletSpeed * speedMul,
                        BulletLength * lengthMul, BulletWidth * widthMul, delay, streakSide, race);
                }
                else
                {
                    SpawnBullet(em, desc, renderData, evt, BulletDefault, BulletBoost,
                        BulletSpeed * speedMul, BulletLength * lengthMul, BulletWidth * widthMul, delay, streakSide);
                }
                break;
            case 8:
                // Each bead is its own round, spaced by a short gap.
                for (int b = 0; b < PulseBeads; b++)
                {
                    // Only the leading bead lays a trail.
                    SpawnBullet(em, desc, renderData, evt,
                        evt.Color != 0
                            ? (race ? TracerPalette.TeamColor(evt.Team)
                                : TracerPalette.Accented(TracerPalette.TeamColor(evt.Team), evt.Color))
                            : PulseDefault,
                        3.5f, PulseSpeed * speedMul, PulseLength * lengthMul * (race ? 0.6f : 1f),
                        PulseWidth * widthMul, delay + b * PulseGap, streakSide, layTrail: b == 0);
                }
                break;
            default:
                // Each needle as a fading burst: the weapon-color head
                // followed by team-colored round-tails.
                if (evt.Color != 0)
                {
                    SpawnNeedleFade(em, desc, renderData, evt, NeedleSpeed * speedMul,
                        NeedleLength * lengthMul, NeedleWidth * widthMul, delay, streakSide, race);
                }
                else
                {
                    SpawnBullet(em, desc, renderData, evt, NeedleDefault, 4f,
                        NeedleSpeed * speedMul, NeedleLength * lengthMul, NeedleWidth * widthMul, delay, streakSide);
                }
                break;
        }
    }

    private static Material TeamMaterial(LaserTracerRenderData renderData, TeamID team)
    {
        // The cached material is rebuilt if it has been destroyed, because a destroyed Unity
        // object compares equal to null.
        if (!renderData.MaterialCache.TryGetValue(team, out Material material) || material == null)
        {
            material = MakeMaterial(renderData.UnlitShader, TeamGlowColors.Get(team));
            renderData.MaterialCache[team] = material;
        }

        return material;
    }

    /// <summary>
    /// A beam-mesh segment stretched from one world point to another until
    /// its lifetime runs out.
    /// </summary>
    private static void SpawnSegment(
        EntityManager em, RenderMeshDescription desc, RenderMeshArray array,
        float3 from, float3 to, float width, float life)
    {
        float3 segment = to - from;
        float length = math.length(segment);
        Entity beam = em.CreateEntity();
        RenderMeshUtility.AddComponents(beam, em, in desc, array,
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        // The beam mesh spans z in [0,1]; a PostTransformMatrix stretches
        // it from its origin into from->to.
        em.AddComponentData(beam, LocalTransform.FromPositionRotationScale(
            from, quaternion.LookRotationSafe(segment, math.up()), 1f));
        em.AddComponentData(beam, new PostTransformMatrix
        {
            Value = float4x4.Scale(width, width, length)
        });
        em.AddComponentData(beam, new LocalToWorld());
        em.AddComponentData(beam, new LaserTracerLifetime { Remaining = life });
    }

    private static void SpawnLaser(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData, LaserTracerEvent evt)
    {
        // The layered beam applies only to style 0 with a color. Other styles that reach here, or
        // shots without a color, get one team-material beam.
        if (evt.Color != 0 && evt.Style == 0)
        {
            // Three layers: a wide and a medium team-color beam with the
            // shot color at its heart.
            Shader shader = renderData.UnlitShader;
            Mesh mesh = renderData.BeamMesh;
            uint color = TracerPalette.TeamColor(evt.Team);
            SpawnSegment(em, desc, new RenderMeshArray(
                new[] { FxMeshes.GetMaterial(shader, color, 1.3f, overlay: true, queueBump: 0) },
                new[] { mesh }), evt.From, evt.To, BeamWidth * 3.2f, LifetimeSeconds);
            SpawnSegment(em, desc, new RenderMeshArray(
                new[] { FxMeshes.GetMaterial(shader, color, 3.5f, overlay: true, queueBump: 1) },
                new[] { mesh }), evt.From, evt.To, BeamWidth * 1.4f, LifetimeSeconds);
            SpawnSegment(em, desc, new RenderMeshArray(
                new[] { FxMeshes.GetMaterial(shader, evt.Color, 1f, overlay: true, queueBump: 2) },
                new[] { mesh }), evt.From, evt.To, BeamWidth * 0.7f, LifetimeSeconds);
            return;
        }

        RenderMeshArray array = new RenderMeshArray(
            new[] { TeamMaterial(renderData, evt.Team) },
            new[] { renderData.BeamMesh });
        SpawnSegment(em, desc, array, evt.From, evt.To, BeamWidth, LifetimeSeconds);
    }

    private static void SpawnBullet(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt, uint color, float boost, float speed, float length, float width, float delay, float side,
        bool layTrail = true)
    {
        // The tail starts half a body-length behind, so it begins where the short body ends.
        float halfLength = length * 0.5f;
        // A short, wide body followed by a longer, thinner team-colored tail.
        SpawnStreakShot(em, desc, renderData, evt, color, boost, speed,
            halfLength, width * 1.25f, delay, 0f, side, trail: layTrail);
        SpawnStreakShot(em, desc, renderData, evt, TracerPalette.TeamColor(evt.Team), 4f,
            speed, length * NeedleLength, width * 0.7f, delay, halfLength, side);
    }

    /// <summary>
    /// A projectile with a wide team-colored halo and a medium team-colored
    /// layer around a core in the shot color. When the body leads, only the
    /// two team-colored layers are drawn, shorter.
    /// </summary>
    private static void SpawnBulletHalo(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt, float speed, float length, float width, float delay, float side, bool bodyLeads = false)
    {
        uint teamColor = TracerPalette.TeamColor(evt.Team);
        if (bodyLeads)
        {
            SpawnStreakShot(em, desc, renderData, evt, teamColor, 1.5f,
                speed, length * 0.6f, width * 3.4f, delay, 0f, side, queue: 0, trail: true);
            SpawnStreakShot(em, desc, renderData, evt, teamColor, 3.5f,
                speed, length * 0.55f, width * 1.7f, delay, 0f, side, queue: 1);
            return;
        }

        SpawnStreakShot(em, desc, renderData, evt, teamColor, NeedleLength,
            speed, length * 1.1f, width * 3.4f, delay, 0f, side, queue: 0, trail: true);
        SpawnStreakShot(em, desc, renderData, evt, teamColor, 3.5f,
            speed, length, width * 1.7f, delay, 0f, side, queue: 1);
        SpawnStreakShot(em, desc, renderData, evt, evt.Color, 1f,
            speed, length * 1.25f, width * 0.8f, delay, 0f, side, queue: 2);
    }

    /// <summary>
    /// One needle burst: a shot-color head plus two team-colored round-tails
    /// following it. When the body leads, head and tail are both team colored.
    /// </summary>
    private static void SpawnNeedleFade(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt, float speed, float length, float width, float delay, float side,
        bool bodyLeads = false)
    {
        uint teamColor = TracerPalette.TeamColor(evt.Team);
        // The burst is split into three equal pieces laid end to end with lags of 0, 1 and 2 piece
        // lengths. For example, a length of 1.5 gives pieces of 0.5 at lags 0, 0.5 and 1.0.
        float roundLength = length / 3f;
        if (bodyLeads)
        {
            SpawnStreakShot(em, desc, renderData, evt, teamColor, 4f,
                speed, roundLength * 0.7f, width * 1.2f, delay, 0f, side, trail: true);
            SpawnStreakShot(em, desc, renderData, evt, teamColor, 4f,
                speed, roundLength * 0.7f, width * 0.8f, delay, roundLength * 0.7f, side);
            return;
        }

        SpawnStreakShot(em, desc, renderData, evt, evt.Color, 1f,
            speed, roundLength, width * 1.4f, delay, 0f, side, trail: true);
        SpawnStreakShot(em, desc, renderData, evt, teamColor, 4f,
            speed, roundLength, width * 1.1f, delay, roundLength, side);
        SpawnStreakShot(em, desc, renderData, evt, teamColor, 4f,
            speed, roundLength, width * 0.8f, delay, roundLength * 2f, side);
    }

    /// <summary>
    /// One travelling streak: a beam-mesh entity with a <see cref="BulletTracer"/>
    /// that places it along the shot each frame, starting after its delay and
    /// trailing the head by its lag.
    /// </summary>
    private static void SpawnStreakShot(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt, uint color, float boost, float speed, float length, float width,
        float delay, float lag, float side, int queue = 0, bool trail = false)
    {
        Material mat = FxMeshes.GetMaterial(renderData.UnlitShader, color, boost, overlay: true, queueBump: queue);
        RenderMeshArray array = new RenderMeshArray(new[] { mat }, new[] { renderData.BeamMesh });
        Entity streak = em.CreateEntity();
        RenderMeshUtility.AddComponents(streak, em, in desc, array,
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        // The flight time is the shot length divided by the speed. For example, a range of 35 at a
        // speed of 70 gives 0.5 seconds.
        float duration = math.max(NeedleWidth, math.length(evt.To - evt.From) / speed);
        if (evt.ShotPath != ShotPaths.Straight)
        {
            // Shots on a curved path get a minimum flight time.
            duration = math.max(duration, ShotPaths.MinDrawnFlightSeconds);
        }

        em.AddComponentData(streak, LocalTransform.FromPositionRotationScale(evt.From, quaternion.identity,
            1f));
        // Zero scale until the streak is placed along its path each frame.
        em.AddComponentData(streak, new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
        em.AddComponentData(streak, new LocalToWorld());
        em.AddComponentData(streak, new BulletTracer
        {
            From = evt.From,
            To = evt.To,
            Duration = duration,
            Elapsed = -delay,
            Length = length,
            Width = width,
            Lag = lag,
            ShotPath = evt.ShotPath,
            PathWidth = evt.PathWidth,
            PathCycle = evt.PathCycle,
            Side = side,
            Trail = trail && evt.ShotPath != ShotPaths.Straight,
            TrailColor = TracerPalette.TeamColor(evt.Team)
        });
        // The lifetime covers the delay, the whole flight and a 0.05-second margin.
        em.AddComponentData(streak, new LaserTracerLifetime { Remaining = delay + duration + 0.05f });
    }

    /// <summary>
    /// Zigzag arc from the shot origin to the hit point: a chain of straight
    /// segments whose random sway eases in from zero at both ends, so the
    /// endpoints stay put. Without a shot color each segment gets an outer
    /// layer and a thin team-colored core.
    /// </summary>
    private static void SpawnBolt(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt)
    {
        Material outerMat = evt.Color != 0
            ? FxMeshes.GetMaterial(renderData.UnlitShader, evt.Color, 3.5f, overlay: true)
            : TeamMaterial(renderData, evt.Team);
        Material coreMat = FxMeshes.GetMaterial(renderData.UnlitShader,
            TracerPalette.TeamColor(evt.Team), 4f, overlay: true);
        RenderMeshArray outer = new RenderMeshArray(new[] { outerMat }, new[] { renderData.BeamMesh });
        RenderMeshArray core = new RenderMeshArray(new[] { coreMat }, new[] { renderData.BeamMesh });

        float3 shot = evt.To - evt.From;
        float range = math.length(shot);
        float3 dir = math.normalizesafe(shot, new float3(0f, 0f, 1f));
        // Falls back to +X when the shot is vertical, because the cross product with up is zero in
        // that case.
        float3 side = math.normalizesafe(math.cross(dir, new float3(0f, 1f, 0f)), new float3(1f, 0f, 0f));
        // Lift is perpendicular to both side and dir, so the jitter stays off the line of the
        // shot.
        float3 lift = math.cross(side, dir);
        // The segment count is about one per 0.9 units, clamped to 3..9. For example, a range of
        // 4.5 gives 5, a range of 1 gives 3, and a range of 20 gives 9.
        int steps = math.clamp((int)(range / 0.90f), 3, 9);
        float3 prev = evt.From;
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps;
            float3 point = evt.From + shot * t;
            // The last point gets no jitter, so the bolt always ends exactly on the hit point.
            if (i < steps)
            {
                // The sway amplitude is sin(π·t) times BoltJitter, which peaks mid-bolt and fades
                // to zero at the ends.
                float amp = BoltJitter * math.sin(math.PI * t);
                point += side * (UnityEngine.Random.Range(-1f, 1f) * amp)
                       + lift * (UnityEngine.Random.Range(-1f, 1f) * amp);
            }
            if (evt.Color != 0)
            {
                // The weapon color blends into the team color toward the
                // target, brightening as it goes.
                uint team = TracerPalette.TeamColor(evt.Team);
                // Progress runs 1.6 times faster than the segment position, so the far part of the
                // bolt is fully team colored. For example, with 5 steps, segment 1 is at 0.16,
                // while segments 4 and 5 saturate at 1.
                float progress = math.saturate(((i - 0.5f) / steps) * 1.6f);
                uint color = TracerPalette.Mix(evt.Color, team, progress);
                Material mat = FxMeshes.GetMaterial(renderData.UnlitShader, color,
                    math.lerp(1f, 3.5f, progress), overlay: true);
                RenderMeshArray array = new RenderMeshArray(new[] { mat }, new[] { renderData.BeamMesh });
                SpawnSegment(em, desc, array, prev, point, BoltWidth * 1.25f, BoltLife);
            }
            else
            {
                SpawnSegment(em, desc, outer, prev, point, BoltWidth, BoltLife);
                SpawnSegment(em, desc, core, prev, point, BoltCoreWidth, BoltLife);
            }
            prev = point;
        }
    }

    /// <summary>
    /// The flak shell: a short streak that flies to the burst point partway
    /// along the shot and bursts there.
    /// </summary>
    private static void SpawnFlak(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        LaserTracerEvent evt)
    {
        float3 shot = evt.To - evt.From;
        float range = math.length(shot);
        uint color = evt.Color != 0 ? evt.Color : FlakDefault;
        float3 burst = evt.From + shot * FlakBurstFraction;
        // The shell's rise time is the distance to the burst point divided by the shell speed. For
        // example, a range of 20 gives 10 / 16 = 0.625 seconds. The floor of 0.05 covers very
        // short shots.
        float rise = math.max(0.05f, (range * FlakBurstFraction) / FlakShellSpeed);

        // The shell carries the real target in FinalTo past its own To, which is the burst point.
        // Its entity lives one second past the rise.
        SpawnStreak(em, desc, renderData, new CurvedStreak
        {
            From = evt.From,
            To = burst,
            Offset = float3.zero,
            FinalTo = evt.To,
            Duration = rise,
            Elapsed = 0f,
            Length = 0.5f,
            Width = 0.11f,
            Burst = 1,
            Color = color,
            TeamColor = TracerPalette.TeamColor(evt.Team)
        }, rise + 1f);
    }

    /// <summary>
    /// The airburst: one brief spark at the burst point plus four clusters of
    /// three fragments, each arcing out around the shell's line of travel and
    /// landing near the target.
    /// </summary>
    private static void SpawnFlakBurst(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        CurvedStreak shell, float landIn = 0f)
    {
        Material sparkMat = FxMeshes.GetMaterial(renderData.UnlitShader,
            shell.TeamColor != 0 ? shell.TeamColor : 0xFFFFE9C0u, 4f, overlay: true);
        RenderMeshArray sparkArray = new RenderMeshArray(new[] { sparkMat }, new[] { FxMeshes.Sphere() });
        Entity spark = em.CreateEntity();
        RenderMeshUtility.AddComponents(spark, em, in desc, sparkArray,
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        em.AddComponentData(spark, LocalTransform.FromPositionRotationScale(
            shell.To, quaternion.identity, 1f));
        em.AddComponentData(spark, new PostTransformMatrix { Value = float4x4.Scale(0.55f, 0.55f, 0.55f) });
        em.AddComponentData(spark, new LocalToWorld());
        // The spark exists for only 0.08 seconds, much briefer than the fragments.
        em.AddComponentData(spark, new LaserTracerLifetime { Remaining = 0.08f });

        // Clusters spread around the hit on the plane transverse to the
        // shell's own travel.
        float3 delta = shell.FinalTo - shell.To;
        float deltaLength = math.length(delta);
        float3 along = math.normalizesafe(delta, new float3(0f, 0f, 1f));
        // Falls back to +X when the travel is vertical, because the cross product with up is zero
        // in that case.
        float3 perpA = math.normalizesafe(math.cross(along, new float3(0f, 1f, 0f)), new float3(1f, 0f, 0f));
        float3 perpB = math.cross(perpA, along);
        // The spread radius scales with the remaining distance to the target and is clamped to
        // 0.5..1.8. For example, 5 units gives 1.1, and 20 units is capped at 1.8.
        float radius = math.clamp(deltaLength * 0.22f, 0.5f, 1.8f);
        // Fragments use the team color when one is set; otherwise they use the shell color
        // lightened toward white.
        uint streakColor = shell.TeamColor != 0 ? shell.TeamColor : Lighten(shell.Color);
        for (int c = 0; c < FlakClusters; c++)
        {
            // The cluster phases are π/4 + c·π/2, that is 45°, 135°, 225° and 315°. This puts the
            // four clusters on the diagonals between perpA and perpB rather than on the axes.
            float phase = math.PI * 0.25f + c * (math.PI * 0.5f);
            float3 axis = perpA * math.cos(phase) + perpB * math.sin(phase);
            for (int m = 0; m < FlakMicrosPerCluster; m++)
            {
                float delay = m * 0.03f;
                // Each fragment lands at a random point within 0.5 of the target, so the hits
                // scatter around it.
                float3 end = shell.FinalTo + (float3)UnityEngine.Random.insideUnitSphere * 0.5f;
                // The apex pushes out 0.85, 1.0 and 1.15 times the radius for fragments 0, 1 and
                // 2, plus a small random wobble, so the fragments in a cluster fan apart.
                float3 apex = axis * (radius * (0.85f + 0.15f * m)) +
                              (float3)UnityEngine.Random.insideUnitSphere * 0.12f;
                // Floored at 0.5 so the bulge term above never divides by a near-zero chord when a
                // fragment lands almost on the burst point.
                float chord = math.max(0.5f, math.length(end - shell.To));
                // Approximate arc length of the hop.
                float hopLength = chord + 2.47f * math.lengthsq(apex) / chord;
                // With a landing deadline (landIn > 0), each fragment's flight is shortened by its
                // own delay so all three in a cluster land together. For example, landIn 0.5 and
                // delay 0.06 give a hop of 0.44. Without a deadline, the time comes from arc
                // length and fragment speed. Either way it is never below 0.05.
                float hopTime = landIn > 0f
                    ? math.max(0.05f, landIn - delay)
                    : math.max(0.05f, hopLength / FlakMicroSpeed);
                SpawnStreak(em, desc, renderData, new CurvedStreak
                {
                    From = shell.To,
                    To = end,
                    Offset = apex,
                    FinalTo = end,
                    Duration = hopTime,
                    Elapsed = -delay,
                    Length = 0.35f,
                    Width = 0.05f,
                    Burst = 0,
                    Color = streakColor
                }, delay + hopTime + 0.1f);
            }
        }
    }

    /// <summary>
    /// One curved flak streak: a streak material on the beam mesh,
    /// stretched along its arc each frame.
    /// </summary>
    private static void SpawnStreak(
        EntityManager em, RenderMeshDescription desc, LaserTracerRenderData renderData,
        CurvedStreak streak, float life)
    {
        Material mat = FxMeshes.GetMaterial(renderData.UnlitShader, streak.Color, 3.5f, overlay: true);
        RenderMeshArray array = new RenderMeshArray(new[] { mat }, new[] { renderData.BeamMesh });
        Entity streakEntity = em.CreateEntity();
        RenderMeshUtility.AddComponents(streakEntity, em, in desc, array,
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        em.AddComponentData(streakEntity, LocalTransform.FromPositionRotationScale(
            streak.From, quaternion.identity, 1f));
        // Overwritten with the live arc each frame.
        em.AddComponentData(streakEntity, new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
        em.AddComponentData(streakEntity, new LocalToWorld());
        em.AddComponentData(streakEntity, streak);
        em.AddComponentData(streakEntity, new LaserTracerLifetime { Remaining = life });
    }

    /// <summary>
    /// Halfway between the packed color and white, fully opaque.
    /// </summary>
    private static uint Lighten(uint packed)
    {
        // Each channel is averaged with 255. For example, a channel of 0 becomes 127 and one of
        // 200 becomes 227. The input alpha is ignored.
        uint r = ((packed >> 16 & 0xFFu) + 0xFFu) / 2;
        uint g = ((packed >> 8 & 0xFFu) + 0xFFu) / 2;
        uint b = ((packed & 0xFFu) + 0xFFu) / 2;
        return 0xFF000000u | (r << 16) | (g << 8) | b;
    }

    /// <summary>
    /// Cross of two quads along +Z, so the beam reads from any angle:
    /// X spans -0.5..0.5, Y spans -0.5..0.5.
    /// </summary>
    private static Mesh BuildBeamMesh()
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        // Two quads cross along Z, so the beam never collapses to a line when seen edge-on.
        AddQuad(vertices, triangles,
            new Vector3(-0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 1f),
            new Vector3(0.5f, 0f, 1f), new Vector3(0.5f, 0f, 0f));
        AddQuad(vertices, triangles,
            new Vector3(0f, -0.5f, 0f), new Vector3(0f, -0.5f, 1f),
            new Vector3(0f, 0.5f, 1f), new Vector3(0f, 0.5f, 0f));

        Mesh mesh = new Mesh { name = "LaserBeam" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Unlit material in a team's glow color.
    /// </summary>
    private static Material MakeMaterial(Shader shader, float4 glow)
    {
        var mat = new Material(shader);
        mat.SetColor("_BaseColor", new Color(glow.x, glow.y, glow.z, 1f));
        // Beams are double-sided so they read from any angle.
        mat.SetFloat("_Cull", (float)CullMode.Off);
        // No depth writes and no depth test, drawn in the transparent queue.
        mat.SetFloat("_ZWrite", 0f);
        mat.SetFloat("_ZTest", (float)CompareFunction.Always);
        // 3000 is Unity's Transparent queue.
        mat.renderQueue = 3000;
        return mat;
    }

    private static void AddQuad(List<Vector3> vertices, List<int> triangles,
        Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int start = vertices.Count;
        vertices.Add(a);
        vertices.Add(b);
        vertices.Add(c);
        vertices.Add(d);
        // Each quad is two triangles sharing the a→c diagonal.
        triangles.Add(start);
        triangles.Add(start + 1);
        triangles.Add(start + 2);
        triangles.Add(start);
        triangles.Add(start + 2);
        triangles.Add(start + 3);
    }

    /// <summary>
    /// Ages every tracer entity: counts <see cref="LaserTracerLifetime"/> down and destroys the
    /// expired ones, moves the travelling <see cref="BulletTracer"/> streaks along their shot (and
    /// lays the path ribbon behind the ones that trail), and flies the curved flak streaks along
    /// their arc, bursting a shell when it reaches its burst point.
    /// </summary>
    private void TickLifetimes(ref SystemState state, EntityManager em)
    {
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        NativeList<Entity> expired = new NativeList<Entity>(Allocator.Temp);
        List<PathRibbon> ribbons = new List<PathRibbon>();
        List<CurvedStreak> bursts = new List<CurvedStreak>();

        foreach (var (tracer, xform, matrix) in SystemAPI
            .Query<RefRW<BulletTracer>, RefRW<LocalTransform>, RefRW<PostTransformMatrix>>())
        {
            tracer.ValueRW.Elapsed += dt;
            BulletTracer t = tracer.ValueRO;
            float total = math.length(t.To - t.From);
            // Still in its delay, or a zero-length shot: nothing to show.
            if (t.Elapsed <= 0f || total < 1e-4f || t.Duration <= 0f)
            {
                matrix.ValueRW.Value = float4x4.Scale(0f, 0f, 0f);
                continue;
            }

            float speed = total / t.Duration;
            // The head runs at the shot speed and waits at the hit point; the streak trails it by
            // its lag and is at most its length long, so it shrinks into the hit point once the
            // head has arrived.
            float headDist = math.clamp(t.Elapsed * speed - t.Lag, 0f, total);
            float tailDist = math.clamp(t.Elapsed * speed - t.Lag - t.Length, 0f, total);
            float3 head = StreakPoint(in t, headDist, total);
            float3 tail = StreakPoint(in t, tailDist, total);
            float3 span = head - tail;
            float spanLength = math.length(span);
            if (spanLength < 1e-4f)
            {
                matrix.ValueRW.Value = float4x4.Scale(0f, 0f, 0f);
            }
            else
            {
                xform.ValueRW.Position = tail;
                xform.ValueRW.Rotation = quaternion.LookRotationSafe(span, math.up());
                matrix.ValueRW.Value = float4x4.Scale(t.Width, t.Width, spanLength);
            }

            // A trailing streak on a curved path leaves a ribbon along the arc it flew, one piece
            // per PathTrailStep of head travel (and a last piece when it arrives).
            if (t.Trail)
            {
                if (!t.HaveLast)
                {
                    tracer.ValueRW.LastHeadDist = headDist;
                    tracer.ValueRW.HaveLast = true;
                }
                else if (headDist - t.LastHeadDist >= PathTrailStep
                    || (headDist >= total && headDist > t.LastHeadDist))
                {
                    ribbons.Add(new PathRibbon
                    {
                        From = StreakPoint(in t, t.LastHeadDist, total),
                        To = head,
                        Color = t.TrailColor,
                        Width = t.Width * 0.8f
                    });
                    tracer.ValueRW.LastHeadDist = headDist;
                }
            }
        }

        foreach (var (streak, xform, matrix) in SystemAPI
            .Query<RefRW<CurvedStreak>, RefRW<LocalTransform>, RefRW<PostTransformMatrix>>())
        {
            streak.ValueRW.Elapsed += dt;
            CurvedStreak s = streak.ValueRO;
            if (s.Elapsed <= 0f || s.Duration <= 0f)
            {
                matrix.ValueRW.Value = float4x4.Scale(0f, 0f, 0f);
                continue;
            }

            // A burst shell vanishes at its burst point; Burst 2 marks one that has burst.
            if (s.Burst == 2)
            {
                matrix.ValueRW.Value = float4x4.Scale(0f, 0f, 0f);
                continue;
            }

            if (s.Burst == 1 && s.Elapsed >= s.Duration)
            {
                bursts.Add(s);
                streak.ValueRW.Burst = 2;
                matrix.ValueRW.Value = float4x4.Scale(0f, 0f, 0f);
                continue;
            }

            float chord = math.max(0.01f, math.length(s.To - s.From));
            // The streak's length as a share of the flight, so the tail follows the head along the
            // same arc and the streak shrinks into its landing point.
            float lengthShare = s.Length / chord;
            float headT = math.saturate(s.Elapsed / s.Duration);
            float tailT = math.saturate(s.Elapsed / s.Duration - lengthShare);
            float3 head = PathPoint(in s, headT);
            float3 tail = PathPoint(in s, tailT);
            float3 span = head - tail;
            float spanLength = math.length(span);
            if (spanLength < 1e-4f)
            {
                matrix.ValueRW.Value = float4x4.Scale(0f, 0f, 0f);
                continue;
            }

            xform.ValueRW.Position = tail;
            xform.ValueRW.Rotation = quaternion.LookRotationSafe(span, math.up());
            matrix.ValueRW.Value = float4x4.Scale(s.Width, s.Width, spanLength);
        }

        foreach (var (life, entity) in SystemAPI.Query<RefRW<LaserTracerLifetime>>().WithEntityAccess())
        {
            life.ValueRW.Remaining -= dt;
            if (life.ValueRO.Remaining <= 0f)
            {
                expired.Add(entity);
            }
        }

        // Structural changes wait until every query above has finished.
        for (int i = 0; i < expired.Length; i++)
        {
            em.DestroyEntity(expired[i]);
        }
        expired.Dispose();

        if (ribbons.Count == 0 && bursts.Count == 0)
        {
            return;
        }

        LaserTracerRenderData renderData = em.GetComponentData<LaserTracerRenderData>(renderDataEntity);
        RenderMeshDescription desc = new RenderMeshDescription(ShadowCastingMode.Off, receiveShadows: false);
        for (int i = 0; i < ribbons.Count; i++)
        {
            PathRibbon ribbon = ribbons[i];
            Material mat = FxMeshes.GetMaterial(renderData.UnlitShader, ribbon.Color, 2.6f, overlay: true);
            RenderMeshArray array = new RenderMeshArray(new[] { mat }, new[] { renderData.BeamMesh });
            SpawnSegment(em, desc, array, ribbon.From, ribbon.To, ribbon.Width, PathTrailLife);
        }

        for (int i = 0; i < bursts.Count; i++)
        {
            SpawnFlakBurst(em, desc, renderData, bursts[i]);
        }
    }

    /// <summary>
    /// The point a distance along a streak's shot, bent off the straight line by its shot path.
    /// </summary>
    private static float3 StreakPoint(in BulletTracer t, float distance, float total)
    {
        float3 dir = (t.To - t.From) / total;
        float3 point = t.From + dir * distance;
        if (t.ShotPath == ShotPaths.Straight)
        {
            return point;
        }

        // Across is horizontal and square to the shot, falling back to +X for a vertical shot.
        float3 across = math.normalizesafe(math.cross(math.up(), dir), new float3(1f, 0f, 0f));
        float p = ShotPaths.Ease(t.ShotPath, distance / total);
        // The same closed-form offset RaceShotFx gives the flying body, over the shot's length, so
        // the streak and the body follow one path.
        return point + ShotPaths.Offset(t.ShotPath, p, total, across, math.up(), t.Side,
            t.PathWidth, t.PathCycle);
    }
}
