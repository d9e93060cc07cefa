/*
 * Advances a fixed-step wave timer and, each time it crosses its interval, spawns one unit from
 * every spawner that belongs to the slot each team rotates to for that wave. OnCreate makes the
 * controller entity that holds the WaveTimer and SpawnCounter singletons, and OnUpdate reads both
 * and writes them back. OnUpdate sorts spawners by a packed key and plans each spawn, folding the
 * owner's upgrades onto a copy of the unit type's override. It then issues the spawns through the
 * end-of-fixed-step command buffer. Each static fold helper scans the whole upgrade-def buffer
 * with the same Applies filter and returns a modified copy, and FoldOwnedUpgrades fixes the order
 * in which they run.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Wave unit generator. Every wave interval (15 seconds) each team's
/// current player slot fires: every spawner belonging to that slot spawns
/// one unit, with the owner's unlocked upgrades folded onto a per-spawn
/// copy of the unit type's stat override.
///
/// Runs in FixedStepSimulationSystemGroup so wave spawns are
/// deterministic across peers. Per team:
///   waveIndex % livingCount → which living slot of the team fires
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[BurstCompile]
public partial struct SpawningSystem : ISystem
{
    /// <summary>
    /// Counts every OnUpdate call, including the ones that return early for a finished match or the
    /// grace phase. Only the debug log line reads it.
    /// </summary>
    int tickCount;

    /// <summary>
    /// Puts WaveTimer and SpawnCounter on one shared entity, so GetSingletonEntity for either type
    /// finds the same entity. A second entity with either component would make those singleton
    /// lookups fail. WaveIndex is left at its default of zero.
    /// </summary>
    public void OnCreate(ref SystemState state)
    {
        var controllerEntity = state.EntityManager.CreateEntity();
        // The interval is stored in fixed-point, so the first wave fires after 15 seconds of
        // running match time, counted in fixed steps.
        state.EntityManager.AddComponentData(controllerEntity, new WaveTimer
        {
            Interval = fp.FromFloat(15f),
            Elapsed = fp.zero,
        });
        // Starts at zero. Every SpawnUnit call takes this counter by reference, and the result is
        // written back once at the end of a spawning wave.
        state.EntityManager.AddComponentData(controllerEntity, new SpawnCounter
        {
            Next = 0
        });
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // Incremented before either early return, so the count includes paused and finished-match
        // ticks.
        tickCount++;
        // Returning here freezes the timer, so no wave progress builds up after the match ends.
        if (SystemAPI.HasSingleton<MatchState>() &&
            SystemAPI.GetSingleton<MatchState>().MatchOver)
            return;

        // Pre-spawn grace — no waves advance until the match phase is running.
        if (SystemAPI.HasSingleton<MatchPhase>() && !SystemAPI.GetSingleton<MatchPhase>().Running)
            return;
        // The fixed-point step is used instead of the frame delta, so every peer adds the same
        // amount per tick.
        fp dt = SimulationConstants.FixedDeltaTime;
        var timerEntity = SystemAPI.GetSingletonEntity<WaveTimer>();
        // GetComponent returns a copy, so every path below has to SetComponent for the change to
        // persist.
        var timer = SystemAPI.GetComponent<WaveTimer>(timerEntity);
        timer.Elapsed += dt;
        // Below the interval, the advanced Elapsed is still written back before returning;
        // otherwise the timer would never progress.
        if (timer.Elapsed < timer.Interval)
        {
            SystemAPI.SetComponent(timerEntity, timer);
            return;
        }

        // Subtracting the interval instead of zeroing it keeps the overshoot. Example: interval
        // 15, elapsed 15.02 leaves 0.02 toward the next wave, so waves stay on a 15-second grid.
        timer.Elapsed -= timer.Interval;
        // The first wave has WaveIndex 1, which is why the slot rotation below is passed WaveIndex
        // - 1, starting the rotation at 0.
        timer.WaveIndex++;
        // Saved before the override check, so a wave that fires while overrides are not loaded is
        // used up without spawning. It is not held for later.
        SystemAPI.SetComponent(timerEntity, timer);

        // Unit stat overrides come from the map definition. Skip until loaded.
        if (!SystemAPI.HasSingleton<UnitStatOverride>())
            return;

        // A copy of the spawn counter, passed by reference to each spawn and written back after
        // the spawn pass.
        var spawnEntity = SystemAPI.GetSingletonEntity<SpawnCounter>();
        var spawnState = SystemAPI.GetComponent<SpawnCounter>(spawnEntity);
        // Used only by the log line at the end.
        int debugWaveIndex = timer.WaveIndex - 1;

        // Each team rotates through its living player slots, one slot per
        // wave. Disconnected slots are skipped rather than spawning for a
        // teammate who isn't there.
        byte disconnectedMask = SystemAPI.HasSingleton<DisconnectedPlayers>()
            ? SystemAPI.GetSingleton<DisconnectedPlayers>().Mask
            : (byte)0;
        // Example: with no disconnects, wave 5 gives index 4, and 4 % 3 = 1, so slot 1 fires for
        // both teams.
        int teamASlotForWave = CurrentSlotForTeam(TeamID.A, timer.WaveIndex - 1, disconnectedMask);
        int teamBSlotForWave = CurrentSlotForTeam(TeamID.B, timer.WaveIndex - 1, disconnectedMask);

        // Commands play back at the end of the fixed-step group. Units spawned here do not exist
        // during this update, and the systems that run later in the same group do not see them
        // until playback.
        var ecbSys = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>();
        var ecb = ecbSys.CreateCommandBuffer(state.WorldUnmanaged);

        // Indexed directly by unit type byte, so entry n describes unit type n.
        var overrides = SystemAPI.GetSingletonBuffer<UnitStatOverride>();
        // Read-only flight data on prefabs. It is consulted only when a unit type has no override
        // entry.
        var flights = SystemAPI.GetComponentLookup<UnitFlight>(isReadOnly: true);

        // Host-chosen upgrade defs + per-soldier ownership. FoldOwnedUpgrades
        // runs per spawn on a copy of the prefab defaults, so a soldier only
        // ever carries the upgrades its owner actually unlocked.
        bool haveDefs = SystemAPI.HasSingleton<UnitUpgradeDef>()
            && SystemAPI.HasSingleton<PlayerUnitUpgrades>();
        // With defs missing, both buffers stay default. They are indexed only inside the haveDefs
        // branches, so that default is never read.
        var upgradeDefs = haveDefs ? SystemAPI.GetSingletonBuffer<UnitUpgradeDef>() : default;
        var ownerds = haveDefs ? SystemAPI.GetSingletonBuffer<PlayerUnitUpgrades>() : default;

        bool teamAFired = false;
        bool teamBFired = false;

        bool haveEconomy = SystemAPI.HasSingleton<PlayerEconomy>();
        // Indexed by the global owner number (team A slots 0..2, team B slots 3..5) computed per
        // spawner below.
        var economy = haveEconomy ? SystemAPI.GetSingletonBuffer<PlayerEconomy>(isReadOnly: true) : default;

        // Two-phase: the planning pass records
        // every unit to spawn while it resolves each team's slowest movement
        // speed among held units; the spawn pass afterwards knows the whole
        // team's move speed before any of its units exist.
        var spawnPlan = new NativeList<PlannedSpawn>(Allocator.Temp);
        // A raw zero marks a team that has not yet recorded a held unit with positive speed. The
        // minimum update below tests Raw == 0 for exactly that reason.
        var teamSlowestSpeed = new NativeArray<fp>(2, Allocator.Temp); // [0]=TeamA, [1]=TeamB, fp.zero = none

        // Collect spawners by query (order nondeterminism absorbed by the key
        // sort). Key: ((TeamId*64 + PlayerSlot) * 4096) + Cell.y*64 + Cell.x.
        var spawnerBag = new NativeList<SpawnerOrderKey>(Allocator.Temp);
        // Query iteration order is not guaranteed to match across peers, so entities are only
        // collected here and ordered by key before use.
        foreach (var (dataRO, sdEntity) in
                 SystemAPI.Query<RefRO<SpawnerData>>().WithEntityAccess())
        {
            var sData = dataRO.ValueRO;
            // Example: team 1, slot 2, cell (5,3) gives ((1*64+2)*4096)+3*64+5 = 270336+197 =
            // 270533. Keys order by team, then slot, then row, then column, and stay distinct only
            // while cell coordinates are within 0..63 and slot is below 64.
            int orderKey = ((byte)sData.TeamId * 64 + sData.PlayerSlot) * (64 * 64) + sData.Cell.y * 64 + sData.Cell.x;
            spawnerBag.Add(new SpawnerOrderKey { Key = orderKey, Entity = sdEntity });
        }

        // Gives every peer the same spawn order. This matters because each SpawnUnit call receives
        // the shared SpawnCounter by reference, so order decides what each unit gets from it.
        spawnerBag.Sort();

        var dataLookup = SystemAPI.GetComponentLookup<SpawnerData>(isReadOnly: true);
        for (int oi = 0; oi < spawnerBag.Length; oi++)
        {
            // Looked up again by entity after sorting, because the query's component references
            // are no longer in scope.
            var dataRO = dataLookup.GetRefRO(spawnerBag[oi].Entity);
            // Any team that is not A uses team B's slot.
            int slotForWave = dataRO.ValueRO.TeamId == TeamID.A ? teamASlotForWave : teamBSlotForWave;
            // When a team's slot is -1 (every player disconnected), no spawner's PlayerSlot
            // matches, so that team spawns nothing this wave.
            if (dataRO.ValueRO.PlayerSlot != slotForWave) continue;

            var spawner = dataRO.ValueRO;

            byte utype = spawner.UnitType;
            // A unit type past the end of the override buffer, or one whose entry has HasOverride
            // unset, falls back to prefab data and receives no upgrades.
            bool haveOverride = utype < overrides.Length && overrides[utype].HasOverride;
            // Override flight data wins. Without an override, a prefab counts as flying only if it
            // has UnitFlight with IsFlying set.
            bool flying = haveOverride
                ? overrides[utype].Flight.IsFlying
                : flights.HasComponent(spawner.UnitPrefab) && flights[spawner.UnitPrefab].IsFlying;
            float height = flying ? SimulationConstants.FlyingHeight : 0f;

            // Fold this soldier's owned upgrades onto a per-spawn copy of
            // the prefab defaults — ownership is per slot, so copying once
            // per spawner (not once per type) is the whole point.
            var ov = haveOverride ? overrides[utype] : default;
            // Without an override, ov is default, so attack is default as well. SpawnUnit is told
            // haveOverride false alongside these values.
            var attack = ov.Attack;
            var ability = haveOverride ? ov.InnateAbility : default;
            var onHit = haveOverride ? ov.InnateOnHit : default;
            // Global owner number: team A slots map to 0..2 and team B slots to 3..5. This is the
            // same layout as the disconnect mask bits and the economy index.
            int owner = spawner.TeamId == TeamID.A
                ? spawner.PlayerSlot
                : spawner.PlayerSlot + 3;
            if (haveOverride & haveDefs)
            {
                // PlayerUnitUpgrades holds one block of overrides.Length entries per owner.
                // Example: owner 4 (team B slot 1), 10 unit types, type 3 gives index 4*10+3 = 43.
                int idx = owner * overrides.Length + utype;
                // An out-of-range index or an empty mask skips the fold, leaving the plain
                // override copy.
                if (owner >= 0 && idx < ownerds.Length && ownerds[idx].OwnedMask != 0u)
                {
                    // ov, attack, ability and onHit are this spawner's own locals, so the fold
                    // never reaches the shared override buffer.
                    FoldOwnedUpgrades(ref ov, ref attack, ref ability, ref onHit,
                        utype, ownerds[idx].OwnedMask, ownerds[idx].LastAbilityPlusOne, spawner.AbilityChoice,
                        upgradeDefs);
                }
            }

            // Hold formation: a held soldier moves at its team's slowest
            // held speed so the team spawns as a clump.
            bool formationMember = false;
            if (haveOverride & haveEconomy)
            {
                // Holding formation is a per-owner economy flag. Units without an override are
                // never held, so they never get a move cap.
                formationMember = owner >= 0 && owner < economy.Length && economy[owner].HoldFormation;
            }
            // The plan stores everything SpawnUnit needs, so the spawn pass can run after every
            // team's slowest held speed is known. The owner is stored as owner + 1 in a byte.
            spawnPlan.Add(new PlannedSpawn
            {
                OwnerPlusOne = (byte)(owner + 1),
                Prefab = spawner.UnitPrefab,
                UnitType = utype,
                HasOverride = haveOverride,
                Ov = ov,
                Height = height,
                Team = spawner.TeamId,
                Position = spawner.Position,
                Attack = attack,
                Ability = ability,
                OnHit = onHit,
                Hold = formationMember,
            });
            // This unit's upgraded movement
            // speed, folded into the team's slowest record.
            if (formationMember && ov.Movement.Value > 0f)
            {
                // Movement is stored as float and converted to fixed-point so the minimum is
                // compared in fixed-point. Example: held speeds 3.0 and 2.5 leave 2.5 as the
                // team's record.
                fp mv = fp.FromFloat(ov.Movement.Value);
                int teamIdx = spawner.TeamId == TeamID.A ? 0 : 1;
                // The first held unit seeds the record; later ones replace it only if slower.
                if (teamSlowestSpeed[teamIdx].Raw == 0 || mv < teamSlowestSpeed[teamIdx])
                    teamSlowestSpeed[teamIdx] = mv;
            }
            // These flags feed only the log line.
            if (spawner.TeamId == TeamID.A) teamAFired = true; else teamBFired = true;
        }

        // Pass 2: spawn the planned units, in order.
        for (int i = 0; i < spawnPlan.Length; i++)
        {
            // The cap for each planned unit is worked out here, after the planning pass has filled
            // both team slots.
            var p = spawnPlan[i];
            // Held members get the team's
            // slowest held move speed; non-held units, and any held unit
            // whose own speed is 0, keep their own behavior.
            fp moveCap = p.Hold && p.Ov.Movement.Value > 0f
                ? teamSlowestSpeed[(byte)p.Team == 0 ? 0 : 1] : fp.zero;
            UnitSpawnUtil.SpawnUnit(
                ref ecb, p.Prefab, p.UnitType, p.HasOverride, p.Ov, p.Height,
                p.Team, p.Position, ref spawnState,
                p.Attack, p.Ability, p.OnHit, moveCap, p.OwnerPlusOne, false);
        }
        // Both Temp containers are released here once every planned spawn has been queued.
        spawnPlan.Dispose();
        teamSlowestSpeed.Dispose();

        // Writes back the counter that the SpawnUnit calls advanced, so the next wave continues
        // from it.
        SystemAPI.SetComponent(spawnEntity, spawnState);
        UnityEngine.Debug.Log($"[WaveDebug] tick={tickCount} waveIndex={debugWaveIndex} teamASlot={teamASlotForWave} teamAFired={teamAFired} teamBSlot={teamBSlotForWave} teamBFired={teamBFired}");
    }

    /// <summary>
    /// Fold one soldier's unlocked upgrades onto its per-spawn override copy:
    /// weapon stats, the active ability (chosen flavor first, then any
    /// always-on ability row), on-hit effects and the per-concern stat steps
    /// (on-death, seed, movement, heal, regen, shield, aura, defense, mark,
    /// siege). Nothing here is stored on the prefab entity.
    /// </summary>
    public static void FoldOwnedUpgrades(ref UnitStatOverride ov, ref UnitAttackStats attack,
        ref UnitAbility ability, ref StatusEffectApplication onHit,
        byte unitType, uint mask, int lastAbilityPlusOne, int choice,
        DynamicBuffer<UnitUpgradeDef> upgradeDefs)
    {
        // An empty mask leaves every passed value untouched, including the innate ability and
        // on-hit effect.
        if (mask == 0u)
            return;

        // A result of -1 means no flavor row passes Applies for this spawn, so only owned
        // non-flavor rows contribute to every step below.
        int flavor = ResolveFlavor(unitType, mask, lastAbilityPlusOne, choice, upgradeDefs);
        // Weapons are folded first, because the BlinkBack fallback below reads the upgraded
        // ranges.
        attack = ApplyUpgrades(attack, unitType, mask, flavor, upgradeDefs);

        // The chosen flavor's ability wins. Otherwise the first owned non-flavor row with an
        // ability is used, and if neither exists the innate ability stays.
        var ab = FindFlavorAbility(unitType, flavor, upgradeDefs);
        if (ab.Type == AbilityType.None)
            ab = FindAlwaysOnAbility(unitType, mask, upgradeDefs);
        if (ab.Type != AbilityType.None)
            ability = ab;
        // Modifiers apply to whichever ability survived, including an innate one that no row
        // replaced.
        ability = ApplyAbilityMods(ability, unitType, mask, flavor, upgradeDefs);
        // A BlinkBack with no positive magnitude takes the upgraded weapon range: ground when
        // ground attacks are enabled, otherwise air.
        if (ability.Type == AbilityType.BlinkBack && ability.Magnitude.Raw <= 0)
            ability.Magnitude = attack.Ground.CanAttack ? attack.Ground.Range : attack.Air.Range;

        // Unlocked on-hit effects either replace the innate effect or merge
        // into it.
        var u = FindUnlockedOnHitEffect(unitType, mask, flavor, upgradeDefs, out bool replacesOwn, out bool airOnly);
        // Air-only is set only when an unlocked effect exists, every contributing row is air-only,
        // and that effect either replaces the innate one or the unit has no innate effect.
        ov.OnHitAirOnly = u.Type1 != StatusEffectType.None && airOnly && (replacesOwn || onHit.Type1 == StatusEffectType.None);
        // The on-hit modifiers run on the final effect, whether replaced or merged, so they also
        // scale the innate part.
        onHit = ApplyOnHitMods(replacesOwn ? u : StatusEffects.Merge(onHit, u, false), unitType, mask, flavor, upgradeDefs);
        // Each stat pass takes the override returned by the previous one. They run in this fixed
        // order on the same per-spawn copy.
        ov = ApplyOnDeathUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplySeedUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyMovementUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyHealUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyRegenUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyShieldUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyAuraUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyDefenseUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplyMarkUpgrades(ov, unitType, mask, flavor, upgradeDefs);
        ov = ApplySiegeUpgrades(ov, unitType, mask, flavor, upgradeDefs);
    }

    private static UnitStatOverride ApplySiegeUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // A positive deploy time marks an existing siege block.
        bool hasSiege = ov.Siege.DeployTime.Raw > 0;
        fp deployMult = fp.FromFloat(1f);
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            // The first granting row supplies the block, and later granting rows are ignored.
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                // The first granting def supplies the siege block when the
                // unit has none of its own.
                if (!hasSiege && d.GrantsSiege.DeployTime.Raw > 0)
                {
                    ov.Siege = d.GrantsSiege;
                    hasSiege = true;
                }
                // Deploy multipliers from all applying rows multiply together. Zero or negative
                // values are skipped, so they act as "no change".
                if (d.SiegeDeployMult.Raw > 0) deployMult *= d.SiegeDeployMult;
            }
        }
        // Scaling covers a granted block too. Example: deploy 4 with multipliers 0.5 and 0.75
        // gives 4 * 0.375 = 1.5.
        if (hasSiege && deployMult.Raw != fp.FromFloat(1f).Raw)
            ov.Siege.DeployTime = ov.Siege.DeployTime * deployMult;
        return ov;
    }

    private static UnitStatOverride ApplyOnDeathUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // Units with neither an on-death count nor an on-death unit keep their override unchanged.
        if (ov.OnDeathCount == 0 && !ov.OnDeathHasUnit) return ov;
        int n = ov.OnDeathCount;
        fp mult = fp.FromFloat(1f);
        var childOnHit = default(StatusEffectApplication);
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                // Count additions sum across applying rows and may be negative.
                n += d.OnDeathCountAdd;
                if (d.OnDeathChildHealthMult.Raw > 0) mult *= d.OnDeathChildHealthMult;
                if (d.OnDeathChildOnHit.Type1 != StatusEffectType.None)
                    childOnHit = StatusEffects.Merge(childOnHit, d.OnDeathChildOnHit, false);
                // The first row with a launch range sets it, and only if the unit has none of its
                // own.
                if (d.OnDeathLaunchRange.Raw > 0 && ov.OnDeathLaunchRange.Raw == 0)
                {
                    ov.OnDeathLaunchRange = d.OnDeathLaunchRange;
                    ov.OnDeathLaunchBehind = d.OnDeathLaunchBehind;
                }
            }
        }
        // The total is capped at 8 children.
        ov.OnDeathCount = (byte)(n > 8 ? 8 : n);
        // The health multiplier and child on-hit are set from the upgrade rows alone, starting
        // from 1 and from an empty effect, so any value already on the override is replaced.
        ov.OnDeathChildHealthMult = mult;
        ov.OnDeathChildOnHit = childOnHit;
        return ov;
    }

    private static UnitStatOverride ApplyDefenseUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        fp healthMult = fp.FromFloat(1f);
        fp healthAdd = fp.zero;
        fp thornsAdd = fp.zero;
        fp armorAdd = fp.zero;
        fp dotMult = fp.FromFloat(1f);
        fp healingMult = fp.FromFloat(1f);
        bool regenAlways = false;
        bool detect = false;
        bool cloak = false;
        var thorns = default(StatusEffectApplication);
        // Starts true and is ANDed per thorns row, so thorns stay melee-only only when every
        // contributing row is melee-only.
        bool thornsMelee = true;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                detect |= d.GrantsDetection;
                cloak |= d.GrantsCloak;
                if (d.Thorns.Type1 != StatusEffectType.None)
                {
                    thorns = StatusEffects.Merge(thorns, d.Thorns, false);
                    thornsMelee &= d.ThornsMelee;
                }
                // Health multipliers multiply together, while the fraction additions are summed
                // and added on top at the end.
                if (d.HealthMult.Raw > 0) healthMult *= d.HealthMult;
                healthAdd += d.HealthFractionAdd;
                thornsAdd += d.ThornsDamageAdd;
                armorAdd += d.ArmorAdd;
                if (d.DotTakenMult.Raw > 0) dotMult *= d.DotTakenMult;
                if (d.HealingTakenMult.Raw > 0) healingMult *= d.HealingTakenMult;
                regenAlways |= d.HealthRegenAlways;
            }
        }
        if (cloak) ov.Defense.IsCloaked = true;
        if (detect) ov.Defense.CanDetect = true;
        // The override's thorns effect is replaced by the merge of the upgrade rows; the damage
        // bonus is added to the existing value.
        ov.Thorns = thorns;
        ov.ThornsMelee = thorns.Type1 != StatusEffectType.None && thornsMelee;
        ov.ThornsDamage = ov.ThornsDamage + thornsAdd;
        ov.Defense.DotTakenMult = dotMult;
        ov.Defense.HealingTakenMult = healingMult;
        if (regenAlways) ov.Health.HealthRegenDelay = fp.zero;
        // Example: multipliers 1.2 with additions 0.1 and 0.05 give a scale of 1.35, so max health
        // 100 becomes 135, and current health scales the same way.
        fp healthScale = healthMult + healthAdd;
        if (healthScale.Raw != fp.FromFloat(1f).Raw)
        {
            ov.Health.Max = ov.Health.Max * healthScale;
            ov.Health.Current = ov.Health.Current * healthScale;
        }
        ov.Defense.Armor = ov.Defense.Armor + armorAdd;
        return ov;
    }

    private static UnitStatOverride ApplyAuraUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // Units without a positive aura radius skip every aura upgrade.
        if (ov.Aura.Radius.Raw <= 0) return ov;
        fp radiusMult = fp.FromFloat(1f);
        fp duration = fp.zero;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                if (d.AuraRadiusMult.Raw > 0) radiusMult *= d.AuraRadiusMult;
                // The longest duration among applying rows wins, and it replaces the aura's own
                // duration only when positive.
                if (d.AuraDuration > duration) duration = d.AuraDuration;
                if (d.AuraAddEffect.Type1 != StatusEffectType.None)
                    ov.Aura.Effect = StatusEffects.Merge(ov.Aura.Effect, d.AuraAddEffect, true);
            }
        }
        // Multipliers compound. Example: radius 5 with 1.2 and 1.5 gives 9.
        ov.Aura.Radius = ov.Aura.Radius * radiusMult;
        if (duration.Raw > 0) ov.Aura.Effect.Duration = duration;
        return ov;
    }

    /// <summary>The ability of the first owned non-flavor row that has one.</summary>
    private static UnitAbility FindAlwaysOnAbility(byte unitType, uint ownedMask, DynamicBuffer<UnitUpgradeDef> defs)
    {
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (d.UnitType != unitType) continue;
            if (d.IsFlavor) continue;
            // Ownership is the bit at the row's Index in the mask, so indices range over 0..31.
            if ((ownedMask & (1u << d.Index)) == 0) continue;
            if (d.Ability.Type == AbilityType.None) continue;
            return d.Ability;
        }
        return default;
    }

    private static UnitAbility ApplyAbilityMods(UnitAbility ability, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // Units with no ability after selection receive no ability modifiers.
        if (ability.Type == AbilityType.None) return ability;
        fp cooldownMult = fp.FromFloat(1f);
        fp durationAdd = fp.zero;
        fp rangePct = fp.zero;
        fp magnitudeAdd = fp.zero;
        fp effectPctAdd = fp.zero;
        fp landingDamage = fp.zero;
        fp landingRadius = fp.zero;
        // All sums and products collect over every applying row first. Which fields they touch
        // depends on the ability type below.
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                landingDamage += d.LandingDamage;
                landingRadius += d.LandingRadius;
                if (d.AbilityCooldownMult.Raw > 0) cooldownMult *= d.AbilityCooldownMult;
                durationAdd += d.AbilityDurationAdd;
                rangePct += d.AbilityRangePct;
                magnitudeAdd += d.AbilityMagnitudeAdd;
                effectPctAdd += d.AbilityEffectPctAdd;
            }
        }
        // Cooldown multipliers compound. Example: 10 seconds with 0.8 and 0.9 becomes 7.2.
        if (cooldownMult.Raw != fp.FromFloat(1f).Raw)
            ability.Cooldown = ability.Cooldown * cooldownMult;

        // For a slow field, the percent addition is subtracted from MoveSpeedPct magnitudes only.
        // Example: magnitude 0.3 with add 0.1 gives 0.2.
        if (ability.Type == AbilityType.SlowField && effectPctAdd.Raw != 0)
        {
            if (ability.Effect.Type1 == StatusEffectType.MoveSpeedPct)
                ability.Effect.Magnitude1 = ability.Effect.Magnitude1 - effectPctAdd;
            if (ability.Effect.Type2 == StatusEffectType.MoveSpeedPct)
                ability.Effect.Magnitude2 = ability.Effect.Magnitude2 - effectPctAdd;
        }
        if (ability.Type == AbilityType.SlowField && rangePct.Raw != 0)
            ability.Radius = ability.Radius * (fp.FromFloat(1f) + rangePct);

        if (ability.Type == AbilityType.GrowingField)
        {
            if (durationAdd.Raw != 0)
            {
                ability.Duration = ability.Duration + durationAdd;
                // The growing field's duration is floored at 0.5 seconds after the addition.
                if (ability.Duration < fp.FromFloat(0.5f))
                    ability.Duration = fp.FromFloat(0.5f);
            }
            if (rangePct.Raw != 0)
                ability.Radius = ability.Radius * (fp.FromFloat(1f) + rangePct);
            // For a growing field, the magnitude addition goes to StopGap, not Magnitude.
            if (magnitudeAdd.Raw != 0)
                ability.StopGap = ability.StopGap + magnitudeAdd;
            if (effectPctAdd.Raw != 0)
            {
                if (ability.Effect.Type1 == StatusEffectType.MoveSpeedPct)
                    ability.Effect.Magnitude1 = ability.Effect.Magnitude1 - effectPctAdd;
                if (ability.Effect.Type2 == StatusEffectType.MoveSpeedPct)
                    ability.Effect.Magnitude2 = ability.Effect.Magnitude2 - effectPctAdd;
            }
        }

        if (ability.Type == AbilityType.BombRun && magnitudeAdd.Raw != 0)
            ability.Magnitude = ability.Magnitude + magnitudeAdd;
        if (ability.Type == AbilityType.BombRun && rangePct.Raw != 0)
            ability.StopGap = ability.StopGap * (fp.FromFloat(1f) + rangePct);

        if (ability.Type == AbilityType.Pounce)
        {
            // Pounce adds unconditionally; zero sums leave the values unchanged.
            ability.Magnitude = ability.Magnitude + magnitudeAdd;
            ability.LandingDamage = ability.LandingDamage + landingDamage;
            ability.LandingRadius = ability.LandingRadius + landingRadius;
        }

        if (ability.Type == AbilityType.TargetedStatus || ability.Type == AbilityType.PullFarthest
            || ability.Type == AbilityType.PushCone)
        {
            if (ability.Effect.Type1 != StatusEffectType.None)
                ability.Effect.Duration = ability.Effect.Duration + durationAdd;
            // Example: rangePct 0.25 scales radius 4 to 5. TargetedStatus takes the radius and
            // duration changes but not the magnitude.
            ability.Radius = ability.Radius * (fp.FromFloat(1f) + rangePct);
            if (ability.Type != AbilityType.TargetedStatus)
                ability.Magnitude = ability.Magnitude + magnitudeAdd;
        }
        return ability;
    }

    /// <summary>Effect types whose magnitude scales with the on-hit magnitude multiplier.</summary>
    private static bool ScalesWithOnHitMult(StatusEffectType type)
    {
        switch (type)
        {
            // Effect types not listed keep their magnitude, but still receive the duration
            // addition.
            case StatusEffectType.Poison:
            case StatusEffectType.Bleed:
            case StatusEffectType.Static:
            case StatusEffectType.Derez:
            case StatusEffectType.DamageOverTime:
            case StatusEffectType.MoveSpeedPct:
            case StatusEffectType.ArmorAdd:
                return true;
            default:
                return false;
        }
    }

    private static UnitStatOverride ApplyMarkUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        fp damageAdd = fp.zero;
        bool granted = false;
        var grantedMark = default(MarkSource);
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                damageAdd += d.MarkDamageAdd;
                if (d.GrantsPopping) ov.PopsMarks = true;
                // The first applying row with a positive mark damage supplies the granted mark.
                if (!granted && d.GrantsMark.Damage.Raw > 0)
                {
                    granted = true;
                    grantedMark = d.GrantsMark;
                }
            }
        }
        // A granted mark is used only when the unit has no mark of its own.
        if (granted && ov.Mark.Damage.Raw <= 0) ov.Mark = grantedMark;
        // Damage additions apply only when the unit ends up with a mark, whether innate or
        // granted.
        if (ov.Mark.Damage.Raw > 0) ov.Mark.Damage += damageAdd;
        return ov;
    }

    private static StatusEffectApplication ApplyOnHitMods(StatusEffectApplication onHit, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // No innate or unlocked effect means there is nothing to modify.
        if (onHit.Type1 == StatusEffectType.None) return onHit;
        fp magnitudeMult = fp.FromFloat(1f);
        fp durationAdd = fp.zero;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                if (d.OnHitMagnitudeMult.Raw > 0) magnitudeMult *= d.OnHitMagnitudeMult;
                durationAdd += d.OnHitDurationAdd;
            }
        }
        // The magnitude multiplier is applied per slot, and only to types that ScalesWithOnHitMult
        // accepts.
        if (magnitudeMult.Raw != fp.FromFloat(1f).Raw)
        {
            if (ScalesWithOnHitMult(onHit.Type1)) onHit.Magnitude1 = onHit.Magnitude1 * magnitudeMult;
            if (ScalesWithOnHitMult(onHit.Type2)) onHit.Magnitude2 = onHit.Magnitude2 * magnitudeMult;
        }
        onHit.Duration = onHit.Duration + durationAdd;
        return onHit;
    }

    private static UnitStatOverride ApplySeedUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // A seed grant is searched only for units without an innate seed. The first applying row
        // with GrantsSeed supplies unit, count and duration.
        if (ov.SeedCount == 0)
        {
            // No innate seed: the first applicable granting def supplies one.
            for (int gi = 0; gi < defs.Length; gi++)
            {
                var g = defs[gi];
                if (g.GrantsSeed && Applies(g, unitType, ownedMask, chosenFlavor))
                {
                    ov.SeedUnit = g.SeedUnit;
                    ov.SeedCount = g.SeedCount;
                    ov.SeedDuration = g.SeedDuration;
                    break;
                }
            }
            // With neither an innate nor a granted seed, the override is returned unchanged.
            if (ov.SeedCount == 0) return ov;
        }
        int n = ov.SeedCount;
        fp mult = fp.FromFloat(1f);
        fp dur = fp.zero;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                // Seeds read the rows' OnDeathCountAdd, OnDeathChildHealthMult and
                // OnHitDurationAdd fields, so a row that sets those also tunes seeds.
                n += d.OnDeathCountAdd;
                if (d.OnDeathChildHealthMult.Raw > 0) mult *= d.OnDeathChildHealthMult;
                dur += d.OnHitDurationAdd;
            }
        }
        // Capped at 8. The health multiplier is set from the rows alone, starting at 1.
        ov.SeedCount = (byte)(n > 8 ? 8 : n);
        ov.SeedHealthMult = mult;
        ov.SeedDuration = ov.SeedDuration + dur;
        return ov;
    }

    private static UnitStatOverride ApplyShieldUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // Units without a positive shield maximum skip every shield upgrade.
        if (ov.Health.ShieldMax.Raw <= 0) return ov;
        fp shieldMult = fp.FromFloat(1f), shieldAdd = fp.zero;
        fp regenMult = fp.FromFloat(1f), regenAdd = fp.zero;
        bool regenAlways = false;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                if (d.ShieldMult.Raw > 0) shieldMult *= d.ShieldMult;
                shieldAdd += d.ShieldFractionAdd;
                if (d.ShieldRegenMult.Raw > 0) regenMult *= d.ShieldRegenMult;
                regenAdd += d.ShieldRegenAdd;
                regenAlways |= d.ShieldRegenAlways;
            }
        }
        // Example: shield 50 with multiplier 1.2 and addition 0.3 gives a cap of 1.5, so 75 max,
        // and the current shield scales the same way. A cap of exactly 1 leaves both unchanged.
        fp cap = shieldMult + shieldAdd;
        ov.Health.ShieldMax = ov.Health.ShieldMax * cap;
        ov.Health.ShieldCurrent = ov.Health.ShieldCurrent * cap;
        // Regen is multiplied first and then the summed addition is applied. Example: rate 2,
        // multiplier 1.5, addition 1 gives 4.
        ov.Health.ShieldRegenRate = ov.Health.ShieldRegenRate * regenMult + regenAdd;
        if (regenAlways) ov.Health.ShieldRegenDelay = fp.zero;
        return ov;
    }

    private static UnitStatOverride ApplyRegenUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        fp mult = fp.FromFloat(1f);
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor) && d.HealthRegenMult.Raw > 0)
                mult *= d.HealthRegenMult;
        }
        // Multipliers compound, and only positive ones count.
        if (mult.Raw != fp.FromFloat(1f).Raw) ov.Health.HealthRegenRate = ov.Health.HealthRegenRate * mult;
        return ov;
    }

    private static UnitStatOverride ApplyHealUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        // Units that heal no targets skip every heal upgrade.
        if (ov.Heal.Targets == 0) return ov;
        int n = ov.Heal.Targets;
        fp rateMult = fp.FromFloat(1f);
        fp selfCut = fp.zero;
        fp costMult = fp.FromFloat(1f);
        bool contSet = ov.Heal.ContinueWhenAttacked;
        fp floor = ov.Heal.MinSelfFraction;
        int bounces = ov.Heal.Bounces;
        fp bounceRange = ov.Heal.BounceRange;
        var targetEffect = ov.Heal.TargetEffect;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                n += d.HealExtraTargets;
                if (d.HealRateMult.Raw > 0) rateMult *= d.HealRateMult;
                selfCut += d.HealSelfCostReduction;
                if (d.HealSelfCostMult.Raw > 0) costMult *= d.HealSelfCostMult;
                contSet |= d.HealContinueWhenAttacked;
                // The lowest positive floor wins, starting from the unit's own floor.
                if (d.HealFloorFraction.Raw > 0 && d.HealFloorFraction < floor) floor = d.HealFloorFraction;
                bounces += d.HealBounces;
                // The largest bounce range wins, starting from the unit's own.
                if (d.HealBounceRange > bounceRange) bounceRange = d.HealBounceRange;
                if (d.HealTargetEffect.Type1 != StatusEffectType.None)
                    targetEffect = StatusEffects.Merge(targetEffect, d.HealTargetEffect, true);
            }
        }
        // The summed cost reduction is clamped at 1 so the self-cost never
        // turns negative.
        if (selfCut > fp.FromFloat(1f)) selfCut = fp.FromFloat(1f);
        ov.Heal.Targets = (byte)(n > 8 ? 8 : n);
        ov.Heal.RatePerSecond = ov.Heal.RatePerSecond * rateMult;
        // Example: cost 0.2, multiplier 0.5 and a summed cut of 0.25 give 0.2 * 0.5 * 0.75 =
        // 0.075.
        ov.Heal.SelfCostFraction =
            ov.Heal.SelfCostFraction * costMult * (fp.FromFloat(1f) - selfCut);
        ov.Heal.ContinueWhenAttacked = contSet;
        ov.Heal.MinSelfFraction = floor;
        // Extra targets are capped at 8 and bounces at 4.
        ov.Heal.Bounces = (byte)(bounces > 4 ? 4 : bounces);
        ov.Heal.BounceRange = bounceRange;
        ov.Heal.TargetEffect = targetEffect;
        return ov;
    }

    private static UnitStatOverride ApplyMovementUpgrades(UnitStatOverride ov, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        fp pct = fp.zero;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
                pct += d.MoveSpeedPct;
        }
        if (pct.Raw != 0)
            ov.Movement.Value = (fp.FromFloat(ov.Movement.Value) * (fp.FromFloat(1f) + pct)).ToFloat();
        return ov;
    }

    private static bool Applies(UnitUpgradeDef def, byte unitType, uint ownedMask, int chosenFlavor)
    {
        // A row applies only to its own unit type and only when its Index bit is owned.
        if (def.UnitType != unitType) return false;
        if ((ownedMask & (1u << def.Index)) == 0) return false;
        // Non-flavor rows apply whenever owned. A flavor row applies only when it is the resolved
        // flavor, so with flavor -1 no flavor row applies.
        return !def.IsFlavor || def.Index == chosenFlavor;
    }

    /// <summary>
    /// Folds the owned weapon upgrades into the attack profiles: profile
    /// replacements, per-direction weapon modifiers, and an optional copy of
    /// one direction's profile onto the other.
    /// </summary>
    private static UnitAttackStats ApplyUpgrades(UnitAttackStats attack, byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs)
    {
        var ground = new WeaponModifiers();
        var air = new WeaponModifiers();
        // The copy direction (1 = ground, 2 = air) and its replacement values.
        byte copyFrom = 0, copyTo = 0;
        fp copyRange = fp.zero, copySpeed = fp.zero;
        bool copySingle = false;
        bool hasGround = false, hasAir = false;
        AttackProfile groundProfile = default, airProfile = default;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor))
            {
                // When several rows replace a profile, the last applying row in buffer order wins.
                if (d.HasGroundReplace) { hasGround = true; groundProfile = d.GroundReplace; }
                if (d.HasAirReplace) { hasAir = true; airProfile = d.AirReplace; }
                if (d.CopyFrom != 0 && d.CopyTo != 0 && d.CopyFrom != d.CopyTo)
                {
                    // A copy needs both directions set and different from each other; the last
                    // such row wins.
                    copyFrom = d.CopyFrom; copyTo = d.CopyTo;
                    copyRange = d.CopyRange; copySpeed = d.CopySpeed; copySingle = d.CopySingle;
                }
                ground = WeaponModifiers.Combine(ground, d.Ground);
                air = WeaponModifiers.Combine(air, d.Air);
            }
        }
        // Order matters: replacements come first, then the combined modifiers apply to the result,
        // and then the copy reads the modified profile.
        if (hasGround) attack.Ground = groundProfile;
        if (hasAir) attack.Air = airProfile;
        attack.Ground = ground.ApplyTo(attack.Ground);
        attack.Air = air.ApplyTo(attack.Air);
        if (copyFrom != 0 && copyTo != 0)
        {
            // Example: from ground (1) to air (2) copies the upgraded ground profile over the air
            // one.
            var src = copyFrom == 1 ? attack.Ground : attack.Air;
            // Positive range or speed, or the single flag, rewrite the copied profile and force
            // CanAttack on.
            if (copyRange.Raw > 0 || copySpeed.Raw > 0 || copySingle)
            {
                src.CanAttack = true;
                if (copyRange.Raw > 0) src.Range = copyRange;
                if (copySingle) { src.Shape = HitShape.Single; src.AoeRadius = fp.zero; }
                if (copySpeed.Raw > 0) { src.Path = FlightPath.Straight; src.ProjectileSpeed = copySpeed; }
            }
            // Any target other than 2 overwrites ground.
            if (copyTo == 2) attack.Air = src; else attack.Ground = src;
        }
        return attack;
    }

    /// <summary>
    /// The chosen flavor row index, 0..31 — or -1 when there is none.
    /// choice: -2 uses the owner's last ability press
    /// (lastAbilityPlusOne - 1), any other negative value means none,
    /// >=0 is the explicit index. The index must be owned and must name a
    /// flavor row of this unit type.
    /// </summary>
    private static int ResolveFlavor(byte unitType, uint ownedMask, int lastAbilityPlusOne, int choice, DynamicBuffer<UnitUpgradeDef> defs)
    {
        int pick = choice;
        // Example: with choice -2 and lastAbilityPlusOne 3, pick becomes 2. A lastAbilityPlusOne
        // of 0 gives -1, meaning no flavor.
        if (pick == -2) pick = lastAbilityPlusOne - 1;
        // Rejecting values of 32 or more keeps the shift below within the mask's bit range.
        if (pick < 0 || pick >= 32) return -1;
        if ((ownedMask & (1u << pick)) == 0) return -1;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            // The first row with this type and index decides; if that row is not a flavor row,
            // there is no flavor.
            if (d.UnitType == unitType && d.Index == pick)
                return d.IsFlavor ? pick : -1;
        }
        return -1;
    }

    /// <summary>The chosen flavor row's ability, found by its index.</summary>
    private static UnitAbility FindFlavorAbility(byte unitType, int flavor, DynamicBuffer<UnitUpgradeDef> defs)
    {
        // Ownership is not rechecked here. FoldOwnedUpgrades passes only a flavor that
        // ResolveFlavor has already checked against the mask.
        if (flavor < 0) return default;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (d.UnitType == unitType && d.Index == flavor)
                return d.Ability;
        }
        return default;
    }

    /// <summary>
    /// Returns the first owned row with an ability, flavor rows included.
    /// </summary>
    private static UnitAbility FindUnlockedAbility(byte unitType, uint ownedMask, DynamicBuffer<UnitUpgradeDef> defs)
    {
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (d.UnitType != unitType) continue;
            if ((ownedMask & (1u << d.Index)) == 0) continue;
            if (d.Ability.Type == AbilityType.None) continue;
            return d.Ability;
        }
        return default;
    }

    /// <summary>
    /// Merges the on-hit effects of every applying upgrade row. replacesOwn
    /// is set when any row replaces the innate effect; airOnly holds only
    /// when every contributing row is air-only.
    /// </summary>
    private static StatusEffectApplication FindUnlockedOnHitEffect(
        byte unitType, uint ownedMask, int chosenFlavor,
        DynamicBuffer<UnitUpgradeDef> defs,
        out bool replacesOwn, out bool airOnly)
    {
        var u = default(StatusEffectApplication);
        replacesOwn = false;
        // Starts true so the AND below needs every contributing row to be air-only. With no
        // contributing row it stays true, and FoldOwnedUpgrades ignores it because the effect is
        // empty.
        airOnly = true;
        for (int i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            if (Applies(d, unitType, ownedMask, chosenFlavor) && d.OnHit.Type1 != StatusEffectType.None)
            {
                u = StatusEffects.Merge(u, d.OnHit, false);
                replacesOwn |= d.OnHitReplaces;
                airOnly &= d.OnHitAirOnly;
            }
        }
        return u;
    }

    /// <summary>
    /// Returns the team-local slot index (0..2) that is active this wave,
    /// or -1 if every player on that team is disconnected. The rotation
    /// skips disconnected slots, re-packing among the remaining players.
    /// The disconnect mask holds team A's slots in bits 0..2 and team B's
    /// in bits 3..5.
    /// </summary>
    public static int CurrentSlotForTeam(TeamID team, int waveIndex, byte disconnectedMask)
    {
        // Team byte 0 reads mask bits 0..2, and any other team reads bits 3..5.
        int baseSlot = (byte)team == 0 ? 0 : 3;
        bool sd0 = (disconnectedMask & (1 << (baseSlot + 0))) != 0;
        bool sd1 = (disconnectedMask & (1 << (baseSlot + 1))) != 0;
        bool sd2 = (disconnectedMask & (1 << (baseSlot + 2))) != 0;
        int living = (sd0 ? 0 : 1) + (sd1 ? 0 : 1) + (sd2 ? 0 : 1);
        if (living == 0) return -1;
        // Only living slots count toward the rotation. Example: slot 1 disconnected leaves 2
        // living, so waveIndex 3 gives want 1, which is slot 2.
        int want = waveIndex % living;
        int k = 0;
        // k counts living slots seen so far; the slot whose living position equals want is
        // returned.
        if (!sd0) { if (k == want) return 0; k++; }
        if (!sd1) { if (k == want) return 1; k++; }
        // When the first two slots did not match, want is the last living position, so the third
        // slot is returned if it is living.
        if (!sd2) return 2;
        return -1;
    }
}
