/*
 * Bakes the object's starting ground-plane position into fixed-point simulation coordinates and
 * drops its height.
 */
using Unity.Entities;
using UnityEngine;

public class SimPositionAuthoring : MonoBehaviour
{
    class Baker : Baker<SimPositionAuthoring>
    {
        public override void Bake(SimPositionAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.Dynamic);
            // World Z becomes the second component of the simulation position.
            var pos = authoring.transform.position;
            AddComponent(entity, new SimPosition
            {
                Value = fp2.FromFloat2(new Unity.Mathematics.float2(pos.x, pos.z)) // X/Z only
            });
        }
    }
}
