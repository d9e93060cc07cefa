/*
 * Copies the inspector-assigned shader reference into a config component on an entity baked with
 * no transform data.
 */
using Unity.Entities;
using UnityEngine;

public class FlyingBeaconConfigAuthoring : MonoBehaviour
{
    [SerializeField] private Shader unlitShader;
    private class Baker : Baker<FlyingBeaconConfigAuthoring>
    {
        public override void Bake(FlyingBeaconConfigAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);
            AddComponent(entity, new FlyingBeaconConfig
            {
                UnlitShader = authoring.unlitShader
            });
        }
    }
}
