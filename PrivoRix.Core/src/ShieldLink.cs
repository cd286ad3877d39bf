using System;
using System.Linq;

namespace PrivoRix;

/// <summary>O enrolamento aberto por zaldatec-agent://shield.</summary>
public sealed record ShieldLink(Uri Api, string Token)
{
    public const string Scheme = "zaldatec-agent";
    public const string Host = "shield";
    public const int MaxLength = 1024;

    /// <summary>Cheap shape check: does this look like a Shield link at all?</summary>
    public static bool LooksLikeLink(string? text) =>
        text is not null
        && text.Length <= MaxLength
        && text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts HTTPS Shield origins on the default port. Plain HTTP is accepted
    /// only for loopback development, when explicitly named. Everything else
    /// returns null.
    /// </summary>
    public static ShieldLink? Parse(string? text, bool allowLocal = false)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        // The command is `shield`, not authority/path — reject lookalikes such
        // as zaldatec-agent://shield.example.
        if (!uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)) return null;

        string? api = null, token = null;
        // Unknown keys are ignored, key matching is case-sensitive, and a repeated key keeps its
        // last value.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var bits = pair.Split('=', 2);
            var value = bits.Length > 1 ? Uri.UnescapeDataString(bits[1]) : "";
            if (bits[0] == "api") api = value;
            else if (bits[0] == "token") token = value;
        }

        // The token must be exactly 48 hex digits in either case. It is lowercased below, so links
        // differing only in case yield the same token.
        if (token is not { Length: 48 } || !token.All(Uri.IsHexDigit)) return null;
        if (!Uri.TryCreate(api, UriKind.Absolute, out var apiUri) || !IsTrusted(apiUri, allowLocal))
            return null;

        // Only scheme, host and port of the api survive; any path or query is dropped. The
        // trailing slash makes relative paths like "v1/device/report" append to the root.
        return new ShieldLink(new Uri(apiUri.GetLeftPart(UriPartial.Authority) + "/"),
            token.ToLowerInvariant());
    }

    private static bool IsTrusted(Uri api, bool allowLocal)
    {
        // The HTTP loopback exception applies only when the caller passes allowLocal. Otherwise
        // loopback must pass the same HTTPS host checks.
        if (allowLocal && api.Scheme == Uri.UriSchemeHttp && api.IsLoopback)
            return true;
        // Any user-info part, or an explicit non-default port, rejects the origin.
        if (api.Scheme != Uri.UriSchemeHttps || !api.IsDefaultPort || api.UserInfo.Length > 0)
            return false;
        var host = api.IdnHost.ToLowerInvariant();
        // The leading dot in the suffix means only real subdomains match. A host like
        // "xshield.zaldatec.example" fails.
        return host == "shield.zaldatec.example" || host.EndsWith(".shield.zaldatec.example", StringComparison.Ordinal);
    }
}
