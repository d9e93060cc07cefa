using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(AbilitySystem))]
[UpdateBefore(typeof(FlowFieldMovementSystem))]
public partial struct ForcedMoveSystem : ISystem
{
    private const float EdgeMargin = 0.5f;
    private const float PounceHeight = 1.4f;

    /// <summary>
    /// Orders delayed blasts by Seq alone; two blasts with equal Seq compare as equal, so their
    /// relative order after a sort is not fixed.
    /// </summary>
    private struct Blast : System.IComparable<Blast>
    {
        public int Seq;
        public fp2 Position;
        public TeamID Team;
        public fp Damage;
        public fp Radius;
        public byte OwnerPlusOne;

        public int CompareTo(Blast other)
        {
            return Seq.CompareTo(other.Seq);
        }
    }

    // A pouncer that lands alive gets its impact attack charges and window refreshed.
    private void GrantImpactCharges(ref SystemState state, NativeList<Entity> landed)
    {
        for (int i = 0; i < landed.Length; i++)
        {
            Entity unit = landed[i];
            // Units missing either ability component are skipped rather than failing the lookup.
            if (!SystemAPI.HasComponent<UnitAbility>(unit) || !SystemAPI.HasComponent<AbilityState>(unit))
                continue;
            // A unit with no health component counts as alive and can still be granted charges.
            if (SystemAPI.HasComponent<UnitHealth>(unit) && SystemAPI.GetComponent<UnitHealth>(unit).IsDead)
                continue;

            UnitAbility ability = SystemAPI.GetComponent<UnitAbility>(unit);
            if (ability.Type != AbilityType.Pounce || ability.ImpactAttacks == 0)
                continue;

            AbilityState abilityState = SystemAPI.GetComponent<AbilityState>(unit);
            // Charges and window are overwritten with the full values, not added, so repeated
            // landings never stack.
            abilityState.ImpactAttacksLeft = ability.ImpactAttacks;
            abilityState.ImpactTimeLeft = ability.ImpactSeconds;
            SystemAPI.SetComponent(unit, abilityState);
        }
    }
}
