using System.ComponentModel;
using System.Windows;
using PrivoRix.Windows;
using Zaldatec.Desktop.Design.Controls;

namespace PrivoRix;

/// <summary>A janela de confirmação: uma tela de cada vez, conforme <see cref="MainViewModel.Screen"/>.</summary>
public partial class MainWindow : ZaldatecWindow
{
    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        SystemTheme.Apply(this);
    }

    /// <summary>Set before Close when the app exits; otherwise closing only hides the window.</summary>
    public bool Quitting { get; set; }

    /// <summary>Closed by the person: the app keeps running in the tray.</summary>
    public event Action? HiddenToTray;

    // Show, restore, and bring forward.
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        // Toggling Topmost lifts the window above the browser once without pinning it there.
        Topmost = true;
        Activate();
        Topmost = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (Quitting) return;
        e.Cancel = true;
        Hide();
        HiddenToTray?.Invoke();
    }
}
