/*
 * Records that carry a support conversation for display: its id, status and messages, plus an
 * optional SupportPerson with the user's profile, activity and session details, which defaults to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivoRix.Admin;

public sealed record SupportPerson(string? Name, string? AvatarUrl, string? DiscordId, DateTimeOffset? AccountSince, DateTimeOffset? DiscordSince, bool? TwoFactor, int Servers, int Conversations, bool Online, DateTimeOffset LastSeenAt, string? Page, DateTimeOffset StartedAt);

public sealed record SupportConversationView(Guid Id, string Status, List<SupportMessageItem> Messages, SupportPerson? Person = null);
