/*
 * Blob layout for two float2 flow grids that share one size, origin and cell size, and the
 * singleton component that points at it.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct FlowFieldBlob
{
    public BlobArray<float2> FlowTowardA;
    public BlobArray<float2> FlowTowardB;
    public int GridWidth;
    public int GridHeight;
    public float2 Origin;
    public float CellSize;
}

public struct FlowFieldSingleton : IComponentData
{
    /// <summary>
    /// Copying the component copies only the reference; the blob itself is shared and read-only.
    /// </summary>
    public BlobAssetReference<FlowFieldBlob> Blob;
}
