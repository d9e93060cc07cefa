// Stands in for Unity Transport (NetworkEndpoint and NetworkFamily: UDP addresses).
using System;
using System.Net;
using System.Net.Sockets;

namespace Unity.Networking.Transport
{
    /// <summary>Address family of an endpoint.</summary>
    public enum NetworkFamily
    {
        Invalid = 0,
        Ipv4 = 2,
        Ipv6 = 23
    }

    /// <summary>An IP address and UDP port. The default value is not valid.</summary>
    public struct NetworkEndpoint : IEquatable<NetworkEndpoint>
    {
        IPAddress ip;
        ushort port;

        NetworkEndpoint(IPAddress ip, ushort port)
        {
            this.ip = ip;
            this.port = port;
        }

        /// <summary>0.0.0.0 with port 0.</summary>
        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint(IPAddress.Any, 0);

        /// <summary>127.0.0.1 with port 0.</summary>
        public static NetworkEndpoint LoopbackIpv4 => new NetworkEndpoint(IPAddress.Loopback, 0);

        /// <summary>True when the endpoint holds an address.</summary>
        public bool IsValid => ip != null;

        /// <summary>The UDP port.</summary>
        public ushort Port
        {
            get => port;
            set => port = value;
        }

        /// <summary>The address family, Invalid for the default endpoint.</summary>
        public NetworkFamily Family => ip == null ? NetworkFamily.Invalid
            : ip.AddressFamily == AddressFamily.InterNetworkV6 ? NetworkFamily.Ipv6 : NetworkFamily.Ipv4;

        /// <summary>"ip:port" (IPv6 as "[ip]:port").</summary>
        public string Address
        {
            get
            {
                if (ip == null) return "invalid";
                return Family == NetworkFamily.Ipv6 ? $"[{ip}]:{port}" : $"{ip}:{port}";
            }
        }

        /// <summary>The same address with another port.</summary>
        public NetworkEndpoint WithPort(ushort newPort)
        {
            return new NetworkEndpoint(ip, newPort);
        }

        /// <summary>
        /// Parses a numeric address. Text that is not a numeric address of the asked family, or a
        /// family of Invalid, gives an invalid endpoint.
        /// </summary>
        public static NetworkEndpoint Parse(string address, ushort port, NetworkFamily family = NetworkFamily.Ipv4)
        {
            TryParse(address, port, out NetworkEndpoint endpoint, family);
            return endpoint;
        }

        /// <summary>Parses a numeric address; false (and an invalid endpoint) when it does not parse.</summary>
        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint, NetworkFamily family = NetworkFamily.Ipv4)
        {
            endpoint = default;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out IPAddress parsed))
                return false;
            bool v6 = parsed.AddressFamily == AddressFamily.InterNetworkV6;
            if (family == NetworkFamily.Invalid || (family == NetworkFamily.Ipv4 && v6) || (family == NetworkFamily.Ipv6 && !v6))
                return false;
            endpoint = new NetworkEndpoint(parsed, port);
            return true;
        }

        /// <summary>The System.Net form, for the socket.</summary>
        internal IPEndPoint ToIPEndPoint()
        {
            return new IPEndPoint(ip ?? IPAddress.Any, port);
        }

        internal static NetworkEndpoint FromIPEndPoint(IPEndPoint ep)
        {
            IPAddress address = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
            return new NetworkEndpoint(address, (ushort)ep.Port);
        }

        public bool Equals(NetworkEndpoint other)
        {
            return port == other.port && Equals(ip, other.ip);
        }

        public override bool Equals(object obj)
        {
            return obj is NetworkEndpoint other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ip, port);
        }

        public static bool operator ==(NetworkEndpoint a, NetworkEndpoint b) => a.Equals(b);

        public static bool operator !=(NetworkEndpoint a, NetworkEndpoint b) => !a.Equals(b);

        public override string ToString()
        {
            return Address;
        }
    }
}
