/// Data shape of a single-unit definition file, read with JsonUtility.
[System.Serializable]
public class UnitDefinition
{
    /// <summary>
    /// Required: UnitDefinitionLoader.TryParse rejects a file whose id is null or empty, and only
    /// warns when it differs from the asset's file name. CompareById orders definitions by this
    /// value with string.CompareOrdinal, so uppercase sorts first: "Tank" comes before "archer".
    /// </summary>
    public string id;
    public string displayName;
    public int tier;
    public int slotInTier;
    /// <summary>
    /// Required as well: TryParse rejects an empty model. The value is a prefab name.
    /// UnitModelLookup.Find resolves it among the prefabs under Resources/UnitModels, and the icon
    /// renderer also passes it to UnitPartLibrary.FindPrefab. A name with no matching prefab leaves
    /// that icon slot empty and goes into the renderer's failed set, so the warning is logged once.
    /// </summary>
    public string model;
    public float cost;
    public float attackStep;
    public bool spawnOnly;
    public bool untargetable;
    public float barHeight;
    public bool passable;
    public float lifetimeSeconds;
    public float thornsDamage;
    public bool popsMarks;
    /// <summary>
    /// Nested blocks and arrays start out constructed. A file that leaves a whole block out still
    /// parses to a non-null object, because JsonUtility keeps the initial value of any key absent
    /// from the JSON.
    /// </summary>
    public SiegeDef siege = new SiegeDef();
    /// <summary>
    /// Strings default to empty rather than null, so an omitted key reads the same as an explicit
    /// "".
    /// </summary>
    public string role = "";
    public string[] statUpgrades = new string[0];
    /// <summary>
    /// The per-stat cost arrays each default to length zero when the file omits them.
    /// </summary>
    public int[] healthTierCosts = new int[0];
    public int[] armorTierCosts = new int[0];
    public int[] attackTierCosts = new int[0];
    public int[] shieldTierCosts = new int[0];
    /// <summary>
    /// A definition with no race key is placed in this race.
    /// </summary>
    public string race = "earthlings";
    public OnDeathDef onDeath = new OnDeathDef();
    /// <summary>
    /// An array of extra blocks kept apart from the single onDeath above; it is empty unless the
    /// file lists some.
    /// </summary>
    public OnDeathDef[] onDeathAlso = new OnDeathDef[0];
    public HealDef heal = new HealDef();
    public float modelScale = 1f;
    public AuraDef aura = new AuraDef();
    public AbilityDef ability = new AbilityDef();
    public StatusEffectDef[] onHitEffects = new StatusEffectDef[0];
    public MarkDef mark = new MarkDef();
    public SeedDef seed = new SeedDef();
    public string[] tags = new string[0];
    public HealthDef health = new HealthDef();
    public DefenseDef defense = new DefenseDef();
    public FlightDef flight = new FlightDef();
    public MovementDef movement = new MovementDef();
    public AttackDef attack = new AttackDef();
    /// <summary>
    /// The text parsed here has already been run through UpgradeLibrary.Expand by the loader.
    /// Upgrades may therefore come from that expansion rather than being written literally in the
    /// unit file.
    /// </summary>
    public UpgradeDef[] upgrades = new UpgradeDef[0];
}

[System.Serializable]
public class OnDeathDef
{
    public string unit = "";
    /// <summary>
    /// With no unit name set, count and spread still hold 1 and 0.6 unless the file overrides them.
    /// </summary>
    public int count = 1;
    public float spread = 0.6f;
}

[System.Serializable]
public class MarkDef
{
    public float damage;
    public float expireDamage;
    public float duration = 5f;
    public float interval = 3f;
}

[System.Serializable]
public class SeedDef
{
    public string unit = "";
    public int count = 1;
    public float duration = 15f;
}

/// <summary>
/// Additive and percentage fields start at 0 and the *Mult fields at 1. An upgrade that lists only
/// a few keys therefore carries values that change nothing for the rest, whether they are added or
/// multiplied in.
/// </summary>
[System.Serializable]
public class UpgradeDef
{
    public bool onHitAirOnly;
    public bool onHitReplaces;
    public float moveSpeedPct;
    public float armorAdd;
    public bool healthRegenAlways;
    public bool cloaked;
    public bool grantsDetection;
    public bool thornsMelee;
    public float thornsDamageAdd;
    public float healthPctAdd;
    public float shieldPctAdd;
    public int tierGroup;
    public int tierLevel;
    public float abilityDurationAdd;
    public float abilityRangePct;
    public float abilityMagnitudeAdd;
    public float abilityEffectPctAdd;
    public float markDamageAdd;
    public bool grantsPopping;
    public float siegeDeployMult;
    public float onHitDurationAdd;
    public float auraDuration;
    public bool alwaysOn;
    public float landingDamage;
    public float landingRadius;
    public float shieldRegenAdd;
    public bool shieldRegenAlways;
    public bool flavor;
    public string id = "";
    public string name = "";
    public string description = "";
    /// <summary>
    /// An upgrade with no cost key costs 100, not 0.
    /// </summary>
    public float cost = 100f;
    public WeaponModsDef ground = new WeaponModsDef();
    public WeaponModsDef air = new WeaponModsDef();
    public AbilityDef ability = new AbilityDef();
    public StatusEffectDef[] onHitEffects = new StatusEffectDef[0];
    public OnDeathModsDef onDeath = new OnDeathModsDef();
    public HealModsDef heal = new HealModsDef();
    /// <summary>
    /// For example, a file giving only "healthPctAdd": 20 still gets healthMult 1.
    /// </summary>
    public float healthMult = 1f;
    public WeaponCopyDef copyWeapon = new WeaponCopyDef();
    public AttackProfileDef groundWeapon = new AttackProfileDef();
    public AttackProfileDef airWeapon = new AttackProfileDef();
    public float dotTakenMult = 1f;
    public float healingTakenMult = 1f;
    public StatusEffectDef[] thornsEffects = new StatusEffectDef[0];
    public SeedDef seed = new SeedDef();
    public int cardSlot = -1;
    public MarkDef grantsMark = new MarkDef();
    public SiegeDef grantsSiege = new SiegeDef();
    public float onHitMagnitudeMult = 1f;
    public float auraRadiusMult = 1f;
    public StatusEffectDef[] auraEffects = new StatusEffectDef[0];
    public float abilityCooldownMult = 1f;
    public float shieldMult = 1f;
    public float shieldRegenMult = 1f;
    public float healthRegenMult = 1f;
    public string color = "";
}

[System.Serializable]
public class OnDeathModsDef
{
    public int countAdd;
    public float launchRange;
    /// <summary>
    /// Unlike the other OnDeathModsDef fields, this one defaults to a nonzero value (2) when the
    /// key is omitted.
    /// </summary>
    public float launchBehind = 2f;
    public StatusEffectDef[] childOnHitEffects = new StatusEffectDef[0];
    public float childHealthMult = 1f;
}

[System.Serializable]
public class HealDef
{
    public int targets;
    public float radius;
    public float floorFraction;
    public bool pauseRegenWhileHealing;
    public bool continueWhenAttacked;
    public string canHeal = "";
    /// <summary>
    /// The default when a heal block does not set priority.
    /// </summary>
    public string priority = "health";
    public float healthPct = 100f;
    public float shieldPct = 100f;
    public float ratePerSecond = 2f;
    public string payFrom = "";
    public float selfCostFraction = 0.5f;
    public float resumeFraction = 0.25f;
    /// <summary>
    /// Defaults to true, so a file must write false explicitly to turn it off.
    /// </summary>
    public bool leash = true;
    public StatusEffectDef[] targetEffects = new StatusEffectDef[0];
    public string pool = "";
}

[System.Serializable]
public class AuraDef
{
    public float radius;
    public float boxHalfX;
    public float boxHalfZ;
    public float pulseSeconds;
    public string creepColor = "";
    /// <summary>
    /// Defaults to "Allies", while AbilityDef.targeting defaults to "Enemies". Leaving the key out
    /// therefore aims the two blocks at opposite sides.
    /// </summary>
    public string targeting = "Allies";
    public StatusEffectDef[] effects = new StatusEffectDef[0];
}

[System.Serializable]
public class HealModsDef
{
    public int extraTargets;
    public float selfCostReductionPct;
    public bool continueWhenAttacked;
    public float floorFraction;
    public int bounces;
    public float selfCostMult = 1f;
    public float rateMult = 1f;
    public float bounceRange = 4f;
    public StatusEffectDef[] targetEffects = new StatusEffectDef[0];
}

[System.Serializable]
public class AbilityDef
{
    public float radius;
    public float castDelay;
    public float coneAngle;
    public float triggerRange;
    public int impactAttacks;
    public int count;
    public float arcDegrees;
    public float selfCost;
    public float selfCostMinHealth;
    public string type = "";
    /// <summary>
    /// A block with no keys at all still reads cooldown 20, duration 1 and magnitude 1, not zeros.
    /// </summary>
    public float cooldown = 20f;
    public float duration = 1f;
    public float magnitude = 1f;
    public string color = "";
    public string tracer = "";
    public string targeting = "Enemies";
    public StatusEffectDef[] effects = new StatusEffectDef[0];
    public string spawnUnit = "";
    public float stopGap = 2f;
    public float forceSpeed = 20f;
    public float impactMult = 1f;
    public float impactSeconds = 6f;
}

[System.Serializable]
public class StatusEffectDef
{
    public float magnitude;
    public float maxMagnitude;
    public string type = "";
    public float duration = 1f;
    /// <summary>
    /// Both rules are plain strings, not enums, so the JSON carries them by name. An effect that
    /// sets only type and magnitude gets "Reset" and "Overwrite".
    /// </summary>
    public string durationRule = "Reset";
    public string magnitudeRule = "Overwrite";
}

[System.Serializable]
public class WeaponCopyDef
{
    public float range;
    public float speed;
    public bool single;
    public string from = "";
    public string to = "";
}

[System.Serializable]
public class WeaponModsDef
{
    public float damageAdd;
    public int hitCountAdd;
    public float rangeAdd;
    public float radiusAdd;
    public float widthAdd;
    public float attackSpeedPct;
    public float rangePct;
    public int bounceCountAdd;
    public float bounceRangeAdd;
    public float lifestealPctAdd;
    public float knockbackAdd;
    public float blastRadius;
    public float skipBlastRadius;
    public float shieldDamagePct;
    public float beamWidth;
    public float focusRampPctAdd;
    public float focusRampMaxPctAdd;
    public BonusDef[] bonus = new BonusDef[0];
}

[System.Serializable]
public class HealthDef
{
    public float maxShields;
    public float healthRegenRate;
    public float shieldRegenRate;
    /// <summary>
    /// A unit file with no health block gets 10 max health, with regen delays of 5 and 3 seconds.
    /// </summary>
    public float max = 10f;
    public float startShields = -1f;
    public float healthRegenDelay = 5f;
    public float shieldRegenDelay = 3f;
}

[System.Serializable]
public class DefenseDef
{
    public float armor;
    public bool isCloaked;
    public bool canDetect;
    /// <summary>
    /// An omitted defense block gives armor 0, no cloak or detection, and a sight range of 8.
    /// </summary>
    public float sightRange = 8f;
}

[System.Serializable]
public class SiegeDef
{
    public float deploySeconds;
    public float packSeconds;
}

[System.Serializable]
public class FlightDef
{
    public bool isFlying;
    public bool hitByBoth;
}

[System.Serializable]
public class MovementDef
{
    public float speed = 2f;
}

[System.Serializable]
public class AttackProfileDef
{
    /// <summary>
    /// Defaults to false. A profile the file never fills in, such as an unused air weapon, reads as
    /// unable to attack.
    /// </summary>
    public bool canAttack;
    public float shieldDamagePct;
    public float knockback;
    public bool retargetAfterHit;
    public float focusRampPerSecondPct;
    public float focusRampMaxPct;
    public float muzzleHeight;
    public float muzzleForward;
    public float wingOffset;
    public bool marksAll;
    public bool suicideOnAttack;
    public float closeRadius;
    public float lifestealPct;
    public string tracerColor = "";
    public string shotPath = "";
    public float shotPathWidth = 1f;
    public float shotPathCycle = 1f;
    public string rhythm = "";
    /// <summary>
    /// A profile without a tracer key reads "laser", and without cooldown reads 1.
    /// </summary>
    public string tracer = "laser";
    public float wingHeight = -0.18f;
    public int leaveEvery = 1;
    public string leavesUnit = "";
    public string name = "";
    public float cooldown = 1f;
    public TargetingDef targeting = new TargetingDef();
    public DeliveryDef delivery = new DeliveryDef();
    public ShapeDef shape = new ShapeDef();
    public DamageDef damage = new DamageDef();
}

[System.Serializable]
public class TargetingDef
{
    /// <summary>
    /// An omitted targeting block gives range 1.5.
    /// </summary>
    public float range = 1.5f;
}

[System.Serializable]
public class DeliveryDef
{
    public float speed;
    /// <summary>
    /// With no delivery block, path reads "Instant" and speed 0.
    /// </summary>
    public string path = "Instant";
}

[System.Serializable]
public class ShapeDef
{
    public float radius;
    public float angle;
    public float width;
    public float lengthExtra;
    public int bounceCount;
    public float bounceRange;
    public float sweepAngle;
    public int sweepShots;
    /// <summary>
    /// An omitted shape reads type "single" with falloff "none", and bounceDamagePct 100 rather
    /// than 0.
    /// </summary>
    public string type = "single";
    public string falloff = "none";
    public float bounceDamagePct = 100f;
}

[System.Serializable]
public class DamageDef
{
    /// <summary>
    /// Omitting damage entirely yields amount 2 with hitCount 1.
    /// </summary>
    public float amount = 2f;
    public int hitCount = 1;
    public BonusDef[] bonus = new BonusDef[0];
}

[System.Serializable]
public class BonusDef
{
    /// <summary>
    /// Each entry pairs a tag string with an extra amount. Both DamageDef and WeaponModsDef hold an
    /// array of these, each empty by default.
    /// </summary>
    public float extra;
    public string tag = "";
}

[System.Serializable]
public class AttackDef
{
    public bool preferAir;
    public bool airFirstInRange;
    public bool groundFirstInRange;
    /// <summary>
    /// A definition without an attack block still gets aggroRange 50 and two constructed profiles,
    /// each with canAttack false.
    /// </summary>
    public float aggroRange = 50f;
    public AttackProfileDef ground = new AttackProfileDef();
    public AttackProfileDef air = new AttackProfileDef();
}
