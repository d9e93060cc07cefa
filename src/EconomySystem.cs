using Unity.Burst;
using Unity.Entities;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[BurstCompile]
public partial struct EconomySystem : ISystem
{
    /// <summary>
    /// Per-system state, kept across updates within this system instance.
    /// </summary>
    private int tickCounter;

    private int accruedThroughTick;
}
