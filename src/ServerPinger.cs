using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Measures how far away a game server is for the server picker. A ping is one round trip over
/// the game's own directory protocol: connect to the host's Directory port, send the same
/// game-list request the browse screen sends, and time from sending it to the first reply. Any
/// reply counts as an answer (a list, a draining list or a version refusal), because the server
/// answered all the same. No answer within <see cref="TimeoutSeconds"/>, a name that does not
/// resolve or a refused connection report -1.
/// </summary>
public class ServerPinger : MonoBehaviour
{
    /// <summary>The result reported when the server did not answer.</summary>
    public const int NoAnswer = -1;

    /// <summary>How long one ping waits for the connection and the reply together.</summary>
    const float TimeoutSeconds = 3f;

    /// <summary>One ping in flight: its own driver and connection, and where it stands.</summary>
    class Probe
    {
        public string Host;
        public Action<int> Done;
        public NetworkDriver Driver;
        public NetworkPipeline Pipeline;
        public NetworkConnection Connection;
        public float GiveUpAt;
        /// <summary>Stopwatch timestamp of the request's send; 0 until it is sent.</summary>
        public long SentAt;
        /// <summary>The result once known; null while the ping is still running.</summary>
        public int? Result;
    }

    readonly List<Probe> probes = new List<Probe>();

    /// <summary>
    /// Pings <paramref name="host"/> on its Directory port (see NetworkAddress.DirectoryPortFor)
    /// and calls <paramref name="ms"/> once, on a later frame, with the round trip in whole
    /// milliseconds, or -1 when the server did not answer.
    /// </summary>
    public void Ping(string host, Action<int> ms)
    {
        var probe = new Probe { Host = host ?? string.Empty, Done = ms, GiveUpAt = Time.realtimeSinceStartup + TimeoutSeconds };
        probes.Add(probe);
        if (!NetworkAddress.TryResolve(probe.Host, NetworkAddress.DirectoryPortFor(probe.Host), out NetworkEndpoint endpoint))
        {
            // The answer is still delivered from Update, so the caller never gets its callback
            // inside its own Ping call.
            probe.Result = NoAnswer;
            return;
        }
        var settings = new NetworkSettings();
        settings.WithNetworkConfigParameters(connectTimeoutMS: 500, maxConnectAttempts: 6, disconnectTimeoutMS: 3000, heartbeatTimeoutMS: 1000, fixedFrameTimeMS: 0);
        probe.Driver = NetworkDriver.Create(settings);
        probe.Pipeline = probe.Driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        probe.Connection = probe.Driver.Connect(endpoint);
    }

    void Update()
    {
        // Walked backwards because finished probes are removed while looping.
        for (int i = probes.Count - 1; i >= 0; i--)
        {
            Probe probe = probes[i];
            if (probe.Result == null)
            {
                Pump(probe);
            }
            if (probe.Result == null && Time.realtimeSinceStartup >= probe.GiveUpAt)
            {
                probe.Result = NoAnswer;
            }
            if (probe.Result == null)
            {
                continue;
            }
            probes.RemoveAt(i);
            Close(probe);
            Debug.Log("[ServerPinger] " + probe.Host + ": " + (probe.Result.Value >= 0 ? probe.Result.Value + " ms" : "no answer"));
            probe.Done?.Invoke(probe.Result.Value);
        }
    }

    /// <summary>Runs one probe's driver for this frame: sends the request on connect, times the reply.</summary>
    void Pump(Probe probe)
    {
        if (!probe.Driver.IsCreated)
        {
            probe.Result = NoAnswer;
            return;
        }
        probe.Driver.ScheduleUpdate().Complete();
        NetworkEvent.Type type;
        while ((type = probe.Connection.PopEvent(probe.Driver, out DataStreamReader stream)) != NetworkEvent.Type.Empty)
        {
            if (type == NetworkEvent.Type.Connect)
            {
                // The same bytes MatchDirectoryClient sends for a list: type, an empty ticket and
                // this build's protocol.
                probe.Driver.BeginSend(probe.Pipeline, probe.Connection, out DataStreamWriter writer);
                writer.WriteByte((byte)MessageType.RequestGameList);
                StringWire.WriteLongString(ref writer, string.Empty);
                writer.WriteInt(GameVersion.Protocol);
                probe.Driver.EndSend(writer);
                probe.SentAt = Stopwatch.GetTimestamp();
            }
            else if (type == NetworkEvent.Type.Data && probe.SentAt != 0)
            {
                double seconds = (Stopwatch.GetTimestamp() - probe.SentAt) / (double)Stopwatch.Frequency;
                probe.Result = Math.Max(0, (int)Math.Round(seconds * 1000.0));
                return;
            }
            else if (type == NetworkEvent.Type.Disconnect)
            {
                probe.Result = NoAnswer;
                return;
            }
        }
    }

    /// <summary>Drops the probe's connection and frees its driver.</summary>
    static void Close(Probe probe)
    {
        if (!probe.Driver.IsCreated)
        {
            return;
        }
        if (probe.Connection.IsCreated)
        {
            probe.Driver.Disconnect(probe.Connection);
            // One more update puts the disconnect on the wire, so the server frees its side now
            // rather than after its timeout.
            probe.Driver.ScheduleUpdate().Complete();
        }
        probe.Driver.Dispose();
    }

    void OnDestroy()
    {
        // Pings still running get no answer: their callers are going away with this object.
        foreach (Probe probe in probes)
        {
            Close(probe);
        }
        probes.Clear();
    }
}
