using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;

public class SpawnStripAuthoring : MonoBehaviour
{
    public TeamID team;

#if UNITY_EDITOR
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        Vector3 position = transform.position;
        Vector3 size = new Vector3(width, 0.1f, height);
        Gizmos.DrawWireCube(position, size);
    }
#endif

    public float width = 6f;
    public float height = 2f;

    class Baker : Baker<SpawnStripAuthoring>
    {
        public override void Bake(SpawnStripAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);
            float2 center = new float2(authoring.transform.position.x,
                                       authoring.transform.position.z);
            float2 size = new float2(authoring.width, authoring.height);

            AddComponent(entity, new SpawnStrip
            {
                Team = authoring.team,
                Origin = fp2.FromFloat2(center - size * 0.5f),
                Size = fp2.FromFloat2(size),
                GridSize = new int2(1, 1),
            });
        }
    }
}
