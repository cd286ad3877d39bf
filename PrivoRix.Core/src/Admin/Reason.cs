namespace PrivoRix.Admin;

/// <summary>
/// One reason with its code, message, points, and whether it blocks.
/// </summary>
public sealed record Reason(string Code, string Message, int Points, bool Blocking);
