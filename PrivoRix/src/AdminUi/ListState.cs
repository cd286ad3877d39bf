using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.AdminUi;

/// <summary>
/// One list, four exclusive faces. Set <see cref="Start"/> when a reload
/// begins; <see cref="Done"/> or <see cref="Fail"/> resolves it. The
/// skeleton only draws when nothing has resolved yet — a refresh keeps
/// the old rows under a streaming dot instead of flashing the
/// placeholder at data we already have.
/// </summary>
public sealed partial class ListState : ObservableObject
{
    /// <summary>
    /// Any change to Loading or Loaded can flip which face shows, so all three faces are re-read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSkeleton), nameof(ShowEmpty), nameof(ShowList))]
    public partial bool Loading { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSkeleton), nameof(ShowEmpty), nameof(ShowList))]
    public partial bool Loaded { get; set; }

    /// <summary>
    /// Count never affects the skeleton, only whether a resolved list is empty or filled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(ShowList))]
    public partial int Count { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    public bool ShowSkeleton => Loading && !Loaded;

    public bool ShowEmpty => Loaded && Count == 0;

    public bool ShowList => Loaded && Count > 0;

    /// <summary>
    /// reset is true for a filter change and false for a plain refresh.
    /// </summary>
    public void Start(bool reset = false)
    {
        // A filter change throws the old rows out immediately; a plain
        // refresh keeps them, because a blank list for the second a
        // request takes reads as a bug rather than a feature.
        if (reset) Loaded = false;
        Error = null;
        Loading = true;
    }

    public void Done(int count)
    {
        Motion.ListLoaded();
        // Count is set before Loaded. If Loaded was false, the empty and list faces stay off until
        // the new count is in place.
        Count = count;
        Loaded = true;
        // Loaded turns true first, which already hides the skeleton. Clearing Loading afterwards
        // cannot bring the skeleton back for a frame.
        Loading = false;
    }

    /// <summary>
    /// Loaded is left as it was. A failed refresh keeps the old rows under the error, and a failed
    /// reset shows the error with none of the three faces.
    /// </summary>
    public void Fail(string error)
    {
        Error = error;
        Loading = false;
    }
}
