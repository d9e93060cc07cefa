/*
 * Bakes a unit's two attack profiles, one against ground targets and one against air targets, plus
 * an aggro range. Each float becomes the fixed-point fp type and each weapon name a fixed 32-byte
 * string. The two profiles are filled field for field in the same way, so a new setting needs an
 * inspector field and an initializer line for both. The unit also gets a combat state with no
 * target and no cooldown pending.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class UnitAttackStatsAuthoring : MonoBehaviour
{
    [Header("Vs ground")]
    public bool canAttackGround = true;
    public float groundRange = 1.5f;
    public float groundDamage = 2f;
    public float groundCooldown = 1f;
    public int groundHitCount = 1;
    /// <summary>
    /// Copied into a FixedString32Bytes, which holds at most 29 UTF-8 bytes.
    /// </summary>
    public string groundWeaponName = "";

    [Header("Vs air")]
    public bool canAttackAir;
    public float airRange = 1.5f;
    public float airDamage = 2f;
    public float airCooldown = 1f;
    public int airHitCount = 1;
    public string airWeaponName = "";

    /// <summary>
    /// These projectile, path, shape, area radius and falloff settings sit outside the headers but
    /// feed the matching ground or air profile.
    /// </summary>
    public float groundProjectileSpeed;
    public FlightPath groundFlightPath;
    public HitShape groundShape;
    public float groundAoeRadius;
    public DamageFalloff groundFalloff;
    public float airProjectileSpeed;
    public FlightPath airFlightPath;
    public HitShape airShape;
    public float airAoeRadius;
    public DamageFalloff airFalloff;

    [Header("Targeting")]
    public float aggroRange = 50f;

    class Baker : Baker<UnitAttackStatsAuthoring>
    {
        public override void Bake(UnitAttackStatsAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.Dynamic);

            AddComponent(entity, new UnitAttackStats
            {
                Ground = new AttackProfile
                {
                    CanAttack      = authoring.canAttackGround,
                    Range          = fp.FromFloat(authoring.groundRange),
                    Damage         = fp.FromFloat(authoring.groundDamage),
                    Cooldown       = fp.FromFloat(authoring.groundCooldown),
                    HitCount       = authoring.groundHitCount,
                    Name           = new FixedString32Bytes(authoring.groundWeaponName),
                    ProjectileSpeed = fp.FromFloat(authoring.groundProjectileSpeed),
                    Path           = authoring.groundFlightPath,
                    Shape          = authoring.groundShape,
                    AoeRadius      = fp.FromFloat(authoring.groundAoeRadius),
                    Falloff        = authoring.groundFalloff,
                },
                Air = new AttackProfile
                {
                    CanAttack      = authoring.canAttackAir,
                    Range          = fp.FromFloat(authoring.airRange),
                    Damage         = fp.FromFloat(authoring.airDamage),
                    Cooldown       = fp.FromFloat(authoring.airCooldown),
                    HitCount       = authoring.airHitCount,
                    Name           = new FixedString32Bytes(authoring.airWeaponName),
                    ProjectileSpeed = fp.FromFloat(authoring.airProjectileSpeed),
                    Path           = authoring.airFlightPath,
                    Shape          = authoring.airShape,
                    AoeRadius      = fp.FromFloat(authoring.airAoeRadius),
                    Falloff        = authoring.airFalloff,
                },
                AggroRange = fp.FromFloat(authoring.aggroRange),
            });

            // Entity.Null as target and a zero cooldown mean the unit starts with nothing locked
            // on and no cooldown pending.
            AddComponent(entity, new CombatState
            {
                Target            = Entity.Null,
                CooldownRemaining = fp.zero,
            });
        }
    }
}
