using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

// Formation placement, the economy and tier boards, and upgrade shopping.
public partial class VersusAiBrain {

    // The lanes nearest the middle of the line, up to `formationLanes` (`formCenter`), and the
    // same lanes with even distances from the middle first, then odd ones (`formGapped`).
    void FormLaneOrders(int lanes) {
        int want = t.formationLanes >= 1f ? Mathf.Min(lanes, Mathf.RoundToInt(t.formationLanes)) : lanes;
        // The cache key packs lane count and wanted width as lanes*1000+want, so it stays unique
        // while want stays below 1000; for 7 lanes and 5 wanted the key is 7005.
        if (formLanes == lanes * 1000 + want) return;
        formLanes = lanes * 1000 + want;
        formCenter.Clear();
        formGapped.Clear();
        int middle = lanes / 2;
        for (int r = 0; r < lanes * 2 && formCenter.Count < want; r++) {
            // r = 0,1,2,3,4 gives offsets 0,+1,-1,+2,-2, so with middle 3 the lanes come as
            // 3,4,2,5,1; out-of-range lanes are skipped and the loop runs to lanes*2 so an even
            // lane count still fills.
            int lane = middle + (r + 1) / 2 * ((r & 1) == 1 ? 1 : -1);
            if (lane >= 0 && lane < lanes) formCenter.Add(lane);
        }
        // Even distances come first so the front line stands on every other lane before the gaps
        // are filled; with middle 3, formCenter 3,4,2,5,1 gives formGapped 3,5,1,4,2.
        foreach (int lane in formCenter) if (Mathf.Abs(lane - middle) % 2 == 0) formGapped.Add(lane);
        foreach (int lane in formCenter) if (Mathf.Abs(lane - middle) % 2 == 1) formGapped.Add(lane);
    }

    int FormGroup(byte u) {
        // The front line comes first.
        if (frontLine[u]) return 0;
        // A table role of zero or more overrides the unit's own role; a negative table role falls
        // back to it.
        int role = tableRole[u] >= 0 ? tableRole[u] : this.role[u];
        // Support: healers are group 1, other support group 2.
        if (role == Healer) return !(subRole[u] ?? "").Contains("Heals") && ((subRole[u] ?? "") != "" || !hasHeal[u]) ? 2 : 1;
        if (role == Controller) return 3;
        // Everything else, split by range in BuildFormation.
        return 4;
    }

    // Lays out every kind's formation cells for `counts` plus one more of `extraUnit`:
    // the front line on the gapped lanes, then groups 1..3 behind it, then the rest by range.
    void BuildFormation(int[] counts, int extraUnit, Unity.Mathematics.int2 grid) {
        // The cell lists are reused and only rebuilt when the catalog length changes, so callers
        // read formationCells after every build.
        if (formationCells == null || formationCells.Length != catalogLength) {
            formationCells = new List<Unity.Mathematics.int2>[catalogLength];
            for (int i = 0; i < catalogLength; i++) formationCells[i] = new List<Unity.Mathematics.int2>();
        } else {
            for (int i = 0; i < catalogLength; i++) formationCells[i].Clear();
        }
        FormLaneOrders(grid.y);
        // Seven slots: 0 is the front line, 1..3 are support and role 3, 4..6 are short, middle
        // and long range; back-line kinds always land in 6.
        var byGroup = new List<byte>[7];
        for (int i = 0; i < byGroup.Length; i++) byGroup[i] = new List<byte>();
        foreach (byte u in pool) {
            // The extra unit is counted here as one more, so a kind being placed for the first
            // time still gets cells.
            if (counts[u] + (u == extraUnit ? 1 : 0) <= 0) continue;
            int g = backLine[u] ? 6 : FormGroup(u);
            // The rest, by range: short, middle, long.
            if (g == 4) g = ranges[u] <= 4f ? 4 : ranges[u] <= 9f ? 5 : 6;
            byGroup[g].Add(u);
        }
        // Higher tier first, then lower kind index, so the order is stable across builds.
        Comparison<byte> byTier = (a, b) => {
            int c = tierOf[b].CompareTo(tierOf[a]);
            return c == 0 ? a.CompareTo(b) : c;
        };
        // Within a tier the shorter range stands nearer the front.
        Comparison<byte> byRange = (a, b) => {
            int c = tierOf[b].CompareTo(tierOf[a]);
            if (c != 0) return c;
            c = ranges[a].CompareTo(ranges[b]);
            return c == 0 ? a.CompareTo(b) : c;
        };
        int nextRow = 0;
        byGroup[0].Sort(byTier);
        FillRun(byGroup[0], formGapped, counts, extraUnit, grid, ref nextRow);
        var behind = new List<byte>();
        for (int g = 1; g <= 3; g++) { byGroup[g].Sort(byTier); behind.AddRange(byGroup[g]); }
        FillRun(behind, formGapped, counts, extraUnit, grid, ref nextRow);
        // The rest stand on the `formationLanes` lanes, shortest range first.
        for (int g = 4; g <= 6; g++) {
            byGroup[g].Sort(byRange);
            FillRun(byGroup[g], formCenter, counts, extraUnit, grid, ref nextRow);
        }
    }

    // Units take consecutive rows from `nextRow` on, and within a row they take the
    // lanes one at a time in `order`, so spares add depth instead of width.
    void FillRun(List<byte> units, List<int> order, int[] counts, int extraUnit, Unity.Mathematics.int2 grid, ref int nextRow) {
        int col = 0, width = order.Count;
        if (width == 0) return;
        foreach (byte u in units) {
            int n = counts[u] + (u == extraUnit ? 1 : 0);
            for (int k = 0; k < n; k++) {
                // col keeps running across kinds, so the next kind continues on the same row where
                // the last one stopped.
                int row = nextRow + col / width;
                // Cells past the last column are dropped, so a crowded formation simply gives some
                // markers no cell.
                if (row < grid.x) {
                    // Team 0 faces the other way, so its front row is the highest column index;
                    // with grid.x 8, row 0 maps to column 7.
                    int fore = (byte)team == 0 ? grid.x - 1 - row : row;
                    formationCells[u].Add(new Unity.Mathematics.int2(fore, order[col % width]));
                }
                col++;
            }
        }
        // Rounds up to whole rows: 5 units on 3 lanes take 2 rows, so the next run starts on a
        // fresh row.
        nextRow += (col + width - 1) / width;
    }

    // True while a cell given away by a recent move is still reserved.
    bool FormReservedCell(int idx) {
        // A cell is held until lastRel reaches the stored tick; cells never reserved are free.
        return formReserved.TryGetValue(idx, out int until) && lastRel < until;
    }

    void FormReserve(Unity.Mathematics.int2 c, Unity.Mathematics.int2 grid) {
        // The key uses the same x + y*grid.x indexing as occupied, and holds the cell for 120
        // ticks.
        formReserved[c.x + c.y * grid.x] = lastRel + 120;
    }

    int MarkerIndexAt(Unity.Mathematics.int2 cell) {
        if (formMarkers == null) return -1;
        for (int i = 0; i < formMarkers.Count; i++)
            if (formMarkers[i].cell.x == cell.x && formMarkers[i].cell.y == cell.y) return i;
        return -1;
    }

    // The first free cell of the kind's formation; failing that, a cell held by a marker of
    // another kind, which is moved to a free cell of its own kind's formation (or, when there
    // is none, to the first free cell from the front, middle lanes first). Returns false when
    // there is no cell for `unit`.
    bool FormationCell(byte unit, Unity.Mathematics.int2 grid, bool[] occupied, int[] counts, out Unity.Mathematics.int2 cell) {
        cell = default;
        formSwapPending = false;
        // Kinds outside the catalog have no formation lists.
        if (unit >= catalogLength) return false;
        // Built with one more of `unit`, so its list already includes the cell the new marker
        // would take.
        BuildFormation(counts, unit, grid);
        int swap = -1;
        var swapCell = default(Unity.Mathematics.int2);  // the cell the other marker holds
        var swapDest = default(Unity.Mathematics.int2);   // where the other marker goes
        bool swapKnown = false;
        foreach (var c in formationCells[unit]) {
            // The first free, unreserved cell wins outright; no marker needs to move.
            if (!occupied[c.x + c.y * grid.x] && !FormReservedCell(c.x + c.y * grid.x)) { cell = c; return true; }
            int idx = MarkerIndexAt(c);
            // Empty cells, our own kind and kinds outside the catalog cannot be displaced.
            if (idx < 0 || formMarkers[idx].unit == unit || formMarkers[idx].unit >= catalogLength) continue;
            bool known = false;
            var otherCell = default(Unity.Mathematics.int2);
            // Reserved cells were just traded in a move, so they are not taken back this soon.
            if (!FormReservedCell(c.x + c.y * grid.x)) {
                foreach (var o in formationCells[formMarkers[idx].unit])
                    if (!occupied[o.x + o.y * grid.x] && !FormReservedCell(o.x + o.y * grid.x)) { otherCell = o; known = true; break; }
                // Prefer a swap whose `otherCell` is a free cell of the displaced kind's
                // formation; otherwise keep scanning so a later one can win.
                if (swap < 0 || (known && !swapKnown)) { swap = idx; swapCell = c; swapDest = otherCell; swapKnown = known; if (known) break; }
            }
        }
        // No free cell and no displaceable marker means there is nowhere for the new unit.
        if (swap < 0) return false;
        if (!swapKnown) {
            bool placed = false;
            // The fallback scans columns from the front, and within each column the lanes in
            // formCenter order.
            for (int col = 0; col < grid.x && !placed; col++) {
                int fore = (byte)team == 0 ? grid.x - 1 - col : col;
                foreach (int lane in formCenter) {
                    if (!occupied[fore + lane * grid.x] && !FormReservedCell(fore + lane * grid.x)) {
                        swapDest = new Unity.Mathematics.int2(fore, lane);
                        placed = true;
                        break;
                    }
                }
            }
            if (!placed) return false;
        }
        // formSwapFrom/formSwapTo let the caller issue the move that shoves the other marker
        // before placing on `cell`.
        formSwapPending = true;
        formSwapFrom = swapDest;   // (where the shoved one's move sends it)
        formSwapTo = swapCell;    // (the cell it leaves)
        // MarkerInfo is copied out, changed and written back, so the list entry sees the new cell.
        var mine = formMarkers[swap];
        mine.cell = swapDest;
        formMarkers[swap] = mine;
        // The new unit's cell is the one the swap sets up for the displaced marker.
        cell = swapDest;
        return true;
    }

    // Every FormReviewTicks: moves markers standing outside their kind's formation onto a free
    // cell of it, or swaps them with a marker of another kind that has not moved this pass.
    // At most FormMovesPerReview moves a pass.
    void ReviewFormationRules(List<MarkerInfo> myMarkers, Unity.Mathematics.int2 grid, bool[] occupied, int rel, List<InputCommand> output) {
        // Runs at most once per FormReviewTicks; other calls return at once.
        if (rel < nextMoveRel) return;
        nextMoveRel = rel + FormReviewTicks;
        var counts = new int[catalogLength];
        foreach (var m in myMarkers) if (m.unit < catalogLength) counts[m.unit]++;
        // Built with no extra unit, from the markers we actually have.
        BuildFormation(counts, -1, grid);
        int n = grid.x * grid.y;
        var ruled = new int[n];
        var atCell = new int[n];  // a marker index, -1 for a cell none of ours stands on
        for (int i = 0; i < n; i++) { ruled[i] = -1; atCell[i] = -1; }
        // Where formation lists overlap the later kind owns the cell in `ruled`.
        for (int u = 0; u < catalogLength; u++) foreach (var c in formationCells[u]) ruled[c.x + c.y * grid.x] = u;
        var at = new Unity.Mathematics.int2[myMarkers.Count];
        var moved = new bool[myMarkers.Count];
        // at/atCell track positions through this pass, so later moves see earlier ones.
        for (int i = 0; i < myMarkers.Count; i++) { at[i] = myMarkers[i].cell; atCell[at[i].x + at[i].y * grid.x] = i; }
        int sent = 0;
        // Markers past the move cap wait for the next review.
        for (int i = 0; i < myMarkers.Count && sent < FormMovesPerReview; i++) {
            var mine = myMarkers[i];
            if (mine.unit >= catalogLength || moved[i]) continue;
            int meIdx = at[i].x + at[i].y * grid.x;
            // A marker on any cell ruled for its kind stays, even if it is not its kind's first
            // cell.
            if (ruled[meIdx] == mine.unit) continue;       // in the right place already
            foreach (var c in formationCells[mine.unit]) {
                int k = c.x + c.y * grid.x;
                int holder = atCell[k];
                // Swap only with a marker of another kind that has not moved this pass.
                if (holder >= 0 && (moved[holder] || myMarkers[holder].unit == mine.unit)) continue;
                if (holder < 0 && occupied[k]) continue;   // taken by something that is not ours
                output.Add(new InputCommand {
                    Team = team, Type = CommandType.MoveMarker,
                    TargetMarkerId = at[i],
                    ParamA = c.y << 16 | c.x,
                });
                // Both ends are reserved so FormationCell does not undo this move for 120 ticks.
                FormReserve(at[i], grid);
                FormReserve(c, grid);
                atCell[meIdx] = holder;                     // vacated (-1), or the swapped marker's cell
                if (holder >= 0) { at[holder] = at[i]; moved[holder] = true; }
                atCell[k] = i; at[i] = c; moved[i] = true;
                // These writes change the caller's occupied array too; it is only accurate for
                // this pass.
                occupied[meIdx] = holder >= 0;              // for the rest of this pass only
                occupied[k] = true;
                sent++;
                break;
            }
        }
        if (sent > 0) Note("Formation: moved " + sent + " unit marker(s) to the cells the formation rules give their kind");
        // In batch mode only, the formation is logged every 3600 ticks.
        if (UnityEngine.Application.isBatchMode && rel >= nextFormDumpRel) {
            // 60*60 ticks between dumps.
            nextFormDumpRel = rel + 60 * 60;
            UnityEngine.Debug.Log(FormationDump(myMarkers, at, grid, rel, sent));
        }
    }

    // ---- economy and tier zones

    // The first empty cell of our economy board. Returns false when there is none.
    bool TryMiner(List<InputCommand> output) {
        using var entities = econZoneQuery.ToEntityArray(Allocator.Temp);
        using var zones = econZoneQuery.ToComponentDataArray<EconomyZone>(Allocator.Temp);
        for (int i = 0; i < zones.Length; i++) {
            // Only our own team's and slot's board is read.
            if (zones[i].Team != team || zones[i].PlayerSlot != slot) continue;
            var cells = em.GetBuffer<OccupiedCell>(entities[i], true);
            for (int c = 0; c < cells.Length; c++)
                if (!cells[c].Value) {
                    output.Add(new InputCommand {
                        Team = team, Type = CommandType.BuildEconomyUpgrade,
                        TargetMarkerId = new Unity.Mathematics.int2(c % zones[i].GridSize.x, c / zones[i].GridSize.x),
                    });
                    return true;
                }
        }
        return false;
    }

    // Same, on the tier board.
    bool TryTier(List<InputCommand> output) {
        using var entities = tierZoneQuery.ToEntityArray(Allocator.Temp);
        using var zones = tierZoneQuery.ToComponentDataArray<TierZone>(Allocator.Temp);
        for (int i = 0; i < zones.Length; i++) {
            if (zones[i].Team != team || zones[i].PlayerSlot != slot) continue;
            var cells = em.GetBuffer<OccupiedCell>(entities[i], true);
            for (int c = 0; c < cells.Length; c++)
                if (!cells[c].Value) {
                    output.Add(new InputCommand {
                        Team = team, Type = CommandType.BuildTierUpgrade,
                        TargetMarkerId = new Unity.Mathematics.int2(c % zones[i].GridSize.x, c / zones[i].GridSize.x),
                    });
                    return true;
                }
        }
        return false;
    }

    // ---- shopping

    // Whether a flavor's condition holds against the enemy profile. `Always` is not a
    // condition and reads false here.
    bool WhenHolds(FlavorWhen when, Profile p, bool cloakWorks) => when switch {
        FlavorWhen.CloakedEnemy => p.cloakedNow > 0,
        FlavorWhen.NoDetection => cloakWorks,
        FlavorWhen.Shielded => p.conf >= 0.5f && p.shielded > 0.4f,
        FlavorWhen.Unshielded => p.conf >= 0.5f && p.shielded < 0.15f,
        FlavorWhen.Armored => p.conf >= 0.5f && p.armored > 0.4f,
        FlavorWhen.Swarm => p.conf >= 0.5f && p.swarm > 0.4f,
        _ => false,
    };

    bool OwnsAnyFlavor(int unit) {
        foreach (var f in flavors) if (f.unit == unit && HasUpgrade(f.unit, f.index)) return true;
        return false;
    }

    // Buys one flavor: a counter whose condition holds beats the usual one (allowed only
    // while the unit owns no flavor yet), and among equals the unit we field most of wins.
    bool TryFlavor(ref float bank, int[] counts, Profile p, bool cloakWorks, bool usualAllowed, List<InputCommand> output, out bool wasUsual) {
        wasUsual = false;
        int best = -1;
        bool bestCounter = false;
        for (int i = 0; i < flavors.Count; i++) {
            var f = flavors[i];
            // A flavor is skipped unless enough of the unit is fielded, it is not owned yet, and
            // buying it leaves the bank above the reserve plus the margin.
            if (counts[f.unit] < t.flavorMinUnits || HasUpgrade(f.unit, f.index) || bank - f.cost < reserve + t.flavorBankMargin) continue;
            bool counter = f.when != FlavorWhen.Always && WhenHolds(f.when, p, cloakWorks);
            bool usual = f.when == FlavorWhen.Always && !OwnsAnyFlavor(f.unit) && usualAllowed;
            if (!counter && !usual) continue;
            // A counter beats a usual pick; among the same kind of pick, the unit with more
            // markers wins, and ties keep the earlier flavor.
            if (best < 0 || (counter && !bestCounter) || (counter == bestCounter && counts[f.unit] > counts[flavors[best].unit])) {
                best = i;
                bestCounter = counter;
            }
        }
        if (best < 0) return false;
        BuyUpgrade(flavors[best].unit, flavors[best].index, flavors[best].cost, ref bank, output);
        Note("Bought the flavor " + flavors[best].upgradeName + " for " + names[flavors[best].unit] + " (" + WhenText(flavors[best].when) + ")");
        // The caller learns whether the buy used the usual-flavor allowance.
        wasUsual = !bestCounter;
        return true;
    }

    // Per unit: the owned flavor whose condition holds, else the owned usual one, else any
    // owned one; its markers are switched to it, at most six switches a call, and at most two
    // markers on the cloak counter.
    void SetFlavorChoices(List<MarkerInfo> myMarkers, Profile p, bool cloakWorks, List<InputCommand> output) {
        int budget = 6;
        var done = new HashSet<int>();
        foreach (var f in flavors) {
            // Each unit is handled once, however many flavors it has.
            if (!done.Add(f.unit)) continue;
            FlavorPick? chosen = null;
            foreach (var g in flavors) if (g.unit == f.unit && HasUpgrade(g.unit, g.index) && g.when != FlavorWhen.Always && WhenHolds(g.when, p, cloakWorks)) { chosen = g; break; }
            if (chosen == null) foreach (var g in flavors) if (g.unit == f.unit && HasUpgrade(g.unit, g.index) && g.when == FlavorWhen.Always) { chosen = g; break; }
            if (chosen == null) foreach (var g in flavors) if (g.unit == f.unit && HasUpgrade(g.unit, g.index)) { chosen = g; break; }
            if (chosen == null) continue;
            var wantAbility = chosen.Value.index;
            // Only the cloak counter is capped, at two markers holding it; other choices have no
            // cap.
            int startAbility = chosen.Value.when == FlavorWhen.CloakedEnemy ? 2 : int.MaxValue;
            int have = 0, changed = 0;
            foreach (var m in myMarkers) if (m.unit == f.unit && m.choice == wantAbility) have++;
            foreach (var m in myMarkers) {
                // Skipped markers do not stop the loop, so budget is only spent on real switches.
                if (budget <= 0 || m.unit != f.unit || m.choice == wantAbility || have >= startAbility) continue;
                output.Add(new InputCommand { Team = team, Type = CommandType.SetMarkerAbility, TargetMarkerId = m.cell, ParamA = wantAbility });
                have++;
                changed++;
                budget--;
            }
            if (changed > 0) Note("Set " + changed + " " + names[f.unit] + " marker(s) to " + chosen.Value.upgradeName + " (" + WhenText(chosen.Value.when) + ")");
        }
    }

    // The next tier of an upgrade group for a unit we field at least two of, most-fielded
    // first, as long as the bank stays above the reserve. One upgrade per call.
    bool TryUpgrade(ref float bank, int[] counts, List<InputCommand> output) {
        if (upgradeDefQuery.IsEmptyIgnoreFilter || ownedQuery.IsEmptyIgnoreFilter) return false;
        var defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), true);
        var owned = em.GetBuffer<PlayerUnitUpgrades>(ownedQuery.GetSingletonEntity(), true);
        var order = new List<byte>(pool);
        // Most-owned first.
        order.Sort((a, b) => counts[b].CompareTo(counts[a]));
        // Groups are tried in this order for each unit.
        int[] groups = { 4, 2, 1 };
        foreach (var unit in order) {
            // The list is sorted by count, so the first unit under two ends the search.
            if (counts[unit] < 2) break;
            // Owned upgrades are stored per seat, catalogLength entries each.
            int baseline = seat * catalogLength + unit;
            if (baseline >= owned.Length) continue;
            uint ownedMask = owned[baseline].OwnedMask;
            foreach (int group in groups) {
                int cur = 0;
                for (int i = 0; i < defs.Length; i++)
                    if (defs[i].UnitType == unit && defs[i].TierGroup == group && (ownedMask & 1u << defs[i].Index) != 0)
                        cur = Mathf.Max(cur, defs[i].TierLevel);
                // The current level is the highest owned tier in the group; zero means none owned.
                if (cur >= maxUpgradeLevel) continue;
                for (int i = 0; i < defs.Length; i++) {
                    if (defs[i].UnitType != unit || defs[i].TierGroup != group || defs[i].TierLevel != cur + 1) continue;
                    float cost = defs[i].Cost.ToFloat();
                    // A next tier the bank cannot afford ends this group only; the next group is
                    // still tried.
                    if (bank - cost < reserve) break;
                    BuyUpgrade(unit, defs[i].Index, cost, ref bank, output);
                    Note("Upgrade: " + defs[i].Name + " for " + names[unit]);
                    return true;
                }
            }
        }
        return false;
    }

    // The value of the enemy's living cloaked units: their costs, plus the cost of every
    // upgrade their owners hold for those kinds.
    float EnemyCloakedValue() {
        float value = 0f;
        var types = new HashSet<int>();
        using (var teams = cloakValueQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (var defense = cloakValueQuery.ToComponentDataArray<UnitDefense>(Allocator.Temp))
        using (var health = cloakValueQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (var typeIds = cloakValueQuery.ToComponentDataArray<UnitTypeId>(Allocator.Temp))
        using (var owner = cloakValueQuery.ToComponentDataArray<UnitOwner>(Allocator.Temp)) {
            for (int i = 0; i < teams.Length; i++) if (teams[i].Id != team && !health[i].IsDead && defense[i].IsCloaked
                && typeIds[i].Value < costs.Length) {
                value += costs[typeIds[i].Value];
                // Keyed by owner slot and kind, so each owner's upgrades for a kind are counted
                // once.
                types.Add(owner[i].Slot * catalogLength + typeIds[i].Value);
            }
        }
        if (types.Count > 0 && !upgradeDefQuery.IsEmptyIgnoreFilter && !ownedQuery.IsEmptyIgnoreFilter) {
            var defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), true);
            var owned = em.GetBuffer<PlayerUnitUpgrades>(ownedQuery.GetSingletonEntity(), true);
            for (int i = 0; i < defs.Length; i++)
                foreach (int type in types)
                    if (type % catalogLength == defs[i].UnitType && type < owned.Length
                        && (owned[type].OwnedMask & 1u << defs[i].Index) != 0) value += defs[i].Cost.ToFloat();
        }
        return value;
    }

    // Whether our seat owns upgrade `index` of `unit`.
    bool HasUpgrade(int unit, int index) {
        if (unit < 0 || index < 0 || ownedQuery.IsEmptyIgnoreFilter) return false;
        var owned = em.GetBuffer<PlayerUnitUpgrades>(ownedQuery.GetSingletonEntity(), true);
        int baseline = seat * catalogLength + unit;
        return baseline < owned.Length && (owned[baseline].OwnedMask & 1u << index) != 0;
    }

    bool ReadZone(out Unity.Mathematics.int2 grid, out bool[] occupied) {
        grid = default; occupied = null;
        using var entities = zoneQuery.ToEntityArray(Allocator.Temp);
        using var zones = zoneQuery.ToComponentDataArray<PlacementZone>(Allocator.Temp);
        // Read the placement grid that belongs to our team and slot, not the first one in the world.
        for (int i = 0; i < zones.Length; i++) {
            if (zones[i].Team != team || zones[i].PlayerSlot != slot) continue;
            var cells = em.GetBuffer<OccupiedCell>(entities[i], true);
            grid = zones[i].GridSize;
            occupied = new bool[cells.Length];
            for (int c = 0; c < cells.Length; c++) occupied[c] = cells[c].Value;
            // The board only counts as read when there is a cell for every grid position.
            return occupied.Length >= grid.x * grid.y;
        }
        return false;
    }
}
