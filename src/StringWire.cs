using System.Text;
using Unity.Collections;

/// <summary>
/// Strings on the wire as UTF-8 with a length prefix: a byte for short strings (names, ids),
/// a ushort for long ones (chat lines, tickets). A string past its limit is cut at a character.
/// </summary>
public static class StringWire
{
    /// <summary>Writes a short string: one length byte, then at most 255 bytes of UTF-8.</summary>
    public static void WriteString(ref DataStreamWriter writer, string value)
    {
        byte[] bytes = Encode(value, byte.MaxValue);
        writer.WriteByte((byte)bytes.Length);
        writer.WriteBytes(bytes);
    }

    /// <summary>Reads a string written by <see cref="WriteString"/>.</summary>
    public static string ReadString(ref DataStreamReader reader)
    {
        return ReadBytes(ref reader, reader.ReadByte());
    }

    /// <summary>Writes a long string: a ushort length, then at most 65535 bytes of UTF-8.</summary>
    public static void WriteLongString(ref DataStreamWriter writer, string value)
    {
        byte[] bytes = Encode(value, ushort.MaxValue);
        writer.WriteUShort((ushort)bytes.Length);
        writer.WriteBytes(bytes);
    }

    /// <summary>Reads a string written by <see cref="WriteLongString"/>.</summary>
    public static string ReadLongString(ref DataStreamReader reader)
    {
        return ReadBytes(ref reader, reader.ReadUShort());
    }

    /// <summary>The UTF-8 bytes, cut to the limit at a character boundary.</summary>
    private static byte[] Encode(string value, int limit)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (bytes.Length <= limit) return bytes;
        int count = limit;
        while (count > 0 && (bytes[count] & 0xC0) == 0x80) count--;
        return bytes[..count];
    }

    private static string ReadBytes(ref DataStreamReader reader, int length)
    {
        var bytes = new byte[length];
        reader.ReadBytes(bytes);
        return reader.HasFailedReads ? string.Empty : Encoding.UTF8.GetString(bytes);
    }
}
