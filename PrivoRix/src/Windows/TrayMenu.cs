using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PrivoRix.Popups;

namespace PrivoRix.Windows;

/// <summary>
/// O menu da bandeja: uma janelinha sem borda junto ao relógio, montada a partir do
/// <see cref="TrayMenuState"/>. Fecha ao perder o foco, e cada item fecha o menu antes de agir.
/// </summary>
public sealed class TrayMenu : Window
{
    /// <summary>
    /// Set once closing starts and never reset, so neither Deactivated nor an item calls Close
    /// again on a window that is already closing.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// The state is read only here, so the menu shows a snapshot; a change needs a new menu.
    /// </summary>
    public TrayMenu(TrayMenuState state, Action panel, Action verify, Action toggleAutoStart, Action update, Action quit)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 260;
        SystemTheme.Apply(this);
        // These are resource references, not fixed brushes, so the colours follow whatever the
        // theme puts under these keys.
        SetResourceReference(BackgroundProperty, "P.Raised");
        SetResourceReference(ForegroundProperty, "P.Text");
        SetResourceReference(BorderBrushProperty, "P.Line");
        BorderThickness = new Thickness(1);

        var items = new StackPanel { Margin = new Thickness(6) };
        items.Children.Add(Text($"PrivoRix {state.Version}", bold: true));
        items.Children.Add(Text(state.Account));
        // With no reviews the line is left out; exactly one takes the singular text.
        if (state.Reviews > 0)
            items.Children.Add(Text(state.Reviews == 1 ? "1 caso em revisão" : $"{state.Reviews} casos em revisão"));
        items.Children.Add(new Separator());
        items.Children.Add(Item("Abrir o painel", panel));
        items.Children.Add(Item("Confirmar este computador", verify));
        var autoStart = new CheckBox { Content = "Iniciar com o Windows", IsChecked = state.AutoStart, Margin = new Thickness(8, 6, 8, 6) };
        autoStart.SetResourceReference(ForegroundProperty, "P.Text");
        // Click, not Checked, so setting IsChecked above does not run the toggle; only a user's
        // click does.
        autoStart.Click += (_, _) => Run(toggleAutoStart);
        items.Children.Add(autoStart);
        var updateItem = Item(state.UpdateTitle, update, state.UpdateDetail);
        // An update that is ready stays clickable even when updates are otherwise off.
        updateItem.IsEnabled = state.UpdateReady || state.UpdateEnabled;
        items.Children.Add(updateItem);
        items.Children.Add(new Separator());
        items.Children.Add(Item("Sair", quit));
        Content = items;

        // Once measured, it sits at the bottom right of the work area, by the tray.
        Loaded += (_, _) =>
        {
            // The work area leaves out the taskbar. ActualWidth and ActualHeight are zero until
            // layout, which is why this waits for Loaded.
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 8;
            Top = area.Bottom - ActualHeight - 8;
            // The menu must become active before it can lose activation, which is what closes it.
            Activate();
        };
        // Deactivated also fires while the window closes, and the flag stops a second Close.
        Deactivated += (_, _) => { if (!_closing) Close(); };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _closing = true;
        base.OnClosing(e);
    }

    private void Run(Action action)
    {
        // The menu closes before the action runs, so a window the action opens is not covered by a
        // Topmost menu. The action still runs when closing had already begun.
        if (!_closing) Close();
        action();
    }

    private static TextBlock Text(string text, bool bold = false) => new()
    {
        Text = text,
        Margin = new Thickness(8, 4, 8, 4),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
    };

    /// <summary>
    /// A null or empty detail gives a one-line item.
    /// </summary>
    private Button Item(string title, Action action, string? detail = null)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title });
        if (!string.IsNullOrEmpty(detail))
        {
            var hint = new TextBlock { Text = detail, FontSize = 11 };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "P.Muted");
            content.Children.Add(hint);
        }
        var button = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6, 8, 6),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        button.SetResourceReference(ForegroundProperty, "P.Text");
        button.Click += (_, _) => Run(action);
        return button;
    }
}
