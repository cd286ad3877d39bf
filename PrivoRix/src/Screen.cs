namespace PrivoRix;

/// <summary>
/// The top-level views the client popup switches between.
/// The popup renders one at a time.
/// </summary>
public enum Screen
{
    /// <summary>
    /// The popup shows exactly one of these screens at a time.
    /// </summary>
    Home,
    Loading,
    Request,
    Working,
    Success,
    Failed,
}
