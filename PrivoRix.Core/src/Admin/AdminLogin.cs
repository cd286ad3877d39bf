/*
 * Builds the values for a code-exchange login and parses the login link that comes back.
 * Pkce.Create makes a random verifier, its SHA-256 challenge and a random state. LoginLink checks
 * the link's scheme and host, reads code and state from the query, and returns null unless their
 * length and characters fit. The caller then compares the returned state with Matches.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace PrivoRix.Admin;

public sealed record Pkce(string Verifier, string Challenge, string State)
{
    public static Pkce Create()
    {
        // 32 random bytes give 43 Base64Url characters and 24 bytes give 32, which is inside the
        // 22 to 64 range that StateOf accepts.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        return new(verifier, ChallengeOf(verifier), Base64Url(RandomNumberGenerator.GetBytes(24)));
    }

    /// <summary>
    /// A null state fails, and FixedTimeEquals returns false when the byte lengths differ.
    /// </summary>
    public bool Matches(string? state) => state is not null && CryptographicOperations.FixedTimeEquals(
        Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(State));

    public static string ChallengeOf(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Base64Url encoding: padding is dropped, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public static class LoginLink
{
    public static bool LooksLikeLogin(string text)
        => Uri.TryCreate(text, UriKind.Absolute, out var uri)
           && uri.Scheme.Equals("zaldatec-agent", StringComparison.OrdinalIgnoreCase)
           && uri.Host.Equals("login", StringComparison.OrdinalIgnoreCase);

    public static string? CodeOf(string text)
    {
        var code = Value(text, "code");
        return code is { Length: >= 20 and <= 100 } c && IsBase64Url(c) ? c : null;
    }

    public static string? StateOf(string text)
    {
        var state = Value(text, "state");
        return state is { Length: >= 22 and <= 64 } s && IsBase64Url(s) ? s : null;
    }

    private static bool IsBase64Url(string value) => value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private static string? Value(string text, string key)
    {
        if (!LooksLikeLogin(text)) return null;
        foreach (var pair in new Uri(text).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            // The key must match exactly and case-sensitively, pairs without '=' are skipped, and
            // the first match wins.
            if (at >= 0 && pair[..at] == key) return Uri.UnescapeDataString(pair[(at + 1)..]);
        }
        return null;
    }
}
