using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using Application = UnityEngine.Application;

/// Game-browser / matchmaking directory for the dedicated-server (headless) build.
///
/// It answers three requests on its own UDP port:
///   - Game-list requests: a stateless snapshot of the open games, each hosted on its *own*
///     LockstepServer bound to a dedicated UDP port.
///   - Watch-list requests: a snapshot of the running games that may be spectated.
///   - CreateGame: starts one more LockstepServer on a port taken from a pool, records it and
///     replies to the requester with that port.
///
/// The directory never carries any match traffic itself.
public class MatchDirectoryServer : MonoBehaviour
{
    /// <summary>
    /// Sent back in every UpdateRequired reply and written to the status file; a game-list,
    /// watch-list or CreateGame request carrying any other value is refused.
    /// </summary>
    private const int CurrentProtocol = GameVersion.Protocol;

    private NetworkDriver driver;
    private NetworkPipeline reliablePipeline;

    private readonly List<NetworkConnection> connections = new List<NetworkConnection>();
    private readonly List<HostedMatch> matches = new List<HostedMatch>();
    /// <summary>
    /// Each entry is a port plus the realtimeSinceStartup time before which it must not be handed
    /// out again.
    /// </summary>
    private readonly List<(ushort port, float cooldownUntil)> freedPorts = new List<(ushort port, float cooldownUntil)>();
    private int nextGameId = 1;
    /// <summary>
    /// The next never-used port of the pool; it only grows, so freed ports come back solely through
    /// freedPorts.
    /// </summary>
    private ushort nextMatchPort = NetworkConstants.MatchPortRangeStart;
    private string drainFile = "/var/lib/cyberstrike/drain";
    private string controlFile = "";
    private string statusFile = "/var/lib/cyberstrike/server_status.json";
    private string slotName = "";
    private ushort directoryPort = NetworkConstants.Port;
    private ushort matchPortStart = NetworkConstants.MatchPortRangeStart;
    private ushort matchPortEnd = NetworkConstants.MatchPortRangeEnd;
    private bool wantListening;
    private bool retired;
    private bool exiting;
    private float retiredAt;
    private float bindDeadline;
    private float nextBindAttempt;
    private float nextFlagCheck;
    private float nextStatusWrite;
    private float drainingSince = -1f;
    private long startedUnix;
    private bool statusErrorLogged;

    /// Drain (driven by the drain file, or by retiring): while draining, this server takes no
    /// new games and answers list requests with a notice instead of its games.
    public bool IsRunning { get; private set; }
    public bool Draining { get; private set; }

    /// A freed port is quarantined for this long before the next game reuses it.
    private const float PortQuarantineSeconds = 30f;

    /// A retired process exits no sooner than this after retiring, and only once its last
    /// game has ended.
    private const float RetireGraceSeconds = 60f;

    public void Configure(string drainFilePath, string controlFilePath, string statusFilePath,
                          string slot, ushort portStart, ushort portEnd)
    {
        drainFile = drainFilePath;
        controlFile = controlFilePath;
        statusFile = statusFilePath;
        slotName = slot ?? "";
        matchPortStart = portStart;
        matchPortEnd = portEnd;
        nextMatchPort = portStart;
    }

    /// Bind the directory port now. If it is busy and bindRetrySeconds is positive, the bind is
    /// retried from Housekeeping until that deadline; otherwise the process quits.
    public void BeginListening(ushort port, float bindRetrySeconds)
    {
        directoryPort = port;
        wantListening = true;
        startedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Zero means a one-shot bind: Housekeeping's retry then never times out on its own, since
        // the quit here has already happened.
        bindDeadline = bindRetrySeconds > 0 ? Time.realtimeSinceStartup + bindRetrySeconds : 0;
        if (TryBind())
            return;
        // With a positive retry window a failed bind is left to Housekeeping, which tries again
        // once a second.
        if (bindRetrySeconds <= 0)
        {
            wantListening = false;
            Application.Quit(1);
        }
    }

    /// Bind once, quitting on failure.
    public void StartListening(ushort port) => BeginListening(port, 0);

    private bool TryBind()
    {
        // Already bound, so a retry after a successful bind is a no-op and never creates a second
        // driver.
        if (IsRunning)
            return true;
        var settings = new NetworkSettings();
        settings.WithNetworkConfigParameters(1000, 60, 5000, 2000, 2000, 0, 0, 512, 512, 1400, false);
        settings.WithReliableStageParameters(128, 64, 200);
        driver = NetworkDriver.Create(settings);
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        // A non-zero result means the bind failed; the driver is disposed so the next retry starts
        // from a fresh one.
        if (driver.Bind(NetworkEndpoint.AnyIpv4.WithPort(directoryPort)) != 0)
        {
            // During a retry window every failed attempt stays quiet; only the final timeout in
            // Housekeeping logs an error.
            if (bindDeadline <= 0)    // one-shot bind keeps the old quit-on-failure behaviour
                Debug.LogError($"[{nameof(MatchDirectoryServer)}] Could not bind UDP port {directoryPort} -- is another copy of the server already running? Not listening.");
            driver.Dispose();
            return false;
        }
        driver.Listen();
        IsRunning = true;
        Debug.Log($"[{nameof(MatchDirectoryServer)}] Listening for game-browser connections on port {directoryPort}"
            + (slotName.Length > 0 ? $" (slot {slotName}, match ports {matchPortStart}-{matchPortEnd})" : "") + ".");
        return true;
    }

    /// Let go of the directory port entirely (on retiring): dispose the driver so a successor
    /// can bind it. Matches hosted here are untouched.
    private void StopListening()
    {
        // Guarded because the port may never have been bound, or already released.
        if (driver.IsCreated)
            driver.Dispose();
        // Connections belong to the disposed driver and could not be polled again.
        connections.Clear();
        IsRunning = false;
        // matches keep running; the process exits once the registry is empty (Housekeeping)
    }

    /// Runs every FixedUpdate (before the transport ticks, whether or not the port is bound):
    /// control files, drain state, the public status file, reaping closed matches, and the
    /// retired process's exit.
    private void Housekeeping()
    {
        // Once Quit has been requested nothing more is checked, so the exit is not requested
        // twice.
        if (exiting)
            return;
        float now = Time.realtimeSinceStartup;
        if (now >= nextFlagCheck)
        {
            // The drain and control files are read at most once a second, not every fixed step.
            nextFlagCheck = now + 1f;

            bool drainNow = drainFile.Length > 0 && File.Exists(drainFile);
            // A missing or unreadable control file reads as empty, which counts as not retired.
            bool retireNow = ReadSmallFile(controlFile).Trim().ToLowerInvariant() == "retire";
            if (retireNow && !retired)
            {
                retired = true;
                retiredAt = now;
                // Retiring drops the directory port only; the hosted games keep their own ports
                // and drivers.
                StopListening();    // release the port for the successor; matches keep running
                Debug.Log($"[{nameof(MatchDirectoryServer)}] RETIRED: released the directory port; "
                    + $"{matches.Count} game(s) keep running here, and this process exits once they have ended.");
            }
            else if (!retireNow && retired)
            {
                // the control file no longer says retire: take the port back
                retired = false;
                // Taking the port back gets a bounded retry window, since a successor may still
                // hold it; once it passes, the process quits.
                bindDeadline = now + PortQuarantineSeconds;
                nextBindAttempt = 0;
                Debug.Log($"[{nameof(MatchDirectoryServer)}] Un-retired (the control file is gone): taking the directory port back.");
            }

            // Retiring always implies draining, whatever the drain file says.
            bool draining = drainNow || retired;
            if (draining != Draining)
            {
                Draining = draining;
                // -1 marks "not draining", so the status file reports zero drain minutes.
                drainingSince = draining ? now : -1;
                Debug.Log(draining
                    ? $"[{nameof(MatchDirectoryServer)}] DRAINING: no new games; {matches.Count} running game(s) will finish."
                    : $"[{nameof(MatchDirectoryServer)}] Draining ended: taking new games again.");
            }
        }

        // keep retrying the bind (once a second) until the deadline
        if (wantListening && !IsRunning && !retired && now >= nextBindAttempt)
        {
            nextBindAttempt = now + 1f;
            bool bound = TryBind();
            // With no deadline (zero) a failing retry never quits here.
            if (!bound && bindDeadline > 0 && now > bindDeadline)
            {
                Debug.LogError($"[{nameof(MatchDirectoryServer)}] Still could not bind UDP port {directoryPort} after waiting -- exiting.");
                wantListening = false;
                Application.Quit(1);
            }
        }

        // Reaping runs every step, so the match count tested just below is already current.
        ReapClosedMatches();

        // retired and the last game has ended: this process's job is done
        if (retired && matches.Count == 0 && now - retiredAt >= RetireGraceSeconds)
        {
            Debug.Log($"[{nameof(MatchDirectoryServer)}] Retired and the last game has ended: exiting.");
            exiting = true;
            Application.Quit(0);
        }

        if (now >= nextStatusWrite)
        {
            // The status file is rewritten at most every two seconds.
            nextStatusWrite = now + 2f;
            WriteStatus(now);
        }
    }

    private static string ReadSmallFile(string path)
    {
        // Any read error is treated as an absent file, so a racing writer cannot stop
        // Housekeeping.
        try { return path.Length > 0 && File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (Exception) { return ""; }
    }

    private void WriteStatus(float now)
    {
        if (statusFile.Length == 0)
            return;
        int conns = 0;
        foreach (HostedMatch m in matches)
            if (m.Relay != null && !m.Relay.IsClosed)
                conns += m.Relay.ConnectedCount;
        var snap = new StatusFile
        {
            slot = slotName,
            protocol = CurrentProtocol,
            listening = IsRunning,
            draining = Draining,
            retired = retired,
            games = matches.Count,
            players = conns,
            draining_minutes = Draining && drainingSince >= 0
                ? (int)((now - drainingSince) / 60f) : 0,
            started = startedUnix,
            updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        try
        {
            // write a temp file, copy it over the status file, then drop the temp
            string tmp = statusFile + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(snap));
            // The status file is overwritten by a copy, not a move, and the temp file is then
            // removed.
            File.Copy(tmp, statusFile, true);
            File.Delete(tmp);
        }
        catch (Exception ex)
        {
            // Only the first failure is logged, so a file that cannot be written does not flood
            // the log every two seconds.
            if (!statusErrorLogged)
            {
                statusErrorLogged = true;
                Debug.LogWarning($"[{nameof(MatchDirectoryServer)}] Cannot write the status file "
                    + $"{statusFile}: {ex.Message}");
            }
        }
    }

    private void OnDestroy()
    {
        if (driver.IsCreated)
            driver.Dispose();
        IsRunning = false;
    }

    private void FixedUpdate()
    {
        Housekeeping();
        // Housekeeping runs even when unbound, so the bind retries, drain checks and retired exit
        // still happen.
        if (!IsRunning || !driver.IsCreated)
            return;

        driver.ScheduleUpdate().Complete();

        // accept newly connected players
        NetworkConnection incoming;
        // A default NetworkConnection means no connection is waiting.
        while ((incoming = driver.Accept()) != default)
            connections.Add(incoming);

        // Walked backwards so RemoveAt does not skip the next connection.
        for (int i = connections.Count - 1; i >= 0; i--)
        {
            NetworkConnection conn = connections[i];
            NetworkEvent.Type evtType;
            DataStreamReader stream;
            bool disconnected = false;

            // All queued events are drained before removing, so data that arrived before a
            // disconnect is still handled.
            while ((evtType = conn.PopEvent(driver, out stream)) != NetworkEvent.Type.Empty)
            {
                if (evtType == NetworkEvent.Type.Data)
                    HandleMessage(conn, stream);
                else if (evtType == NetworkEvent.Type.Disconnect)
                    disconnected = true;
            }

            if (disconnected)
                connections.RemoveAt(i);
        }
    }

    /// Free any matches whose relay is gone or closed and release their port back to the pool,
    /// after a reuse quarantine (see PortQuarantineSeconds).
    private void ReapClosedMatches()
    {
        // Walked backwards because matches are removed while looping.
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            HostedMatch m = matches[i];
            // A missing relay counts as closed and is reaped too.
            if (m.Relay != null && !m.Relay.IsClosed)
                continue;
            // The port is quarantined rather than freed at once, so a late packet from the old
            // game cannot reach a new one.
            freedPorts.Add((m.Port, Time.realtimeSinceStartup + PortQuarantineSeconds));
            if (m.Relay != null)
                Destroy(m.Relay.gameObject);
            matches.RemoveAt(i);
            Debug.Log($"[{nameof(MatchDirectoryServer)}] Closed game '{m.DisplayName}' id={m.GameId} "
                + $"(port {m.Port} free again in {PortQuarantineSeconds:0}s). {matches.Count} game(s) still hosted.");
        }
    }

    /// The next port a new game can take: something no longer quarantined, else fresh from
    /// the pool. False when the pool is exhausted (nothing free, no fresh port left).
    private bool TryTakePort(out ushort port)
    {
        float now = Time.realtimeSinceStartup;
        // The first freed port whose quarantine has passed wins; still-quarantined ports stay in
        // the list.
        for (int i = 0; i < freedPorts.Count; i++)
        {
            if (freedPorts[i].cooldownUntil <= now)
            {
                port = freedPorts[i].port;
                freedPorts.RemoveAt(i);
                return true;
            }
        }
        // Inclusive range: with the defaults 8000..8100 there are 101 fresh ports.
        if (nextMatchPort <= matchPortEnd)
        {
            port = nextMatchPort++;
            return true;
        }
        port = 0;
        return false;
    }

    /// A game is listed only while its relay is up and it is still in its pre-game phase.
    /// Queue matches are never listed; a private game shows only to a viewer whose party code
    /// is that game's.
    private static bool IsListed(HostedMatch match, string viewerParty)
    {
        // Open means joinable: only games still in their pre-game phase are shown.
        if (match.Relay == null || match.Relay.IsClosed || match.Relay.Phase != LockstepServer.RelayPhase.Lobby)
            return false;
        if (match.Relay.IsQueueMatch)
            return false;
        // An empty viewer party never matches, so a viewer without a verified party sees no
        // private games.
        return !match.Relay.IsPrivate || (viewerParty.Length > 0 && match.Relay.PrivatePartyCode == viewerParty);
    }

    /// A game is watchable once it has started and is running, unless it is private.
    private static bool IsWatchable(HostedMatch match)
    {
        if (match.Relay == null || match.Relay.IsClosed || match.Relay.IsPrivate)
            return false;
        return match.Relay.HasStarted && match.Relay.Phase == LockstepServer.RelayPhase.Running;
    }

    private void HandleMessage(NetworkConnection conn, DataStreamReader stream)
    {
        // The first byte picks the request type; an unknown type gets no reply.
        var messageType = (MessageType)stream.ReadByte();
        if (messageType == MessageType.RequestGameList)
            SendGameList(conn, ref stream);
        else if (messageType == MessageType.RequestWatchList)
            SendWatchList(conn, ref stream);
        else if (messageType == MessageType.CreateGame)
            HandleCreateGame(conn, stream);
    }

    /// Snapshot of every open game (see IsListed), sent straight back to whoever asked.
    /// Each entry is the game's id, display name, team size, current player count, port, the
    /// relay's MaxTeamFree and whether it is private.
    private void SendGameList(NetworkConnection conn, ref DataStreamReader request)
    {
        // the requester's ticket: only its verified party code may see that party's private games
        string viewerParty = string.Empty;
        // The ticket is read only when at least two bytes remain, the smallest possible long
        // string.
        if (request.Length - request.GetBytesRead() >= 2)
        {
            string ticket = StringWire.ReadLongString(ref request);
            if (AccountTicket.Enabled && AccountTicket.TryVerify(ticket, out var claims))
                viewerParty = claims.PartyCode ?? string.Empty;
        }
        // A request too short to carry a protocol counts as protocol 0, the "old client" case.
        int clientProtocol = request.Length - request.GetBytesRead() >= 4 ? request.ReadInt() : 0;
        if (clientProtocol != CurrentProtocol)
        {
            SendVersionMismatchList(conn, clientProtocol);
            return;
        }
        if (Draining)
        {
            SendDrainingList(conn);
            return;
        }
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.GameList);
        int listed = 0;
        // Counted first because the count is written before the entries; both loops must use the
        // same filter.
        foreach (HostedMatch m in matches)
            if (IsListed(m, viewerParty))
                listed++;
        writer.WriteInt(listed);
        foreach (HostedMatch m in matches)
        {
            if (!IsListed(m, viewerParty))
                continue;
            writer.WriteInt(m.GameId);
            StringWire.WriteString(ref writer, m.DisplayName);
            writer.WriteInt(m.PlayersPerTeam);
            writer.WriteInt(m.Relay != null ? m.Relay.ConnectedCount : 0);
            writer.WriteInt(m.Port);
            // Truncated to a byte on the wire.
            writer.WriteByte((byte)(m.Relay != null ? m.Relay.MaxTeamFree() : 0));
            writer.WriteByte((byte)(m.Relay != null && m.Relay.IsPrivate ? 1 : 0));
        }
        driver.EndSend(writer);
    }

    /// Snapshot of every watchable game (IsWatchable), with its seating and played time, so the
    /// client can draw a scoreboard without joining the game.
    private void SendWatchList(NetworkConnection conn, ref DataStreamReader request)
    {
        if (request.Length - request.GetBytesRead() >= 2)
            StringWire.ReadLongString(ref request);   // the viewer's ticket (unused)
        int clientProtocol = request.Length - request.GetBytesRead() >= 4 ? request.ReadInt() : 0;
        if (clientProtocol != CurrentProtocol)
        {
            Debug.LogWarning($"[{nameof(MatchDirectoryServer)}] Turned away a watch-list "
                + $"request from protocol {clientProtocol} (this server runs {CurrentProtocol}).");
            driver.BeginSend(reliablePipeline, conn, out var updateWriter);
            updateWriter.WriteByte((byte)MessageType.VersionMismatch);
            updateWriter.WriteInt(CurrentProtocol);
            driver.EndSend(updateWriter);
            return;
        }
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.WatchList);
        int watchable = 0;
        foreach (HostedMatch m in matches)
            if (IsWatchable(m))
                watchable++;
        writer.WriteInt(watchable);
        foreach (HostedMatch m in matches)
        {
            if (!IsWatchable(m))
                continue;
            var relay = m.Relay;
            writer.WriteInt(m.GameId);
            StringWire.WriteString(ref writer, relay.IsQueueMatch ? "Ranked match" : m.DisplayName);
            // These counts are written as single bytes here, unlike the ints used in the game
            // list.
            writer.WriteByte((byte)m.PlayersPerTeam);
            writer.WriteByte((byte)relay.ConnectedCount);
            writer.WriteInt(m.Port);
            // flags: 1 = queue match, 2 = spectator seats full
            writer.WriteByte((byte)((relay.IsQueueMatch ? 1 : 0)
                | (relay.SpectatorCount >= LockstepServer.MaxSpectators ? 2 : 0)));
            writer.WriteInt((int)relay.SecondsPlayed);
            writer.WriteByte((byte)relay.SpectatorCount);
            writer.WriteUShort((ushort)relay.SpectatorDelaySeconds);
            // Exactly six seat account ids follow each entry, whatever the team size.
            for (int seat = 0; seat < 6; seat++)
                writer.WriteInt(relay.SeatAccount(seat));
        }
        driver.EndSend(writer);
    }

    /// Refuses a game-list request from a client on another protocol. A client that sent no
    /// protocol at all gets a one-entry list it can show as is; any other gets UpdateRequired.
    private void SendVersionMismatchList(NetworkConnection conn, int clientProtocol)
    {
        Debug.LogWarning($"[{nameof(MatchDirectoryServer)}] Turned away a client on protocol {clientProtocol} "
            + $"(this server runs {CurrentProtocol}).");
        driver.BeginSend(reliablePipeline, conn, out var writer);
        // Protocol 0 gets a fake game-list entry so a client that cannot parse UpdateRequired
        // still shows the notice; its -1 id, port 0 and 3 free slots keep the entry's shape.
        if (clientProtocol == 0)
        {
            writer.WriteByte((byte)MessageType.GameList);
            writer.WriteInt(1);
            writer.WriteInt(-1);
            StringWire.WriteString(ref writer, "UPDATE REQUIRED - get the new build at builds.example/CyberStrike");
            writer.WriteInt(1);
            writer.WriteInt(0);
            writer.WriteInt(0);
            writer.WriteByte(3);
            writer.WriteByte(0);
        }
        else
        {
            writer.WriteByte((byte)MessageType.VersionMismatch);
            writer.WriteInt(CurrentProtocol);
        }
        driver.EndSend(writer);
    }

    /// While draining the directory answers list requests with a one-entry notice instead of
    /// its games -- the same shape as the version-mismatch list.
    private void SendDrainingList(NetworkConnection conn)
    {
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.GameList);
        // The same entry shape as the version-mismatch notice: id -1 and port 0, so nothing can
        // actually be joined.
        writer.WriteInt(1);
        writer.WriteInt(-1);
        StringWire.WriteString(ref writer, "SERVER UPDATING - new games open again in a few minutes");
        writer.WriteInt(1);
        writer.WriteInt(0);
        writer.WriteInt(0);
        writer.WriteByte(3);
        writer.WriteByte(0);
        driver.EndSend(writer);
    }

    /// A CreateGame from a client on another protocol is refused the same way -- port 0 means
    /// nothing to join.
    private void SendVersionMismatchCreate(NetworkConnection conn, int clientProtocol)
    {
        Debug.LogWarning($"[{nameof(MatchDirectoryServer)}] Refused a CreateGame from a client "
            + $"on protocol {clientProtocol} (this server runs {CurrentProtocol}).");
        driver.BeginSend(reliablePipeline, conn, out var writer);
        // a client that sent no protocol gets the plain GameCreated refusal
        if (clientProtocol == 0)
        {
            writer.WriteByte((byte)MessageType.GameCreated);
            writer.WriteInt(0);
        }
        else
        {
            writer.WriteByte((byte)MessageType.VersionMismatch);
            writer.WriteInt(CurrentProtocol);
        }
        driver.EndSend(writer);
    }

    /// A client asked to create a new game.
    /// Picks a port from the match-server pool, starts a fresh LockstepServer on it as its own
    /// child GameObject, records it and replies to the requester with that port (0 or -1 when
    /// refused).
    private void HandleCreateGame(NetworkConnection conn, DataStreamReader stream)
    {
        string displayName = StringWire.ReadString(ref stream);
        // The team size is clamped to 1..3 before anything else; a queue ticket may override it
        // later.
        int playersPerTeam = Mathf.Clamp(stream.ReadInt(), 1, 3);
        bool isPrivate = false;
        string privatePartyCode = string.Empty;
        string queueMatchId = string.Empty;   // taken from a verified matchmaking ticket (never a client string)
        int claimedProtocol = 0;

        // an optional trailing flags byte (1 = party-only, 2 = queue match), the creator's
        // ticket and protocol version follow the name and team size
        if (stream.Length - stream.GetBytesRead() >= 1)
        {
            byte flags = stream.ReadByte();
            isPrivate = (flags & 1) != 0;
            string ticket = stream.Length - stream.GetBytesRead() >= 2
                ? StringWire.ReadLongString(ref stream) : string.Empty;
            claimedProtocol = stream.Length - stream.GetBytesRead() >= 4
                ? stream.ReadInt() : 0;
            // Checked before any ticket, so an old client gets UpdateRequired rather than a ticket
            // refusal.
            if (claimedProtocol != CurrentProtocol)
            {
                SendVersionMismatchCreate(conn, claimedProtocol);
                return;
            }
            if (isPrivate)
            {
                // the code is always the creator's own party code, never something this message
                // carried as a free string -- a forged one would name a party nobody is in
                if (!AccountTicket.Enabled || !AccountTicket.TryVerify(ticket, out var claims)
                    || string.IsNullOrEmpty(claims.PartyCode))
                {
                    Debug.LogWarning($"[{nameof(MatchDirectoryServer)}] Refused a party-only CreateGame "
                        + $"'{displayName}': no valid ticket from a party member.");
                    driver.BeginSend(reliablePipeline, conn, out var deny);
                    deny.WriteByte((byte)MessageType.GameCreated);
                    deny.WriteInt(-1);    // -1 = refused, distinct from the port-0 refusals
                    driver.EndSend(deny);
                    return;
                }
                privatePartyCode = claims.PartyCode;
            }
            // Both flags may be set; the queue ticket then overrides the name and the team size.
            if ((flags & 2) != 0)
            {
                // the verified ticket decides the queue match and its size; a ticket that names
                // no match is refused
                if (!AccountTicket.Enabled || !AccountTicket.TryVerify(ticket, out var claims)
                    || string.IsNullOrEmpty(claims.QueueMatch) || claims.QueueSize < 1)
                {
                    Debug.LogWarning($"[{nameof(MatchDirectoryServer)}] Refused a Quick Match "
                        + "CreateGame: the ticket does not name a match.");
                    driver.BeginSend(reliablePipeline, conn, out var deny);
                    deny.WriteByte((byte)MessageType.GameCreated);
                    deny.WriteInt(-1);
                    driver.EndSend(deny);
                    return;
                }
                queueMatchId = claims.QueueMatch;
                playersPerTeam = claims.QueueSize;
                displayName = "Quick Match";
                // a queue match that is already hosted here gets its existing game's port
                foreach (HostedMatch existing in matches)
                    if (existing.Relay != null && !existing.Relay.IsClosed
                        && existing.Relay.QueueMatchId == queueMatchId)
                    {
                        driver.BeginSend(reliablePipeline, conn, out var existWriter);
                        existWriter.WriteByte((byte)MessageType.GameCreated);
                        existWriter.WriteInt(existing.Port);
                        driver.EndSend(existWriter);
                        return;
                    }
            }
        }

        // Catches requests with no trailing bytes, where the protocol check inside the block never
        // ran.
        if (claimedProtocol != CurrentProtocol)
        {
            SendVersionMismatchCreate(conn, claimedProtocol);
            return;
        }

        // Checked after the queue lookup, so members can still reach their already-running queue
        // match while draining.
        if (Draining)
        {
            Debug.Log($"[{nameof(MatchDirectoryServer)}] Draining: refused CreateGame '{displayName}'.");
            driver.BeginSend(reliablePipeline, conn, out var deny);
            deny.WriteByte((byte)MessageType.GameCreated);
            deny.WriteInt(0);    // 0 = no game available, same as an exhausted pool below
            driver.EndSend(deny);
            return;
        }

        // The port is taken only after every refusal check, so a refused request never uses one
        // up.
        if (!TryTakePort(out ushort port))
        {
            Debug.LogError($"[{nameof(MatchDirectoryServer)}] Match port pool exhausted -- "
                + $"rejecting CreateGame.");
            driver.BeginSend(reliablePipeline, conn, out var deny);
            deny.WriteByte((byte)MessageType.GameCreated);
            deny.WriteInt(0);    // 0 = no port available
            driver.EndSend(deny);
            return;
        }

        // The game id is used in the object name before it is incremented below, so name and
        // record agree.
        var matchObject = new GameObject($"MatchRelay_{nextGameId}_{displayName}");
        matchObject.transform.SetParent(transform);
        var relay = matchObject.AddComponent<LockstepServer>();
        relay.Configure(playersPerTeam);
        relay.PrivatePartyCode = privatePartyCode;
        relay.QueueMatchId = queueMatchId;
        relay.AutoClose = true;    // dedicated-server games close themselves once nobody is on them any more
        // write the match record when the match closes
        relay.MatchClosed += MatchRecordSpool.Write;
        relay.StartServer(port);
        if (!relay.IsRunning)
        {
            // the match port could not be bound: drop the half-built relay
            Debug.LogError($"[{nameof(MatchDirectoryServer)}] Match port {port} could not be bound -- "
                + $"rejecting CreateGame '{displayName}'.");
            Destroy(matchObject);
            // The failed port is quarantined as well, not retried at once.
            freedPorts.Add((port, Time.realtimeSinceStartup + PortQuarantineSeconds));    // hand the port back to the pool
            driver.BeginSend(reliablePipeline, conn, out var deny);
            deny.WriteByte((byte)MessageType.GameCreated);
            deny.WriteInt(0);
            driver.EndSend(deny);
            return;
        }

        matches.Add(new HostedMatch { GameId = nextGameId, DisplayName = displayName, PlayersPerTeam = playersPerTeam, Port = port, Relay = relay });
        Debug.Log($"[{nameof(MatchDirectoryServer)}] Created game '{displayName}' id={nextGameId} port={port} playersPerTeam={playersPerTeam}{(isPrivate ? $" PARTY-ONLY party={privatePartyCode}" : "")}{(queueMatchId.Length > 0 ? $" QUICK-MATCH {queueMatchId}" : "")}");
        // Ids increase only for games that really started.
        nextGameId++;
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.GameCreated);
        writer.WriteInt(port);
        driver.EndSend(writer);

    }

    [Serializable]
    private class StatusFile
    {
        public string slot;
        public int protocol;
        public bool listening;
        public bool draining;
        public bool retired;
        public int games;
        public int players;
        public int draining_minutes;
        public long started;
        public long updated;
    }

    /// <summary>
    /// A struct: a copy taken from the list does not change the stored entry.
    /// </summary>
    private struct HostedMatch
    {
        public int GameId;
        public string DisplayName;
        public int PlayersPerTeam;
        public ushort Port;
        public LockstepServer Relay;
    }
}
