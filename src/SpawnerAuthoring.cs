/*
 * Bakes a spawner entity that holds the unit prefab entity, its team and no ability choice.
 */
using Unity.Entities;
using UnityEngine;

public class SpawnerAuthoring : MonoBehaviour
{
    public GameObject unitPrefab;
    public TeamID teamId;


    class Baker : Baker<SpawnerAuthoring>
    {
        public override void Bake(SpawnerAuthoring authoring)
        {
            // GetEntity on the prefab bakes it as a prefab entity that this component references.
            var unitEntity = GetEntity(authoring.unitPrefab, TransformUsageFlags.Dynamic);
            var spawnerEntity = GetEntity(TransformUsageFlags.Dynamic);
            
            AddComponent(spawnerEntity, new SpawnerData
            {
                UnitPrefab = unitEntity,
                TeamId     = authoring.teamId,
                AbilityChoice  = AbilityChoices.None,
            });
        }
    }
}
