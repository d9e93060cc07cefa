using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

/// <summary>Visual effects of a match (issue 26): an empty sandbox match with a camera (batch mode off),
/// units from the game's unit files fighting so that every kind of effect occurs.</summary>
public class EffectsTests
{
    private static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    private static string Tail(Harness run) => string.Join("\n", run.Log.TakeLast(30));

    private static float3 Pos(Entity e) => Em.GetComponentData<LocalTransform>(e).Position;

    /// <summary>Ground distance from a point to the segment a-b.</summary>
    private static float OffSegment(float3 p, float3 a, float3 b)
    {
        float2 q = p.xz, u = a.xz, v = b.xz;
        float2 d = v - u;
        float t = math.saturate(math.dot(q - u, d) / math.max(1e-6f, math.dot(d, d)));
        return math.distance(q, u + d * t);
    }

    private static T[] All<T>(EntityQuery query) where T : unmanaged, IComponentData
        => query.ToComponentDataArray<T>(Allocator.Temp).ToArray();

    [Fact]
    public void MatchEffectsExistFollowTheirUnitsAndExpire()
    {
        using var run = new Harness("Game", 1f / 30f, null, false);
        Assert.True(run.StepUntil(() => Hud.Button("Solo Modes") != null, 120));
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Sandbox and Replay"));
        Hud.Click(Hud.Button("Empty match"));
        Assert.True(run.StepUntil(() => run.Logged("[TestMode] ready"), 600), Tail(run));
        Hud.Click(Hud.Button("Go"));
        var phase = Em.CreateEntityQuery(typeof(MatchPhase));
        Assert.True(run.StepUntil(() => phase.GetSingleton<MatchPhase>().Running, 400), Tail(run));

        // Team A: a shell, a rifle tracer, a flamer cone, a heal beam on a hurt ally and a charge, all
        // at one big target of team B; a raider of team B in reach of team A's main base draws its missiles.
        var em = Em;
        var grenadier = CombatTests.Spawn("grenadier", TeamID.A, -5f, 6f);
        var sniper = CombatTests.Spawn("sniper", TeamID.A, -6f, 4f);
        var mclav = CombatTests.Spawn("mclav", TeamID.A, -2f, 5f);
        var medic = CombatTests.Spawn("medic", TeamID.A, -7f, 7.5f);
        var ally = CombatTests.Spawn("riot_trooper", TeamID.A, -6f, 7.5f);
        var trooper = CombatTests.Spawn("riot_trooper", TeamID.A, -3f, 3f, "Charge");
        var target = CombatTests.Spawn("behemoth", TeamID.B, 3f, 5f);
        var raider = CombatTests.Spawn("riot_trooper", TeamID.B, -20f, -5f);
        var hurt = em.GetComponentData<UnitHealth>(ally);
        hurt.Current = fp.FromFloat(20f);
        em.SetComponentData(ally, hurt);

        var kinds = new[] { typeof(ProjectileFx), typeof(MissileVisual), typeof(BulletTracer), typeof(ConeLineLifetime), typeof(StreakLifetime) };
        var queries = kinds.Select(t => em.CreateEntityQuery(t, typeof(LocalTransform))).ToArray();
        var seen = new bool[kinds.Length];
        var pool = em.CreateEntityQuery(typeof(HealBeamPool));
        var bars = em.CreateEntityQuery(typeof(HealthBarLink), typeof(LocalTransform));
        var proxies = em.CreateEntityQuery(typeof(UnitPartProxy), typeof(LocalTransform));
        bool beamSeen = false;
        long lastCooldown = 0;
        float3 targetAt = default;
        bool AllSeen()
        {
            Assert.True(em.Exists(target) && em.Exists(raider), "target gone");
            targetAt = Pos(target);
            // Each effect seen is checked where it is: shells and rounds on the line from their
            // shooter to the target, cones at the flamer, streaks on the charging trooper.
            foreach (var shell in All<ProjectileFx>(queries[0]))
            {
                float3 head = em.GetComponentData<LocalToWorld>(shell.Child).Position;
                Assert.True(OffSegment(head, Pos(grenadier), targetAt) < 1.5f, "shell at " + head);
            }
            // Missiles fly from a main base to their landing point within its reach.
            foreach (var (missile, visual) in All<InFlightProjectile>(queries[1]).Zip(All<MissileVisual>(queries[1])))
            {
                float2 launch = missile.LaunchPos.ToFloat2(), aim = missile.AimPos.ToFloat2();
                float3 hull = em.GetComponentData<LocalToWorld>(visual.Hull).Position;
                Assert.True(math.distance(launch, new float2(missile.AttackerTeam == TeamID.A ? -14f : 14f, 0f)) < 3f, "missile from " + launch);
                Assert.True(OffSegment(hull, new float3(launch.x, 0f, launch.y), new float3(aim.x, 0f, aim.y)) < 1f, "missile at " + hull);
                Assert.True(math.distance(launch, aim) < 14f, "missile to " + aim);
            }
            // Every rifle shot is drawn, whichever step of the frame fired it.
            long cooldown = em.GetComponentData<CombatState>(sniper).CooldownRemaining.Raw;
            if (cooldown > lastCooldown)
            {
                Assert.True(All<BulletTracer>(queries[2]).Any(r => math.distance(r.From.xz, Pos(sniper).xz) < 1.5f), "rifle shot not drawn");
            }
            lastCooldown = cooldown;
            foreach (var round in All<BulletTracer>(queries[2]))
            {
                Assert.True(math.distance(round.To.xz, targetAt.xz) < 2f, "round to " + round.To);
            }
            foreach (var round in All<LocalTransform>(queries[2]))
            {
                Assert.True(OffSegment(round.Position, Pos(sniper), targetAt) < 1.5f || OffSegment(round.Position, Pos(medic), targetAt) < 1.5f,
                    "round at " + round.Position);
            }
            foreach (var cone in All<LocalTransform>(queries[3]))
            {
                Assert.True(math.distance(cone.Position.xz, Pos(mclav).xz) < 1.5f, "cone at " + cone.Position);
            }
            foreach (var streak in All<LocalTransform>(queries[4]))
            {
                Assert.True(math.distance(streak.Position.xz, Pos(trooper).xz) < 2f, "streak at " + streak.Position);
            }
            for (int i = 0; i < kinds.Length; i++)
            {
                seen[i] |= !queries[i].IsEmpty;
            }

            // The heal beam's visible segments run from the medic to its ally.
            var segments = em.GetComponentData<HealBeamPool>(pool.GetSingletonEntity()).Segments
                .Where(s => em.GetComponentData<PostTransformMatrix>(s).Value.c2.z > 0f).ToArray();
            foreach (var segment in segments)
            {
                Assert.True(OffSegment(Pos(segment), Pos(medic), Pos(ally)) < 0.5f, "beam at " + Pos(segment));
            }
            beamSeen |= segments.Length > 0;
            return beamSeen && seen.All(s => s);
        }
        Assert.True(run.StepUntil(AllSeen, 600), "never seen: " + string.Join(", ", kinds.Where((t, i) => !seen[i]).Select(t => t.Name))
            + (beamSeen ? "" : " heal beam") + "\n" + Tail(run));

        // Every unit carries its bars and part proxies, which stand on it.
        foreach (var unit in new[] { grenadier, sniper, mclav, medic, ally, trooper, target })
        {
            Assert.Contains(All<HealthBarLink>(bars), b => b.Owner == unit);
            Assert.Contains(All<UnitPartProxy>(proxies), p => p.Owner == unit);
        }
        foreach (var (link, at) in All<HealthBarLink>(bars).Zip(All<LocalTransform>(bars)))
        {
            Assert.True(math.distance(at.Position.xz, Pos(link.Owner).xz) < 0.5f);
        }
        foreach (var (proxy, at) in All<UnitPartProxy>(proxies).Zip(All<LocalTransform>(proxies)))
        {
            Assert.True(math.distance(at.Position, Pos(proxy.Owner)) < 0.5f);
        }

        // The fight ends: every unit leaves the board, and within a few hundred ticks no effect is left
        // behind (the beam's pooled segments are hidden, the bases keep their bars).
        foreach (var unit in em.CreateEntityQuery(typeof(UnitTypeId), typeof(UnitHealth)).ToEntityArray(Allocator.Temp))
        {
            em.DestroyEntity(unit);
        }
        run.StepUntil(() => false, 100);
        foreach (var kind in kinds.Concat(new[] { typeof(UnitPartProxy), typeof(LaserTracerLifetime), typeof(CurvedStreak), typeof(RibbonSegment) }))
        {
            var left = em.CreateEntityQuery(kind);
            Assert.True(left.IsEmpty, left.CalculateEntityCount() + " " + kind.Name + " left");
        }
        Assert.All(All<HealthBarLink>(bars), b => Assert.True(em.Exists(b.Owner)));
        Assert.All(em.GetComponentData<HealBeamPool>(pool.GetSingletonEntity()).Segments,
            s => Assert.Equal(0f, em.GetComponentData<PostTransformMatrix>(s).Value.c2.z));
    }
}
