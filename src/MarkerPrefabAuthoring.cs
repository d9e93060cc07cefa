/*
 * Bakes a holder entity that references two prefab entities, the marker prefab and the unit
 * prefab, each converted with dynamic transforms.
 */
using Unity.Entities;
using UnityEngine;

public class MarkerPrefabAuthoring : MonoBehaviour
{
    public GameObject markerPrefab;
    public GameObject unitPrefab;
    class Baker : Baker<MarkerPrefabAuthoring>
    {
        public override void Bake(MarkerPrefabAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None); // singleton holder
            // Passing a prefab GameObject to GetEntity also bakes that prefab, and the returned
            // entity refers to the baked prefab.
            var markerEntity = GetEntity(authoring.markerPrefab, TransformUsageFlags.Dynamic);
            AddComponent(entity, new MarkerPrefabRef { Value = markerEntity });

            var unitEntity = GetEntity(authoring.unitPrefab, TransformUsageFlags.Dynamic);
            AddComponent(entity, new MarkerSpawnConfig { UnitPrefab = unitEntity });
        }
    }
}
