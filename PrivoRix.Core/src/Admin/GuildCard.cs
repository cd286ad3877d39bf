namespace PrivoRix.Admin;

/// <summary>
/// One server card on the admin dashboard: a guild plus its problem
/// (if any), role state and stats.
/// </summary>
public sealed record GuildCard(
    string Id,
    string Name,
    string IconUrl,
    bool Owner,
    bool Protected,
    string Problem,
    bool HasRole,
    ServerStats Stats,
    int? Members = null);
