using System.Security.Cryptography;
using System.Text;

namespace PrivoRix;

/// <summary>
/// What the computer reports about itself: per kind ("board", "disk", ...) the hashed
/// identifiers found, and whether it looks like a virtual machine. Raw serials never leave it.
/// </summary>
public sealed record DeviceFingerprint(IReadOnlyDictionary<string, IReadOnlyList<string>> Hashes, bool Virtual)
{
    /// <summary>
    /// Serials that firmware writes when the maker filled in none; they are the same on many
    /// computers, so they identify nothing.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.", "Default string", "System Serial Number", "Base Board Serial Number",
        "Chassis Serial Number", "Not Specified", "Not Applicable", "None", "N/A", "Unknown", "0123456789",
    };

    /// <summary>
    /// Blank text, a known placeholder, or only zeros (or only F's) once dashes, dots and spaces
    /// are left out, as in "00000000-0000-0000-0000-000000000000".
    /// </summary>
    public static bool IsPlaceholder(string? text)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value) || Placeholders.Contains(value)) return true;
        var digits = value.Where(c => c is not ('-' or '.' or ' ')).ToArray();
        return digits.Length == 0 || digits.All(c => c == '0') || digits.All(c => c is 'F' or 'f');
    }

    /// <summary>
    /// One-way and stable: the kind goes into the hash, so the same value under two kinds gives
    /// two different hashes, and the same value under one kind gives the same hash everywhere.
    /// Surrounding spaces and letter case are not part of the value.
    /// </summary>
    public static string Hash(string kind, string text) => Convert.ToHexStringLower(SHA256.HashData(
        Encoding.UTF8.GetBytes("privorix/" + kind + "\n" + text.Trim().ToUpperInvariant())));
}
