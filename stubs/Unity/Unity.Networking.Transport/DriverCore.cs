// Stands in for Unity Transport (the UDP engine behind NetworkDriver: handshake, heartbeats, timeouts, pipelines).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// The state of one NetworkDriver: a non-blocking UDP socket, its connections and the events
    /// waiting to be popped. Everything happens on the caller's thread in Update.
    ///
    /// Datagrams start with a kind byte; all but a connection request then carry the receiver's
    /// 32-bit connection token (so stray packets from an older session are ignored):
    /// 1 request [clientToken], 2 accept [clientToken][serverToken], 3 disconnect, 4 heartbeat,
    /// 5 unreliable [payload], 6 reliable [pipeline][u16 seq][lastFragment][payload],
    /// 7 ack [pipeline][u16 nextExpected][maskBytes][mask].
    /// </summary>
    internal sealed partial class DriverCore
    {
        internal const byte KindRequest = 1, KindAccept = 2, KindDisconnect = 3, KindHeartbeat = 4,
            KindUnreliable = 5, KindReliable = 6, KindAck = 7;
        internal const int HeaderSize = 5;

        /// <summary>Negative results of Bind, Listen, BeginSend, EndSend and Disconnect.</summary>
        internal const int ErrorGeneric = -1, ErrorInvalidConnection = -2, ErrorTooLarge = -3,
            ErrorInvalidPipeline = -4, ErrorQueueFull = -5, ErrorBind = -6, ErrorNotCreated = -7;

        /// <summary>Largest message on the unreliable pipeline (one datagram).</summary>
        internal const int UnreliableCapacity = ReliableChannel.FragmentSize;
        /// <summary>Largest message on a reliable pipeline (sent as several fragments).</summary>
        internal const int ReliableCapacity = 64 * 1024;

        internal sealed class Connection
        {
            public NetworkConnection Handle;
            public NetworkConnection.State State;
            public IPEndPoint Remote;
            public uint LocalToken;
            public uint RemoteToken;
            public bool IsClient;
            public int ConnectAttempts;
            public long LastConnectAttempt;
            public long LastReceive;
            public long LastSend;
            public long ClosedAt;
            public readonly Dictionary<int, ReliableChannel> Channels = new Dictionary<int, ReliableChannel>();
        }

        struct Event
        {
            public Connection Conn;
            public NetworkEvent.Type Type;
            public byte[] Data;
        }

        readonly NetworkSettings settings;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Dictionary<int, Connection> connections = new Dictionary<int, Connection>();
        readonly Dictionary<uint, Connection> byLocalToken = new Dictionary<uint, Connection>();
        readonly Dictionary<(IPEndPoint, uint), Connection> byRequest = new Dictionary<(IPEndPoint, uint), Connection>();
        readonly List<Connection> acceptQueue = new List<Connection>();
        readonly List<Event> events = new List<Event>();
        readonly List<int> pipelines = new List<int> { 0 };
        readonly byte[] receiveBuffer = new byte[65536];
        readonly List<byte[]> delivered = new List<byte[]>();
        Socket socket;
        int nextConnectionId = 1;

        internal DriverCore(NetworkSettings settings)
        {
            this.settings = settings;
        }

        internal bool Disposed { get; private set; }
        internal bool Bound => socket != null && socket.IsBound;
        internal bool Listening { get; private set; }

        long Now => clock.ElapsedMilliseconds;

        internal static void WriteHeader(byte[] packet, byte kind, uint token)
        {
            packet[0] = kind;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), token);
        }

        // ---- Socket ----

        internal int Bind(NetworkEndpoint endpoint)
        {
            if (Disposed) return ErrorNotCreated;
            if (socket != null || !endpoint.IsValid) return ErrorBind;
            IPEndPoint local = endpoint.ToIPEndPoint();
            var s = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                s.ExclusiveAddressUse = true;
            }
            catch (Exception)
            {
                // Not supported on every platform; a taken port still fails to bind below.
            }
            try
            {
                s.Blocking = false;
                s.Bind(local);
            }
            catch (SocketException)
            {
                s.Dispose();
                return ErrorBind;
            }
            socket = s;
            return 0;
        }

        internal int Listen()
        {
            if (Disposed) return ErrorNotCreated;
            if (!Bound) return ErrorGeneric;
            Listening = true;
            return 0;
        }

        internal NetworkEndpoint LocalEndpoint()
        {
            return Bound ? NetworkEndpoint.FromIPEndPoint((IPEndPoint)socket.LocalEndPoint) : default;
        }

        void SendRaw(Connection c, byte[] packet)
        {
            if (socket == null || c.Remote == null) return;
            c.LastSend = Now;
            try
            {
                socket.SendTo(packet, c.Remote);
            }
            catch (SocketException)
            {
                // UDP gives no delivery promise; a failed send is a lost datagram.
            }
        }

        void SendControl(Connection c, byte kind, uint token)
        {
            var packet = new byte[HeaderSize];
            WriteHeader(packet, kind, token);
            SendRaw(c, packet);
        }

        void SendAccept(Connection c)
        {
            var packet = new byte[9];
            WriteHeader(packet, KindAccept, c.RemoteToken);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(5), c.LocalToken);
            SendRaw(c, packet);
        }

        // ---- Connections ----

        Connection NewConnection(IPEndPoint remote, bool isClient)
        {
            uint token;
            do token = (uint)Random.Shared.Next(1, int.MaxValue) ^ ((uint)Random.Shared.Next(0, 2) << 31);
            while (token == 0 || byLocalToken.ContainsKey(token));
            // Ids only ever count up and the version is always 1, unlike Unity's driver, which
            // reuses ids and raises the version.
            var c = new Connection
            {
                Handle = new NetworkConnection(nextConnectionId++, 1),
                Remote = remote,
                LocalToken = token,
                IsClient = isClient,
                LastReceive = Now,
                LastSend = Now
            };
            connections[c.Handle.Id] = c;
            byLocalToken[token] = c;
            return c;
        }

        Connection Find(NetworkConnection handle)
        {
            return connections.TryGetValue(handle.Id, out Connection c) && c.Handle == handle ? c : null;
        }

        internal NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            if (Disposed) return default;
            if (socket == null)
            {
                NetworkEndpoint any = endpoint.Family == NetworkFamily.Ipv6
                    ? NetworkEndpoint.Parse("::", 0, NetworkFamily.Ipv6) : NetworkEndpoint.AnyIpv4;
                if (Bind(any) != 0) return default;
            }
            Connection c = NewConnection(endpoint.IsValid ? endpoint.ToIPEndPoint() : null, true);
            c.State = NetworkConnection.State.Connecting;
            if (c.Remote == null)
            {
                // An unusable address fails at the next update with a Disconnect event.
                c.ConnectAttempts = settings.MaxConnectAttempts;
                c.LastConnectAttempt = long.MinValue / 2;
            }
            else
            {
                SendConnectRequest(c);
            }
            return c.Handle;
        }

        void SendConnectRequest(Connection c)
        {
            c.ConnectAttempts++;
            c.LastConnectAttempt = Now;
            SendControl(c, KindRequest, c.LocalToken);
        }

        internal NetworkConnection Accept()
        {
            if (acceptQueue.Count == 0) return default;
            Connection c = acceptQueue[0];
            acceptQueue.RemoveAt(0);
            return c.Handle;
        }

        internal int Disconnect(NetworkConnection handle)
        {
            Connection c = Find(handle);
            if (c == null || c.State == NetworkConnection.State.Disconnected) return ErrorInvalidConnection;
            Close(c, false, true);
            return 0;
        }

        internal NetworkConnection.State GetConnectionState(NetworkConnection handle)
        {
            Connection c = Find(handle);
            return c == null ? NetworkConnection.State.Disconnected : c.State;
        }

        /// <summary>Ends a connection: optionally tells the peer and raises a Disconnect event.</summary>
        void Close(Connection c, bool raiseEvent, bool notifyPeer)
        {
            if (c.State == NetworkConnection.State.Disconnected) return;
            if (notifyPeer && c.State == NetworkConnection.State.Connected)
            {
                // Twice, since a lost notice would leave the peer waiting for the timeout.
                SendControl(c, KindDisconnect, c.RemoteToken);
                SendControl(c, KindDisconnect, c.RemoteToken);
            }
            c.State = NetworkConnection.State.Disconnected;
            c.ClosedAt = Now;
            c.Channels.Clear();
            acceptQueue.Remove(c);
            if (raiseEvent)
                events.Add(new Event { Conn = c, Type = NetworkEvent.Type.Disconnect });
            else
                events.RemoveAll(e => e.Conn == c);
        }

        // ---- Pipelines and sending ----

        internal NetworkPipeline CreatePipeline(Type[] stages)
        {
            if (stages == null || stages.Length == 0) return NetworkPipeline.Null;
            foreach (Type stage in stages)
            {
                // Unity Transport also offers other stages, such as FragmentationPipelineStage,
                // UnreliableSequencedPipelineStage and SimulatorPipelineStage; this stub accepts
                // only ReliableSequencedPipelineStage and throws for any other.
                if (stage != typeof(ReliableSequencedPipelineStage))
                    throw new NotSupportedException("The Unity stand-in's transport has no pipeline stage " + stage?.Name);
            }
            if (pipelines.Count > 255) throw new InvalidOperationException("Too many pipelines.");
            pipelines.Add(1);
            return new NetworkPipeline(pipelines.Count - 1);
        }

        internal int BeginSend(NetworkPipeline pipe, NetworkConnection handle, out DataStreamWriter writer, int requiredPayloadSize)
        {
            writer = default;
            if (Disposed) return ErrorNotCreated;
            if (pipe.Id < 0 || pipe.Id >= pipelines.Count) return ErrorInvalidPipeline;
            Connection c = Find(handle);
            if (c == null || c.State != NetworkConnection.State.Connected) return ErrorInvalidConnection;
            int capacity = pipe.Id == 0 ? UnreliableCapacity : ReliableCapacity;
            if (requiredPayloadSize > capacity) return ErrorTooLarge;
            writer = new DataStreamWriter(capacity, Math.Max(256, requiredPayloadSize));
            writer.SendDriver = this;
            writer.SendConnection = handle;
            writer.SendPipeline = pipe.Id;
            return 0;
        }

        internal int EndSend(DataStreamWriter writer)
        {
            if (Disposed) return ErrorNotCreated;
            if (writer.SendDriver != this) return ErrorGeneric;
            if (writer.HasFailedWrites) return ErrorTooLarge;
            Connection c = Find(writer.SendConnection);
            if (c == null || c.State != NetworkConnection.State.Connected) return ErrorInvalidConnection;
            byte[] payload = writer.ToArray();
            if (writer.SendPipeline == 0)
            {
                var packet = new byte[HeaderSize + payload.Length];
                WriteHeader(packet, KindUnreliable, c.RemoteToken);
                payload.CopyTo(packet, HeaderSize);
                SendRaw(c, packet);
                return payload.Length;
            }
            ReliableChannel channel = Channel(c, writer.SendPipeline);
            if (!channel.Enqueue(payload)) return ErrorQueueFull;
            channel.Pump(c.RemoteToken, Now, p => SendRaw(c, p));
            return payload.Length;
        }

        ReliableChannel Channel(Connection c, int pipeline)
        {
            if (!c.Channels.TryGetValue(pipeline, out ReliableChannel channel))
            {
                channel = new ReliableChannel((byte)pipeline, settings);
                c.Channels[pipeline] = channel;
            }
            return channel;
        }

        // ---- Events ----

        internal NetworkEvent.Type PopEvent(out NetworkConnection handle, out DataStreamReader reader)
        {
            handle = default;
            reader = default;
            if (events.Count == 0) return NetworkEvent.Type.Empty;
            Event e = events[0];
            events.RemoveAt(0);
            handle = e.Conn.Handle;
            if (e.Data != null) reader = new DataStreamReader(e.Data);
            return e.Type;
        }

        internal NetworkEvent.Type PopEventForConnection(NetworkConnection handle, out DataStreamReader reader)
        {
            reader = default;
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].Conn.Handle != handle) continue;
                Event e = events[i];
                events.RemoveAt(i);
                if (e.Data != null) reader = new DataStreamReader(e.Data);
                return e.Type;
            }
            return NetworkEvent.Type.Empty;
        }

        internal void Dispose()
        {
            if (Disposed) return;
            foreach (Connection c in new List<Connection>(connections.Values))
                Close(c, false, true);
            events.Clear();
            acceptQueue.Clear();
            socket?.Dispose();
            socket = null;
            Listening = false;
            Disposed = true;
        }
    }
}
