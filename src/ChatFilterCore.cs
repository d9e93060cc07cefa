using System.Linq;
using System.Text.RegularExpressions;

/// <summary> The matching logic of the client's chat filter, kept free
/// of Unity. ChatFilter supplies the word list from a Resources asset;
/// words are lower case a-z, one per line, and a leading '*' matches
/// wherever a word comes within a longer run of letters, while the
/// plain form matches whole words only.</summary>
public sealed class ChatFilterCore
{
    /// <summary> Allowed between two letters of a word of four letters
    /// or more: up to two separators or invisible format characters.
    /// </summary>
    const string Between = @"(?:[\s.\-_*,'~|/]|\p{Cf}){0,2}";
    /// <summary> Allowed between the letters of shorter words:
    /// invisible format characters only.</summary>
    const string InvisibleOnly = @"\p{Cf}*";
    /// <summary> Inflection endings allowed after a whole-word entry.
    /// </summary>
    const string Endings = @"(?:s|es|ed|er|ers|ing|in|y|ie|ies)?";

    readonly Regex pattern;

    /// <summary> How many usable entries were loaded; 0 means Mask()
    /// returns text unchanged.
    /// </summary>
    public int EntryCount { get; }

    /// <param name="lines">Contents of the word list file: one word
    /// per line; blank lines and lines starting with '#' are skipped.
    /// </param>
    public ChatFilterCore(System.Collections.Generic.IEnumerable<string> lines)
    {
        var embedded = new System.Collections.Generic.List<string>();
        var exact = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>();

        foreach (var raw in lines)
        {
            // Null lines count as blank, and the trim removes the '\r' left by splitting on '\n'.
            var line = (raw ?? "").Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            bool entryEmbedded = line[0] == '*';
            if (entryEmbedded) line = line.Substring(1);
            var w = line.Trim().ToLowerInvariant();
            // A single letter would match far too much.
            if (w.Length < 2) continue;
            // Only plain a-z words are accepted.
            if (!w.All(c => c >= 'a' && c <= 'z')) continue;
            // The '*' prefix in the key lets the same word be both an embedded and an exact entry.
            if (!seen.Add((entryEmbedded ? "*" : "") + w)) continue;
            (entryEmbedded ? embedded : exact).Add(Entry(w, entryEmbedded));
        }

        EntryCount = embedded.Count + exact.Count;
        // With no entries pattern stays null, and Mask returns text unchanged.
        if (EntryCount == 0) return;

        // Longest first, so a word that is a prefix of another
        // cannot cut the longer one short.
        embedded.Sort((a, b) => b.Length.CompareTo(a.Length));
        exact.Sort((a, b) => b.Length.CompareTo(a.Length));

        // Exact words may not touch a letter on either side; embedded
        // words take the letters around them into the match.
        var sb = new System.Text.StringBuilder("(?:");
        // The lookarounds test for any Unicode letter, so an exact word next to an accented letter
        // does not match.
        if (exact.Count > 0)
            sb.Append(@"(?<!\p{L})(?:").Append(string.Join("|", exact))
              .Append(@")(?!\p{L})");
        if (exact.Count > 0 && embedded.Count > 0) sb.Append('|');
        if (embedded.Count > 0)
            sb.Append(@"\p{L}*(?:").Append(string.Join("|", embedded))
              .Append(@")\p{L}*");
        sb.Append(')');

        pattern = new Regex(sb.ToString(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, System.TimeSpan.FromMilliseconds(100));
    }

    /// <summary> The characters that may stand for each letter.
    /// </summary>
    static string Look(char c)
    {
        switch (c)
        {
            case 'a': return "a@4";        // "@$$", "a$$"
            case 'b': return "b8";
            case 'e': return "e3";
            case 'g': return "g9";
            case 'i': return "i1!|";
            case 'l': return "l1|";
            case 'o': return "o0";
            case 's': return "s$5";        // "$hit", "5h1t", "a$$"
            case 't': return "t7+";
            case 'z': return "z2";
            default: return c.ToString();
        }
    }

    static string Entry(string word, bool embedded)
    {
        var sb = new System.Text.StringBuilder();
        // Example: "ass" allows only invisible characters between letters, while "shit" allows
        // "s.h-i t".
        var between = word.Length >= 4 ? Between : InvisibleOnly;
        for (int i = 0; i < word.Length; i++)
        {
            if (i > 0) sb.Append(between);
            // "+" per letter, so repeated letters still match.
            sb.Append('[').Append(Look(word[i])).Append("]+");
        }
        // Endings go only on exact entries; embedded ones already take in the letters that follow.
        if (!embedded) sb.Append(Endings);
        return sb.ToString();
    }

    /// <summary> True when the text holds no letter and none of the
    /// stand-in symbols @ $ ! | +; such a match is left unmasked.
    /// </summary>
    static bool OnlyDigits(string s)
    {
        foreach (var c in s)
        {
            if (char.IsLetter(c)) return false;
            // These symbols count as evidence of a disguised word, even when the rest of the match
            // is digits.
            if (c == '@' || c == '$' || c == '!' || c == '|' || c == '+') return false;
        }
        return true;
    }

    /// <summary> text if nothing was found. Fails open: on a match
    /// timeout the text is shown unfiltered.
    /// </summary>
    public string Mask(string text)
    {
        if (pattern == null || string.IsNullOrEmpty(text)) return text;
        try
        {
            // A match made only of digits, like "455" for 'ass', is left as it is so that numbers
            // are not masked.
            return pattern.Replace(text, m => OnlyDigits(m.Value)
                ? m.Value
                : new string('*', m.Length));
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // Fails open: on timeout the whole line is shown unmasked, not only the part that was
            // left to check.
            return text;
        }
    }
}
