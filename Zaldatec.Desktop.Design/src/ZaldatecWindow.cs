using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Zaldatec.Desktop.Design.Interop;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// The titlebarless window. Every app window derives from this.
///
/// WindowChrome keeps the native caption dragging and resize borders while the
/// template draws the frame and its own caption buttons:
///
///  - UseAeroCaptionButtons = false, because Aero composites its own
///    minimize/maximize/close glyphs above WPF content.
///  - CornerRadius = 0 leaves the corners to the template.
/// </summary>
[TemplatePart(Name = PartMinimize, Type = typeof(Button))]
[TemplatePart(Name = PartMaximize, Type = typeof(Button))]
[TemplatePart(Name = PartClose, Type = typeof(Button))]
public class ZaldatecWindow : Window
{
    /// <summary>
    /// Template parts are optional: a template without one of these simply has no working button
    /// for it.
    /// </summary>
    private const string PartMinimize = "PART_Minimize";
    private const string PartMaximize = "PART_Maximize";
    private const string PartClose = "PART_Close";

    public static readonly DependencyProperty TitleBarContentProperty =
        DependencyProperty.Register(nameof(TitleBarContent), typeof(object), typeof(ZaldatecWindow));

    /// <summary>
    /// How far the window overflows the monitor on each edge while maximized,
    /// in device-independent units. Zero when not maximized.
    /// </summary>
    public static readonly DependencyProperty FrameInsetProperty =
        DependencyProperty.Register(nameof(FrameInset), typeof(Thickness), typeof(ZaldatecWindow),
            new PropertyMetadata(default(Thickness)));

    /// <summary>
    /// Whether a divider is drawn under the titlebar.
    /// </summary>
    public static readonly DependencyProperty TitleBarDividerProperty =
        DependencyProperty.Register(nameof(TitleBarDivider), typeof(bool), typeof(ZaldatecWindow), new PropertyMetadata(true));

    /// <summary>
    /// Changing the height rebuilds the WindowChrome so the draggable caption area follows it.
    /// </summary>
    public static readonly DependencyProperty TitleBarHeightProperty =
        DependencyProperty.Register(nameof(TitleBarHeight), typeof(double), typeof(ZaldatecWindow),
            new PropertyMetadata(44.0, (d, _) => ((ZaldatecWindow)d).ApplyChrome()));

    public bool TitleBarDivider
    {
        get => (bool)GetValue(TitleBarDividerProperty);
        set => SetValue(TitleBarDividerProperty, value);
    }

    public object? TitleBarContent
    {
        get => GetValue(TitleBarContentProperty);
        set => SetValue(TitleBarContentProperty, value);
    }

    public double TitleBarHeight
    {
        get => (double)GetValue(TitleBarHeightProperty);
        set => SetValue(TitleBarHeightProperty, value);
    }

    public Thickness FrameInset
    {
        get => (Thickness)GetValue(FrameInsetProperty);
        private set => SetValue(FrameInsetProperty, value);
    }

    /// <summary>
    /// Chrome is applied before the style reference so caption dragging works even if the template
    /// never loads.
    /// </summary>
    public ZaldatecWindow()
    {
        ApplyChrome();
        SetResourceReference(StyleProperty, typeof(ZaldatecWindow));

        // State, size, position and DPI can all change the overflow, so each
        // re-measures it.
        StateChanged += (_, _) => MeasureInset();
        SizeChanged += (_, _) => MeasureInset();
        LocationChanged += (_, _) => MeasureInset();
        DpiChanged += (_, _) => MeasureInset();
    }

    /// <summary>
    /// A maximized borderless window extends past the monitor edge; FrameInset lets the template
    /// pad its content back into view.
    /// </summary>
    private void MeasureInset()
    {
        var handle = new WindowInteropHelper(this).Handle;
        (int l, int t, int r, int b) o;
        // Before the native handle exists, or when the monitor lookup returns nothing, the inset
        // is cleared.
        if (WindowState == WindowState.Maximized && handle != 0
            && Monitors.Overflow(handle) is { } maximized)
        {
            o = maximized;
        }
        else
        {
            FrameInset = default;
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        // Overflow comes back in device pixels; dividing by DPI scale gives units, e.g. 12 px at
        // 150% is 8.
        FrameInset = new Thickness(o.l / dpi.DpiScaleX, o.t / dpi.DpiScaleY, o.r / dpi.DpiScaleX, o.b / dpi.DpiScaleY);
    }

    /// <summary>
    /// Reapplies the chrome, e.g. after the window Background is replaced.
    /// </summary>
    public void RefreshChrome() => ApplyChrome();

    /// <summary>
    /// A fresh WindowChrome each time, since the transparency test reads the current Background.
    /// </summary>
    private void ApplyChrome()
    {
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = TitleBarHeight,
            ResizeBorderThickness = new Thickness(6),
            // Glass only when the window actually has a transparent background.
            GlassFrameThickness =
                Background is SolidColorBrush { Color.A: 0 } ? new Thickness(-1) : new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild(PartMinimize) is Button min)
        {
            min.Click += (_, _) => SystemCommands.MinimizeWindow(this);
        }

        if (GetTemplateChild(PartMaximize) is Button max)
        {
            max.Click += (_, _) => ToggleMaximize();
        }

        if (GetTemplateChild(PartClose) is Button close)
        {
            close.Click += (_, _) => SystemCommands.CloseWindow(this);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs after the native window exists, since frame effects need its handle.
        WindowEffects.ApplyZaldatecFrame(this);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // F11, the standard toggle.
        if (e.Key == Key.F11)
        {
            ToggleMaximize();
        }
    }

    private void ToggleMaximize()
    {
        // Windows that cannot resize never maximize, from the button or F11.
        if (ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
        {
            return;
        }

        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
        }
        else
        {
            SystemCommands.MaximizeWindow(this);
        }
    }
}
