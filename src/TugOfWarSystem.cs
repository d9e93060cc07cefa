using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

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

    void PayBank(ref SystemState state, ref ZoneControl zc, int zone, TeamID taker)
    {
        if (zc.Bank.Length != GameConfig.ZoneCount || zone < 0 || zone >= GameConfig.ZoneCount) return;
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
        bool ltr = zc.Edges[GameConfig.ZoneCount] > zc.Edges[0];
        for (int z = 0; z < GameConfig.ZoneCount - 1; z++)
        {
            fp e = zc.Edges[z + 1];
            if (ltr ? x < e : x > e) return z;
        }
        // Positions past every inner edge, including beyond the lane end, fall into the last zone.
        return GameConfig.ZoneCount - 1;
    }

    public static int ZoneOfStrict(ZoneControl zc, fp x)
    {
        bool ltr = zc.Edges[GameConfig.ZoneCount] > zc.Edges[0];
        fp lo = zc.Edges[0], hi = zc.Edges[GameConfig.ZoneCount];
        // Returns -1 when x lies outside the lane span for either direction; edges themselves
        // count as inside.
        if (ltr ? (x < lo || x > hi) : (x > lo || x < hi)) return -1;
        return ZoneOf(zc, x);
    }
}
