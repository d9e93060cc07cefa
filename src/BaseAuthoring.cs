using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// One base in the scene: a team's main base (lose it and the match is lost) or a mini-base that
/// guards it. The objective chain runs through <see cref="nextObjective"/>: the enemy attacks the
/// first objective its TeamZoneAuthoring names, then the next, ending at the main base. A main
/// base also anchors its team's spawn strip (<see cref="spawnDistance"/> out from the base, away
/// from the map centre). Every base carries a focus beam; a main base adds missile launchers.
/// </summary>
public class BaseAuthoring : MonoBehaviour
{
    public TeamID team;
    public bool isMainBase;

    [Header("Objective chain")]
    /// <summary>The objective the enemy attacks after this one falls; none for the last.</summary>
    public BaseAuthoring nextObjective;
    /// <summary>Within this x distance attackers leave the flow field and walk straight at the base.</summary>
    public float homeInDistanceX = 8f;

    [Header("Body")]
    public float maxHealth = 2000f;
    public float maxShields = 0f;
    public float shieldRegenRate = 0f;
    public float shieldRegenDelay = 5f;
    public float armor = 1f;
    public float radius = 2f;

    [Header("Spawn anchor (main base)")]
    /// <summary>How far past the base, away from the map centre, the team's spawn strip sits.</summary>
    public float spawnDistance = 6f;

    [Header("Focus beam")]
    public float beamRange = 9f;
    public float beamDamage = 6f;
    public float beamCooldown = 0.5f;
    public float beamRampPerSecond = 0.25f;
    public float beamRampMax = 2f;
    public float beamIdleResetSeconds = 2f;
    public float beamHeight = 2.5f;

    [Header("Missile launchers (main base)")]
    public int missileLaunchers = 2;
    public float missileRange = 12f;
    public float missileDamage = 8f;
    public float missileCooldown = 4f;
    public float missileRadius = 1.5f;
    public float missileSpread = 1.5f;
    public int missileBomblets = 4;
    public float missileFuse = 1.2f;

    class Baker : Baker<BaseAuthoring>
    {
        public override void Bake(BaseAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.Dynamic);
            Vector3 position = authoring.transform.position;
            fp2 simPosition = fp2.FromFloat2(new float2(position.x, position.z));

            var next = Entity.Null;
            if (authoring.nextObjective != null)
            {
                DependsOn(authoring.nextObjective);
                next = GetEntity(authoring.nextObjective, TransformUsageFlags.Dynamic);
            }

            AddComponent(entity, new Objective
            {
                IsMainBase = authoring.isMainBase,
                NextObjective = next,
                HomeInDistanceX = authoring.homeInDistanceX,
            });
            AddComponent(entity, new BaseTag());
            AddComponent(entity, new UnitTeam { Id = authoring.team });
            AddComponent(entity, new SimPosition { Value = simPosition });
            // Bases never move; a negative sequence keeps them apart from spawned units (0 up).
            AddComponent(entity, new SpawnSequence { Value = -1 });
            AddComponent(entity, new UnitFlight { IsFlying = false, HitByBoth = false });
            AddComponent(entity, new UnitCollider { Radius = authoring.radius });
            AddComponent(entity, new UnitDefense
            {
                Armor = fp.FromFloat(authoring.armor),
                SightRange = fp.FromFloat(math.max(authoring.beamRange, authoring.missileRange)),
            });

            fp health = fp.FromFloat(authoring.maxHealth);
            fp shields = fp.FromFloat(authoring.maxShields);
            AddComponent(entity, new UnitHealth
            {
                Max = health,
                Current = health,
                ShieldMax = shields,
                ShieldCurrent = shields,
                ShieldRegenRate = fp.FromFloat(authoring.shieldRegenRate),
                ShieldRegenDelay = fp.FromFloat(authoring.shieldRegenDelay),
            });

            if (authoring.isMainBase)
            {
                AddComponent(entity, new SpawnAnchor
                {
                    Team = authoring.team,
                    DistanceFromBase = fp.FromFloat(authoring.spawnDistance),
                });
            }

            var mounts = AddBuffer<WeaponMount>(entity);
            if (authoring.beamDamage > 0f)
            {
                mounts.Add(new WeaponMount
                {
                    Kind = MountKind.RampBeam,
                    Name = new FixedString32Bytes("Focus Beam"),
                    Offset = fp2.zero,
                    VisualHeight = authoring.beamHeight,
                    Range = fp.FromFloat(authoring.beamRange),
                    Damage = fp.FromFloat(authoring.beamDamage),
                    Cooldown = fp.FromFloat(authoring.beamCooldown),
                    HitsAir = true,
                    HitsGround = true,
                    IdleResetSeconds = fp.FromFloat(authoring.beamIdleResetSeconds),
                    RampPerSecond = fp.FromFloat(authoring.beamRampPerSecond),
                    RampMax = fp.FromFloat(authoring.beamRampMax),
                });
            }

            int launchers = authoring.isMainBase ? authoring.missileLaunchers : 0;
            for (int i = 0; i < launchers; i++)
            {
                // Launchers stand in a row across the base (plain arithmetic, so every peer bakes
                // the same offsets): two launchers sit at -r/2 and +r/2 along z.
                float along = authoring.radius * (2f * (i + 0.5f) / launchers - 1f);
                mounts.Add(new WeaponMount
                {
                    Kind = MountKind.ClusterMissile,
                    Name = new FixedString32Bytes("Missiles"),
                    Offset = fp2.FromFloat2(new float2(0f, along)),
                    VisualHeight = authoring.beamHeight,
                    Range = fp.FromFloat(authoring.missileRange),
                    Damage = fp.FromFloat(authoring.missileDamage),
                    Cooldown = fp.FromFloat(authoring.missileCooldown),
                    // Launchers start staggered so they do not fire in the same tick.
                    CooldownRemaining = fp.FromFloat(authoring.missileCooldown * i / launchers),
                    HitsAir = true,
                    HitsGround = true,
                    Radius = fp.FromFloat(authoring.missileRadius),
                    Spread = fp.FromFloat(authoring.missileSpread),
                    Bomblets = authoring.missileBomblets,
                    Fuse = fp.FromFloat(authoring.missileFuse),
                });
            }
        }
    }
}
