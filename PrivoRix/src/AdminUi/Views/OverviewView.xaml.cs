using System.Windows;
using System.Windows.Controls;
namespace PrivoRix.AdminUi.Views;

/// <summary>
/// View for the 'Overview' panel. Code-behind is intentionally minimal.
/// </summary>
public partial class OverviewView : UserControl
{
    public OverviewView()
    {
        // Loads the XAML-defined content; the overview has no code-behind logic.
        InitializeComponent();
    }
}
