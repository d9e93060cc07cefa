// Stands in for Unity Transport (NetworkSettings, pipelines and pipeline stages).
using System;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Driver settings. A default value uses the defaults below; each With... call sets its values
    /// on the variable it is called on (and returns the result for chaining).
    /// </summary>
    public struct NetworkSettings
    {
        internal int connectTimeoutMS;
        internal int maxConnectAttempts;
        internal int disconnectTimeoutMS;
        internal int heartbeatTimeoutMS;
        internal int windowSize;
        internal int minimumResendTime;
        internal int maximumResendTime;

        /// <summary>Time between connection attempts (default 1000 ms).</summary>
        internal int ConnectTimeoutMS => connectTimeoutMS > 0 ? connectTimeoutMS : 1000;
        /// <summary>Connection requests sent before giving up (default 60).</summary>
        internal int MaxConnectAttempts => maxConnectAttempts > 0 ? maxConnectAttempts : 60;
        /// <summary>Silence from a peer after which it is disconnected (default 30000 ms).</summary>
        internal int DisconnectTimeoutMS => disconnectTimeoutMS > 0 ? disconnectTimeoutMS : 30000;
        /// <summary>Idle time after which a heartbeat is sent (default 500 ms).</summary>
        internal int HeartbeatTimeoutMS => heartbeatTimeoutMS > 0 ? heartbeatTimeoutMS : 500;
        /// <summary>Reliable packets in flight per connection and pipeline (default 32).</summary>
        internal int WindowSize => windowSize > 0 ? windowSize : 32;
        internal int MinimumResendTime => minimumResendTime > 0 ? minimumResendTime : 64;
        internal int MaximumResendTime => Math.Max(MinimumResendTime, maximumResendTime > 0 ? maximumResendTime : 200);

        /// <summary>
        /// Connection and timing parameters. Only the connect, disconnect and heartbeat values
        /// change what the stand-in does; the rest (frame times, queue capacities, message size,
        /// the last flag) are accepted and ignored -- messages up to 64 KB are fragmented.
        /// </summary>
        public NetworkSettings WithNetworkConfigParameters(
            int connectTimeoutMS = 1000,
            int maxConnectAttempts = 60,
            int disconnectTimeoutMS = 30000,
            int heartbeatTimeoutMS = 500,
            int reconnectionTimeoutMS = 2000,
            int maxFrameTimeMS = 0,
            int fixedFrameTimeMS = 0,
            int receiveQueueCapacity = 512,
            int sendQueueCapacity = 512,
            int maxMessageSize = 1400,
            bool lastFlag = false)
        {
            this.connectTimeoutMS = connectTimeoutMS;
            this.maxConnectAttempts = maxConnectAttempts;
            this.disconnectTimeoutMS = disconnectTimeoutMS;
            this.heartbeatTimeoutMS = heartbeatTimeoutMS;
            return this;
        }

        /// <summary>Reliable pipeline parameters: window size and the resend timer's bounds (ms).</summary>
        public NetworkSettings WithReliableStageParameters(int windowSize = 32, int minimumResendTime = 64, int maximumResendTime = 200)
        {
            this.windowSize = Math.Min(windowSize, 1024);
            this.minimumResendTime = minimumResendTime;
            this.maximumResendTime = maximumResendTime;
            return this;
        }
    }

    /// <summary>Pipeline stage marker: messages arrive once, in order, resent until acknowledged.</summary>
    public struct ReliableSequencedPipelineStage
    {
    }

    /// <summary>A pipeline made by NetworkDriver.CreatePipeline; Null sends unreliably.</summary>
    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        internal int Id;

        internal NetworkPipeline(int id)
        {
            Id = id;
        }

        /// <summary>The plain unreliable pipeline.</summary>
        public static NetworkPipeline Null => default;

        public bool Equals(NetworkPipeline other) => Id == other.Id;

        public override bool Equals(object obj) => obj is NetworkPipeline other && Equals(other);

        public override int GetHashCode() => Id;

        public static bool operator ==(NetworkPipeline a, NetworkPipeline b) => a.Id == b.Id;

        public static bool operator !=(NetworkPipeline a, NetworkPipeline b) => a.Id != b.Id;
    }
}
