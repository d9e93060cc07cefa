using System.Collections.Generic;
using UnityEngine;

/// The race "database": Resources/Races/races.json. The sim accepts at most eight races,
/// so races past the first eight can't be picked.
public static class RaceCatalog {
    static RaceDef[] cached;
    public static RaceDef[] All {
        get {
            // Loaded once per session; later edits to races.json are not picked up until the
            // domain reloads.
            if (cached != null) return cached;
            var txt = Resources.Load<TextAsset>("Races/races");
            if (txt == null) {
                Debug.LogError("[RaceCatalog] Resources/Races/races.json is missing -- " +
                               "race selection will offer a single fallback race.");
                cached = new RaceDef[] { new RaceDef { id = "earthlings", displayName = "Earthlings",
                                                       implemented = true } };
                return cached;
            }
            // JsonUtility needs a wrapper object; a bare top-level array would not parse into
            // RaceListDef.
            RaceListDef parsed = null;
            try {
                parsed = JsonUtility.FromJson<RaceListDef>(txt.text);
            } catch (System.ArgumentException e) {
                Debug.LogError("[RaceCatalog] Resources/Races/races.json could not be parsed: " + e.Message);
            }
            // An empty or unparsable file gets the same single-race fallback as a missing file, so
            // callers always see at least one race.
            cached = parsed != null && parsed.races != null && parsed.races.Length > 0
                ? parsed.races
                : new[] { new RaceDef { id = "earthlings", displayName = "Earthlings", implemented = true } };
            if (parsed != null && cached == parsed.races)
                Debug.Log($"[RaceCatalog] read {cached.Length} races from Resources/Races/races.json");
            // Only a warning: all races are still returned, so the UI must cap selection at eight
            // itself.
            if (cached.Length > 8)
                Debug.LogWarning($"[RaceCatalog] {cached.Length} races defined but the sim accepts at most "
                                 + $"{8}; the extras can't be picked.");
            return cached;
        }
    }

    /// Testable parser for a races.json payload (same fallback rules as `All`).
    public static RaceDef[] Parse(string json) {
        RaceListDef parsed = null;
        try {
            parsed = JsonUtility.FromJson<RaceListDef>(json);
        } catch (System.ArgumentException e) {
            Debug.LogError("[RaceCatalog] races.json could not be parsed: " + e.Message);
        }
        if (parsed == null || parsed.races == null || parsed.races.Length == 0)
            return new[] { new RaceDef { id = "earthlings", displayName = "Earthlings", implemented = true } };
        return parsed.races;
    }

    /// The ids of the races that can be played (implemented), in catalogue order: what a random
    /// pick draws from.
    public static List<int> Playable() {
        var playable = new List<int>();
        for (int r = 0; r < All.Length; r++)
            if (All[r].implemented) playable.Add(r);
        return playable;
    }

    static readonly Dictionary<string, Texture2D> iconCache = new Dictionary<string, Texture2D>();

    /// The race's emblem: Resources/Races/Icons/<id>.png (baked by
    /// ArtSource/make_race_icons.py), cached. null if the art is missing
    /// so the UI can hide the image instead of breaking.
    public static Texture2D Icon(string raceId) {
        if (string.IsNullOrEmpty(raceId)) return null;
        // A null entry (from an earlier failed load) is not served from the cache, so a missing
        // icon is retried on every call and warns each time.
        if (iconCache.TryGetValue(raceId, out var cachedTex) && cachedTex != null) return cachedTex;
        var tex = Resources.Load<Texture2D>("Races/Icons/" + raceId);
        if (tex == null)
            Debug.LogWarning($"[RaceCatalog] Resources/Races/Icons/{raceId}.png is missing -- "
                             + "run ArtSource/make_race_icons.py. The race shows without an emblem.");
        iconCache[raceId] = tex;
        return tex;
    }

    /// Hex "#RRGGBB" -> Unity Color; white on parse failure.
    public static Color ParseColor(string hex) {
        // TryParseHtmlString also accepts "#RGB", "#RRGGBBAA" and named colours such as "red".
        return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
    }
}
