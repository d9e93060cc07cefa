using Unity.Entities;
using UnityEngine;

/// <summary>
/// Put on a unit model prefab: gives the unit its body radius (UnitCollider), read from the
/// prefab's CapsuleCollider, or 0.5 without one (the radius the unit catalog's reach rule assumes).
/// </summary>
public class UnitColliderAuthoring : MonoBehaviour
{
    class Baker : Baker<UnitColliderAuthoring>
    {
        public override void Bake(UnitColliderAuthoring authoring)
        {
            var capsule = authoring.GetComponent<CapsuleCollider>();
            var entity = GetEntity(TransformUsageFlags.Dynamic);
            AddComponent(entity, new UnitCollider { Radius = capsule != null ? capsule.radius : 0.5f });
        }
    }
}
