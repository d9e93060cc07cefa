using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Networking.Transport;

/// Host-name-tolerant endpoint parsing for the relay's network addresses.
///
/// NetworkEndpoint.Parse only takes numeric addresses, so host names are resolved here to an
/// IPv4 address first.
public static class NetworkAddress
{
    /// Per-host directory port overrides, kept in process memory only.
    static readonly Dictionary<string, ushort> directoryPorts =
        new Dictionary<string, ushort>(System.StringComparer.OrdinalIgnoreCase);

    /// The host's directory port override, else the default 7777.
    public static ushort DirectoryPortFor(string host)
    {
        // A null or empty host always gets 7777.
        return !string.IsNullOrEmpty(host) && directoryPorts.TryGetValue(host, out ushort port)
            ? port : NetworkConstants.Port;
    }

    /// Sets the host's directory port override; a port outside 1024..65535, or the default
    /// 7777, removes it.
    public static void SetDirectoryPort(string host, int port)
    {
        if (string.IsNullOrEmpty(host))
            return;
        // Storing 7777 would change nothing, so it is removed instead, keeping the table to real
        // overrides only.
        if (port >= 1024 && port <= 65535 && port != NetworkConstants.Port)
            directoryPorts[host] = (ushort) port;
        else
            directoryPorts.Remove(host);
    }

    /// True when the address parsed to a usable numeric endpoint.
    public static bool TryResolve(string address, ushort port, out NetworkEndpoint endpoint)
    {
        endpoint = Resolve(address, port);
        return endpoint.IsValid;
    }

    /// Resolves a host name to its first IPv4 address (a numeric address, or a name that does
    /// not resolve, is parsed as given).
    public static NetworkEndpoint Resolve(string address, ushort port)
    {
        string numeric = address;
        // Numeric addresses skip DNS entirely.
        if (!IPAddress.TryParse(address, out _))
        {
            try
            {
                // Only the first IPv4 answer is used; IPv6 answers are skipped, and a name with
                // none stays unresolved.
                foreach (IPAddress candidate in Dns.GetHostAddresses(address))
                {
                    if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    {
                        numeric = candidate.ToString();
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning(
                    $"[NetworkAddress] could not resolve \"{address}\": {ex.Message}");
            }
        }
        // A name that did not resolve reaches Parse as is, and TryResolve then reports it as
        // invalid.
        return NetworkEndpoint.Parse(numeric, port,
            IPAddress.TryParse(numeric, out IPAddress parsed)
                && parsed.AddressFamily == AddressFamily.InterNetworkV6
                ? NetworkFamily.Ipv6 : NetworkFamily.Ipv4);
    }
}
