using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Reads and writes .csreplay files and says where they live. One binary layout, little-endian
/// (BinaryWriter), used by every writer (the client at match end, the relay when it closes a
/// match, self-play's -spReplay) and every reader:
/// <code>
/// "CSRP"  int32 FormatVersion
/// header: str GameId, str MatchId, str Reason, int32 Protocol, int32 PlayersPerTeam,
///         int32 WinnerTeam, bool ForfeitWin, int32 TickCount, int64 StartedUnix, int64 EndedUnix,
///         int32 playerCount, then per player: int32 Slot, int32 Team, bool LeftEarly,
///         bool ReportedResult, int32 AccountId, str Username, str PartyCode, str Race,
///         bool IsComputer, bool RandomPick
/// ticks:  int32 tickCount (= TickCount), then per tick: byte DisconnectMask,
///         int32 slotCount (-1 = null Bundle), then per slot: int32 commandCount (-1 = null),
///         then per command: byte Team, byte Type, int32 TargetMarkerId.x, int32 TargetMarkerId.y,
///         int32 ParamA, byte UnitType
/// "END!"
/// </code>
/// A str is a bool "present" followed, when true, by BinaryWriter's length-prefixed UTF-8 text, so
/// null and empty strings both come back as they went in.
/// </summary>
public static class ReplayFile
{
    /// <summary>The file name ending every replay carries; the lists look for "*" + Extension.</summary>
    public const string Extension = ".csreplay";

    /// <summary>Bumped when the layout changes; a file of another version is refused with a reason.</summary>
    public const int FormatVersion = 1;

    static readonly byte[] Magic = Encoding.ASCII.GetBytes("CSRP");
    static readonly byte[] EndMark = Encoding.ASCII.GetBytes("END!");

    // Limits a damaged file cannot get past, so it fails with a reason instead of a huge allocation.
    const int MaxPlayers = 64;
    const int MaxSlots = 64;
    const int CommandBytes = 15;

    /// <summary>Where this machine keeps its replays: saved games and downloads alike.</summary>
    public static string ClientFolder => Path.Combine(Application.persistentDataPath, "Replays");

    /// <summary>
    /// Where the relay keeps the replays of one protocol (game version): "replays/&lt;protocol&gt;"
    /// beside the match-record spool, so -spooldir moves them too.
    /// </summary>
    public static string ServerVersionFolder(int protocol)
    {
        string spool = MatchRecordSpool.Directory.TrimEnd('/', '\\');
        string root = Path.GetDirectoryName(spool);
        if (string.IsNullOrEmpty(root)) root = ".";
        return Path.Combine(root, "replays", protocol.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>The file name of a game's replay: its id with anything unsafe for a file name replaced, then .csreplay.</summary>
    public static string FileNameFor(string id)
    {
        if (string.IsNullOrEmpty(id)) id = "replay";
        var name = new StringBuilder(id.Length + Extension.Length);
        char[] bad = Path.GetInvalidFileNameChars();
        foreach (char c in id)
            name.Append(Array.IndexOf(bad, c) >= 0 || c == '/' || c == '\\' ? '_' : c);
        name.Append(Extension);
        return name.ToString();
    }

    /// <summary>
    /// Writes a replay, replacing any file at the path. TickCount is taken from the ticks (and
    /// set on the header too). Written to a temporary file first and moved into place, so a
    /// reader never sees half a file. Throws on an I/O failure; the callers catch and log.
    /// </summary>
    public static void Write(string path, ReplayHeader header, List<ReplayTick> ticks)
    {
        if (header == null) header = new ReplayHeader();
        int count = ticks == null ? 0 : ticks.Count;
        header.TickCount = count;

        string folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            WriteHeader(writer, header);
            writer.Write(count);
            for (int t = 0; t < count; t++)
                WriteTick(writer, ticks[t]);
            writer.Write(EndMark);
        }
        File.Move(temp, path, true);
    }

    /// <summary>Reads only the header (for lists); false when the file is missing or not a readable replay.</summary>
    public static bool TryReadHeader(string path, out ReplayHeader header)
    {
        header = null;
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                string why = ReadPreamble(reader);
                if (why != null) return false;
                header = ReadHeader(reader);
                return true;
            }
        }
        catch (Exception)
        {
            header = null;
            return false;
        }
    }

    /// <summary>
    /// Reads a whole replay. On success data holds the header, every tick and SourcePath = path;
    /// on failure data is null and why says, in words for the player, what is wrong.
    /// </summary>
    public static bool TryRead(string path, out ReplayData data, out string why)
    {
        data = null;
        why = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            why = $"There is no replay file at {path}.";
            return false;
        }
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                why = ReadPreamble(reader);
                if (why != null) return false;
                ReplayHeader header = ReadHeader(reader);
                int count = reader.ReadInt32();
                if (count < 0)
                {
                    why = "The replay file is damaged (its tick count is negative).";
                    return false;
                }
                // Every tick takes at least five bytes, so a larger count means the file stops early.
                if (count > (stream.Length - stream.Position) / 5)
                    throw new EndOfStreamException();
                var ticks = new List<ReplayTick>(count);
                for (int t = 0; t < count; t++)
                    ticks.Add(ReadTick(reader, stream));
                byte[] end = reader.ReadBytes(EndMark.Length);
                if (!Same(end, EndMark))
                {
                    why = "The replay file is damaged (it does not end where it should).";
                    return false;
                }
                header.TickCount = count;
                data = new ReplayData { Header = header, SourcePath = path, Ticks = ticks };
                return true;
            }
        }
        catch (EndOfStreamException)
        {
            why = "The replay file is cut short; it may not have finished downloading or saving.";
        }
        catch (InvalidDataException e)
        {
            why = "The replay file is damaged (" + e.Message + ").";
        }
        catch (Exception e)
        {
            why = "Could not read the replay file: " + e.Message;
        }
        data = null;
        return false;
    }

    // --- the parts of the layout ---

    // Null when the magic and version are right, otherwise the reason the file cannot be read.
    static string ReadPreamble(BinaryReader reader)
    {
        byte[] magic = reader.ReadBytes(Magic.Length);
        if (!Same(magic, Magic)) return "That file is not a replay.";
        int version = reader.ReadInt32();
        if (version != FormatVersion)
            return $"The replay file has layout version {version}; this build reads version {FormatVersion}.";
        return null;
    }

    static void WriteHeader(BinaryWriter writer, ReplayHeader h)
    {
        WriteString(writer, h.GameId);
        WriteString(writer, h.MatchId);
        WriteString(writer, h.Reason);
        writer.Write(h.Protocol);
        writer.Write(h.PlayersPerTeam);
        writer.Write(h.WinnerTeam);
        writer.Write(h.ForfeitWin);
        writer.Write(h.TickCount);
        writer.Write(h.StartedUnix);
        writer.Write(h.EndedUnix);
        List<PlayerRecord> players = h.Players ?? new List<PlayerRecord>();
        if (players.Count > MaxPlayers)
            throw new InvalidDataException($"a replay holds at most {MaxPlayers} players, not {players.Count}");
        writer.Write(players.Count);
        foreach (PlayerRecord p in players)
        {
            writer.Write(p.Slot);
            writer.Write(p.Team);
            writer.Write(p.LeftEarly);
            writer.Write(p.ReportedResult);
            writer.Write(p.AccountId);
            WriteString(writer, p.Username);
            WriteString(writer, p.PartyCode);
            WriteString(writer, p.Race);
            writer.Write(p.IsComputer);
            writer.Write(p.RandomPick);
        }
    }

    static ReplayHeader ReadHeader(BinaryReader reader)
    {
        var h = new ReplayHeader
        {
            GameId = ReadString(reader),
            MatchId = ReadString(reader),
            Reason = ReadString(reader),
            Protocol = reader.ReadInt32(),
            PlayersPerTeam = reader.ReadInt32(),
            WinnerTeam = reader.ReadInt32(),
            ForfeitWin = reader.ReadBoolean(),
            TickCount = reader.ReadInt32(),
            StartedUnix = reader.ReadInt64(),
            EndedUnix = reader.ReadInt64(),
        };
        int players = reader.ReadInt32();
        if (players < 0 || players > MaxPlayers)
            throw new InvalidDataException($"{players} players");
        h.Players = new List<PlayerRecord>(players);
        for (int i = 0; i < players; i++)
        {
            var p = new PlayerRecord();
            p.Slot = reader.ReadInt32();
            p.Team = reader.ReadInt32();
            p.LeftEarly = reader.ReadBoolean();
            p.ReportedResult = reader.ReadBoolean();
            p.AccountId = reader.ReadInt32();
            p.Username = ReadString(reader);
            p.PartyCode = ReadString(reader);
            p.Race = ReadString(reader);
            p.IsComputer = reader.ReadBoolean();
            p.RandomPick = reader.ReadBoolean();
            h.Players.Add(p);
        }
        return h;
    }

    static void WriteTick(BinaryWriter writer, ReplayTick tick)
    {
        writer.Write(tick.DisconnectMask);
        if (tick.Bundle == null)
        {
            writer.Write(-1);
            return;
        }
        if (tick.Bundle.Length > MaxSlots)
            throw new InvalidDataException($"a tick holds at most {MaxSlots} player slots, not {tick.Bundle.Length}");
        writer.Write(tick.Bundle.Length);
        foreach (InputCommand[] commands in tick.Bundle)
        {
            if (commands == null)
            {
                writer.Write(-1);
                continue;
            }
            writer.Write(commands.Length);
            foreach (InputCommand c in commands)
            {
                writer.Write((byte)c.Team);
                writer.Write((byte)c.Type);
                writer.Write(c.TargetMarkerId.x);
                writer.Write(c.TargetMarkerId.y);
                writer.Write(c.ParamA);
                writer.Write(c.UnitType);
            }
        }
    }

    static ReplayTick ReadTick(BinaryReader reader, Stream stream)
    {
        var tick = new ReplayTick { DisconnectMask = reader.ReadByte() };
        int slots = reader.ReadInt32();
        if (slots == -1) return tick;
        if (slots < 0 || slots > MaxSlots)
            throw new InvalidDataException($"a tick with {slots} player slots");
        tick.Bundle = new InputCommand[slots][];
        for (int s = 0; s < slots; s++)
        {
            int count = reader.ReadInt32();
            if (count == -1) continue;
            if (count < 0)
                throw new InvalidDataException($"a slot with {count} commands");
            // More commands than the bytes left can hold: the file stops early.
            if (count > (stream.Length - stream.Position) / CommandBytes)
                throw new EndOfStreamException();
            var commands = new InputCommand[count];
            for (int i = 0; i < count; i++)
            {
                commands[i].Team = (TeamID)reader.ReadByte();
                commands[i].Type = (CommandType)reader.ReadByte();
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                commands[i].TargetMarkerId = new int2(x, y);
                commands[i].ParamA = reader.ReadInt32();
                commands[i].UnitType = reader.ReadByte();
            }
            tick.Bundle[s] = commands;
        }
        return tick;
    }

    static void WriteString(BinaryWriter writer, string text)
    {
        writer.Write(text != null);
        if (text != null) writer.Write(text);
    }

    static string ReadString(BinaryReader reader)
    {
        return reader.ReadBoolean() ? reader.ReadString() : null;
    }

    static bool Same(byte[] a, byte[] b)
    {
        if (a == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
