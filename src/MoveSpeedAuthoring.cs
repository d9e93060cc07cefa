/*
 * Bakes a movable entity with its inspector speed and a zero fixed-point simulation velocity, so
 * it starts at rest.
 */
using Unity.Entities;
using UnityEngine;

public class MoveSpeedAuthoring : MonoBehaviour
{
    public float moveSpeed = 2f;

    class Baker : Baker<MoveSpeedAuthoring>
    {
        public override void Bake(MoveSpeedAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.Dynamic);

            AddComponent(entity, new MoveSpeed { Value = authoring.moveSpeed });
            AddComponent(entity, new SimVelocity { Value = fp2.zero });
        }
    }
}
