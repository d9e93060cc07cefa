/*
 * Component holding an int Stage and a float ActiveScale for a base's damage model.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Networking.Transport;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

public struct BaseDamageModel : IComponentData
{
    /// <summary>
    /// Stage is a plain int with no range kept here; zero is its default.
    /// </summary>
    public int Stage;
    public float ActiveScale;
}
