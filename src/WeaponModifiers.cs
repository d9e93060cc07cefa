/*
 * Holds upgrade deltas for a weapon and writes them onto an AttackProfile. Combine folds two sets
 * together: most fields are summed, the three conversion values BlastRadius, SkipBlastRadius and
 * BeamWidth take the larger, and tag bonuses go through DamageBonuses.Merge with its two-entry
 * limit. ApplyTo adds the deltas in a fixed order, adds shape-specific ones only to a matching
 * shape, and applies the blast and beam conversions last so that they override the shape.
 */
using System.Runtime.InteropServices;
using Unity.Collections;

/// <summary>
/// Flat deltas for a weapon's AttackProfile, summed from applied upgrades.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WeaponModifiers
{
    public fp DamageAdd;
    public int HitCountAdd;
    public fp RangeAdd;
    public fp RangePct;
    public fp RadiusAdd;
    public fp WidthAdd;
    public fp AttackSpeedPct;
    public int BounceCountAdd;
    public fp BounceRangeAdd;
    public fp FocusRampAdd;
    public fp KnockbackAdd;
    public fp LifestealAdd;
    public fp BeamWidth;
    public fp BlastRadius;
    public fp SkipBlastRadius;
    public fp ShieldDamageAdd;
    public fp FocusRampMaxAdd;
    public DamageBonuses BonusAdd;

    /// <summary>
    /// Percentages are summed, not compounded, so two +10% RangePct upgrades give +20%.
    /// </summary>
    public static WeaponModifiers Combine(WeaponModifiers a, WeaponModifiers b)
    {
        return new WeaponModifiers
        {
            DamageAdd = a.DamageAdd + b.DamageAdd,
            HitCountAdd = a.HitCountAdd + b.HitCountAdd,
            RangeAdd = a.RangeAdd + b.RangeAdd,
            RangePct = a.RangePct + b.RangePct,
            RadiusAdd = a.RadiusAdd + b.RadiusAdd,
            WidthAdd = a.WidthAdd + b.WidthAdd,
            AttackSpeedPct = a.AttackSpeedPct + b.AttackSpeedPct,
            BounceCountAdd = a.BounceCountAdd + b.BounceCountAdd,
            BounceRangeAdd = a.BounceRangeAdd + b.BounceRangeAdd,
            FocusRampAdd = a.FocusRampAdd + b.FocusRampAdd,
            FocusRampMaxAdd = a.FocusRampMaxAdd + b.FocusRampMaxAdd,
            ShieldDamageAdd = a.ShieldDamageAdd + b.ShieldDamageAdd,
            BlastRadius = a.BlastRadius > b.BlastRadius ? a.BlastRadius : b.BlastRadius,
            SkipBlastRadius = a.SkipBlastRadius > b.SkipBlastRadius ? a.SkipBlastRadius : b.SkipBlastRadius,
            BeamWidth = a.BeamWidth > b.BeamWidth ? a.BeamWidth : b.BeamWidth,
            KnockbackAdd = a.KnockbackAdd + b.KnockbackAdd,
            LifestealAdd = a.LifestealAdd + b.LifestealAdd,
            BonusAdd = a.BonusAdd.Merge(b.BonusAdd),
        };
    }

    public AttackProfile ApplyTo(AttackProfile profile)
    {
        profile.Damage += DamageAdd;
        profile.HitCount += HitCountAdd;
        profile.Range += RangeAdd;
        if (RangePct.Raw != 0)
        {
            // The flat range is added before the percentage. For example, 10 + 2 with +50% gives
            // 18.
            profile.Range = profile.Range * (fp.FromFloat(1f) + RangePct);
        }

        // Shape deltas test the shape before any blast or beam conversion below, and a blast
        // conversion then overwrites AoeRadius.
        if (profile.Shape == HitShape.Circle)
        {
            profile.AoeRadius += RadiusAdd;
        }

        if (profile.Shape == HitShape.Line)
        {
            profile.ShapeWidth += WidthAdd;
        }

        if (profile.Shape == HitShape.Bounce)
        {
            profile.BounceCount += BounceCountAdd;
            profile.BounceRange += BounceRangeAdd;
        }

        // Focus ramp deltas apply only to a profile that already ramps.
        if (profile.FocusRampPerSecond.Raw > 0)
        {
            profile.FocusRampPerSecond += FocusRampAdd;
            profile.FocusRampMax += FocusRampMaxAdd;
        }

        profile.Bonuses = profile.Bonuses.Merge(BonusAdd);

        if (ShieldDamageAdd.Raw != 0)
        {
            // An unset multiplier of 0 is read as 1, so +0.25 gives 1.25.
            profile.ShieldDamageMult = (profile.ShieldDamageMult.Raw == 0 ? fp.FromFloat(1f) : profile.ShieldDamageMult) + ShieldDamageAdd;
        }

        if (AttackSpeedPct.Raw > 0)
        {
            // Cooldown is divided rather than reduced, so 2 s with +25% gives 1.6 s. A zero or
            // negative AttackSpeedPct leaves it unchanged.
            profile.Cooldown = profile.Cooldown / (fp.FromFloat(1f) + AttackSpeedPct);
        }

        profile.Knockback += KnockbackAdd;

        if (profile.LifestealPct.Raw > 0)
        {
            // Lifesteal is raised only on a profile that already has some.
            profile.LifestealPct += LifestealAdd;
        }

        // This test runs before the blast conversion can change Shape away from Bounce.
        if (SkipBlastRadius.Raw > 0 && profile.CanAttack && profile.Shape == HitShape.Bounce)
        {
            profile.SkipBlastRadius = SkipBlastRadius;
        }

        if (BlastRadius.Raw > 0 && profile.CanAttack)
        {
            profile.Shape = HitShape.Circle;
            profile.AoeRadius = BlastRadius;
            profile.Falloff = DamageFalloff.None;
        }

        // Beam is applied after blast, so when both are set the profile ends as a Line of
        // BeamWidth, with AoeRadius still holding the blast value.
        if (BeamWidth.Raw > 0 && profile.CanAttack && profile.Path == FlightPath.Instant)
        {
            profile.Shape = HitShape.Line;
            profile.ShapeWidth = BeamWidth;
            profile.Falloff = DamageFalloff.None;
        }

        return profile;
    }
}
