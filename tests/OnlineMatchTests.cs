/*
 * Runs the Game scene's online flows against the base class's account server and a
 * MatchDirectoryServer started in this process: a full directory match through to its spooled
 * record, protocol refusals in both directions, watching a running match, a party invite, lobby
 * chat with mute and whispers, an account barred from watching its own match, and which records
 * the spool keeps. Extra players are LanTests.WirePeer instances. Raw directory requests go
 * through the nested Wire class, which acts either as a client that sends one request or as a
 * server with a fixed answer. The constructor points MatchRecordSpool.Directory into the test
 * folder, and Dispose restores it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// A match on the dedicated directory from lobby to record, refusals of an old client, watching a
/// running match, and the lobby sidebar's party and chat (J14, J15, J16, J18), against the account
/// server stand-in (scene Game).
/// </summary>
public class OnlineMatchTests : AccountServerTests
{
    const int AccountPort = 47270;
    const int DirectoryPort = 47250;
    /// <summary>
    /// The range of ports the directory is configured with for its games.
    /// </summary>
    const ushort FirstMatchPort = 47251;
    const ushort LastMatchPort = 47255;

    readonly string spool;
    /// <summary>
    /// Initialized before the constructor body redirects the spool, so it captures the previous
    /// directory.
    /// </summary>
    readonly string savedSpool = MatchRecordSpool.Directory;

    public OnlineMatchTests() : base(AccountPort, DirectoryPort)
    {
        // folder and secretFile come from the base class.
        spool = Path.Combine(folder, "spool");
        MatchRecordSpool.Directory = spool;
        // Loads the secret from the base class's file into AccountTicket before any test starts.
        AccountTicket.LoadSecret(secretFile);
    }

    public override void Dispose()
    {
        // Restored before the base disposes, so later tests use the original spool directory.
        MatchRecordSpool.Directory = savedSpool;
        base.Dispose();
    }

    static string Tail(Harness run) => string.Join("\n", run.Log.TakeLast(20));

    /// <summary>Opens Play Online from the main menu and logs in through its login panel.</summary>
    static Harness PlayOnlineAs(string name, float frameSeconds = 1f / 60f)
    {
        // The caller owns the returned harness and disposes it.
        var run = new Harness("Game", frameSeconds);
        Assert.True(run.StepUntil(() => Hud.Button("Play Online") != null, 120));
        Hud.Click(Hud.Button("Play Online"));
        // A null name stays signed out, as the watch and version tests do.
        if (name != null)
        {
            Hud.Click(Hud.Root.Q<Button>("AccountButton"));
            Hud.Root.Q<TextField>("LoginUserField").value = name;
            Hud.Root.Q<TextField>("LoginPasswordField").value = "secret-pass";
            Hud.Click(Hud.Root.Q<Button>("LoginButton"));
            Assert.True(run.StepUntil(() => run.Logged("Login ok"), 600), Tail(run));
        }
        return run;
    }

    /// <summary>The dedicated directory on this machine, as the Server scene starts it, with its files in the test folder.</summary>
    MatchDirectoryServer StartDirectory()
    {
        var host = new GameObject("DedicatedServer");
        // Survives the scene reloads that leaving or refusing a match triggers, so the directory
        // stays up through the test.
        UnityEngine.Object.DontDestroyOnLoad(host);
        var directory = host.AddComponent<MatchDirectoryServer>();
        // All of its files go under the test folder, and its games use ports FirstMatchPort to
        // LastMatchPort.
        directory.Configure(Path.Combine(folder, "drain"), Path.Combine(folder, "control"), Path.Combine(folder, "status.json"), "", FirstMatchPort, LastMatchPort);
        directory.BeginListening(DirectoryPort, 0f);
        return directory;
    }

    /// <summary>Creates a game from the Play Online screen and waits for the seat in its lobby.</summary>
    static LockstepClient CreateGame(Harness run)
    {
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        Assert.True(run.StepUntil(() => UnityEngine.Object.FindAnyObjectByType<ServerBrowser>().Selected != null, 300));
        Hud.Click(Hud.Button("Create"));
        // 255 is the client's PlayerId before it is seated, as the version test checks; leadership
        // shows that this client created the game.
        Assert.True(run.StepUntil(() => client.PlayerId != 255 && client.IsLobbyLeader, 600), Tail(run));
        return client;
    }

    /// <summary>In the lobby: a computer on the other team, the first race card locked in, then the leader's Start.</summary>
    static void StartWithAComputer(Harness run, LockstepClient client)
    {
        Assert.True(run.StepUntil(() => Hud.Button("+ Add computer") != null, 200), Tail(run));
        Hud.Click(Hud.Button("+ Add computer"));
        // A nonzero bot mask means the computer took a seat.
        Assert.True(run.StepUntil(() => client.LobbyBotMask != 0, 200), Tail(run));
        // Only a shown race card is clicked, not a hidden one the query may also find.
        Hud.Click(Hud.Root.Query<Button>(className: "race-card").ToList().First(Hud.Shown));
        Hud.Click(Hud.Button("Lock In"));
        Assert.True(run.StepUntil(() => client.LobbyCanStart, 200), Tail(run));
        Hud.Click(Hud.Button("Start"));
        Assert.True(run.StepUntil(() => client.RosterComplete, 200), Tail(run));
    }

    [Fact]
    public void TheLeaderStartsADirectoryMatchFromTheLobbyAndItsRecordLandsInTheSpoolWhenItCloses()
    {
        Register("alice");
        using var run = PlayOnlineAs("alice", 0.1f);
        StartDirectory();
        var client = CreateGame(run);
        Assert.True(run.Logged("account=alice"), Tail(run));
        StartWithAComputer(run, client);

        // The in-match menu's leave, confirmed: nobody is left, and the relay closes after its grace.
        HudTests.Tap(Key.Escape);
        Hud.Click(Hud.Button("Leave match"));
        Hud.Click(Hud.Button("Yes, leave the match"));
        // Longer frames let the relay's close grace pass within the 120-frame wait.
        EngineHost.FixedFrameTime = 1f;
        // Exactly one record, the one written when the relay closed.
        Assert.True(run.StepUntil(() => Directory.Exists(spool) && Directory.GetFiles(spool, "*.json").Length == 1, 120), Tail(run));

        string record = File.ReadAllText(Directory.GetFiles(spool, "*.json")[0]);
        // The record's JSON must hold the close reason, that the match started, the player's
        // account and that the player left early.
        Assert.Contains("\"Reason\":\"everyone left mid-match\"", record);
        Assert.Contains("\"Started\":true", record);
        Assert.Contains("\"Username\":\"alice\"", record);
        Assert.Contains("\"LeftEarly\":true", record);
        Assert.True(run.Logged("[MatchRecordSpool] Wrote " + spool));
        // Waits for the scene reset to finish, so the test ends in a settled state.
        Assert.True(run.StepUntil(() => !MatchSession.Resetting, 60));
    }

    /// <summary>One side of a hand-made conversation over the stand-in's Unity Transport, in the game's wire format.</summary>
    sealed class Wire : IDisposable
    {
        public delegate void Writer(ref DataStreamWriter w);

        readonly NetworkDriver driver = NetworkDriver.Create(new NetworkSettings());
        readonly NetworkPipeline pipeline;
        NetworkConnection connection;
        /// <summary>
        /// Set only on a client; a server's is null, so Connect events send nothing.
        /// </summary>
        readonly Writer onConnect;
        /// <summary>
        /// Set only on a server; a client just keeps the data it receives.
        /// </summary>
        readonly Writer onData;
        /// <summary>
        /// The full bytes of the latest message received, type byte first; null until any data
        /// arrives.
        /// </summary>
        public byte[] Reply;

        /// <summary>A client that sends onConnect once connected, and keeps the first reply.</summary>
        public Wire(ushort port, Writer onConnect)
        {
            pipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
            this.onConnect = onConnect;
            connection = driver.Connect(NetworkEndpoint.LoopbackIpv4.WithPort(port));
        }

        /// <summary>A server on the port that answers every request with onData, keeping the request.</summary>
        public Wire(Writer onData, ushort port)
        {
            pipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
            this.onData = onData;
            // Binding must succeed, or the test fails at once.
            Assert.Equal(0, driver.Bind(NetworkEndpoint.AnyIpv4.WithPort(port)));
            driver.Listen();
        }

        public bool Pump()
        {
            driver.ScheduleUpdate().Complete();
            NetworkConnection accepted;
            // A server keeps the last connection it accepted; a client never has one to accept.
            while ((accepted = driver.Accept()) != default)
            {
                connection = accepted;
            }
            NetworkEvent.Type type;
            // IsCreated guards a server that has not accepted anyone yet.
            while (connection.IsCreated && (type = connection.PopEvent(driver, out DataStreamReader r)) != NetworkEvent.Type.Empty)
            {
                if (type == NetworkEvent.Type.Connect && onConnect != null)
                {
                    Send(onConnect);
                }
                else if (type == NetworkEvent.Type.Data)
                {
                    // Copies the whole message into a managed array, so Reply outlives the
                    // temporary buffer.
                    var bytes = new NativeArray<byte>(r.Length, Allocator.Temp);
                    r.ReadBytes(bytes);
                    Reply = bytes.ToArray();
                    if (onData != null)
                    {
                        Send(onData);
                    }
                }
            }
            // True once any data has arrived, so Pump can serve directly as a StepUntil condition.
            return Reply != null;
        }

        void Send(Writer write)
        {
            Assert.Equal(0, driver.BeginSend(pipeline, connection, out DataStreamWriter w));
            write(ref w);
            driver.EndSend(w);
        }

        public void Dispose() => driver.Dispose();
    }

    [Fact]
    public void ACreateFromAnOlderProtocolIsRefusedWithTheVersionTheServerRuns()
    {
        using var run = new Harness("Game");
        StartDirectory();
        // CreateGame fields in order: the name, the team size, one byte, an empty long string,
        // then the protocol, here one below the current one.
        using var old = new Wire(DirectoryPort, (ref DataStreamWriter w) =>
        {
            w.WriteByte((byte)MessageType.CreateGame);
            StringWire.WriteString(ref w, "Old build");
            w.WriteInt(1);
            w.WriteByte(0);
            StringWire.WriteLongString(ref w, string.Empty);
            w.WriteInt(GameVersion.Protocol - 1);
        });
        Assert.True(run.StepUntil(old.Pump, 300), Tail(run));

        // The reply is the VersionMismatch type byte, followed at offset 1 by the server's
        // protocol as a four-byte int.
        Assert.Equal((byte)MessageType.VersionMismatch, old.Reply[0]);
        Assert.Equal(GameVersion.Protocol, BitConverter.ToInt32(old.Reply, 1));
        Assert.True(run.Logged($"Refused a CreateGame from a client on protocol {GameVersion.Protocol - 1}"));
        // The refused request must not create a game.
        Assert.False(run.Logged("Created game"));
    }

    [Fact]
    public void PlayOnlineShowsTheUpdateMessageWhenTheServerRunsAnotherVersion()
    {
        // No login and no directory: the Wire server below takes DirectoryPort and answers every
        // request with a mismatch that names a newer protocol.
        using var run = PlayOnlineAs(null);
        using var newer = new Wire((ref DataStreamWriter w) =>
        {
            w.WriteByte((byte)MessageType.VersionMismatch);
            w.WriteInt(GameVersion.Protocol + 1);
        }, DirectoryPort);
        Assert.True(run.StepUntil(() => UnityEngine.Object.FindAnyObjectByType<ServerBrowser>().Selected != null, 300));
        Hud.Click(Hud.Button("Create"));

        var status = Hud.Root.Q<Label>("BrowseStatusLabel");
        // Pump comes first in the condition, so the server is pumped every frame until the status
        // label shows the update message.
        Assert.True(run.StepUntil(() => newer.Pump() && status.text == GameVersion.UpdateMessage, 300), status.text);
        // What the game sent was a CreateGame.
        Assert.Equal((byte)MessageType.CreateGame, newer.Reply[0]);
        // Still 255, so the client never got a seat.
        Assert.Equal(255, UnityEngine.Object.FindAnyObjectByType<LockstepClient>().PlayerId);
    }

    [Fact]
    public void AThirdPlayerWatchesARunningMatchFromTheWatchListAndCatchesUp()
    {
        using var run = PlayOnlineAs(null, 0.1f);
        StartDirectory();
        // A game with one seat per side, made over the wire, so the two peers fill it without this
        // client joining.
        ushort port = CreateOnTheWire(run, "Duel", 1);
        using var a = new LanTests.WirePeer(port, pickRace: true);
        using var b = new LanTests.WirePeer(port, pickRace: true);
        // Pumps both peers and returns false, so Play() || condition pumps them every frame and
        // still tests the condition.
        bool Play()
        {
            a.Pump();
            b.Pump();
            return false;
        }
        // The two peers alone drive the relay past confirmed tick 600.
        Assert.True(run.StepUntil(() => Play() || a.Highest >= 600, 400), Tail(run));

        // The list's "In progress" row, refreshed on the Play Online screen.
        Assert.True(run.StepUntil(() => Play() || Hud.Button("Watch") != null, 300), Tail(run));
        Hud.Click(Hud.Button("Watch"));
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        var title = () => Hud.Root.Query<Label>(className: "replay-title").ToList().FirstOrDefault(Hud.Shown)?.text;
        // The title shown must first read CATCHING UP and later WATCHING LIVE.
        Assert.True(run.StepUntil(() => Play() || title() == "CATCHING UP", 300), Tail(run));
        Assert.True(client.IsWatchingOnline);
        Assert.True(run.Logged("[LockstepServer] Spectator joined (1/"), Tail(run));
        Assert.True(run.StepUntil(() => Play() || title() == "WATCHING LIVE", 600), title() + "\n" + Tail(run));
        // Live is within three seconds of the relay, which was past tick 600 when the watcher joined.
        Assert.InRange(client.WatchViewTick, 600 - 180, int.MaxValue);
    }

    /// <summary>Asks the directory for a new game over the wire, as another player's game does; returns its port.</summary>
    static ushort CreateOnTheWire(Harness run, string name, int teamSize)
    {
        // The using disposes this client when the method returns, after the reply has been read.
        using var create = new Wire(DirectoryPort, (ref DataStreamWriter w) =>
        {
            w.WriteByte((byte)MessageType.CreateGame);
            StringWire.WriteString(ref w, name);
            w.WriteInt(teamSize);
            w.WriteByte(0);
            StringWire.WriteLongString(ref w, string.Empty);
            w.WriteInt(GameVersion.Protocol);
        });
        Assert.True(run.StepUntil(create.Pump, 300), Tail(run));
        // The port sits as a four-byte int after the reply's type byte.
        return (ushort)BitConverter.ToInt32(create.Reply, 1);
    }

    [Fact]
    public void AnInvitedPlayerAcceptsOnTheNoticeBarAndFollowsThePartyLeaderIntoHisGame()
    {
        // Register returns a value that Post and Poll take to act as that account.
        string bob = Register("bob");
        Register("alice");
        using var run = PlayOnlineAs("alice", 0.1f);
        StartDirectory();
        // The invite is sent through the account server's HTTP API, not through the game.
        Assert.Contains("\"ok\":true", Post("/api/party/invite", "{\"username\":\"alice\"}", bob));

        var accept = Hud.Root.Q<Button>("NoticeAcceptButton");
        Assert.True(run.StepUntil(() => Hud.Shown(accept) && Hud.Root.Q<Label>("NoticeLabel").text == "bob invited you to a party", 600), Tail(run));
        Hud.Click(accept);
        var social = UnityEngine.Object.FindAnyObjectByType<SocialClient>();
        // Accepted: now in a party, but not as its leader.
        Assert.True(run.StepUntil(() => social.InParty && !social.IsPartyLeader, 600), Tail(run));

        ushort port = CreateOnTheWire(run, "Bob's game", 2);
        // The party leader announces the game's address and port; the invited client must follow
        // and be seated.
        Assert.Contains("\"ok\":true", Post("/api/party/game", "{\"game\":{\"address\":\"127.0.0.1\",\"port\":" + port + ",\"name\":\"Bob's game\"}}", bob));
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        Assert.True(run.StepUntil(() => client.PlayerId != 255, 600), Tail(run));
        // The server's seat log must name the logged-in account.
        Assert.True(run.Logged("[LockstepServer] Assigned PlayerId=" + client.PlayerId + " Team=" + client.LocalTeam + " account=alice"), Tail(run));
    }

    [Fact]
    public void LobbyChatAndAWhisperArriveInTheChatPanelAndAMutedPlayersLinesDoNot()
    {
        string bob = Register("bob");
        string carol = Register("carol");
        Register("alice");
        using var run = PlayOnlineAs("alice", 0.1f);
        var log = Hud.Root.Q<ScrollView>("ChatLogScroll");
        // Matches each chat line by its ending only.
        bool Says(string text) => log.Query<Label>().ToList().Any(l => l.text.EndsWith(text));
        Post("/api/chat/send", "{\"channel\":\"lobby\",\"text\":\"gl everyone\"}", bob);
        Post("/api/chat/send", "{\"channel\":\"lobby\",\"text\":\"buy my gold\"}", carol);
        Assert.True(run.StepUntil(() => Says("bob: gl everyone") && Says("carol: buy my gold"), 600), Tail(run));

        var input = Hud.Root.Q<TextField>("ChatInputField");
        // A slash command, typed and sent like a chat line.
        input.value = "/mute carol";
        Hud.Click(Hud.Root.Q<Button>("ChatSendButton"));
        // Muting also removes lines already shown from the muted account; the status label
        // explains a timeout.
        Assert.True(run.StepUntil(() => !Says("carol: buy my gold"), 600), Hud.Root.Q<Label>("ChatStatusLabel").text);
        Post("/api/chat/send", "{\"channel\":\"lobby\",\"text\":\"cheap gold\"}", carol);
        Post("/api/chat/send", "{\"channel\":\"lobby\",\"text\":\"ready?\"}", bob);
        // Posted after the muted account's line, so waiting for it gives that line time to arrive
        // before it is checked absent.
        Assert.True(run.StepUntil(() => Says("bob: ready?"), 600), Tail(run));
        Assert.False(Says("carol: cheap gold"));
        Assert.True(Says("bob: gl everyone"));

        Post("/api/chat/send", "{\"channel\":\"lobby\",\"text\":\"psst, duo?\",\"to\":\"alice\"}", bob);
        Hud.Click(Hud.Root.Q<Button>("ChatTabWhispers"));
        Assert.True(run.StepUntil(() => Says("bob whispers: psst, duo?"), 600), Tail(run));
        // /r answers the last whisperer; the reply is checked on the sender's side by polling its
        // messages.
        input.value = "/r sure";
        Hud.Click(Hud.Root.Q<Button>("ChatSendButton"));
        Assert.True(run.StepUntil(() => Poll(bob).Contains("\"text\":\"sure\""), 600), Poll(bob));
        Assert.Contains("\"to\":\"bob\"", Poll(bob));
    }

    [Fact]
    public void AnAccountCannotWatchAMatchItPlaysIn()
    {
        string alice = Register("alice");
        using var run = PlayOnlineAs("alice", 0.1f);
        StartDirectory();
        ushort port = CreateOnTheWire(run, "Duel", 1);
        // Alice's other machine plays the match with her ticket.
        string ticket = System.Text.Json.JsonDocument.Parse(Post("/api/ticket", "{\"host\":\"127.0.0.1\"}", alice)).RootElement.GetProperty("ticket").GetString();
        // Joins with the ticket, so the server seats this peer as the account the game is logged
        // in with.
        using var a = new LanTests.WirePeer(port, ticket: ticket, pickRace: true);
        using var b = new LanTests.WirePeer(port, pickRace: true);
        bool Play()
        {
            a.Pump();
            b.Pump();
            return false;
        }
        Assert.True(run.StepUntil(() => Play() || Hud.Button("Watch") != null, 600), Tail(run));
        // The server's log ties a seat to that account.
        Assert.True(run.Logged(" account=alice ("), Tail(run));

        Hud.Click(Hud.Button("Watch"));
        // The watch is refused with AlreadyInMatch while the peers keep the match running.
        Assert.True(run.StepUntil(() => Play() || run.Logged("[LockstepClient] The server refused this join: AlreadyInMatch"), 300), Tail(run));
        Assert.True(run.Logged("[LockstepServer] Rejected"), Tail(run));
        Assert.False(run.Logged("Spectator joined"));
        // Back on the menu (the scene reloads) with the reason shown.
        Assert.True(run.StepUntil(() => Play() || (UnityEngine.Object.FindAnyObjectByType<PanelRenderer>() != null
            && Hud.Root.Query<Label>().ToList().Any(l => Hud.Shown(l) && l.text == "Your account is already in that match.")), 300), Tail(run));
    }

    [Fact]
    public void AMatchWithoutASignedInPlayerKeepsOnlyItsPlaytestLogAndAnUnstartedOneWritesNothing()
    {
        // Started, but its only player has an empty username: there is no spool record, only a
        // playtest telemetry copy.
        var guests = new MatchRecord { MatchId = "guests", Started = true, Telemetry = "dGVsZW1ldHJ5" };
        guests.Players.Add(new PlayerRecord { Slot = 0, Username = "" });
        MatchRecordSpool.Write(guests);
        Assert.False(File.Exists(Path.Combine(spool, "guests.json")));
        // The telemetry string must be stored exactly as given.
        Assert.Contains("\"Telemetry\":\"dGVsZW1ldHJ5\"", File.ReadAllText(Path.Combine(MatchRecordSpool.TelemetryDirectory, "guests.json")));

        // Not started: nothing is written anywhere, even though the record has an account.
        var lobby = new MatchRecord { MatchId = "lobby", Started = false, Telemetry = "dGVsZW1ldHJ5" };
        lobby.Players.Add(new PlayerRecord { Slot = 0, AccountId = 1, Username = "alice" });
        MatchRecordSpool.Write(lobby);
        Assert.False(File.Exists(Path.Combine(spool, "lobby.json")));
        Assert.False(File.Exists(Path.Combine(MatchRecordSpool.TelemetryDirectory, "lobby.json")));
    }
}
