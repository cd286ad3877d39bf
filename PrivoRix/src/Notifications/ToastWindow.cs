using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Zaldatec.Desktop.Design.Controls;
namespace PrivoRix.Notifications;

/// <summary>
/// Win32 interop for the window styles.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// A negative index selects the extended style, not a window-data slot.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// Together with the tool-window style, this keeps the toast out of the taskbar and stops it
    /// from taking focus.
    /// </summary>
    public const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// These 32-bit calls hold only the style bits; the W entry points are named explicitly.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    public static extern int SetWindowLong(nint hwnd, int index, int value);
}

/// <summary>
/// The kind of event a notification announces.
/// </summary>
public enum ToastKind
{
    Info,
    Success,
    Problem,
    Review,
}

/// <summary>A button on a toast; the primary one stands out.</summary>
public sealed record ToastAction(string Label, Action Run, bool Primary);

/// <summary>
/// Um aviso no canto da tela, acima da bandeja: por cima de tudo, sem roubar o foco nem aparecer na
/// barra de tarefas, e fecha sozinho depois de alguns segundos.
/// </summary>
internal sealed class ToastWindow : Window
{
    private static readonly TimeSpan Life = TimeSpan.FromSeconds(8);

    public ToastWindow(string title, string text, ToastKind kind, Action? onClick, string? imageUrl,
        IReadOnlyList<ToastAction>? actions)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        PrivoRix.Windows.SystemTheme.Apply(this);
        SetResourceReference(BackgroundProperty, "P.Raised");
        SetResourceReference(ForegroundProperty, "P.Text");
        SetResourceReference(BorderBrushProperty, kind switch
        {
            ToastKind.Success => "P.Ok",
            ToastKind.Problem => "P.Err",
            _ => "P.Accent",
        });
        BorderThickness = new Thickness(1);

        var body = new DockPanel { Margin = new Thickness(14) };
        if (imageUrl is not null)
        {
            var image = new Image { Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            RemoteImage.SetDecodeWidth(image, 80);
            RemoteImage.SetUrl(image, imageUrl);
            DockPanel.SetDock(image, Dock.Left);
            body.Children.Add(image);
        }
        var lines = new StackPanel();
        lines.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var detail = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "P.Muted");
        lines.Children.Add(detail);
        if (actions is { Count: > 0 })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            foreach (var action in actions)
            {
                var button = new Button { Content = action.Label, Margin = new Thickness(0, 0, 8, 0) };
                if (action.Primary) button.SetResourceReference(StyleProperty, "R.Button.Primary");
                // A button handles its own mouse-up, so it never also counts as a click on the toast.
                button.Click += (_, _) =>
                {
                    Close();
                    action.Run();
                };
                row.Children.Add(button);
            }
            lines.Children.Add(row);
        }
        body.Children.Add(lines);
        Content = body;

        if (onClick is not null)
        {
            Cursor = Cursors.Hand;
            MouseLeftButtonUp += (_, _) =>
            {
                Close();
                onClick();
            };
        }
        var timer = new DispatcherTimer { Interval = Life };
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // A tool window that never activates: out of the taskbar and Alt+Tab, and the focus stays
        // where the person was typing.
        var handle = new WindowInteropHelper(this).Handle;
        NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE,
            NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);
    }
}
