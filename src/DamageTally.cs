using Unity.Collections;

// The damage a unit has taken, tallied by category and metric as shots land.
//   Cell = cat * 5 + metric. Cats: 0 weapon, 1 spell, 2 bomb, 3 mine, 4 mark pop. Metrics: 0 raw offered, 1 after the
//   per-hit minimum, 2 applied to pools, 3 optimal share (counted against the 75% target), 4 shield share.
public struct DamageTally
{
    /// <summary>
    /// Raw fp values summed as longs; a Length below Size means nothing has been added yet.
    /// </summary>
    public FixedList256Bytes<long> Cells;  // 25 slots, built on first add
    public int WeaponHits;                 // analyzer: weapon hits landed
    public int WeaponFloored;              // analyzer: weapon hits the per-hit minimum lifted
    // The per-(target, source) damage ledger. Each distinct attacker who landed a hit leaves one row:
    // the unit type id plus the channel it came on. Raw offered, what survived armor and minimum, what the pool ate,
    // and the bonus those hits carried all accumulate in separate fields.
    public FixedList256Bytes<UnitDealt> Dealt;
    public const int Size = 25;

    /// <summary>
    /// One row per attacker type and category pair; later hits on the same pair accumulate into it.
    /// </summary>
    public void AddDealt(byte unitPlusOne, int cat, fp raw, fp offered, fp applied, fp bonus = default)
    {
        byte c = (byte)cat;
        for (int i = 0; i < Dealt.Length; i++)
        {
            if (Dealt[i].UnitPlusOne == unitPlusOne && Dealt[i].Cat == c)
            {
                UnitDealt cur = Dealt[i];
                cur.Raw += raw.Raw;
                cur.Offered += offered.Raw;
                cur.Applied += applied.Raw;
                cur.Bonus += bonus.Raw;
                Dealt[i] = cur;
                return;
            }
        }
        // Once the fixed list is full, hits from further attackers are not given a row.
        if (Dealt.Length < Dealt.Capacity) Dealt.Add(new UnitDealt { UnitPlusOne = unitPlusOne, Cat = c, Raw = raw.Raw, Offered = offered.Raw, Applied = applied.Raw, Bonus = bonus.Raw });
    }

    public void Add(int cat, int metric, fp value)
    {
        if (Cells.Length < Size)
        {
            // Sizes and zeroes all 25 cells at once so any cat and metric index is valid
            // afterwards.
            Cells.Length = Size;
            for (int i = 0; i < Size; i++) Cells[i] = 0;
        }
        // Cat must be 0-4 and metric 0-4, or the index leaves the 25 cells.
        Cells[cat * 5 + metric] += value.Raw;
    }
}
