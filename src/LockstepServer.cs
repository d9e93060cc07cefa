using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;

public class LockstepServer : MonoBehaviour
{
    private NetworkDriver driver;
    private NetworkPipeline reliablePipeline;

    private readonly List<NetworkConnection> pendingConnections = new List<NetworkConnection>();
    /// <summary>
    /// Index is the player id: seats 0-2 are team A, 3-5 team B. All per-seat arrays share this
    /// index.
    /// </summary>
    private readonly NetworkConnection[] connections = new NetworkConnection[6];
    private readonly bool[] assigned = new bool[6];
    private readonly bool[] disconnected = new bool[6];
    private readonly Guid[] tokens = new Guid[6];

    [SerializeField, Range(1, 3)]
    private int playersPerTeam = 3;
    private bool rosterBroadcast;
    public int SpectatorCount => spectators.Count;
    public bool HasStarted => rosterBroadcast;
    public float SecondsPlayed => runningSince >= 0f
        ? Time.realtimeSinceStartup - runningSince
        : 0f;
    /// <summary>
    /// 90 in a Quick Match, 0 otherwise.
    /// </summary>
    public int SpectatorDelaySeconds => IsQueueMatch
        ? Mathf.RoundToInt(RankedSpectatorDelaySeconds)
        : 0;
    /// <summary>
    /// At 60 ticks a second, the 90 s delay is 5400 ticks.
    /// </summary>
    int SpectatorDelayTicks => IsQueueMatch
        ? Mathf.RoundToInt(RankedSpectatorDelaySeconds * 60f)
        : 0;

    // The account seated here, or 0 for a computer seat or an empty one. Read it,
    // never hold it: the roster changes when people move or leave.
    public int SeatAccount(int seat)
    {
        if (seat < 0 || seat >= 6 || !assigned[seat]
            || disconnected[seat] || seatIsBot[seat]) return 0;
        return seatAccountId[seat];
    }
    /// <summary>
    /// -1 means nothing has gone out yet, so a reconnect then resumes at tick 0.
    /// </summary>
    int highestBroadcastTick = -1;
    const int HistoryResendBatchSize = 8;
    // How far past the last broadcast tick a player's input may arrive. A lockstep client
    // only runs its input delay ahead, so this is far more than any client needs.
    const int MaxPendingTicksAhead = 600;
    /// <summary>
    /// Keyed by tick, one slot per seat; a null slot has not arrived yet.
    /// </summary>
    private readonly Dictionary<int, InputCommand[][]> pendingTicks = new Dictionary<int, InputCommand[][]>();
    /// <summary>
    /// Every broadcast tick is kept until the match closes. Reconnect catch-up, watchers and the
    /// saved replay all read from here.
    /// </summary>
    private readonly Dictionary<int, (InputCommand[][] bundle, byte disconnectMask)> tickHistory = new();
    /// <summary>
    /// Keyed by seat: the next tick to resend, and the tick to stop before.
    /// </summary>
    private readonly Dictionary<byte, (int cursor, int target)> historyResendCursor = new();
    private readonly int[] historyAcked = new int[6];

    // ---------------------------------------------------------------
    // Spectators
    // ---------------------------------------------------------------

    // Watchers receive the same ticks the players got, held back by a delay in a
    // Quick Match. They never send input; the only thing read from them is which
    // ticks they already have.
    public const int MaxSpectators = 8;
    const float RankedSpectatorDelaySeconds = 90f;
    const int SpectatorBatchSize = 24;
    const int SpectatorAckWindow = 96;
    const int HistoryAckWindow = 32;
    private readonly List<Spectator> spectators = new List<Spectator>();
    sealed class Spectator
    {
        public NetworkConnection Conn;
        public int Cursor;
        /// <summary>
        /// -1 means nothing confirmed yet, so the first window covers ticks 0 to 95.
        /// </summary>
        public int Acked = -1;
        public string Name = string.Empty;
    }
    // The last tick a watcher may have: held back by the delay while the match can still go on,
    // all of them once it is over, as no later tick will come to push the delay along.
    int SpectatorReleasedTick => Phase == RelayPhase.Ended
        ? highestBroadcastTick
        : highestBroadcastTick - SpectatorDelayTicks;
    /// <summary>
    /// True while any watcher still has released ticks it has not been sent.
    /// </summary>
    bool SpectatorsStillWatching()
    {
        foreach (var s in spectators)
            if (s.Cursor <= SpectatorReleasedTick) return true;
        return false;
    }

    // Test mode: seats 1-5 start as absent players, so a single client can play alone.
    [SerializeField]
    private bool soloPreview;
    public bool AutoClose = false;
    const float LobbyEmptyGraceSeconds = 30f;
    const float RunningEmptyGraceSeconds = 60f;
    const float EndedEmptyGraceSeconds = 3f;
    const float EndedMaxLingerSeconds = 300f;
    /// <summary>
    /// Three hours, 10,800 s.
    /// </summary>
    const float MaxMatchSeconds = 60f * 60f * 3f;
    const float ForfeitAfterTeamAbsentSeconds = 60f;

    float createdAt;
    float runningSince = -1f;
    float endedAt = -1f;

    public bool IsRunning { get; private set; } = false;
    public RelayPhase Phase { get; private set; } = RelayPhase.Lobby;
    public bool IsClosed { get; private set; } = false;

    public enum RelayPhase
    {
        Lobby = 0,
        Running = 1,
        Ended = 2,
    }

    bool forfeitInjected;

    /// <summary>
    /// Raised once, when the match closes, with the record of how it went and why it ended.
    /// </summary>
    public event Action<MatchRecord> MatchClosed;

    bool AnyBot()
    {
        for (int i = 0; i < 6; i++)
            if (assigned[i] && seatIsBot[i])
                return true;

        return false;
    }

    private readonly string matchId = Guid.NewGuid().ToString("N");
    public string PrivatePartyCode = string.Empty;
    public string QueueMatchId = string.Empty;

    public string GameId => GameIdCode.FromMatchId(matchId);
    public bool IsPrivate => !string.IsNullOrEmpty(PrivatePartyCode);
    public bool IsQueueMatch => !string.IsNullOrEmpty(QueueMatchId);

    public int ConnectedCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < assigned.Length; i++)
                if (assigned[i] && !disconnected[i]) n++;
            return n;
        }
    }

    /// <summary>
    /// -1 means the team is not being timed as absent.
    /// </summary>
    readonly float[] teamAbsentSince = new[] { -1f, -1f };
    int forfeitLoserTeam = -1;

    private readonly List<(NetworkConnection connection, float at)> rejectedConnections = new List<(NetworkConnection connection, float at)>();

    /// <summary>
    /// Seats that were filled at least once. Used to tell which teams ever had a player
    /// and who belongs in the match record.
    /// </summary>
    private bool[] everJoined = new bool[6];

    /// <summary>
    /// Seats whose player dropped while the match was running and has not reconnected.
    /// </summary>
    private bool[] leftBeforeEnd = new bool[6];

    /// <summary>
    /// Each player's own account of who won, and at which tick. The first report ends the
    /// match; all of them are tallied into the record, so a disagreement stays visible.
    /// </summary>
    private byte[] reportedWinner = new byte[6];
    private int[] reportedTick = new int[6];

    /// <summary>
    /// The per-tick state checksums the players send every so often. All players should agree,
    /// every time: if two of them differ, the server notices here rather than waiting for the
    /// match to end on two different pictures, and the match is marked as not counted.
    /// </summary>
    const int MaxHashTicksKept = 64;
    private Dictionary<int, HashVotes> hashVotes = new Dictionary<int, HashVotes>();
    int desyncTick = -1;

    sealed class HashVotes
    {
        /// <summary>
        /// One bit per seat that has reported for this tick.
        /// </summary>
        public byte Mask;
        public readonly int[] Value = new int[6];
    }

    /// <summary>
    /// A player's playtest log arrives as a series of small pieces and is joined back
    /// together here, since the transport has no room for it in one send. Held in memory
    /// until the match closes.
    /// </summary>
    private byte[][][] telemetryParts = new byte[6][][];

    /// <summary>
    /// The finished log per player, or null when that player never sent one. At most one
    /// of these is copied into the resulting `MatchRecord` (`BuildRecord`).
    /// </summary>
    private byte[][] telemetryBlob = new byte[6][];

    /// <summary>
    /// Who each seat belongs to, kept until the seat is cleared, so the record can be built
    /// at any moment. "Who won" is never decided here, only recorded.
    /// </summary>
    private int[] seatAccountId = new int[6];
    private string[] seatUsername = new string[6];
    private string[] seatDisplay = new string[6];
    private string[] seatParty = new string[6];
    /// <summary>
    /// A computer ally. Kept for the record, and so the lobby state can mark the seat.
    /// </summary>
    private bool[] seatIsBot = new bool[6];

    /// <summary>When this seat's owner is muted until (unix seconds), or 0 for nobody. Checked
    /// before a chat message is relayed.</summary>
    long[] seatMutedUntil = new long[6];
    /// <summary>What each seat wears, sent out with the names so the list can draw it
    /// beside the seat.</summary>
    uint[] seatBadge = new uint[6];

    /// <summary>
    /// How large this seat's party said it was (the leader counts as the first). Without this
    /// a later arrival could not see that seats were still to come for that party.
    /// </summary>
    private int[] seatPartySize = new int[6];
    /// <summary>
    /// When this seat was taken (<see cref="Time.realtimeSinceStartup"/>): a party's seats are
    /// only held for a short while after its first member arrived.
    /// </summary>
    private float[] seatedAt = new float[6];
    const float PartyReserveSeconds = 45f;
    const float QueueFillSeconds = 75f;

    /// <summary>
    /// The player id a watcher is assigned. It holds no seat and no input.
    /// </summary>
    public const byte SpectatorPlayerId = 255;

    private readonly bool[] previewKnown = new bool[6];
    private readonly byte[] previewHovered = new byte[6];
    private readonly byte[] previewSelected = new byte[6];
    private readonly byte[] previewLocked = new byte[6];
    private readonly bool[] previewHidden = new bool[6];

    // ---------------------------------------------------------------
    // Chat
    // ---------------------------------------------------------------

    // These come from a text box, and a text box is written by whoever typed
    // it. Nothing here can affect a tick: a message is relayed or it is
    // not, and no unit or command changes because of it.
    private const int MaxChatChars = 200;
    const int ChatBurst = 4;
    const float ChatWindowSeconds = 8f;

    // What was said, kept for the match record. The cap stops a malformed client
    // from growing the list without bound.
    const int MaxLoggedChatLines = 1500;
    /// <summary>
    /// Allocated on a seat's first message.
    /// </summary>
    float[][] chatTimes = new float[6][];            // when each seat last sent, a ring of ChatBurst
    float[][] pingTimes = new float[6][];            // the same, for map pings

    // Shared empty array for a seat that sent no commands.
    static readonly InputCommand[] EmptyCommands = new InputCommand[0];

    readonly List<MatchChatLine> chatLog = new List<MatchChatLine>();
    byte lastLobbyJoined = 255;    // start by announcing the lobby at least once
    /// <summary>
    /// -2 and not -1, because -1 is a real value meaning "no leader" and would look unchanged on
    /// the first check.
    /// </summary>
    int lastLobbyLeader = -2;
    bool lastLobbyCanStart;
    byte lastLobbyBots;
    bool lobbyStateSent;
    /// <summary>
    /// An empty token means no leader has been picked yet.
    /// </summary>
    Guid leaderToken;

    /// <summary>
    /// Must be called before StartServer, which fills the unused seats from this value.
    /// </summary>
    public void Configure(int playersPerTeamForMatch)
    {
        playersPerTeam = playersPerTeamForMatch;
    }

    /// <summary>
    /// Binds the UDP port and starts listening. Seats that this match size does not use
    /// are filled as absent players.
    /// </summary>
    public void StartServer(ushort port = 7777)
    {
        // A second call while already hosting does nothing.
        if (IsRunning) return;

        var settings = new NetworkSettings();
        settings.WithNetworkConfigParameters(
            connectTimeoutMS: 1000,
            maxConnectAttempts: 60,
            disconnectTimeoutMS: 5000,
            heartbeatTimeoutMS: 2000,
            reconnectionTimeoutMS: 2000);
        settings.WithReliableStageParameters(
            windowSize: 128,
            minimumResendTime: 64,
            maximumResendTime: 200);
        driver = NetworkDriver.Create(settings);
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));

        // On failure the driver is disposed and IsRunning stays false, so FixedUpdate does
        // nothing.
        if (driver.Bind(NetworkEndpoint.AnyIpv4.WithPort(port)) != 0)
        {
            Debug.LogError($"[LockstepServer] Could not bind UDP port {port} -- " +
                "something else is already using it. Not hosting.");
            driver.Dispose();
            return;
        }
        driver.Listen();
        IsRunning = true;
        createdAt = Time.realtimeSinceStartup;
        // The empty clock starts at creation, so a lobby nobody joins closes after its 30 s grace.
        emptySince = createdAt;
        // A byte array starts at 0, and 0 counts as a report for team A in BuildRecord, so every
        // seat is set to "no report" (255) before anyone joins.
        for (int t = 0; t < reportedWinner.Length; t++)
            reportedWinner[t] = 255;

        // Seats 1-5 are assigned but absent, so one player joining seat 0 makes the roster full.
        // The early return skips the fill for smaller match sizes.
        if (soloPreview)
        {
            for (int i = 1; i < 6; i++)
            {
                assigned[i] = true;
                disconnected[i] = true;
                tokens[i] = Guid.NewGuid();
            }
            return;
        }

        // With 2 per team, seats 2 and 5 are filled as absent; with 1, seats 1, 2, 4 and 5.
        if (playersPerTeam < 3)
        {
            for (int i = 0; i < 6; i++)
            {
                if (i % 3 >= playersPerTeam)
                {
                    assigned[i] = true;
                    disconnected[i] = true;
                    tokens[i] = Guid.NewGuid();
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (driver.IsCreated) driver.Dispose();
        IsRunning = false;
    }

    private void FixedUpdate()
    {
        if (!IsRunning || !driver.IsCreated) return;

        // The driver is advanced before any events are polled.
        driver.ScheduleUpdate().Complete();

        // Per-connection event loop: polling each connection separately and stopping at
        // Type==Empty means nothing is read past a connection's disconnect marker.
        {
            NetworkConnection socket;
            while ((socket = driver.Accept()) != default(NetworkConnection))
                pendingConnections.Add(socket);

            // Walked backwards so RemoveAt does not shift entries not yet visited.
            for (int i = pendingConnections.Count - 1; i >= 0; i--)
            {
                var connection = pendingConnections[i];
                bool removePending = false;
                NetworkEvent.Type eventType;
                DataStreamReader reader;
                while ((eventType = connection.PopEvent(driver, out reader)) != NetworkEvent.Type.Empty)
                {
                    if (eventType == NetworkEvent.Type.Data)
                    {
                        // Any first message ends the pending stage; only a Hello leads to a seat,
                        // a watcher entry or a rejection.
                        MessageType msg = (MessageType)reader.ReadByte();
                        if (msg == MessageType.Hello)
                            HandleHello(connection, reader);
                        removePending = true;
                    }
                    else if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        removePending = true;
                    }
                }
                if (removePending) pendingConnections.RemoveAt(i);
            }

            // A rejected connection is disconnected once its one-second wait is over.
            for (int i = rejectedConnections.Count - 1; i >= 0; i--)
            {
                if (Time.realtimeSinceStartup >= rejectedConnections[i].at)
                {
                    driver.Disconnect(rejectedConnections[i].connection);
                    rejectedConnections.RemoveAt(i);
                }
            }

            for (int i = 0; i < 6; i++)
            {
                if (!assigned[i] || disconnected[i]) continue;
                var conn = connections[i];
                NetworkEvent.Type eventType;
                DataStreamReader reader;
                while ((eventType = conn.PopEvent(driver, out reader)) != NetworkEvent.Type.Empty)
                {
                    if (eventType == NetworkEvent.Type.Data)
                    {
                        HandleClientData(i, reader);
                    }
                    else if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        // A seat left during a running match stays assigned and is bundled as
                        // absent. In the lobby it is cleared, so someone else can take it.
                        disconnected[i] = true;
                        if (Phase == RelayPhase.Running)
                            leftBeforeEnd[i] = true;
                        else if (Phase == RelayPhase.Lobby && everJoined[i])
                            ClearSeat(i);
                        Debug.LogWarning($"[LockstepServer] Player {i} disconnected -- " +
                            "skipping their future spawns until they reconnect, match continues.");
                        // A tick may have been held behind this player's slot only:
                        // nobody else will send one for it.
                        RecheckPendingTicks();
                    }
                }
            }
        }

        // Starts by itself once all six seats are assigned and none is a computer ally. This is
        // how a Quick Match starts. Seats filled as absent for a smaller match size count as
        // assigned here.
        if (!rosterBroadcast && AssignedCount() == 6 && !AnyBot())
        {
            BroadcastRoster("Roster full");
        }

        UpdateLobby();

        // Without AutoClose the match is never closed here; only the forfeit clock runs.
        if (AutoClose && !IsClosed) UpdateLifecycle();
        else if (!AutoClose && !IsClosed && Phase == RelayPhase.Running) CheckTeamForfeit(Time.realtimeSinceStartup);

        if (IsClosed) return;

        if (historyResendCursor.Count > 0)
        {
            // The keys are copied because entries are removed or rewritten inside the loop.
            var disconnectedPlayers = new List<byte>(historyResendCursor.Keys);
            foreach (var playerId in disconnectedPlayers)
            {
                // A player that drops again loses its catch-up; the next reconnect starts a new
                // one from tick 0.
                if (!assigned[playerId] || disconnected[playerId])
                {
                    historyResendCursor.Remove(playerId);
                    continue;
                }
                var (cursor, target) = historyResendCursor[playerId];
                int resent = 0;
                // Cap how far this catch-up may run ahead of what this player has confirmed,
                // so the replay does not fill the reliable pipeline's window.
                while (cursor < target && cursor < historyAcked[playerId] + 1 + HistoryAckWindow
                    && resent < HistoryResendBatchSize)
                {
                    if (!tickHistory.TryGetValue(cursor, out var entry))
                    {
                        // Kept as a loud failure rather than a silent skip.
                        Debug.LogError($"[LockstepServer] No tickHistory entry for tick={cursor} while " +
                            $"resending to player {playerId} (target={target}) -- this tick will be " +
                            "skipped and the client's replay will likely stall here.");
                        cursor++;
                        resent++;
                        continue;
                    }
                    // A failed send leaves the cursor on this tick, so it is tried again next
                    // frame.
                    if (!SendTickDataTo(connections[playerId], cursor,
                        entry.bundle, entry.disconnectMask, MessageType.HistoryTickData)) break;
                    cursor++;
                    resent++;
                }
                if (cursor >= target)
                    historyResendCursor.Remove(playerId);
                else
                    historyResendCursor[playerId] = (cursor, target);
            }
        }

        PumpSpectators();
    }


    /// <summary>
    /// Clients may never put a Forfeit into their own input; only InjectForfeit adds one. With no
    /// Forfeit present the same array comes back, with no copy made.
    /// </summary>
    static InputCommand[] StripServerOnlyCommands(InputCommand[] commands)
    {
        bool hasForfeit = false;
        foreach (var command in commands)
            if (command.Type == CommandType.Forfeit) { hasForfeit = true; break; }
        if (!hasForfeit) return commands;

        var filtered = new List<InputCommand>(commands.Length);
        foreach (var command in commands)
            if (command.Type != CommandType.Forfeit)
                filtered.Add(command);

        return filtered.ToArray();
    }

    /// <summary>
    /// losingTeamStart is the first seat of the team opposite forfeitLoserTeam: a forfeitLoserTeam
    /// of 0 gives seats 3-5. The command goes to the first connected seat there and only one is
    /// added. With no connected seat there, forfeitInjected stays false and the next broadcast
    /// tries again.
    /// </summary>
    void InjectForfeit(InputCommand[][] bundle)
    {
        int losingTeamStart = (1 - forfeitLoserTeam) * 3;
        for (int s = losingTeamStart; s < losingTeamStart + 3; s++)
        {
            if (!assigned[s] || disconnected[s]) continue;

            var existing = bundle[s] ?? System.Array.Empty<InputCommand>();
            var augmented = new InputCommand[existing.Length + 1];

            Array.Copy(existing, augmented, existing.Length);
            augmented[existing.Length] = new InputCommand
            {
                Team = (TeamID)(byte)forfeitLoserTeam,
                Type = CommandType.Forfeit,
                ParamA = (byte)forfeitLoserTeam
            };
            bundle[s] = augmented;
            forfeitInjected = true;
            Debug.Log($"[LockstepServer] Forfeit: Team {(TeamID)(byte)forfeitLoserTeam} has been gone for {ForfeitAfterTeamAbsentSeconds:0}s -- Team {(TeamID)(byte)(1 - forfeitLoserTeam)} wins.");
            return;
        }
    }

    int TeamConnected(int team)
    {
        int n = 0;
        for (int p = team * 3; p < team * 3 + 3; p++)
            if (assigned[p] && !disconnected[p]) n++;
        return n;
    }

    bool TeamEverPlayed(int team)
    {
        // Whether a team ever had a player is recorded when they join, not when
        // a roster exists.
        for (int p = team * 3; p < team * 3 + 3; p++)
            if (everJoined[p]) return true;
        return false;
    }

    /// <summary>
    /// A match can forfeit once. A team that never had a player cannot forfeit, and when both teams
    /// are empty the abandon grace decides instead.
    /// </summary>
    void CheckTeamForfeit(float now)
    {
        if (forfeitLoserTeam >= 0) return;
        for (int team = 0; team < 2; team++)
        {
            if (!TeamEverPlayed(team) || TeamConnected(team) > 0)
            {
                teamAbsentSince[team] = -1f;
                continue;
            }
            // The first empty check only starts the clock; the 60 s count from there.
            if (teamAbsentSince[team] < 0f) { teamAbsentSince[team] = now; continue; }
            if (now - teamAbsentSince[team] < ForfeitAfterTeamAbsentSeconds) continue;
            if (TeamConnected(1 - team) == 0) continue; // nobody is here at all -- leave it to the abandon grace
            forfeitLoserTeam = team;
            Debug.Log($"[LockstepServer] Team {(TeamID)(byte)team} has had nobody connected for {ForfeitAfterTeamAbsentSeconds:0}s -- declaring a forfeit.");
            return;
        }
    }

    float emptySince = -1f;

    void UpdateLifecycle()
    {
        float now = Time.realtimeSinceStartup;
        // A watcher counts as somebody here: while one is still streaming, the match
        // does not close just because its seats are empty.
        bool noPlayersConnected = ConnectedCount == 0 && !SpectatorsStillWatching();
        if (!noPlayersConnected) emptySince = -1f;
        else if (emptySince < 0f) emptySince = now;
        float emptyFor = noPlayersConnected ? (now - emptySince) : 0f;

        if (Phase == RelayPhase.Running) CheckTeamForfeit(now);

        string reason = null;
        switch (Phase)
        {
            case RelayPhase.Lobby:
                if (noPlayersConnected && emptyFor >= LobbyEmptyGraceSeconds)
                    reason = "lobby abandoned";
                else if (IsQueueMatch && now - createdAt >= QueueFillSeconds)
                    reason = "quick match never filled";
                break;
            case RelayPhase.Running:
                if (noPlayersConnected && emptyFor >= RunningEmptyGraceSeconds)
                    reason = "everyone left mid-match";
                break;
            case RelayPhase.Ended:
                if (noPlayersConnected && emptyFor >= EndedEmptyGraceSeconds)
                    reason = "match finished, everyone left";
                else if (now - endedAt >= EndedMaxLingerSeconds)
                    reason = "match finished, players lingered too long";
                break;
        }

        // The three-hour cap counts from creation and applies in every phase.
        if (reason == null && now - createdAt >= MaxMatchSeconds)
            reason = "maximum match time reached";

        if (reason != null) Close(reason);
    }

    public void StopHosting()
    {
        Close("host left the match");
    }

    void Close(string reason)
    {
        // Closing happens once: MatchClosed is raised once and the driver is disposed once.
        if (IsClosed) return;
        IsClosed = true;

        // The record is built while every seat, report and tick is still in place; the teardown
        // below clears those, so this has to come first.
        MatchRecord record = BuildRecord(reason);
        // The playtest log and the chat are left out of the logged JSON and put back
        // before the record is handed on.
        string blobForDisk = record.Telemetry;
        List<MatchChatLine> chatForReplay = record.Chat;
        record.Telemetry = string.Empty;
        record.Chat = new List<MatchChatLine>();
        Debug.Log(
            $"[LockstepServer] Closing match: {reason}. Record: {JsonUtility.ToJson(record)} " +
            $"(playtest log: {(string.IsNullOrEmpty(blobForDisk) ? "none" : blobForDisk.Length + " chars")}; " +
            $"chat lines kept for staff: {chatForReplay.Count})");
        record.Telemetry = blobForDisk;
        record.Chat = chatForReplay;
        MatchClosed?.Invoke(record);
        // Must run before tickHistory is cleared further down, or there would be no ticks left to
        // save.
        SaveReplay(record);

        if (driver.IsCreated)
        {
            for (int i = 0; i < 6; i++)
            {
                if (assigned[i] && !disconnected[i])
                    driver.Disconnect(connections[i]);
            }
            foreach (var socket in pendingConnections)
                driver.Disconnect(socket);
            foreach (var s in spectators)
                driver.Disconnect(s.Conn);

            // Lets the disconnects go out before the driver is disposed.
            driver.ScheduleUpdate().Complete();
            driver.Dispose();
        }

        pendingConnections.Clear();
        spectators.Clear();
        pendingTicks.Clear();
        tickHistory.Clear();
        historyResendCursor.Clear();
        IsRunning = false;
    }

    /// <summary>
    /// Saves the match's ticks as a replay file, so it can be watched afterwards. Only
    /// when the match really ran.
    /// </summary>
    private void SaveReplay(MatchRecord record)
    {
        // Only an auto-closing match that started and broadcast at least one tick is saved.
        if (!AutoClose || !rosterBroadcast || tickHistory.Count == 0) return;
        try
        {
            var ticks = new List<ReplayTick>(highestBroadcastTick + 1);
            for (int i = 0; i <= highestBroadcastTick; i++)
            {
                // Saving stops at the first missing tick; everything before it still plays.
                if (!tickHistory.TryGetValue(i, out var entry)) break; // a hole only happens by a defect -- what there is still plays
                ticks.Add(new ReplayTick { DisconnectMask = entry.disconnectMask, Bundle = entry.bundle });
            }
            if (ticks.Count == 0) return;
            var header = new ReplayHeader
            {
                GameId = GameId,
                MatchId = matchId,
                Protocol = GameVersion.Protocol,
                EndedUnix = record.EndedUnix,
                StartedUnix = record.EndedUnix - (long)record.PlayedSeconds,
                PlayersPerTeam = record.PlayersPerTeam,
                WinnerTeam = record.WinnerTeam,
                ForfeitWin = record.ForfeitWin,
                Reason = record.Reason,
                Players = record.Players,
            };
            string dir = ReplayFile.ServerVersionFolder(GameVersion.Protocol);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, ReplayFile.FileNameFor(GameId));
            ReplayFile.Write(path, header, ticks);
            Debug.Log($"[Replay] Saved game {GameId}: {ticks.Count} ticks (about {ticks.Count / 60} s) to {path}");
        }
        catch (Exception e)
        {
            Debug.LogError($"[Replay] Could not save the replay for game {GameId}: {e.Message}");
        }
    }

    private MatchRecord BuildRecord(string reason)
    {
        var record = new MatchRecord
        {
            GameId = GameId,
            MatchId = matchId,
            EndedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Reason = reason,
            Started = rosterBroadcast,
            Finished = Phase == RelayPhase.Ended || forfeitInjected,
            ForfeitWin = forfeitInjected,
            PlayersPerTeam = playersPerTeam,
            VsAi = AnyBot(),
            QueueMatchId = QueueMatchId ?? string.Empty,
            PlayedSeconds = runningSince >= 0f ? Time.realtimeSinceStartup - runningSince : 0f,
            Protocol = GameVersion.Protocol,
            Desynced = desyncTick >= 0,
            DesyncTick = desyncTick,
        };

        // Result reports, tallied. Every player that ever joined a started match gets a
        // record -- including one that already left.
        int teamAReports = 0, teamBReports = 0;
        for (int i = 0; i < 6; i++)
        {
            // Every seat is tallied, even one that never joined; such a seat still holds 255 and
            // counts for neither team.
            if (reportedWinner[i] == 0) teamAReports++;
            else if (reportedWinner[i] == 1) teamBReports++;

            // Players are listed only for a started match, including those who left early.
            if (!everJoined[i] || !rosterBroadcast) continue;
            var races = RaceCatalog.All;
            int race = previewKnown[i] ? previewSelected[i] : RaceLimits.Unchosen;
            record.Players.Add(new PlayerRecord
            {
                Slot = i,
                Team = i >= 3 ? 1 : 0,
                LeftEarly = leftBeforeEnd[i],
                ReportedResult = reportedWinner[i] != 255,
                AccountId = seatAccountId[i],
                Username = seatUsername[i] ?? string.Empty,
                PartyCode = seatParty[i] ?? string.Empty,
                Race = race < races.Length ? races[race].displayName : string.Empty,
                RandomPick = previewHidden[i],
                IsComputer = seatIsBot[i],
            });
        }

        // What was written to chat, in the order it was said. Bounded where it is
        // stored (MaxLoggedChatLines).
        record.Chat.AddRange(chatLog);

        for (int i = 0; i < 6; i++)
        {
            if (telemetryBlob[i] == null) continue;
            // The first log found is kept. The others are compared only by the length of their
            // Base64 text.
            if (string.IsNullOrEmpty(record.Telemetry))
                record.Telemetry = Convert.ToBase64String(telemetryBlob[i]);
            else if (Convert.ToBase64String(telemetryBlob[i]).Length != record.Telemetry.Length)
                record.TelemetryMismatch = true;
        }

        if (teamAReports > 0 || teamBReports > 0)
        {
            record.ResultsDisagree = teamAReports > 0 && teamBReports > 0;
            // The majority of reports wins; 2 against 1 gives team 0, and a tie gives -1. Reports,
            // when any exist, decide over a forfeit.
            record.WinnerTeam = teamAReports > teamBReports ? 0
                : teamBReports > teamAReports ? 1 : -1;
        }
        else if (forfeitInjected)
        {
            record.WinnerTeam = 1 - forfeitLoserTeam;
        }

        return record;
    }

    private void HandleHello(NetworkConnection conn, DataStreamReader stream)
    {
        // Read the payload in the order the client wrote it; fields an older build
        // does not send fall back to their defaults, and a protocol mismatch is
        // answered as such instead of as a bad token.
        Guid token = GuidWire.ReadGuid(ref stream);
        // The ticket is read only when at least 2 bytes remain; otherwise it stays empty.
        var ticket = stream.Length - stream.GetBytesRead() >= 2
            ? StringWire.ReadLongString(ref stream) : string.Empty;
        // A hello that stops before this field reads as protocol 0, and is rejected as
        // WrongVersion unless this server runs protocol 0.
        int clientProtocol = stream.Length - stream.GetBytesRead() >= 4 ? stream.ReadInt() : 0;
        if (clientProtocol != GameVersion.Protocol)
        {
            Reject(conn, AuthRejectReason.WrongVersion,
                $"client protocol {clientProtocol}, this server runs {GameVersion.Protocol}");
            return;
        }
        bool wantsBot = stream.Length - stream.GetBytesRead() >= 1 && stream.ReadByte() != 0;
        int botTeam = 0;
        Guid botOwner = default;
        // Any nonzero team byte means team 1.
        if (wantsBot && stream.Length - stream.GetBytesRead() >= 1)
            botTeam = stream.ReadByte() != 0 ? 1 : 0;
        if (wantsBot && stream.Length - stream.GetBytesRead() >= 16)
            botOwner = GuidWire.ReadGuid(ref stream);
        // The spectate flag is only read when no computer ally was asked for.
        bool wantsSpectate = !wantsBot &&
            stream.Length - stream.GetBytesRead() >= 1 && stream.ReadByte() != 0;

        // Any login may ask for this, before anything else is decided about it.
        SendMatchConfig(conn);
        // A player arriving after a desync was detected was not there for the
        // broadcast notice, so it is told here.
        if (desyncTick >= 0 && !wantsBot && !wantsSpectate)
            SendDesyncNotice(conn);

        // A computer ally: only seated for the lobby leader, only while the lobby is open.
        // Handled before there is anything to reconnect to or a ticket to verify.
        if (wantsBot) { HandleBotHello(conn, botTeam, botOwner); return; }

        if (wantsSpectate) { HandleSpectatorHello(conn, ticket); return; }

        // Reconnect path: a connection that re-presents a previously-issued token reclaims its seat.
        // It resumes at the next tick we would have broadcast, and the history before that
        // is resent to it.
        for (int i = 0; i < 6; i++)
        {
            if (assigned[i] && disconnected[i] && tokens[i] == token)
            {
                // Runs while this seat still counts as absent, so ticks that waited only on it go
                // out first. The resume tick below then lies past them, and the returning player
                // is never asked for input on ticks it missed.
                RecheckPendingTicks();
                connections[i] = conn;
                disconnected[i] = false;
                leftBeforeEnd[i] = false;
                everJoined[i] = true;
                TeamID teamId = i < 3 ? TeamID.A : TeamID.B;
                // The history before this tick is resent below; from here on the player gets live
                // ticks like everyone else.
                int resumeTick = highestBroadcastTick + 1;
                SendAssignPlayer(conn, (byte)i, teamId, token, resumeTick);
                SendTeamPreviews(i);
                if (resumeTick > 0)
                {
                    // Resends ticks 0 up to resumeTick, end excluded. The ack is reset so the
                    // first window covers only ticks 0 to 32.
                    historyResendCursor[(byte)i] = (0, resumeTick);
                    historyAcked[i] = -1;
                }
                if (rosterBroadcast)
                    SendRosterComplete(conn);
                if (spectators.Count > 0) SendSpectatorCount(conn);
                Debug.Log($"[LockstepServer] Player {i} reconnected, resuming at tick {resumeTick}.");
                return;
            }
        }

        // A login the signing key will not vouch for is still a player, just a guest --
        // unless a login is required. Private and Quick Match games only seat their own
        // accounts.
        var claims = default(TicketClaims);
        bool accountGiven = false;
        // Account checks run only for an auto-closing match with tickets enabled. Otherwise claims
        // stay at their defaults and the player is a guest.
        if (AutoClose && AccountTicket.Enabled)
        {
            accountGiven = AccountTicket.TryVerify(ticket, out claims);
            if (!accountGiven && AccountTicket.RequireLogin)
            {
                Reject(conn, AuthRejectReason.LoginRequired, "no valid login ticket");
                return;
            }
            // everJoined stays set for a player who left a running match, so the account can only
            // come back through its token.
            if (accountGiven && AccountSeated(claims.AccountId))
            {
                Reject(conn, AuthRejectReason.AlreadyInMatch, "account " + claims.Username + " already has a seat");
                return;
            }

            if (IsPrivate && (!accountGiven || claims.PartyCode != PrivatePartyCode))
            {
                Reject(conn, AuthRejectReason.PrivateGame, "this is a party-only game");
                return;
            }
            if (IsQueueMatch && (!accountGiven || claims.QueueMatch != QueueMatchId))
            {
                Reject(conn, AuthRejectReason.PrivateGame, "this is another group's Quick Match game");
                return;
            }
        }

        bool partyBlocked = false;
        // A Quick Match places the player on the team its ticket names, at the first free seat
        // there, with no party logic.
        int seat = IsQueueMatch
            ? FirstFreeSeat(claims.QueueTeam)
            : ChooseSeat(accountGiven ? claims.PartyCode : string.Empty,
            accountGiven ? claims.PartySize : 0, out partyBlocked);
        if (seat >= 0)
        {
            int i = seat;
            assigned[i] = true;
            disconnected[i] = false;
            everJoined[i] = true;
            connections[i] = conn;
            tokens[i] = Guid.NewGuid();
            seatAccountId[i] = accountGiven ? claims.AccountId : 0;
            seatUsername[i] = accountGiven ? claims.Username : string.Empty;
            seatDisplay[i] = accountGiven && !string.IsNullOrEmpty(claims.Display) ? claims.Display : string.Empty;
            seatParty[i] = accountGiven ? claims.PartyCode : string.Empty;
            seatBadge[i] = accountGiven ? claims.Badge : 0;
            seatMutedUntil[i] = accountGiven ? claims.MutedUntil : 0;
            seatPartySize[i] = accountGiven ? claims.PartySize : 0;
            seatedAt[i] = Time.realtimeSinceStartup;
            TeamID teamId = i < 3 ? TeamID.A : TeamID.B;
            // A new seat starts at tick 0, with no history to catch up.
            SendAssignPlayer(conn, (byte)i, teamId, tokens[i], 0);
            SendTeamPreviews(i);
            Debug.Log($"[LockstepServer] Assigned PlayerId={i} Team={teamId} account={(accountGiven ? claims.Username : "guest")}{(accountGiven && claims.PartyCode.Length > 0 ? " party=" + claims.PartyCode : "")} ({AssignedCount()}/6)");
            return;
        }

        Reject(conn, partyBlocked ? AuthRejectReason.PartyDoesNotFit : AuthRejectReason.MatchFull,
            partyBlocked ? "no team has room for the whole party" : "roster full and token didn't match a disconnected slot");
    }

    /// <summary>
    /// Someone asked to watch. Only a started, non-private match may be watched, by at most
    /// <see cref="MaxSpectators"/> people, and never by an account that plays in it. A watcher
    /// is never given a seat.
    /// </summary>
    void HandleSpectatorHello(NetworkConnection conn, string ticket)
    {
        // A watcher is only let in once the roster has gone out and the lobby is over.
        if (!rosterBroadcast || Phase == RelayPhase.Lobby)
        {
            Reject(conn, AuthRejectReason.NotStarted, "this match has not started");
            return;
        }
        if (IsPrivate)
        {
            Reject(conn, AuthRejectReason.PrivateGame, "a party-only game cannot be watched");
            return;
        }
        if (spectators.Count >= MaxSpectators)
        {
            Reject(conn, AuthRejectReason.SpectatorsFull, $"already {MaxSpectators} spectators");
            return;
        }

        string name = string.Empty;
        if (AutoClose && AccountTicket.Enabled)
        {
            bool accountGiven = AccountTicket.TryVerify(ticket, out var claims);
            if (!accountGiven && AccountTicket.RequireLogin)
            {
                Reject(conn, AuthRejectReason.LoginRequired, "no valid login ticket");
                return;
            }
            if (accountGiven && AccountSeated(claims.AccountId))
            {
                Reject(conn, AuthRejectReason.AlreadyInMatch, "account " + claims.Username + " plays in this match");
                return;
            }
            if (accountGiven) name = claims.Username;
        }

        // A watcher always starts from tick 0 and is fed forward up to the released tick.
        spectators.Add(new Spectator { Conn = conn, Cursor = 0, Acked = -1, Name = name });
        // The resume tick is the first released tick, kept at 0 or above while the delay has not
        // yet passed.
        SendAssignPlayer(conn, SpectatorPlayerId, TeamID.A, Guid.Empty,
            Mathf.Max(0, highestBroadcastTick - SpectatorDelayTicks));
        SendRosterComplete(conn);
        BroadcastSpectatorCount();
        Debug.Log($"[LockstepServer] Spectator joined ({spectators.Count}/{MaxSpectators})" +
            $"{(string.IsNullOrEmpty(name) ? "" : " account=" + name)}; delay {SpectatorDelaySeconds} s, " +
            $"match is at tick {highestBroadcastTick}.");
    }

    void SendSpectatorCount(NetworkConnection conn)
    {
        if (driver.BeginSend(reliablePipeline, conn, out var writer) != 0) return;
        writer.WriteByte((byte)MessageType.SpectatorCount);
        writer.WriteByte((byte)spectators.Count);
        driver.EndSend(writer);
    }

    void BroadcastSpectatorCount()
    {
        for (int i = 0; i < 6; i++)
            if (assigned[i] && !disconnected[i] && !seatIsBot[i])
                SendSpectatorCount(connections[i]);
    }

    // Reads each watcher's acks and leaves, then sends it the next batch of ticks that
    // are past the delay and within what it has confirmed.
    void PumpSpectators()
    {
        if (spectators.Count == 0) return;
        int releasedUpTo = SpectatorReleasedTick;
        for (int i = spectators.Count - 1; i >= 0; i--)
        {
            var s = spectators[i];
            bool left = false;
            NetworkEvent.Type eventType;
            DataStreamReader reader;
            while ((eventType = s.Conn.PopEvent(driver, out reader)) != NetworkEvent.Type.Empty)
            {
                if (eventType == NetworkEvent.Type.Data)
                {
                    // Acks only move forward; an older ack arriving late changes nothing.
                    if ((MessageType)reader.ReadByte() == MessageType.HistoryAck
                        && reader.Length - reader.GetBytesRead() >= 4)
                        s.Acked = Mathf.Max(s.Acked, reader.ReadInt());
                }
                else if (eventType == NetworkEvent.Type.Disconnect)
                {
                    left = true;
                }
            }

            if (left)
            {
                spectators.RemoveAt(i);
                Debug.Log($"[LockstepServer] Spectator left ({spectators.Count} remain).");
                BroadcastSpectatorCount();
                continue;
            }

            // A watcher gets at most 24 ticks a frame, none past the released tick, and none more
            // than 96 past its last ack. With Acked at 100, the cursor stops before 197.
            for (int sent = 0; sent < SpectatorBatchSize
                && s.Cursor <= releasedUpTo && s.Cursor < s.Acked + 1 + SpectatorAckWindow;
                s.Cursor++, sent++)
            {
                // Here the cursor still moves past the missing tick, so the watcher never receives
                // it.
                if (!tickHistory.TryGetValue(s.Cursor, out var entry))
                {
                    Debug.LogError($"[LockstepServer] No tickHistory entry for tick={s.Cursor} while sending " +
                        "to a spectator -- it will be skipped and that spectator's view will stall.");
                    continue;
                }
                // A break skips the loop's increment, so the cursor stays on the tick that failed
                // and it is retried next frame.
                if (!SendTickDataTo(s.Conn, s.Cursor, entry.bundle, entry.disconnectMask,
                    MessageType.HistoryTickData)) break;
            }
        }
    }

    /// <summary>
    /// A computer ally asks for a seat on the given team. Only the lobby leader may add one,
    /// only while the lobby is open, and never in a Quick Match.
    /// </summary>
    void HandleBotHello(NetworkConnection conn, int team, Guid owner)
    {
        int leader = LobbyLeader();
        // The hello must carry the leader's own seat token as its owner; a default Guid never
        // matches.
        if (Phase != RelayPhase.Lobby || rosterBroadcast || IsQueueMatch
            || leader < 0 || owner == default(Guid) || tokens[leader] != owner)
        {
            Reject(conn, AuthRejectReason.MatchFull,
                "computer players are only seated by the lobby leader, while the lobby is open, and never in a Quick Match");
            return;
        }
        int seat = FirstFreeSeat(team);
        if (seat < 0)
        {
            Reject(conn, AuthRejectReason.MatchFull, $"no free seat on team {team} for a computer player");
            return;
        }

        assigned[seat] = true;
        disconnected[seat] = false;
        everJoined[seat] = true;
        // A computer ally is seated with its own connection, like any other player.
        connections[seat] = conn;
        tokens[seat] = Guid.NewGuid();
        seatIsBot[seat] = true;
        seatAccountId[seat] = 0;
        seatUsername[seat] = string.Empty;
        seatDisplay[seat] = string.Empty;
        seatParty[seat] = string.Empty;
        seatBadge[seat] = 0;
        seatMutedUntil[seat] = 0;
        seatPartySize[seat] = 0;
        seatedAt[seat] = Time.realtimeSinceStartup;

        SendAssignPlayer(conn, (byte)seat, seat < 3 ? TeamID.A : TeamID.B, tokens[seat], 0);
        SendTeamPreviews(seat);
        Debug.Log($"[LockstepServer] Assigned PlayerId={seat} Team={(seat < 3 ? TeamID.A : TeamID.B)} as a COMPUTER player for leader {leader} ({AssignedCount()}/6)");
    }

    void Reject(NetworkConnection conn, AuthRejectReason reason, string why)
    {
        Debug.LogWarning($"[LockstepServer] Rejected connection ({reason}): {why}.");
        // The rejection message goes out only when a send can begin; the disconnect is scheduled
        // either way.
        if (driver.BeginSend(reliablePipeline, conn, out var writer) == 0)
        {
            writer.WriteByte((byte)MessageType.AuthRejected);
            writer.WriteByte((byte)reason);
            driver.EndSend(writer);
        }
        // The disconnect waits one second, giving the AuthRejected message time to go out first.
        rejectedConnections.Add((conn, Time.realtimeSinceStartup + 1f));
    }

    bool AccountSeated(int accountId)
    {
        for (int i = 0; i < 6; i++)
            if (everJoined[i] && seatAccountId[i] == accountId)
                return true;
        return false;
    }

    // ---------------------------------------------------------------
    // Seat choice
    // ---------------------------------------------------------------

    int RealPlayersOnTeam(int team)
    {
        int n = 0;
        for (int p = team * 3; p < team * 3 + 3; p++)
            if (assigned[p] && !disconnected[p]) n++;
        return n;
    }

    int FreeSeatsOnTeam(int team)
    {
        int n = 0;
        for (int p = team * 3; p < team * 3 + 3; p++)
            if (!assigned[p]) n++;
        return n;
    }

    /// <summary>
    /// Seats a team is holding for parties still walking in: the members a party said it
    /// had but who have not arrived yet, for a short while after its first member sat down.
    /// </summary>
    int HeldSeatsOnTeam(int team, string exceptParty)
    {
        // A private game holds no seats for anyone.
        if (IsPrivate) return 0;
        int n = 0;
        float now = Time.realtimeSinceStartup;
        for (int p = team * 3; p < team * 3 + 3; p++)
        {
            // The arrival's own party never blocks itself, and a disconnected member holds
            // nothing.
            if (!assigned[p] || disconnected[p] || string.IsNullOrEmpty(seatParty[p])
                || seatParty[p] == exceptParty) continue;
            bool first = true;
            float since = seatedAt[p];
            int here = 0;
            for (int q = team * 3; q < team * 3 + 3; q++)
            {
                if (!assigned[q] || disconnected[q] || seatParty[q] != seatParty[p]) continue;
                if (q < p) first = false;
                here++;
                since = Mathf.Min(since, seatedAt[q]);
            }
            if (first && now - since <= PartyReserveSeconds)
                n += Mathf.Max(0, seatPartySize[p] - here);
        }
        return n;
    }

    int FirstFreeSeat(int team)
    {
        for (int p = team * 3; p < team * 3 + 3; p++)
            if (!assigned[p]) return p;
        return -1;
    }

    int ChooseSeat(string party, int partySize, out bool partyBlocked)
    {
        partyBlocked = false;

        // A private game ignores parties: every arrival is seated on its own.
        if (IsPrivate) party = string.Empty;

        if (!string.IsNullOrEmpty(party))
        {
            // A member of a party already seated joins that party's team, without looking at held
            // seats.
            for (int s = 0; s < 6; s++)
            {
                if (!assigned[s] || disconnected[s] || seatParty[s] != party) continue;
                int seat = FirstFreeSeat(s >= 3 ? 1 : 0);
                if (seat >= 0) return seat;
                // Their party is already here and its team is full: report that honestly
                // instead of seating them on the other team.
                partyBlocked = true;
                return -1;
            }
        }

        // The stated party size is kept to 1-3; a claim of 5 counts as 3, and a missing party
        // counts as 1.
        int size = string.IsNullOrEmpty(party) ? 1 : Mathf.Clamp(partySize, 1, 3);
        int bestTeam = -1;
        int bestHeld = int.MaxValue;
        for (int team = 0; team < 2; team++)
        {
            // With 2 free seats and 1 held for another party, claimable is 1, so a party of 2 does
            // not fit.
            int claimable = FreeSeatsOnTeam(team) - HeldSeatsOnTeam(team, party);
            if (claimable < size) continue;
            // The whole party fits without taking a seat held for somebody else. Where there
            // is a choice, the less busy team wins.
            int busy = RealPlayersOnTeam(team) + HeldSeatsOnTeam(team, party);
            // On a tie team 0 keeps the place, because only a strictly lower count replaces it.
            if (busy < bestHeld) { bestHeld = busy; bestTeam = team; }
        }
        if (bestTeam < 0)
        {
            // A party that fits nowhere is refused; a single arrival takes any free seat,
            // held or not.
            if (!string.IsNullOrEmpty(party)) { partyBlocked = true; return -1; }
            // Team 0 is tried first; -1 only when all six seats are assigned.
            bestTeam = FreeSeatsOnTeam(0) > 0 ? 0 : (FreeSeatsOnTeam(1) > 0 ? 1 : -1);
        }
        return bestTeam >= 0 ? FirstFreeSeat(bestTeam) : -1;
    }

    /// <summary>
    /// What arrival can promise on top of what is already here: the most people the
    /// least-full <i>claimable</i> team will take.
    /// </summary>
    public int MaxTeamFree()
    {
        int A = FreeSeatsOnTeam(0) - HeldSeatsOnTeam(0, string.Empty);
        int B = FreeSeatsOnTeam(1) - HeldSeatsOnTeam(1, string.Empty);
        return Mathf.Max(0, Mathf.Max(A, B));
    }

    /// <summary>
    /// Picks a random implemented race for this seat, avoiding a teammate's pick when asked
    /// to and when any other race is left.
    /// </summary>
    void HandleRandomRace(int playerId, bool notOnTeam)
    {
        var races = RaceCatalog.All;
        var candidates = new List<int>();
        var notConflicting = new List<int>();
        // Only races that are implemented and below RaceLimits.MaxRaces are drawn from.
        for (int r = 0; r < races.Length && r < RaceLimits.MaxRaces; r++)
        {
            if (!races[r].implemented) continue;
            candidates.Add(r);
            bool conflicts = false;
            if (notOnTeam)
            {
                // Only connected teammates with a known pick count as taken.
                for (int otherId = 0; otherId < 6 && !conflicts; otherId++)
                    if (otherId != playerId && otherId < 3 == playerId < 3 && assigned[otherId] && !disconnected[otherId]
                        && previewKnown[otherId] && previewSelected[otherId] == r) conflicts = true;
            }
            if (!conflicts) notConflicting.Add(r);
        }
        if (notConflicting.Count == 0) notConflicting = candidates; // no eligible race free of a teammate
        byte race = candidates.Count == 0 ? RaceLimits.Unchosen
            : (byte)notConflicting[UnityEngine.Random.Range(0, notConflicting.Count)];
        // Stored as if picked and hidden, so the match record has the pick even if
        // the client never announces it again.
        if (race != RaceLimits.Unchosen)
        {
            previewSelected[playerId] = race;
            previewHidden[playerId] = true;
            previewKnown[playerId] = true;
        }
        // The pick is stored before the send, so it is kept even when the reply cannot go out.
        if (driver.BeginSend(reliablePipeline, connections[playerId], out var writer) != 0) return;
        writer.WriteByte((byte)MessageType.RandomRace);
        writer.WriteByte(race);
        driver.EndSend(writer);
    }

    /// <summary>
    /// Only teammates are told the seat's pick is gone, since only they were ever shown it.
    /// </summary>
    void ClearSeat(int i)
    {
        assigned[i] = false;
        disconnected[i] = false;
        everJoined[i] = false;
        seatIsBot[i] = false;
        connections[i] = default(NetworkConnection);
        tokens[i] = default(Guid);
        // ClearSeat runs for a lobby leaver, so the seat's fields must not outlive it.
        seatAccountId[i] = 0;
        seatUsername[i] = string.Empty;
        seatDisplay[i] = string.Empty;
        seatParty[i] = string.Empty;
        seatBadge[i] = 0;
        seatMutedUntil[i] = 0;
        seatPartySize[i] = 0;
        // A seat that was locked in and then left would otherwise still
        // look committed to everyone else.
        previewKnown[i] = false;
        previewHovered[i] = RaceLimits.Unchosen;
        previewSelected[i] = RaceLimits.Unchosen;
        previewLocked[i] = 0;
        previewHidden[i] = false;
        for (int j = 0; j < 6; j++)
            if (j != i && assigned[j] && !disconnected[j] && j < 3 == i < 3)
                SendRacePreview(connections[j], i);
    }

    // Only in a private game, only before the match starts, and only while the player
    // has not locked in: moves the player to a free seat on the other team.
    void TrySwitchTeam(int from, int team)
    {
        // A request for the team the player is already on, or for a team outside 0-1, is ignored.
        if (!IsPrivate || rosterBroadcast || team < 0 || team > 1 || from / 3 == team) return;
        if (previewLocked[from] != 0) return; // committed: stays where it is
        int to = FirstFreeSeat(team);
        if (to < 0) return;

        // The connection stays the same; only the seat's records move.
        connections[to] = connections[from];
        assigned[to] = true;
        disconnected[to] = false;
        tokens[to] = tokens[from];
        everJoined[to] = true;
        seatAccountId[to] = seatAccountId[from];
        seatUsername[to] = seatUsername[from];
        seatDisplay[to] = seatDisplay[from];
        seatParty[to] = seatParty[from];
        seatBadge[to] = seatBadge[from];
        seatMutedUntil[to] = seatMutedUntil[from];
        seatPartySize[to] = seatPartySize[from];
        seatedAt[to] = seatedAt[from];
        // The player's chosen race travels with the player.
        previewKnown[to] = previewKnown[from];
        previewHovered[to] = previewHovered[from];
        previewSelected[to] = previewSelected[from];
        previewLocked[to] = previewLocked[from];
        previewHidden[to] = previewHidden[from];
        // The old seat is emptied completely, so it can be taken again.
        assigned[from] = false;
        disconnected[from] = false;
        everJoined[from] = false;
        connections[from] = default(NetworkConnection);
        tokens[from] = default(Guid);
        seatAccountId[from] = 0;
        seatUsername[from] = string.Empty;
        seatDisplay[from] = string.Empty;
        seatParty[from] = string.Empty;
        seatBadge[from] = 0;
        seatMutedUntil[from] = 0;
        seatPartySize[from] = 0;
        previewKnown[from] = false;
        previewHovered[from] = RaceLimits.Unchosen;
        previewSelected[from] = RaceLimits.Unchosen;
        previewLocked[from] = 0;
        previewHidden[from] = false;

        SendAssignPlayer(connections[to], (byte)to, team == 0 ? TeamID.A : TeamID.B, tokens[to], 0);
        SendTeamPreviews(to);
        for (int j = 0; j < 6; j++)
        {
            if (j == to || !assigned[j] || disconnected[j]) continue;
            // The old team learns that the seat is now empty; the new team learns the player's
            // pick only when one is known.
            if (j < 3 == from < 3) SendRacePreview(connections[j], from); // their team lost one face
            else if (j < 3 == to < 3 && previewKnown[to]) SendRacePreview(connections[j], to); // and gained one
        }
        Debug.Log($"[LockstepServer] Player {from} ({seatUsername[to]}) moved to Team {(TeamID)(byte)team} as player {to}.");
    }

    // Exchanges everything two seats hold, occupied or not.
    static void SwapAt<T>(T[] array, int a, int b)
    {
        T t = array[a];
        array[a] = array[b];
        array[b] = t;
    }

    /// <summary>
    /// Every per-seat array used in the lobby is exchanged here, empty seats too, so a move into a
    /// free seat is a swap with that free seat. A new per-seat array must also be added here, in
    /// TrySwitchTeam and in ClearSeat.
    /// </summary>
    void ExchangeSeats(int a, int b)
    {
        SwapAt(connections, a, b);
        SwapAt(assigned, a, b);
        SwapAt(disconnected, a, b);
        SwapAt(tokens, a, b);
        SwapAt(everJoined, a, b);
        SwapAt(seatAccountId, a, b);
        SwapAt(seatUsername, a, b);
        SwapAt(seatDisplay, a, b);
        SwapAt(seatParty, a, b);
        SwapAt(seatIsBot, a, b);
        SwapAt(seatMutedUntil, a, b);
        SwapAt(seatBadge, a, b);
        SwapAt(seatPartySize, a, b);
        SwapAt(seatedAt, a, b);
        SwapAt(previewKnown, a, b);
        SwapAt(previewHovered, a, b);
        SwapAt(previewSelected, a, b);
        SwapAt(previewLocked, a, b);
        SwapAt(previewHidden, a, b);
    }

    bool HumanLockedIn(int seat) =>
        assigned[seat] && !disconnected[seat] && !seatIsBot[seat] && previewLocked[seat] != 0;

    /// <summary>
    /// The lobby's leader, placing someone: moves a player to another seat, or swaps two.
    /// Only the leader is obeyed, only before the match starts, never in a Quick Match,
    /// and never once a human in either seat is locked in.
    /// </summary>
    void HandleMoveSeat(int sender, int from, int to)
    {
        if (rosterBroadcast || Phase != RelayPhase.Lobby) return;
        if (IsQueueMatch) return; // nobody chose to be here: both seats stand
        if (sender != LobbyLeader()) return;
        if (from < 0 || from >= 6 || to < 0 || to >= 6 || from == to) return;
        if (!assigned[from] || disconnected[from]) return; // somebody has to stand there
        // A seat filled as absent for a smaller match size is also assigned and disconnected, so
        // nobody is moved into it.
        if (assigned[to] && disconnected[to]) return; // they are on their way back
        if (HumanLockedIn(from) || HumanLockedIn(to)) return;

        ExchangeSeats(from, to);

        // After the swap, each occupied seat is told its new player id, team and token.
        foreach (int p in new[] { from, to })
        {
            if (!assigned[p] || disconnected[p]) continue;
            SendAssignPlayer(connections[p], (byte)p, p < 3 ? TeamID.A : TeamID.B, tokens[p], 0);
            SendTeamPreviews(p);
        }
        for (int j = 0; j < 6; j++)
        {
            if (!assigned[j] || disconnected[j] || j == from || j == to) continue;
            // Each other player learns what each changed seat on their own team now shows.
            if (j < 3 == from < 3) SendRacePreview(connections[j], from);
            if (j < 3 == to < 3) SendRacePreview(connections[j], to);
        }
        // After the exchange, assigned[from] is true only when the target seat was occupied, which
        // makes this a swap.
        Debug.Log($"[LockstepServer] Leader {sender} moved seat {from} to seat {to} (they {(assigned[from] ? "swapped" : "moved")}).");
    }

    void RecordChat(int from, byte channel, string text)
    {
        // At the cap the oldest line is dropped.
        if (chatLog.Count >= MaxLoggedChatLines) chatLog.RemoveAt(0);
        chatLog.Add(new MatchChatLine {
            Slot = from,
            AccountId = seatAccountId[from],
            Name = !string.IsNullOrEmpty(seatUsername[from]) ? seatUsername[from] : NameOfSeat(from),
            Channel = channel,
            Second = runningSince >= 0f
                ? (int)(Time.realtimeSinceStartup - runningSince)
                : -1,   // said before the match started
            Text = text,
        });
    }

    /// <summary>
    /// The one display name for a seat: a computer's number, the account's display name,
    /// or "Player n" when the seat never had one.
    /// </summary>
    string NameOfSeat(int i)
    {
        // A computer is numbered within its team: seat 4 is "Computer 2". Seat 0 is "Player 1".
        if (seatIsBot[i]) return "Computer " + (i % 3 + 1);
        string display = seatDisplay[i];
        return !string.IsNullOrEmpty(display) ? display : "Player " + (i + 1);
    }

    /// <summary>
    /// Every seat's display name and badge in one message, so a client can draw who is in
    /// the match.
    /// </summary>
    void SendPlayerNames(NetworkConnection conn)
    {
        if (driver.BeginSend(reliablePipeline, conn, out var writer) != 0) return;
        writer.WriteByte((byte)MessageType.PlayerNames);
        // All six names go out in seat order; an unassigned seat sends an empty name and badge 0.
        for (int i = 0; i < 6; i++)
            StringWire.WriteString(ref writer, assigned[i] ? NameOfSeat(i) : string.Empty);
        for (int i = 0; i < 6; i++)
            writer.WriteUInt(assigned[i] ? seatBadge[i] : 0u);
        driver.EndSend(writer);
    }

    // One message from a seat, checked and relayed -- or dropped. A team message
    // never crosses to the other team.
    void HandleChat(int from, ref DataStreamReader stream)
    {
        byte channel = stream.ReadByte();
        string raw = StringWire.ReadLongString(ref stream);
        // A channel above All, or a message that is only whitespace, is dropped.
        if (channel > (byte)ChatChannel.All || string.IsNullOrWhiteSpace(raw)) return;

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Mute ends are compared in unix seconds.
        if (seatMutedUntil[from] > now) return; // muted: it reaches nobody at all, and says so to nobody

        float realtime = Time.realtimeSinceStartup;
        // A ring of the last 4 send times: when the oldest is under 8 s old, the message is
        // dropped. That allows at most 4 messages in any 8 s. A 0 mark is a slot never used, and a
        // dropped message takes no slot.
        var marks = chatTimes[from] ?? (chatTimes[from] = new float[ChatBurst]);
        int oldest = 0;
        for (int j = 1; j < ChatBurst; j++)
            if (marks[j] < marks[oldest]) oldest = j;
        if (marks[oldest] > 0f && realtime - marks[oldest] < ChatWindowSeconds) return;
        marks[oldest] = realtime;

        var text = new System.Text.StringBuilder(raw.Length);
        foreach (char ch in raw)
            if (!char.IsControl(ch)) text.Append(ch); // no control characters typed by hand
        // Cut after the control characters are removed: 250 kept characters become 200.
        if (text.Length > MaxChatChars) text.Length = MaxChatChars;
        // A message made only of control characters is dropped.
        if (text.Length == 0) return;

        string message = text.ToString();
        // Recorded before any send, so it is in the record even if no send succeeds.
        RecordChat(from, channel, message);

        // The sender is included, so it sees its own message come back.
        for (int i = 0; i < 6; i++)
        {
            if (!assigned[i] || disconnected[i]) continue;
            if (channel == (byte)ChatChannel.Team && (i < 3 != from < 3)) continue; // walls hold here too
            if (driver.BeginSend(reliablePipeline, connections[i], out var writer) != 0) continue;
            writer.WriteByte((byte)MessageType.ChatBroadcast);
            writer.WriteByte((byte)from);
            writer.WriteByte(channel);
            StringWire.WriteLongString(ref writer, message);
            driver.EndSend(writer);
        }
    }

    // === Map pings: the rings that appear where someone clicks =============
    //
    // Relayed only to the sender's own team, rate-limited per seat, and only with a
    // known kind and finite coordinates.
    void HandlePing(int from, ref DataStreamReader stream)
    {
        const int PingBurst = 3;
        const float PingWindowSeconds = 9.5f;

        byte kind = stream.ReadByte();
        float x = stream.ReadFloat();
        float y = stream.ReadFloat();
        // The order flag is masked out before the kind is checked against the known kinds.
        if ((kind & ~PingRules.OrderFlag) >= PingRules.KindCount || float.IsNaN(x) || float.IsNaN(y)
            || float.IsInfinity(x) || float.IsInfinity(y)) return;

        float realtime = Time.realtimeSinceStartup;
        var marks = pingTimes[from] ?? (pingTimes[from] = new float[PingBurst]);
        int oldest = 0;
        for (int j = 1; j < marks.Length; j++)
            if (marks[j] < marks[oldest]) oldest = j;
        // At most 3 pings in any 9.5 s per seat.
        if (marks[oldest] > 0f && realtime - marks[oldest] < PingWindowSeconds) return;
        marks[oldest] = realtime;

        for (int i = 0; i < 6; i++)
        {
            if (!assigned[i] || disconnected[i] || i < 3 != from < 3) continue;
            if (driver.BeginSend(reliablePipeline, connections[i], out var writer) != 0) continue;
            writer.WriteByte((byte)MessageType.PingBroadcast);
            writer.WriteByte((byte)from);
            writer.WriteByte(kind);
            writer.WriteFloat(x);
            writer.WriteFloat(y);
            driver.EndSend(writer);
        }
    }

    void SendRacePreview(NetworkConnection conn, int aboutPlayer)
    {
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.RacePreviewBroadcast);
        writer.WriteByte((byte)aboutPlayer);
        // A hidden pick is sent as nothing; only whether it is locked is shown.
        writer.WriteByte(previewHidden[aboutPlayer] ? RaceLimits.Unchosen : previewHovered[aboutPlayer]);
        writer.WriteByte(previewHidden[aboutPlayer] ? RaceLimits.Unchosen : previewSelected[aboutPlayer]);
        writer.WriteByte(previewLocked[aboutPlayer]);
        driver.EndSend(writer);
    }

    void SendTeamPreviews(int toPlayer)
    {
        // New lobby connection, or a reconnect: give that player the known picks of
        // everyone on their own team.
        for (int j = 0; j < 6; j++)
        {
            // Only picks that are known and on the player's own team are sent.
            if (j == toPlayer || !previewKnown[j] || j < 3 != toPlayer < 3) continue;
            SendRacePreview(connections[toPlayer], j);
        }
    }

    private int AssignedCount()
    {
        int n = 0;
        for (int i = 0; i < assigned.Length; i++) if (assigned[i]) n++;
        return n;
    }

    private void SendAssignPlayer(NetworkConnection conn, byte playerId, TeamID team, Guid token, int resumeTick)
    {
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.AssignPlayer);
        writer.WriteByte(playerId);
        writer.WriteByte((byte)team);
        GuidWire.WriteGuid(ref writer, token);
        writer.WriteInt(resumeTick);
        driver.EndSend(writer);
    }

    private void BroadcastRoster(string reason)
    {
        // The phase switches to Running here. A seat that connects later gets RosterComplete from
        // the reconnect or spectator path.
        rosterBroadcast = true;
        Phase = RelayPhase.Running;
        runningSince = Time.realtimeSinceStartup;

        Debug.Log($"[LockstepServer] {reason} -- broadcasting RosterComplete.");

        for (int i = 0; i < 6; i++)
        {
            if (assigned[i] && !disconnected[i])
                SendRosterComplete(connections[i]);
        }
    }

    // ---------------------------------------------------------------
    // Lobby leadership
    // ---------------------------------------------------------------

    // Only the seat that joined first may start the match, and the rest are
    // its guests; every connected player learns who that is, so they can agree.

    /// <summary>
    /// The connected human seat that arrived first. Tokens are how seats are named (they
    /// survive a reconnect), so the leader is a token, not a seat index.
    /// </summary>
    int LobbyLeader()
    {
        // The leader is found by token, so it stays with the same player when that player moves
        // seat. Tokens travel with TrySwitchTeam and ExchangeSeats.
        if (leaderToken != Guid.Empty)
        {
            for (int i = 0; i < 6; i++)
                if (assigned[i] && !disconnected[i] && !seatIsBot[i] && tokens[i] == leaderToken) return i;
        }
        // When the leader is gone, the lowest connected human seat takes over, and its token is
        // kept so leadership does not jump back on a later call.
        for (int i = 0; i < 6; i++)
        {
            if (assigned[i] && !disconnected[i] && !seatIsBot[i])
            {
                leaderToken = tokens[i];
                return i;
            }
        }
        // No connected human is left: the next call picks a leader afresh.
        leaderToken = default;
        return -1;
    }

    // ---------------------------------------------------------------
    // Starting the match

    // Ready only counts when both teams have somebody on them: there is no game to
    // start with one side empty.

    bool BothTeamsHavePlayers()
    {
        bool a = false, b = false;
        for (int i = 0; i < 6; i++)
        {
            if (!assigned[i] || disconnected[i]) continue;
            if (i < 3) a = true; else b = true;
        }
        return a && b;
    }

    bool AllConnectedLocked()
    {
        // At least one seat must be connected for this to ever be true at all.
        bool anyConnected = false;
        for (int i = 0; i < 6; i++)
        {
            if (!assigned[i] || disconnected[i]) continue;
            anyConnected = true;
            if (previewLocked[i] == 0) return false;
        }
        return anyConnected;
    }

    /// <summary>
    /// The lobby's shared truth -- who is seated, who leads it, whether it can be started,
    /// whether it is private, and which seats are computer allies. Sent only when it changes.
    /// </summary>
    void UpdateLobby()
    {
        if (rosterBroadcast) return;
        byte joined = 0;
        for (int i = 0; i < 6; i++)
            if (assigned[i] && !disconnected[i]) joined = (byte)(joined | (1 << i));

        int leader = LobbyLeader();
        // A Quick Match is never shown as startable, since nobody's click starts it.
        bool canStart = !IsQueueMatch && AllConnectedLocked() && BothTeamsHavePlayers();
        byte bots = 0;
        for (int i = 0; i < 6; i++)
            if (assigned[i] && !disconnected[i] && seatIsBot[i])
                bots = (byte)(bots | (1 << i));
        // Sent only when something changed; whether the game is private does not change while it
        // runs.
        if (lobbyStateSent && joined == lastLobbyJoined && leader == lastLobbyLeader
            && canStart == lastLobbyCanStart && bots == lastLobbyBots) return;

        lastLobbyBots = bots;
        lobbyStateSent = true;
        lastLobbyJoined = joined;
        lastLobbyLeader = leader;
        lastLobbyCanStart = canStart;

        for (int i = 0; i < 6; i++)
        {
            if ((joined & (1 << i)) == 0) continue;
            if (driver.BeginSend(reliablePipeline, connections[i], out var writer) != 0) continue;
            writer.WriteByte((byte)MessageType.LobbyState);
            writer.WriteByte(joined);
            // 255 means no leader.
            writer.WriteByte(leader < 0 ? (byte)255 : (byte)leader);
            writer.WriteByte(canStart ? (byte)1 : (byte)0);
            writer.WriteByte(IsPrivate ? (byte)1 : (byte)0);
            writer.WriteByte(bots);
            driver.EndSend(writer);
        }
    }

    // The leader starts the match: the empty seats are filled as absent players and
    // the roster goes out.
    void HandleStartGame(int playerId)
    {
        if (rosterBroadcast) return;
        // A Quick Match starts by itself once it is full; nobody's click starts it.
        if (IsQueueMatch) return;
        if (playerId != LobbyLeader() || !AllConnectedLocked() || !BothTeamsHavePlayers())
        {
            Debug.LogWarning(
                $"[LockstepServer] Ignored StartGame from player {playerId} -- only the lobby leader may start, " +
                "only once every connected player has locked in, and only with at least one player on each team.");
            return;
        }

        int connectedCount = 0;
        for (int i = 0; i < 6; i++)
            if (assigned[i] && !disconnected[i]) connectedCount++;

        // Every empty seat becomes absent, so every tick can complete without input from it.
        for (int i = 0; i < 6; i++)
        {
            if (!assigned[i])
            {
                assigned[i] = true;
                disconnected[i] = true;
                tokens[i] = Guid.NewGuid();
            }
        }

        BroadcastRoster($"Host started the match with {connectedCount} player(s)");
    }

    private void SendRosterComplete(NetworkConnection conn)
    {
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.RosterComplete);
        driver.EndSend(writer);
        SendPlayerNames(conn);
    }

    private void SendMatchConfig(NetworkConnection conn)
    {
        driver.BeginSend(reliablePipeline, conn, out var writer);
        writer.WriteByte((byte)MessageType.MatchConfig);
        writer.WriteByte((byte)playersPerTeam);
        StringWire.WriteString(ref writer, GameId);
        driver.EndSend(writer);
    }

    private void HandleClientData(int playerId, DataStreamReader stream)
    {
        var messageType = (MessageType)stream.ReadByte();

        if (messageType == MessageType.HistoryAck)
        {
            int acked = stream.ReadInt();
            // The confirmed tick only moves forward.
            if (acked > historyAcked[playerId]) historyAcked[playerId] = acked;
            return;
        }

        if (messageType == MessageType.RacePreview)
        {
            previewHovered[playerId] = stream.ReadByte();
            previewSelected[playerId] = stream.ReadByte();
            previewLocked[playerId] = stream.ReadByte();
            // Old clients never include this byte; their choices stay visible, as before.
            previewHidden[playerId] = stream.Length - stream.GetBytesRead() >= 1 && stream.ReadByte() != 0;
            previewKnown[playerId] = true;
            for (int j = 0; j < 6; j++)
            {
                if (j == playerId) continue;
                if (!assigned[j] || disconnected[j]) continue;
                if (j < 3 != playerId < 3) continue; // their team doesn't get to see this
                SendRacePreview(connections[j], playerId);
            }
            return;
        }

        if (messageType == MessageType.Chat)
        {
            HandleChat(playerId, ref stream);
            return;
        }

        if (messageType == MessageType.Ping)
        {
            HandlePing(playerId, ref stream);
            return;
        }

        if (messageType == MessageType.RequestRandomRace)
        {
            HandleRandomRace(playerId, stream.ReadByte() != 0);
            return;
        }

        if (messageType == MessageType.RequestTeam)
        {
            TrySwitchTeam(playerId, stream.ReadByte());
            return;
        }

        if (messageType == MessageType.MoveSeat)
        {
            if (stream.Length - stream.GetBytesRead() >= 2)
                HandleMoveSeat(playerId, stream.ReadByte(), stream.ReadByte());
            return;
        }

        if (messageType == MessageType.StartGame)
        {
            HandleStartGame(playerId);
            return;
        }

        if (messageType == MessageType.TelemetryChunk)
        {
            HandleTelemetryChunk(playerId, ref stream);
            return;
        }

        if (messageType == MessageType.StateHash)
        {
            if (stream.Length - stream.GetBytesRead() >= 8)
                HandleStateHash(playerId, stream.ReadInt(), stream.ReadInt());
            return;
        }

        if (messageType == MessageType.MatchResult)
        {
            byte winner = stream.ReadByte();
            int tick = stream.ReadInt();
            // A result counts only after the start and only for team 0 or 1. A later report from
            // the same seat replaces its earlier one.
            if (!rosterBroadcast || winner > 1) return;
            reportedWinner[playerId] = winner;
            reportedTick[playerId] = tick;
            if (Phase == RelayPhase.Running)
            {
                // The first result report ends the match.
                Phase = RelayPhase.Ended;
                endedAt = Time.realtimeSinceStartup;
                Debug.Log($"[LockstepServer] Match over -- player {playerId} reports Team {(TeamID)winner} won at tick {tick}.");
            }
            return;
        }

        if (messageType != MessageType.TickData) return;

        int tickToSend = stream.ReadInt();
        // A tick that has already gone out, or one far beyond anything a client can be
        // waiting on, is dropped rather than held in pendingTicks.
        if (tickToSend <= highestBroadcastTick
            || tickToSend > highestBroadcastTick + MaxPendingTicksAhead) return;
        var bundle = StripServerOnlyCommands(InputCommand.ReadArray(ref stream));

        if (!pendingTicks.TryGetValue(tickToSend, out var arr))
        {
            arr = new InputCommand[6][];
            pendingTicks[tickToSend] = arr;
        }

        // A second send for the same tick from the same seat replaces the first.
        arr[playerId] = bundle;

        // A disconnected seat needs no entry; every connected seat must have sent something for
        // this tick first.
        if (AllSlotsFilled(arr))
        {
            BroadcastTickData(tickToSend, arr);
            pendingTicks.Remove(tickToSend);
        }
    }

    void HandleStateHash(int playerId, int tick, int hash)
    {
        // Ticks below 1 are ignored, and so is everything once a desync has been recorded.
        if (!rosterBroadcast || tick <= 0 || desyncTick >= 0) return;

        if (!hashVotes.TryGetValue(tick, out var votes))
        {
            // A desync is noticed within a few ticks, so anything older than the rest
            // is history nobody will compare against.
            if (hashVotes.Count >= MaxHashTicksKept)
            {
                int oldest = int.MaxValue;
                foreach (int old in hashVotes.Keys) if (old < oldest) oldest = old;
                hashVotes.Remove(oldest);
            }
            votes = new HashVotes();
            hashVotes[tick] = votes;
        }

        // Compared against every seat that already reported this tick; the first difference marks
        // the desync.
        for (int other = 0; other < 6; other++)
        {
            if (other == playerId || (votes.Mask & (1 << other)) == 0) continue;
            if (votes.Value[other] == hash) continue;

            desyncTick = tick;
            Debug.LogWarning($"[Desync] Game {GameId}: players {other} and {playerId} disagree at tick {tick} (hash {votes.Value[other]} vs {hash}). This match will not be counted.");
            for (int i = 0; i < 6; i++)
                if (assigned[i] && !disconnected[i] && !seatIsBot[i]) SendDesyncNotice(connections[i]);
            // Never treated as agreement: every tick after this is already wrong.
            hashVotes.Clear();
            return;
        }

        // A second report from the same seat for the same tick replaces the first.
        votes.Value[playerId] = hash;
        votes.Mask |= (byte)(1 << playerId);
    }

    void SendDesyncNotice(NetworkConnection conn)
    {
        if (driver.BeginSend(reliablePipeline, conn, out var writer) != 0) return;
        writer.WriteByte((byte)MessageType.DesyncNotice);
        writer.WriteInt(desyncTick);
        driver.EndSend(writer);
    }

    /// <summary>
    /// One piece of a player's playtest log, joined back together with every other
    /// piece of the same upload. Out-of-range values are dropped.
    /// </summary>
    void HandleTelemetryChunk(int playerId, ref DataStreamReader stream)
    {
        // Each seat sends one finished log; later pieces are ignored, as is anything before the
        // start.
        if (!rosterBroadcast || telemetryBlob[playerId] != null) return;
        if (stream.Length - stream.GetBytesRead() < 4) return;

        // Four header bytes: piece index, piece count, then a two-byte length.
        int index = stream.ReadByte();
        int total = stream.ReadByte();
        int length = stream.ReadUShort();
        // At most 250 pieces of at most 1000 bytes each; the sender is not trusted beyond that.
        if (total == 0 || total > 250 || index >= total || length > 1000) return;
        if (length > stream.Length - stream.GetBytesRead()) return;

        var parts = telemetryParts[playerId];
        // A piece with a different count starts the collection over and drops the pieces already
        // kept.
        if (parts == null || parts.Length != total) telemetryParts[playerId] = parts = new byte[total][];
        var data = new byte[length];
        for (int i = 0; i < length; i++) data[i] = stream.ReadByte();
        // A repeated index replaces the earlier piece.
        parts[index] = data;

        int joinedLength = 0;
        for (int i = 0; i < total; i++)
        {
            // Nothing is joined until every piece is in.
            if (parts[i] == null) return;
            joinedLength += parts[i].Length;
        }
        var blob = new byte[joinedLength];
        int at = 0;
        for (int i = 0; i < total; i++) { Buffer.BlockCopy(parts[i], 0, blob, at, parts[i].Length); at += parts[i].Length; }
        telemetryBlob[playerId] = blob;
        telemetryParts[playerId] = null;
    }

    private bool AllSlotsFilled(InputCommand[][] bundle)
    {
        // A null slot is allowed only for a disconnected seat.
        for (int i = 0; i < bundle.Length; i++)
            if (bundle[i] == null && !disconnected[i]) return false;
        return true;
    }

    // When a player disconnects or reconnects, a tick may already be complete and waiting
    // in pendingTicks -- nothing else will ever arrive to trigger its broadcast.
    private void RecheckPendingTicks()
    {
        List<int> ready = null;
        foreach (var kvp in pendingTicks)
        {
            if (AllSlotsFilled(kvp.Value))
            {
                (ready ??= new List<int>()).Add(kvp.Key);
            }
        }
        if (ready == null) return;
        // Sorted so several ready ticks go out in ascending order and highestBroadcastTick rises
        // one step at a time.
        ready.Sort();
        foreach (var tick in ready)
        {
            BroadcastTickData(tick, pendingTicks[tick]);
            pendingTicks.Remove(tick);
        }
    }

    private void BroadcastTickData(int tick, InputCommand[][] bundle)
    {
        // highestBroadcastTick never moves back.
        if (tick > highestBroadcastTick) highestBroadcastTick = tick;

        // The forfeit goes into the first tick broadcast after the decision, and before that tick
        // is stored, so history resends, watchers and the replay all carry the same command.
        if (forfeitLoserTeam >= 0 && !forfeitInjected)
            InjectForfeit(bundle);

        // The mask is taken at broadcast time and stored with the tick, so a resent tick carries
        // the seats that were gone when it first went out. Seats 1 and 5 gone gives 2 + 32 = 34.
        byte disconnectMask = 0;
        for (int i = 0; i < disconnected.Length; i++)
            if (disconnected[i]) disconnectMask |= (byte)(1 << i);

        tickHistory[tick] = (bundle, disconnectMask);

        for (int i = 0; i < 6; i++)
        {
            if (!assigned[i] || disconnected[i]) continue;
            SendTickDataTo(connections[i], tick, bundle, disconnectMask, MessageType.TickData);
        }
    }

    private bool SendTickDataTo(NetworkConnection conn, int tick, InputCommand[][] bundle,
        byte disconnectMask, MessageType messageType)
    {
        int result = driver.BeginSend(reliablePipeline, conn, out var writer);
        if (result != 0)
        {
            Debug.LogWarning(
                $"[LockstepServer] BeginSend failed tick={tick} type={messageType} result={result}");
            return false;
        }
        writer.WriteByte((byte)messageType);
        writer.WriteInt(tick);
        writer.WriteByte(disconnectMask);
        foreach (var commands in bundle)
            InputCommand.WriteArray(ref writer, commands ?? EmptyCommands);
        driver.EndSend(writer);
        return true;
    }
}
