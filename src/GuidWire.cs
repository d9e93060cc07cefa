using System;
using Unity.Collections;

/// <summary>
/// Guid fields are 16 bytes on the wire, in the order Guid.ToByteArray gives them, each
/// written and read one byte at a time.
/// </summary>
public static class GuidWire
{
    public static void WriteGuid(ref DataStreamWriter writer, Guid value)
    {
        // ToByteArray always gives 16 bytes, which matches the 16 that ReadGuid takes.
        foreach (byte b in value.ToByteArray())
            writer.WriteByte(b);
    }

    public static Guid ReadGuid(ref DataStreamReader reader)
    {
        var bytes = new byte[16];
        for (int i = 0; i < 16; i++)
            bytes[i] = reader.ReadByte();
        // The byte-array constructor uses the same layout as ToByteArray, so a Guid survives the
        // round trip.
        return new Guid(bytes);
    }
}
