using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
namespace PrivoRix.AdminUi.Views;

/// <summary>
/// Rolagem acompanhando a conversa.
/// </summary>
public partial class SupportView : UserControl
{
    private NotifyCollectionChangedEventHandler? _follow;

    public SupportView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Detaches from the old view model before subscribing to the new one, so only the
            // current one scrolls this view.
            if (e.OldValue is AdminViewModel old && _follow is not null)
                ((INotifyCollectionChanged)old.SupportLines).CollectionChanged -= _follow;
            if (e.NewValue is AdminViewModel vm)
            {
                ((INotifyCollectionChanged)vm.SupportLines).CollectionChanged += _follow = (_, _) =>
                {
                    // Follows new lines only if the user is within 80 pixels of the bottom,
                    // leaving a reader scrolled further up in place; a cleared list always
                    // scrolls.
                    if (Thread.ScrollableHeight - Thread.VerticalOffset < 80 || vm.SupportLines.Count == 0)
                    {
                        // Deferred so the scroll runs after layout has measured the new line.
                        Dispatcher.BeginInvoke((System.Action)Thread.ScrollToEnd);
                    }
                };
            }
        };
    }
}
