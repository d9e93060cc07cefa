using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Authoring component read only at bake time; the baker turns the inspector velocity into the
/// entity's Velocity component.
/// </summary>
public class VelocityAuthoring : MonoBehaviour
{
    public Vector3 velocity = new Vector3(1f, 0f, 0f);

    /// <summary>Turns a unit's declared velocity into the runtime Velocity component on its entity.</summary>
    private class Baker : Baker<VelocityAuthoring>
    {
        public override void Bake(VelocityAuthoring authoring)
        {
            // Dynamic usage keeps a runtime transform on the entity, since a velocity implies it
            // moves.
            Entity entity = GetEntity(TransformUsageFlags.Dynamic);
            AddComponent(entity, new Velocity
            {
                Value = (float3)authoring.velocity
            });
        }
    }
}
