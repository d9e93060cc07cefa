using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// Plays back a recorded instruction sequence as a ghost player. We don't record the grid or the units -- the simulation is deterministic off the seed, so we record
/// only what the player *asked* for and feed those same inputs back on the same tick of a new game on the same seed.
///
/// So a ghost file is two things, deliberately: the Setup (seed, teams, race -- what the game was built to be) and the Commands (what the player did, and when).
public class GhostScript
{
    /// <summary>
    /// The parsed file, kept whole so callers can read the recorded Setup as well as the Commands.
    /// </summary>
    public readonly GhostJson Data;
    /// <summary>
    /// Commands grouped by tick; within a tick they keep their file order, which is the order
    /// CommandsAt adds them.
    /// </summary>
    private readonly Dictionary<int, List<GhostCommandJson>> byTick = new Dictionary<int, List<GhostCommandJson>>();

    private GhostScript(GhostJson data)
    {
        Data = data;
        foreach (var c in data.commands)
        {
            // The first command on a tick creates its list; a tick with no commands has no entry
            // at all.
            if (!byTick.TryGetValue(c.t, out var list)) byTick[c.t] = list = new List<GhostCommandJson>();
            list.Add(c);
        }
    }

    public static GhostScript Load(string id)
    {
        // Looked up by file name under Resources/Ghosts with no extension, so `id` must match the
        // asset name.
        var asset = Resources.Load<TextAsset>("Ghosts/" + id);
        if (asset == null) { Debug.LogWarning($"[Ghost] no ghost file Resources/Ghosts/{id}"); return null; }
        var json = JsonUtility.FromJson<GhostJson>(asset.text);
        // A file that parses but has no commands array is refused, because the constructor would
        // otherwise throw on it.
        if (json == null || json.commands == null) { Debug.LogWarning($"[Ghost] {id} could not be read"); return null; }
        return new GhostScript(json);
    }

    /// Index of a race by its definition id, from Resources/Races/races.json. 0 when the file or the race can't be found.
    public int RaceIndex()
    {
        var raceFile = Resources.Load<TextAsset>("Races/races");
        if (raceFile == null) return 0;
        // Matched by id with ordinal equality, so case must agree exactly; a race file with no
        // match falls through to index 0.
        var races = JsonUtility.FromJson<GhostRaceFile>(raceFile.text);
        if (races != null)
            for (int i = 0; i < races.races.Count; i++)
                if (races.races[i].id == Data.race) return i;
        return 0;
    }

    /// The race choice as the simulation reads it (an index into the race file).
    public InputCommand SelectRace(TeamID team) => new InputCommand { Team = team, Type = CommandType.SelectRace, ParamA = RaceIndex() };

    /// Fill `into` with the commands recorded for game-tick `rel` (ticks since the fight began), stamped with `team`. Pure planning -- submitted through the buffer like any other input.
    /// `catalog` looks a unit up by name so the id never has to be stable.
    public void CommandsAt(int rel, TeamID team, DynamicBuffer<UnitCatalogEntry> catalog, List<InputCommand> into)
    {
        // Most ticks have nothing recorded; those return without touching `into`.
        if (!byTick.TryGetValue(rel, out var list)) return;
        foreach (var c in list)
        {
            // Every command carries x, y and a, even for types that ignore them.
            var cmd = new InputCommand { Team = team, TargetMarkerId = new Unity.Mathematics.int2(c.x, c.y), ParamA = c.a };
            switch (c.type)
            {
                case "Place": cmd.Type = CommandType.PlaceMarker; break;
                case "BitGen": cmd.Type = CommandType.BuildEconomyUpgrade; break;
                case "Tier": cmd.Type = CommandType.BuildTierUpgrade; break;
                case "UnitUpgrade": cmd.Type = CommandType.BuyUnitUpgrade; break;
                case "Move": cmd.Type = CommandType.MoveMarker; break;
                case "Ability": cmd.Type = CommandType.SetMarkerAbility; break;
                case "Hold": cmd.Type = CommandType.SetHoldFormation; break;
                case "Wipe": cmd.Type = CommandType.DigitalWipe; break;
                // An unknown type string is dropped quietly rather than failing the whole tick.
                default: continue;
            }
            // Only these two types name a unit; the rest are sent without a UnitType.
            if (c.type == "Place" || c.type == "UnitUpgrade")
            {
                int ui = UnitIndexOf(catalog, c.unit);
                if (ui < 0) continue; // a build this catalog doesn't know -> nothing to do
                // Assumes the catalog has at most 256 entries, because the index is cast to a
                // byte.
                cmd.UnitType = (byte)ui;
            }
            into.Add(cmd);
        }
    }

    private static int UnitIndexOf(DynamicBuffer<UnitCatalogEntry> catalog, string displayName)
    {
        // A null or empty name never matches, not even a catalog entry whose name is empty.
        if (string.IsNullOrEmpty(displayName)) return -1;
        for (int i = 0; i < catalog.Length; i++)
        {
            var e = catalog[i];
            // Display names are compared without case, and the first match wins when two entries
            // share a name.
            if (string.Equals(e.DisplayName.ToString(), displayName, System.StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }
}
