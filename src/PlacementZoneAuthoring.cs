using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;

public class PlacementZoneAuthoring : MonoBehaviour
{
    public TeamID team;
    public int playerSlot;    // 0..5 — which of the team's player rows this zone is

#if UNITY_EDITOR
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Vector3 position = transform.position;
        Vector3 size = new Vector3(width, 0.1f, height);
        Gizmos.DrawWireCube(position, size);
    }
#endif
    public float width = 2f;
    public float height = 6f;

    class Baker : Baker<PlacementZoneAuthoring>
    {
        public override void Bake(PlacementZoneAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);
            float2 center = new float2(authoring.transform.position.x,
                                       authoring.transform.position.z);
            float2 size = new float2(authoring.width, authoring.height);
            int2 gridSize = new int2((int)size.x, (int)size.y);  // ← 1 unit = 1 cell

            AddComponent(entity, new PlacementZone
            {
                Team = authoring.team,
                PlayerSlot = authoring.playerSlot,
                Origin = center - size * 0.5f,
                Size = size,
                GridSize = gridSize,
            });

            var buffer = AddBuffer<OccupiedCell>(entity);
            buffer.Resize(gridSize.x * gridSize.y, NativeArrayOptions.ClearMemory);
        }
    }
}
