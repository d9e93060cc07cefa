using System;
using System.Text;

/// <summary>
/// The short code a match is shown as: eight characters of the alphabet below, written in two
/// blocks of four joined by a dash.
/// </summary>
public static class GameIdCode
{
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>The short code a hex match id shows as: the first ten hex digits (forty bits)
    /// written as eight of the alphabet above, in two blocks. Matches with the same hex prefix
    /// show the same code.</summary>
    public static string FromMatchId(string matchIdHex)
    {
        if (string.IsNullOrEmpty(matchIdHex))
            return string.Empty;

        // Forty bits fit in a ulong. Shifting in one hex digit at a time keeps the first digit in
        // the highest bits.
        ulong bits = 0;
        int digits = 0;
        foreach (char c in matchIdHex)
        {
            int value = HexValue(c);
            // Dashes and other non-hex characters are skipped, so a Guid string with dashes gives
            // the same code as one without.
            if (value < 0)
                continue;
            bits = (bits << 4) | (uint)value;
            // Only the first ten hex digits count. With fewer, the missing high bits stay zero and
            // the code starts with '0's.
            if (++digits == 10)
                break;
        }

        char[] code = new char[9];
        // Eight 5-bit groups use all forty bits. They are filled from the right, and slot 4 is
        // skipped for the dash. For example, bits = 31 gives "0000-000Z".
        for (int i = 7, at = 8; i >= 0; i--, at--)
        {
            if (i == 3)
                at--;
            code[at] = Alphabet[(int)(bits & 31)];
            bits >>= 5;
        }
        code[4] = '-';
        return new string(code);
    }

    /// <summary>What was typed, written in the shape above. Null if it is not one - not eight
    /// letters and digits of the alphabet above once dashes, spaces and underscores are
    /// dropped, O read as 0, I and L as 1, case not counted.</summary>
    public static string Normalize(string typed)
    {
        if (string.IsNullOrEmpty(typed))
            return null;

        var letters = new StringBuilder(8);
        foreach (char c in typed)
        {
            // Separators may appear anywhere and in any number, so "ab cd_ef-gh" counts the same
            // as "ABCD-EFGH".
            if (c == '-' || c == ' ' || c == '_')
                continue;
            char upper = char.ToUpperInvariant(c);
            if (upper == 'O')
                upper = '0';
            else if (upper == 'I' || upper == 'L')
                upper = '1';
            if (Alphabet.IndexOf(upper) < 0)
                return null;
            letters.Append(upper);
        }
        return letters.Length == 8 ? letters.ToString(0, 4) + "-" + letters.ToString(4, 4) : null;
    }

    static int HexValue(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return -1;
    }
}
