/*
 * Component holding a UnityObjectRef to an unlit Shader, which lets unmanaged ECS data point at a
 * managed asset.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;
using UnityEngine;

public struct FlyingBeaconConfig : IComponentData
{
    public UnityObjectRef<Shader> UnlitShader;
}
