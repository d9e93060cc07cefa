using Unity.Entities;
using Unity.Mathematics;

public static class CombatDamage
{
    /// <summary>
    /// Fraction of the raw hit that always survives armor, with MinDamageFloor as an absolute lower
    /// bound.
    /// </summary>
    public const float MinDamageFraction = 0.25f;
    public const float MinDamageFloor = 0.25f;

    // Damage multiplier after blast falloff for a hit at distSq from a blast of the given radius.
    // Diminishing is 1 at the centre falling linear to a quarter at the edge. FHQ drops in steps: full across the
    // inner third, half across the second third, a quarter beyond. No falloff returns 1, as does Diminishing with no radius.
    public static fp FalloffMultiplier(fp distSq, fp radius, DamageFalloff falloff)
    {
        fp one = fp.FromFloat(1f);
        if (falloff == DamageFalloff.Diminishing)
        {
            // A zero radius would divide by zero, so it means no falloff.
            if (radius.Raw <= 0) return one;
            fp d = fp.Sqrt(distSq) / radius;
            // Hits outside the radius are clamped to the edge value of 0.25.
            if (d > one) d = one;
            // Example: half the radius out gives 1 - 0.75 * 0.5 = 0.625.
            return one - fp.FromFloat(0.75f) * d;
        }
        if (falloff == DamageFalloff.FHQ)
        {
            fp step = radius / fp.FromFloat(3f);
            fp twoStep = step * fp.FromFloat(2f);
            // Compares squared distances so no square root is needed; radius 9 means full damage
            // within 3, half within 6.
            if (distSq.Raw <= (step * step).Raw) return one;
            if (distSq.Raw <= (twoStep * twoStep).Raw) return fp.FromFloat(0.5f);
            return fp.FromFloat(0.25f);
        }
        return one;
    }

    /// <summary>
    /// Applies hitCount equal hits to shields then health and tallies the result. byPlusOne and
    /// byUnitPlusOne are one-based, with 0 meaning no attacker; optimal of -1 means work it out
    /// from armor.
    /// </summary>
    public static void Apply(ref UnitHealth health, fp damagePerHit, int hitCount, fp armor,
        byte byPlusOne = 0, fp shieldDamageMult = default, int cat = 0, fp rawBefore = default, int optimal = -1, byte byUnitPlusOne = 0, fp bonusPerHit = default)
    {
        fp poolBefore = Pool(health);
        fp shieldBefore = health.ShieldCurrent > fp.zero ? health.ShieldCurrent : fp.zero;
        fp after = fp.zero;

        // The per-hit minimum: what is left after armor is never less than this, and it never exceeds the hit itself.
        fp floor = damagePerHit * fp.FromFloat(MinDamageFraction);
        fp keep = fp.FromFloat(MinDamageFloor);
        if (floor < keep) floor = keep;
        // Caps the floor so a hit below the 0.25 absolute floor is never raised above its own
        // size.
        if (floor > damagePerHit) floor = damagePerHit;

        for (int i = 0; i < hitCount; i++)
        {
            // Example: 10 damage against 8 armor gives 2, raised to the floor of 2.5.
            fp hit = damagePerHit - armor;
            if (hit < floor) hit = floor;
            after += hit;
            if (health.ShieldCurrent > fp.zero && hit > fp.zero)
            {
                fp absorbed;
                // A multiplier of 1 or less, including the zero default, takes the plain
                // one-for-one shield path.
                if (shieldDamageMult.Raw > fp.FromFloat(1f).Raw)
                {
                    // Shield damage multiplier: the hit counts multiplied against the shield, and only the unabsorbed share carries through.
                    fp weighted = hit * shieldDamageMult;
                    if (weighted <= health.ShieldCurrent)
                    {
                        absorbed = weighted;
                        hit = fp.zero;
                    }
                    else
                    {
                        absorbed = health.ShieldCurrent;
                        // Only the share the shield could not cover passes to health. Example: hit
                        // 10, multiplier 2, shield 6: 6 absorbed, 10 - 3 = 7 carries through.
                        hit -= absorbed / shieldDamageMult;
                    }
                }
                else
                {
                    absorbed = hit > health.ShieldCurrent ? health.ShieldCurrent : hit;
                    hit -= absorbed;
                }
                health.ShieldCurrent -= absorbed;
                health.TimeSinceShieldDamage = fp.zero;
            }
            if (hit > fp.zero)
            {
                health.TimeSinceHealthDamage = fp.zero;
                // Health damage also resets the shield timer, so shield regen waits after any
                // damage.
                health.TimeSinceShieldDamage = fp.zero;
            }
            // Health can go negative here; callers decide death.
            health.Current -= hit;
        }

        // What the shot actually did, measured on the combined pool so a hit the shield ate counts as shield cost.
        if (damagePerHit > fp.zero && hitCount > 0)
        {
            // Measured on clamped pools, so overkill below zero is not counted as damage done.
            fp doneToPool = poolBefore - Pool(health);
            if (doneToPool < fp.zero) doneToPool = fp.zero;
            fp shieldAfter = health.ShieldCurrent > fp.zero ? health.ShieldCurrent : fp.zero;
            // With no explicit verdict, a hit counts as optimal when armor removes at most a
            // quarter of it.
            bool wasOptimal = optimal >= 0 ? optimal != 0 : (damagePerHit - armor) >= damagePerHit * fp.FromFloat(0.75f);
            // A nonzero rawBefore replaces damagePerHit times hitCount, for callers that tallied
            // raw damage before falloff or modifiers.
            fp rawTotal = rawBefore.Raw != 0 ? rawBefore : new fp { Raw = damagePerHit.Raw * hitCount };
            health.Tally.Add(cat, 0, rawTotal);
            health.Tally.Add(cat, 1, after);
            health.Tally.Add(cat, 2, doneToPool);
            if (wasOptimal) health.Tally.Add(cat, 3, doneToPool);
            health.Tally.Add(cat, 4, shieldBefore - shieldAfter);
            if (cat == 0)
            {
                health.Tally.WeaponHits += hitCount;
                if (damagePerHit - armor < floor) health.Tally.WeaponFloored += hitCount;
            }
            if (byUnitPlusOne != 0)
            {
                health.Tally.AddDealt(byUnitPlusOne, cat, rawTotal, after, doneToPool, new fp { Raw = bonusPerHit.Raw * hitCount });
                if (doneToPool > fp.zero) health.LastHitUnitPlusOne = byUnitPlusOne;
            }
        }

        if (byPlusOne == 0) return;
        Credit(ref health, byPlusOne, poolBefore - Pool(health));
    }

    /// <summary>Adds damage the unit took to player <paramref name="byPlusOne"/>'s slot of its damage list, and marks them its last hitter.</summary>
    public static void Credit(ref UnitHealth health, byte byPlusOne, fp dealt)
    {
        if (dealt <= fp.zero) return;
        // The per-player damage list is sized to 6 zeroed slots on first use.
        if (health.DamageBy.Length < 6)
        {
            health.DamageBy.Length = 6;
            for (int r = 0; r < 6; r++) health.DamageBy[r] = fp.zero;
        }
        int slot = byPlusOne - 1;
        // Player numbers above 6 are dropped from the list but still set LastHitByPlusOne.
        if (slot < 6) health.DamageBy[slot] = health.DamageBy[slot] + dealt;
        health.LastHitByPlusOne = byPlusOne;
    }

    /// <summary>
    /// Negative shield or health adds nothing, so an overkilled unit's pool is zero.
    /// </summary>
    public static fp Pool(UnitHealth h)
    {
        return (h.ShieldCurrent > fp.zero ? h.ShieldCurrent : fp.zero)
            + (h.Current > fp.zero ? h.Current : fp.zero);
    }
}
