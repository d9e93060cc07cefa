/*
 * Lets the main menu ask a game server's directory port for its list of games or watchable games,
 * or ask it to create a game, over a short-lived Unity Transport connection. Each public request
 * method stores its callbacks and parameters in fields, sets pendingRequest and calls
 * BeginConnect, which builds a fresh driver. Update then pumps that driver every frame, writes the
 * stored request once the Connect event arrives, and passes reply data to HandleMessage. Each
 * handled reply clears pendingRequest and disconnects before its callback runs. Only one request
 * is tracked at a time: a new one disposes the previous driver and overwrites the shared callback
 * and parameter fields.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;

// Talks to the game server on its Directory port: ask for its hosted-game list or the list of
// games that can be watched, or create a new game and learn its port. Runs from the main menu,
// before any game connection exists.
public class MatchDirectoryClient : MonoBehaviour
{
    /// <summary>
    /// Reported when a create reply's port is zero, or is negative but not -1.
    /// </summary>
    public const string FullMessage = "The server is full -- try again in a minute.";

    /// <summary>
    /// One entry of a GameList reply, built by HandleMessage in the order the fields arrive on the
    /// wire.
    /// </summary>
    public readonly struct GameInfo
    {
        public readonly int GameId;
        public readonly string DisplayName;
        public readonly int PlayersPerTeam;
        public readonly int CurrentPlayers;
        public readonly int Port;
        /// <summary>
        /// Read from a single byte, so it ranges 0 to 255.
        /// </summary>
        public readonly int MaxTeamFree;   // most open game slots on either team
        public readonly bool PartyOnly;    // only the leader's party can join it
        public GameInfo(int gameId, string displayName, int playersPerTeam, int currentPlayers, int port, int maxTeamFree, bool partyOnly = false)
        {
            GameId = gameId;
            DisplayName = displayName;
            PlayersPerTeam = playersPerTeam;
            CurrentPlayers = currentPlayers;
            Port = port;
            MaxTeamFree = maxTeamFree;
            PartyOnly = partyOnly;
        }
    }

    // A running game, for spectators / the Browse screen: the seats are which account each one
    // belongs to (0 = none), secondsPlayed is how long the running round has been live.
    public readonly struct WatchInfo
    {
        public readonly int GameId;
        public readonly string DisplayName;
        public readonly int PlayersPerTeam;
        public readonly int Players;
        public readonly int Port;
        public readonly bool Ranked;
        /// <summary>
        /// Taken from bit value 2 of the entry's flags byte; Ranked comes from bit value 1.
        /// </summary>
        public readonly bool SpectatorsFull;
        public readonly int SecondsPlayed;
        public readonly int Spectators;
        /// <summary>
        /// Read as an unsigned short, so it ranges 0 to 65535.
        /// </summary>
        public readonly int DelaySeconds;     // broadcast delay
        /// <summary>
        /// HandleMessage always fills this with exactly six entries.
        /// </summary>
        public readonly int[] SeatAccounts;
        public WatchInfo(int gameId, string displayName, int playersPerTeam, int players, int port,
            bool ranked, bool spectatorsFull, int secondsPlayed, int spectators, int delaySeconds, int[] seatAccounts)
        {
            GameId = gameId;
            DisplayName = displayName;
            PlayersPerTeam = playersPerTeam;
            Players = players;
            Port = port;
            Ranked = ranked;
            SpectatorsFull = spectatorsFull;
            SecondsPlayed = secondsPlayed;
            Spectators = spectators;
            DelaySeconds = delaySeconds;
            SeatAccounts = seatAccounts;
        }

        /// <summary>
        /// Ids of zero or below return false, so an empty seat (0) never counts as a match. For
        /// example, seats {5,0,0,9,0,0} give true for 9 and false for 0.
        /// </summary>
        public bool HasAccount(int accountId)
        {
            if (accountId <= 0 || SeatAccounts == null) return false;
            foreach (var a in SeatAccounts) if (a == accountId) return true;
            return false;
        }
    }

    /// <summary>
    /// True only while a request is pending and less than StuckRequestSeconds old. A request
    /// started at 100.0 s reads busy until 108.0 s, then reads false even though pendingRequest is
    /// still set, so a caller may start a new request over it.
    /// </summary>
    public bool IsBusy => pendingRequest != PendingRequest.None
        && (Time.realtimeSinceStartup - requestStartedAt) < StuckRequestSeconds;

    public void RequestGameList(string directoryAddress, string ticket, Action<List<GameInfo>> onResult, Action<string> onFailed)
    {
        pendingListTicket = ticket ?? string.Empty;
        RequestGameList(directoryAddress, onResult, onFailed);
    }

    public void RequestWatchList(string directoryAddress, string ticket, Action<List<WatchInfo>> onResult, Action<string> onFailed)
    {
        pendingListTicket = ticket ?? string.Empty;
        onWatchList = onResult;
        onError = onFailed;
        pendingRequest = PendingRequest.WatchList;
        BeginConnect(directoryAddress);
    }

    /// <summary>
    /// This overload does not touch pendingListTicket, so the request carries whatever ticket an
    /// earlier ticketed list call stored, or the empty string if none did.
    /// </summary>
    public void RequestGameList(string directoryAddress, Action<List<GameInfo>> onResult, Action<string> onFailed)
    {
        onGameList = onResult;
        onError = onFailed;
        pendingRequest = PendingRequest.GameList;
        BeginConnect(directoryAddress);
    }

    public void CreateGame(string directoryAddress, string displayName, int playersPerTeam, Action<int> onCreated, Action<string> onFailed)
    {
        // A plain create is neither party-only nor a quick match, and sends an empty ticket.
        CreateGame(directoryAddress, displayName, playersPerTeam, false, string.Empty, onCreated, onFailed);
    }

    // A party-only game: if the server refuses it, the reply is -1 and the UI gets the
    // party message rather than FullMessage.
    public void CreateGame(string directoryAddress, string displayName, int playersPerTeam, bool partyOnly,
                           string ticket, Action<int> onCreated, Action<string> onFailed)
    {
        // These fields are read later by SendPendingRequest, when Update sees the Connect event,
        // so they must hold the values for this request.
        pendingCreatePrivate = partyOnly;
        // Cleared so that an earlier quick-match call cannot leave the queue flag set for this
        // create.
        pendingCreateQueue = false;
        pendingCreateTicket = ticket ?? string.Empty;
        pendingCreateName = displayName;
        pendingCreatePlayersPerTeam = playersPerTeam;
        onGameCreated = onCreated;
        onError = onFailed;
        pendingRequest = PendingRequest.CreateGame;
        BeginConnect(directoryAddress);
    }

    // Matchmaking: ask the server to spawn (or find) a quick-match game and hand back its port.
    public void CreateQueueGame(string directoryAddress, string ticket, Action<int> onCreated, Action<string> onFailed)
    {
        CreateGame(directoryAddress, "Quick Match", 3, false, ticket, onCreated, onFailed);
        // Setting the flag after CreateGame returns still works, because the request is only
        // written when Update sees Connect. The flag also selects the error text for a -1 reply.
        pendingCreateQueue = true;
    }

    private enum PendingRequest { None, GameList, CreateGame, WatchList }

    private NetworkDriver driver;
    private NetworkPipeline reliablePipeline;
    private NetworkConnection connection;
    private PendingRequest pendingRequest = PendingRequest.None;
    /// <summary>
    /// Uses realtimeSinceStartup, which Time.timeScale does not affect, so the stuck check keeps
    /// counting while the game is paused.
    /// </summary>
    private float requestStartedAt;

    // A directory request is a one-shot that resets the moment a reply (or an error) arrives, so
    // one still pending this long after it started is treated as stuck rather than busy.
    private const float StuckRequestSeconds = 8f;
    private string pendingCreateName;
    private bool pendingCreatePrivate;
    private bool pendingCreateQueue;
    private string pendingCreateTicket = string.Empty;
    private string pendingListTicket = string.Empty;   // the ticket sent with an open list request
    private int pendingCreatePlayersPerTeam;

    private Action<List<GameInfo>> onGameList;
    private Action<List<WatchInfo>> onWatchList;
    private Action<int> onGameCreated;
    private Action<string> onError;

    private void BeginConnect(string directoryAddress)
    {
        requestStartedAt = Time.realtimeSinceStartup;
        // Disposing the old driver also drops its connection and any unread events, so an earlier
        // request that is still pending never gets a callback.
        if (driver.IsCreated)
            driver.Dispose();
        var settings = new NetworkSettings();
        // With 1000 ms per attempt and 60 attempts, an unreachable server can take around a minute
        // to produce the Disconnect event that reports failure.
        settings.WithNetworkConfigParameters(connectTimeoutMS: 1000, maxConnectAttempts: 60, disconnectTimeoutMS: 5000, heartbeatTimeoutMS: 2000, fixedFrameTimeMS: 0);
        settings.WithReliableStageParameters(128, 64, 200);
        driver = NetworkDriver.Create(settings);
        // Every request and reply on this connection goes through this reliable, sequenced
        // pipeline.
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        if (!NetworkAddress.TryResolve(directoryAddress, NetworkAddress.DirectoryPortFor(directoryAddress), out var endpoint))
        {
            // The callback is captured and pendingRequest cleared before the call, so the callback
            // can start another request without that new state being reset afterwards. Disposing
            // the driver makes Update return early.
            var fail = onError;
            pendingRequest = PendingRequest.None;
            driver.Dispose();
            fail?.Invoke("Can't find the game server \"" + directoryAddress + "\" (the name did not resolve). On the same network as the server, try its LAN address instead.");
            return;
        }
        connection = driver.Connect(endpoint);
    }

    private void Update()
    {
        // There is no driver before the first request or after a resolve failure. Disconnect keeps
        // the driver, so it is still pumped after a reply.
        if (!driver.IsCreated)
            return;

        // Completing the scheduled job at once runs the driver update on the main thread, so this
        // frame's events are ready to pop.
        driver.ScheduleUpdate().Complete();
        NetworkEvent.Type cmd;
        while ((cmd = connection.PopEvent(driver, out var stream)) != NetworkEvent.Type.Empty)
        {
            // The request is only sent here, because the connection cannot carry data until
            // Connect arrives.
            if (cmd == NetworkEvent.Type.Connect)
                SendPendingRequest();
            else if (cmd == NetworkEvent.Type.Data)
                HandleMessage(stream);
            else if (cmd == NetworkEvent.Type.Disconnect && pendingRequest != PendingRequest.None)
            {
                var fail = onError;
                pendingRequest = PendingRequest.None;
                fail?.Invoke("Could not reach the game server.");
            }
        }
    }

    /// <summary>
    /// With pendingRequest at None, nothing is sent.
    /// </summary>
    private void SendPendingRequest()
    {
        // Every request ends with this build's protocol number after the ticket. The create request
        // also carries the name, team size and flags ahead of the ticket. The field order must
        // match the server's reader exactly.
        if (pendingRequest == PendingRequest.GameList)
        {
            driver.BeginSend(reliablePipeline, connection, out var writer);
            writer.WriteByte((byte)MessageType.RequestGameList);
            StringWire.WriteLongString(ref writer, pendingListTicket);
            writer.WriteInt(GameVersion.Protocol);
            driver.EndSend(writer);
        }
        else if (pendingRequest == PendingRequest.WatchList)
        {
            driver.BeginSend(reliablePipeline, connection, out var writer);
            writer.WriteByte((byte)MessageType.RequestWatchList);
            StringWire.WriteLongString(ref writer, pendingListTicket);
            writer.WriteInt(GameVersion.Protocol);
            driver.EndSend(writer);
        }
        else if (pendingRequest == PendingRequest.CreateGame)
        {
            driver.BeginSend(reliablePipeline, connection, out var writer);
            writer.WriteByte((byte)MessageType.CreateGame);
            StringWire.WriteString(ref writer, pendingCreateName);
            writer.WriteInt(pendingCreatePlayersPerTeam);
            // Flags byte: value 1 marks party-only, value 2 marks a quick match. A quick match
            // sends 2, and a party-only game sends 1.
            writer.WriteByte((byte)((pendingCreatePrivate ? 1 : 0) | (pendingCreateQueue ? 2 : 0)));
            StringWire.WriteLongString(ref writer, pendingCreateTicket);
            writer.WriteInt(GameVersion.Protocol);
            driver.EndSend(writer);
        }
    }

    private void HandleMessage(DataStreamReader stream)
    {
        // Any message type not handled below is ignored, so the request stays pending until a
        // disconnect arrives or IsBusy times it out.
        var messageType = (MessageType)stream.ReadByte();
        if (messageType == MessageType.VersionMismatch)
        {
            // Cleared before Disconnect and the callback, in the same order as the other replies.
            pendingRequest = PendingRequest.None;
            Disconnect();
            onError?.Invoke(GameVersion.UpdateMessage);
            return;
        }
        if (messageType == MessageType.GameList)
        {
            var count = stream.ReadInt();
            var games = new List<GameInfo>(count);
            for (var i = 0; i < count; i++)
            {
                var gameId = stream.ReadInt();
                var name = StringWire.ReadString(ref stream);
                var ppt = stream.ReadInt();
                var players = stream.ReadInt();
                var port = stream.ReadInt();
                // maxTeamFree and partyOnly take one byte each; any nonzero byte means party-only.
                var maxTeamFree = stream.ReadByte();
                var partyOnly = stream.ReadByte() != 0;
                games.Add(new GameInfo(gameId, name, ppt, players, port, maxTeamFree, partyOnly));
            }
            // pendingRequest is cleared and the connection closed before the callback runs, so the
            // callback can start another request. That new request replaces the driver and is left
            // open.
            pendingRequest = PendingRequest.None;
            Disconnect();
            onGameList?.Invoke(games);
        }
        else if (messageType == MessageType.WatchList)
        {
            var count = stream.ReadInt();
            var games = new List<WatchInfo>(count);
            for (var i = 0; i < count; i++)
            {
                var gameId = stream.ReadInt();
                var name = StringWire.ReadString(ref stream);
                // Watch entries use a different layout from game entries. Team size, player count
                // and spectator count are single bytes, the delay is an unsigned short, and six
                // int account ids follow.
                var ppt = stream.ReadByte();
                var players = stream.ReadByte();
                var port = stream.ReadInt();
                var flags = stream.ReadByte();
                var secondsPlayed = stream.ReadInt();
                var spectators = stream.ReadByte();
                var delaySeconds = stream.ReadUShort();
                var accounts = new int[6];
                for (var s = 0; s < accounts.Length; s++) accounts[s] = stream.ReadInt();
                // Flags value 3 sets both Ranked and SpectatorsFull; value 1 sets only Ranked.
                games.Add(new WatchInfo(gameId, name, ppt, players, port,
                    ranked: (flags & 1) != 0, spectatorsFull: (flags & 2) != 0, secondsPlayed, spectators, delaySeconds, accounts));
            }
            pendingRequest = PendingRequest.None;
            Disconnect();
            onWatchList?.Invoke(games);
        }
        else if (messageType == MessageType.GameCreated)
        {
            var port = stream.ReadInt();
            pendingRequest = PendingRequest.None;
            Disconnect();
            // pendingCreateQueue still holds this request's value here. So -1 gives the
            // quick-match or party text, 0 or -2 gives FullMessage, and a port such as 7780 goes
            // to onGameCreated.
            if (port == -1)
                onError?.Invoke(pendingCreateQueue ? "Couldn't open the Quick Match game."
                                                   : "Couldn't open a party-only game -- are you still the leader of a party?");
            else if (port <= 0)
                onError?.Invoke(FullMessage);
            else
                onGameCreated?.Invoke(port);
        }
    }

    /// <summary>
    /// Closes the connection but keeps the driver; the next BeginConnect or OnDestroy disposes it.
    /// </summary>
    private void Disconnect()
    {
        if (connection.IsCreated)
            driver.Disconnect(connection);
    }

    private void OnDestroy()
    {
        // The driver holds native memory, so it is released when the component is destroyed.
        if (driver.IsCreated)
            driver.Dispose();
    }
}
