using UnityEngine;

/// Loads the single-unit definition files (one unit per file, the unit's id == its file name).
/// TryParse logs the file name of every rejected file so a bad upload can't hide.
public static class UnitDefinitionLoader
{
    public static bool TryParse(TextAsset asset, out UnitDefinition definition)
    {
        definition = null;
        UnitDefinition parsed;
        // Expand runs before parsing, so errors in the expanded text are reported under this
        // file's name.
        try { parsed = JsonUtility.FromJson<UnitDefinition>(UpgradeLibrary.Expand(asset.text, asset.name)); }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[UnitDefinition] REJECTED unparsable file={asset.name}: {e.Message}");
            return false;
        }
        // A missing id is rejected because units are keyed and sorted by it.
        if (parsed == null || string.IsNullOrEmpty(parsed.id))
        {
            Debug.LogWarning($"[UnitDefinition] REJECTED missing-id file={asset.name}");
            return false;
        }
        // A mismatch only warns; the definition is still accepted under its own id.
        if (parsed.id != asset.name)
            Debug.LogWarning($"[UnitDefinition] id/filename mismatch: id=\"{parsed.id}\" file=\"{asset.name}\" -- keep these matched to avoid confusion");
        // Checked after the id, so the rejection log can name the unit.
        if (string.IsNullOrEmpty(parsed.model))
        {
            Debug.LogWarning($"[UnitDefinition] REJECTED missing-model id={parsed.id}");
            return false;
        }
        definition = parsed;
        return true;
    }

    /// Ordinal, case-sensitive, by id -- the order the catalog is built in. Deliberately does NOT depend on the
    /// order the files are handed over, so a rebuilt bundle can never renumber the unit buttons.
    public static int CompareById(UnitDefinition a, UnitDefinition b) => string.CompareOrdinal(a.id, b.id);
}
