using Unity.Entities;

public static class DebuffSources
{
    /// <summary>
    /// Unit type plus one behind a debuff id, 0 when unknown. Non-negative ids index
    /// the upgrade list; negative ids are looked up in the sources, sorted by DebuffId.
    /// </summary>
    public static byte Find(
        DynamicBuffer<DebuffSource> sources,
        DynamicBuffer<UnitUpgradeDef> upgrades,
        int debuffId)
    {
        if (debuffId >= 0)
        {
            if (debuffId >= upgrades.Length)
            {
                return 0;
            }

            // The result is offset by one so that 0 can mean unknown; unit type 255 would wrap to
            // 0.
            return (byte)(upgrades[debuffId].UnitType + 1);
        }

        // The binary search needs sources sorted ascending by DebuffId; with unsorted entries a
        // match can be missed and 0 returned.
        int low = 0;
        int high = sources.Length - 1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            int id = sources[mid].DebuffId;
            if (id == debuffId)
            {
                return (byte)(sources[mid].UnitType + 1);
            }

            if (id < debuffId)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return 0;
    }
}
