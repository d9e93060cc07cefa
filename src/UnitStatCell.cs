/*
 * Holds per-unit counters against one enemy unit type and exposes them to telemetry through
 * numeric metric ids. AddDealt puts damage into raw and applied pairs per damage category, and Get
 * maps a metric id back to its field as a long. UnitStatCells.AddTargets finds a cell by a team
 * offset of 0 or 256 plus the unit type and adds to its ability-target count.
 */
using Unity.Entities;

/// <summary>
/// One unit's stats against one enemy unit type, kept as a DynamicBuffer element.
/// </summary>
public struct UnitStatCell : IBufferElementData
{
    public long DealtRaw;
    public long DealtOffered;
    public long DealtApplied;
    public long DealtAir;
    public long DealtDot;
    /// <summary>
    /// Kills, Deaths and AbilityCasts are ints; Get widens them to long like the other counters.
    /// </summary>
    public int Kills;
    public long TakenRaw;
    public long TakenOffered;
    public long TakenApplied;
    public long TakenWeaponRaw;
    public long TakenWeaponOffered;
    public int Deaths;
    public long AliveTicks;
    public long HealDone;
    public long SlowTicks;
    public long RootTicks;
    public long DisarmTicks;
    public long ShredTicks;
    public long WeakenTicks;
    public long BuffTicks;
    public int AbilityCasts;
    public long AbilityTargets;
    public long BonusRaw;

    // Same totals split by damage category.
    public long RawWeapon;
    public long RawBurn;
    public long RawPoison;
    public long RawDerez;
    public long RawOther;
    public long AppliedWeapon;
    public long AppliedBurn;
    public long AppliedPoison;
    public long AppliedDerez;
    public long AppliedOther;

    /// <summary>
    /// Weapon, Burn, Poison and Derez have their own pairs. Every other value, including one
    /// outside the enum, lands in Other. Only the per-category fields change here; DealtRaw and
    /// DealtApplied are left as they are.
    /// </summary>
    public void AddDealt(int cat, long raw, long applied)
    {
        switch (cat)
        {
            case (int)DamageCat.Weapon: RawWeapon += raw; AppliedWeapon += applied; break;
            case (int)DamageCat.Burn: RawBurn += raw; AppliedBurn += applied; break;
            case (int)DamageCat.Poison: RawPoison += raw; AppliedPoison += applied; break;
            case (int)DamageCat.Derez: RawDerez += raw; AppliedDerez += applied; break;
            default: RawOther += raw; AppliedOther += applied; break;
        }
    }

    /// <summary>Metric ids read by Get.</summary>
    public const int MetricDealtRaw = 0;
    public const int MetricDealtOffered = 1;
    public const int MetricDealtApplied = 2;
    public const int MetricDealtAir = 3;
    public const int MetricDealtDot = 4;
    public const int MetricKills = 5;
    public const int MetricTakenRaw = 6;
    public const int MetricTakenOffered = 7;
    public const int MetricTakenApplied = 8;
    public const int MetricTakenWeaponRaw = 9;
    public const int MetricTakenWeaponOffered = 10;
    public const int MetricDeaths = 11;
    public const int MetricAliveTicks = 12;
    public const int MetricHealDone = 13;
    public const int MetricSlowTicks = 14;
    public const int MetricRootTicks = 15;
    public const int MetricDisarmTicks = 16;
    public const int MetricShredTicks = 17;
    public const int MetricWeakenTicks = 18;
    public const int MetricBuffTicks = 19;
    public const int MetricAbilityCasts = 30;
    public const int MetricAbilityTargets = 31;
    public const int MetricBonusRaw = 32;

    // Raw and applied split by damage category (DamageCategory order).
    public const int MetricRawWeapon = 20;
    public const int MetricRawBurn = 21;
    public const int MetricRawPoison = 22;
    public const int MetricRawDerez = 23;
    public const int MetricRawOther = 24;
    public const int MetricAppliedWeapon = 25;
    public const int MetricAppliedBurn = 26;
    public const int MetricAppliedPoison = 27;
    public const int MetricAppliedDerez = 28;
    public const int MetricAppliedOther = 29;

    /// <summary>
    /// Each case returns the field of the same name, so a new counter needs both a constant and a
    /// case here.
    /// </summary>
    public long Get(int metric)
    {
        switch (metric)
        {
            case MetricDealtRaw: return DealtRaw;
            case MetricDealtOffered: return DealtOffered;
            case MetricDealtApplied: return DealtApplied;
            case MetricDealtAir: return DealtAir;
            case MetricDealtDot: return DealtDot;
            case MetricKills: return Kills;
            case MetricTakenRaw: return TakenRaw;
            case MetricTakenOffered: return TakenOffered;
            case MetricTakenApplied: return TakenApplied;
            case MetricTakenWeaponRaw: return TakenWeaponRaw;
            case MetricTakenWeaponOffered: return TakenWeaponOffered;
            case MetricDeaths: return Deaths;
            case MetricAliveTicks: return AliveTicks;
            case MetricHealDone: return HealDone;
            case MetricSlowTicks: return SlowTicks;
            case MetricRootTicks: return RootTicks;
            case MetricDisarmTicks: return DisarmTicks;
            case MetricShredTicks: return ShredTicks;
            case MetricWeakenTicks: return WeakenTicks;
            case MetricBuffTicks: return BuffTicks;
            case MetricAbilityCasts: return AbilityCasts;
            case MetricAbilityTargets: return AbilityTargets;
            case MetricBonusRaw: return BonusRaw;
            case MetricRawWeapon: return RawWeapon;
            case MetricRawBurn: return RawBurn;
            case MetricRawPoison: return RawPoison;
            case MetricRawDerez: return RawDerez;
            case MetricRawOther: return RawOther;
            case MetricAppliedWeapon: return AppliedWeapon;
            case MetricAppliedBurn: return AppliedBurn;
            case MetricAppliedPoison: return AppliedPoison;
            case MetricAppliedDerez: return AppliedDerez;
            case MetricAppliedOther: return AppliedOther;
        }

        // An unknown id returns 0, which looks the same as a counter that was never incremented.
        return 0;
    }
}
