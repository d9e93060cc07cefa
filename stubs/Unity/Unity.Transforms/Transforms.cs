// Stands in for Unity (Unity.Transforms: LocalTransform, LocalToWorld, Parent, Child, PostTransformMatrix).
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    /// <summary>Position, rotation and uniform scale relative to the parent (or the world).</summary>
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        /// <summary>No translation or rotation, scale 1.</summary>
        public static LocalTransform Identity => new LocalTransform { Scale = 1f, Rotation = quaternion.identity };

        public static LocalTransform FromPosition(float3 position) =>
            new LocalTransform { Position = position, Scale = 1f, Rotation = quaternion.identity };

        public static LocalTransform FromPosition(float x, float y, float z) => FromPosition(new float3(x, y, z));

        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale) =>
            new LocalTransform { Position = position, Scale = scale, Rotation = rotation };

        /// <summary>The transform as a matrix: translate * rotate * scale.</summary>
        internal float4x4 ToMatrix() => float4x4.TRS(Position, Rotation, new float3(Scale));
    }

    /// <summary>The entity's final world matrix, written by the transform system.</summary>
    public struct LocalToWorld : IComponentData
    {
        public float4x4 Value;

        public float3 Position => Value.c3.xyz;
    }

    /// <summary>The entity whose transform this entity's LocalTransform is relative to.</summary>
    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    /// <summary>The entities whose Parent is this entity (kept by the transform system).</summary>
    [InternalBufferCapacity(8)]
    public struct Child : IBufferElementData
    {
        public Entity Value;
    }

    /// <summary>An extra matrix (e.g. non-uniform scale) applied after LocalTransform.</summary>
    public struct PostTransformMatrix : IComponentData
    {
        public float4x4 Value;
    }

    /// <summary>The group that computes LocalToWorld, inside the simulation group.</summary>
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class TransformSystemGroup : ComponentSystemGroup { }
}
