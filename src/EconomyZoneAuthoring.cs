using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// One player's economy (bit miner) zone, the companion strip TeamLayoutSystem lays beside the
/// build grid and UpgradeSystem reserves miner cells in. Shaped like TierZoneAuthoring: the zone
/// plus its OccupiedCell buffer; the layout resizes both at match start.
/// </summary>
public class EconomyZoneAuthoring : MonoBehaviour
{
    public TeamID team;
    public int playerSlot;

    public float width = 3f;
    public float height = 1f;

    class Baker : Baker<EconomyZoneAuthoring>
    {
        public override void Bake(EconomyZoneAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);
            float2 center = new float2(authoring.transform.position.x,
                                       authoring.transform.position.z);
            float2 size = new float2(authoring.width, authoring.height);
            int2 gridSize = new int2((int)size.x, (int)size.y);

            AddComponent(entity, new EconomyZone
            {
                Team       = authoring.team,
                PlayerSlot = authoring.playerSlot,
                Origin     = center - size * 0.5f,
                Size       = size,
                GridSize   = gridSize,
            });

            var buffer = AddBuffer<OccupiedCell>(entity);
            buffer.Resize(gridSize.x * gridSize.y, NativeArrayOptions.ClearMemory);
        }
    }
}
