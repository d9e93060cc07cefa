using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Client side of the lockstep match (up to three players per team, 2 teams): joins the relay
/// server with a reconnect token, sends this seat's orders each tick while staying at most a fixed
/// lead in front of the server's confirmed tick, and runs the simulation one confirmed tick at a time.
/// Replays, the sandbox, tutorials and matches against computer players run through the same path locally.
/// </summary>
public class LockstepClient : MonoBehaviour
{
    // Display name, e.g. "Team A : 1 (Host)". Empty until the server assigns a seat.
    string displayLabel = "";
    int hudPanelVersion = -1;
    string instanceTag = "default";

    NetworkDriver driver;
    NetworkConnection connection;
    NetworkPipeline reliablePipeline;

    FixedStepSimulationSystemGroup fixedStepGroup;
    readonly List<InputCommand> pendingLocalCommands = new List<InputCommand>();
    readonly Dictionary<int, InputCommand[][]> confirmedTicks = new Dictionary<int, InputCommand[][]>();
    readonly Dictionary<int, byte> confirmedDisconnectMasks = new Dictionary<int, byte>();

    int localTick;
    int nextTickToProcess;
    const int MaxTicksAhead = 20;
    int catchUpTarget;
    const int MaxCatchUpTicksPerFrame = 200;
    const int ProtocolVersion = GameVersion.Protocol;

    PanelRenderer hudPanelRenderer;
    Label connectionPlayerLabel;
    Label connectionCatchupLabel;

    [DllImport("user32.dll", EntryPoint = "SetWindowText", CharSet = CharSet.Auto)]
    static extern bool SetWindowText(IntPtr hWnd, string lpString);

    public bool IsReplay { get; private set; }        // true while watching a saved match with the same systems
    public ReplayData Replay { get; private set; }    // the match being watched
    public int CurrentTick => nextTickToProcess;      // which beat is being shown right now
    public int ReplayCurrentTick => nextTickToProcess;
    public int ReplayTotalTicks => Replay == null ? 0 : Replay.Ticks.Count;   // how many beats the file holds
    public bool ReplayFinished => IsReplay && nextTickToProcess >= ReplayTotalTicks;  // true once every beat has played
    public bool ReplaySeeking => IsReplay && ReplaySeekTarget >= 0;

    public string GameId { get; private set; } = string.Empty;
    public float ReplaySpeed = 1f;
    public bool ReplayPaused;
    public int ReplaySeekTarget { get; private set; } = -1;
    float replayCarry;
    const int MaxReplayTicksPerFrame = 200;
    const long SeekFrameBudgetMs = 12;

    /// <summary>
    /// Asks to skip to a different beat in the match being watched.
    /// <para>
    /// A replay file holds only the orders, so the beats in between have to be simulated. A jump
    /// forward is stepped through by <see cref="TickReplay"/>; a jump backward restarts the replay
    /// from the start and runs it up to the requested tick.
    /// </para>
    /// </summary>
    public void ReplaySeek(int tick)
    {
        if (!IsReplay || Replay == null) return;
        // Clamping to Count (not Count - 1) allows a seek to the very end, where ReplayFinished
        // becomes true.
        tick = Mathf.Clamp(tick, 0, Replay.Ticks.Count);

        // Forward seeks include the current tick, so seeking to where the replay already is
        // becomes a no-op target.
        if (tick >= nextTickToProcess)
        {
            // Ahead of the shown tick: TickReplay steps forward to it.
            ReplaySeekTarget = tick;
            return;
        }

        // Simulation state cannot be stepped backwards, so a backward seek starts the replay over
        // and runs it forward to the tick.
        MatchSession.RestartReplay(Replay, tick, ReplaySpeed, ReplayPaused);
    }

    public TeamID LocalTeam { get; private set; }
    public bool RosterComplete { get; private set; }
    public bool ConnectionLost { get; private set; }
    public bool ViaServer { get; private set; }
    public bool IsHost { get; private set; }
    const ushort MatchPort = 7777;

    /// <summary>Where a player is in the lobby, who is host, and whether the match can start.
    /// Everyone gets the same answers, so everyone's screen looks the same.</summary>
    public bool LobbyKnown { get; private set; }
    public byte LobbyJoinedMask { get; private set; }
    public bool LobbyCanStart { get; private set; }
    public bool LobbyPrivate { get; private set; }
    public bool IsLobbyLeader => PlayerId != 255 && LobbyLeaderId == PlayerId;

    public byte PlayerId { get; private set; } = 255;
    public string AuthTicket = string.Empty;
    public int LobbyLeaderId { get; private set; } = -1;
    public readonly RacePreviewInfo[] TeamPreviews = new RacePreviewInfo[6];
    public readonly string[] PlayerNames = new string[6];
    public readonly uint[] PlayerBadgeBits = new uint[6];

    public struct RacePreviewInfo
    {
        public bool Known;
        public byte Hovered;
        public byte Selected;
        public bool Locked;
    }

    public void SendRequestTeam(byte team)
    {
        if (!driver.IsCreated || PlayerId == 255) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.RequestTeam);
        writer.WriteByte(team);
        driver.EndSend(writer);
    }

    /// <summary>
    /// Asks the server to move a player from one seat to another. Lobby leader only.
    /// </summary>
    public void SendMoveSeat(int from, int to)
    {
        if (!driver.IsCreated || PlayerId == 255 || !IsLobbyLeader) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.MoveSeat);
        writer.WriteByte((byte)from);
        writer.WriteByte((byte)to);
        driver.EndSend(writer);
    }

    /// <summary>The lobby host clicks Play to start the match.</summary>
    public void SendStartGame()
    {
        if (!driver.IsCreated || PlayerId == 255) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.StartGame);
        driver.EndSend(writer);
    }

    // ====================== Game result report ======================
    bool resultSent;
    bool telemetrySent;

    /// <summary>Reports the winning team and the tick it was decided at. Sent at most once.</summary>
    public void SendMatchResult(TeamID winner)
    {
        if (resultSent || !driver.IsCreated || PlayerId == 255) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.MatchResult);
        writer.WriteByte((byte)winner);
        writer.WriteInt(nextTickToProcess);
        driver.EndSend(writer);
        // The flag is set only after a successful send, so a send that could not start can be
        // retried.
        resultSent = true;
    }

    /// <summary>
    /// Sends this player's playtest log (<see cref="TelemetryCollector"/>) to the server.
    /// Split into chunks because a log can be larger than a single network
    /// datagram; the server reassembles them. Sent at most once.
    /// </summary>
    public void SendTelemetry(byte[] blob)
    {
        // Nothing is sent for a null or empty log, and the flag is left unset so a later call can
        // still send one.
        if (telemetrySent || blob == null || blob.Length == 0) return;
        if (!driver.IsCreated || PlayerId == 255) return;
        // The flag is set before anything is sent. A log that is too large, or that fails partway,
        // is not tried again.
        telemetrySent = true;

        // The slice index and count each travel in one byte.
        const int chunkBytes = 900;
        // A ceiling division, so a partial last chunk still counts as a slice. 1801 bytes make 3
        // slices of 900, 900 and 1.
        int total = (blob.Length + chunkBytes - 1) / chunkBytes;
        // The slice index and count each go out as a single byte. With 250 slices the limit is
        // 225000 bytes.
        if (total > 250)
        {
            UnityEngine.Debug.LogWarning($"[Telemetry] The log is {blob.Length} bytes " +
                "-- too large to send, dropped.");
            return;
        }

        for (int part = 0; part < total; part++)
        {
            if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter w) != 0)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Telemetry] Could not send slice {part + 1} of {total}; the rest of the log is dropped.");
                return;
            }
            int start = part * chunkBytes;
            // Only the last slice can be shorter than 900 bytes. Its length travels as a ushort.
            int length = System.Math.Min(chunkBytes, blob.Length - start);
            w.WriteByte((byte)MessageType.TelemetryChunk);
            w.WriteByte((byte)part);
            w.WriteByte((byte)total);
            w.WriteUShort((ushort)length);
            for (int i = 0; i < length; i++) w.WriteByte(blob[start + i]);
            driver.EndSend(w);
        }
        UnityEngine.Debug.Log($"[Telemetry] Sent the playtest log: {blob.Length} bytes in {total} slice(s).");
    }

    public void Leave()
    {
        if (driver.IsCreated)
        {
            DisconnectComputers();
            if (connection.IsCreated) driver.Disconnect(connection);
            // Disconnect only marks the connection; the driver has to be updated for it to actually go.
            driver.ScheduleUpdate().Complete();
            driver.Dispose();
        }
        // Leaving on purpose forgets the seat, so the next hello offers no reconnect token.
        PlayerPrefs.DeleteKey(ReconnectTokenKey);
        PlayerPrefs.Save();
    }

    // The badge each player has earned, shown before their name, from the server's table.
    public AccountClient.RankInfo BadgeOfPlayer(int playerId)
    {
        if (playerId < 0 || playerId >= PlayerBadgeBits.Length) return null;
        return RankStyle.FromBits(PlayerBadgeBits[playerId]);
    }

    public event Action<int, ChatChannel, string> ChatReceived;
    public event Action<int, PingKind, float, float> PingReceived;

    /// <summary>
    /// The same pings, but only the ones sent as orders. Kept on its own event so the callers
    /// of <see cref="PingReceived"/> do not have to tell the two apart.
    /// </summary>
    public event Action<int, PingKind, float, float> PingOrderReceived;

    /// <summary>Who someone else is, whatever they called themselves.</summary>
    public string NameOfPlayer(int playerId)
    {
        return playerId >= 0 && playerId < PlayerNames.Length && !string.IsNullOrEmpty(PlayerNames[playerId])
            ? PlayerNames[playerId] : "Player " + (playerId + 1);
    }

    public void SendChat(ChatChannel channel, string text)
    {
        if (IsTutorial)
        {
            // Shown here and counted, so a lesson that asks for talk knows someone spoke.
            if (!string.IsNullOrWhiteSpace(text))
            {
                TutorialChats++;
                ChatReceived?.Invoke(PlayerId, channel, text.Trim());
            }
            return;
        }
        // VS AI is single-player: there is no server to relay this, so it is simply shown on
        // screen rather than sent anywhere.
        if (IsVersusAi)
        {
            if (!string.IsNullOrWhiteSpace(text))
                ChatReceived?.Invoke(PlayerId, channel, text.Trim());
            return;
        }
        if (!driver.IsCreated || PlayerId == 255 || string.IsNullOrWhiteSpace(text) || IsReplay) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.Chat);
        writer.WriteByte((byte)channel);
        StringWire.WriteLongString(ref writer, text.Trim());
        driver.EndSend(writer);
    }

    public void SendPing(PingKind kind, float x, float z, bool order = false)
    {
        if (IsTutorial)
        {
            TutorialPings++;
            PingReceived?.Invoke(PlayerId, kind, x, z);
            if (order) PingOrderReceived?.Invoke(PlayerId, kind, x, z);
            return;
        }
        // Single-player, so it is shown straight away — there is no one else to tell.
        if (IsVersusAi)
        {
            PingReceived?.Invoke(PlayerId, kind, x, z);
            if (order) PingOrderReceived?.Invoke(PlayerId, kind, x, z);
            return;
        }
        if (!driver.IsCreated || PlayerId == 255 || IsReplay) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.Ping);
        // The top bit says whether this is an order as well as a ping.
        writer.WriteByte((byte)((byte)kind | (order ? 0x80 : 0)));
        writer.WriteFloat(x);
        writer.WriteFloat(z);
        driver.EndSend(writer);
    }

    /// <summary>Which race the server rolled for us when we asked for a random one.</summary>
    public event Action<byte> RandomRaceReceived;

    /// <summary>Asks the server to roll our race.</summary>
    public void SendRequestRandomRace(bool notOnTeam)
    {
        if (!driver.IsCreated || PlayerId == 255) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.RequestRandomRace);
        writer.WriteByte((byte)(notOnTeam ? 1 : 0));
        driver.EndSend(writer);
    }

    /// <summary>
    /// Tells the team what we are looking at on the race screen. Hovered is what the cursor is
    /// over, selected is our own choice, and locked means it is final.
    /// Sent straight away rather than from FixedUpdate: this is not lockstep input.
    /// </summary>
    public void SendRacePreview(byte hovered, byte selected, bool locked, bool hidden = false)
    {
        if (!driver.IsCreated || PlayerId == 255) return;
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.RacePreview);
        writer.WriteByte(hovered);
        writer.WriteByte(selected);
        writer.WriteByte((byte)(locked ? 1 : 0));
        writer.WriteByte((byte)(hidden ? 1 : 0));
        driver.EndSend(writer);
    }

    string ReconnectTokenKey => "CyberStrike_ReconnectToken_" + instanceTag;

    // Logs who asked the application to quit; registered once per process.
    static bool quitHookRegistered;

    void Awake()
    {
        if (!quitHookRegistered)
        {
            quitHookRegistered = true;
            Application.wantsToQuit += () =>
            {
                UnityEngine.Debug.LogWarning($"[Shutdown] pid={System.Diagnostics.Process.GetCurrentProcess().Id} " +
                    $"time={System.DateTime.Now:HH:mm:ss.fff} Application.wantsToQuit fired.\n" +
                    $"{System.Environment.StackTrace}");
                return true;
            };
        }
        // Pin the fixed-step rate before anything consults it. Time.fixedDeltaTime defaults to 0.02
        // (50 Hz), but the simulation is written for 60 Hz.
        Time.fixedDeltaTime = 1f / 60f;

        World world = World.DefaultGameObjectInjectionWorld;
        fixedStepGroup = world.GetExistingSystemManaged<FixedStepSimulationSystemGroup>();

        // Step the group manually, exactly once per processed tick, with no rate manager of its own.
        world.GetExistingSystemManaged<SimulationSystemGroup>().RemoveSystemFromUpdateList(fixedStepGroup);
        // Without a rate manager, each Update call runs the group exactly once, whatever the frame
        // time.
        fixedStepGroup.RateManager = null;
    }

    void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer == null)
        {
            UnityEngine.Debug.LogError("[LockstepClient] No PanelRenderer found in the scene -- see Assets/UI/Hud.uxml. " +
                "The connection-status readout will not render.");
            return;
        }

        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    void OnDisable()
    {
        // Skip if the renderer was already destroyed.
        if (hudPanelRenderer != null)
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
    }

    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // Same version = same VisualTreeAsset, element references unchanged.
        if (version == hudPanelVersion) return;

        hudPanelVersion = version;
        connectionPlayerLabel = root.Q<Label>("PlayerLabel");
        connectionCatchupLabel = root.Q<Label>("CatchupLabel");
    }

    /// <summary>True while this connection is the watch relay, not a player.</summary>
    public bool IsWatchingOnline => watchRequested;

    bool watchRequested;
    int watchJoinEdge;
    float watchJoinAt;

    public string LastSavedReplayPath { get; private set; }

    /// <summary>Still going through the beats the game missed while it was out, so what it shows is
    /// not yet the match as it is now.</summary>
    public bool IsCatchingUp => nextTickToProcess < catchUpTarget;

    /// <summary>True once the watched match's connection has closed.</summary>
    public bool WatchEnded { get; private set; }
    public int WatchDelaySeconds { get; private set; }
    public int SpectatorsWatching { get; private set; }
    public int WatchViewTick => nextTickToProcess;

    /// <summary>How many ticks the view is behind the live edge of the watched match.</summary>
    public int WatchBehindTicks => Mathf.Max(0, Mathf.Max(highestHistoryTickReceived,
        watchJoinEdge + (int)((Time.realtimeSinceStartup - watchJoinAt) * 60f)) - nextTickToProcess);

    /// <summary>Joins a running match as a spectator.</summary>
    public void ConnectToWatch(string serverAddress, ushort port, string ticket, int delaySeconds, string instanceTag)
    {
        watchRequested = true;
        IsSpectator = true;
        WatchEnded = false;
        WatchDelaySeconds = delaySeconds;
        PlayerId = 0;
        LocalTeam = TeamID.A;
        AuthTicket = ticket ?? string.Empty;
        Connect(serverAddress, false, instanceTag, port);
    }

    public void Connect(string serverAddress, bool isHost, string instanceTag, ushort port = MatchPort)
    {
        IsHost = isHost;
        ViaServer = port != MatchPort;
        this.instanceTag = instanceTag;

        NetworkSettings settings = default;
        settings.WithNetworkConfigParameters(1000, 60, 5000, 2000, 2000, 0, 0, 512, 512, 1400, false);
        settings.WithReliableStageParameters(128, 64, 200);
        driver = NetworkDriver.Create(settings);
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));

        NetworkEndpoint endpoint = NetworkAddress.Resolve(serverAddress, port);
        serverEndpoint = endpoint;
        connection = driver.Connect(endpoint);
    }

    void QueueCommand(InputCommand command)
    {
        if (IsReplay) return;
        pendingLocalCommands.Add(command);
    }

    /// <summary>Starts watching a saved match with the same systems that played it.</summary>
    public void StartReplay(ReplayData data)
    {
        IsReplay = true;
        Replay = data;
        GameId = data.Header.GameId ?? string.Empty;
        IsHost = false;
        PlayerId = 0;
        LocalTeam = TeamID.A;
        RosterComplete = true;
        nextTickToProcess = 0;
        catchUpTarget = 0;
        replayCarry = 0f;
        ReplaySpeed = 1f;
        ReplayPaused = false;
        displayLabel = "Replay " + GameId;
        WriteLocalMatchConfig((byte)Mathf.Clamp(data.Header.PlayersPerTeam, 1, 3));
        UnityEngine.Debug.Log($"[Replay] Watching game {GameId}: {data.Ticks.Count} ticks, " +
            $"{data.Header.PlayersPerTeam}v{data.Header.PlayersPerTeam}.");
    }

    void TickReplay()
    {
        if (Replay == null || nextTickToProcess >= Replay.Ticks.Count)
        {
            ReplaySeekTarget = -1;
            return;
        }
        if (!SimSceneReady()) return;

        if (ReplaySeekTarget >= 0)
        {
            // Seeking: step as many ticks as fit in this frame's budget.
            var timer = Stopwatch.StartNew();
            // The loop checks the frame budget (12 ms) between ticks, so one long tick can push a
            // single frame past the budget.
            while (nextTickToProcess < ReplaySeekTarget && nextTickToProcess < Replay.Ticks.Count &&
                   timer.ElapsedMilliseconds < SeekFrameBudgetMs)
                StepReplayTick();
            // The target is dropped once it is reached or the file runs out, and normal
            // speed-based playback resumes.
            if (nextTickToProcess >= ReplaySeekTarget || nextTickToProcess >= Replay.Ticks.Count)
                ReplaySeekTarget = -1;
            return;
        }

        if (ReplayPaused) return;
        replayCarry += ReplaySpeed;
        // Whole ticks are taken out of the accumulated speed and the remainder is kept. At 0.5, a
        // tick runs every other frame. At 2.5, frames alternate 2 and 3 ticks. No frame runs more
        // than 200.
        int steps = Mathf.Min(MaxReplayTicksPerFrame, (int)replayCarry);
        replayCarry -= steps;
        for (int i = 0; i < steps && nextTickToProcess < Replay.Ticks.Count; i++)
            StepReplayTick();
    }

    void StepReplayTick()
    {
        ReplayTick replayTick = Replay.Ticks[nextTickToProcess];
        // The mask is applied before the commands, in the same order as a live confirmed tick, so
        // the replay matches what was played.
        ApplyDisconnectMask(replayTick.DisconnectMask);
        for (int playerIndex = 0; playerIndex < replayTick.Bundle.Length; playerIndex++)
            foreach (InputCommand command in replayTick.Bundle[playerIndex])
                ProcessCommand(command, playerIndex);
        fixedStepGroup.Update();
        nextTickToProcess++;
    }

    // ====================== Local orders ======================

    public void RequestPlacement(int2 cellIndex, byte unitType)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.PlaceMarker,
            TargetMarkerId = cellIndex, UnitType = unitType });
    }

    public void RequestMoveMarker(int2 sourceCell, int2 destCell)
    {
        // Destination packed as y in the high 16 bits, x in the low 16.
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.MoveMarker,
            TargetMarkerId = sourceCell, ParamA = (destCell.y << 16) | (destCell.x & 0xFFFF) });
    }

    public void RequestSetMarkerAbility(int2 cell, int choice)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.SetMarkerAbility,
            TargetMarkerId = cell, ParamA = choice });
    }

    public void RequestSelectRace(byte race, bool hidden = false)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.SelectRace,
            ParamA = race | (hidden ? 0x100 : 0) });
    }

    public void RequestUnselectRace()
    {
        // A selection that has not been sent yet is simply taken back.
        for (int i = pendingLocalCommands.Count - 1; i >= 0; i--)
        {
            if (pendingLocalCommands[i].Type == CommandType.SelectRace)
            {
                pendingLocalCommands.RemoveAt(i);
                return;
            }
        }
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.UnselectRace });
    }

    public void RequestEconomyUpgrade(int2 cellIndex)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.BuildEconomyUpgrade, TargetMarkerId = cellIndex });
    }

    public void RequestTierUpgrade(int2 cellIndex)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.BuildTierUpgrade, TargetMarkerId = cellIndex });
    }

    public void RequestDigitalWipe()
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.DigitalWipe });
    }

    public void RequestSetHoldFormation(bool on)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.SetHoldFormation, ParamA = on ? 1 : 0 });
    }

    public void RequestUnitUpgrade(byte unitType, int upgradeIndex)
    {
        QueueCommand(new InputCommand { Team = LocalTeam, Type = CommandType.BuyUnitUpgrade,
            UnitType = unitType, ParamA = upgradeIndex });
    }

    private int highestConfirmedTickReceived = -1;
    private int highestHistoryTickReceived = -1;
    private int lastHistoryAckSent = -1;

    readonly List<ReplayTick> recordedTicks = new List<ReplayTick>();
    string localReplayId = string.Empty;
    int savedTickCount;

    public byte RecordedPlayersPerTeam => recordedPlayersPerTeam;
    byte recordedPlayersPerTeam;

    /// <summary>
    /// Writes what this player saw to a file, so the match can be watched again without
    /// going through the server. Every confirmed tick processed here is recorded.
    /// </summary>
    /// <remarks>
    /// No-op for a replay that is being watched, and for a spectated match while broadcast mode is on.
    /// Nothing is written again if no tick was added since the last save.
    /// </remarks>
    /// <returns>Where the file went, or null if nothing was saved.</returns>
    public string SaveLocalReplay(int winnerTeam, bool forfeit, string reason)
    {
        // Returns null when the same number of ticks has already been written, so saving again
        // after nothing new has happened leaves the file alone.
        if (IsReplay || recordedTicks.Count == 0 || recordedTicks.Count == savedTickCount) return null;
        if (IsSpectator && BroadcastMode.Active) return null;
        try
        {
            // The id is fixed on the first save, so later saves of the same match overwrite one
            // file.
            if (localReplayId.Length == 0)
                localReplayId = !string.IsNullOrEmpty(GameId)
                    ? GameId : GameIdCode.FromMatchId(Guid.NewGuid().ToString("N"));

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new ReplayHeader
            {
                GameId = localReplayId,
                MatchId = string.Empty,
                Protocol = ProtocolVersion,
                EndedUnix = now,
                StartedUnix = now - recordedTicks.Count / 60,
                PlayersPerTeam = recordedPlayersPerTeam,
                WinnerTeam = winnerTeam,
                ForfeitWin = forfeit,
                Reason = reason ?? "saved by your game",
                Players = new List<PlayerRecord>(),
            };

            System.IO.Directory.CreateDirectory(ReplayFile.ClientFolder);
            string path = System.IO.Path.Combine(ReplayFile.ClientFolder,
                ReplayFile.FileNameFor(localReplayId));
            ReplayFile.Write(path, header, recordedTicks);
            savedTickCount = recordedTicks.Count;
            LastSavedReplayPath = path;
            UnityEngine.Debug.Log($"[Replay] Kept a copy of game {localReplayId}: {recordedTicks.Count} ticks " +
                $"(about {recordedTicks.Count / 60} s) in {path}");
            return path;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"[Replay] Could not keep a copy of this game: {e.Message}");
            return null;
        }
    }

    void OnApplicationQuit()
    {
        SaveLocalReplay(-1, false, "the game was closed");
    }

    void OnDestroy()
    {
        if (driver.IsCreated)
            driver.Dispose();
    }

    void Update()
    {
        RefreshConnectionStatus();
    }

    /// <summary>
    /// Shows the seat label, and a "Catching up" line while the processed tick is still behind
    /// the tick the server resumed this player at.
    /// </summary>
    void RefreshConnectionStatus()
    {
        if (connectionPlayerLabel == null) return;

        // No seat yet: hide the status readout.
        if (string.IsNullOrEmpty(displayLabel))
        {
            connectionPlayerLabel.style.display = DisplayStyle.None;
            connectionCatchupLabel.style.display = DisplayStyle.None;
            return;
        }

        connectionPlayerLabel.style.display = DisplayStyle.Flex;
        connectionPlayerLabel.text = displayLabel;

        if (nextTickToProcess < catchUpTarget)
        {
            connectionCatchupLabel.text = $"Catching up: tick {nextTickToProcess} of {catchUpTarget}";
            connectionCatchupLabel.style.display = DisplayStyle.Flex;
        }
        else
        {
            connectionCatchupLabel.style.display = DisplayStyle.None;
        }
    }

    void FixedUpdate()
    {
        if (IsTutorial) { TickTutorial(); return; }
        if (IsSandbox) { TickSandbox(); return; }
        if (IsVersusAi) { TickVersusAi(); return; }

        if (IsReplay) { TickReplay(); return; }

        if (!driver.IsCreated) return;

        driver.ScheduleUpdate().Complete();

        while (connection.PopEvent(driver, out var stream) is var eventType && eventType != NetworkEvent.Type.Empty)
        {
            if (eventType == NetworkEvent.Type.Connect)
            {
                UnityEngine.Debug.Log("[LockstepClient] Connected to server.");
                SendHello();
            }
            else if (eventType == NetworkEvent.Type.Data)
            {
                HandleMessage(stream);
            }
            else if (eventType == NetworkEvent.Type.Disconnect)
            {
                UnityEngine.Debug.LogWarning("[LockstepClient] Disconnected from server.");
                if (watchRequested)
                {
                    // The viewer runs against someone else's game and needs nothing back.
                    WatchEnded = true;
                }
                else if (RosterComplete && !IsReplay)
                {
                    // Lost the connection in the middle of a match.
                    ConnectionLost = true;
                }
            }
        }

        PumpComputers();

        // The acknowledgement is repeated only when the history count has moved. If a send fails,
        // lastHistoryAckSent is left unchanged and it is tried again next frame.
        if (highestHistoryTickReceived != lastHistoryAckSent)
            SendHistoryAck(highestHistoryTickReceived);

        if (!RosterComplete) return;

        // Orders for a tick are sent only while this seat is at most MaxTicksAhead (20) ticks
        // ahead of the highest confirmed tick. With tick 30 confirmed, ticks up to 50 can be sent,
        // and then sending stops until more are confirmed.
        if (!watchRequested && (localTick - highestConfirmedTickReceived) <= MaxTicksAhead)
        {
            // Everything queued since the last send goes out as this tick's orders, and the queue
            // starts empty for the next tick.
            InputCommand[] localCommands = pendingLocalCommands.ToArray();
            pendingLocalCommands.Clear();

            SendTickData(localTick, localCommands);
            // The computer seats this machine runs are brought up to the same tick on their own
            // connections.
            SendComputerTicks(localTick);

            localTick++;
        }

        var pass = Stopwatch.StartNew();
        int processedThisFrame = 0;
        // Ticks are applied strictly in order. A missing tick stops the loop even if later ones
        // are already buffered, and at most 200 are applied per frame so that catching up does not
        // stall a frame.
        while (processedThisFrame < MaxCatchUpTicksPerFrame &&
               // Confirmed ticks stay buffered until the gameplay scene's systems exist.
               SimSceneReady() &&
               confirmedTicks.TryGetValue(nextTickToProcess, out var commandBundle))
        {
            // The leavers are written before the orders, so the tick's systems see who was absent
            // at that tick.
            ApplyDisconnectMask(confirmedDisconnectMasks[nextTickToProcess]);

            // The bundle is recorded exactly as applied, so a saved replay steps through the same
            // ticks.
            recordedTicks.Add(new ReplayTick
            {
                DisconnectMask = confirmedDisconnectMasks[nextTickToProcess],
                Bundle = commandBundle,
            });

            for (int playerIndex = 0; playerIndex < commandBundle.Length; playerIndex++)
            {
                foreach (InputCommand inputCommand in commandBundle[playerIndex])
                {
                    var logged = inputCommand;
                    UnityEngine.Debug.Log($"[Confirmed] tick={nextTickToProcess} player={playerIndex} type={logged.Type} " +
                        $"cell=({logged.TargetMarkerId.x},{logged.TargetMarkerId.y}) unit={logged.UnitType} param={logged.ParamA}");
                    ProcessCommand(logged, playerIndex);
                }
            }

            // ---- Advance the simulation exactly one tick ----
            fixedStepGroup.Update();

            // Removed only after it has been applied, so a buffered tick is never dropped
            // unprocessed.
            confirmedTicks.Remove(nextTickToProcess);
            confirmedDisconnectMasks.Remove(nextTickToProcess);
            nextTickToProcess++;
            processedThisFrame++;
        }

        pass.Stop();
        if (processedThisFrame > 1 || pass.ElapsedMilliseconds > 5)
            UnityEngine.Debug.Log($"[ReplayTiming] processed={processedThisFrame} elapsedMs={pass.ElapsedMilliseconds} " +
                $"nextTickToProcess={nextTickToProcess}");
        SendSharedHashes();
        if (processedThisFrame == MaxCatchUpTicksPerFrame)
            UnityEngine.Debug.Log($"[ReplayProgress] caught up to tick={nextTickToProcess} this frame, more still buffered");
    }

    EntityQuery simSceneReadyQuery;
    bool simSceneReadyQueryCreated;
    bool simSceneReady;

    /// <summary>
    /// Confirmed ticks can arrive before the gameplay scene's systems exist. This holds the
    /// cursor back until <see cref="UnitStatOverride"/> exists in the world; once it does,
    /// the answer is remembered.
    /// </summary>
    private bool SimSceneReady()
    {
        // The positive answer is cached. Once the scene is ready, the query is no longer
        // consulted.
        if (simSceneReady) return true;

        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return false;

        if (!simSceneReadyQueryCreated)
        {
            simSceneReadyQuery = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitStatOverride>());
            simSceneReadyQueryCreated = true;
        }

        // The query is created once and reused on every check until the scene is ready.
        simSceneReady = !simSceneReadyQuery.IsEmptyIgnoreFilter;
        return simSceneReady;
    }

    // =================================================================
    // Competitive ping (RTT) measurement — purely observational, no game logic
    // =================================================================
    // Every tick a TickData packet is sent, its send time and the tick number are recorded;
    // when the confirmed tick arrives back from the server the elapsed time is a real round
    // trip through the server.
    const int PingSlots = 64;
    readonly double[] tickSentAt = new double[PingSlots];
    readonly int[] tickSentTick = new int[PingSlots];
    float pingSmoothed = -1f;

    public float PingMs => pingSmoothed;

    void NotePingSample(int tick)
    {
        // The slot is the tick modulo 64, taken with a mask, so PingSlots has to stay a power of
        // two. Tick 130 lands in slot 2, and so does tick 194.
        int slot = tick & (PingSlots - 1);
        // A slot holds only the most recent tick sent into it. If the echo comes back more than 64
        // ticks after the send, the slot has already been reused and the sample is skipped instead
        // of being timed against the wrong send.
        if (tickSentTick[slot] != tick) return;             // slot since overwritten, or never sent it
        float ms = (float)((Time.realtimeSinceStartupAsDouble - tickSentAt[slot]) * 1000.0);
        // Clearing the slot means each send is measured only once, even if the same confirmed tick
        // is received a second time.
        tickSentTick[slot] = -1;
        // Negative or implausibly long round trips (over 10 s) are not fed into the average.
        if (ms < 0f || ms > 10000f) return;
        // The first sample is taken as it is. After that, each new sample moves the average 5% of
        // the way: at 100 ms, a 200 ms sample gives 105 ms.
        pingSmoothed = pingSmoothed < 0f ? ms : Mathf.Lerp(pingSmoothed, ms, 0.05f);
    }

    void HandleMessage(DataStreamReader stream)
    {
        MessageType messageType = (MessageType)stream.ReadByte();

        switch (messageType)
        {
            case MessageType.AssignPlayer:  HandleAssignPlayer(ref stream); break;
            case MessageType.RosterComplete: HandleRosterComplete(); break;
            case MessageType.MatchConfig:   HandleMatchConfig(ref stream); break;
            case MessageType.TickData:      HandleTickData(ref stream); break;
            case MessageType.HistoryTickData: HandleHistoryTickData(ref stream); break;
            case MessageType.LobbyState:
                LobbyJoinedMask = stream.ReadByte();
                byte lobbyLeader = stream.ReadByte();
                // 255 means no leader and is stored as -1.
                LobbyLeaderId = lobbyLeader == 255 ? -1 : lobbyLeader;
                LobbyCanStart = stream.ReadByte() != 0;
                // The private flag and the computer mask are read only if bytes remain. A shorter
                // message leaves LobbyPrivate unchanged and sets the mask to 0.
                if (stream.Length - stream.GetBytesRead() >= 1)
                    LobbyPrivate = stream.ReadByte() != 0;
                LobbyBotMask = stream.Length - stream.GetBytesRead() >= 1 ? stream.ReadByte() : (byte)0;
                LobbyKnown = true;
                break;
            case MessageType.RacePreviewBroadcast:
            {
                int who = stream.ReadByte();
                var preview = new RacePreviewInfo
                {
                    Known = true,
                    Hovered = stream.ReadByte(),
                    Selected = stream.ReadByte(),
                    Locked = stream.ReadByte() != 0,
                };
                // A seat index outside the six previews is dropped.
                if (who < TeamPreviews.Length) TeamPreviews[who] = preview;
                break;
            }
            case MessageType.HistoryAck: break;
            case MessageType.AuthRejected:
            {
                var reason = (AuthRejectReason)stream.ReadByte();
                UnityEngine.Debug.LogWarning($"[LockstepClient] The server refused this join: {reason}.");
                string notice = reason switch
                {
                    AuthRejectReason.WrongVersion => GameVersion.UpdateMessage,
                    AuthRejectReason.SpectatorsFull => "That match has all the spectators it can take.",
                    AuthRejectReason.NotStarted => "That match has not started yet.",
                    AuthRejectReason.PartyDoesNotFit => "No team in that game has room for your whole party.",
                    AuthRejectReason.PrivateGame => "That is a party-only game.",
                    AuthRejectReason.AlreadyInMatch => "Your account is already in that match.",
                    AuthRejectReason.LoginRequired => "This server only seats logged-in players. Log in and try again.",
                    _ => "That match is full.",
                };
                MatchSession.PendingNotice = notice;
                MatchSession.ReturnToMenu();
                break;
            }
            case MessageType.DesyncNotice:
                HandleDesyncNotice(ref stream);
                break;
            case MessageType.SpectatorCount:
                SpectatorsWatching = stream.ReadByte();
                break;
            case MessageType.PlayerNames:
                for (int i = 0; i < PlayerNames.Length; i++)
                    PlayerNames[i] = StringWire.ReadString(ref stream);
                for (int i = 0; i < PlayerBadgeBits.Length; i++)
                    PlayerBadgeBits[i] = stream.ReadUInt();
                break;
            case MessageType.ChatBroadcast:
            {
                int from = stream.ReadByte();
                var channel = (ChatChannel)stream.ReadByte();
                string text = StringWire.ReadLongString(ref stream);
                ChatReceived?.Invoke(from, channel, text);
                break;
            }
            case MessageType.PingBroadcast:
            {
                int from = stream.ReadByte();
                byte packed = stream.ReadByte();
                var kind = (PingKind)(packed & 0x7F);
                float x = stream.ReadFloat();
                float z = stream.ReadFloat();
                PingReceived?.Invoke(from, kind, x, z);
                if ((packed & 0x80) != 0) PingOrderReceived?.Invoke(from, kind, x, z);
                break;
            }
            case MessageType.RandomRace:
                RandomRaceReceived?.Invoke(stream.ReadByte());
                break;
        }
    }

    /// <summary>Takes the seat the server assigned, or the relay's position when watching.</summary>
    private void HandleAssignPlayer(ref DataStreamReader stream)
    {
        if (watchRequested)
        {
            // A spectator gets the same message; read past the seat fields.
            stream.ReadByte();                                          // team
            stream.ReadByte();                                          // player id
            GuidWire.ReadGuid(ref stream);                              // reconnect token (nothing to reconnect to)
            // The server's own tick: a viewer joining a running match does not start from 0.
            watchJoinEdge = stream.ReadInt();
            watchJoinAt = Time.realtimeSinceStartup;
            PlayerId = 0;
            LocalTeam = TeamID.A;
            UnityEngine.Debug.Log($"[LockstepClient] Watching: the relay is {watchJoinEdge} ticks in.");
            return;
        }
        // Forget the previews of any earlier lobby.
        for (int i = 0; i < TeamPreviews.Length; i++) TeamPreviews[i] = default;
        PlayerId      = stream.ReadByte();
        LocalTeam     = (TeamID)stream.ReadByte();
        Guid token    = GuidWire.ReadGuid(ref stream);
        ownToken      = token;
        int resumeTick = stream.ReadInt();

        // Re-initialize our localTick to match the server's resume point
        localTick = resumeTick;
        // The resume tick counts as confirmed already, so the lead check lets this seat send from
        // resumeTick straight away.
        highestConfirmedTickReceived = resumeTick - 1;
        // The simulation catches up by processing the confirmed ticks up to this one.
        catchUpTarget = resumeTick;

        // The token is saved so that SendHello can offer it on the next connection and take the
        // same seat back.
        PlayerPrefs.SetString(ReconnectTokenKey, token.ToString());
        PlayerPrefs.Save();

        UnityEngine.Debug.Log($"[LockstepClient] Assigned PlayerId={PlayerId} Team={LocalTeam} resumeTick={resumeTick}");

        // PlayerId % 3 is the slot within the team. Player 4 shows as slot 1 of its team.
        displayLabel = $"Team {LocalTeam} : {PlayerId % 3} ({(IsHost ? "Host" : "Client")})";
        SetWindowTitleSafe(displayLabel);
    }

    /// <summary>Every seat is filled and the match is starting.</summary>
    private void HandleRosterComplete()
    {
        RosterComplete = true;
        // Pending hashes are cleared when the match starts, so a hash queued before a rejoin is
        // not sent.
        SimDiag.SharedHashes.Clear();       // a rejoin may have left a stale one queued
        LobbyCanStart = false;              // the match is starting; the button must not stay up
        UnityEngine.Debug.Log("[LockstepClient] Roster complete -- the match is starting.");
    }

    /// <summary>Creating the match-wide configuration entity.</summary>
    private void HandleMatchConfig(ref DataStreamReader stream)
    {
        byte playersPerTeam = stream.ReadByte();
        recordedPlayersPerTeam = playersPerTeam;

        // The share code, which a replay file has to be able to reopen a match from.
        if (stream.Length - stream.GetBytesRead() >= 1)
            GameId = StringWire.ReadString(ref stream);

        WriteLocalMatchConfig(playersPerTeam);
    }

    /// <summary>Put the match configuration entity into this machine's world, once.</summary>
    private void WriteLocalMatchConfig(byte playersPerTeam)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null)
        {
            UnityEngine.Debug.LogError("[LockstepClient] HandleMatchConfig: World.DefaultGameObjectInjectionWorld was null -- MatchConfig was NEVER created locally, " +
                "TeamLayoutSystem will never run, ZoneGridRenderer will wait forever. This call has no retry.");
            return;
        }

        EntityManager em = world.EntityManager;

        EntityQuery query = em.CreateEntityQuery(ComponentType.ReadOnly<MatchConfig>());
        // If a MatchConfig already exists it is kept, so replays, sandboxes and repeated config
        // messages never create a second one.
        if (query.CalculateEntityCount() > 0) return;

        Entity entity = em.CreateEntity(typeof(MatchConfig));
        em.SetComponentData(entity, new MatchConfig
        {
            PlayersPerTeam = playersPerTeam,
            LayoutReady = false,
        });
    }

    /// <summary>
    /// Stores the orders of every player for a tick the server has confirmed. They are not
    /// simulated here: <see cref="FixedUpdate"/> applies confirmed ticks strictly in order.
    /// </summary>
    private void HandleTickData(ref DataStreamReader stream)
    {
        int tickIndex = stream.ReadInt();
        byte disconnectMask = stream.ReadByte();

        // There are always six seat arrays, in PlayerId order, even for seats nobody holds.
        InputCommand[][] commandBundle = new InputCommand[6][];
        for (int playerIndex = 0; playerIndex < 6; playerIndex++)
        {
            commandBundle[playerIndex] = InputCommand.ReadArray(ref stream);
        }

        // A tick that arrives again overwrites the stored copy. It does not add a second one.
        confirmedTicks[tickIndex] = commandBundle;
        confirmedDisconnectMasks[tickIndex] = disconnectMask;

        if (tickIndex > highestConfirmedTickReceived)
            highestConfirmedTickReceived = tickIndex;

        NotePingSample(tickIndex);
    }

    /// <summary>
    /// One tick of the match's history, sent to a player who joins or watches it late.
    /// Stored exactly as <see cref="HandleTickData"/> stores a live one, so the beat is replayed
    /// through the same systems.
    /// </summary>
    private void HandleHistoryTickData(ref DataStreamReader stream)
    {
        int tickIndex = stream.ReadInt();
        byte disconnectMask = stream.ReadByte();

        InputCommand[][] commandBundle = new InputCommand[6][];
        for (int playerIndex = 0; playerIndex < 6; playerIndex++)
            commandBundle[playerIndex] = InputCommand.ReadArray(ref stream);

        // History goes into the same buffers as live ticks, so FixedUpdate applies it in tick
        // order through the same loop.
        confirmedTicks[tickIndex] = commandBundle;
        confirmedDisconnectMasks[tickIndex] = disconnectMask;
        if (tickIndex > highestHistoryTickReceived) highestHistoryTickReceived = tickIndex;
    }

    /// <summary>
    /// Tells the server how much of that history has arrived. Sent whenever the count has moved.
    /// </summary>
    private void SendHistoryAck(int tick)
    {
        // A failed start skips the send. The unchanged acknowledgement mark makes FixedUpdate try
        // again.
        if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer) != 0) return;
        writer.WriteByte((byte)MessageType.HistoryAck);
        writer.WriteInt(tick);
        driver.EndSend(writer);
        lastHistoryAckSent = tick;
    }

    /// <summary>
    /// Sends this seat's orders for a tick to the server and records the send time for the
    /// ping measurement.
    /// </summary>
    private void SendTickData(int tick, InputCommand[] commands)
    {
        int beginResult = driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer);

        if (beginResult != 0)
        {
            UnityEngine.Debug.LogWarning($"[LockstepClient] Send failed for tick {tick}, result={beginResult}");
            return;
        }

        writer.WriteByte((byte)MessageType.TickData);
        writer.WriteInt(tick);
        InputCommand.WriteArray(ref writer, commands);
        driver.EndSend(writer);

        // Record the send time so the eventual tick echo can be measured as a real RTT.
        tickSentAt[tick & 63] = Time.realtimeSinceStartupAsDouble;
        tickSentTick[tick & 63] = tick;
    }

    void ProcessCommand(InputCommand cmd, int playerId)
    {
        SimCommands.Apply(cmd, playerId);
    }

    void ApplyDisconnectMask(byte mask)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;

        EntityManager em = world.EntityManager;
        EntityQuery query = em.CreateEntityQuery(typeof(DisconnectedPlayers));
        Entity entity = query.GetSingletonEntity();
        em.SetComponentData(entity, new DisconnectedPlayers { Mask = mask });
    }

    void SetWindowTitleSafe(string title)
    {
        // SetWindowText is Windows-only; other platforms keep their window title.
        if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor) return;
        SetWindowText(Process.GetCurrentProcess().MainWindowHandle, title);
    }

    void SendHello()
    {
        // If no token is saved, or the saved one does not parse, Guid.Empty is sent.
        Guid token = Guid.TryParse(PlayerPrefs.GetString(ReconnectTokenKey, string.Empty), out Guid saved)
            ? saved : Guid.Empty;
        driver.BeginSend(reliablePipeline, connection, out DataStreamWriter writer);
        writer.WriteByte((byte)MessageType.Hello);
        GuidWire.WriteGuid(ref writer, token);
        StringWire.WriteLongString(ref writer, AuthTicket ?? string.Empty);
        writer.WriteInt(ProtocolVersion);
        if (watchRequested)
        {
            // These two trailing bytes are sent only by a watch connection. A computer's hello
            // sends 1 and its team in the same position.
            writer.WriteByte(0);
            writer.WriteByte(1);
        }
        driver.EndSend(writer);
    }

    // All computer players this machine is seating, each on its own connection.
    readonly List<ComputerSeat> computers = new List<ComputerSeat>();
    int computerBase = -1;
    readonly List<InputCommand> computerScratch = new List<InputCommand>();

    class ComputerSeat
    {
        public NetworkConnection Conn;
        public int Team;
        public int Race;
        public bool Seated;
        public bool Locked;
        public int NextTick;
        public VersusAiBrain Brain;
        public int PlayerId = -1;
    }

    public struct ComputerInfo
    {
        public int PlayerId;
        public int Team;
        public int Race;
        public bool Seated;
    }

    /// <summary>Why the server refused a computer player, or that one left.</summary>
    public string ComputerNotice { get; private set; } = string.Empty;

    bool aiOrdersHooked;
    NetworkEndpoint serverEndpoint;
    Guid ownToken;
    EntityQuery computerPhaseQuery;
    bool computerPhaseQueryMade;

    void HookAiOrders()
    {
        if (aiOrdersHooked) return;
        aiOrdersHooked = true;
        PingOrderReceived += OnPingForComputers;
    }

    /// <summary>The brain of a player, whether a computer's own connection or a VS computer seat.</summary>
    VersusAiBrain ComputerBrainOfSeat(int seat)
    {
        // Seats are 0 to 5. 0–2 are team A and 3–5 are team B.
        if (seat < 0 || seat > 5) return null;
        if (IsVersusAi) return aiBrains[seat];
        foreach (var c in computers) if (c.PlayerId == seat) return c.Brain;
        return null;
    }

    bool ComputerRel(out int rel)
    {
        rel = 0;
        // rel is the tick counted from the start of the movement phase. It is false until that
        // phase has begun.
        if (IsVersusAi) { rel = aiTick - aiBase; return aiBase >= 0; }
        rel = nextTickToProcess - computerBase;
        return computerBase >= 0;
    }

    /// <summary>
    /// Routes a player's order to the computer allies: to the one it is aimed at while it is
    /// over a computer ally's build area, to every one of them otherwise. Orders from a
    /// computer seat are ignored.
    /// </summary>
    void OnPingForComputers(int from, PingKind kind, float x, float z)
    {
        // Orders are taken only from human seats. A computer's own pings never come back to the
        // computers.
        if (from < 0 || from > 5 || ComputerBrainOfSeat(from) != null) return;
        if (!ComputerRel(out int rel)) return;
        // Seats 3 to 5 are side 1.
        int mySide = from >= 3 ? 1 : 0;

        int over = BuildAreaSeatAt(x, z);
        // over / 3 is the side of the area's owner. Only an area on the sender's own side counts
        // as aimed.
        if (over >= 0 && over / 3 == mySide)
        {
            // Aimed at the ally whose build area it is over.
            var aimed = over != from ? ComputerBrainOfSeat(over) : null;
            aimed?.ReceiveOrder(kind, true, rel, true);
            return;
        }

        // Everywhere else: every computer ally, and only the first is told to act on it first-hand.
        bool placed = false;
        for (int s = mySide * 3; s < mySide * 3 + 3; s++)
        {
            var b = ComputerBrainOfSeat(s);
            if (b == null) continue;
            // Every ally brain hears the order, but only the first one gets the first-hand flag.
            b.ReceiveOrder(kind, false, rel, !placed);
            placed = true;
        }
    }

    /// <summary>
    /// Seat whose build area contains a world point, -1 if none. The areas are
    /// the ones <see cref="TeamLayoutSystem"/> gave each player, read back here so a ping
    /// knows whose ground it is over.
    /// </summary>
    static int BuildAreaSeatAt(float x, float z)
    {
        World w = World.DefaultGameObjectInjectionWorld;
        if (w == null || !w.IsCreated) return -1;
        var q = w.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PlacementZone>());
        try
        {
            using var zones = q.ToComponentDataArray<PlacementZone>(Allocator.Temp);
            foreach (var zone in zones)
            {
                // An area with zero or negative size has not been laid out yet, and is skipped.
                if (zone.Size.x <= 0 || zone.Size.y <= 0) continue;
                if (x < zone.Origin.x || x > zone.Origin.x + zone.Size.x) continue;
                if (z < zone.Origin.y || z > zone.Origin.y + zone.Size.y) continue;
                // Team B areas are offset by 3 to give the seat number: slot 1 of team B is seat
                // 4.
                return (zone.Team == TeamID.B ? 3 : 0) + zone.PlayerSlot;
            }
        }
        finally { q.Dispose(); }
        return -1;
    }

    /// <summary>Which seats the server says are computer-filled.</summary>
    public byte LobbyBotMask { get; private set; }

    public int ComputerCount => computers.Count;

    /// <summary>A snapshot of the computer players this machine is seating.</summary>
    public List<ComputerInfo> Computers()
    {
        var list = new List<ComputerInfo>();
        foreach (var c in computers)
            list.Add(new ComputerInfo { PlayerId = c.PlayerId, Team = c.Team, Race = c.Race, Seated = c.Seated });
        return list;
    }

    /// <param name="race">-1 rolls one, like a human player's default.</param>
    public bool AddComputer(int team, int race)
    {
        // At most five computers, so at least one seat is left for the human lobby leader.
        if (!IsLobbyLeader || RosterComplete || !driver.IsCreated || IsReplay || computers.Count >= 5)
            return false;
        ComputerNotice = string.Empty;
        HookAiOrders();
        // Adding the first computer again resets the tick the computers start thinking from.
        if (computers.Count == 0) computerBase = -1;
        int races = Mathf.Max(1, RaceCatalog.All.Length);
        // Any team value other than 0 is treated as team 1. A race outside the catalog is rolled.
        var c = new ComputerSeat { Team = team == 0 ? 0 : 1,
            Race = race >= 0 && race < races ? race : RollComputerRace() };
        // Its own connection, because the server seats one player per connection.
        c.Conn = driver.Connect(serverEndpoint);
        computers.Add(c);
        return true;
    }

    /// <summary>A random implemented race, as the relay's random race gives (a computer fields no units
    /// of the others); race 0 when none is implemented.</summary>
    static int RollComputerRace()
    {
        List<int> playable = RaceCatalog.Playable();
        return playable.Count > 0 ? playable[UnityEngine.Random.Range(0, playable.Count)] : 0;
    }

    /// <summary>Seated computers' race, updated on its own connection so it shows on its card.</summary>
    public bool SetComputerRace(int playerId, int race)
    {
        if (!IsLobbyLeader || RosterComplete) return false;
        foreach (var c in computers)
        {
            if (c.PlayerId != playerId) continue;
            int races = Mathf.Max(1, RaceCatalog.All.Length);
            c.Race = race >= 0 && race < races ? race : RollComputerRace();
            if (c.Seated) SendComputerRacePreview(c);
            return true;
        }
        return false;
    }

    public void RemoveComputer(int playerId)
    {
        for (int i = computers.Count - 1; i >= 0; i--)
        {
            if (computers[i].PlayerId != playerId) continue;
            if (computers[i].Conn.IsCreated && driver.IsCreated)
                driver.Disconnect(computers[i].Conn);
            computers.RemoveAt(i);
            return;
        }
    }

    void DisconnectComputers()
    {
        foreach (var c in computers)
            if (c.Conn.IsCreated && driver.IsCreated) driver.Disconnect(c.Conn);
        computers.Clear();
        computerBase = -1;
    }

    void PumpComputers()
    {
        // Goes backwards because seats can be removed during the pass.
        for (int i = computers.Count - 1; i >= 0; i--)
        {
            var c = computers[i];
            bool dead = false;
            while (c.Conn.PopEvent(driver, out DataStreamReader r) is var t && t != NetworkEvent.Type.Empty)
            {
                if (t == NetworkEvent.Type.Connect) SendComputerHello(c);
                else if (t == NetworkEvent.Type.Disconnect) dead = true;
                else if (t == NetworkEvent.Type.Data)
                {
                    var type = (MessageType)r.ReadByte();
                    if (type == MessageType.AssignPlayer)
                    {
                        c.PlayerId = r.ReadByte();
                        r.ReadByte();                       // team
                        GuidWire.ReadGuid(ref r);           // its own reconnect token, never used
                        r.ReadInt();                        // resume tick
                        c.Seated = true;
                        SendComputerRacePreview(c);
                    }
                    else if (type == MessageType.AuthRejected)
                    {
                        ComputerNotice = "The server would not seat a computer player in this game.";
                        dead = true;
                    }
                }
            }
            if (dead)
            {
                if (c.Conn.IsCreated && driver.IsCreated) driver.Disconnect(c.Conn);
                // A refusal notice set earlier takes precedence over "left the game", and that
                // message is shown only for a seat lost after the match started.
                if (RosterComplete && c.Seated && string.IsNullOrEmpty(ComputerNotice))
                    ComputerNotice = "A computer player left the game.";
                computers.RemoveAt(i);
            }
        }
    }

    void SendComputerHello(ComputerSeat c)
    {
        if (driver.BeginSend(reliablePipeline, c.Conn, out DataStreamWriter w) != 0) return;
        w.WriteByte((byte)MessageType.Hello);
        GuidWire.WriteGuid(ref w, Guid.Empty);
        StringWire.WriteLongString(ref w, string.Empty);        // the join ticket
        w.WriteInt(ProtocolVersion);
        // The 1 followed by the team byte, then this player's own reconnect token, are what set a
        // computer seat's hello apart from a player's.
        w.WriteByte(1);  w.WriteByte((byte)c.Team);
        GuidWire.WriteGuid(ref w, ownToken);
        driver.EndSend(w);
    }

    void SendComputerRacePreview(ComputerSeat c)
    {
        if (driver.BeginSend(reliablePipeline, c.Conn, out DataStreamWriter w) != 0) return;
        w.WriteByte((byte)MessageType.RacePreview);
        w.WriteByte((byte)c.Race);     // hovered
        w.WriteByte((byte)c.Race);     // selected
        w.WriteByte(1);  w.WriteByte(0);     // locked, not hidden
        driver.EndSend(w);
        c.Locked = true;
    }

    void SendComputerChat(ComputerSeat c, string text)
    {
        if (!c.Conn.IsCreated || driver.BeginSend(reliablePipeline, c.Conn, out DataStreamWriter w) != 0) return;
        w.WriteByte((byte)MessageType.Chat);
        w.WriteByte((byte)ChatChannel.Team);
        StringWire.WriteLongString(ref w, text);
        driver.EndSend(w);
    }

    /// <summary>
    /// Each computer sends every tick up to the current one: an empty packet when it had
    /// nothing to do, which is what keeps every tick complete.
    /// </summary>
    void SendComputerTicks(int tick)
    {
        if (computers.Count == 0) return;

        // First processed tick at which every race has been chosen; the computers start thinking from it.
        World world = World.DefaultGameObjectInjectionWorld;
        // Set once, on the first frame after the scene exists and every race has been chosen.
        if (computerBase < 0 && world != null && SimSceneReady())
        {
            if (!computerPhaseQueryMade)
            {
                computerPhaseQuery = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<MatchPhase>());
                computerPhaseQueryMade = true;
            }
            if (!computerPhaseQuery.IsEmptyIgnoreFilter &&
                computerPhaseQuery.GetSingleton<MatchPhase>().RacesChosen)
                computerBase = nextTickToProcess;
        }

        // Seats held by computers on this machine.
        int computerMask = 0;
        foreach (var c in computers)
            if (c.Seated && c.PlayerId >= 0) computerMask |= 1 << c.PlayerId;

        foreach (var c in computers)
        {
            if (!c.Seated) continue;
            if (c.Brain != null)
            {
                c.Brain.UseWipe = true;
                c.Brain.AiSeatMask = computerMask;
                if (c.Brain.Says.Count > 0)
                {
                    foreach (string line in c.Brain.Says) SendComputerChat(c, line);
                    c.Brain.Says.Clear();
                }
            }
            // Any ticks a computer is behind on are sent in order, so its seat never has a gap the
            // server would wait on.
            while (c.NextTick <= tick)
            {
                computerScratch.Clear();
                // A computer's race selection always goes in its tick 0.
                if (c.NextTick == 0)
                    computerScratch.Add(new InputCommand
                        { Team = c.PlayerId < 3 ? TeamID.A : TeamID.B,
                          Type = CommandType.SelectRace, ParamA = c.Race });
                // Only the current tick gets thinking. Ticks sent only to catch up carry nothing,
                // or just the race at tick 0.
                if (c.NextTick == tick && computerBase >= 0)
                {
                    if (c.Brain == null)
                        c.Brain = new VersusAiBrain(c.Race, Environment.TickCount + c.PlayerId * 7919, c.PlayerId, null, -1);
                    c.Brain.Think(nextTickToProcess - computerBase, computerScratch);
                }

                // NextTick is not advanced when a send fails, so the tick is sent again next
                // frame.
                if (driver.BeginSend(reliablePipeline, c.Conn, out DataStreamWriter cw) != 0) break;
                cw.WriteByte((byte)MessageType.TickData);
                cw.WriteInt(c.NextTick);
                InputCommand.WriteArray(ref cw, computerScratch.ToArray());
                driver.EndSend(cw);
                c.NextTick++;
            }
        }
    }

    // The tick at which the server found the players' simulations disagreeing, -1 if never.
    public int DesyncTick { get; private set; } = -1;
    public bool Desynced => DesyncTick >= 0;

    void SendSharedHashes()
    {
        var pending = SimDiag.SharedHashes;
        if (pending.Count == 0) return;

        // When there is nowhere to send them, or this connection is only watching, hashes are
        // discarded rather than left to pile up.
        if (!RosterComplete || !driver.IsCreated || PlayerId == 255 || watchRequested)
        {
            pending.Clear();
            return;
        }

        foreach (var sample in pending)
        {
            int tick = sample.Item1;
            uint hash = (uint)sample.Item2;
            // If a send cannot start, the rest are dropped by the Clear below. They are not kept
            // for later.
            if (driver.BeginSend(reliablePipeline, connection, out DataStreamWriter w) != 0) break;
            w.WriteByte((byte)MessageType.StateHash);
            w.WriteInt(tick);
            w.WriteInt((int)hash);
            driver.EndSend(w);
        }
        pending.Clear();
    }

    void HandleDesyncNotice(ref DataStreamReader stream)
    {
        // A notice with no tick is treated as tick 0.
        int tick = (stream.Length - stream.GetBytesRead()) >= 4 ? stream.ReadInt() : 0;
        // Only the first notice is kept, so DesyncTick keeps the earliest reported tick.
        if (Desynced) return;
        DesyncTick = Mathf.Max(0, tick);
        UnityEngine.Debug.LogWarning($"[Desync] The relay says the players' games stopped agreeing at tick {DesyncTick}. This match will not be counted.");
    }

    // ====================== Sandbox practice ======================

    public bool IsSandbox { get; private set; }
    public bool SandboxReady { get; private set; }
    public bool SandboxGo { get; private set; }
    public bool SandboxTakeover { get; private set; }
    public bool SandboxPaused;
    public int SandboxStamp;
    public bool SandboxUnlimited;
    public float SandboxSpeed = 1f;
    public readonly int[] SandboxPlayers = { 1, 1 }; // entering players/team: 1-3
    public float SandboxBits = 500f;
    int sandboxNextSlot = -1;

    const long SandboxFastForwardBudgetMs = 12;
    const int SandboxSettleTicks = 3;
    byte sandboxMaskOverride;
    ReplayData takeoverReplay;
    int takeoverTick;
    bool sandboxStarted;
    int sandboxTick;
    int sandboxSettle;
    float sandboxCarry;
    bool sandboxBitsRead;

    /// <summary>
    /// Starts a practice match on this machine: the real pipeline, held before the countdown
    /// until it is set up. <see cref="SandboxPressGo"/> releases the countdown and
    /// <see cref="SandboxPaused"/> stops it.
    /// </summary>
    public void StartSandbox()
    {
        IsSandbox = true;
        IsReplay = false;
        IsHost = false;
        GameId = "SANDBOX";
        displayLabel = "Sandbox";
        PlayerId = 0; LocalTeam = TeamID.A; RosterComplete = true;
        SandboxReady = false; SandboxGo = false; SandboxPaused = false;
        SandboxSpeed = 1f; SandboxStamp = 0;
        SandboxPlayers[0] = 1; SandboxPlayers[1] = 1;
        SandboxUnlimited = false;
        SandboxTakeover = false; SandboxRacesLocked = false;
        sandboxStarted = false; sandboxBitsRead = false;
        sandboxTick = 0; sandboxSettle = 0; sandboxNextSlot = -1; sandboxCarry = 0f;
        UnityEngine.Debug.Log("[TestMode] started: real match, held for setup.");
    }

    /// <summary>
    /// Who is missing: bit team×3 + slot, from the entering counts. Recomputed rather than
    /// stored. During a takeover the replay's own mask is the answer.
    /// </summary>
    public byte SandboxMask()
    {
        if (SandboxTakeover) return sandboxMaskOverride;
        byte mask = 0;
        for (int team = 0; team < 2; team++)
            for (int slot = 0; slot < 3; slot++)
                if (slot >= SandboxPlayers[team]) mask |= (byte)(1 << (team * 3 + slot));
        return mask;
    }

    /// <summary>True while a seat belongs to a player at all.</summary>
    public bool SandboxSeatActive(int seat) => (SandboxMask() & (1 << seat)) == 0;

    /// <summary>
    /// Applies any queued orders before a change reads them, so an order is never applied
    /// under a different seat than the one it was given for.
    /// </summary>
    public void SandboxFlush()
    {
        if (!SandboxReady || pendingLocalCommands.Count == 0) return;
        // Queued orders are run through three ticks before a seat, player count, race or countdown
        // change can affect them.
        for (int i = 0; i < SandboxSettleTicks; i++) StepSandboxTick();
    }

    /// <summary>
    /// Switches which seat this machine is operating.
    /// </summary>
    public void SandboxPlaceAs(int seat)
    {
        if (!SandboxReady || seat < 0 || seat >= SandboxSeats.Seats || !SandboxSeatActive(seat)) return;
        SandboxFlush();
        PlayerId = (byte)seat;
        LocalTeam = SandboxSeats.TeamOf(seat);
        SandboxStamp++;
    }

    /// <summary>Entering counts, <see cref="SandboxMask"/> as the rest of the machine reads it.</summary>
    public void SandboxSetPlayers(int team, int count)
    {
        if (!SandboxReady || SandboxGo || SandboxTakeover) return;
        SandboxFlush();
        // Counts are held between 1 and 3, so every team keeps at least slot 0.
        SandboxPlayers[team] = Mathf.Clamp(count, 1, 3);
        ApplyDisconnectMask(SandboxMask());
        // If the seat being operated was just removed, control moves to slot 0 of that team, which
        // always stays present.
        if (!SandboxSeatActive(PlayerId)) SandboxPlaceAs(PlayerId < 3 ? 0 : 3);
        if (sandboxNextSlot >= 0) SandboxSeats.SetNextSlot(sandboxNextSlot, SandboxMask());
        SandboxStamp++;
    }

    // Set for a replay takeover, where the races are the replay's own.
    public bool SandboxRacesLocked;

    /// <summary>
    /// Changes a seat's race, unless the races are locked by a replay takeover.
    /// </summary>
    public void SandboxSetRace(int seat, int race)
    {
        if (!SandboxReady || SandboxRacesLocked) return;
        SandboxFlush();
        SandboxSeats.SetRace(seat, race);
        SandboxStamp++;
    }

    /// <summary>
    /// Chooses what the next match this session starts is built from: slot 0, 1 or 2, its
    /// team's saved army, or -1 for a fresh start with the currently chosen population.
    /// </summary>
    public void SandboxSetNextSlot(int slot)
    {
        if (!SandboxReady) return;
        sandboxNextSlot = slot;
        SandboxSeats.SetNextSlot(slot, SandboxMask());
    }

    /// <summary>
    /// Starting bits every combatant is primed to. Unlimited is a straight 30000.
    /// </summary>
    public void SandboxSetBits(float bits, bool unlimited)
    {
        SandboxBits = Mathf.Max(0f, bits);
        SandboxUnlimited = unlimited;
        if (!SandboxReady) return;
        for (int seat = 0; seat < SandboxSeats.Seats; seat++)
            SandboxSeats.SetStartingBits(seat, unlimited ? SandboxSeats.UnlimitedBank : SandboxBits);
    }

    // ---------------------------------------------------------------
    // Taking over a saved match: the replay is carried on in the sandbox
    // from the shown tick, and live orders are applied from there.
    // ---------------------------------------------------------------

    /// <summary>
    /// Carries this viewing on into an editable sandbox match at its current beat.
    /// </summary>
    public void ReplayTakeOver()
    {
        if (!IsReplay || Replay == null || ReplaySeeking) return;
        takeoverReplay = Replay;
        takeoverTick = nextTickToProcess;

        // The mask in force at the shown tick, since leavers are not the same at every tick.
        int idx = Mathf.Clamp(nextTickToProcess - 1, 0, Replay.Ticks.Count - 1);
        byte absentees = Replay.Ticks.Count > 0 ? Replay.Ticks[idx].DisconnectMask : (byte)0;

        // From now on the missing seats come from this mask instead of from the entering counts.
        IsReplay = false;
        Replay = null;
        IsSandbox = true;
        SandboxTakeover = true;
        SandboxRacesLocked = true;
        sandboxMaskOverride = absentees;
        // The entering counts are rebuilt from the replay's mask, so they agree with the override
        // the rest of the sandbox reads.
        SandboxPlayers[0] = SandboxPlayers[1] = 0;
        for (int seat = 0; seat < SandboxSeats.Seats; seat++)
            if ((absentees & (1 << seat)) == 0) SandboxPlayers[seat / 3]++;

        SandboxReady = true;
        SandboxGo = true;
        // The takeover starts paused at the shown tick.
        SandboxPaused = true;
        SandboxSpeed = 1f;
        sandboxStarted = true;
        sandboxBitsRead = true;
        sandboxTick = nextTickToProcess;
        sandboxSettle = 0;
        sandboxCarry = 0f;
        sandboxNextSlot = -1;
        displayLabel = "Replay " + GameId + " (taken over)";

        // Operate the first seat still present.
        int who = 0;
        while (who < 5 && ((absentees & (1 << who)) != 0)) who++;
        PlayerId = (byte)who;
        LocalTeam = SandboxSeats.TeamOf(who);
        SandboxStamp++;
        SandboxSeats.KeepBases();

        UnityEngine.Debug.Log($"[TestMode] took over replay {GameId} at tick {nextTickToProcess}.");
    }

    public bool CanSnapBack => SandboxTakeover && takeoverReplay != null;

    /// <summary>The tick the takeover started from.</summary>
    public int SnapBackTick => takeoverTick;

    /// <summary>Returns the replay to the exact tick it was carried on from.</summary>
    public void SandboxSnapBack()
    {
        if (!CanSnapBack) return;
        MatchSession.RestartReplay(takeoverReplay, takeoverTick, 1f, true);
    }

    /// <summary>Releases the countdown.</summary>
    public void SandboxPressGo()
    {
        if (!SandboxReady || SandboxGo) return;
        SandboxFlush();
        SandboxGo = true;
        SandboxPaused = false;
    }

    public void SandboxRestoreBases()
    {
        if (!SandboxReady) return;
        SandboxSeats.RestoreBases();
    }

    void TickSandbox()
    {
        World w = World.DefaultGameObjectInjectionWorld;
        if (w == null || !SimSceneReady()) return;

        if (!sandboxStarted)
        {
            // The sandbox always runs the three-per-team layout. Missing seats are covered by the
            // mask, not a smaller config.
            WriteLocalMatchConfig(3);
            ApplyDisconnectMask(SandboxMask());
            for (int player = 0; player < SandboxSeats.Seats; player++)
                ProcessCommand(new InputCommand { Team = SandboxSeats.TeamOf(player), Type = CommandType.SelectRace, ParamA = 0 }, player);
            sandboxStarted = true;
        }

        if (!SandboxReady)
        {
            var timer = Stopwatch.StartNew();
            // Runs until every race is chosen, at most 12 ms per frame, so setup plays out over
            // several frames.
            while (!SandboxReady && timer.ElapsedMilliseconds < SandboxFastForwardBudgetMs)
            {
                StepSandboxTick();

                // Every player has chosen: keep the bases and hold the countdown until released.
                if (SandboxSeats.RacesChosen())
                {
                    SandboxReady = true;
                    SandboxSeats.KeepBases();
                    SandboxSeats.HoldCountdown();
                    UnityEngine.Debug.Log($"[TestMode] ready after {sandboxTick} ticks.");
                }
            }
            return;
        }

        if (!sandboxBitsRead)
        {
            sandboxBitsRead = true;
            // The starting amount is taken from seat 0's currency, then applied to all seats.
            SandboxBits = SandboxSeats.Currency(0);
            SandboxSetBits(SandboxBits, SandboxUnlimited);
        }

        // Unlimited bits: every player is refilled each frame.
        if (SandboxUnlimited)
            for (int seat = 0; seat < SandboxSeats.Seats; seat++) SandboxSeats.TopUp(seat);

        bool held = !SandboxGo || SandboxPaused;
        int steps;
        if (held)
        {
            // While held, orders are still applied: a few ticks are run once an order is queued.
            if (pendingLocalCommands.Count > 0 && sandboxSettle <= 0) sandboxSettle = SandboxSettleTicks;

            steps = 0;
            if (sandboxSettle > 0) { steps = 1; sandboxSettle--; }
        }
        else
        {
            // Speed can come out below 1, which one beat per frame could not honour.
            sandboxCarry += SandboxSpeed;
            // At most eight ticks per frame. Speeds below 1 build up in the carry across frames.
            steps = Mathf.Min(8, (int)sandboxCarry);
            sandboxCarry -= steps;
        }

        for (int i = 0; i < steps; i++) StepSandboxTick();

        // Frozen until it is released.
        if (!SandboxGo) SandboxSeats.HoldCountdown();
    }

    /// <summary>
    /// One tick, as a confirmed tick applies: missing seats first, then every queued order
    /// at the seat this machine is operating.
    /// </summary>
    void StepSandboxTick()
    {
        ApplyDisconnectMask(SandboxMask());
        if (pendingLocalCommands.Count > 0)
        {
            foreach (var c in pendingLocalCommands) ProcessCommand(c, PlayerId);
            pendingLocalCommands.Clear();
        }
        fixedStepGroup.Update();
        sandboxTick++;
        // nextTickToProcess tracks the sandbox tick, so CurrentTick and the takeover tick read the
        // same count.
        nextTickToProcess = sandboxTick;
    }

    // ----------------------------------------------------------------
    // Tutorial
    //
    // A local lesson against a scripted opponent. Until the takeover tick a demonstrator script
    // plays the player's side; after it the player's own orders are applied.
    // ----------------------------------------------------------------

    public bool IsTutorial { get; private set; }

    /// <summary>True once the player has taken over; before it the scripts run free.</summary>
    public bool TutorialLive { get; private set; }
    public float TutorialSpeed = 1f;
    public bool TutorialPaused;
    public int TutorialPings;
    public int TutorialChats;
    public int TutorialMoveBatchMax;

    const long TutorialFastForwardBudgetMs = 12;
    const int TutorialSettleTicks = 6;
    const float TutorialStartingBits = 2000f;
    const int PlaybackBoostMaxSteps = 4;

    GhostScript tutorialDemo;
    GhostScript tutorialGhost;
    int tutorialTick;
    int tutorialTakeover;
    int tutorialSettle;
    int tutorialRunTicks;
    bool tutorialDemoPicksRace;
    bool tutorialStarted;
    bool tutorialBitsGiven;
    float tutorialCarry;
    EntityQuery tutorialPhaseQuery;
    EntityQuery tutorialCatalogQuery;
    EntityQuery tutorialUpgradeQuery;
    bool tutorialQueriesMade;

    int tutorialBase = -1;
    readonly int[] tutorialSent = new int[32];
    readonly List<(byte UnitType, int Index)> tutorialUpgradeBuys = new List<(byte UnitType, int Index)>();
    readonly List<InputCommand> tutorialScratch = new List<InputCommand>();

    /// <summary>Movement phase tick, -1 until the races are chosen.</summary>
    public int TutorialRelTick => tutorialBase >= 0 ? tutorialTick - tutorialBase : -1;

    /// <summary>Movement phase tick at which the player takes over</summary>
    public int TutorialTakeoverRel => tutorialTakeover;

    /// <summary>True while the match is being run up to the takeover.</summary>
    public bool TutorialSettingUp => IsTutorial && !TutorialLive;

    /// <summary>
    /// How many orders of a type the player has sent, so a lesson can check what they did.
    /// </summary>
    public int TutorialSent(CommandType type) => tutorialSent[(byte)type & 31];

    /// <summary>Runs the lesson for at least this many ticks, even while paused.</summary>
    public void TutorialRunFor(int ticks)
    {
        // The larger request wins. Two requests for 30 run 30 ticks, not 60.
        tutorialRunTicks = Mathf.Max(tutorialRunTicks, ticks);
    }

    public void StartTutorial(GhostScript demo, GhostScript ghost, int takeoverRel,
        bool demoPicksRace)
    {
        IsTutorial = true;
        IsReplay = false;
        IsHost = false;
        GameId = "TUTORIAL";
        displayLabel = "Tutorial";
        PlayerId = 0; LocalTeam = TeamID.A; RosterComplete = true;

        tutorialDemo = demo;
        tutorialGhost = ghost;
        tutorialTakeover = Mathf.Max(0, takeoverRel);
        tutorialDemoPicksRace = demoPicksRace && demo != null;
        tutorialTick = 0; tutorialBase = -1;
        tutorialStarted = false; tutorialBitsGiven = false;
        // With no demonstrator, or with the takeover at the race screen and no demo race pick, the
        // player is live from the start.
        TutorialLive = demo == null || (takeoverRel <= 0 && !tutorialDemoPicksRace);
        TutorialPaused = false;

        UnityEngine.Debug.Log($"[Tutorial] started: takeover {takeoverRel} ticks after the race screen, " +
            $"demonstrator {(demo != null ? demo.Data.id : "none")}, opponent {(ghost != null ? ghost.Data.id : "none")}");
    }

    /// <summary>How many unit upgrades the player has bought.</summary>
    public int TutorialUpgradeBuyCount => tutorialUpgradeBuys.Count;

    /// <summary>
    /// True once any upgrade bought from <paramref name="fromIndex"/> on is a flavor upgrade in
    /// the world's upgrade table.
    /// </summary>
    public bool TutorialBoughtFlavorSince(int fromIndex)
    {
        World w = World.DefaultGameObjectInjectionWorld;
        if (w == null || !MakeTutorialQueries(w)) return false;
        if (tutorialUpgradeQuery.IsEmptyIgnoreFilter) return false;
        var defs = w.EntityManager.GetBuffer<UnitUpgradeDef>(tutorialUpgradeQuery.GetSingletonEntity(), true);
        for (int i = fromIndex; i < tutorialUpgradeBuys.Count; i++)
        {
            var want = tutorialUpgradeBuys[i];
            for (int d = 0; d < defs.Length; d++)
                if (defs[d].UnitType == want.UnitType && defs[d].Index == want.Index && defs[d].IsFlavor)
                    return true;
        }
        return false;
    }

    // Queries are made once the game world exists, not at StartTutorial.
    bool MakeTutorialQueries(World w)
    {
        if (tutorialQueriesMade) return true;
        EntityManager em = w.EntityManager;
        tutorialPhaseQuery   = em.CreateEntityQuery(ComponentType.ReadOnly<MatchPhase>());
        tutorialCatalogQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitCatalogEntry>());
        tutorialUpgradeQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitUpgradeDef>());
        tutorialQueriesMade = true;
        return true;
    }

    void TickTutorial()
    {
        World w = World.DefaultGameObjectInjectionWorld;
        if (w == null || !SimSceneReady() || !MakeTutorialQueries(w)) return;

        if (!tutorialStarted)
        {
            WriteLocalMatchConfig(1);               // one-to-one
            // Bits 1, 2, 4 and 5 (mask 54) mark everyone absent except seat 0 and seat 3.
            ApplyDisconnectMask((byte)((1 << 1) | (1 << 2) | (1 << 4) | (1 << 5)));   // only seats 0 and 3 play
            tutorialStarted = true;
        }

        if (!TutorialLive)
        {
            var timer = Stopwatch.StartNew();
            while (!TutorialLive && timer.ElapsedMilliseconds < TutorialFastForwardBudgetMs)
            {
                StepTutorialTick(w);
                // The takeover is measured from the tick every race was chosen. Before that,
                // tutorialBase is -1 and no takeover can happen.
                if (tutorialBase >= 0 && tutorialTick - tutorialBase >= tutorialTakeover)
                {
                    TutorialLive = true;
                    // The player's part begins with everything stopped.
                    TutorialPaused = true;
                }
            }
            return;
        }

        // Once, when the match goes live: make sure the player starts with at least the lesson's bits.
        if (!tutorialBitsGiven && tutorialBase >= 0)
        {
            tutorialBitsGiven = true;
            var econQuery = w.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PlayerEconomy>());
            if (!econQuery.IsEmptyIgnoreFilter)
            {
                var buf = w.EntityManager.GetBuffer<PlayerEconomy>(econQuery.GetSingletonEntity(), false);
                if (buf.Length > 0)
                {
                    var row = buf[0];
                    // This only raises currency to the lesson's amount. A player who already has
                    // more keeps it.
                    if (row.Currency < fp.FromFloat(TutorialStartingBits))
                        row.Currency = fp.FromFloat(TutorialStartingBits);
                    buf[0] = row;
                }
            }
        }

        int steps = 0;
        if (pendingLocalCommands.Count > 0 && TutorialPaused && tutorialSettle <= 0)
            tutorialSettle = TutorialSettleTicks;
        if (tutorialSettle > 0)
        {
            steps = 1;
            tutorialSettle--;
        }
        else if (tutorialRunTicks > 0)
        {
            // Ticks a lesson asked for through TutorialRunFor.
            steps = Mathf.Min(tutorialRunTicks, PlaybackBoostMaxSteps);
            tutorialRunTicks -= steps;
        }
        else if (!TutorialPaused)
        {
            tutorialCarry += TutorialSpeed;
            // Same carry scheme as the sandbox: up to eight ticks per frame.
            steps = Mathf.Min(8, (int)tutorialCarry);
            tutorialCarry -= steps;
        }

        for (int i = 0; i < steps; i++) StepTutorialTick(w);
    }

    void StepTutorialTick(World w)
    {
        // Only seats 0 and 3 play.
        ApplyDisconnectMask((byte)((1 << 1) | (1 << 2) | (1 << 4) | (1 << 5)));

        DynamicBuffer<UnitCatalogEntry> catalogBuf = tutorialCatalogQuery.IsEmptyIgnoreFilter ? default
            : w.EntityManager.GetBuffer<UnitCatalogEntry>(tutorialCatalogQuery.GetSingletonEntity(), true);
        int relTick = tutorialBase < 0 ? -1 : tutorialTick - tutorialBase;

        tutorialScratch.Clear();
        if (TutorialLive)
        {
            int batchMoves = 0;
            foreach (var q in pendingLocalCommands)
            {
                CountPlayerCommand(q);
                if (q.Type == CommandType.MoveMarker) batchMoves++;
            }
            if (batchMoves > TutorialMoveBatchMax) TutorialMoveBatchMax = batchMoves;
            tutorialScratch.AddRange(pendingLocalCommands);
            pendingLocalCommands.Clear();
        }
        else if (tutorialDemo != null)
        {
            if (tutorialTick == 0 && tutorialDemoPicksRace)
                tutorialScratch.Add(tutorialDemo.SelectRace(TeamID.A));
            // Scripted orders begin at the first tick after the movement phase starts, and only
            // once the unit catalog exists.
            if (relTick >= 1 && catalogBuf.IsCreated) tutorialDemo.CommandsAt(relTick, TeamID.A, catalogBuf, tutorialScratch);
        }
        // The player's side is always applied as seat 0 and the scripted opponent as seat 3.
        foreach (var q in tutorialScratch) ProcessCommand(q, 0);

        tutorialScratch.Clear();
        if (tutorialGhost != null)
        {
            if (tutorialTick == 0)
                tutorialScratch.Add(tutorialGhost.SelectRace(TeamID.B));
            if (relTick >= 1 && catalogBuf.IsCreated) tutorialGhost.CommandsAt(relTick, TeamID.B, catalogBuf, tutorialScratch);
        }
        foreach (var q in tutorialScratch) ProcessCommand(q, 3);

        fixedStepGroup.Update();

        // The moment every race is chosen is the start of the movement phase.
        if (tutorialBase < 0 && !tutorialPhaseQuery.IsEmptyIgnoreFilter &&
            tutorialPhaseQuery.GetSingleton<MatchPhase>().RacesChosen)
            tutorialBase = tutorialTick;

        tutorialTick++;
        nextTickToProcess = tutorialTick;
    }

    /// <summary>Counts what the player sent, and records every upgrade bought.</summary>
    void CountPlayerCommand(InputCommand cmd)
    {
        // Counters are indexed by the command type's low five bits, so the 32 slots cover types 0
        // to 31.
        tutorialSent[(byte)cmd.Type & 31]++;
        if (cmd.Type == CommandType.BuyUnitUpgrade)
            tutorialUpgradeBuys.Add((cmd.UnitType, cmd.ParamA));
    }

// ----------------------------------------------------------------
// Versus AI and spectator: every other seat (every seat, when spectating) is a
// computer brain running on this machine; nothing comes from the network.

    public bool IsVersusAi { get; private set; }

    // One brain per seat, null for the player's own seat and for empty places.
    readonly VersusAiBrain[] aiBrains = new VersusAiBrain[6];
    readonly int[] aiSeatRace = { -1, -1, -1, -1, -1, -1 };
    int aiPerTeam = 1;
    int aiBase = -1;
    readonly List<InputCommand> aiScratch = new List<InputCommand>();

    const float SpectatorSpeedMin = 0.5f;
    const float SpectatorSpeedMax = 16f;
    float spectatorCarry;
    byte aiMask;
    int aiTick;
    bool aiStarted;
    EntityQuery aiPhaseQuery;
    bool aiQueryMade;

    public bool IsSpectator { get; private set; }

    /// <summary>
    /// Seconds at 60 ticks per second. A watch connection counts the processed tick, and a local
    /// match counts its own tick.
    /// </summary>
    public int SpectatorSeconds => (watchRequested ? nextTickToProcess : aiTick) / 60;
    public int SpectatorPerTeam => aiPerTeam;

    /// <summary>Race a seat is running, null if the place is empty.</summary>
    public RaceDef SpectatorSeatRace(int seat)
    {
        if (seat < 0 || seat > 5 || aiSeatRace[seat] < 0) return null;
        var races = RaceCatalog.All;
        return aiSeatRace[seat] < races.Length ? races[aiSeatRace[seat]] : null;
    }

    public string SpectatorSeatLabel(int seat)
    {
        if (seat < 0 || seat > 5 || aiSeatRace[seat] < 0) return "";
        var races = RaceCatalog.All;
        string name = aiSeatRace[seat] < races.Length ? races[aiSeatRace[seat]].displayName : "?";
        string style = aiBrains[seat] != null ? aiBrains[seat].StyleName : "";
        return string.IsNullOrEmpty(style) ? name : name + " (" + style + ")";
    }

    /// <summary>
    /// A match vs the computer: the player plays <paramref name="playerRace"/>, the computer
    /// plays <paramref name="computerRace"/> (rows in RaceCatalog order).
    /// </summary>
    public void StartVersusAi(int playerRace, int computerRace)
        => StartVersusAi(1, new[] { playerRace, -1, -1, computerRace, -1, -1 });

    /// <summary>
    /// A match of <paramref name="perTeam"/>v<paramref name="perTeam"/> against computers.
    /// seatRaces is indexed by PlayerId, rows in RaceCatalog order, -1 for an empty place.
    /// </summary>
    public void StartVersusAi(int perTeam, int[] seatRaces)
        => BeginAiMatch(perTeam, seatRaces, null, false, 1f);

    /// <summary>
    /// A spectator match, every seat a computer. seatStyles is null for all-Random, otherwise a
    /// style per seat; a style that is not recognised runs without a style name.
    /// startSpeed is the simulation speed it begins running at.
    /// </summary>
    public void StartSpectator(int perTeam, int[] seatRaces, string[] seatStyles, float startSpeed)
        => BeginAiMatch(perTeam, seatRaces, seatStyles, true, startSpeed);

    void BeginAiMatch(int perTeam, int[] seatRaces, string[] seatStyles, bool spectator, float startSpeed)
    {
        IsVersusAi = true; IsSpectator = spectator;
        // A spectator's speed is clamped between 0.5 and 16 and uses the replay speed controls. A
        // player's match runs at 1.
        ReplaySpeed = spectator ? Mathf.Clamp(startSpeed, SpectatorSpeedMin, SpectatorSpeedMax) : 1f;
        ReplayPaused = false;
        spectatorCarry = 0f;
        HookAiOrders();
        IsReplay = false; IsHost = false;
        GameId = spectator ? "SPECTATOR" : "VERSUS AI";
        displayLabel = spectator ? "Spectator" : "Versus AI";
        PlayerId = 0; LocalTeam = TeamID.A; RosterComplete = true;
        aiPerTeam = Mathf.Clamp(perTeam, 1, 3);
        recordedPlayersPerTeam = (byte)aiPerTeam;

        aiMask = 0;
        int seed = Environment.TickCount;
        for (int i = 0; i < 6; i++)
        {
            aiBrains[i] = null;
            // A seat past the team size, or without a race, is empty and is marked in the absent
            // mask. With perTeam 2, seats 2 and 5 are absent.
            if (i % 3 >= aiPerTeam || seatRaces == null || i >= seatRaces.Length || seatRaces[i] < 0)
            { aiSeatRace[i] = -1; aiMask |= (byte)(1 << i); }
            else aiSeatRace[i] = seatRaces[i];
        }
        for (int i = 0; i < 6; i++)
        {
            if (aiSeatRace[i] < 0) continue;
            bool teamA = i < 3;
            PlayerNames[i] = spectator
                ? (teamA ? "Team A " + (i + 1) : "Team B " + (i - 2))
                : (i == 0 ? "You" : (teamA ? "Ally " + (i + 1) : (aiPerTeam == 1 ? "Computer" : "Enemy " + (i - 2))));
            // Seat 0 gets no brain unless spectating, because the player sends its orders.
            if (i == 0 && !spectator) continue;
            // Each seat is matched with the seat in the same slot on the other team: seat 4 faces
            // seat 1. The value is -1 when that seat is empty.
            int opposing = aiSeatRace[(i + 3) % 6];     // the race in the opposite seat
            string raceId = aiSeatRace[i] >= 0 && aiSeatRace[i] < RaceCatalog.All.Length
                ? RaceCatalog.All[aiSeatRace[i]].id : "";
            string style = spectator && seatStyles != null && i < seatStyles.Length ? seatStyles[i] : "";
            if (!string.IsNullOrEmpty(style) && !string.Equals(style, "Random", StringComparison.OrdinalIgnoreCase))
            {
                var tuned = AiTuning.ForStyle(raceId, style, out bool recognised);
                // Brains are seeded with an offset of 7919 per seat, so seats with the same race
                // do not make the same choices.
                aiBrains[i] = new VersusAiBrain(aiSeatRace[i], seed + i * 7919, i, tuned, opposing);
                aiBrains[i].StyleName = recognised ? style : "";
            }
            else aiBrains[i] = new VersusAiBrain(aiSeatRace[i], seed + i * 7919, i, null, opposing);
        }

        int present = 0;
        // A bit for every seat that has a brain. Each brain receives the full set.
        for (int i = 0; i < 6; i++) if (aiBrains[i] != null) present |= 1 << i;
        for (int i = 0; i < 6; i++)
            if (aiBrains[i] != null) { aiBrains[i].UseWipe = true; aiBrains[i].AiSeatMask = present; }

        aiTick = 0; aiBase = -1; aiStarted = false; aiQueryMade = false;
        UnityEngine.Debug.Log($"[VersusAI] started: {aiPerTeam}v{aiPerTeam}, you are race {aiSeatRace[0]}.");
    }

    void TickVersusAi()
    {
        World w = World.DefaultGameObjectInjectionWorld;
        if (w == null || !SimSceneReady()) return;
        if (!aiQueryMade)
        {
            aiPhaseQuery = w.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<MatchPhase>());
            aiQueryMade = true;
        }
        if (!aiStarted) { WriteLocalMatchConfig((byte)aiPerTeam); ApplyDisconnectMask(aiMask); aiStarted = true; }
        // A player's match takes exactly one tick per fixed step. Only a spectator match follows
        // the speed and pause.
        if (!IsSpectator) { StepVersusAiTick(); return; }  // one step per frame when playing
        if (ReplayPaused) return;           // pause holds the match where it stopped, like a replay
        spectatorCarry += ReplaySpeed;
        // At most 32 ticks per frame, which covers the top speed of 16.
        int steps = Mathf.Min(32, (int)spectatorCarry);
        spectatorCarry -= steps;
        for (int i = 0; i < steps; i++) StepVersusAiTick();
    }

    /// <summary>The orders each seat gave on the local tick being stepped, for the replay.</summary>
    readonly List<InputCommand>[] localBundle =
    {
        new List<InputCommand>(), new List<InputCommand>(), new List<InputCommand>(),
        new List<InputCommand>(), new List<InputCommand>(), new List<InputCommand>(),
    };

    /// <summary>Applies one order of a local match and keeps it for this tick's replay record.</summary>
    void PlayLocal(InputCommand cmd, int seat)
    {
        ProcessCommand(cmd, seat);
        localBundle[seat].Add(cmd);
    }

    void StepVersusAiTick()
    {
        ApplyDisconnectMask(aiMask);

        if (aiTick == 0)
        {
            // Every seat's race is selected on the first tick.
            for (int i = 0; i < 6; i++)
                if (aiSeatRace[i] >= 0)
                    PlayLocal(new InputCommand { Team = i < 3 ? TeamID.A : TeamID.B,
                        Type = CommandType.SelectRace, ParamA = aiSeatRace[i] }, i);
        }

        // The queue is cleared either way, so a spectator's orders do not build up.
        if (!IsSpectator) foreach (var c in pendingLocalCommands) PlayLocal(c, 0);   // a spectator's are discarded
        pendingLocalCommands.Clear();

        if (aiBase >= 0)
        {
            // A player's match skips seat 0, which is the player's own.
            for (int seat = IsSpectator ? 0 : 1; seat < 6; seat++)
            {
                if (aiBrains[seat] == null) continue;
                aiScratch.Clear();
                aiBrains[seat].Think(aiTick - aiBase, aiScratch);
                // A seat's reasoning, logged when the thinking flag is on.
                if (aiScratch.Count > 0 && PlayerPrefs.GetInt("cs_ai_thinking", 0) == 1)
                    UnityEngine.Debug.Log($"[VersusAI seat {seat}] {aiBrains[seat].Thought}");
                foreach (var c in aiScratch) PlayLocal(c, seat);
                if (aiBrains[seat].Says.Count > 0)
                {
                    foreach (var line in aiBrains[seat].Says)
                        ChatReceived?.Invoke(seat, ChatChannel.Team, line);
                    aiBrains[seat].Says.Clear();
                }
            }
        }

        // Recorded as a confirmed tick is, so a local match keeps a replay too, up to its end.
        var bundle = new InputCommand[6][];
        for (int s = 0; s < 6; s++) { bundle[s] = localBundle[s].ToArray(); localBundle[s].Clear(); }
        if (!SimCommands.IsMatchOver(World.DefaultGameObjectInjectionWorld.EntityManager))
            recordedTicks.Add(new ReplayTick { DisconnectMask = aiMask, Bundle = bundle });
        fixedStepGroup.Update();

        // The first tick with every race chosen becomes the base. The brains count their thinking
        // ticks from there, starting on the next tick.
        if (aiBase < 0 && !aiPhaseQuery.IsEmptyIgnoreFilter &&
            aiPhaseQuery.GetSingleton<MatchPhase>().RacesChosen)
            aiBase = aiTick;        // first movement tick is decided

        aiTick++;
        nextTickToProcess = aiTick;
    }
}
