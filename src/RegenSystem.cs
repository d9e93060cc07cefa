using Unity.Burst;
using Unity.Entities;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[BurstCompile]
public partial struct RegenSystem : ISystem
{
    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // Without a MatchState singleton, regen still runs.
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver)
            return;

        // Fixed step, so regen per tick is rate times this constant, independent of frame rate;
        // for example a rate of 2 and a step of 0.05 add 0.1 per tick.
        fp dt = SimulationConstants.FixedDeltaTime;
        var activeLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(true);
        var healDefLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
        var healBeamLookup = SystemAPI.GetComponentLookup<HealBeam>(true);
        var healTargetLookup = SystemAPI.GetBufferLookup<HealBeamTarget>(true);

        foreach (var (health, entity) in
            SystemAPI.Query<RefRW<UnitHealth>>().WithEntityAccess())
        {
            // Dead units keep their timers frozen and never regenerate.
            if (health.ValueRO.IsDead) continue;

            // Both timers advance before any regen check, so a delay of zero lets regen start on
            // the very tick after damage resets them.
            health.ValueRW.TimeSinceHealthDamage += dt;
            health.ValueRW.TimeSinceShieldDamage += dt;

            // Determine if healing takes the beam-pause path for this unit this tick:
            // a healer whose beam pauses regen is actively emitting (has buffered targets).
            // With PayFromShields it routes the pause to the shield regen instead of the health regen.
            bool skipHealRegen = false;
            bool skipShieldRegen = false;
            if (healBeamLookup.HasComponent(entity)
                && healBeamLookup[entity].PausesRegen
                && healTargetLookup.HasBuffer(entity))
            {
                var tb = healTargetLookup[entity];
                // An empty target buffer means the beam is idle, so neither regen is paused.
                if (tb.Length > 0)
                {
                    if (healBeamLookup[entity].PayFromShields)
                    {
                        // Heal trickle is paid by shields: stop shield regen, keep health regen.
                        skipShieldRegen = true;
                    }
                    else
                    {
                        // Normal: pause health regen while the beam is paid from health.
                        skipHealRegen = true;
                    }
                }
            }

            // Health regen -- gated per UnitHealth.HealthRegenDelay, with bonus from buffs.
            if (!skipHealRegen &&
                health.ValueRO.TimeSinceHealthDamage >= health.ValueRO.HealthRegenDelay &&
                health.ValueRO.Current < health.ValueRO.Max)
            {
                fp hpRegen = health.ValueRO.HealthRegenRate;
                if (activeLookup.HasBuffer(entity))
                    hpRegen += StatusEffects.Sum(activeLookup[entity],
                        StatusEffectType.HealthRegenAdd);
                // The factor scales base rate plus buffs together: rate 2, buff +1 and factor 0.5
                // give 1.5 per second.
                if (healDefLookup.HasComponent(entity)) hpRegen *= healDefLookup[entity].HealingFactor;
                fp newHp = health.ValueRO.Current + hpRegen * dt;
                health.ValueRW.Current = newHp > health.ValueRO.Max ? health.ValueRO.Max : newHp;
            }

            // Mending buffs tick immediately, even while still inside the combat-delay window.
            if (activeLookup.HasBuffer(entity) &&
                health.ValueRO.Current < health.ValueRO.Max)
            {
                // This runs after health regen and rechecks the cap, so both can land in one tick
                // without exceeding Max.
                fp mending = StatusEffects.Sum(activeLookup[entity],
                    StatusEffectType.Mending);
                // Only a positive sum applies; a zero or negative Mending total never lowers
                // health here.
                if (mending.Raw > 0)
                {
                    if (healDefLookup.HasComponent(entity)) mending *= healDefLookup[entity].HealingFactor;
                    fp newHp = health.ValueRO.Current + mending * dt;
                    health.ValueRW.Current = newHp > health.ValueRO.Max ? health.ValueRO.Max : newHp;
                }
            }

            // Shield regen -- gated per UnitHealth.ShieldRegenDelay.
            if (!skipShieldRegen &&
                health.ValueRO.TimeSinceShieldDamage >= health.ValueRO.ShieldRegenDelay &&
                health.ValueRO.ShieldCurrent < health.ValueRO.ShieldMax)
            {
                // Shield regen ignores buffs and the healing factor; only the base rate applies.
                fp newShield = health.ValueRO.ShieldCurrent +
                               health.ValueRO.ShieldRegenRate * dt;
                health.ValueRW.ShieldCurrent = newShield > health.ValueRO.ShieldMax
                    ? health.ValueRO.ShieldMax
                    : newShield;
            }
        }
    }
}
