using System;

namespace PrivoRix.Admin;

/// <summary>
/// A guild with its configuration, preset and stats.
/// </summary>
public sealed record Server(
    string GuildId,
    string Name,
    string IconUrl,
    string VerifiedRoleId,
    bool ShareBans,
    bool UseNetworkBans,
    string DiscordProblem,
    DateTimeOffset? BansSyncedAt,
    ServerStats Stats,
    string Preset);
