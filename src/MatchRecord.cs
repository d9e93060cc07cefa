using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// One finished match, written as JSON by the match server when the match closes
/// (see MatchRecordSpool).
[Serializable]
public class MatchRecord
{
    public string GameId;                       // the match's visible game id
    public string MatchId;                      // names the record file
    public long EndedUnix;                      // utc, second resolution
    public string Reason;
    public bool Started;                        // the game actually began (an unstarted match writes nothing)
    public bool Finished;
    public bool ForfeitWin;                     // winner known by forfeit / somebody left
    public int WinnerTeam = -1;
    public bool ResultsDisagree;
    public List<PlayerRecord> Players = new List<PlayerRecord>();
    public List<MatchChatLine> Chat = new List<MatchChatLine>();

    public int PlayersPerTeam;                  // lobby player cap (1/2/3) of this match
    public string QueueMatchId;                 // matchmaking ticket's queue match id, '' for everything else
    public float PlayedSeconds;                 // match lifetime
    public int Protocol;

    public bool VsAi;
    public bool Desynced;
    public int DesyncTick = -1;
    public bool TelemetryMismatch;
    public string Telemetry = "";
}

/// Spools a finished match's record as JSON. Best-effort only - every failure is logged and
/// swallowed, since the match has already ended.
public static class MatchRecordSpool
{
    /// <summary>
    /// The cyberstrike root is preferred; the desertstrike root is used only when it exists and the
    /// cyberstrike root does not.
    /// </summary>
    public static string Directory = System.IO.Directory.Exists("/var/lib/cyberstrike") || !System.IO.Directory.Exists("/var/lib/desertstrike")
        ? "/var/lib/cyberstrike/matches" : "/var/lib/desertstrike/matches";

    // the telemetry directory sits beside the matches directory
    public static string TelemetryDirectory => Path.Combine(Path.GetDirectoryName(
        Directory.TrimEnd('/', '\\')) ?? ".", "telemetry");

    public static void Write(MatchRecord record)
    {
        // A match that never started writes nothing at all, not even telemetry.
        if (!record.Started)
            return;

        // telemetry first, with the chat set aside
        {
            // The chat is put back in the finally block even if the telemetry write throws.
            var chat = record.Chat;
            record.Chat = new List<MatchChatLine>();
            try { WriteTelemetry(record); }
            finally { record.Chat = chat; }
        }

        string savedTelemetry = record.Telemetry;
        // Telemetry is blanked so the match record does not carry it twice; the finally block
        // restores it for the caller.
        record.Telemetry = string.Empty;
        try
        {
            // a match where nobody was signed in gets no record; its telemetry file stays
            bool anySignedIn = false;
            foreach (PlayerRecord player in record.Players)
                if (player.AccountId > 0) { anySignedIn = true; break; }
            if (!anySignedIn)
                return;
            System.IO.Directory.CreateDirectory(Directory);
            string path = System.IO.Path.Combine(Directory, record.MatchId + ".json");

            // write-then-rename: a reader must never see a half-written file under the
            // final name
            string temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, UnityEngine.JsonUtility.ToJson(record));
            // File.Move throws if a record with this MatchId already exists; the catch logs it and
            // the older file stays.
            System.IO.File.Move(temp, path);
            UnityEngine.Debug.Log($"[MatchRecordSpool] Wrote {path}");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError($"[MatchRecordSpool] Could not save the match record to "
                + $"{Directory}: {ex.Message}");
        }
        finally
        {
            record.Telemetry = savedTelemetry;
        }
    }

    /// When the record carries telemetry, writes the whole record (its chat left out) to the
    /// telemetry directory.
    private static void WriteTelemetry(MatchRecord record)
    {
        // A record with no telemetry gets no telemetry file.
        if (string.IsNullOrEmpty(record.Telemetry))
            return;
        try
        {
            string directory = TelemetryDirectory;
            System.IO.Directory.CreateDirectory(directory);
            string path = System.IO.Path.Combine(directory, record.MatchId + ".json");
            string temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, UnityEngine.JsonUtility.ToJson(record));
            System.IO.File.Move(temp, path);
            UnityEngine.Debug.Log($"[MatchRecordSpool] Wrote the playtest log {path}");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[MatchRecordSpool] Could not save the playtest log: " + ex.Message);
        }
    }
}
