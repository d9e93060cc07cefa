// Stands in for Unity Transport (the driver's update: receiving datagrams, timers, resends, timeouts).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Unity.Networking.Transport
{
    internal sealed partial class DriverCore
    {
        /// <summary>
        /// One driver update: drops events nobody popped since the last one, reads every waiting
        /// datagram, then runs the timers (connection attempts, resends, acks, heartbeats, timeouts).
        /// </summary>
        internal void Update()
        {
            if (Disposed) return;
            // Events nobody popped are dropped silently here, whereas Unity's driver logs an error
            // about resetting an event queue that still holds events.
            events.Clear();
            Prune();
            Receive();
            long now = Now;
            var snapshot = new List<Connection>(connections.Values);
            foreach (Connection c in snapshot)
            {
                if (c.State == NetworkConnection.State.Connecting)
                {
                    if (now - c.LastConnectAttempt < settings.ConnectTimeoutMS) continue;
                    if (c.ConnectAttempts >= settings.MaxConnectAttempts || c.Remote == null)
                        Close(c, true, false);
                    else
                        SendConnectRequest(c);
                }
                else if (c.State == NetworkConnection.State.Connected)
                {
                    if (now - c.LastReceive > settings.DisconnectTimeoutMS)
                    {
                        Close(c, true, true);
                        continue;
                    }
                    foreach (ReliableChannel channel in c.Channels.Values)
                    {
                        channel.FlushAck(c.RemoteToken, p => SendRaw(c, p));
                        channel.Pump(c.RemoteToken, now, p => SendRaw(c, p));
                    }
                    if (now - c.LastSend >= settings.HeartbeatTimeoutMS)
                        SendControl(c, KindHeartbeat, c.RemoteToken);
                }
            }
        }

        /// <summary>Forgets closed connections (their events are gone) and old request records.</summary>
        void Prune()
        {
            List<int> gone = null;
            foreach (Connection c in connections.Values)
            {
                if (c.State == NetworkConnection.State.Disconnected) (gone ??= new List<int>()).Add(c.Handle.Id);
            }
            if (gone != null)
            {
                foreach (int id in gone)
                {
                    byLocalToken.Remove(connections[id].LocalToken);
                    connections.Remove(id);
                }
            }
            List<(IPEndPoint, uint)> stale = null;
            long now = Now;
            foreach (KeyValuePair<(IPEndPoint, uint), Connection> pair in byRequest)
            {
                // Kept a while after closing so a late duplicate request does not open a ghost connection.
                if (pair.Value.State == NetworkConnection.State.Disconnected && now - pair.Value.ClosedAt > 30000)
                    (stale ??= new List<(IPEndPoint, uint)>()).Add(pair.Key);
            }
            if (stale != null)
            {
                foreach (var key in stale) byRequest.Remove(key);
            }
        }

        void Receive()
        {
            if (socket == null) return;
            for (int guard = 0; guard < 100000; guard++)
            {
                int received;
                EndPoint from = socket.AddressFamily == AddressFamily.InterNetworkV6
                    ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    if (socket.Available <= 0) return;
                    received = socket.ReceiveFrom(receiveBuffer, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock)
                {
                    return;
                }
                catch (SocketException)
                {
                    // For example an ICMP "port unreachable" reported on the next receive.
                    continue;
                }
                Handle(receiveBuffer.AsSpan(0, received), (IPEndPoint)from);
            }
        }

        void Handle(ReadOnlySpan<byte> packet, IPEndPoint from)
        {
            if (packet.Length < HeaderSize) return;
            byte kind = packet[0];
            uint token = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(1));
            long now = Now;
            if (kind == KindRequest)
            {
                var key = (from, token);
                if (byRequest.TryGetValue(key, out Connection known))
                {
                    // The accept was lost: answer again.
                    if (known.State == NetworkConnection.State.Connected) SendAccept(known);
                    return;
                }
                if (!Listening) return;
                Connection c = NewConnection(from, false);
                c.State = NetworkConnection.State.Connected;
                c.RemoteToken = token;
                byRequest[key] = c;
                acceptQueue.Add(c);
                SendAccept(c);
                return;
            }
            if (!byLocalToken.TryGetValue(token, out Connection conn)) return;
            if (kind == KindAccept)
            {
                if (packet.Length < 9 || !conn.IsClient || conn.State != NetworkConnection.State.Connecting) return;
                conn.RemoteToken = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(5));
                conn.State = NetworkConnection.State.Connected;
                conn.LastReceive = now;
                events.Add(new Event { Conn = conn, Type = NetworkEvent.Type.Connect });
                return;
            }
            if (conn.State != NetworkConnection.State.Connected) return;
            conn.LastReceive = now;
            switch (kind)
            {
                case KindDisconnect:
                    Close(conn, true, false);
                    break;
                case KindUnreliable:
                    events.Add(new Event { Conn = conn, Type = NetworkEvent.Type.Data, Data = packet.Slice(HeaderSize).ToArray() });
                    break;
                case KindReliable:
                {
                    if (packet.Length < 9) return;
                    ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(6));
                    delivered.Clear();
                    Channel(conn, packet[5]).OnData(seq, packet[8] != 0, packet.Slice(9), delivered);
                    foreach (byte[] message in delivered)
                        events.Add(new Event { Conn = conn, Type = NetworkEvent.Type.Data, Data = message });
                    break;
                }
                case KindAck:
                {
                    if (packet.Length < 9 || packet.Length < 9 + packet[8]) return;
                    ushort expected = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(6));
                    Channel(conn, packet[5]).OnAck(expected, packet.Slice(9, packet[8]), now);
                    break;
                }
            }
        }
    }
}
