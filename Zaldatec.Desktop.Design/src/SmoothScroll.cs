using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// Attached to a ScrollViewer, so a wheel notch glides to the new place instead of
/// jumping. Wheel deltas accumulate onto the running glide's target, so fast wheeling
/// scrolls by the sum. The vertical scrollbar fades in on scrolling or hovering and out
/// again after a while without input.
/// </summary>
public static class SmoothScroll
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SmoothScroll),
                                            new PropertyMetadata(false, OnEnabled));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(State), typeof(SmoothScroll));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    private static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only turning it on is handled; setting false later leaves the handlers attached, and
        // setting true twice attaches them twice.
        if (d is not ScrollViewer viewer || e.NewValue is not true)
            return;

        State state = new(viewer);
        viewer.SetValue(StateProperty, state);

        viewer.PreviewMouseWheel += OnWheel;
        viewer.ScrollChanged += OnScrollChanged;

        // a running glide holds the viewer through the rendering hook, so unloading stops it
        viewer.Unloaded += (_, _) =>
        {
            state.Stop();
            // Also stops the idle timer, so no fade fires for an unloaded viewer.
            state.Hide.Stop();
        };

        // the scrollbar fades out after a while without input, unless the cursor is on it
        state.Hide.Tick += (_, _) =>
        {
            state.Hide.Stop();
            // Hovering the bar keeps it up by rearming the timer instead of fading it.
            if (state.Bar is { } bar && bar.IsMouseOver)
                state.Hide.Start();
            else
                Fade(state.Bar, 0, 320);
        };

        viewer.Loaded += (_, _) =>
        {
            // Makes sure the template is applied, so the named scrollbar part can be found on
            // Loaded.
            viewer.ApplyTemplate();
            // Loaded can fire again after the viewer is re-parented; the bar is looked up and
            // wired only once.
            if (state.Bar is not null)
                return;

            state.Bar = viewer.Template?.FindName("PART_VerticalScrollBar", viewer) as ScrollBar;
            if (state.Bar is null)
                return;

            // with animations off the bar simply stays visible
            if (!SystemParameters.ClientAreaAnimation)
                return;

            // The bar starts hidden only when animations are on; otherwise it keeps its own
            // opacity.
            state.Bar.Opacity = 0;
            state.Bar.MouseEnter += (_, _) => Show(state);
            state.Bar.MouseLeave += (_, _) => state.Hide.Start();
        };

        // entering a viewer that can scroll brings the scrollbar in
        viewer.MouseEnter += (_, _) =>
        {
            if (viewer.ScrollableHeight > 0)
                Show(state);
        };
    }

    // fades the bar in over 120 ms and restarts the 1.1 s idle timer
    private static readonly TimeSpan HideAfter = TimeSpan.FromSeconds(1.1);

    private static void Show(State state)
    {
        if (!SystemParameters.ClientAreaAnimation)
            return;

        // Animations off leaves the bar as the template has it and starts no timer.
        Fade(state.Bar, 1, 120);
        state.Hide.Stop();
        state.Hide.Start();
    }

    // animated rather than set, so the opacity holds where the fade ends
    private static void Fade(UIElement? bar, double to, int ms)
    {
        bar?.BeginAnimation(UIElement.OpacityProperty,
                            new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)));
    }

    // any vertical scroll brings the scrollbar in
    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Horizontal-only changes, and those bubbling up from a nested scroller, leave the bar
        // alone.
        if (sender is ScrollViewer viewer && e.OriginalSource == viewer &&
            viewer.GetValue(StateProperty) is State state &&
            e.VerticalChange != 0)
            Show(state);
    }

    // a wheel notch moves the glide's target, onto the running target if a glide is on
    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled ||
            sender is not ScrollViewer viewer ||
            viewer.GetValue(StateProperty) is not State state)
            return;

        // With animations off, nothing to scroll, or an inner scroller under the cursor, the event
        // is left unhandled, so the default scrolling runs.
        if (!SystemParameters.ClientAreaAnimation ||
            viewer.ScrollableHeight <= 0 ||
            InnerScroll(e.OriginalSource as DependencyObject, viewer))
            return;

        e.Handled = true;
        // Chaining onto the running target adds notches up: three quick notches of 120 move 360
        // rather than restarting from the present offset.
        double from = state.Running ? state.Target : viewer.VerticalOffset;
        // Delta / Step * Step in double arithmetic gives back Delta, so a 120 notch moves 120 px;
        // the clamp holds the target in 0..ScrollableHeight.
        state.Target = Math.Clamp(from - e.Delta / Step * Step, 0, viewer.ScrollableHeight);
        state.Start();
    }

    // An inner viewer that can scroll keeps the wheel — the page must not sweep along.
    private static bool InnerScroll(DependencyObject? from, ScrollViewer outer)
    {
        // Walks visual parents and falls back to logical parents for content elements such as text
        // runs, which have no visual parent.
        for (DependencyObject? node = from;
             node is not null && node != outer;
             node = node is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(node)
                 : LogicalTreeHelper.GetParent(node))
        {
            if (node is ScrollViewer inner && inner.ScrollableHeight > 0)
                return true;
        }

        return false;
    }

    // the glide's state: a target the wheel keeps accumulating onto, so a run of small
    // deltas scrolls by their sum instead of restarting the animation
    private sealed class State(ScrollViewer viewer)
    {
        public double Target;
        public double Before;          // the last two positions the viewer was shown at —
        public double? Sent;           // an external scroll (scrollbar, drag) brings the
                                       // glide to a stop rather than fighting it
        public bool Running;
        public TimeSpan Last;
        public ScrollBar? Bar;
        public readonly DispatcherTimer Hide = new() { Interval = HideAfter };
        public readonly ScrollViewer Viewer = viewer;

        // time per frame actually elapsed, capped so a stalled frame never jumps the view
        public void Rendering(object? sender, EventArgs e)
        {
            TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
            // The first frame assumes 1/60 s; later gaps are capped at 50 ms, so a hitch steps at
            // most one 50 ms share.
            double dt = Last == default ? 1.0 / 60 : Math.Min((now - Last).TotalSeconds, 50e-3);
            Last = now;

            // A repeated rendering time (dt 0) skips the frame, since Rendering can fire twice for
            // the same frame.
            if (dt <= 0)
                return;

            double from = Viewer.VerticalOffset;

            // Stops only when the offset differs by more than 2 px from both what was sent and the
            // frame before, so lagging layout is not taken for a user drag.
            if (Sent is { } sent &&
                Math.Abs(from - sent) > 2 && Math.Abs(from - Before) > 2)
            {
                Stop();
                return;
            }

            // the content may have shrunk under a settled target
            Target = Math.Min(Target, Viewer.ScrollableHeight);

            double remaining = Target - from;
            // Within half a pixel, or once hidden, it snaps to the target and stops the glide.
            if (Math.Abs(remaining) < 0.5 || !Viewer.IsVisible)
            {
                Viewer.ScrollToVerticalOffset(Target);
                Stop();
                return;
            }

            // each frame takes an eased share of what is left, so the glide slows into
            // its target
            Before = from;
            // At 60 fps, 1 − e^(−14/60) ≈ 0.21 of what is left is moved each frame; 200 px left
            // moves about 42.
            Sent = from + remaining * (1 - Math.Exp(-dt * Speed));
            Viewer.ScrollToVerticalOffset(Sent.Value);
        }

        // the glide runs on the per-frame rendering hook while it lasts
        public void Start()
        {
            // Start is idempotent, so repeated wheel notches never hook Rendering twice.
            if (Running)
                return;

            Running = true;
            // Clearing Last and Sent makes the first frame use the default dt and skip the
            // external-scroll check.
            Last = default;
            Sent = null;
            CompositionTarget.Rendering += Rendering;
        }

        public void Stop()
        {
            if (!Running)
                return;

            Running = false;
            CompositionTarget.Rendering -= Rendering;
        }
    }

    /// <summary>
    /// Step equals one standard wheel notch of 120; Speed is the easing rate per second.
    /// </summary>
    private const double Step = 120;
    private const double Speed = 14;
}
