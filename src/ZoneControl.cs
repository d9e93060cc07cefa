using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// Zone ownership along the strip between the two bases: ZoneCount zones,
/// the two centre zones worth CenterZoneShare, the others OuterZoneShare.
/// </summary>
public struct ZoneControl : IComponentData, IQueryTypeParameter 
{
    public const int ZoneCount = 10;
    public const float CenterZoneShare = 0.4f;
    public const float OuterZoneShare = 0.2f;

    /// <summary>False only when Edges has not been set up yet.</summary>
    public bool Initialized;

    /// <summary>Zone boundaries.</summary>
    public FixedList128Bytes<fp> Edges;

    /// <summary>Zones 0..ZonesOwnedByA-1 belong to side A; side B owns the rest.</summary>
    public int ZonesOwnedByA;

    public FixedList128Bytes<fp> Bank;
    public const float BankFraction = 0.5f;
    public const float MiniBaseKillBonus = 180f;

    public const float BaseInset = 2f;

    public const int EndWeight = 2;
    public const int WeightStep = 1;

    public static fp ShareOfZone(int zone)
    {
        // Zones 4 and 5 are the centre pair when ZoneCount is 10; the check is hard-coded and does
        // not track ZoneCount.
        if (zone == 4 || zone == 5)
            return fp.FromFloat(CenterZoneShare);
        else
            return fp.FromFloat(OuterZoneShare);

    }

    /// <summary>
    /// Bank income factor from the zones-past-halfway count (ZonesPastHalf):
    /// zone 1 pays CenterZoneShare, each later zone pays OuterZoneShare.
    /// </summary>
    public static float IncomeFactor(int zonesPastHalf)
    {
        // For example, 3 zones past half gives 0.4 + 0.2 * 2 = 0.8.
        return zonesPastHalf <= 0
            ? 0f
            : CenterZoneShare + (OuterZoneShare * (zonesPastHalf - 1));
    }
    public static bool EarnsForOwner(int zonesOwnedByA, int zone)
    {
        // A zone earns when it sits on the other side's half of the strip: A holding zone 5+, or B
        // holding zones 0-4.
        return zone >= zonesOwnedByA && zone < ZoneCount / 2
               || zone < zonesOwnedByA && zone >= ZoneCount / 2;
    }

    public static int ZoneWeight(int zone)
    {
        // The distance to the nearer end runs 0-4, so weights go from 2 at either end up to 6 at
        // zones 4 and 5.
        int fromEdge = zone < (ZoneCount - 1) - zone ? zone : (ZoneCount - 1) - zone;
        return EndWeight + fromEdge;
    }

    /// <summary>Owned zones beyond the halfway point of the strip.</summary>
    public static int ZonesPastHalf(int owned)
    {
        return owned <= ZoneCount / 2 ? 0 : owned - ZoneCount / 2;
    }
}
