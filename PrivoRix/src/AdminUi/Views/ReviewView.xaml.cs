using System.Windows;
using System.Windows.Controls;
namespace PrivoRix.AdminUi.Views;

/// <summary>
/// View for the 'Review' panel. Code-behind is intentionally minimal.
/// </summary>
public partial class ReviewView : UserControl
{
    public ReviewView()
    {
        // Loads the XAML-defined content; the review view has no other logic.
        InitializeComponent();
    }
}
