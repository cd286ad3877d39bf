/*
 * Code-behind for the admin window, bound to an AdminViewModel. Closing the window hides it unless
 * Quitting is set. When the model's Confirming flag changes, the window restyles the confirmation
 * panel and moves focus into it or back out. Each Toast event fades a toast bar in and then out.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PrivoRix.Windows;
using Zaldatec.Desktop.Design.Controls;

namespace PrivoRix.AdminUi;

public partial class AdminWindow : ZaldatecWindow
{
    /// <summary>
    /// Holds the element that had keyboard focus when the confirmation opened; it is restored and
    /// cleared when the confirmation closes.
    /// </summary>
    private IInputElement? _focusBefore;

    public AdminWindow(AdminViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        SystemTheme.Apply(this);
        WindowEffects.ApplyZaldatecFrame(this);
        // Closing normally only hides the window, so this instance keeps its subscriptions and
        // still receives events while hidden.
        model.Toast += ShowToast;
        model.PropertyChanged += OnModelChanged;
    }

    private AdminViewModel Model => (AdminViewModel)DataContext;
    public bool Quitting { get; set; }

    // Show, restore, and bring forward.
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        // Raising Topmost and then clearing it lifts the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Activate();
        Topmost = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The close goes through only when Quitting is set; otherwise it is cancelled and the
        // window hidden, so BringToFront can show it again.
        if (Quitting) return;
        e.Cancel = true;
        Hide();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AdminViewModel.Confirming)) return;
        if (!Model.Confirming)
        {
            var back = _focusBefore;
            _focusBefore = null;
            // Focus returns only if the saved element is a UIElement that is still visible, and
            // the dispatcher queues it to run after the panel closes.
            if (back is UIElement element && element.IsVisible)
                Dispatcher.BeginInvoke(() => back.Focus());
            return;
        }
        _focusBefore = Keyboard.FocusedElement;
        var danger = Model.ConfirmDanger;
        ConfirmIcon.Background = (Brush)FindResource(danger ? "P.ErrSoft" : "P.AccentSoft");
        ConfirmGlyph.Geometry = (Geometry)FindResource(danger ? "I.Alert" : "I.Info");
        ConfirmGlyph.Foreground = (Brush)FindResource(danger ? "P.Err" : "P.Accent");
        ConfirmOk.Style = (Style)FindResource(danger ? "Button.Danger" : "R.Button.Primary");
        // For a dangerous action the Cancel button gets focus, so pressing Enter does not confirm
        // it; this is deferred until the panel is shown.
        Dispatcher.BeginInvoke(() => (danger ? ConfirmCancel : ConfirmOk).Focus());
    }

    private void ShowToast(string text)
    {
        ToastText.Text = text;
        var animation = new DoubleAnimationUsingKeyFrames();
        // Opacity rises to 1 by 180 ms, holds until 2400 ms and falls to 0 at 2700 ms; a new call
        // replaces the running animation and restarts the timeline.
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2400))));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2700))));
        ToastBar.BeginAnimation(OpacityProperty, animation);
    }
}
