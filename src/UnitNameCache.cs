using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Display names out of the unit catalogue. Each name is read once and kept as a
/// managed string; the cache starts over when the catalogue's length changes.
/// </summary>
public static class UnitNameCache
{
    static string[] names;

    public static string Of(NativeArray<UnitCatalogEntry> catalog, int index)
    {
        if (index < 0 || index >= catalog.Length) return null;
        // The array is rebuilt only when the length changes. A catalogue of the same length whose
        // names changed keeps returning the old names.
        if (names == null || names.Length != catalog.Length) names = new string[catalog.Length];
        return names[index] ??= catalog[index].DisplayName.ToString();
    }

    public static string Of(DynamicBuffer<UnitCatalogEntry> catalog, int index)
    {
        if (index < 0 || index >= catalog.Length) return null;
        if (names == null || names.Length != catalog.Length) names = new string[catalog.Length];
        return names[index] ??= catalog[index].DisplayName.ToString();
    }
}
