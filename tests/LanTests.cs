/*
 * Hosts a match from the Game scene and has a hand-built WirePeer play a second seat against it,
 * using Unity Transport on a port chosen per test. Host starts the scene's own server and client.
 * Each test then advances with Step, which pumps every peer before it checks its condition. That
 * lets the peer read the relay's messages and send its own ticks within the same frame. The peer
 * records its seat, its token, the confirmed and resent ticks, and the locked race previews. The
 * asserts compare these with the host client, the ECS markers and the harness log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Networking.Transport;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// LAN hosting and joining (J2, J3, J4, J19): the Game scene hosts with its own LockstepServer and
/// LockstepClient on a test port; a second player joins over loopback UDP. One process has one
/// ECS world, so the joined player is a peer speaking the client's wire protocol: it receives the
/// relay's confirmed ticks (what its simulation would apply) without stepping a world of its own.
/// </summary>
public class LanTests
{
    /// <summary>A joined player on the wire: hello, seat, race, one tick sent per tick confirmed.</summary>
    internal sealed class WirePeer : IDisposable
    {
        /// <summary>
        /// Each peer owns this driver; Dispose releases it, so every peer must be disposed.
        /// </summary>
        readonly NetworkDriver driver;
        readonly NetworkPipeline pipeline;
        NetworkConnection connection;
        /// <summary>
        /// Sent in Hello; the rejoin test passes the Token from an earlier assignment here to get
        /// that seat back.
        /// </summary>
        readonly Guid helloToken;
        readonly string ticket;
        /// <summary>
        /// When set, a SelectRace for race 0 is queued as soon as a seat is assigned, so it rides
        /// in this seat's first sent tick with no LockRace call.
        /// </summary>
        readonly bool pickRace;
        int nextTick;
        /// <summary>
        /// Starts at -1, the same value Pump computes for an empty history, so nothing is
        /// acknowledged until resent ticks arrive.
        /// </summary>
        int historyAcked = -1;

        /// <summary>
        /// Stays -1 until AssignPlayer arrives; seats 0 to 2 are team A and 3 to 5 are team B.
        /// </summary>
        public int Seat = -1;
        public Guid Token;
        public int ResumeTick = -1;
        public bool Roster;
        public bool Dropped;
        /// <summary>
        /// Highest live TickData tick received; history ticks never raise it, and it caps how far
        /// ahead Pump sends.
        /// </summary>
        public int Highest = -1;
        /// <summary>
        /// The six per-seat command arrays of each received tick, keyed by tick; a tick received
        /// twice keeps the later copy.
        /// </summary>
        public readonly Dictionary<int, InputCommand[][]> Ticks = new Dictionary<int, InputCommand[][]>();
        public readonly List<int> HistoryTicks = new List<int>();
        public readonly List<int> LockedPreviews = new List<int>();
        /// <summary>
        /// Commands waiting for the next sent tick; Pump puts all of them into one tick and then
        /// empties the list.
        /// </summary>
        public readonly List<InputCommand> Queue = new List<InputCommand>();

        public WirePeer(ushort port, Guid token = default, string ticket = "", bool pickRace = false)
        {
            helloToken = token;
            this.ticket = ticket;
            this.pickRace = pickRace;
            driver = NetworkDriver.Create(new NetworkSettings());
            pipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
            connection = driver.Connect(NetworkEndpoint.LoopbackIpv4.WithPort(port));
        }

        /// <summary>
        /// Seat 3 gives team B; before assignment Seat is -1, which also gives A.
        /// </summary>
        public TeamID Team => Seat < 3 ? TeamID.A : TeamID.B;

        /// <summary>Reads what arrived and sends this seat's ticks up to a few past the last confirmed one.</summary>
        public void Pump()
        {
            // Runs the driver so new events are queued before they are popped.
            driver.ScheduleUpdate().Complete();
            NetworkEvent.Type type;
            while ((type = connection.PopEvent(driver, out DataStreamReader r)) != NetworkEvent.Type.Empty)
            {
                if (type == NetworkEvent.Type.Connect)
                {
                    // Hello goes out once per Connect event: the type, the token, the ticket and
                    // the current protocol, in that order.
                    Send((ref DataStreamWriter w) =>
                    {
                        w.WriteByte((byte)MessageType.Hello);
                        GuidWire.WriteGuid(ref w, helloToken);
                        StringWire.WriteLongString(ref w, ticket);
                        w.WriteInt(GameVersion.Protocol);
                    });
                }
                else if (type == NetworkEvent.Type.Disconnect)
                {
                    Dropped = true;
                }
                else if (type == NetworkEvent.Type.Data)
                {
                    Read(ref r);
                }
            }
            // The highest resent tick is acknowledged, or -1 when none arrived; resent ticks 0 to
            // 44 give 44.
            int history = HistoryTicks.Count == 0 ? -1 : HistoryTicks.Max();
            // Only a change is sent, so repeated pumps with the same history add no traffic.
            if (history != historyAcked)
            {
                historyAcked = history;
                Send((ref DataStreamWriter w) =>
                {
                    w.WriteByte((byte)MessageType.HistoryAck);
                    w.WriteInt(history);
                });
            }
            // Keeps at most ten ticks ahead of the highest confirmed one: with Highest 30 and
            // nextTick 31 this pump sends ticks 31 to 40, then stops until more are confirmed.
            // Right after assignment at resume tick 0, Highest is -1, so ticks 0 to 9 go out once
            // the roster is complete.
            while (Roster && Seat >= 0 && nextTick <= Highest + 10)
            {
                // The first tick a pump sends takes every queued command; the pump's later ticks
                // carry empty arrays.
                var commands = Queue.ToArray();
                Queue.Clear();
                // Copied to a local so the lambda captures this tick's number and not the advanced
                // counter.
                int tick = nextTick++;
                Send((ref DataStreamWriter w) =>
                {
                    w.WriteByte((byte)MessageType.TickData);
                    w.WriteInt(tick);
                    InputCommand.WriteArray(ref w, commands);
                });
            }
        }

        void Read(ref DataStreamReader r)
        {
            // Every message starts with its type byte; a type not handled below is ignored and the
            // rest of it is left unread.
            var type = (MessageType)r.ReadByte();
            if (type == MessageType.AssignPlayer)
            {
                // Read in wire order: the seat, one unused byte, the token, then the resume tick.
                Seat = r.ReadByte();
                r.ReadByte();
                Token = GuidWire.ReadGuid(ref r);
                ResumeTick = r.ReadInt();
                // Sending resumes at the server's resume tick, and Highest set one below it makes
                // the first send window start there.
                nextTick = ResumeTick;
                Highest = ResumeTick - 1;
                // Queued before Roster is set, so it goes out in the first tick Pump sends.
                if (pickRace) Queue.Add(new InputCommand { Team = Team, Type = CommandType.SelectRace, ParamA = 0 });
            }
            else if (type == MessageType.RacePreviewBroadcast)
            {
                int who = r.ReadByte();
                r.ReadByte();
                r.ReadByte();
                // After the seat come two skipped bytes; the next one is the lock flag, and any
                // nonzero value records the seat, even a seat already in the list.
                if (r.ReadByte() != 0)
                {
                    LockedPreviews.Add(who);
                }
            }
            else if (type == MessageType.RosterComplete)
            {
                Roster = true;
            }
            else if (type == MessageType.TickData || type == MessageType.HistoryTickData)
            {
                int tick = r.ReadInt();
                // One byte between the tick and the bundle is skipped.
                r.ReadByte();
                // Six arrays indexed by seat number, which the tests read as b[0], b[3] or
                // b[ally].
                var bundle = new InputCommand[6][];
                for (int i = 0; i < 6; i++)
                {
                    bundle[i] = InputCommand.ReadArray(ref r);
                }
                Ticks[tick] = bundle;
                // Resent history is kept apart from live ticks: it feeds HistoryAck and the rejoin
                // checks, and leaving Highest alone keeps old ticks from moving the send window.
                if (type == MessageType.HistoryTickData)
                {
                    HistoryTicks.Add(tick);
                }
                else
                {
                    // Max keeps Highest from falling when ticks arrive out of order.
                    Highest = Math.Max(Highest, tick);
                }
            }
        }

        /// <summary>Tells the lobby this seat has locked in race 0 (hovered, selected, locked, not hidden).</summary>
        public void LockRace()
        {
            // After the type come race 0 and then three flags; the SelectRace queued below also
            // puts the pick into this seat's next sent tick.
            Send((ref DataStreamWriter w) =>
            {
                w.WriteByte((byte)MessageType.RacePreview);
                w.WriteByte(0);
                w.WriteByte(0);
                w.WriteByte(1);
                w.WriteByte(0);
            });
            Queue.Add(new InputCommand { Team = Team, Type = CommandType.SelectRace, ParamA = 0 });
        }

        public void Chat(string text)
        {
            Send((ref DataStreamWriter w) =>
            {
                w.WriteByte((byte)MessageType.Chat);
                w.WriteByte((byte)ChatChannel.All);
                StringWire.WriteLongString(ref w, text);
            });
        }

        delegate void Writer(ref DataStreamWriter w);

        void Send(Writer write)
        {
            // A nonzero status from BeginSend fails the test at once instead of dropping the
            // message.
            Assert.Equal(0, driver.BeginSend(pipeline, connection, out DataStreamWriter w));
            write(ref w);
            driver.EndSend(w);
        }

        /// <summary>Leaves the match, as a closed game would.</summary>
        public void Drop()
        {
            // The update after Disconnect pushes the disconnect out before the caller disposes the
            // driver.
            driver.Disconnect(connection);
            driver.ScheduleUpdate().Complete();
        }

        public void Dispose() => driver.Dispose();
    }

    /// <summary>The scene's server and client, started as the Host button starts them, on the test's port.</summary>
    static LockstepClient Host(ushort port, int teamSize)
    {
        var server = UnityEngine.Object.FindAnyObjectByType<LockstepServer>();
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        server.Configure(teamSize);
        server.StartServer(port);
        // The host's own client joins its server on the same port and takes seat 0, as the first
        // test's log check shows.
        client.Connect("127.0.0.1", true, "lan" + port, port);
        return client;
    }

    /// <summary>Steps frames, the wire peers reading and sending each frame, until the condition holds.</summary>
    static bool Step(Harness run, Func<bool> condition, int maxFrames, params WirePeer[] peers)
        => run.StepUntil(() =>
        {
            // Peers pump before the condition is read, so it sees what they received this frame;
            // with no peers given, only the harness advances.
            foreach (var p in peers) p.Pump();
            return condition();
        }, maxFrames);

    static string Tail(Harness run) => string.Join("\n", run.Log.TakeLast(25));

    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>
    /// Copies every SpawnerData in the default world into a managed array, so callers can use LINQ
    /// on it.
    /// </summary>
    static SpawnerData[] Markers() => Em.CreateEntityQuery(typeof(SpawnerData))
        .ToComponentDataArray<SpawnerData>(Allocator.Temp).ToArray();

    /// <summary>The host picks the first race card and locks in on the race screen; the peer locks race 0.</summary>
    static void LockRaces(Harness run, WirePeer peer)
    {
        // Waits up to 200 frames, pumping the peer, for any race card to be shown; the host then
        // clicks the first card the query finds.
        Assert.True(Step(run, () => Hud.Root.Query<Button>(className: "race-card").ToList().Any(Hud.Shown), 200, peer), Tail(run));
        Hud.Click(Hud.Root.Query<Button>(className: "race-card").First());
        Hud.Click(Hud.Button("Lock In"));
        peer.LockRace();
    }

    [Fact]
    public void HostAndJoinThenAPlacementReachesBothPlayers()
    {
        using var run = new Harness("Game", 0.1f);
        // With team size 1 the host holds seat 0 on team A, and the peer takes team B's first
        // seat, 3.
        var client = Host(47160, 1);
        using var peer = new WirePeer(47160);

        Assert.True(Step(run, () => peer.Roster && client.RosterComplete, 200, peer), Tail(run));
        Assert.True(run.Logged("[LockstepClient] Assigned PlayerId=0 Team=A resumeTick=0"), Tail(run));
        Assert.Equal(3, peer.Seat);
        // Any logged exception during hosting or joining fails the test.
        Assert.DoesNotContain(run.Log, l => l.Contains("Exception"));

        LockRaces(run, peer);
        Assert.True(Step(run, () => run.Logged("[RaceSelect] All connected players locked in"), 300, peer), Tail(run));

        var cell = new int2(1, 2);
        byte unit = (byte)CatalogTests.IndexOf("Riot Trooper");
        // Step keeps pumping the peer while this waits, so the peer's ticks keep reaching the
        // relay.
        client.RequestPlacement(cell, unit);
        Assert.True(Step(run, () => Markers().Any(m => m.TeamId == TeamID.A && m.PlayerSlot == 0 && m.Cell.Equals(cell)), 100, peer), Tail(run));
        // The command must also reach the peer, in seat 0's array of some tick, with the cell as
        // TargetMarkerId and the unit's catalog index.
        Assert.Contains(peer.Ticks.Values, b => b[0].Any(c => c.Type == CommandType.PlaceMarker && c.TargetMarkerId.Equals(cell) && c.UnitType == unit));
    }

    [Fact]
    public void ChatAndPingsComeBackAsTheBroadcastsTheClientReads()
    {
        using var run = new Harness("Game", 0.1f);
        var client = Host(47161, 1);
        using var peer = new WirePeer(47161);
        var chats = new List<(int, ChatChannel, string)>();
        var pings = new List<(int, PingKind)>();
        // Both handlers record what the client's broadcasts carry, so the test sees what came back
        // from the relay rather than what was sent.
        client.ChatReceived += (from, channel, text) => chats.Add((from, channel, text));
        client.PingReceived += (from, kind, x, z) => pings.Add((from, kind));
        Assert.True(Step(run, () => peer.Roster && client.RosterComplete, 200, peer), Tail(run));

        peer.Chat("gl hf");
        // A ping goes to the sender's own team, which is the host alone here.
        client.SendPing(PingKind.Attack, 1f, 2f);
        Assert.True(Step(run, () => chats.Count == 1 && pings.Count == 1, 60, peer), Tail(run));
        // The chat comes back tagged with the peer's seat 3.
        Assert.Equal((3, ChatChannel.All, "gl hf"), chats[0]);
        Assert.Equal((0, PingKind.Attack), pings[0]);
    }

    [Fact]
    public void AComputerAllyAddedInTheLobbyPlacesForItsSeat()
    {
        using var run = new Harness("Game", 0.25f);
        // Team size 2 leaves a free seat on each side for the computer.
        var client = Host(47162, 2);
        using var peer = new WirePeer(47162);
        // Waits for the peer's seat, lobby leadership and the Add computer button together before
        // clicking.
        Assert.True(Step(run, () => peer.Seat >= 0 && client.IsLobbyLeader && Hud.Button("+ Add computer") != null, 200, peer), Tail(run));

        Hud.Click(Hud.Button("+ Add computer"));
        int ally = -1;
        // The computer's seat is the lowest set bit of LobbyBotMask among seats 0 to 5, assigned
        // inside the lambda; a mask of 16 gives seat 4. While the mask is empty FindIndex gives -1
        // and stepping goes on.
        Assert.True(Step(run, () => (ally = Array.FindIndex(new[] { 0, 1, 2, 3, 4, 5 }, i => (client.LobbyBotMask & (1 << i)) != 0)) >= 0, 100, peer), Tail(run));
        // On a tie the computer joins the other team: the joined player's ally, who sees its locked race.
        Assert.True(ally >= 3, "seat " + ally);
        Assert.True(Step(run, () => peer.LockedPreviews.Contains(ally), 40, peer), Tail(run));

        LockRaces(run, peer);
        Assert.True(Step(run, () => client.LobbyCanStart, 100, peer), Tail(run));
        Hud.Click(Hud.Button("Start"));
        Assert.True(Step(run, () => peer.Roster && client.RosterComplete, 100, peer), Tail(run));

        // PlayerSlot is the seat within its team, so seat 4 is slot 1 of team B; the computer gets
        // up to 600 frames to place.
        Assert.True(Step(run, () => Markers().Any(m => m.TeamId == TeamID.B && m.PlayerSlot == ally % 3), 600, peer), Tail(run));
        // The computer's placement must also reach the peer, in the ally's own array of some
        // received tick.
        Assert.Contains(peer.Ticks.Values, b => b[ally].Any(c => c.Type == CommandType.PlaceMarker));
    }

    [Fact]
    public void ADroppedPlayerGetsItsSeatBackOnlyWithItsTokenAndCatchesUp()
    {
        using var run = new Harness("Game", 0.1f);
        var client = Host(47163, 1);
        // Not a using declaration: the test drops and disposes this peer midway and reuses its
        // Token afterwards.
        var peer = new WirePeer(47163);
        Assert.True(Step(run, () => peer.Roster, 200, peer), Tail(run));
        LockRaces(run, peer);
        // At least 31 live ticks pass before the drop, so the later resume tick has to lie past
        // them.
        Assert.True(Step(run, () => peer.Highest >= 30, 200, peer), Tail(run));

        peer.Drop();
        peer.Dispose();
        // No peers are pumped here; only the server has to notice the disconnect.
        Assert.True(Step(run, () => run.Logged("[LockstepServer] Player 3 disconnected"), 100), Tail(run));

        // A peer without the dropped player's token is refused as MatchFull even though seat 3 is
        // vacant, and its Seat stays -1.
        using (var stranger = new WirePeer(47163))
        {
            Assert.True(Step(run, () => run.Logged("Rejected connection (MatchFull)"), 100, stranger), Tail(run));
            Assert.Equal(-1, stranger.Seat);
        }

        using var back = new WirePeer(47163, peer.Token);
        // A history count equal to ResumeTick, together with the ordering check below, means each
        // of ticks 0 to ResumeTick - 1 arrived exactly once; resuming at 45 means 45 history
        // ticks, 0 to 44.
        Assert.True(Step(run, () => back.Seat == 3 && back.ResumeTick > 30 && back.HistoryTicks.Count == back.ResumeTick, 100, back), Tail(run));
        Assert.True(run.Logged($"[LockstepServer] Player 3 reconnected, resuming at tick {back.ResumeTick}."));
        Assert.Equal(Enumerable.Range(0, back.ResumeTick), back.HistoryTicks.OrderBy(t => t));
        // The resent history holds this seat's own race pick from before the drop.
        Assert.Contains(back.Ticks.Values, b => b[3].Any(c => c.Type == CommandType.SelectRace));
        int resumed = back.ResumeTick;
        // Live ticks keep coming after the rejoin, now with the returned peer sending from its
        // resume tick.
        Assert.True(Step(run, () => back.Highest > resumed + 10, 100, back), Tail(run));
    }
}
