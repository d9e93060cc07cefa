using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;

/// <summary>
/// Edits aimed at one specific seat's own state, rather than the world's.
///
/// Seat -> team follows a plain split
/// (slot < Seats/2 -> Team A, else Team B), so a seat id here is
/// 0..Seats-1.
/// </summary>
public static class SandboxSeats
{
    public const int Seats = 6;
    /// <summary>
    /// `TopUp`'s pin value, below the 0..32000 currency clamp.
    /// </summary>
    public const float UnlimitedBank = 30000f;
    /// <summary>
    /// Anything below this gets snapped back up to `UnlimitedBank` by
    /// `TopUp`; at or above this is left alone.
    /// </summary>
    public const float UnlimitedTopUpBelow = 20000f;

    static World cachedWorld;
    static EntityQuery catalogQuery;
    static EntityQuery upgradeDefQuery;
    static EntityQuery playerUpgradeQuery;
    static EntityQuery economyQuery;
    static EntityQuery raceQuery;
    static EntityQuery phaseQuery;
    static EntityQuery waveQuery;
    static EntityQuery markerQuery;
    static EntityQuery zoneQuery;
    static EntityQuery ownedQuery;
    static EntityQuery baseQuery;
    static EntityQuery matchQuery;
    static EntityQuery progressQuery;
    static EntityQuery teamZoneQuery;

    static bool Setup(out EntityManager em)
    {
        var world = World.DefaultGameObjectInjectionWorld;
        em = default;
        if (world == null || !world.IsCreated)
            return false;
        em = world.EntityManager;
        // The queries are built once per World and rebuilt only when the default world is
        // replaced, for example after a scene or world reload.
        if (world == cachedWorld)
            return true;
        cachedWorld = world;
        catalogQuery = em.CreateEntityQuery(typeof(UnitCatalogEntry));
        upgradeDefQuery = em.CreateEntityQuery(typeof(UnitUpgradeDef));
        playerUpgradeQuery = em.CreateEntityQuery(typeof(PlayerUnitUpgrades));
        economyQuery = em.CreateEntityQuery(typeof(PlayerEconomy));
        raceQuery = em.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
        phaseQuery = em.CreateEntityQuery(typeof(MatchPhase));
        waveQuery = em.CreateEntityQuery(typeof(WaveTimer));
        markerQuery = em.CreateEntityQuery(typeof(SpawnerData));
        zoneQuery = em.CreateEntityQuery(typeof(PlacementZone), typeof(OccupiedCell));
        matchQuery = em.CreateEntityQuery(typeof(MatchState));
        progressQuery = em.CreateEntityQuery(typeof(ObjectiveProgress));
        teamZoneQuery = em.CreateEntityQuery(typeof(TeamZoneConfig));
        baseQuery = em.CreateEntityQuery(
            ComponentType.ReadWrite<UnitHealth>(),
            ComponentType.ReadOnly<Objective>(),
            ComponentType.ReadOnly<UnitTeam>());
        // Objectives (the bases) and Untargetable entities are left out, so only real units are
        // counted toward a seat's value.
        ownedQuery = em.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<UnitOwner>(),
                ComponentType.ReadOnly<UnitTypeId>(),
                ComponentType.ReadOnly<UnitHealth>(),
            },
            None = new[]
            {
                ComponentType.ReadOnly<Objective>(),
                ComponentType.ReadOnly<Untargetable>(),
            },
        });
        return true;
    }

    public static TeamID TeamOf(int seat) => seat < Seats / 2 ? TeamID.A : TeamID.B;

    /// <summary>
    /// Creates the `SandboxKeepBases` singleton unless one already exists.
    /// </summary>
    public static void KeepBases()
    {
        if (!Setup(out var em)) return;
        // This query is created for the call and disposed after it, because it is not one of the
        // cached queries.
        var q = em.CreateEntityQuery(typeof(SandboxKeepBases));
        if (q.IsEmptyIgnoreFilter)
            em.CreateEntity(typeof(SandboxKeepBases));
        q.Dispose();
    }

    public static float Currency(int seat)
    {
        if (!Setup(out var em) || economyQuery.IsEmptyIgnoreFilter) return 0f;
        var buf = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        if (seat < 0 || seat >= buf.Length) return 0f;
        return buf[seat].Currency.ToFloat();
    }

    static void AddCurrency(EntityManager em, int seat, float amount)
    {
        if (economyQuery.IsEmptyIgnoreFilter) return;
        var buf = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), false);
        if (seat < 0 || seat >= buf.Length) return;
        var e = buf[seat];
        // Currency is stored as fixed point and clamped to 0..32000, so a negative amount never
        // drops the bank below 0.
        e.Currency = fp.FromFloat(math.clamp(e.Currency.ToFloat() + amount, 0f, 32000f));
        buf[seat] = e;
    }

    static void SetCurrency(EntityManager em, int seat, float value)
    {
        if (economyQuery.IsEmptyIgnoreFilter) return;
        var buf = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), false);
        if (seat < 0 || seat >= buf.Length) return;
        var e = buf[seat];
        e.Currency = fp.FromFloat(math.clamp(value, 0f, 32000f));
        buf[seat] = e;
    }

    /// <summary>
    /// Sum of every placed marker's catalog cost for this seat.
    /// </summary>
    public static float MarkerValue(int seat)
    {
        if (!Setup(out var em) || markerQuery.IsEmptyIgnoreFilter || catalogQuery.IsEmptyIgnoreFilter)
            return 0f;
        var cat = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true);
        float spent = 0f;
        using (var entities = markerQuery.ToComponentDataArray<SpawnerData>(Allocator.Temp))
        {
            foreach (var m in entities)
            {
                // Markers carry a team plus a per-team slot 0..2, so a seat matches on both
                // TeamOf(seat) and seat % 3. For example, seat 4 is Team B, slot 1.
                if (m.TeamId != TeamOf(seat) || m.PlayerSlot != seat % 3) continue;
                // Marker types outside the catalog cost nothing instead of throwing.
                if (m.UnitType >= cat.Length) continue;
                spent += cat[(int)m.UnitType].Cost.ToFloat();
            }
            return spent;
        }
    }

    /// <summary>
    /// Sum every owned upgrade's cost for this seat.
    /// </summary>
    public static float UpgradeValue(int seat)
    {
        if (!Setup(out var em) || upgradeDefQuery.IsEmptyIgnoreFilter
            || playerUpgradeQuery.IsEmptyIgnoreFilter || catalogQuery.IsEmptyIgnoreFilter)
            return 0f;
        int unitTypeCount = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true).Length;
        var defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), true);
        var owned = em.GetBuffer<PlayerUnitUpgrades>(playerUpgradeQuery.GetSingletonEntity(), true);
        float spent = 0f;
        for (int t = 0; t < defs.Length; t++)
        {
            // The owned-upgrade buffer is flattened seat-major, one entry per unit type. With 10
            // unit types, seat 2 and type 3 give index 23.
            int flat = seat * unitTypeCount + defs[t].UnitType;
            if (flat >= owned.Length) continue;
            // OwnedMask holds one bit per upgrade Index, so an Index of 31 or more cannot be
            // tested by this shift.
            if ((owned[flat].OwnedMask & (1 << defs[t].Index)) == 0) continue;
            spent += defs[t].Cost.ToFloat();
        }
        return spent;
    }

    /// <summary>
    /// What this seat has already spent (live markers + live upgrades),
    /// recomputed fresh from ECS on demand.
    /// </summary>
    public static float BoardSpent(int seat) => MarkerValue(seat) + UpgradeValue(seat);

    /// <summary>
    /// Set the seat's starting bits: currency = `bits - BoardSpent(seat)`.
    /// </summary>
    public static void SetStartingBits(int seat, float bits)
    {
        if (!Setup(out var em)) return;
        // If the board is already worth more than `bits`, the difference is negative and
        // SetCurrency clamps it to 0.
        SetCurrency(em, seat, bits - BoardSpent(seat));
    }

    /// <summary>
    /// Only topped up once the bank drops below `UnlimitedTopUpBelow`.
    /// </summary>
    public static void TopUp(int seat)
    {
        if (!Setup(out var em)) return;
        // Currency returns 0 when there is no economy buffer, but SetCurrency also returns early
        // in that case, so nothing gets written.
        if (Currency(seat) < UnlimitedTopUpBelow)
            SetCurrency(em, seat, UnlimitedBank);
    }

    /// <summary>
    /// Guarded: returns 0 when there is no race buffer or the seat is out of range.
    /// </summary>
    public static int Race(int seat)
    {
        if (!Setup(out var em) || raceQuery.IsEmptyIgnoreFilter) return 0;
        var buf = em.GetBuffer<PlayerRace>(raceQuery.GetSingletonEntity(), true);
        if (seat < 0 || seat >= buf.Length) return 0;
        return buf[seat].Race;
    }

    public static void SetRace(int seat, int race)
    {
        if (!Setup(out var em) || raceQuery.IsEmptyIgnoreFilter) return;
        // Clear the old race's whole board and refund its cost directly
        // into the seat's currency, then swap the race in.
        float refunded = ClearBoard(em, seat);
        var raceBuf = em.GetBuffer<PlayerRace>(raceQuery.GetSingletonEntity(), false);
        if (seat >= 0 && seat < raceBuf.Length)
        {
            var r = raceBuf[seat];
            // Race is clamped to 0..7 so it fits the byte. Marking it Chosen counts even when the
            // value was clamped.
            r.Race = (byte)math.clamp(race, 0, 7);
            r.Chosen = true;
            raceBuf[seat] = r;
        }
        // The refund is added after the clear, and AddCurrency clamps to 0..32000, so any refund
        // beyond the cap is lost.
        AddCurrency(em, seat, refunded);
    }

    /// <summary>
    /// Destroy every one of the seat's own placed markers and wipe its
    /// upgrade state, returning the summed cost of markers and upgrades.
    /// </summary>
    static float ClearBoard(EntityManager em, int seat)
    {
        // Upgrades are priced before the loop below wipes the owned masks, because UpgradeValue
        // reads those masks and would return 0 afterwards.
        float refunded = UpgradeValue(seat);
        if (!markerQuery.IsEmptyIgnoreFilter && !catalogQuery.IsEmptyIgnoreFilter)
        {
            using var catalog = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true).ToNativeArray(Allocator.Temp);
            using var entities = markerQuery.ToEntityArray(Allocator.Temp);
            using var markers = markerQuery.ToComponentDataArray<SpawnerData>(Allocator.Temp);
            for (int i = 0; i < entities.Length; i++)
            {
                if (markers[i].TeamId != TeamOf(seat) || markers[i].PlayerSlot != seat % 3) continue;
                if (markers[i].UnitType < catalog.Length)
                    refunded += catalog[(int)markers[i].UnitType].Cost.ToFloat();
                // Free the grid cell before destroying the marker, or the zone keeps the cell
                // marked occupied and it can't be placed on again.
                FreeCell(em, seat, markers[i].Cell);
                em.DestroyEntity(entities[i]);
            }
        }
        if (!playerUpgradeQuery.IsEmptyIgnoreFilter && !catalogQuery.IsEmptyIgnoreFilter)
        {
            int unitTypeCount = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true).Length;
            var owned = em.GetBuffer<PlayerUnitUpgrades>(playerUpgradeQuery.GetSingletonEntity(), false);
            for (int t = 0; t < unitTypeCount; t++)
            {
                int flat = seat * unitTypeCount + t;
                if (flat >= owned.Length) continue;
                owned[flat] = default;
            }
        }
        return refunded;
    }

    static void FreeCell(EntityManager em, int seat, int2 cell)
    {
        using var zones = zoneQuery.ToEntityArray(Allocator.Temp);
        using var zoneData = zoneQuery.ToComponentDataArray<PlacementZone>(Allocator.Temp);
        for (int z = 0; z < zones.Length; z++)
        {
            if (zoneData[z].Team != TeamOf(seat) || zoneData[z].PlayerSlot != seat % 3) continue;
            var occ = em.GetBuffer<OccupiedCell>(zones[z], false);
            // The cell index is row-major across the zone width. With a width of 8, cell (3,2)
            // gives 3 + 2*8 = 19. Indices out of range are ignored.
            int idx = cell.x + cell.y * zoneData[z].GridSize.x;
            if (idx >= 0 && idx < occ.Length)
                occ[idx] = new OccupiedCell { Value = false };
            // Only the first zone that matches this seat is touched.
            return;
        }
    }

    /// <summary>
    /// Highlight-select delete: free the cells' markers, refund
    /// their summed catalog cost into the seat's currency.
    /// </summary>
    public static int DeleteMarkers(int seat, System.Collections.Generic.IEnumerable<int2> cells)
    {
        if (!Setup(out var em) || markerQuery.IsEmptyIgnoreFilter || catalogQuery.IsEmptyIgnoreFilter)
            return 0;
        // Duplicate cells in the input collapse to one, and an empty selection returns before any
        // buffers are touched.
        var want = new System.Collections.Generic.HashSet<int2>(cells);
        if (want.Count == 0) return 0;
        using var cat = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true).ToNativeArray(Allocator.Temp);
        float refunded = 0f;
        int deleted = 0;
        using var entities = markerQuery.ToEntityArray(Allocator.Temp);
        using var markers = markerQuery.ToComponentDataArray<SpawnerData>(Allocator.Temp);
        for (int i = 0; i < entities.Length; i++)
        {
            if (markers[i].TeamId != TeamOf(seat) || markers[i].PlayerSlot != seat % 3) continue;
            if (!want.Contains(markers[i].Cell)) continue;
            if (markers[i].UnitType < cat.Length)
                refunded += cat[(int)markers[i].UnitType].Cost.ToFloat();
            FreeCell(em, seat, markers[i].Cell);
            em.DestroyEntity(entities[i]);
            deleted++;
        }
        // This is called even when nothing was deleted; adding 0 leaves the bank unchanged.
        AddCurrency(em, seat, refunded);
        return deleted;
    }

    public static int NextSlot(TeamID team, byte disconnectedMask)
    {
        if (!Setup(out var em) || waveQuery.IsEmptyIgnoreFilter) return -1;
        var wave = waveQuery.GetSingleton<WaveTimer>();
        return SpawningSystem.CurrentSlotForTeam(team, wave.WaveIndex, disconnectedMask);
    }

    /// <summary>
    /// Move the wave index to the first wave in the 12-cycle on which
    /// <paramref name="slot"/> spawns for every human side.
    /// </summary>
    public static void SetNextSlot(int slot, byte disconnectedMask)
    {
        if (!Setup(out var em) || waveQuery.IsEmptyIgnoreFilter) return;
        var ent = waveQuery.GetSingletonEntity();
        var wave = em.GetComponentData<WaveTimer>(ent);
        // Seats 0..2 are Team A's slots, and seat Seats/2 + slot is Team B's seat for the same
        // slot. A set bit in disconnectedMask means that seat is not human.
        bool humanA = (disconnectedMask & (1 << slot)) == 0;
        bool humanB = (disconnectedMask & (1 << (SandboxSeats.Seats / 2 + slot))) == 0;
        // The wave order is taken to repeat every 12 waves, so only indices 0..11 are tried. A
        // side with no human always counts as fitting.
        for (int w = 0; w < 12; w++)
        {
            bool fitsA = !humanA || SpawningSystem.CurrentSlotForTeam(TeamID.A, w, disconnectedMask) == slot;
            bool fitsB = !humanB || SpawningSystem.CurrentSlotForTeam(TeamID.B, w, disconnectedMask) == slot;
            if (fitsA && fitsB)
            {
                wave.WaveIndex = w;
                em.SetComponentData(ent, wave);
                return;
            }
        }
        // No wave fits both human sides: settle for Team A's side,
        // or Team B's when only B is human.
        for (int w = 0; w < 12; w++)
        {
            bool fitsA = !humanA || SpawningSystem.CurrentSlotForTeam(TeamID.A, w, disconnectedMask) == slot;
            // A human Team A forces fitsB to true, so this pass only matches Team A's slot. It
            // checks Team B only when Team A has no human.
            bool fitsB = humanA || !humanB || SpawningSystem.CurrentSlotForTeam(TeamID.B, w, disconnectedMask) == slot;
            if (fitsA && fitsB)
            {
                wave.WaveIndex = w;
                em.SetComponentData(ent, wave);
                return;
            }
        }
    }

    /// <summary>
    /// Hold the start countdown: top the shared 5-second window back up
    /// to full. No-op before races are chosen or when already full.
    /// </summary>
    public static void HoldCountdown()
    {
        if (!Setup(out var em) || phaseQuery.IsEmptyIgnoreFilter) return;
        var ent = phaseQuery.GetSingletonEntity();
        var phase = em.GetComponentData<MatchPhase>(ent);
        // 300 ticks is the full countdown window that this method restores.
        if (!phase.RacesChosen || phase.StartCountdownTicks >= MatchPhase.CountdownTicks)
            return;
        phase.StartCountdownTicks = MatchPhase.CountdownTicks;
        em.SetComponentData(ent, phase);
    }

    public static bool RacesChosen()
    {
        if (!Setup(out var em) || phaseQuery.IsEmptyIgnoreFilter) return false;
        return phaseQuery.GetSingleton<MatchPhase>().RacesChosen;
    }

    public static bool Running()
    {
        if (!Setup(out var em) || phaseQuery.IsEmptyIgnoreFilter) return false;
        return phaseQuery.GetSingleton<MatchPhase>().Running;
    }

    /// <summary>
    /// Restore every base to full health and shields, undo `FallenBase`
    /// and show its tree again, rewind each team's objective chain to its
    /// first objective, and clear a finished match's result.
    /// </summary>
    public static void RestoreBases()
    {
        if (!Setup(out var em) || baseQuery.IsEmptyIgnoreFilter) return;
        using (var bases = baseQuery.ToEntityArray(Allocator.Temp))
        {
            foreach (var e in bases)
            {
                var health = em.GetComponentData<UnitHealth>(e);
                health.Current = health.Max;
                health.ShieldCurrent = health.ShieldMax;
                health.IsDead = false;
                em.SetComponentData(e, health);
                if (em.HasComponent<FallenBase>(e))
                {
                    em.RemoveComponent<FallenBase>(e);
                    // The tree is re-shown only for bases that had fallen; bases that are merely
                    // damaged are just healed.
                    ShowTree(em, e);
                }
            }
        }
        if (!progressQuery.IsEmptyIgnoreFilter && !teamZoneQuery.IsEmptyIgnoreFilter)
        {
            var pe = progressQuery.GetSingletonEntity();
            var prog = em.GetComponentData<ObjectiveProgress>(pe);
            using var zones = teamZoneQuery.ToComponentDataArray<TeamZoneConfig>(Allocator.Temp);
            foreach (var tz in zones)
            {
                // A zone with no first objective leaves that team's current objective as it is.
                // Any zone not on Team A is treated as Team B.
                if (tz.FirstObjective == Entity.Null) continue;
                if (tz.Team == TeamID.A) prog.CurrentForTeamA = tz.FirstObjective;
                else prog.CurrentForTeamB = tz.FirstObjective;
            }
            em.SetComponentData(pe, prog);
        }
        if (!matchQuery.IsEmptyIgnoreFilter)
        {
            var me = matchQuery.GetSingletonEntity();
            var match = em.GetComponentData<MatchState>(me);
            if (match.MatchOver)
            {
                match.MatchOver = false;
                // When the result is cleared, Winner goes back to TeamID.A as a neutral value,
                // since MatchOver is false.
                match.Winner = TeamID.A;
                match.Forfeit = false;
                em.SetComponentData(me, match);
            }
        }
    }

    /// <summary>
    /// Re-enable every renderer under a base root.
    /// </summary>
    static void ShowTree(EntityManager em, Entity root)
    {
        // A depth-first walk over Child buffers using an explicit stack, so deep hierarchies don't
        // recurse.
        var stack = new System.Collections.Generic.List<Entity> { root };
        while (stack.Count > 0)
        {
            var e = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            if (em.HasComponent<DisableRendering>(e))
                em.RemoveComponent<DisableRendering>(e);
            if (em.HasBuffer<Child>(e))
            {
                var children = em.GetBuffer<Child>(e, false);
                for (int i = 0; i < children.Length; i++)
                    stack.Add(children[i].Value);
            }
        }
    }

    /// <summary>
    /// Sum of the alive, non-summoned units' catalog costs per seat,
    /// computed fresh from ECS. Zeroes `perSeat` first; the caller owns
    /// the buffer.
    /// </summary>
    public static void AliveValue(float[] perSeat)
    {
        // The array is zeroed before any early return, so callers never read stale totals.
        for (int i = 0; i < perSeat.Length; i++) perSeat[i] = 0f;
        if (!Setup(out var em) || catalogQuery.IsEmptyIgnoreFilter) return;
        var cat = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true);
        using var own = ownedQuery.ToComponentDataArray<UnitOwner>(Allocator.Temp);
        using var ty = ownedQuery.ToComponentDataArray<UnitTypeId>(Allocator.Temp);
        using var hp = ownedQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp);
        for (int i = 0; i < own.Length; i++)
        {
            // Dead and summoned units are skipped, and so are slots or types outside the array or
            // catalog.
            if (hp[i].IsDead || own[i].Summoned) continue;
            if (own[i].Slot >= perSeat.Length) continue;
            if (ty[i].Value >= cat.Length) continue;
            perSeat[own[i].Slot] += cat[ty[i].Value].Cost.ToFloat();
        }
    }
}
