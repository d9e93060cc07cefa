/*
 * Two components each holding one prefab entity reference.
 */
using Unity.Entities;

public struct MarkerPrefabRef : IComponentData
{
    public Entity Value;
}

public struct MarkerSpawnConfig : IComponentData
{
    public Entity UnitPrefab;
}
