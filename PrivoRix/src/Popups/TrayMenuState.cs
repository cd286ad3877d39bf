/*
 * Immutable record of everything the tray menu displays, including the update status flags.
 */
namespace PrivoRix.Popups;

public sealed record TrayMenuState(
    string Version,
    string Account,
    int Reviews,
    bool AutoStart,
    string UpdateTitle,
    string UpdateDetail,
    bool UpdateReady,
    bool UpdateEnabled);
