using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(CombatSystem))]
[BurstCompile]
public partial struct SiegeSystem : ISystem
{
    const int RootDebuffId = -990001;
}
