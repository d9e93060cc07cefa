using Unity.Collections;
using Unity.Entities;

// Which units a roll may pick for each race: the race's own units, and the shared ones (Race 0) only for a
// race that owns no units of its own. Spawn-only units are never picked.
public static class RaceRoster
{
    /// <summary>
    /// Out-of-range unit types are refused rather than throwing.
    /// </summary>
    public static bool IsUnitAllowed(DynamicBuffer<UnitCatalogEntry> catalog, int unitType, byte race)
    {
        if (unitType < 0 || unitType >= catalog.Length) return false;
        UnitCatalogEntry entry = catalog[unitType];
        if (entry.SpawnOnly) return false;
        if (entry.Race == race) return true;
        if (entry.Race != 0) return false;
        // A shared unit is allowed only as a fallback for a race with no units of its own.
        return !RaceHasOwnUnits(catalog, race);
    }

    public static bool RaceHasOwnUnits(DynamicBuffer<UnitCatalogEntry> catalog, byte race)
    {
        // Race 0 counts as owning units, so it never takes the fallback path.
        if (race == 0) return true;
        for (int i = 0; i < catalog.Length; i++)
            if (catalog[i].Race == race && !catalog[i].SpawnOnly) return true;
        return false;
    }
}
