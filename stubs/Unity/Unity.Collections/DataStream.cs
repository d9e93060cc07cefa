// Stands in for Unity (Unity.Collections: DataStreamWriter and DataStreamReader, the little-endian message
// streams that Unity Transport sends and receives).
using System;
using System.Buffers.Binary;
using Unity.Networking.Transport;

namespace Unity.Collections
{
    /// <summary>
    /// Writes values little-endian into a byte buffer. A write that does not fit sets
    /// HasFailedWrites and writes nothing. Written through by ref: copies track their own length.
    /// </summary>
    public partial struct DataStreamWriter
    {
        byte[] buffer;
        int length;
        int capacity;
        bool failed;

        /// <summary>Set by NetworkDriver.BeginSend: where EndSend sends this message.</summary>
        internal object SendDriver;
        internal NetworkConnection SendConnection;
        internal int SendPipeline;

        /// <summary>A writer over a growing buffer of at most <paramref name="maxCapacity"/> bytes.</summary>
        internal DataStreamWriter(int maxCapacity, int initialSize)
        {
            buffer = new byte[Math.Max(1, Math.Min(initialSize, maxCapacity))];
            length = 0;
            capacity = maxCapacity;
            failed = false;
            SendDriver = null;
            SendConnection = default;
            SendPipeline = 0;
        }

        /// <summary>True for a writer with a buffer.</summary>
        public bool IsCreated => buffer != null;

        /// <summary>Bytes written so far.</summary>
        public int Length => length;

        /// <summary>The most bytes this writer can hold.</summary>
        public int Capacity => capacity;

        /// <summary>True once a write did not fit.</summary>
        public bool HasFailedWrites => failed;

        /// <summary>The written bytes (a copy).</summary>
        internal byte[] ToArray()
        {
            if (buffer == null) return Array.Empty<byte>();
            return buffer.AsSpan(0, length).ToArray();
        }

        /// <summary>Reserves <paramref name="count"/> bytes and returns where they start, or -1 (and fails) when they do not fit.</summary>
        int Reserve(int count)
        {
            if (buffer == null || failed || length + count > capacity)
            {
                failed = true;
                return -1;
            }
            if (length + count > buffer.Length)
            {
                int size = buffer.Length;
                while (size < length + count) size *= 2;
                Array.Resize(ref buffer, Math.Min(size, capacity));
            }
            int at = length;
            length += count;
            return at;
        }

        public bool WriteByte(byte value)
        {
            int at = Reserve(1);
            if (at < 0) return false;
            buffer[at] = value;
            return true;
        }

        public bool WriteUShort(ushort value)
        {
            int at = Reserve(2);
            if (at < 0) return false;
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(at), value);
            return true;
        }

        public bool WriteInt(int value)
        {
            int at = Reserve(4);
            if (at < 0) return false;
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(at), value);
            return true;
        }

        public bool WriteUInt(uint value)
        {
            int at = Reserve(4);
            if (at < 0) return false;
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(at), value);
            return true;
        }

        public bool WriteFloat(float value)
        {
            return WriteInt(BitConverter.SingleToInt32Bits(value));
        }

        /// <summary>Writes the bytes as they are (no length prefix).</summary>
        public bool WriteBytes(ReadOnlySpan<byte> value)
        {
            int at = Reserve(value.Length);
            if (at < 0) return false;
            value.CopyTo(buffer.AsSpan(at));
            return true;
        }

        /// <summary>A ushort byte count, then the UTF-8 bytes (the text of a fixed string, so never longer than that string holds).</summary>
        bool WriteUtf8(string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            if (length + 2 + bytes.Length > capacity || buffer == null)
            {
                failed = true;
                return false;
            }
            WriteUShort((ushort)bytes.Length);
            return WriteBytes(bytes);
        }
    }

    /// <summary>
    /// Reads values little-endian from a message. A read past the end sets HasFailedReads and
    /// returns zero. Read through by ref: copies track their own position.
    /// </summary>
    public partial struct DataStreamReader
    {
        byte[] data;
        int length;
        int position;
        bool failed;

        /// <summary>A reader over <paramref name="bytes"/> (not copied).</summary>
        internal DataStreamReader(byte[] bytes)
        {
            data = bytes;
            length = bytes.Length;
            position = 0;
            failed = false;
        }

        /// <summary>True for a reader with data behind it.</summary>
        public bool IsCreated => data != null;

        /// <summary>Length of the message in bytes.</summary>
        public int Length => length;

        /// <summary>True once a read went past the end.</summary>
        public bool HasFailedReads => failed;

        /// <summary>Bytes read so far.</summary>
        public int GetBytesRead()
        {
            return position;
        }

        /// <summary>Consumes <paramref name="count"/> bytes and returns where they start, or -1 (and fails) when too few are left.</summary>
        int Take(int count)
        {
            if (data == null || position + count > length)
            {
                failed = true;
                return -1;
            }
            int at = position;
            position += count;
            return at;
        }

        public byte ReadByte()
        {
            int at = Take(1);
            return at < 0 ? (byte)0 : data[at];
        }

        public ushort ReadUShort()
        {
            int at = Take(2);
            return at < 0 ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
        }

        public int ReadInt()
        {
            int at = Take(4);
            return at < 0 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
        }

        public uint ReadUInt()
        {
            int at = Take(4);
            return at < 0 ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
        }

        public float ReadFloat()
        {
            return BitConverter.Int32BitsToSingle(ReadInt());
        }

        /// <summary>Fills <paramref name="destination"/> from the stream (all or nothing).</summary>
        public void ReadBytes(Span<byte> destination)
        {
            int at = Take(destination.Length);
            if (at < 0)
            {
                destination.Clear();
                return;
            }
            data.AsSpan(at, destination.Length).CopyTo(destination);
        }

        /// <summary>Reads a ushort byte count and that many UTF-8 bytes; null (and fails) when they exceed <paramref name="maxBytes"/> or the stream.</summary>
        string ReadUtf8(int maxBytes)
        {
            int start = position;
            ushort count = ReadUShort();
            if (failed) return null;
            if (count > maxBytes || position + count > length)
            {
                position = start;
                failed = true;
                return null;
            }
            string text = System.Text.Encoding.UTF8.GetString(data, position, count);
            position += count;
            return text;
        }
    }

    public partial struct DataStreamWriter
    {
        /// <summary>Writes the array's bytes as they are (no length prefix).</summary>
        public bool WriteBytes(NativeArray<byte> value)
        {
            return WriteBytes(value.IsCreated ? value.ToArray() : System.Array.Empty<byte>());
        }

        /// <summary>A ushort byte count, then the UTF-8 bytes.</summary>
        public bool WriteFixedString128(FixedString128Bytes str)
        {
            return WriteUtf8(str.ToString());
        }
    }

    public partial struct DataStreamReader
    {
        /// <summary>A reader over a copy of the array's bytes.</summary>
        public DataStreamReader(NativeArray<byte> array) : this(array.IsCreated ? array.ToArray() : System.Array.Empty<byte>())
        {
        }

        /// <summary>Fills the array from the stream (all or nothing).</summary>
        public void ReadBytes(NativeArray<byte> array)
        {
            var bytes = new byte[array.Length];
            ReadBytes(bytes);
            array.CopyFrom(bytes);
        }

        /// <summary>Reads a ushort byte count and the UTF-8 bytes; empty (and failed) when they do not fit.</summary>
        public FixedString128Bytes ReadFixedString128()
        {
            string text = ReadUtf8(FixedString128Bytes.UTF8MaxLengthInBytes);
            return text == null ? default : new FixedString128Bytes(text);
        }
    }
}
