namespace PrivoRix.AdminUi;

/// <summary>
/// Seções do painel
/// </summary>
public enum AdminTab
{
    /// <summary>
    /// The order here sets each section's underlying value, starting from 0.
    /// </summary>
    Overview,
    Review,
    History,
    Bans,
    Rules,
}
