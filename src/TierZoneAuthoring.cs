using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;

public class TierZoneAuthoring : MonoBehaviour
{
    public TeamID team;
    public int playerSlot;

#if UNITY_EDITOR
    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 0.5f, 0f);
        Vector3 position = transform.position;
        Vector3 size = new Vector3(width, 0.1f, height);
        Gizmos.DrawWireCube(position, size);
    }
#endif

    public float width = 2f;
    public float height = 1f;

    class Baker : Baker<TierZoneAuthoring>
    {
        public override void Bake(TierZoneAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);
            float2 center = new float2(authoring.transform.position.x,
                                       authoring.transform.position.z);
            float2 size = new float2(authoring.width, authoring.height);
            int2 gridSize = new int2((int)size.x, (int)size.y);

            AddComponent(entity, new TierZone
            {
                Team       = authoring.team,
                PlayerSlot = authoring.playerSlot,
                Origin     = center - size * 0.5f,   // same pattern as PlacementZoneAuthoring
                Size       = size,
                GridSize   = gridSize,
            });

            var buffer = AddBuffer<OccupiedCell>(entity);  // reused for tier footprint tracking
            buffer.Resize(gridSize.x * gridSize.y, NativeArrayOptions.ClearMemory);
        }
    }
}
