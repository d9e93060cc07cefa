using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// This computer's own IPv4 addresses, found by asking the operating system. Adapters that
/// are down, loopback or tunnel adapters are skipped, as are link-local, loopback and
/// unspecified addresses. The rest are ranked: real adapters before virtual ones, adapters
/// with a default gateway before those without, private addresses before others.
/// </summary>
public static class LocalAddresses
{
    // Cached - listing adapters calls into the network stack - but only for a few seconds, so
    // a computer changing network doesn't keep an address it has since lost.
    static List<string> cache;
    /// <summary>
    /// The stamp starts well in the past, but the null cache already forces the first lookup.
    /// </summary>
    static float cachedAt = -100f;

    // Adapters whose names say they are virtualisation or internal plumbing rather than
    // a way out of the building.
    static readonly string[] VirtualMarks = { "vmware", "virtualbox", "vbox", "hyper-v",
        "vethernet", "docker", "wsl", "loopback", "bluetooth", "pseudo" };

    /// <summary>The addresses, most promising first: real adapters before virtual ones,
    /// those with a default gateway first, private addresses before others.</summary>
    public static List<string> Get()
    {
        // For five seconds of real time, every caller gets the same list object.
        if (cache != null && Time.realtimeSinceStartup - cachedAt < 5f)
            return cache;
        cache = Find();
        cachedAt = Time.realtimeSinceStartup;
        return cache;
    }

    /// <summary>The most promising address, or null if the machine has none.</summary>
    public static string Primary()
    {
        var list = Get();
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>The addresses joined up ready to print, e.g. "10.110.20.16 (or
    /// 192.168.5.201, 192.168.51.201)". Null if the machine has none.</summary>
    public static string Summary(int maxOthers = 2)
    {
        var list = Get();
        if (list.Count == 0) return null;
        if (list.Count == 1) return list[0];
        var others = new List<string>();
        // Returns at most 1 + maxOthers addresses. Any beyond that are left out.
        for (int i = 1; i < list.Count && others.Count < maxOthers; i++) others.Add(list[i]);
        return list[0] + " (or " + string.Join(", ", others) + ")";
    }

    static List<string> Find()
    {
        var found = new List<KeyValuePair<int, string>>();
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                IPInterfaceProperties props = adapter.GetIPProperties();
                bool hasGateway = false;
                // A gateway only counts if it is IPv4 and not 0.0.0.0.
                foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                    if (gw.Address != null && gw.Address.AddressFamily == AddressFamily.InterNetwork
                        && !gw.Address.Equals(IPAddress.Any)) hasGateway = true;

                string named = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
                bool virtualish = false;
                foreach (string mark in VirtualMarks)
                    if (named.Contains(mark)) virtualish = true;

                foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                {
                    IPAddress ip = ua.Address;
                    if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    byte[] b = ip.GetAddressBytes();

                    // 127/8 is the machine itself, 169.254/16 is link local and 0.x is the
                    // unspecified address - none of them is usable.
                    if (b[0] == 127 || (b[0] == 169 && b[1] == 254) || b[0] == 0) continue;

                    // The lower the score, the better the address. A real, private address with a
                    // gateway scores 0. A public address on a virtual adapter with no gateway
                    // scores 4 + 2 + 1 = 7.
                    int score = (virtualish ? 4 : 0) + (hasGateway ? 0 : 2) + (IsPrivate(b) ? 0 : 1);
                    found.Add(new KeyValuePair<int, string>(score, ip.ToString()));
                }
            }
        }
        catch (Exception e)
        {
            // A failure part-way keeps whatever addresses were found before it. A failure at the
            // start gives an empty list, never null.
            Debug.LogWarning("[LocalAddresses] could not list this computer's addresses: " + e.Message);
        }

        // List.Sort is not stable, so addresses with equal scores can come out in any order.
        found.Sort((x, y) => x.Key.CompareTo(y.Key));
        var list = new List<string>();
        foreach (var entry in found)
            if (!list.Contains(entry.Value)) list.Add(entry.Value);
        return list;
    }

    /// <summary>
    /// These are the private ranges 10/8, 172.16/12 and 192.168/16.
    /// </summary>
    static bool IsPrivate(byte[] b)
        => b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
}
