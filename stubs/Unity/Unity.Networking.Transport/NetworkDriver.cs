// Stands in for Unity Transport (NetworkDriver: the game's handle on a UDP transport).
using System;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// A UDP transport on this machine. The struct is a handle: copies share one driver. Nothing
    /// happens in the background; ScheduleUpdate reads the socket and runs the timers at once.
    /// Results: 0 (or a byte count) for success, negative numbers for errors.
    /// </summary>
    public struct NetworkDriver : IDisposable
    {
        DriverCore core;

        /// <summary>A driver with default settings.</summary>
        public static NetworkDriver Create()
        {
            return Create(default);
        }

        /// <summary>A driver with the given settings; its socket opens on Bind or Connect.</summary>
        public static NetworkDriver Create(NetworkSettings settings)
        {
            return new NetworkDriver { core = new DriverCore(settings) };
        }

        /// <summary>True between Create and Dispose.</summary>
        public bool IsCreated => core != null && !core.Disposed;

        /// <summary>True once the socket is bound.</summary>
        public bool Bound => IsCreated && core.Bound;

        /// <summary>True once Listen succeeded.</summary>
        public bool Listening => IsCreated && core.Listening;

        /// <summary>Tells connected peers goodbye and closes the socket.</summary>
        public void Dispose()
        {
            core?.Dispose();
        }

        /// <summary>Binds the UDP socket: 0, or a negative error when the port is taken.</summary>
        public int Bind(NetworkEndpoint endpoint)
        {
            return IsCreated ? core.Bind(endpoint) : DriverCore.ErrorNotCreated;
        }

        /// <summary>Accepts connection requests from now on: 0, or -1 when not bound.</summary>
        public int Listen()
        {
            return IsCreated ? core.Listen() : DriverCore.ErrorNotCreated;
        }

        /// <summary>The bound address (with the port the system picked for port 0).</summary>
        public NetworkEndpoint LocalEndpoint()
        {
            return IsCreated ? core.LocalEndpoint() : default;
        }

        /// <summary>The next connection a peer opened to this listening driver, or the default handle.</summary>
        public NetworkConnection Accept()
        {
            return IsCreated ? core.Accept() : default;
        }

        /// <summary>
        /// Starts connecting (binding any port first if needed). Requests are resent every
        /// connect timeout up to the attempt limit; success raises Connect, failure Disconnect.
        /// </summary>
        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            return IsCreated ? core.Connect(endpoint) : default;
        }

        /// <summary>Closes a connection and tells the peer (which gets a Disconnect event); no event here.</summary>
        public int Disconnect(NetworkConnection connection)
        {
            return IsCreated ? core.Disconnect(connection) : DriverCore.ErrorNotCreated;
        }

        /// <summary>Connecting, Connected or Disconnected.</summary>
        public NetworkConnection.State GetConnectionState(NetworkConnection connection)
        {
            return IsCreated ? core.GetConnectionState(connection) : NetworkConnection.State.Disconnected;
        }

        /// <summary>Creates a pipeline; only ReliableSequencedPipelineStage is known.</summary>
        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            return IsCreated ? core.CreatePipeline(stages) : NetworkPipeline.Null;
        }

        /// <summary>
        /// Runs one update now: events not popped since the last update are dropped, received
        /// datagrams become events, and resends, acks, heartbeats and timeouts happen.
        /// </summary>
        public JobHandle ScheduleUpdate(JobHandle dependency = default)
        {
            if (IsCreated) core.Update();
            return default;
        }

        /// <summary>The next event of any connection.</summary>
        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader)
        {
            if (IsCreated) return core.PopEvent(out connection, out reader);
            connection = default;
            reader = default;
            return NetworkEvent.Type.Empty;
        }

        /// <summary>The next event of one connection (Empty when none, or the connection is gone).</summary>
        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader)
        {
            if (IsCreated) return core.PopEventForConnection(connection, out reader);
            reader = default;
            return NetworkEvent.Type.Empty;
        }

        /// <summary>
        /// Starts a message on a pipeline: 0 and a writer, or a negative error (and a writer whose
        /// writes fail) when the connection is not connected. Reliable messages hold up to 64 KB,
        /// unreliable ones 1200 bytes.
        /// </summary>
        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            if (IsCreated) return core.BeginSend(pipe, connection, out writer, requiredPayloadSize);
            writer = default;
            return DriverCore.ErrorNotCreated;
        }

        /// <summary>Starts an unreliable message.</summary>
        public int BeginSend(NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            return BeginSend(NetworkPipeline.Null, connection, out writer, requiredPayloadSize);
        }

        /// <summary>Sends (or queues, on a reliable pipeline) the message: its length, or a negative error.</summary>
        public int EndSend(DataStreamWriter writer)
        {
            return IsCreated ? core.EndSend(writer) : DriverCore.ErrorNotCreated;
        }
    }
}
