/// <summary>
/// Game-term ↔ display-word mapping. Each race names its hidden dimension in its own way
/// (Earthlings use "the Sub-Ether", Squishies "the Dark", and so on).
/// Swap a word here without touching the combat code.
/// </summary>
public static class SubEther
{
    // Display term for the race's hostile dimension/shroud, and the lead/verb forms.
    public static string Term(string raceId)
    {
        // Every id is normalized before matching, so "Earthlings", "earth_lings" and "EARTHLINGS"
        // all resolve to the same entry; a null id normalizes to an empty string and falls to the
        // default.
        switch (Normalize(raceId))
        {   // lowercased/stripped so JSON ids like "earthlings"/"Earthlings" both match
            case "earthlings":  return "the Sub-Ether";
            case "squishies":   return "the Dark";
            case "mechinations": return "the Quant";
            case "eldarianpho": return "the Rift";
            case "rocklars":    return "the Humm";
            case "viridiplantae": return "Umbra";
            // Callers must treat null as "this race has no hidden dimension" and skip the phrase
            // rather than print it.
            default:            return null;      // no special dimension
        }
    }
    /// <summary>
    /// Keep the same race keys in Term, Lead, CloakVerb and DetectVerb, or a race gets a name with
    /// no matching verb.
    /// </summary>
    public static string Lead(string raceId)
        => Normalize(raceId) switch
        {
            "earthlings" => "through the Sub-Ether",
            "squishies" => "out of the Dark",
            "mechinations" => "through the Quant",
            "eldarianpho" => "through the Rift",
            "rocklars" => "along the Humm",
            "viridiplantae" => "through Umbra",
            _ => null,
        };

    // Ability verbs for the combat log ("… {CloakVerb} …", "… {DetectVerb} a hidden unit").
    public static string CloakVerb(string raceId)
        => Normalize(raceId) switch
        {
            "earthlings" => "Hides in the Sub-Ether",
            "squishies" => "Hides in the Dark",
            "mechinations" => "Shrouded in the Quant",
            "eldarianpho" => "Veiled in the Rift",
            "rocklars" => "Hides in the Humm",
            "viridiplantae" => "Hides in Umbra",
            _ => null,
        };
    /// <summary>
    /// Returns null for unknown races, same as the other three lookups.
    /// </summary>
    public static string DetectVerb(string raceId)
        => Normalize(raceId) switch
        {
            "earthlings" => "Scans the Sub-Ether",
            "squishies" => "Feels out the Dark",
            "mechinations" => "Reads the Quant",
            "eldarianpho" => "Listens to the Rift",
            "rocklars" => "Hears the Humm",
            "viridiplantae" => "Sees through Umbra",
            _ => null,
        };

    // Case/space/separator-insensitive so "earthlings"/"Earthlings"/"Mechinations"
    // all match regardless of how the JSON or code spells the id.
    private static string Normalize(string raceId)
        => raceId == null ? "" :
           raceId.Replace("_", "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
    /// <summary>
    /// Out-of-range or negative indexes return null rather than throwing, so a unit with an unset
    /// race gets no special wording.
    /// </summary>
    public static string RaceIdOfIndex(int index)
    {
        var all = RaceCatalog.All;
        return index >= 0 && index < all.Length ? all[index].id : null;
    }
}
