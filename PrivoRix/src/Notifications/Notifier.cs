using System.Windows;

namespace PrivoRix.Notifications;

/// <summary>
/// Mostra os avisos do app no canto inferior direito, empilhados de baixo para cima.
/// </summary>
public sealed class Notifier
{
    private const double Gap = 8;
    private readonly List<ToastWindow> _open = [];

    public void Show(string title, string text, ToastKind kind, Action? onClick = null,
        IReadOnlyList<ToastAction>? actions = null) => Open(new ToastWindow(title, text, kind, onClick, null, actions));

    public void ShowWithImage(string title, string text, ToastKind kind, Action? onClick, string? imageUrl,
        IReadOnlyList<ToastAction>? actions) => Open(new ToastWindow(title, text, kind, onClick, imageUrl, actions));

    private void Open(ToastWindow toast)
    {
        // The new toast goes above the ones still open; a closed one leaves its place free.
        var below = _open.Sum(t => t.ActualHeight + Gap);
        _open.Add(toast);
        toast.Closed += (_, _) => _open.Remove(toast);
        toast.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            toast.Left = area.Right - toast.ActualWidth - Gap;
            toast.Top = area.Bottom - toast.ActualHeight - Gap - below;
        };
        toast.Show();
    }
}
