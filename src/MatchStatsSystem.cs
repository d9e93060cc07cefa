using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Match stats aggregator (analytics, display only): fills the stats entity's figures that
/// MatchStatsScreen, TelemetryExport and the broadcast overlay read. Reads the simulation, never
/// writes it, and walks entities in query order with integer and fixed-point sums only.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(DeathSystem))]
[UpdateAfter(typeof(WinConSystem))]
[BurstCompile]
public partial struct MatchStatsSystem : ISystem
{
    // One army/bank sample every ~10 s of sim time (fixed 60 Hz).
    public const int TicksPerSample = 600;
    private const int TicksPerCheck = 60;

    /// <summary>
    /// Creates the single stats entity with every buffer sized up front, so later systems can index
    /// slots directly instead of growing buffers mid-match.
    /// </summary>
    public void OnCreate(ref SystemState state)
    {
        var em = state.EntityManager;
        var statsEntity = em.CreateEntity();

        em.AddComponentData(statsEntity, new MatchStatsData
        {
            LastCountedSequence = -1
        });

        var perPlayer = em.AddBuffer<PlayerMatchStat>(statsEntity);
        // Six fixed slots, one per player, all starting at zero.
        for (var i = 0; i < Slots; i++)
        {
            perPlayer.Add(default);
        }

        em.AddBuffer<FieldedByType>(statsEntity);

        var damage = em.AddBuffer<DamageStatCell>(statsEntity);
        // Sixty zeroed damage cells, allocated once.
        for (var i = 0; i < 60; i++)
        {
            damage.Add(default);
        }

        em.AddBuffer<BankSample>(statsEntity);

        var units = em.AddBuffer<UnitStatCell>(statsEntity);
        // 8 * 64 = 512 zeroed unit cells.
        for (var i = 0; i < 8 * 64; i++)
        {
            units.Add(default);
        }

        // Sample and event logs start empty and grow as the match runs.
        em.AddBuffer<ArmySample>(statsEntity);
        em.AddBuffer<IncomeSample>(statsEntity);

        em.AddBuffer<IncomeEvent>(statsEntity);
        em.AddBuffer<TelemetryEvent>(statsEntity);
    }

    /// <summary>Player seats: 0-2 on side A, 3-5 on side B.</summary>
    private const int Slots = 6;
    /// <summary>Unit stat cells per side (UnitStatCell buffer: side * 256 + unit type).</summary>
    private const int TypesPerSide = 256;
    /// <summary>Damage cells per seat (DamageStatCell buffer: seat * 10 + category * 2 + air).</summary>
    private const int DamageCellsPerSlot = DamageCat.Count * 2;

    /// <summary>
    /// Damage (fp raw) each seat dealt to units already gone; the living units' DamageBy is added
    /// on top of it at every check to give PlayerMatchStat.DamageDealt.
    /// </summary>
    private FixedList64Bytes<long> damageBanked;
    /// <summary>Set once the final figures are taken on the step the match ended.</summary>
    private bool finished;

    /// <summary>
    /// Every step: advances the tick count, counts newly fielded units, harvests the units that
    /// died (losses, kills, their damage tallies, mini-base events) and follows each seat's bank
    /// (bits earned and spent, Bit Miner and tier events, the bank when a wave fires). Every
    /// TicksPerCheck: damage dealt so far, bank balance, the biggest clash, the zone lead, alive time
    /// and healing (StatusEffectSystem counts status time). Every TicksPerSample: an army and an income sample. On the step
    /// the match is over (WinConSystem runs first) the survivors are harvested too and the figures
    /// freeze.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        if (finished)
        {
            return;
        }
        if (!SystemAPI.TryGetSingletonEntity<MatchStatsData>(out Entity statsEntity))
        {
            return;
        }
        bool over = SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver;
        bool running = !SystemAPI.TryGetSingleton(out MatchPhase phase) || phase.Running;

        var em = state.EntityManager;
        MatchStatsData data = em.GetComponentData<MatchStatsData>(statsEntity);
        DynamicBuffer<PlayerMatchStat> players = em.GetBuffer<PlayerMatchStat>(statsEntity);
        if (damageBanked.Length < Slots)
        {
            damageBanked.Length = Slots;
            for (int i = 0; i < Slots; i++)
            {
                damageBanked[i] = 0;
            }
        }

        // The final pass belongs to the step that ended the match, so it does not add a tick.
        if (!over)
        {
            data.Ticks++;
        }
        int tick = data.Ticks;

        CountFielded(ref state, ref data, players, em.GetBuffer<FieldedByType>(statsEntity));
        HarvestDead(ref state, tick, players, em.GetBuffer<DamageStatCell>(statsEntity),
            em.GetBuffer<UnitStatCell>(statsEntity), em.GetBuffer<IncomeEvent>(statsEntity));
        FollowEconomy(ref state, ref data, tick, players, em.GetBuffer<IncomeEvent>(statsEntity),
            em.GetBuffer<BankSample>(statsEntity));

        if (over)
        {
            // The ticks since the last check.
            Check(ref state, ref data, tick, tick % TicksPerCheck, false, players, em.GetBuffer<UnitStatCell>(statsEntity));
            HarvestSurvivors(ref state, em.GetBuffer<DamageStatCell>(statsEntity), em.GetBuffer<UnitStatCell>(statsEntity));
            finished = true;
        }
        else
        {
            if (tick % TicksPerCheck == 0)
            {
                Check(ref state, ref data, tick, TicksPerCheck, running, players, em.GetBuffer<UnitStatCell>(statsEntity));
            }
            if (tick % TicksPerSample == 0)
            {
                Sample(ref state, ref data, tick, players, em.GetBuffer<ArmySample>(statsEntity),
                    em.GetBuffer<IncomeSample>(statsEntity));
            }
        }

        em.SetComponentData(statsEntity, data);
    }

    /// <summary>
    /// Units spawned since the last step (spawn number above LastCountedSequence): each one a
    /// marker fielded counts for its seat and its unit type; summoned units are not "fielded".
    /// </summary>
    private void CountFielded(ref SystemState state, ref MatchStatsData data,
        DynamicBuffer<PlayerMatchStat> players, DynamicBuffer<FieldedByType> fielded)
    {
        int last = data.LastCountedSequence;
        int highest = last;
        foreach (var (sequence, owner, type) in
                 SystemAPI.Query<RefRO<SpawnSequence>, RefRO<UnitOwner>, RefRO<UnitTypeId>>().WithNone<Objective>())
        {
            int seq = sequence.ValueRO.Value;
            if (seq <= last)
            {
                continue;
            }
            if (seq > highest)
            {
                highest = seq;
            }
            int slot = owner.ValueRO.Slot;
            if (owner.ValueRO.Summoned || slot >= Slots || slot >= players.Length)
            {
                continue;
            }
            PlayerMatchStat s = players[slot];
            s.UnitsFielded++;
            players[slot] = s;
            AddFielded(fielded, (byte)slot, type.ValueRO.Value);
        }
        data.LastCountedSequence = highest;
    }

    /// <summary>Adds one to the seat's row for the unit type, making the row on first use.</summary>
    private static void AddFielded(DynamicBuffer<FieldedByType> fielded, byte slot, byte unitType)
    {
        for (int i = 0; i < fielded.Length; i++)
        {
            if (fielded[i].Slot == slot && fielded[i].UnitType == unitType)
            {
                FieldedByType row = fielded[i];
                row.Count++;
                fielded[i] = row;
                return;
            }
        }
        fielded.Add(new FieldedByType { Slot = slot, UnitType = unitType, Count = 1 });
    }

    /// <summary>
    /// The units and bases that died (seen here once, before DeathSystem removes them): the damage
    /// each seat dealt them is banked, their tallies go to the damage and unit cells, a unit counts
    /// as lost for its seat and as a kill for the seat that landed the last hit, a fallen
    /// mini-base becomes an income event.
    /// </summary>
    private void HarvestDead(ref SystemState state, int tick, DynamicBuffer<PlayerMatchStat> players,
        DynamicBuffer<DamageStatCell> damageCells, DynamicBuffer<UnitStatCell> unitCells,
        DynamicBuffer<IncomeEvent> incomeEvents)
    {
        var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        foreach (var (health, team, entity) in
                 SystemAPI.Query<RefRO<UnitHealth>, RefRO<UnitTeam>>().WithNone<FallenBase>().WithEntityAccess())
        {
            UnitHealth h = health.ValueRO;
            if (!h.IsDead)
            {
                continue;
            }
            TeamID side = team.ValueRO.Id;
            bool air = flightLookup.HasComponent(entity) && flightLookup[entity].IsFlying;
            int type = typeLookup.HasComponent(entity) ? typeLookup[entity].Value : -1;
            BankDamage(h);
            AddDamageCells(damageCells, h, air);

            if (objectiveLookup.HasComponent(entity))
            {
                AddUnitCells(unitCells, h, side, -1, true, air);
                if (!objectiveLookup[entity].IsMainBase)
                {
                    int by = h.LastHitByPlusOne - 1;
                    incomeEvents.Add(new IncomeEvent
                    {
                        Tick = tick,
                        Kind = IncomeEventKind.MiniBase,
                        Slot = (byte)(by >= 0 && by < Slots ? by : 0),
                        Team = (byte)side,
                    });
                }
                continue;
            }

            AddUnitCells(unitCells, h, side, type, true, air);
            if (ownerLookup.HasComponent(entity))
            {
                UnitOwner owner = ownerLookup[entity];
                if (!owner.Summoned && owner.Slot < Slots && owner.Slot < players.Length)
                {
                    PlayerMatchStat lost = players[owner.Slot];
                    lost.UnitsLost++;
                    players[owner.Slot] = lost;
                }
            }
            int killer = h.LastHitByPlusOne - 1;
            if (killer >= 0 && killer < Slots && killer < players.Length)
            {
                PlayerMatchStat k = players[killer];
                k.Kills++;
                players[killer] = k;
            }
        }
    }

    /// <summary>On the match's last step: the tallies of everything still standing.</summary>
    private void HarvestSurvivors(ref SystemState state, DynamicBuffer<DamageStatCell> damageCells,
        DynamicBuffer<UnitStatCell> unitCells)
    {
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        foreach (var (health, team, entity) in
                 SystemAPI.Query<RefRO<UnitHealth>, RefRO<UnitTeam>>().WithNone<FallenBase>().WithEntityAccess())
        {
            UnitHealth h = health.ValueRO;
            if (h.IsDead)
            {
                continue;
            }
            bool air = flightLookup.HasComponent(entity) && flightLookup[entity].IsFlying;
            int type = !objectiveLookup.HasComponent(entity) && typeLookup.HasComponent(entity)
                ? typeLookup[entity].Value : -1;
            AddDamageCells(damageCells, h, air);
            AddUnitCells(unitCells, h, team.ValueRO.Id, type, false, air);
        }
    }

    /// <summary>Banks the damage each seat dealt a unit that is about to go.</summary>
    private void BankDamage(UnitHealth h)
    {
        for (int s = 0; s < Slots && s < h.DamageBy.Length; s++)
        {
            if (h.DamageBy[s].Raw > 0)
            {
                damageBanked[s] = damageBanked[s] + h.DamageBy[s].Raw;
            }
        }
    }

    /// <summary>
    /// Splits a unit's damage tally among the seats that damaged it, each by its share of the
    /// damage the unit's pools took (DamageBy over the applied total; what no seat dealt, such as a
    /// base's beam, stays unattributed), into the seat's cell for each category and target kind.
    /// </summary>
    private static void AddDamageCells(DynamicBuffer<DamageStatCell> cells, UnitHealth h, bool air)
    {
        if (h.Tally.Cells.Length < DamageTally.Size || h.DamageBy.Length < Slots)
        {
            return;
        }
        long applied = 0, byPlayers = 0;
        for (int cat = 0; cat < DamageCat.Count; cat++)
        {
            applied += h.Tally.Cells[cat * DamageMetric.Count + DamageMetric.Applied];
        }
        for (int s = 0; s < Slots; s++)
        {
            if (h.DamageBy[s].Raw > 0) byPlayers += h.DamageBy[s].Raw;
        }
        long whole = applied > byPlayers ? applied : byPlayers;
        if (whole <= 0)
        {
            return;
        }
        for (int s = 0; s < Slots; s++)
        {
            long by = h.DamageBy[s].Raw;
            if (by <= 0)
            {
                continue;
            }
            // The share as 16.16 fixed point (at most 1.0), so the products below stay in range.
            long share = (by << 16) / whole;
            for (int cat = 0; cat < DamageCat.Count; cat++)
            {
                int index = s * DamageCellsPerSlot + cat * 2 + (air ? 1 : 0);
                if (index >= cells.Length)
                {
                    continue;
                }
                int at = cat * DamageMetric.Count;
                DamageStatCell c = cells[index];
                c.Raw += (h.Tally.Cells[at + DamageMetric.Raw] * share) >> 16;
                c.Offered += (h.Tally.Cells[at + DamageMetric.Offered] * share) >> 16;
                c.Applied += (h.Tally.Cells[at + DamageMetric.Applied] * share) >> 16;
                c.Optimal += (h.Tally.Cells[at + DamageMetric.Optimal] * share) >> 16;
                c.Shield += (h.Tally.Cells[at + DamageMetric.Shield] * share) >> 16;
                if (cat == DamageCat.Weapon)
                {
                    c.Hits += (int)((h.Tally.WeaponHits * share) >> 16);
                    c.Floored += (int)((h.Tally.WeaponFloored * share) >> 16);
                }
                cells[index] = c;
            }
        }
    }

    /// <summary>
    /// A unit's tally in the unit cells: what it took (and its death) in its own side's cell for
    /// its type (none for bases, type -1), and, from its damage ledger, what each attacking unit
    /// type dealt it (and the kill) in the other side's cells.
    /// </summary>
    private static void AddUnitCells(DynamicBuffer<UnitStatCell> cells, UnitHealth h, TeamID side, int type,
        bool died, bool air)
    {
        int own = side == TeamID.A ? 0 : TypesPerSide;
        int enemy = side == TeamID.A ? TypesPerSide : 0;
        if (type >= 0 && own + type < cells.Length)
        {
            UnitStatCell c = cells[own + type];
            if (died) c.Deaths++;
            if (h.Tally.Cells.Length >= DamageTally.Size)
            {
                for (int cat = 0; cat < DamageCat.Count; cat++)
                {
                    int at = cat * DamageMetric.Count;
                    c.TakenRaw += h.Tally.Cells[at + DamageMetric.Raw];
                    c.TakenOffered += h.Tally.Cells[at + DamageMetric.Offered];
                    c.TakenApplied += h.Tally.Cells[at + DamageMetric.Applied];
                }
                c.TakenWeaponRaw += h.Tally.Cells[DamageCat.Weapon * DamageMetric.Count + DamageMetric.Raw];
                c.TakenWeaponOffered += h.Tally.Cells[DamageCat.Weapon * DamageMetric.Count + DamageMetric.Offered];
            }
            cells[own + type] = c;
        }

        for (int i = 0; i < h.Tally.Dealt.Length; i++)
        {
            UnitDealt row = h.Tally.Dealt[i];
            int index = enemy + row.UnitPlusOne - 1;
            if (row.UnitPlusOne == 0 || index >= cells.Length)
            {
                continue;
            }
            UnitStatCell c = cells[index];
            c.DealtRaw += row.Raw;
            c.DealtOffered += row.Offered;
            c.DealtApplied += row.Applied;
            c.BonusRaw += row.Bonus;
            c.AddDealt(row.Cat, row.Raw, row.Applied);
            if (air) c.DealtAir += row.Applied;
            if (row.Cat == DamageCat.Burn || row.Cat == DamageCat.Poison || row.Cat == DamageCat.Derez)
            {
                c.DealtDot += row.Applied;
            }
            cells[index] = c;
        }

        int killerType = h.LastHitUnitPlusOne - 1;
        if (died && killerType >= 0 && enemy + killerType < cells.Length)
        {
            UnitStatCell k = cells[enemy + killerType];
            k.Kills++;
            cells[enemy + killerType] = k;
        }
    }

    /// <summary>
    /// Each seat's bank, every step: a rise is bits earned and a drop bits spent; a new income
    /// upgrade is a Bit Miner event and a new tier above the first a tier-unlock event. When the
    /// wave clock fires a new wave, each seat's bank is recorded against it.
    /// </summary>
    private void FollowEconomy(ref SystemState state, ref MatchStatsData data, int tick,
        DynamicBuffer<PlayerMatchStat> players, DynamicBuffer<IncomeEvent> incomeEvents,
        DynamicBuffer<BankSample> bankSamples)
    {
        if (!SystemAPI.TryGetSingletonBuffer<PlayerEconomy>(out DynamicBuffer<PlayerEconomy> economy, true))
        {
            return;
        }
        int seats = economy.Length < players.Length ? economy.Length : players.Length;
        if (seats > Slots) seats = Slots;
        for (int p = 0; p < seats; p++)
        {
            PlayerEconomy e = economy[p];
            PlayerMatchStat s = players[p];
            byte team = (byte)(p < 3 ? TeamID.A : TeamID.B);
            if (!s.HavePreviousCurrency)
            {
                // The starting bank and upgrades are where counting begins, not earnings.
                s.HavePreviousCurrency = true;
                s.PreviousCurrency = e.Currency;
                s.PreviousIncomeUpgrades = e.IncomeUpgradesPurchased;
                s.PreviousTier = e.HighestTierUnlocked;
                players[p] = s;
                continue;
            }
            long delta = (long)e.Currency.Raw - s.PreviousCurrency.Raw;
            if (delta > 0) s.BitsEarned += delta;
            else s.BitsSpent -= delta;
            s.PreviousCurrency = e.Currency;

            while (s.PreviousIncomeUpgrades < e.IncomeUpgradesPurchased)
            {
                s.PreviousIncomeUpgrades++;
                incomeEvents.Add(new IncomeEvent
                {
                    Tick = tick,
                    Kind = IncomeEventKind.Miner,
                    Slot = (byte)p,
                    Team = team,
                    Level = (byte)(s.PreviousIncomeUpgrades < 255 ? s.PreviousIncomeUpgrades : 255),
                });
            }
            s.PreviousIncomeUpgrades = e.IncomeUpgradesPurchased;

            for (int tier = s.PreviousTier + 1; tier <= e.HighestTierUnlocked; tier++)
            {
                if (tier < 2) continue;
                incomeEvents.Add(new IncomeEvent
                {
                    Tick = tick,
                    Kind = IncomeEventKind.TierUnlock,
                    Slot = (byte)p,
                    Team = team,
                    Level = (byte)(tier < 255 ? tier : 255),
                });
            }
            s.PreviousTier = e.HighestTierUnlocked;
            players[p] = s;
        }

        if (SystemAPI.TryGetSingleton(out WaveTimer wave) && wave.WaveIndex > data.LastWaveIndex)
        {
            data.LastWaveIndex = wave.WaveIndex;
            // Telemetry encodes waves 1..BankWaveCap only.
            if (wave.WaveIndex <= TelemetryStat.BankWaveCap)
            {
                var sample = new BankSample { Wave = wave.WaveIndex };
                for (int p = 0; p < seats; p++)
                {
                    sample.Bits.Add(economy[p].Currency.Raw >> 16);
                    PlayerMatchStat s = players[p];
                    s.WaveBankSum += economy[p].Currency.Raw;
                    s.WaveBankSamples++;
                    players[p] = s;
                }
                bankSamples.Add(sample);
            }
        }
    }

    /// <summary>
    /// The once-a-second figures over the last <paramref name="span"/> ticks: damage dealt so far
    /// (banked plus what the living units took), each seat's bank balance (while the match runs),
    /// the biggest clash (units of both sides fighting at once), the zone lead and its changes,
    /// alive time per unit type, and healing from mending effects.
    /// </summary>
    private void Check(ref SystemState state, ref MatchStatsData data, int tick, int span, bool sampleBanks,
        DynamicBuffer<PlayerMatchStat> players, DynamicBuffer<UnitStatCell> unitCells)
    {
        // Damage dealt: what the gone units took plus what the living ones have taken so far.
        var live = new FixedList64Bytes<long>();
        for (int s = 0; s < Slots; s++) live.Add(0);
        foreach (var health in SystemAPI.Query<RefRO<UnitHealth>>())
        {
            UnitHealth h = health.ValueRO;
            if (h.IsDead) continue;
            for (int s = 0; s < Slots && s < h.DamageBy.Length; s++)
            {
                if (h.DamageBy[s].Raw > 0) live[s] = live[s] + h.DamageBy[s].Raw;
            }
        }
        for (int s = 0; s < Slots && s < players.Length; s++)
        {
            PlayerMatchStat p = players[s];
            p.DamageDealt = damageBanked[s] + live[s];
            players[s] = p;
        }

        if (sampleBanks && SystemAPI.TryGetSingletonBuffer<PlayerEconomy>(out DynamicBuffer<PlayerEconomy> economy, true))
        {
            for (int s = 0; s < Slots && s < players.Length && s < economy.Length; s++)
            {
                PlayerMatchStat p = players[s];
                p.BalanceSum += economy[s].Currency.Raw;
                p.BalanceSamples++;
                int whole = economy[s].Currency.Raw >> 16;
                if (whole > p.BalancePeak) p.BalancePeak = whole;
                players[s] = p;
            }
        }

        // Living units: the clash count, alive time, mending heals.
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var combatLookup = SystemAPI.GetComponentLookup<CombatState>(true);
        var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(true);
        fp spanSeconds = new fp { Raw = SimulationConstants.FixedDeltaTime.Raw * span };
        int fightingA = 0, fightingB = 0;
        foreach (var (health, team, entity) in
                 SystemAPI.Query<RefRO<UnitHealth>, RefRO<UnitTeam>>().WithNone<Objective, Untargetable>().WithEntityAccess())
        {
            UnitHealth h = health.ValueRO;
            if (h.IsDead) continue;
            TeamID side = team.ValueRO.Id;
            if (combatLookup.HasComponent(entity))
            {
                CombatState c = combatLookup[entity];
                if (c.Target != Entity.Null && c.InAttackRange)
                {
                    if (side == TeamID.A) fightingA++;
                    else fightingB++;
                }
            }

            bool hasStatus = statusLookup.HasBuffer(entity);
            if (hasStatus && h.Current < h.Max)
            {
                CreditMending(statusLookup[entity], h.Max - h.Current, spanSeconds, players);
            }

            if (span <= 0 || !typeLookup.HasComponent(entity)) continue;
            int index = (side == TeamID.A ? 0 : TypesPerSide) + typeLookup[entity].Value;
            if (index >= unitCells.Length) continue;
            UnitStatCell cell = unitCells[index];
            cell.AliveTicks += span;
            unitCells[index] = cell;
        }
        int clash = fightingA + fightingB;
        if (fightingA > 0 && fightingB > 0 && clash > data.PeakClashTotal)
        {
            data.PeakClashTotal = clash;
            data.PeakClashTick = tick;
            data.PeakClashA = fightingA;
            data.PeakClashB = fightingB;
        }

        // The zone lead: more than half the zones. LastLeader is 1 for A, 2 for B (0 none yet);
        // an even split keeps the last leader and counts for neither.
        if (span > 0 && SystemAPI.TryGetSingleton(out ZoneControl zones) && zones.Initialized)
        {
            int half = ZoneControl.ZoneCount / 2;
            byte leader = zones.ZonesOwnedByA > half ? (byte)1 : zones.ZonesOwnedByA < half ? (byte)2 : (byte)0;
            if (leader == 1) data.ZoneTicksA += span;
            else if (leader == 2) data.ZoneTicksB += span;
            if (leader != 0)
            {
                if (data.LastLeader != 0 && data.LastLeader != leader) data.LeadChanges++;
                data.LastLeader = leader;
            }
        }
    }

    /// <summary>
    /// Healing by mending effects on a hurt unit over the span, credited to the seats that cast
    /// them, never more in all than the health the unit was missing.
    /// </summary>
    private static void CreditMending(DynamicBuffer<ActiveStatusEffect> effects, fp missing, fp spanSeconds,
        DynamicBuffer<PlayerMatchStat> players)
    {
        for (int i = 0; i < effects.Length && missing > fp.zero; i++)
        {
            ActiveStatusEffect e = effects[i];
            int slot = e.OwnerPlusOne - 1;
            if (e.Type != StatusEffectType.Mending || e.Magnitude <= fp.zero || slot < 0 || slot >= players.Length)
            {
                continue;
            }
            fp healed = e.Magnitude * spanSeconds;
            if (healed > missing) healed = missing;
            missing -= healed;
            CreditHealing(players, slot, healed);
        }
    }

    /// <summary>
    /// Healing credited to seat slot's HealingDone and, for a unit type of 0 or more, to that
    /// type's cell on its side (HealDone); a seat or cell out of range is skipped.
    /// </summary>
    public static void CreditHealing(DynamicBuffer<PlayerMatchStat> players, int slot, fp healed,
        DynamicBuffer<UnitStatCell> cells = default, TeamID side = default, int type = -1)
    {
        if (slot >= 0 && slot < players.Length)
        {
            PlayerMatchStat p = players[slot];
            p.HealingDone += healed.Raw;
            players[slot] = p;
        }
        int index = (side == TeamID.A ? 0 : TypesPerSide) + type;
        if (type >= 0 && index < cells.Length)
        {
            UnitStatCell c = cells[index];
            c.HealDone += healed.Raw;
            cells[index] = c;
        }
    }

    /// <summary>
    /// The every-ten-seconds samples: living units per side and per seat with the seats' army value
    /// (catalog cost of the units they fielded) and the zones side A holds; and each seat's bits
    /// earned so far.
    /// </summary>
    private void Sample(ref SystemState state, ref MatchStatsData data, int tick, DynamicBuffer<PlayerMatchStat> players,
        DynamicBuffer<ArmySample> armySamples, DynamicBuffer<IncomeSample> incomeSamples)
    {
        var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        bool haveCatalog = SystemAPI.TryGetSingletonBuffer<UnitCatalogEntry>(out DynamicBuffer<UnitCatalogEntry> catalog, true);

        var army = new ArmySample { Tick = tick };
        var value = new FixedList64Bytes<long>();
        for (int s = 0; s < Slots; s++)
        {
            army.CountBy.Add(0);
            value.Add(0);
        }
        foreach (var (health, team, entity) in
                 SystemAPI.Query<RefRO<UnitHealth>, RefRO<UnitTeam>>().WithNone<Objective, Untargetable>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead) continue;
            if (team.ValueRO.Id == TeamID.A) army.CountA++;
            else army.CountB++;
            if (!ownerLookup.HasComponent(entity)) continue;
            UnitOwner owner = ownerLookup[entity];
            if (owner.Slot >= Slots) continue;
            army.CountBy[owner.Slot] = army.CountBy[owner.Slot] + 1;
            if (!owner.Summoned && haveCatalog && typeLookup.HasComponent(entity)
                && typeLookup[entity].Value < catalog.Length)
            {
                value[owner.Slot] = value[owner.Slot] + catalog[typeLookup[entity].Value].Cost.Raw;
            }
        }
        for (int s = 0; s < Slots; s++)
        {
            army.ValueBy.Add((int)(value[s] >> 16));
        }
        if (SystemAPI.TryGetSingleton(out ZoneControl zones))
        {
            army.ZonesOwnedByA = (byte)(zones.ZonesOwnedByA < 0 ? 0 : zones.ZonesOwnedByA);
        }
        armySamples.Add(army);

        var income = new IncomeSample { Tick = tick };
        for (int s = 0; s < Slots; s++)
        {
            income.Earned.Add(s < players.Length ? (int)(players[s].BitsEarned >> 16) : 0);
        }
        incomeSamples.Add(income);
    }
}
