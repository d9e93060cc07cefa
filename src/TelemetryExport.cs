/*
 * Turns the simulation's singleton buffers into one compressed match record. Each buffer is copied
 * into a temporary array, and a buffer that is missing or not unique counts as absent. The
 * recorded telemetry events come first, then the events built here: spawner flavors, fielded
 * counts and per-player, damage, economy, bank and unit stats, all stamped with the match length
 * as their tick. The unit list is trimmed by race and by the units the events reference, then the
 * whole record is written with a BinaryWriter and GZip-compressed.
 */
using Unity.Entities;
using UnityEngine;

// Encodes one finished match as a version-tagged GZip blob: the race names, the
// kept catalog units (index, name, race, tier, cost, role mask), their upgrades,
// the chosen race per player slot, the match length and the telemetry events.
// SpawnerData pins the ability each fielded unit chose (AbilityChoice == -2 =
// the last-ability default, resolved here against the owned upgrade bits).
public static class TelemetryExport
{
    /// <summary>
    /// Written right after the leading tag byte of every blob.
    /// </summary>
    public const byte Version = 2;

    /// <summary>
    /// Returns null when the unit catalog is missing or empty; otherwise it returns the GZip bytes.
    /// </summary>
    public static byte[] Build(EntityManager em)
    {
        var units = Copy<UnitCatalogEntry>(em);
        if (!units.IsCreated || units.Length == 0) return null;
        var unitUpgradesDef = Copy<UnitUpgradeDef>(em);
        var playerRaces = Copy<PlayerRace>(em);
        var unitUpgrades = Copy<PlayerUnitUpgrades>(em);
        var econ = Copy<PlayerEconomy>(em);
        var telemetryEvents = Copy<TelemetryEvent>(em);
        var matchStats = Copy<PlayerMatchStat>(em);
        var fieldedByType = Copy<FieldedByType>(em);
        var damageStats = Copy<DamageStatCell>(em);
        var unitStats = Copy<UnitStatCell>(em);
        var bankSamples = Copy<BankSample>(em);
        var statOverrides = Copy<UnitStatOverride>(em);

        int matchLength = 0;
        // The match length is read only when exactly one MatchStatsData entity exists; otherwise
        // it stays 0, and every event built below then carries tick 0.
        using (var statsQuery = em.CreateEntityQuery(typeof(MatchStatsData)))
        {
            if (statsQuery.CalculateEntityCount() == 1)
                matchLength = statsQuery.GetSingleton<MatchStatsData>().Ticks;
        }
        // Recorded events go in first and built ones are appended, so the 60000-event cap further
        // down drops the built events first.
        var events = new System.Collections.Generic.List<TelemetryEvent>();
        if (telemetryEvents.IsCreated)
            foreach (var e in telemetryEvents) events.Add(e);

        using (var spawnerQuery = em.CreateEntityQuery(typeof(SpawnerData)))
        {
            var spawners = spawnerQuery.ToComponentDataArray<SpawnerData>(Unity.Collections.Allocator.Temp);
            foreach (SpawnerData s in spawners)
            {
                // A type outside the catalog would index past the unit table and the upgrade
                // cells, so it is skipped.
                if (s.UnitType >= units.Length) continue;
                // Team 1 seats are shifted by 3, and upgrade cells are slot-major: with 20 units,
                // team 1 seat 2 is slot 5, and type 4 maps to cell 5*20+4 = 104.
                int slot = s.TeamId == 0 ? s.PlayerSlot : s.PlayerSlot + 3;
                int cell = slot * units.Length + s.UnitType;
                // When the buffer is missing or the cell is out of range, the unit owns nothing
                // and has no last ability, so ResolveFlavor returns -1.
                uint mask = unitUpgrades.IsCreated && cell >= 0 && cell < unitUpgrades.Length
                    ? unitUpgrades[cell].OwnedMask : 0u;
                int last = unitUpgrades.IsCreated && cell >= 0 && cell < unitUpgrades.Length
                    ? unitUpgrades[cell].LastAbilityPlusOne : 0;
                // Kind 5 records one spawner: A is the unit type and B is the resolved flavor
                // index, or -1.
                events.Add(new TelemetryEvent
                {
                    Tick = matchLength,
                    Kind = 5,
                    Slot = (byte)slot,
                    A = s.UnitType,
                    B = ResolveFlavor(s.UnitType, mask, last, s.AbilityChoice, unitUpgradesDef),
                });
            }
            spawners.Dispose();
        }

        // Kind 6 copies each fielded tally, with A as the unit type and B as the count.
        if (fieldedByType.IsCreated)
            foreach (var f in fieldedByType)
                events.Add(new TelemetryEvent
                {
                    Tick = matchLength,
                    Kind = 6,
                    Slot = f.Slot,
                    A = f.UnitType,
                    B = f.Count,
                });

        if (matchStats.IsCreated)
        {
            // The buffer index is used directly as the player slot.
            for (int p = 0; p < matchStats.Length; p++)
            {
                PlayerMatchStat ms = matchStats[p];
                AddStat(events, matchLength, p, TelemetryStat.UnitsFielded, ms.UnitsFielded);
                AddStat(events, matchLength, p, TelemetryStat.UnitsLost, ms.UnitsLost);
                AddStat(events, matchLength, p, TelemetryStat.Kills, ms.Kills);
                AddStat(events, matchLength, p, TelemetryStat.Damage, PointsOf(ms.DamageDealt));
                AddStat(events, matchLength, p, TelemetryStat.Healing, PointsOf(ms.HealingDone));
                AddStat(events, matchLength, p, TelemetryStat.BitsEarned, PointsOf(ms.BitsEarned));
                AddStat(events, matchLength, p, TelemetryStat.BitsSpent, PointsOf(ms.BitsSpent));
                AddStat(events, matchLength, p, TelemetryStat.ShotsLanded, ms.ShotsLanded);
                // Skipped when there are no samples, which avoids a division by zero. Division
                // binds tighter than the shift, so the average is taken in fixed point and the
                // fraction is then truncated: a sum of 1966080 over 3 samples gives 655360, which
                // becomes 10.
                if (ms.BalanceSamples > 0)
                    AddStat(events, matchLength, p, TelemetryStat.BankAverage,
                        (int)(ms.BalanceSum / ms.BalanceSamples >> 16));
                // The peak is passed on as stored, without the fixed-point conversion applied to
                // the averages.
                AddNonZero(events, matchLength, p, TelemetryStat.BankPeak, ms.BalancePeak);
                if (ms.WaveBankSamples > 0)
                    AddStat(events, matchLength, p, TelemetryStat.WaveBankAverage,
                        (int)(ms.WaveBankSum / ms.WaveBankSamples >> 16));
                AddStat(events, matchLength, p, TelemetryStat.ShotsWasted, ms.ShotsWasted);
            }
        }

        if (damageStats.IsCreated)
        {
            // The cells are player-major, with 5 types of 2 targets each (index = p*10 + type*2 +
            // target). Cell 23, for example, is player 2, type 1, target 1.
            for (int i = 0; i < damageStats.Length; i++)
            {
                DamageStatCell c = damageStats[i];
                int target = i % 2;
                int type = (i / 2) % 5;
                int p = i / (2 * 5);
                // The five amount metrics are converted from fixed point; hits and floored are
                // counts and pass unchanged. A zero produces no event.
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, 0), PointsOf(c.Raw));
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, 1), PointsOf(c.Offered));
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, 2), PointsOf(c.Applied));
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, 3), PointsOf(c.Optimal));
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, 4), PointsOf(c.Shield));
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, TelemetryStat.DamageMetricHits), c.Hits);
                AddNonZero(events, matchLength, p, TelemetryStat.DamageCell(type, target, TelemetryStat.DamageMetricFloored), c.Floored);
            }
        }

        if (econ.IsCreated)
            for (int p = 0; p < econ.Length; p++)
            {
                AddStat(events, matchLength, p, TelemetryStat.FinalTier, econ[p].HighestTierUnlocked);
                AddStat(events, matchLength, p, TelemetryStat.Miners, econ[p].IncomeUpgradesPurchased);
            }

        // Each sample is a snapshot for one wave. Waves outside 1..BankWaveCap are dropped, and
        // the stat id is BankBase plus the wave, so wave 1 is BankBase+1.
        if (bankSamples.IsCreated)
        {
            foreach (var sample in bankSamples)
            {
                if (sample.Wave < 1 || sample.Wave > TelemetryStat.BankWaveCap) continue;
                for (int p = 0; p < sample.Bits.Length; p++)
                    AddNonZero(events, matchLength, p,
                        (ushort)(TelemetryStat.BankBase + sample.Wave), sample.Bits[p]);
            }
        }

        if (unitStats.IsCreated)
        {
            for (int i = 0; i < unitStats.Length; i++)
            {
                UnitStatCell c = unitStats[i];
                // Unit stat cells hold 256 unit types per side (side * 256 + type); cell 259 is side 1, type 3.
                int p = i / 256;
                int type = i % 256;
                // Unit stats are reported against the side's first seat: 0 for side 0, 3 for side 1.
                int s = p * 3;
                // Every metric id from 0 to 32 is read, and zero values are skipped so the record
                // stays sparse.
                for (int stat = 0; stat < 33; stat++)
                {
                    long raw = c.Get(stat);
                    if (raw == 0) continue;
                    // Counts are copied as they are; tickStat values are converted from ticks at 60
                    // per unit with rounding, e.g. 90 raw becomes 2; the rest are fixed-point
                    // points.
                    bool countStat = stat == UnitStatCell.MetricKills || stat == UnitStatCell.MetricDeaths;
                    bool tickStat = stat == UnitStatCell.MetricAliveTicks || (stat >= UnitStatCell.MetricSlowTicks && stat <= UnitStatCell.MetricBuffTicks);
                    // Counts and tick values are clamped to int.MaxValue before the cast, because
                    // raw is a long.
                    int value = countStat
                        ? (int)System.Math.Min(raw, int.MaxValue)
                        : tickStat
                        ? (int)System.Math.Min((raw + 30) / 60, int.MaxValue)
                        : PointsOf(raw);
                    AddNonZero(events, matchLength, s, TelemetryStat.UnitStat(type, stat), value);
                }
            }
        }

        // The union of the chosen races: catalog units outside it are trimmed,
        // unless no race was chosen at all.
        var union = new System.Collections.Generic.HashSet<int>();
        if (playerRaces.IsCreated)
            for (int r = 0; r < playerRaces.Length; r++)
                if (playerRaces[r].Chosen) union.Add(playerRaces[r].Race);
        // A SpawnOnly unit never enters through the race rule and is kept only if an event names
        // it.
        var keep = new System.Collections.Generic.List<int>();
        for (int i = 0; i < units.Length; i++)
            if (!units[i].SpawnOnly && (union.Count == 0 || union.Contains(units[i].Race)))
                keep.Add(i);
        // keepSet stops duplicates, so each unit appears once: first the catalog order, then the
        // order in which the events reference units.
        var keepSet = new System.Collections.Generic.HashSet<int>(keep);
        // A unit referenced by an event is kept even when the trim above dropped it.
        foreach (var evt in events)
        {
            // Stat ids from UnitBase up are read as 48 per unit type, so A = UnitBase+100 points
            // to unit 2. Only ids that land inside the catalog are accepted.
            if (evt.Kind == 7 && evt.A >= TelemetryStat.UnitBase && (evt.A - TelemetryStat.UnitBase) / 48 < units.Length
                && keepSet.Add((evt.A - TelemetryStat.UnitBase) / 48))
                keep.Add((evt.A - TelemetryStat.UnitBase) / 48);
            // Kinds 1, 2, 5 and 6 carry the unit type directly in A.
            if ((evt.Kind == 1 || evt.Kind == 2 || evt.Kind == 5 || evt.Kind == 6)
                && evt.A < units.Length && keepSet.Add((int)evt.A))
                keep.Add((int)evt.A);
        }
        var races = RaceCatalog.All;
        using var buf = new System.IO.MemoryStream();
        // leaveOpen keeps buf usable after the writer is disposed; the dispose flushes the writer
        // into buf.
        using (var w = new System.IO.BinaryWriter(buf, System.Text.Encoding.UTF8, true))
        {
            // The header is the tag byte, then Version, then a race count byte and one pair per
            // race (index byte, length-prefixed UTF-8 name).
            w.Write((byte)0x54); w.Write(Version);
            w.Write((byte)races.Length);
            for (int r = 0; r < races.Length; r++) { w.Write((byte)r); w.Write(races[r].displayName ?? string.Empty); }
            // Each unit row holds its catalog index as a ushort, name, race, tier, cost and role
            // mask. The reader maps events back to units by the index, not by row position.
            w.Write((ushort)keep.Count);
            foreach (int i in keep)
            {
                w.Write((ushort)i);
                w.Write(units[i].DisplayName.ToString());
                w.Write(units[i].Race);
                w.Write(units[i].Tier);
                // The cost is rounded and clamped into the ushort range, so 149.6 becomes 150 and
                // a negative cost becomes 0.
                w.Write((ushort)Mathf.Clamp(Mathf.RoundToInt(units[i].Cost.ToFloat()), 0, 65535));
                w.Write(RoleMask(statOverrides, i));
            }
            // Upgrades of kept units only; a missing catalog writes no rows.
            var upgrades = new System.Collections.Generic.List<UnitUpgradeDef>();
            if (unitUpgradesDef.IsCreated)
                foreach (UnitUpgradeDef u in unitUpgradesDef)
                    if (keepSet.Contains(u.UnitType)) upgrades.Add(u);
            w.Write((ushort)upgrades.Count);
            foreach (UnitUpgradeDef u in upgrades)
            {
                w.Write((ushort)u.UnitType);
                w.Write(u.Index);
                w.Write(u.Name.ToString());
                // Bit 0 marks a flavor and bit 1 membership in a tier group, so a flavor with
                // TierGroup 2 writes 3.
                w.Write((byte)((u.IsFlavor ? 1 : 0) | (u.TierGroup > 0 ? 2 : 0)));
                w.Write(u.TierLevel);
            }
            // The slot count must fit in a byte, so at most 255 slots are written. An unchosen
            // slot is written with race 255.
            int count = playerRaces.IsCreated ? Mathf.Min(playerRaces.Length, 255) : 0;
            w.Write((byte)count);
            for (int i = 0; i < count; i++) { w.Write((byte)i); w.Write(playerRaces[i].Chosen ? playerRaces[i].Race : byte.MaxValue); }
            w.Write(matchLength);
            // The count is written as a ushort, so events past 60000 are left out.
            int n = Mathf.Min(events.Count, 60000);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                TelemetryEvent e = events[i];
                // Each event is written field by field in a fixed order: tick, kind, slot, A, B.
                w.Write(e.Tick); w.Write(e.Kind); w.Write(e.Slot); w.Write(e.A); w.Write(e.B);
            }
        }
        using var gz = new System.IO.MemoryStream();
        // Disposing the GZip stream at the end of this statement writes its trailer before ToArray
        // runs. GetBuffer can be longer than the data, so only buf.Length bytes are compressed.
        using (var z = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(buf.GetBuffer(), 0, (int)buf.Length);
        return gz.ToArray();
    }

    /// <summary>
    /// Zero values produce no event, which keeps the sparse stat tables small.
    /// </summary>
    static void AddNonZero(System.Collections.Generic.List<TelemetryEvent> events, int tick, int slot, ushort stat, int value)
    {
        if (value != 0) AddStat(events, tick, slot, stat, value);
    }

    /// <summary>
    /// The bits mean: 1 attacks with positive ground or air damage, 2 heals, 4 has an aura, 8
    /// applies control, 16 spawns units (on death or by ability), 32 flies. A unit without an
    /// override gets 0, and a flying healer gets 34.
    /// </summary>
    static byte RoleMask(Unity.Collections.NativeArray<UnitStatOverride> overrides, int unit)
    {
        if (!overrides.IsCreated || unit >= overrides.Length || !overrides[unit].HasOverride) return 0;
        UnitStatOverride o = overrides[unit];
        int mask = 0;
        if ((o.Attack.Ground.CanAttack && o.Attack.Ground.Damage.Raw > 0)
            || (o.Attack.Air.CanAttack && o.Attack.Air.Damage.Raw > 0))
            mask |= 1;
        if (o.Heal.Targets > 0) mask |= 2;
        if (o.Aura.Radius.Raw > 0) mask |= 4;
        AbilityType type = o.InnateAbility.Type;
        if (type == AbilityType.TargetedStatus || type == AbilityType.PullFarthest || type == AbilityType.PushCone
            || type == AbilityType.SlowField || type == AbilityType.GrowingField
            || IsControl(o.InnateOnHit) || IsControl(o.Aura.Effect) || IsControl(o.InnateAbility.Effect))
            mask |= 8;
        if (o.OnDeathCount > 0 || type == AbilityType.SpawnBehind || type == AbilityType.ThrowSpawn
            || type == AbilityType.LobSpawn || type == AbilityType.BombRun)
            mask |= 16;
        if (o.Flight.IsFlying) mask |= 32;
        return (byte)mask;
    }

    static bool IsControl(StatusEffectApplication effect)
    {
        return IsControlType(effect.Type1, effect.Magnitude1) || IsControlType(effect.Type2, effect.Magnitude2);
    }

    /// <summary>
    /// Root and disarm always count as control. The speed, armor, damage, attack-speed and range
    /// effects count only with a negative magnitude.
    /// </summary>
    static bool IsControlType(StatusEffectType type, fp magnitude)
    {
        if (type == StatusEffectType.Rooted || type == StatusEffectType.Disarmed) return true;
        return magnitude.Raw < 0 && (type == StatusEffectType.MoveSpeedPct || type == StatusEffectType.ArmorAdd
            || type == StatusEffectType.DamageDealtPct || type == StatusEffectType.AttackSpeedPct
            || type == StatusEffectType.RangePct);
    }

    /// <summary>
    /// Converts a 16.16 fixed-point value to whole points, rounding half up: raw 98304 (1.5) gives
    /// 2. Results above int.MaxValue are clamped.
    /// </summary>
    static int PointsOf(long raw)
    {
        long points = (raw + 32768) >> 16;
        return points > int.MaxValue ? int.MaxValue : (int)points;
    }

    /// <summary>
    /// Kind 7 is a stat event: A holds the stat id and B the value. The slot is truncated to a
    /// byte.
    /// </summary>
    static void AddStat(System.Collections.Generic.List<TelemetryEvent> events, int tick, int slot, ushort stat, int value)
    {
        events.Add(new TelemetryEvent { Tick = tick, Kind = 7, Slot = (byte)slot, A = stat, B = value });
    }

    // The chosen path as an upgrade index; -1 = base / no flavor.
    static int ResolveFlavor(int unitType, uint ownedMask, int lastAbilityPlusOne, int choice,
        Unity.Collections.NativeArray<UnitUpgradeDef> defs)
    {
        // -2 selects the last ability, which is stored plus one, so a stored 0 becomes -1 (the
        // base). With last 4 the index is 3, and bit 3 of the mask must be set. A definition that
        // exists but is not a flavor also gives -1.
        int index = choice == -2 ? lastAbilityPlusOne - 1 : choice;
        if (index < 0 || index >= 32) return -1;
        if ((ownedMask & (1u << index)) == 0) return -1;
        if (!defs.IsCreated) return -1;
        foreach (UnitUpgradeDef d in defs)
            if (d.UnitType == unitType && d.Index == index)
                return d.IsFlavor ? index : -1;
        return -1;
    }

    /// <summary>
    /// Yields a default array (IsCreated false) unless exactly one entity has the buffer, and every
    /// caller checks IsCreated before use. The buffer is opened read-only and copied into a Temp
    /// array.
    /// </summary>
    static Unity.Collections.NativeArray<T> Copy<T>(EntityManager em) where T : unmanaged, IBufferElementData
    {
        using var query = em.CreateEntityQuery(typeof(T));
        if (query.CalculateEntityCount() != 1) return default;
        return em.GetBuffer<T>(query.GetSingletonEntity(), true).ToNativeArray(Unity.Collections.Allocator.Temp);
    }
}
