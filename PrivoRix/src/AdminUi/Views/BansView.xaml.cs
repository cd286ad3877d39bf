using System.Windows;
using System.Windows.Controls;
namespace PrivoRix.AdminUi.Views;

/// <summary>
/// View for the 'Bans' panel. Code-behind is intentionally minimal.
/// </summary>
public partial class BansView : UserControl
{
    public BansView()
    {
        // Loads the XAML-defined content; the view has no other logic.
        InitializeComponent();
    }
}
