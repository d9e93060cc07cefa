// Stands in for Unity Transport (Unity.Networking.Transport.Utilities: sequence number helpers).
namespace Unity.Networking.Transport.Utilities
{
    /// <summary>Compares 16-bit sequence numbers that wrap around (used by the reliable pipeline).</summary>
    public static class SequenceHelpers
    {
        /// <summary>True when <paramref name="lhs"/> comes before <paramref name="rhs"/>, allowing for wrap-around.</summary>
        public static bool LessThan16(ushort lhs, ushort rhs)
        {
            return Distance16(lhs, rhs) < 0;
        }

        /// <summary>Signed distance from <paramref name="rhs"/> to <paramref name="lhs"/> (lhs - rhs), in -32768..32767.</summary>
        public static int Distance16(ushort lhs, ushort rhs)
        {
            return (short)(ushort)(lhs - rhs);
        }
    }
}
