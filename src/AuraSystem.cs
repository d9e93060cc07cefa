/*
 * Applies aura status effects once per fixed simulation step and does nothing after the match is
 * over. The tick counter advances, and the living aura entities are gathered into a list of order
 * keys and sorted. Living, targetable units that carry a status-effect buffer are copied into a
 * recipient list. Each aura whose pulse phase falls on this tick then checks every recipient and
 * applies its effect to the eligible ones through the shared buffer lookup.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

// Each living aura pulses its status effect onto eligible units every PulseTicks ticks. Auras are
// sorted by the deterministic order key before they are applied. A unit is eligible when its team
// matches the aura's enemy/ally setting and it lies inside the aura's box (per-axis half extents)
// or, when no box is set, within the aura's radius.
[BurstCompile]
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(StatusEffectSystem))]
public partial struct AuraSystem : ISystem
{
    /// <summary>
    /// Tick counter that advances only while the match is running, so pulse phases freeze once the
    /// match ends.
    /// </summary>
    private int tick;

    /// <summary>
    /// Snapshot of one candidate unit, so the inner loop reads a flat list instead of running a
    /// query once per aura.
    /// </summary>
    private struct Recipient
    {
        public Entity Entity;
        public fp2 Position;
        public TeamID Team;
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // If no MatchState singleton exists, the system keeps running.
        if (SystemAPI.TryGetSingleton<MatchState>(out MatchState match) && match.MatchOver)
        {
            return;
        }
        tick++;

        NativeList<SimOrderKey> auras = new NativeList<SimOrderKey>(Allocator.Temp);
        foreach ((RefRO<SimPosition> position, RefRO<SpawnSequence> sequence, RefRO<UnitHealth> health, Entity entity) in
            SystemAPI.Query<RefRO<SimPosition>, RefRO<SpawnSequence>, RefRO<UnitHealth>>().WithAll<AuraZone>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead)
            {
                continue;
            }
            auras.Add(SimOrderKey.Make(sequence.ValueRO.Value, position.ValueRO.Value, entity));
        }
        if (auras.Length == 0)
        {
            return;
        }
        // Sorting by the order key makes the order in which auras apply effects independent of
        // query iteration order.
        auras.Sort();

        // Writable lookup, because applying an effect changes the recipient's buffer.
        BufferLookup<ActiveStatusEffect> effects = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
        NativeList<Recipient> recipients = new NativeList<Recipient>(Allocator.Temp);
        foreach ((RefRO<SimPosition> position, RefRO<UnitTeam> team, RefRO<UnitHealth> health, Entity entity) in
            SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>>().WithAll<ActiveStatusEffect>().WithNone<Untargetable>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead)
            {
                continue;
            }
            recipients.Add(new Recipient { Entity = entity, Position = position.ValueRO.Value, Team = team.ValueRO.Id });
        }

        ComponentLookup<AuraZone> zones = SystemAPI.GetComponentLookup<AuraZone>(true);
        ComponentLookup<SpawnSequence> sequences = SystemAPI.GetComponentLookup<SpawnSequence>(true);
        ComponentLookup<SimPosition> positions = SystemAPI.GetComponentLookup<SimPosition>(true);
        ComponentLookup<UnitTeam> teams = SystemAPI.GetComponentLookup<UnitTeam>(true);

        for (int index = 0; index < auras.Length; index++)
        {
            Entity aura = auras[index].Entity;
            AuraZone zone = zones[aura];
            // Adding the spawn sequence staggers auras that share a period. For example, with
            // PulseTicks 4, sequence 3 and tick 5, (5+3)%4 is 0, so the aura pulses; at tick 6 it
            // does not. A PulseTicks of 0 or 1 pulses every tick.
            if (zone.PulseTicks > 1 && (tick + sequences[aura].Value) % zone.PulseTicks != 0)
            {
                continue;
            }
            fp2 center = positions[aura].Value;
            TeamID side = teams[aura].Id;
            // Comparing squared distances avoids a square root.
            fp rangeSq = zone.Radius * zone.Radius;
            for (int index2 = 0; index2 < recipients.Length; index2++)
            {
                Recipient recipient = recipients[index2];
                // With Enemies true, a same-team unit gives true == true and is skipped. With
                // Enemies false, an other-team unit gives false == false and is skipped.
                if ((recipient.Team == side) == zone.Enemies)
                {
                    continue;
                }
                // A positive BoxHalfX selects box mode, and only then is BoxHalfZ read. The
                // position's y component is compared against the box's z half extent.
                if (zone.BoxHalfX > fp.zero)
                {
                    fp dx = recipient.Position.x - center.x;
                    fp dz = recipient.Position.y - center.y;
                    if (dx < fp.zero)
                    {
                        dx = fp.zero - dx;
                    }
                    if (dz < fp.zero)
                    {
                        dz = fp.zero - dz;
                    }
                    // Points exactly on the box edge count as inside.
                    if (dx > zone.BoxHalfX || dz > zone.BoxHalfZ)
                    {
                        continue;
                    }
                }
                else if (fp2.DistanceSq(recipient.Position, center) > rangeSq)
                {
                    continue;
                }
                if (effects.HasBuffer(recipient.Entity))
                {
                    // Overlapping auras each apply their effect, in sorted aura order.
                    StatusEffects.ApplyApplication(effects[recipient.Entity], zone.Effect);
                }
            }
        }

        recipients.Dispose();
        auras.Dispose();
    }
}
