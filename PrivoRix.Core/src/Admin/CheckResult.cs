namespace PrivoRix.Admin;

/// <summary>
/// One check with its key, label, status and detail.
/// </summary>
public sealed record CheckResult(string Key, string Label, string Status, string Detail);
