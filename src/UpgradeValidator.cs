/*
 * Checks one upgrade definition against its unit's definition at load time and logs a warning
 * through Debug.LogWarning for each change aimed at a part the unit lacks. Validate runs a fixed
 * sequence of checks. Each check first decides whether the upgrade touches its area at all,
 * comparing multipliers with 1 and additions and flags with 0. It then asks small helpers whether
 * the unit or any of its listed upgrades supplies that part. Nothing is returned or changed, so no
 * check can stop the ones after it.
 */
using System;
using UnityEngine;

// Load-time checks for unit upgrades: warns about an upgrade that changes something the unit never has,
// so the upgrade would silently do nothing.
public static class UpgradeValidator
{
    public static void Validate(UnitDefinition unit, UpgradeDef up, string context)
    {
        // A null unit or upgrade ends validation silently, before any field is read.
        if (unit == null || up == null) return;
        // The ground and air passes follow the same rules; the side string picks which base
        // weapon, swap weapon and mods the helpers read.
        CheckSide(unit, up, "ground", unit.attack.ground, up.ground, context);
        CheckSide(unit, up, "air", unit.attack.air, up.air, context);
        // Swap weapons are checked on their own terms, whatever the unit's base weapons are.
        CheckWeaponSwap(up.groundWeapon, "groundWeapon", context);
        CheckWeaponSwap(up.airWeapon, "airWeapon", context);
        CheckCopy(up, context);
        CheckHeal(unit, up, context);
        CheckAura(unit, up, context);
        CheckAbility(unit, up, context);
        CheckOnDeath(unit, up, context);
        CheckOnHit(unit, up, context);
        CheckBody(unit, up, context);
    }

    /// <summary>
    /// Case-insensitive and null-tolerant: two nulls compare equal, and a null never equals a
    /// non-null string.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null and zero-length arrays both count as having nothing.
    /// </summary>
    private static bool HasAny<T>(T[] items) => items != null && items.Length != 0;

    /// <summary>
    /// A weapon counts only when its block exists and canAttack is set, so a present but disabled
    /// block is treated like none.
    /// </summary>
    private static bool IsArmed(AttackProfileDef weapon) => weapon != null && weapon.canAttack;

    /// <summary>
    /// Side strings are compared exactly here, so these helpers expect the lowercase "ground" or
    /// "air" that callers pass; any other string falls to the air branch.
    /// </summary>
    private static AttackProfileDef BaseWeapon(UnitDefinition unit, string side)
        => side == "ground" ? unit.attack.ground : unit.attack.air;

    private static AttackProfileDef SwapWeapon(UpgradeDef up, string side)
        => side == "ground" ? up.groundWeapon : up.airWeapon;

    private static WeaponModsDef Mods(UpgradeDef up, string side)
        => side == "ground" ? up.ground : up.air;

    /// <summary>
    /// Null mods are empty. Otherwise any non-zero add or percentage field, or a non-empty bonus
    /// array, counts as a change, so a mods block of all zeroes raises no warnings.
    /// </summary>
    private static bool IsEmpty(WeaponModsDef m)
    {
        if (m == null) return true;
        bool anyChange = m.damageAdd != 0f || m.hitCountAdd != 0 || m.rangeAdd != 0f || m.radiusAdd != 0f
            || m.widthAdd != 0f || m.attackSpeedPct != 0f || m.rangePct != 0f || m.bounceCountAdd != 0
            || m.bounceRangeAdd != 0f || m.focusRampPctAdd != 0f || m.focusRampMaxPctAdd != 0f
            || m.shieldDamagePct != 0f || m.knockbackAdd != 0f || m.blastRadius != 0f
            || m.skipBlastRadius != 0f || m.beamWidth != 0f || HasAny(m.bonus);
        return !anyChange;
    }

    // Whether this upgrade puts a weapon on the side, by swap or by copy.
    private static bool Swaps(UpgradeDef up, string side)
    {
        // An armed swap weapon is enough. A copy counts when it targets this side and names any
        // non-empty source, whether or not that source is a valid side.
        if (IsArmed(SwapWeapon(up, side))) return true;
        return up.copyWeapon != null && Same(up.copyWeapon.to, side) && !string.IsNullOrEmpty(up.copyWeapon.from);
    }

    /// <summary>
    /// True when any of the unit's upgrades puts a weapon on this side.
    /// </summary>
    private static bool HasSwap(UnitDefinition unit, string side)
    {
        if (unit.upgrades == null) return false;
        foreach (UpgradeDef upgrade in unit.upgrades)
            if (Swaps(upgrade, side)) return true;
        return false;
    }

    private static bool UnitCanEverAttack(UnitDefinition unit, string side)
    {
        return IsArmed(BaseWeapon(unit, side)) || HasSwap(unit, side);
    }

    /// <summary>
    /// Whether the side's attack could ever take this shape: from the armed base weapon, from an
    /// armed swap weapon, or from a mods field (a positive blastRadius gives "circle", a positive
    /// beamWidth gives "line"). A copy onto the side counts for every shape, because the copied
    /// weapon's shape is not looked at. Bounce has no mods route, so it comes only from a weapon
    /// shape or a copy.
    /// </summary>
    private static bool CanHaveShape(UnitDefinition unit, string side, string shape)
    {
        AttackProfileDef baseWeapon = BaseWeapon(unit, side);
        if (IsArmed(baseWeapon) && Same(baseWeapon.shape.type, shape)) return true;
        if (unit.upgrades == null) return false;
        foreach (UpgradeDef upgrade in unit.upgrades)
        {
            AttackProfileDef swap = SwapWeapon(upgrade, side);
            if (IsArmed(swap) && Same(swap.shape.type, shape)) return true;
            WeaponModsDef mods = Mods(upgrade, side);
            if (mods != null)
            {
                if (shape == "circle" && mods.blastRadius > 0f) return true;
                if (shape == "line" && mods.beamWidth > 0f) return true;
            }
            if (upgrade.copyWeapon != null && Same(upgrade.copyWeapon.to, side)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only base and swap weapons with a positive focusRampPerSecondPct count; copies and mods
    /// never supply a ramp here.
    /// </summary>
    private static bool CanHaveRamp(UnitDefinition unit, string side)
    {
        AttackProfileDef baseWeapon = BaseWeapon(unit, side);
        if (IsArmed(baseWeapon) && baseWeapon.focusRampPerSecondPct > 0f) return true;
        if (unit.upgrades == null) return false;
        foreach (UpgradeDef upgrade in unit.upgrades)
        {
            AttackProfileDef swap = SwapWeapon(upgrade, side);
            if (IsArmed(swap) && swap.focusRampPerSecondPct > 0f) return true;
        }
        return false;
    }

    private static void CheckSide(UnitDefinition unit, UpgradeDef up, string side, AttackProfileDef baseWeapon, WeaponModsDef m, string context)
    {
        // An empty mods block leaves nothing to check on this side.
        if (IsEmpty(m)) return;
        // With no weapon ever on the side, one warning replaces every finer check, so those checks
        // add no more warnings about the same missing attack.
        if (!UnitCanEverAttack(unit, side))
        {
            Warn(context, "changes the " + side + " attack, but the unit has no " + side + " attack and no upgrade gives it one -- this does nothing");
            return;
        }
        if (m.radiusAdd != 0f && !CanHaveShape(unit, side, "circle"))
            Warn(context, "adds blast radius to the " + side + " attack, but that attack is never a blast (no circle shape, and no blastRadius or weapon swap makes it one) -- this does nothing");
        if (m.widthAdd != 0f && !CanHaveShape(unit, side, "line"))
            Warn(context, "adds beam width to the " + side + " attack, but that attack is never a beam -- this does nothing");
        if ((m.bounceCountAdd != 0 || m.bounceRangeAdd != 0f) && !CanHaveShape(unit, side, "bounce"))
            Warn(context, "adds bounces to the " + side + " attack, but that attack never bounces (no bounce shape, and no weapon swap makes it one) -- this does nothing");
        if ((m.focusRampPctAdd != 0f || m.focusRampMaxPctAdd != 0f) && !CanHaveRamp(unit, side))
            Warn(context, "changes the " + side + " attack's focus ramp, but that attack has no focus ramp -- this does nothing");
        // Knockback warns only when the base weapon is armed, its delivery path is not Instant in
        // any letter case, and no upgrade swaps or copies a weapon onto this side. An unarmed base
        // never triggers it.
        if (m.knockbackAdd != 0f && IsArmed(baseWeapon) && !Same(baseWeapon.delivery.path, "Instant") && !HasSwap(unit, side))
            Warn(context, "adds knockback to the " + side + " attack, but knockback only works on instant attacks and this one travels as a projectile -- this does nothing");
    }

    private static void CheckWeaponSwap(AttackProfileDef weapon, string fieldName, string context)
    {
        // Each of the three checks below warns on its own, so one swap weapon can log up to three
        // warnings; a missing targeting or damage block counts as zero.
        if (!IsArmed(weapon)) return;
        if (weapon.targeting == null || weapon.targeting.range <= 0f)
            Warn(context, fieldName + " has no range (targeting.range) -- the new weapon could never fire");
        if (weapon.damage == null || weapon.damage.amount <= 0f)
            Warn(context, fieldName + " does no damage (damage.amount) -- the new weapon would do nothing");
        if (weapon.cooldown <= 0f)
            Warn(context, fieldName + " has no cooldown -- the new weapon would fire every tick");
    }

    private static void CheckCopy(UpgradeDef up, string context)
    {
        WeaponCopyDef copy = up.copyWeapon;
        // A copy block with both ends null or empty is treated as unused and stays silent.
        if (copy == null || (string.IsNullOrEmpty(copy.from) && string.IsNullOrEmpty(copy.to))) return;
        // Sides match case-insensitively. From "Ground" to "air" passes, while from "ground" to
        // "sea" warns and returns, so the self-copy check only ever sees valid sides.
        bool fromValid = Same(copy.from, "ground") || Same(copy.from, "air");
        bool toValid = Same(copy.to, "ground") || Same(copy.to, "air");
        if (!fromValid || !toValid)
        {
            Warn(context, "copyWeapon needs from and to to be \"ground\" or \"air\" (got from \"" + copy.from + "\", to \"" + copy.to + "\") -- it will do nothing");
            return;
        }
        if (Same(copy.from, copy.to))
            Warn(context, "copyWeapon copies a weapon onto itself -- this does nothing");
    }

    private static void CheckHeal(UnitDefinition unit, UpgradeDef up, string context)
    {
        HealModsDef heal = up.heal;
        if (heal == null) return;
        // Tuned means a field has moved from its neutral value: multipliers away from 1, additions
        // away from 0, the flag set, or target effects present.
        bool tuned = heal.selfCostMult != 1f || heal.extraTargets != 0 || heal.rateMult != 1f
            || heal.selfCostReductionPct != 0f || heal.continueWhenAttacked || heal.floorFraction != 0f
            || heal.bounces != 0 || HasAny(heal.targetEffects);
        // Only the unit's own heal block is consulted, and the unit heals only when that block has
        // more than zero targets.
        if (tuned && (unit.heal == null || unit.heal.targets <= 0))
            Warn(context, "changes the unit's healing, but the unit does not heal -- this does nothing");
    }

    private static void CheckAura(UnitDefinition unit, UpgradeDef up, string context)
    {
        // A radius multiplier other than 1, a positive duration or any aura effects mark the aura
        // as tuned. The unit then needs an aura block with a radius above 0.
        bool tuned = up.auraRadiusMult != 1f || up.auraDuration > 0f || HasAny(up.auraEffects);
        if (tuned && (unit.aura == null || unit.aura.radius <= 0f))
            Warn(context, "changes the unit's aura, but the unit has no aura (give it an \"aura\" block with a radius, even an empty one) -- this does nothing");
    }

    private static void CheckAbility(UnitDefinition unit, UpgradeDef up, string context)
    {
        bool tuned = up.abilityCooldownMult != 1f || up.abilityDurationAdd != 0f || up.abilityRangePct != 0f
            || up.abilityMagnitudeAdd != 0f || up.abilityEffectPctAdd != 0f || up.landingDamage != 0f
            || up.landingRadius != 0f;
        if (!tuned) return;
        // An ability comes from the unit's own non-empty ability type or from any listed upgrade
        // that grants one.
        bool hasAbility = unit.ability != null && !string.IsNullOrEmpty(unit.ability.type);
        if (!hasAbility && unit.upgrades != null)
        {
            foreach (UpgradeDef upgrade in unit.upgrades)
            {
                if (upgrade.ability != null && !string.IsNullOrEmpty(upgrade.ability.type))
                {
                    hasAbility = true;
                    break;
                }
            }
        }
        if (!hasAbility)
            Warn(context, "tunes the unit's ability (cooldown, duration, range or distance), but the unit has no ability and no upgrade gives it one -- this does nothing");
    }

    /// <summary>
    /// True when the unit, or any of its upgrades, names a seed unit.
    /// </summary>
    private static bool UnitSeeds(UnitDefinition unit)
    {
        if (unit.seed != null && !string.IsNullOrEmpty(unit.seed.unit)) return true;
        if (unit.upgrades == null) return false;
        foreach (UpgradeDef upgrade in unit.upgrades)
            if (upgrade.seed != null && !string.IsNullOrEmpty(upgrade.seed.unit)) return true;
        return false;
    }

    private static void CheckOnDeath(UnitDefinition unit, UpgradeDef up, string context)
    {
        OnDeathModsDef onDeath = up.onDeath;
        if (onDeath == null) return;
        bool tuned = onDeath.countAdd != 0 || onDeath.launchRange > 0f || onDeath.childHealthMult != 1f
            || HasAny(onDeath.childOnHitEffects);
        if (!tuned) return;
        // A missing onDeath block reads as an empty unit name, and seeding also counts as leaving
        // something behind.
        string leaves = unit.onDeath != null ? unit.onDeath.unit : "";
        if (string.IsNullOrEmpty(leaves) && !UnitSeeds(unit))
            Warn(context, "changes what the unit leaves behind when it dies, but it leaves nothing (no onDeath block, no seed) -- this does nothing");
    }

    private static void CheckOnHit(UnitDefinition unit, UpgradeDef up, string context)
    {
        bool tuned = up.onHitMagnitudeMult != 1f || up.onHitDurationAdd != 0f;
        if (!tuned) return;
        // Seeding counts as an on-hit source here, alongside the unit's own effects and any
        // upgrade's effects.
        bool hasOnHit = HasAny(unit.onHitEffects) || UnitSeeds(unit);
        if (!hasOnHit && unit.upgrades != null)
        {
            foreach (UpgradeDef upgrade in unit.upgrades)
            {
                if (HasAny(upgrade.onHitEffects))
                {
                    hasOnHit = true;
                    break;
                }
            }
        }
        if (!hasOnHit)
            Warn(context, "strengthens or lengthens the unit's on-hit effect, but the unit has none (and no upgrade gives it one) -- this does nothing");
    }

    private static void CheckBody(UnitDefinition unit, UpgradeDef up, string context)
    {
        // The four body checks run independently, and a missing health block counts as no shields
        // and no regeneration.
        bool shieldsTuned = up.shieldMult != 1f || up.shieldPctAdd != 0f || up.shieldRegenAdd != 0f
            || up.shieldRegenMult != 1f || up.shieldRegenAlways;
        if (shieldsTuned && (unit.health == null || unit.health.maxShields <= 0f))
            Warn(context, "changes the unit's shields, but the unit has no shields -- this does nothing");
        if (up.healthRegenMult != 1f && (unit.health == null || unit.health.healthRegenRate <= 0f))
            Warn(context, "multiplies the unit's health regeneration, but the unit has none to multiply (healthRegenRate is 0) -- this does nothing");
        // Cloaking warns only when a defense block exists and already has isCloaked set.
        if (up.cloaked && unit.defense != null && unit.defense.isCloaked)
            Warn(context, "cloaks the unit, but it is already cloaked -- this does nothing");
        bool upgradeSeeds = up.seed != null && !string.IsNullOrEmpty(up.seed.unit);
        bool unitSeeds = unit.seed != null && !string.IsNullOrEmpty(unit.seed.unit);
        // When both the upgrade and the unit name a seed unit, the warning calls the upgrade's
        // seed ignored rather than saying it does nothing.
        if (upgradeSeeds && unitSeeds)
            Warn(context, "plants a seed, but the unit already seeds on its own (its own seed block wins) -- this is ignored");
    }

    private static void Warn(string context, string message)
    {
        // Each message becomes one log line: for context "x" and message "y" the log reads
        // "[UpgradeCheck] x: y."
        Debug.LogWarning("[UpgradeCheck] " + context + ": " + message + ".");
    }
}
