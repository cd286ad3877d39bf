/*
 * Immutable records for support list rows, conversation lines and a contact panel, with computed
 * properties for bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.AdminUi;

public sealed record SupportRow(Guid Id, string Name, string Preview, string StatusText, bool Waiting, string When, string? AvatarUrl = null, bool Online = false, string? Sector = null)
{
    /// <summary>
    /// Takes the first character uppercased, or "?" when Name is empty.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";
}

public sealed record SupportLine(Guid Id, string Who, string Text, bool Mine, bool Note, string? AvatarUrl = null, bool Ai = false)
{
    public string Initial => Who.Length > 0 ? Who.Substring(0, 1).ToUpperInvariant() : "?";
    /// <summary>
    /// A line that is neither Note nor Mine gets exactly one of Person or Sentinel, chosen by Ai;
    /// for example, Ai=true gives Sentinel. Note or Mine lines make both false.
    /// </summary>
    public bool Person => !Note && !Mine && !Ai;
    public bool Sentinel => !Note && !Mine && Ai;
}

public sealed record SupportInfo(string Name, string AvatarUrl, bool Online, string Presence, IReadOnlyList<SupportFact> Facts)
{
    public string Initial => Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";
}

public sealed record SupportFact(string Label, string Value);
