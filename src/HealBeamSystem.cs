using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Heal beams, in FixedStepSimulationSystemGroup. Each living healer fills its HealBeamTarget
/// buffer with up to Targets hurt allies within Radius (nearest first, lower SpawnSequence on
/// ties) and heals each by RatePerSecond times the ally's HealingFactor: the pools its HealBeam
/// names, at their multipliers, shields first under PriorityShields. The healer pays
/// SelfCostFraction of what it healed from its health (or its shields with PayFromShields) and
/// stops when paying would take it below MinSelfFraction of its maximum. Healed allies get the
/// beam's TargetEffect. What a healer gave is credited to its seat and unit type's stats.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(RegenSystem))]
[BurstCompile]
public partial struct HealBeamSystem : ISystem
{
    public void OnUpdate(ref SystemState state)
    {
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        fp dt = SimulationConstants.FixedDeltaTime;
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(false);
        var defenseLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
        var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
        var seqLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);
        var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        bool haveStats = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<PlayerMatchStat> players)
                         & SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitStatCell> cells);

        // Allies that can take a beam: living, targetable units that are not bases.
        var allies = new NativeList<UnitSnapshot>(Allocator.Temp);
        foreach (var (health, team, pos, entity) in SystemAPI.Query<RefRO<UnitHealth>, RefRO<UnitTeam>, RefRO<SimPosition>>()
                     .WithNone<Untargetable, Objective>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead) continue;
            allies.Add(new UnitSnapshot
            {
                Entity = entity, Team = team.ValueRO.Id, Position = pos.ValueRO.Value,
                SpawnSequence = seqLookup.HasComponent(entity) ? seqLookup[entity].Value : 0,
            });
        }

        // Healers act in SimOrderKey order, so capped pools and costs resolve the same everywhere.
        var healers = new NativeList<SimOrderKey>(Allocator.Temp);
        foreach (var (seq, pos, entity) in SystemAPI.Query<RefRO<SpawnSequence>, RefRO<SimPosition>>()
                     .WithAll<HealBeam, HealBeamTarget, UnitTeam>().WithEntityAccess())
        {
            healers.Add(SimOrderKey.Make(seq.ValueRO.Value, pos.ValueRO.Value, entity));
        }
        healers.Sort();

        for (int k = 0; k < healers.Length; k++)
        {
            Entity entity = healers[k].Entity;
            DynamicBuffer<HealBeamTarget> targets = SystemAPI.GetBuffer<HealBeamTarget>(entity);
            HealBeam b = SystemAPI.GetComponent<HealBeam>(entity);
            TeamID team = SystemAPI.GetComponent<UnitTeam>(entity).Id;
            fp2 myPos = SystemAPI.GetComponent<SimPosition>(entity).Value;
            targets.Clear();
            if (!healthLookup.HasComponent(entity) || healthLookup[entity].IsDead) continue;
            fp radiusSq = b.Radius * b.Radius;

            // Pick the nearest hurt allies, one at a time.
            while (targets.Length < b.Targets)
            {
                Entity best = Entity.Null;
                fp bestD = fp.zero;
                int bestSeq = int.MaxValue;
                for (int i = 0; i < allies.Length; i++)
                {
                    UnitSnapshot ally = allies[i];
                    Entity a = ally.Entity;
                    if (a == entity || ally.Team != team) continue;
                    UnitHealth h = healthLookup[a];
                    bool hurt = (b.HealsHealth && h.Current < h.Max) || (b.HealsShields && h.ShieldCurrent < h.ShieldMax);
                    if (!hurt || Listed(targets, a)) continue;
                    fp d = fp2.DistanceSq(ally.Position, myPos);
                    if (d > radiusSq) continue;
                    int seq = ally.SpawnSequence;
                    if (best == Entity.Null || d < bestD || (d == bestD && seq < bestSeq))
                    {
                        best = a;
                        bestD = d;
                        bestSeq = seq;
                    }
                }
                if (best == Entity.Null) break;
                targets.Add(new HealBeamTarget { Target = best });
            }

            fp given = fp.zero;
            for (int t = 0; t < targets.Length; t++)
            {
                Entity a = targets[t].Target;
                UnitHealth h = healthLookup[a];
                fp amount = b.RatePerSecond * dt * (defenseLookup.HasComponent(a) ? defenseLookup[a].HealingFactor : fp.FromFloat(1f));
                fp before = CombatDamage.Pool(h);
                if (b.HealsShields && b.PriorityShields) h.ShieldCurrent = Fill(h.ShieldCurrent, h.ShieldMax, amount * b.ShieldMult);
                if (b.HealsHealth) h.Current = Fill(h.Current, h.Max, amount * b.HealthMult);
                if (b.HealsShields && !b.PriorityShields) h.ShieldCurrent = Fill(h.ShieldCurrent, h.ShieldMax, amount * b.ShieldMult);
                fp healed = CombatDamage.Pool(h) - before;

                // The healer pays for what it gave, and stops before it would fall below its floor.
                UnitHealth self = healthLookup[entity];
                fp cost = healed * b.SelfCostFraction;
                if (b.PayFromShields ? self.ShieldCurrent - cost < self.ShieldMax * b.MinSelfFraction
                                     : self.Current - cost <= self.Max * b.MinSelfFraction)
                {
                    targets.RemoveRange(t, targets.Length - t);
                    break;
                }
                if (b.PayFromShields) self.ShieldCurrent -= cost;
                else self.Current -= cost;
                healthLookup[entity] = self;
                healthLookup[a] = h;
                given += healed;
                if (statusLookup.HasBuffer(a)) StatusEffects.ApplyApplication(statusLookup[a], b.TargetEffect);
            }

            // What the beam gave counts for the healer's seat and unit type, as mending counts for its seat.
            if (haveStats && given > fp.zero)
            {
                MatchStatsSystem.CreditHealing(players, ownerLookup.HasComponent(entity) ? ownerLookup[entity].Slot : -1, given,
                    cells, team, typeLookup.HasComponent(entity) ? typeLookup[entity].Value : -1);
            }
        }
        healers.Dispose();
        allies.Dispose();
    }

    /// <summary>A pool raised by the amount, never above its maximum.</summary>
    static fp Fill(fp current, fp max, fp amount)
    {
        fp next = current + amount;
        return next > max ? max : next;
    }

    static bool Listed(DynamicBuffer<HealBeamTarget> targets, Entity unit)
    {
        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i].Target == unit) return true;
        }
        return false;
    }
}
