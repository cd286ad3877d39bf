namespace PrivoRix;

/// <summary>A server on the live link, as kept on the computer: its live token goes in every beat.</summary>
public sealed record LiveEntry(string GuildId, string ServerName, string Token);

/// <summary>A server on the live link as the last beat left it: <c>Live</c> when the server counts it online.</summary>
public sealed record LiveState(string GuildId, string ServerName, bool Live);
