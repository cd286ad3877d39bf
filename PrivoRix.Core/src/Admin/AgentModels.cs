/*
 * Records deserialized from API JSON: a login session with its token, the signed-in user, and
 * per-server counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivoRix.Admin;

public sealed record AgentSession(string Token, Me User);

public sealed record Me(Guid Id, string DiscordUserId, string Name, string? AvatarUrl);

public sealed record ServerStats(int Approved, int Review, int Denied, int ActiveBans);
