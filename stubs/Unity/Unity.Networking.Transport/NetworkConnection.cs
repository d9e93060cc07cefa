// Stands in for Unity Transport (NetworkConnection and NetworkEvent).
using System;
using Unity.Collections;

namespace Unity.Networking.Transport
{
    /// <summary>Kinds of events a driver hands out.</summary>
    public static class NetworkEvent
    {
        /// <summary>What PopEvent returned; Empty when nothing is waiting.</summary>
        public enum Type : short
        {
            Empty = 0,
            Data,
            Connect,
            Disconnect
        }
    }

    /// <summary>A handle to one connection of a driver. The default handle is not created.</summary>
    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal int Id;
        internal int Version;

        internal NetworkConnection(int id, int version)
        {
            Id = id;
            Version = version;
        }

        /// <summary>States a connection passes through.</summary>
        public enum State
        {
            Disconnected,
            Disconnecting,
            Connecting,
            Connected
        }

        /// <summary>The not-created handle.</summary>
        public static NetworkConnection Default => default;

        /// <summary>True for a handle the driver gave out (whatever its state now).</summary>
        public bool IsCreated => Version != 0;

        /// <summary>Takes this connection's next event from the driver (see NetworkDriver.PopEventForConnection).</summary>
        public NetworkEvent.Type PopEvent(NetworkDriver driver, out DataStreamReader stream)
        {
            return driver.PopEventForConnection(this, out stream);
        }

        public bool Equals(NetworkConnection other) => Id == other.Id && Version == other.Version;

        public override bool Equals(object obj) => obj is NetworkConnection other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Id, Version);

        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.Equals(b);

        public static bool operator !=(NetworkConnection a, NetworkConnection b) => !a.Equals(b);

        public override string ToString() => $"NetworkConnection[id{Id},v{Version}]";
    }
}
