using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// The tug of war over the lane between the main bases: ZoneControl's zone edges, which side holds
/// how many zones, and the zone banks paid to a team that takes a zone back.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(FlowFieldMovementSystem))]
[UpdateBefore(typeof(EconomySystem))]
[BurstCompile]
public partial struct TugOfWarSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        state.EntityManager.CreateSingleton(new ZoneControl { ZonesOwnedByA = 5 });
    }

    /// <summary>
    /// Lays the zone edges between the main bases once they exist, then each running step: a team
    /// takes the next zone past its front when one of its units stands in it, no enemy unit does
    /// and no living enemy mini-base holds it (and collects that zone's bank); every zone that
    /// earns for its owner fills its bank for the other team to reclaim.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        Entity zoneEntity = SystemAPI.GetSingletonEntity<ZoneControl>();
        ZoneControl zc = SystemAPI.GetComponent<ZoneControl>(zoneEntity);
        if (!zc.Initialized)
        {
            if (!TryLayEdges(ref state, ref zc)) return;
            SystemAPI.SetComponent(zoneEntity, zc);
        }
        // Fronts and banks move with the wave timer, after the opening countdown.
        if (SystemAPI.TryGetSingleton(out MatchPhase phase) && !phase.Running) return;

        // Bit z of a mask stands for zone z.
        int aIn = 0, bIn = 0, aHold = 0, bHold = 0;
        foreach (var (team, position, health) in
                 SystemAPI.Query<RefRO<UnitTeam>, RefRO<SimPosition>, RefRO<UnitHealth>>()
                     .WithNone<Objective, Untargetable>())
        {
            if (health.ValueRO.IsDead) continue;
            int zone = ZoneOfStrict(zc, position.ValueRO.Value.x);
            if (zone < 0) continue;
            if (team.ValueRO.Id == TeamID.A) aIn |= 1 << zone; else bIn |= 1 << zone;
        }
        foreach (var (objective, team, position, health) in
                 SystemAPI.Query<RefRO<Objective>, RefRO<UnitTeam>, RefRO<SimPosition>, RefRO<UnitHealth>>())
        {
            if (objective.ValueRO.IsMainBase || health.ValueRO.IsDead) continue;
            int zone = ZoneOfStrict(zc, position.ValueRO.Value.x);
            if (zone < 0) continue;
            if (team.ValueRO.Id == TeamID.A) aHold |= 1 << zone; else bHold |= 1 << zone;
        }

        // A's next zone is the first one B owns; B's is the last one A owns.
        int owned = zc.ZonesOwnedByA;
        int aNext = owned, bNext = owned - 1;
        bool aTakes = aNext < ZoneControl.ZoneCount && (aIn & (1 << aNext)) != 0
                      && (bIn & (1 << aNext)) == 0 && (bHold & (1 << aNext)) == 0;
        bool bTakes = bNext >= 0 && (bIn & (1 << bNext)) != 0
                      && (aIn & (1 << bNext)) == 0 && (aHold & (1 << bNext)) == 0;
        // Both sides crossing the front in the same step leaves the line where it is.
        if (aTakes && !bTakes)
        {
            zc.ZonesOwnedByA = owned + 1;
            PayBank(ref state, ref zc, aNext, TeamID.A);
            UnityEngine.Debug.Log($"[TugOfWarSystem] Team A takes zone {aNext} (A holds {zc.ZonesOwnedByA}/{ZoneControl.ZoneCount})");
        }
        else if (bTakes && !aTakes)
        {
            zc.ZonesOwnedByA = owned - 1;
            PayBank(ref state, ref zc, bNext, TeamID.B);
            UnityEngine.Debug.Log($"[TugOfWarSystem] Team B takes zone {bNext} (A holds {zc.ZonesOwnedByA}/{ZoneControl.ZoneCount})");
        }

        // Banks: a zone earning for its owner banks BankFraction of its pay for the other side.
        if (SystemAPI.TryGetSingleton(out EconomyConfig config) && !config.NoZoneBonus)
        {
            fp perStep = fp.FromFloat(ZoneControl.BankFraction) * config.IncomeGain1;
            for (int zone = 0; zone < ZoneControl.ZoneCount; zone++)
            {
                if (!ZoneControl.EarnsForOwner(zc.ZonesOwnedByA, zone)) continue;
                zc.Bank[zone] = zc.Bank[zone] + ZoneControl.ShareOfZone(zone) * perStep * SimulationConstants.FixedDeltaTime;
            }
        }

        SystemAPI.SetComponent(zoneEntity, zc);
    }

    /// <summary>
    /// Splits the lane between the two main bases (inset BaseInset from each) into ZoneCount zones,
    /// each as wide as its ZoneWeight: narrow at the ends, widest in the middle. Edge 0 is on team
    /// A's side. False until both main bases exist.
    /// </summary>
    bool TryLayEdges(ref SystemState state, ref ZoneControl zc)
    {
        bool haveA = false, haveB = false;
        fp baseA = fp.zero, baseB = fp.zero;
        foreach (var (objective, team, position) in
                 SystemAPI.Query<RefRO<Objective>, RefRO<UnitTeam>, RefRO<SimPosition>>().WithAll<BaseTag>())
        {
            if (!objective.ValueRO.IsMainBase) continue;
            if (team.ValueRO.Id == TeamID.A && !haveA) { baseA = position.ValueRO.Value.x; haveA = true; }
            else if (team.ValueRO.Id == TeamID.B && !haveB) { baseB = position.ValueRO.Value.x; haveB = true; }
        }
        if (!haveA || !haveB || baseA == baseB) return false;

        fp inset = fp.FromFloat(ZoneControl.BaseInset);
        fp start = baseB > baseA ? baseA + inset : baseA - inset;
        fp end = baseB > baseA ? baseB - inset : baseB + inset;
        int totalWeight = 0;
        for (int zone = 0; zone < ZoneControl.ZoneCount; zone++) totalWeight += ZoneControl.ZoneWeight(zone);

        zc.Edges.Clear();
        zc.Bank.Clear();
        int weightSoFar = 0;
        zc.Edges.Add(start);
        for (int zone = 0; zone < ZoneControl.ZoneCount; zone++)
        {
            weightSoFar += ZoneControl.ZoneWeight(zone);
            zc.Edges.Add(zone == ZoneControl.ZoneCount - 1
                ? end
                : start + (end - start) * (fp.FromFloat(weightSoFar) / fp.FromFloat(totalWeight)));
            zc.Bank.Add(fp.zero);
        }
        zc.Initialized = true;
        UnityEngine.Debug.Log($"[TugOfWarSystem] zones laid from x={start.ToFloat():0.##} to x={end.ToFloat():0.##}");
        return true;
    }

    void PayBank(ref SystemState state, ref ZoneControl zc, int zone, TeamID taker)
    {
        if (zc.Bank.Length != ZoneControl.ZoneCount || zone < 0 || zone >= ZoneControl.ZoneCount) return;
        fp amt = zc.Bank[zone];
        // Zeroing only after a positive amount means empty banks cost no buffer lookup.
        if (amt.Raw <= 0) return;
        zc.Bank[zone] = fp.zero;

        var econ = SystemAPI.GetSingletonBuffer<PlayerEconomy>();
        for (int i = 0; i < econ.Length; i++)
            if ((byte)(i < 3 ? TeamID.A : TeamID.B) == (byte)taker)
            {
                var p = econ[i]; p.Currency += amt; econ[i] = p;
            }
    }

    public static int ZoneOf(ZoneControl zc, fp x)
    {
        // Edges holds ZoneCount+1 boundaries; lane direction comes from comparing the last edge
        // with the first, so the same scan serves both lane orientations.
        bool ltr = zc.Edges[ZoneControl.ZoneCount] > zc.Edges[0];
        for (int z = 0; z < ZoneControl.ZoneCount - 1; z++)
        {
            fp e = zc.Edges[z + 1];
            if (ltr ? x < e : x > e) return z;
        }
        // Positions past every inner edge, including beyond the lane end, fall into the last zone.
        return ZoneControl.ZoneCount - 1;
    }

    public static int ZoneOfStrict(ZoneControl zc, fp x)
    {
        bool ltr = zc.Edges[ZoneControl.ZoneCount] > zc.Edges[0];
        fp lo = zc.Edges[0], hi = zc.Edges[ZoneControl.ZoneCount];
        // Returns -1 when x lies outside the lane span for either direction; edges themselves
        // count as inside.
        if (ltr ? (x < lo || x > hi) : (x > lo || x < hi)) return -1;
        return ZoneOf(zc, x);
    }
}
