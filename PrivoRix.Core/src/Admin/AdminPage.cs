using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace PrivoRix.Admin;

/// <summary>A verification row for the mod UI.</summary>
public sealed record Verification(
    Guid Id,
    string DiscordUserId,
    string Platform,
    string Outcome,
    int Score,
    IReadOnlyList<Reason> Reasons,
    DateTimeOffset CreatedAt,
    string RoleStatus,
    string RoleError,
    DateTimeOffset? DecidedAt,
    string Name,
    string AvatarUrl,
    DateTimeOffset AccountCreatedAt,
    IReadOnlyList<CheckResult> Checks,
    int Linked,
    bool LinkedBanned,
    bool Banned,
    int Attempts = 1);

/// <summary>One page of the verification log.</summary>
public sealed record VerificationPage(
    List<Verification> Items,
    int Page,
    int PageSize,
    int Total);

/// <summary>A ban-list row.</summary>
public sealed record Ban(
    string DiscordUserId,
    string Reason,
    string Source,
    DateTimeOffset CreatedAt);

/// <summary>One page of the ban list.</summary>
public sealed record BanPage(
    List<Ban> Items,
    int Page,
    int PageSize,
    int Total);
