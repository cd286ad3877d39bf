using System.Windows;
using System.Windows.Controls;
namespace PrivoRix.AdminUi.Views;

/// <summary>
/// View for the 'Rules' panel. Code-behind is intentionally minimal.
/// </summary>
public partial class RulesView : UserControl
{
    public RulesView()
    {
        // Loads the XAML-defined content; the rules view has no other logic.
        InitializeComponent();
    }
}
