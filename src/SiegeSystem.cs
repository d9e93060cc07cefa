using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Siege units set up before they fire and pack up before they move. Runs before CombatSystem,
/// reading the CombatState it wrote last step: a Mobile unit whose target came within
/// DeployRangeFraction of its range (CombatSystem reports that as InAttackRange while it is not
/// deployed) starts Deploying; after SiegeProfile.DeployTime it is Deployed and may fire. A
/// Deployed unit with nothing in reach starts Packing and is Mobile again after PackTime. SiegeState
/// Timer counts down in both transitions (SiegeBars draws them). From Deploying to the end of
/// Packing the unit is rooted by a Rooted effect under RootDebuffId.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(CombatSystem))]
[BurstCompile]
public partial struct SiegeSystem : ISystem
{
    const int RootDebuffId = -990001;

    /// <summary>How long each refresh of the siege root lasts; renewed every step while set up.</summary>
    const float RootRefreshSeconds = 0.25f;

    public void OnUpdate(ref SystemState state)
    {
        // Once the match is over no unit changes phase and no root is refreshed, so existing roots
        // simply run out.
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        fp dt = SimulationConstants.FixedDeltaTime;
        var effectLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(true);

        foreach (var (siege, profile, combat, entity) in
                 SystemAPI.Query<RefRW<SiegeState>, RefRO<SiegeProfile>, RefRO<CombatState>>().WithEntityAccess())
        {
            // Dead units keep their phase and their root as they were.
            if (healthLookup.HasComponent(entity) && healthLookup[entity].IsDead) continue;

            SiegeState s = siege.ValueRO;
            // Reaching a target is not enough; CombatSystem must also report it in range.
            bool engaged = combat.ValueRO.Target != Entity.Null && combat.ValueRO.InAttackRange;
            switch (s.Phase)
            {
                case SiegePhase.Mobile:
                    if (engaged)
                    {
                        s.Phase = SiegePhase.Deploying;
                        s.Timer = profile.ValueRO.DeployTime;
                    }
                    break;
                case SiegePhase.Deploying:
                    s.Timer -= dt;
                    // Compares the raw fixed-point value, so a DeployTime of zero or less still
                    // spends one Deploying step. With a timer of three steps, Deployed comes on
                    // the third Deploying step.
                    if (s.Timer.Raw <= 0)
                    {
                        s.Phase = SiegePhase.Deployed;
                        s.Timer = fp.zero;
                    }
                    break;
                // Deployed does not count down; it lasts as long as the unit stays engaged.
                case SiegePhase.Deployed:
                    if (!engaged)
                    {
                        s.Phase = SiegePhase.Packing;
                        s.Timer = profile.ValueRO.PackTime;
                    }
                    break;
                // Any phase other than the three above is treated as Packing.
                default: // Packing
                    s.Timer -= dt;
                    if (s.Timer.Raw <= 0)
                    {
                        s.Phase = SiegePhase.Mobile;
                        s.Timer = fp.zero;
                    }
                    break;
            }
            // Written back before the buffer check so units without status effects still change
            // phase.
            siege.ValueRW = s;

            if (!effectLookup.HasBuffer(entity)) continue;
            DynamicBuffer<ActiveStatusEffect> effects = effectLookup[entity];
            if (s.Phase == SiegePhase.Mobile)
            {
                // Packed up: the siege root goes at once, leaving no recovery marker behind.
                for (int i = effects.Length - 1; i >= 0; i--)
                {
                    // Only this system's root is removed; other Rooted effects stay.
                    if (effects[i].Type == StatusEffectType.Rooted && effects[i].DebuffId == RootDebuffId)
                        effects.RemoveAt(i);
                }
            }
            else
            {
                // Reapplied every step outside Mobile with the duration reset, so the root lapses
                // at most a quarter second after renewals stop.
                StatusEffects.Apply(effects, StatusEffectType.Rooted, RootDebuffId, fp.FromFloat(1f),
                    fp.FromFloat(RootRefreshSeconds), DurationStackRule.Reset, MagnitudeStackRule.Overwrite);
            }
        }
    }
}
