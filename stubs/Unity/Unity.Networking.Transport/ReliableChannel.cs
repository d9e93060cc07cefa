// Stands in for Unity Transport (the reliable sequenced pipeline's state for one connection).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Unity.Networking.Transport.Utilities;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// One direction pair of a reliable pipeline on one connection. Messages are cut into
    /// fragments, each fragment gets a 16-bit sequence number and is resent until acknowledged;
    /// the receiver puts fragments back in order and hands out whole messages exactly once.
    /// At most WindowSize fragments are unacknowledged at a time; the rest wait in a queue.
    /// </summary>
    internal sealed class ReliableChannel
    {
        /// <summary>Payload bytes per datagram (keeps datagrams under a typical 1500-byte MTU).</summary>
        internal const int FragmentSize = 1200;
        /// <summary>Fragments allowed to wait for the window before sends fail.</summary>
        const int MaxWaiting = 1 << 16;
        /// <summary>Highest number of sequence numbers after the expected one that an ack reports.</summary>
        const int MaskBits = 256;

        sealed class InFlight
        {
            public byte[] Packet;
            public long LastSent;
            public bool Resent;
        }

        readonly byte pipeline;
        readonly int window;
        readonly int minResend;
        readonly int maxResend;

        // Sending side.
        ushort nextSeq;
        ushort oldestUnacked;
        readonly Queue<(byte[] data, bool last)> waiting = new Queue<(byte[] data, bool last)>();
        readonly Dictionary<ushort, InFlight> inFlight = new Dictionary<ushort, InFlight>();
        double smoothedRtt = -1;

        // Receiving side.
        ushort nextExpected;
        readonly Dictionary<ushort, (byte[] data, bool last)> early = new Dictionary<ushort, (byte[] data, bool last)>();
        readonly List<byte> assembling = new List<byte>();
        bool ackDue;

        internal ReliableChannel(byte pipeline, NetworkSettings settings)
        {
            this.pipeline = pipeline;
            window = settings.WindowSize;
            minResend = settings.MinimumResendTime;
            maxResend = settings.MaximumResendTime;
        }

        /// <summary>The resend timer: about twice the measured round trip, within the configured bounds.</summary>
        int ResendTimeMS => smoothedRtt < 0 ? maxResend
            : Math.Clamp((int)(smoothedRtt * 2) + 16, minResend, maxResend);

        /// <summary>Queues a message; false when too much is already waiting.</summary>
        internal bool Enqueue(byte[] message)
        {
            int fragments = Math.Max(1, (message.Length + FragmentSize - 1) / FragmentSize);
            if (waiting.Count + fragments > MaxWaiting)
                return false;
            for (int i = 0; i < fragments; i++)
            {
                int start = i * FragmentSize;
                int count = Math.Min(FragmentSize, message.Length - start);
                waiting.Enqueue((message.AsSpan(start, Math.Max(0, count)).ToArray(), i == fragments - 1));
            }
            return true;
        }

        /// <summary>Sends what the window allows and resends what waited past the resend timer.</summary>
        internal void Pump(uint remoteToken, long now, Action<byte[]> send)
        {
            int rto = ResendTimeMS;
            foreach (InFlight f in inFlight.Values)
            {
                if (now - f.LastSent >= rto)
                {
                    f.LastSent = now;
                    f.Resent = true;
                    send(f.Packet);
                }
            }
            while (waiting.Count > 0 && SequenceHelpers.Distance16(nextSeq, oldestUnacked) < window)
            {
                (byte[] data, bool last) = waiting.Dequeue();
                byte[] packet = new byte[DriverCore.HeaderSize + 4 + data.Length];
                DriverCore.WriteHeader(packet, DriverCore.KindReliable, remoteToken);
                packet[5] = pipeline;
                BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), nextSeq);
                packet[8] = last ? (byte)1 : (byte)0;
                data.CopyTo(packet, 9);
                inFlight[nextSeq] = new InFlight { Packet = packet, LastSent = now };
                nextSeq++;
                send(packet);
            }
        }

        /// <summary>Handles an acknowledgement: everything before <paramref name="expected"/> and each masked sequence arrived.</summary>
        internal void OnAck(ushort expected, ReadOnlySpan<byte> mask, long now)
        {
            List<ushort> done = null;
            foreach (KeyValuePair<ushort, InFlight> pair in inFlight)
            {
                bool acked = SequenceHelpers.LessThan16(pair.Key, expected);
                if (!acked)
                {
                    int bit = SequenceHelpers.Distance16(pair.Key, expected) - 1;
                    acked = bit >= 0 && bit < mask.Length * 8 && (mask[bit >> 3] & (1 << (bit & 7))) != 0;
                }
                if (!acked) continue;
                if (!pair.Value.Resent)
                {
                    // Karn's rule: only fragments sent once give a clean round-trip sample.
                    double sample = now - pair.Value.LastSent;
                    smoothedRtt = smoothedRtt < 0 ? sample : smoothedRtt * 0.875 + sample * 0.125;
                }
                (done ??= new List<ushort>()).Add(pair.Key);
            }
            if (done == null) return;
            foreach (ushort seq in done) inFlight.Remove(seq);
            oldestUnacked = nextSeq;
            foreach (ushort seq in inFlight.Keys)
            {
                if (SequenceHelpers.LessThan16(seq, oldestUnacked)) oldestUnacked = seq;
            }
        }

        /// <summary>Handles a received fragment; whole messages now in order are added to <paramref name="delivered"/>.</summary>
        internal void OnData(ushort seq, bool last, ReadOnlySpan<byte> data, List<byte[]> delivered)
        {
            ackDue = true;
            int distance = SequenceHelpers.Distance16(seq, nextExpected);
            // Already delivered (a resend whose ack was lost), or implausibly far ahead.
            if (distance < 0 || distance >= 4096) return;
            if (!early.ContainsKey(seq)) early[seq] = (data.ToArray(), last);
            while (early.TryGetValue(nextExpected, out (byte[] data, bool last) fragment))
            {
                early.Remove(nextExpected);
                nextExpected++;
                assembling.AddRange(fragment.data);
                if (fragment.last)
                {
                    delivered.Add(assembling.ToArray());
                    assembling.Clear();
                }
            }
        }

        /// <summary>Sends an acknowledgement when fragments arrived since the last one.</summary>
        internal void FlushAck(uint remoteToken, Action<byte[]> send)
        {
            if (!ackDue) return;
            ackDue = false;
            int highest = -1;
            foreach (ushort seq in early.Keys)
            {
                int bit = SequenceHelpers.Distance16(seq, nextExpected) - 1;
                if (bit >= 0 && bit < MaskBits && bit > highest) highest = bit;
            }
            int maskBytes = (highest + 8) / 8;
            byte[] packet = new byte[DriverCore.HeaderSize + 4 + maskBytes];
            DriverCore.WriteHeader(packet, DriverCore.KindAck, remoteToken);
            packet[5] = pipeline;
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), nextExpected);
            packet[8] = (byte)maskBytes;
            foreach (ushort seq in early.Keys)
            {
                int bit = SequenceHelpers.Distance16(seq, nextExpected) - 1;
                if (bit >= 0 && bit < MaskBits) packet[9 + (bit >> 3)] |= (byte)(1 << (bit & 7));
            }
            send(packet);
        }
    }
}
