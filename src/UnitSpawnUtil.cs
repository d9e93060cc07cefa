using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

public static class UnitSpawnUtil
{
    /// <summary>
    /// Applies a health-only multiplier to an override and returns it.
    /// Defensive by design: a zero/negative mult or a mult of exactly one is a no-op,
    /// and health is scaled as a pair so a custom Current is preserved.
    /// </summary>
    public static UnitStatOverride WithHealthMult(UnitStatOverride ov, fp mult)
    {
        // Comparing raw values keeps the check exact in fixed point, so a multiplier that only
        // rounds to one is still applied.
        if (mult.Raw <= 0 || mult.Raw == fp.FromFloat(1f).Raw) return ov;
        // Max and Current are scaled by the same factor, so the ratio holds: Max 100, Current 60,
        // mult 1.5 gives 150 and 90.
        ov.Health.Max = ov.Health.Max * mult;
        ov.Health.Current = ov.Health.Current * mult;
        return ov;
    }

    /// <summary>
    /// Seeded as a synthetic status effect rather than raw UnitSeed state so that the
    /// existing debuff pipeline reapplies it on spawned units for free. DebuffId is
    /// keyed per source unit so two different seeders coexist, while repeated hits from
    /// the same unit refresh instead of stacking (Reset + Overwrite).
    /// </summary>
    public static StatusEffectApplication SeedEffect(UnitStatOverride ov)
    {
        // The default application has Type1 None, so merging it later adds nothing.
        if (ov.SeedCount == 0) return default;

        // DebuffId takes one value per seed unit: SeedUnit 3 gives -1000003.
        return new StatusEffectApplication
        {
            Type1 = StatusEffectType.Seeded,
            Magnitude1 = fp.FromFloat(ov.SeedCount),
            Duration = ov.SeedDuration,
            DurationStacking = DurationStackRule.Reset,
            MagnitudeStacking = MagnitudeStackRule.Overwrite,
            DebuffId = -1000000 - ov.SeedUnit,
            PayloadUnit = ov.SeedUnit,
            PayloadHealthMult = ov.SeedHealthMult
        };
    }

    /// <summary>
    /// Shared unit spawn. Always applies the base unit components (transform, team,
    /// position, glow color, SpawnSequence, UnitTypeId); everything else is data-driven
    /// by `hasOverride`.
    /// Returns the spawned entity.
    /// </summary>
    public static Entity SpawnUnit(
        ref EntityCommandBuffer ecb,
        Entity prefab,
        byte unitType,
        bool hasOverride,
        UnitStatOverride ov,
        float spawnHeight,
        TeamID team,
        fp2 position,
        ref SpawnCounter counter,
        UnitAttackStats attack,
        UnitAbility ability,
        StatusEffectApplication onHit,
        fp formationSpeed = default,
        byte ownerPlusOne = 0,
        bool summoned = false)
    {
        float2 worldPos = position.ToFloat2();
        Entity unit = ecb.Instantiate(prefab);
        // A scale of 0.01 or less counts as unset and falls back to 1, so an override can never
        // collapse the model to nothing.
        float scale = hasOverride && ov.ModelScale > 0.01f ? ov.ModelScale : 1f;
        ecb.SetComponent(unit, scale == 1f
            ? LocalTransform.FromPosition(worldPos.x, spawnHeight, worldPos.y)
            : LocalTransform.FromPositionRotationScale(
                new float3(worldPos.x, spawnHeight, worldPos.y), quaternion.identity, scale));
        ecb.AddComponent(unit, new UnitTeam { Id = team });
        ecb.AddComponent(unit, new SimPosition { Value = position });
        ecb.AddComponent(unit, new UnitTeamGlowColor { Value = TeamGlowColors.Get(team) });
        // The sequence value is read before the increment, so each spawn gets the counter's
        // current value and the next spawn gets one more.
        ecb.AddComponent(unit, new SpawnSequence { Value = counter.Next });
        ecb.AddComponent(unit, new UnitTypeId { Value = unitType });
        // The counter is passed by ref, so the caller sees it advance, and it advances for every
        // spawn, with or without an override.
        counter.Next++;
        // Zero means no owner; other values are shifted down by one, so 1 gives slot 0.
        if (ownerPlusOne != 0)
            ecb.AddComponent(unit, new UnitOwner { Slot = (byte)(ownerPlusOne - 1), Summoned = summoned });

        // Without an override the unit keeps only the base components. Stats, attacks, abilities
        // and status buffers are never added.
        if (!hasOverride) return unit;

        ecb.AddComponent(unit, ov.Health);
        ecb.AddComponent(unit, ov.Defense);
        ecb.AddComponent(unit, ov.Tags);
        ecb.AddComponent(unit, ov.Flight);
        ecb.AddComponent(unit, ov.Movement);

        // Tag the weapons with the owner and the concrete unit type, so a player debuff
        // can scope to "this unit's attacks" in combat without hardcoding unit ids.
        attack.Ground.OwnerPlusOne = ownerPlusOne;
        attack.Air.OwnerPlusOne = ownerPlusOne;
        // Zero is kept free to mean untagged, so unit type 4 is stored as 5.
        attack.Ground.UnitPlusOne = (byte)(unitType + 1);
        attack.Air.UnitPlusOne = (byte)(unitType + 1);
        ecb.AddComponent(unit, attack);

        // An inherent kit can be held in the override as well as passed in directly;
        // the direct value wins when both are set.
        if (ability.Type == AbilityType.None) ability = ov.InnateAbility;
        if (onHit.Type1 == StatusEffectType.None) onHit = ov.InnateOnHit;

        // The seeding effect is merged into the on-hit stamp, so it rides the existing
        // on-hit path instead of needing its own pipeline.
        onHit = StatusEffects.Merge(SeedEffect(ov), onHit, false);

        // Type None is the default for units without an ability, so attaching
        // unconditionally would tag every unit for nothing.
        if (ability.Type != AbilityType.None)
        {
            ecb.AddComponent(unit, ability);
            ecb.AddComponent(unit, new AbilityState
            {
                // SpawnBehind has no targeting condition, so it starts on a full cooldown
                // instead of firing on spawn; the combat-triggered abilities start ready.
                CooldownRemaining = ability.Type == AbilityType.SpawnBehind
                    ? ability.Cooldown : fp.zero,
                ActiveRemaining = fp.zero
            });
        }

        // Every overridden unit gets the buffer, even an empty one, so status effects can be
        // applied to it later.
        ecb.AddBuffer<ActiveStatusEffect>(unit);
        ecb.AddComponent(unit, new ForcedMove());

        // Either part alone is enough: damage with no effect, or an effect with no damage, still
        // attaches thorns.
        if (ov.Thorns.Type1 != StatusEffectType.None || ov.ThornsDamage.Raw > 0)
            ecb.AddComponent(unit, new ThornsSource
            {
                Effect = ov.Thorns,
                Damage = ov.ThornsDamage,
                EffectMeleeOnly = ov.ThornsMelee
            });

        if (ov.Mark.Damage.Raw > 0)
            ecb.AddComponent(unit, ov.Mark);

        if (ov.PopsMarks)
            ecb.AddComponent<MarkPopper>(unit);

        if (formationSpeed.Raw > 0)
            ecb.AddComponent(unit, new FormationSpeed { Speed = formationSpeed });

        if (onHit.Type1 != StatusEffectType.None)
            ecb.AddComponent(unit, new OnHitEffectSource
            {
                Effect = onHit,
                AirOnly = ov.OnHitAirOnly
            });

        // Only the first count gates this. The second and third unit types are carried along but
        // never attach the component on their own.
        if (ov.OnDeathCount > 0)
            ecb.AddComponent(unit, new OnDeathSpawn
            {
                UnitType = ov.OnDeathUnit,
                Count = ov.OnDeathCount,
                Spread = ov.OnDeathSpread,
                UnitType2 = ov.OnDeathUnit2,
                Count2 = ov.OnDeathCount2,
                UnitType3 = ov.OnDeathUnit3,
                Count3 = ov.OnDeathCount3,
                LaunchRange = ov.OnDeathLaunchRange,
                LaunchBehind = ov.OnDeathLaunchBehind,
                ChildHealthMult = ov.OnDeathChildHealthMult,
                ChildOnHit = ov.OnDeathChildOnHit
            });

        if (ov.Untargetable)
            ecb.AddComponent<Untargetable>(unit);

        if (ov.Passable)
            ecb.AddComponent<Passable>(unit);

        if (ov.BarHeight > 0f)
            ecb.AddComponent(unit, new HealthBarHeight { Value = ov.BarHeight });

        if (ov.LifetimeSeconds.Raw > 0)
            ecb.AddComponent(unit, new Lifetime { Remaining = ov.LifetimeSeconds });

        if (ov.Aura.Radius.Raw > 0)
            ecb.AddComponent(unit, ov.Aura);

        // DeployTime above zero marks a siege unit. Its state starts at the default value.
        if (ov.Siege.DeployTime.Raw > 0)
        {
            ecb.AddComponent(unit, ov.Siege);
            ecb.AddComponent(unit, new SiegeState());
        }

        if (ov.Heal.Targets > 0)
        {
            ecb.AddComponent(unit, ov.Heal);
            // Empty until the targeting system fills it.
            ecb.AddBuffer<HealBeamTarget>(unit);
        }

        // Combat starts with no target and a zero cooldown, so the unit can attack as soon as it
        // finds a target.
        ecb.AddComponent(unit, new CombatState
        {
            Target = Entity.Null,
            CooldownRemaining = fp.zero
        });
        ecb.AddComponent(unit, new SimVelocity { Value = fp2.zero });
        return unit;
    }
}
