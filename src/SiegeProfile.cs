/*
 * Component with fp deploy and pack times.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct SiegeProfile : IComponentData
{
    public fp DeployTime;
    public fp PackTime;
}
