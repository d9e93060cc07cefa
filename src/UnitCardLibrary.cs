/*
 * Looks up unit definitions parsed from text assets in the Resources "Units" folder. It indexes
 * them by display name and by id, both ignoring case. Each map-based lookup calls Load on first
 * use, checking only byName, because Load builds both maps in one pass. Index-based names come
 * instead from the single UnitCatalogEntry buffer in the default ECS world and never touch the
 * maps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class UnitCardLibrary
{
    static Dictionary<string, UnitDefinition> byName;
    static Dictionary<string, UnitDefinition> byId;

    /// Display name for a unit id (what gets shown to players). Falls back to the id itself if unknown.
    public static string NameOf(string id)
    {
        if (byName == null) Load();
        // An unknown id, or a definition with an empty display name, returns the id itself; a null
        // or empty id comes back unchanged.
        return (!string.IsNullOrEmpty(id) && byId.TryGetValue(id, out var def) && !string.IsNullOrEmpty(def.displayName)) ? def.displayName : id;
    }

    /// Display name for a catalog-slot index, or "unit" if the catalog or slot is not available.
    public static string NameOfIndex(byte index)
    {
        var world = Unity.Entities.World.DefaultGameObjectInjectionWorld;
        if (world == null) return "unit";
        var q = world.EntityManager.CreateEntityQuery(typeof(UnitCatalogEntry));
        // Exactly one catalog entity is required: zero or several give the "unit" fallback, as do
        // a missing world and an out-of-range index.
        if (q.CalculateEntityCount() != 1) return "unit";
        var catalog = world.EntityManager.GetBuffer<UnitCatalogEntry>(q.GetSingletonEntity(), true);
        if (index >= catalog.Length) return "unit";
        return catalog[index].DisplayName.ToString();
    }

    /// Identifier for a catalog-slot index; currently the slot's display name.
    public static string IdOfIndex(byte index) => NameOfIndex(index);

    public static UnitDefinition FindById(string id)
    {
        if (byName == null) Load();
        return (string.IsNullOrEmpty(id) || !byId.TryGetValue(id, out var def)) ? null : def;
    }

    public static List<UnitDefinition> All()
    {
        if (byName == null) Load();
        // Returns a fresh copy of the values, so callers may change the list; definitions with an
        // empty id are not in it.
        return new List<UnitDefinition>(byId.Values);
    }

    public static UnitDefinition Find(string displayName)
    {
        if (byName == null) Load();
        return displayName != null && byName.TryGetValue(displayName, out var def) ? def : null;
    }

    public static UpgradeDef FindUpgrade(UnitDefinition unit, string upgradeName)
    {
        if (unit == null || unit.upgrades == null) return null;
        // The first upgrade whose name matches, ignoring case, is returned.
        foreach (var u in unit.upgrades)
            if (string.Equals(u.name, upgradeName, StringComparison.OrdinalIgnoreCase))
                return u;
        return null;
    }

    static void Load()
    {
        byName = new Dictionary<string, UnitDefinition>(StringComparer.OrdinalIgnoreCase);
        byId = new Dictionary<string, UnitDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in Resources.LoadAll<TextAsset>("Units"))
        {
            if (UnitDefinitionLoader.TryParse(asset, out var def))
            {
                // A repeated name or id overwrites the earlier entry, so the last asset parsed
                // with that key wins; assets that fail to parse are skipped.
                if (!string.IsNullOrEmpty(def.displayName)) byName[def.displayName] = def;
                if (!string.IsNullOrEmpty(def.id)) byId[def.id] = def;
            }
        }
    }
}
