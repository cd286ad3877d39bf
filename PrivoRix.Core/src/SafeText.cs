/*
 * Turns arbitrary text into a single display line of at most max UTF-16 units. Each whitespace
 * rune becomes a space, control, format, private-use and unassigned runes are dropped, and runs of
 * spaces collapse with the ends trimmed, so "  a\t\tb  " becomes "a b".
 */
using System.Globalization;
using System.Text;

namespace PrivoRix;

public static class SafeText
{
    public static string Clean(string text, int max = 100)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var builder = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune)) builder.Append(' ');
            else
            {
                var category = Rune.GetUnicodeCategory(rune);
                if (category is
                    UnicodeCategory.Control or UnicodeCategory.Format or
                    UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                    continue;
                builder.Append(rune.ToString());
            }
        }

        var cleaned = string.Join(' ',
            builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length <= max) return cleaned;
        var cut = max;
        // If the cut would end on a high surrogate, it moves back one, so with max 100 the result
        // has 99 units and no broken pair.
        if (char.IsHighSurrogate(cleaned[cut - 1])) cut--;
        return cleaned[..cut];
    }
}

public sealed record ShieldChallenge(
    string ServerName,
    string ServerIconUrl,
    string MemberName,
    DateTimeOffset ExpiresAt,
    string? GuildId = null,
    string? LiveToken = null,
    bool UsesLive = false);

public sealed record ShieldResponse<T>(T? Value, string? Error)
{
    /// <summary>
    /// Ok leaves Error null, and Fail leaves Value at its default.
    /// </summary>
    public static ShieldResponse<T> Ok(T value) => new(value, null);
    public static ShieldResponse<T> Fail(string error) => new(default, error);
}
