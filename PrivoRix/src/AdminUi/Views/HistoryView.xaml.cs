using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace PrivoRix.AdminUi.Views;

/// <summary>
/// View for the 'History' panel. Code-behind is intentionally minimal — the logic
/// lives in <see cref="AdminViewModel"/>, its DataContext.
/// </summary>
public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        // The handler detaches from the old view model, so a replaced DataContext does not keep
        // this view subscribed.
        InitializeComponent();
        // O histórico muda de fonte por filtro: sempre volta ao topo para a nova busca.
        this.DataContextChanged += (_, e) =>
        {
            if (e.OldValue is AdminViewModel oldVm) { oldVm.HistoryReset -= ScrollToTop; }
            if (e.NewValue is AdminViewModel newVm) { newVm.HistoryReset += ScrollToTop; }
        };
    }

    /// <summary>
    /// The ScrollViewer exists only once the template is applied; before that this call does
    /// nothing.
    /// </summary>
    private void ScrollToTop() =>
        (List.Template?.FindName("PART_Scroll", List) as ScrollViewer)?.ScrollToTop();

    // Enter na busca refaz a lista
    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        // Checking CanExecute first keeps Enter from running a search the command currently
        // refuses.
        if (e.Key == Key.Enter && DataContext is AdminViewModel vm && vm.SearchHistoryCommand.CanExecute(null))
        {
            vm.SearchHistoryCommand.Execute(null);
        }
    }
}
