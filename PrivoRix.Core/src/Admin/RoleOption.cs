namespace PrivoRix.Admin;

/// <summary>
/// A selectable role: its ID, name, position and display color.
/// </summary>
public sealed record RoleOption(string Id, string Name, int Position, string Color);
