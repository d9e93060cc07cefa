/*
 * Combat tests in an empty sandbox match. Match drives the HUD to start a match and waits until
 * MatchPhase reports it running. Spawn then places units directly, skipping any spawn queue. Each
 * test steps the harness with StepUntil until a condition on health, status effects, combat state
 * or positions holds. On failure the message is the last 30 log lines from Tail. The asserted
 * numbers come from the game's unit files, such as the shield, health and armor values worked
 * through in the comments.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

/// <summary>Combat in a match (scene Game, an empty sandbox match): units from the game's unit files fight.</summary>
public class CombatTests
{
    /// <summary>Opens Solo Modes, Sandbox and Replay, Empty match, presses Go at the fastest speed.</summary>
    internal static Harness Match(bool fast = true)
    {
        var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Sandbox and Replay"));
        Hud.Click(Hud.Button("Empty match"));
        // Waits up to 600 steps for the sandbox to log that it is ready, and reports the log tail
        // if it never does.
        Assert.True(run.StepUntil(() => run.Logged("[TestMode] ready"), 600), string.Join("\n", run.Log.TakeLast(30)));
        Hud.Click(Hud.Button("Go"));
        // fast picks the 4x speed button, otherwise 1x.
        Hud.Click(Hud.Button(fast ? "4x" : "1x"));
        var phase = Em.CreateEntityQuery(typeof(MatchPhase));
        // The match counts as started only once the MatchPhase singleton reports Running, within
        // 400 steps.
        Assert.True(run.StepUntil(() => phase.GetSingleton<MatchPhase>().Running, 400), Tail(run));
        return run;
    }

    /// <summary>
    /// Re-reads the default world's EntityManager on each use.
    /// </summary>
    private static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>Spawns one unit of a catalog type as SpawningSystem does: the catalog's prefab, the type's stat
    /// override and, when an upgrade is named, that upgrade folded in as its chosen flavor.</summary>
    internal static Entity Spawn(string unit, TeamID team, float x, float y, string upgrade = null)
    {
        var em = Em;
        var catalog = em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonEntity();
        var entries = em.GetBuffer<UnitCatalogEntry>(catalog);
        int type = -1;
        for (int i = 0; i < entries.Length; i++)
        {
            // The name matches either the icon key with underscores removed, compared
            // case-insensitively ("riot_trooper" against "riottrooper"), or the display name. The
            // loop does not break, so the last match wins.
            if (entries[i].IconKey.ToString().Equals(unit.Replace("_", ""), StringComparison.OrdinalIgnoreCase)
                || entries[i].DisplayName.ToString().Equals(unit, StringComparison.OrdinalIgnoreCase))
            {
                type = i;
            }
        }
        Assert.True(type >= 0, "no unit " + unit);
        // The buffer indexer returns a copy, so folding upgrades below changes only this spawn's
        // stats.
        var ov = em.GetBuffer<UnitStatOverride>(em.CreateEntityQuery(typeof(UnitStatOverride)).GetSingletonEntity())[type];
        var attack = ov.Attack;
        var ability = ov.InnateAbility;
        var onHit = ov.InnateOnHit;
        if (upgrade != null)
        {
            var defs = em.GetBuffer<UnitUpgradeDef>(catalog);
            int index = -1;
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].UnitType == type && defs[i].Name.ToString() == upgrade)
                {
                    // The mask bit comes from the def's Index, not its buffer position. For
                    // example, Charge at Index 10 gives the mask 1 << 10 = 1024, with only that
                    // upgrade owned.
                    index = defs[i].Index;
                }
            }
            Assert.True(index >= 0, "no upgrade " + upgrade);
            SpawningSystem.FoldOwnedUpgrades(ref ov, ref attack, ref ability, ref onHit, (byte)type, 1u << index, 0, index, defs);
        }
        var counterEntity = em.CreateEntityQuery(typeof(SpawnCounter)).GetSingletonEntity();
        var counter = em.GetComponentData<SpawnCounter>(counterEntity);
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        // Flying units start at height 3, others at 0.
        UnitSpawnUtil.SpawnUnit(ref ecb, entries[type].Prefab, (byte)type, true, ov, ov.Flight.IsFlying ? 3f : 0f,
            team, new fp2(fp.FromFloat(x), fp.FromFloat(y)), ref counter, attack, ability, onHit,
            default, (byte)(team == TeamID.A ? 1 : 4));
        ecb.Playback(em);
        ecb.Dispose();
        // The counter was advanced through ref during the spawn and is written back, so the next
        // Spawn gets a new sequence number.
        em.SetComponentData(counterEntity, counter);
        var units = em.CreateEntityQuery(typeof(SpawnSequence)).ToEntityArray(Allocator.Temp);
        // The new unit is the one whose SpawnSequence equals one less than the counter's Next
        // after playback.
        return units.ToArray().First(e => em.GetComponentData<SpawnSequence>(e).Value == counter.Next - 1);
    }

    private static UnitHealth Health(Entity e) => Em.GetComponentData<UnitHealth>(e);

    /// <summary>
    /// A unit counts as gone once destroyed or once its health is marked dead.
    /// </summary>
    private static bool Gone(Entity e) => !Em.Exists(e) || Health(e).IsDead;

    private static T Get<T>(Entity e) where T : unmanaged, IComponentData => Em.GetComponentData<T>(e);

    private static float X(Entity e) => Get<SimPosition>(e).Value.x.ToFloat();

    private static float Gap(Entity a, Entity b) => fp2.Length(Get<SimPosition>(a).Value - Get<SimPosition>(b).Value).ToFloat();

    private static bool Has(Entity e, StatusEffectType type)
    {
        // A destroyed unit reads as having no effect, so waits on it do not throw.
        if (!Em.Exists(e))
        {
            return false;
        }
        foreach (var effect in Em.GetBuffer<ActiveStatusEffect>(e))
        {
            if (effect.Type == type)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Poison damage the unit's pools took so far (its damage tally).</summary>
    private static float Poisoned(Entity e)
    {
        var cells = Health(e).Tally.Cells;
        // Reads cell Poison * 5 + 2 of the tally and divides the raw 16.16 value by 65536. A tally
        // too short to have that cell reads as 0.
        return cells.Length > DamageCat.Poison * 5 + 2 ? cells[DamageCat.Poison * 5 + 2] / 65536f : 0f;
    }

    private static string Tail(Harness run) => string.Join("\n", run.Log.TakeLast(30));

    [Fact]
    public void TwoUnitsCloseInFireAndOneDies()
    {
        using var run = Match();
        var trooper = Spawn("riot_trooper", TeamID.A, -4f, 7.5f);
        var mclav = Spawn("mclav", TeamID.B, 4f, 7.5f);
        // The units start 8 apart (-4 and 4).
        float gap = Gap(trooper, mclav);

        // The trooper's 6 against the M.C.L.A.V.'s armor 1 lands 5, all on its shield of 20.
        Assert.True(run.StepUntil(() => Health(mclav).ShieldCurrent < Health(mclav).ShieldMax, 600), Tail(run));
        // The gap must have shrunk below 5, so the units moved before the first hit.
        Assert.True(Gap(trooper, mclav) < gap - 3f);
        Assert.Equal(15f, Health(mclav).ShieldCurrent.ToFloat(), 2);
        // Health stays at 70 because the whole hit went into the shield.
        Assert.Equal(70f, Health(mclav).Current.ToFloat(), 2);

        // One of the two must die within 3000 steps.
        Assert.True(run.StepUntil(() => Gone(trooper) || Gone(mclav), 3000), Tail(run));
    }

    [Fact]
    public void AShellLandsAndSplashes()
    {
        using var run = Match();
        Spawn("grenadier", TeamID.A, -5f, 7.5f);
        var near = Spawn("riot_trooper", TeamID.B, 3f, 7.5f);
        // This second target stands 0.6 from the first, to be caught by the splash.
        var beside = Spawn("riot_trooper", TeamID.B, 3f, 6.9f);
        var shells = Em.CreateEntityQuery(typeof(InFlightProjectile));

        Assert.True(run.StepUntil(() => shells.CalculateEntityCount() > 0, 600), Tail(run));
        // While the shell flies, the target is still at its full 60.
        Assert.Equal(60f, Health(near).Current.ToFloat());
        Assert.True(run.StepUntil(() => shells.CalculateEntityCount() == 0, 120), Tail(run));
        Assert.True(Health(near).Current.ToFloat() < 60f);
        // Both targets lose health, so the shell's damage reached the unit it did not aim at.
        Assert.True(Health(beside).Current.ToFloat() < 60f);
    }

    [Fact]
    public void PoisonAppliesTicksAndExpires()
    {
        using var run = Match();
        var spitter = Spawn("spitter", TeamID.A, -4f, 7.5f);
        var victim = Spawn("behemoth", TeamID.B, 4f, 7.5f);

        Assert.True(run.StepUntil(() => Has(victim, StatusEffectType.Poison), 600), Tail(run));
        // Removing the spitter means any later poison damage comes from the effect already
        // applied.
        Em.DestroyEntity(spitter);
        float hit = Poisoned(victim);
        // The condition is never true, so this simply runs 30 steps.
        run.StepUntil(() => false, 30);
        Assert.True(Poisoned(victim) > hit);
        Assert.True(run.StepUntil(() => !Has(victim, StatusEffectType.Poison), 120), Tail(run));
        Assert.True(Em.Exists(victim));
        float after = Poisoned(victim);
        run.StepUntil(() => false, 15);
        // Once the effect has expired, 15 more steps add no poison damage.
        Assert.Equal(after, Poisoned(victim));
    }

    [Fact]
    public void APulseFiresAndGoesOnCooldown()
    {
        using var run = Match();
        var commander = Spawn("field_commander", TeamID.A, -4f, 7.5f);
        var ally = Spawn("riot_trooper", TeamID.A, -4f, 6.5f);
        Spawn("riot_trooper", TeamID.B, 4f, 7.5f);

        Assert.True(run.StepUntil(() => Has(ally, StatusEffectType.Mending), 600), Tail(run));
        // Right after the pulse, the cooldown is still above 7.
        Assert.True(Get<AbilityState>(commander).CooldownRemaining.ToFloat() > 7f);
    }

    [Fact]
    public void ATailSweepKnocksItsVictimBack()
    {
        // Runs at 1x, so the steps around the knockback are finer.
        using var run = Match(false);
        var behemoth = Spawn("behemoth", TeamID.A, -3f, 7.5f);
        var victim = Spawn("riot_trooper", TeamID.B, 3f, 7.5f);

        float gap = 0f;
        // Records the gap on each step until a forced move starts, so gap holds the distance just
        // before the knockback.
        Assert.True(run.StepUntil(() => { bool knocked = Get<ForcedMove>(victim).Remaining.Raw > 0; gap = knocked ? gap : Gap(behemoth, victim); return knocked; }, 900), Tail(run));
        run.StepUntil(() => Get<ForcedMove>(victim).Remaining.Raw <= 0, 60);
        // After the forced move ends, the victim must be more than 0.5 further away.
        Assert.True(Gap(behemoth, victim) > gap + 0.5f, gap + " -> " + Gap(behemoth, victim));
    }

    [Fact]
    public void ACloakedUnitIsUntargetableUntilADetectorComesNear()
    {
        using var run = Match();
        var lurker = Spawn("lurker", TeamID.B, 2f, 7.5f);
        var trooper = Spawn("riot_trooper", TeamID.A, -2f, 7.5f);

        // The trooper loses health, so the lurker is attacking, yet the trooper has not targeted
        // it.
        Assert.True(run.StepUntil(() => Health(trooper).Current < Health(trooper).Max, 600), Tail(run));
        Assert.NotEqual(lurker, Get<CombatState>(trooper).Target);
        Spawn("spore_drifter", TeamID.A, -1f, 7.5f);
        Assert.True(run.StepUntil(() => Get<CombatState>(trooper).Target == lurker, 60), Tail(run));
        // Bit 0 of the lurker's DetectedByMask is set once the drifter is near.
        Assert.NotEqual(0, Get<UnitDefense>(lurker).DetectedByMask & 1);
    }

    [Fact]
    public void AMedicHealsAHurtAllyAtItsOwnCost()
    {
        using var run = Match();
        var medic = Spawn("medic", TeamID.A, -5f, 7.5f);
        var ally = Spawn("riot_trooper", TeamID.A, -4f, 7.5f);
        var hurt = Get<UnitHealth>(ally);
        // Setting the ally to 30 leaves room to see healing.
        hurt.Current = fp.FromFloat(30f);
        Em.SetComponentData(ally, hurt);

        Assert.True(run.StepUntil(() => Health(ally).Current.ToFloat() > 31f, 60), Tail(run));
        Assert.Equal(ally, Em.GetBuffer<HealBeamTarget>(medic)[0].Target);
        // The medic's own health is below its maximum: healing costs it.
        Assert.True(Health(medic).Current < Health(medic).Max);
    }

    [Fact]
    public void AHitBaseLosesItsShieldsFirstAndRegainsThemNotItsHealthAfterTheDelay()
    {
        using var run = Match();
        var bases = Em.CreateEntityQuery(typeof(BaseTag), typeof(Objective)).ToEntityArray(Allocator.Temp).ToArray();
        var mini = bases.First(e => Get<UnitTeam>(e).Id == TeamID.B && !Get<Objective>(e).IsMainBase);
        var health = Health(mini);

        // The scene's mini-base (health 1000, armor 1) has 250 shields: a hit of 300 empties them and 49 reaches health.
        CombatDamage.Apply(ref health, fp.FromFloat(300f), 1, Get<UnitDefense>(mini).Armor);
        Em.SetComponentData(mini, health);
        Assert.Equal(0f, health.ShieldCurrent.ToFloat(), 2);
        Assert.Equal(951f, health.Current.ToFloat(), 2);

        Assert.True(run.StepUntil(() => Health(mini).ShieldCurrent > fp.zero, 600), Tail(run));
        // Shields return only after the time since shield damage has reached the regen delay.
        Assert.True(Health(mini).TimeSinceShieldDamage >= Health(mini).ShieldRegenDelay);
        // Health is still 951: only shields regenerate.
        Assert.Equal(951f, Health(mini).Current.ToFloat(), 2);
    }

    [Fact]
    public void ABaseUnderALongSiegeTalliesAllTheDamageItTook()
    {
        using var run = Match();
        var bases = Em.CreateEntityQuery(typeof(BaseTag), typeof(Objective)).ToEntityArray(Allocator.Temp).ToArray();
        var main = bases.First(e => Get<UnitTeam>(e).Id == TeamID.B && Get<Objective>(e).IsMainBase);
        var health = Health(main);

        // 400 hits of 100 from one unit type, its shields refilled between them as their regen does over a long
        // match: 40,000 offered and, past armor 1, 39,600 taken, more than an int of 16.16 raw holds.
        for (int i = 0; i < 400; i++)
        {
            CombatDamage.Apply(ref health, fp.FromFloat(100f), 1, Get<UnitDefense>(main).Armor, byUnitPlusOne: 1);
            // Refilling the shields makes every one of the 400 hits land the same way.
            health.ShieldCurrent = health.ShieldMax;
        }
        Assert.Equal(40000f, health.Tally.Cells[DamageMetric.Raw] / 65536f, 0);
        Assert.Equal(39600f, health.Tally.Cells[DamageMetric.Applied] / 65536f, 0);
        // The first dealt row carries all 40,000, because every hit named the same unit type.
        Assert.Equal(40000f, health.Tally.Dealt[0].Raw / 65536f, 0);
    }

    [Fact]
    public void HealingAndPoisonCountForTheUnitAndSeatThatDidThem()
    {
        using var run = Match();
        var medic = Spawn("medic", TeamID.A, -5f, 7.5f);
        var spitter = Spawn("spitter", TeamID.A, -4f, 7.5f);
        var victim = Spawn("behemoth", TeamID.B, 4f, 7.5f);
        var hurt = Get<UnitHealth>(spitter);
        hurt.Current = fp.FromFloat(20f);
        // The spitter is hurt to 20 so that the medic has someone to heal.
        Em.SetComponentData(spitter, hurt);
        int medicType = Get<UnitTypeId>(medic).Value, spitterType = Get<UnitTypeId>(spitter).Value;

        Assert.True(run.StepUntil(() => Has(victim, StatusEffectType.Poison), 600), Tail(run));
        Em.DestroyEntity(spitter);
        Em.DestroyEntity(medic);
        fp byA = Health(victim).DamageBy[0];
        run.StepUntil(() => false, 30);
        // Seat 0's damage keeps growing from poison after both of its units are gone.
        Assert.True(Health(victim).DamageBy[0] > byA);
        // The poison row is credited to the spitter's type, stored as type plus one.
        Assert.Contains(Health(victim).Tally.Dealt, row => row.Cat == DamageCat.Poison && row.UnitPlusOne == spitterType + 1);
        var stats = Em.CreateEntityQuery(typeof(MatchStatsData)).GetSingletonEntity();
        Assert.True(Em.GetBuffer<PlayerMatchStat>(stats)[0].HealingDone > 0);
        // Healing shows both in seat 0's player stats and in the medic type's cell.
        Assert.True(Em.GetBuffer<UnitStatCell>(stats)[medicType].HealDone > 0);
    }

    [Fact]
    public void AnArcZapperChainsWithDecayingDamage()
    {
        using var run = Match(false);
        Spawn("hover_jet", TeamID.A, -3f, 7.5f);
        var first = Spawn("spore_drifter", TeamID.B, 3f, 7.5f);
        var second = Spawn("spore_drifter", TeamID.B, 4.5f, 7.5f);
        var third = Spawn("spore_drifter", TeamID.B, 6f, 7.5f);

        // 8, then 70% of it for each hop: 5.6 and 3.92.
        Assert.True(run.StepUntil(() => Health(first).Current < Health(first).Max, 600), Tail(run));
        // All three drifters start at 70, so 70 − 8 = 62, 70 − 5.6 = 64.4 and 70 − 3.92 = 66.08.
        // The check runs on the step the first is hurt, so the whole chain lands on that step.
        Assert.Equal(62f, Health(first).Current.ToFloat(), 2);
        Assert.Equal(64.4f, Health(second).Current.ToFloat(), 2);
        Assert.Equal(66.08f, Health(third).Current.ToFloat(), 2);
    }

    [Fact]
    public void ASiegeTankDeploysBeforeFiringAndPacksBeforeItMovesOn()
    {
        using var run = Match();
        var tank = Spawn("siege_tank", TeamID.A, -6f, 7.5f);
        var target = Spawn("riot_trooper", TeamID.B, 6f, 7.5f);
        Assert.True(run.StepUntil(() => Get<SiegeState>(tank).Phase != SiegePhase.Mobile, 600), Tail(run));
        Assert.Equal(SiegePhase.Deploying, Get<SiegeState>(tank).Phase);
        // While deploying, its cooldown is 0, so it has not fired yet.
        Assert.Equal(0, Get<CombatState>(tank).CooldownRemaining.Raw);
        Assert.True(run.StepUntil(() => Get<CombatState>(tank).CooldownRemaining.Raw > 0, 300), Tail(run));
        // The first shot comes only once the tank is Deployed.
        Assert.Equal(SiegePhase.Deployed, Get<SiegeState>(tank).Phase);

        Em.DestroyEntity(target);
        // With no target left, the tank starts packing within 10 steps.
        Assert.True(run.StepUntil(() => Get<SiegeState>(tank).Phase == SiegePhase.Packing, 10), Tail(run));
        float x = X(tank);
        // Rooted is applied during packing.
        Assert.True(Has(tank, StatusEffectType.Rooted));
        float moved = 0f;
        Assert.True(run.StepUntil(() =>
        {
            bool packing = Get<SiegeState>(tank).Phase == SiegePhase.Packing;
            moved = packing ? Math.Max(moved, Math.Abs(X(tank) - x)) : moved;
            return !packing;
        }, 40), Tail(run));
        // The tank's largest drift along x while packing must be exactly 0.
        Assert.Equal(0f, moved);
        // After packing, the tank moves on toward positive x by more than 0.5.
        Assert.True(run.StepUntil(() => X(tank) > x + 0.5f, 60), Tail(run));
    }
}
