/// <summary>
/// One row of a unit's damage ledger (DamageTally.Dealt): what one attacker type dealt on one
/// damage category. Raw fp values summed as longs; 40 bytes, so six rows fit a FixedList256Bytes.
/// </summary>
public struct UnitDealt
{
    /// <summary>Attacker's catalog index + 1.</summary>
    public byte UnitPlusOne;
    /// <summary>Damage category (0 weapon, 1 spell, 2 bomb, 3 mine, 4 mark pop).</summary>
    public byte Cat;
    /// <summary>Raw damage offered, as fp raw.</summary>
    public long Raw;
    /// <summary>Damage left after armor and the per-hit minimum, as fp raw.</summary>
    public long Offered;
    /// <summary>Damage the pools took, as fp raw.</summary>
    public long Applied;
    /// <summary>Bonus damage those hits carried, as fp raw.</summary>
    public long Bonus;
}
