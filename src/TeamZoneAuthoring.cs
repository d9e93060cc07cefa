using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;

/// <summary>
/// One per TEAM (= per lane). Marks the floor a team's pens and bases sit on, and carries the
/// recipe the host uses to stack that team's player slots along this zone's Z axis, plus the
/// team's first objective.
/// </summary>
public class TeamZoneAuthoring : MonoBehaviour
{
    public TeamID team;

    [Header("Objective chain")]
    public BaseAuthoring firstObjective;

#if UNITY_EDITOR
    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.6f, 0.6f, 0.6f);
        Vector3 position = transform.position;
        Vector3 size = new Vector3(width, 0.1f, height);
        Gizmos.DrawWireCube(position, size);
    }
#endif
    public float width = 3f;
    public float height = 20f;  // Z extent — bound for how many player rows can stack along this zone

    [Header("Player slot recipe")]
    public float playerGap = 1f;
    public int buildGridWide = 30;
    public int buildGridDeep = 20;
    public float companionGap = 0.5f;
    public float tierLongSide = 2f;
    public float tierShortSide = 1f;
    public float economyLongSide = 3f;
    public float economyShortSide = 1f;

    class Baker : Baker<TeamZoneAuthoring>
    {
        public override void Bake(TeamZoneAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);
            float2 center = new float2(authoring.transform.position.x,
                                       authoring.transform.position.z);
            float2 size = new float2(authoring.width, authoring.height);

            var firstObjective = Entity.Null;
            if (authoring.firstObjective != null)
            {
                DependsOn(authoring.firstObjective);
                firstObjective = GetEntity(authoring.firstObjective, TransformUsageFlags.Dynamic);
            }

            AddComponent(entity, new TeamZoneConfig
            {
                Team             = authoring.team,
                Origin           = center - size * 0.5f,
                Size             = size,
                PlayerGap        = authoring.playerGap,
                BuildGridWide    = authoring.buildGridWide,
                BuildGridDeep    = authoring.buildGridDeep,
                CompanionGap     = authoring.companionGap,
                TierLongSide     = authoring.tierLongSide,
                TierShortSide    = authoring.tierShortSide,
                EconomyLongSide  = authoring.economyLongSide,
                EconomyShortSide = authoring.economyShortSide,
                FirstObjective   = firstObjective,
            });
        }
    }
}
