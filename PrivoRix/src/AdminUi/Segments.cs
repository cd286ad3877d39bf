using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PrivoRix.AdminUi;

/// <summary>
/// One indicator behind a segmented row of <see cref="RadioButton"/>s,
/// instead of each tab shipping its own. Selecting a tab slides the
/// indicator behind it; a filter that reloads can turn on a small dot at
/// its own pace.
///
/// This is a span, not a <see cref="ControlTemplate"/>: each content
/// control still owns its markup, and the pill is measured from the live
/// button and translated rather than animated from a guessed width.
///
/// Attached properties that reach into their siblings are normally a
/// smell. The reach here is deliberate: the panel already owns the
/// exclusive checked state, so the pill reads that instead of keeping a
/// second copy that has to agree with it.
/// </summary>
public static class Segments
{
    // Brand curve, spelled out here so every move in this row uses the
    // same easing.
    private static readonly KeySpline Brand = new(0.2, 0.8, 0.2, 1);
    private static readonly Duration Move = new(TimeSpan.FromMilliseconds(380));

    public static readonly DependencyProperty SlideProperty =
        DependencyProperty.RegisterAttached(
            "Slide", typeof(bool), typeof(Segments),
            new PropertyMetadata(false, OnSlideChanged));

    public static readonly DependencyProperty BusyProperty =
        DependencyProperty.RegisterAttached(
            "Busy", typeof(bool), typeof(Segments),
            new PropertyMetadata(false, OnBusyChanged));

    /// <summary>
    /// This holds the Slider that belongs to one Border. It stays private, so the only way to
    /// attach a Slider is through Slide.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State", typeof(Slider), typeof(Segments), new PropertyMetadata(null));

    public static bool GetSlide(DependencyObject d) => (bool)d.GetValue(SlideProperty);
    public static void SetSlide(DependencyObject d, bool value) => d.SetValue(SlideProperty, value);
    public static bool GetBusy(DependencyObject d) => (bool)d.GetValue(BusyProperty);
    public static void SetBusy(DependencyObject d, bool value) => d.SetValue(BusyProperty, value);

    private static void OnSlideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting Slide back to false is ignored. A Slider that is already built stays in place.
        if (d is not Border border || e.NewValue is not true) return;

        // A UserControl in a Window's resources instantiates before the
        // Window is loaded. Any sibling measuring ActualWidth there gets
        // zero for good — this one waits for a visual tree.
        border.Loaded += (_, _) =>
        {
            // Loaded fires again each time the span re-enters the tree. This check stops the panel
            // from being wrapped a second time.
            if (border.GetValue(StateProperty) is not null) return;
            if (border.Child is not Panel panel) return;

            border.SetValue(StateProperty, new Slider(border, panel));
        };
    }

    private static void OnBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // If Busy changes before the Slider exists, the change is dropped here. The constructor
        // reads Busy itself when the Slider is built.
        if (d.GetValue(StateProperty) is not Slider slider) return;
        slider.SetBusy(e.NewValue is true);
    }

    private sealed class Slider
    {
        private readonly Border _pill;
        private readonly Ellipse _dot;
        private readonly Grid _host = new();
        private readonly Panel _panel;
        private RadioButton? _current;
        private bool _busy;

        public Slider(Border border, Panel panel)
        {
            _panel = panel;

            _dot = new Ellipse
            {
                Width = 4,
                Height = 4,
                Fill = (Brush)border.FindResource("P.Accent"),
                Opacity = 0,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 1)
            };

            // One width and one position move together, on the same
            // duration and curve, so the outline cannot be seen detached
            // from whatever it wraps — the reason for this being one
            // object at all.
            _pill = new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Opacity = 0,
                Child = new Grid { Children = { _dot } },
                RenderTransform = new TranslateTransform()
            };

            // Inside the span, behind the content, and never taking a hit:
            // the pill is translated over rows the panel has laid out, and
            // without IsHitTestVisible off a click on a selected tab would
            // land on the Border that was just animated there, not the
            // RadioButton underneath.
            border.Child = null;
            // The Canvas goes in before the panel, so the pill draws underneath the tabs. Its
            // left-aligned, absolutely placed children also take no part in the panel's layout.
            _host.Children.Add(new Canvas { IsHitTestVisible = false, Children = { _pill } });
            _host.Children.Add(panel);
            border.Child = _host;

            foreach (var rb in panel.Children.OfType<RadioButton>())
            {
                rb.Checked += (_, _) => MoveTo(rb, animate: true);
                // A tab renaming itself is invisible to the panel: Checked
                // fired once, at whatever width the tab had then. Without
                // this the pill kept that width and stopped short of the
                // tab's new edge.
                rb.SizeChanged += (_, _) => Remeasure();
            }
            _host.SizeChanged += (_, _) => Remeasure();
            // Unloaded stops the orbit, so a row that is shown again while still busy has to start
            // the orbit afresh.
            _host.Loaded += (_, _) => { if (_busy) Orbit(); };
            _host.Unloaded += (_, _) => StopOrbit();

            // First placement does not animate: the row is revealed next
            // frame, and a pill flying in across it would have nothing to
            // do with why the window opened.
            var first = panel.Children.OfType<RadioButton>()
                .FirstOrDefault(r => r.IsChecked == true);
            if (first is not null)
                _host.Dispatcher.BeginInvoke(
                    () => MoveTo(first, animate: false), DispatcherPriority.Loaded);

            // This picks up a Busy value that was set before the span had loaded.
            SetBusy(GetBusy(border));
        }

        private void Remeasure()
        {
            if (_current is { } rb)
                _host.Dispatcher.BeginInvoke(
                    () => MoveTo(rb, animate: false), DispatcherPriority.Loaded);
        }

        private void MoveTo(RadioButton rb, bool animate)
        {
            // Measuring a button that has never rendered gives zero, and
            // animating the pill to it is how tabs end up with none.
            if (!rb.IsLoaded || rb.ActualWidth == 0) return;

            _current = rb;

            var p = rb.TranslatePoint(new Point(0, 0), _host);
            // If the pill is still hidden, this is its first placement. A zero duration puts it in
            // place at once instead of sliding in from zero.
            var length = animate && _pill.Opacity > 0 && SystemParameters.ClientAreaAnimation
                ? Move
                : new Duration(TimeSpan.Zero);

            // Setting Opacity to 1 here means every later move animates.
            _pill.Opacity = 1;
            _pill.Height = rb.ActualHeight;
            Canvas.SetTop(_pill, p.Y);

            ((TranslateTransform)_pill.RenderTransform)
                .BeginAnimation(TranslateTransform.XProperty, To(p.X, length));
            // Both animations share the same duration and curve, so the width and the X position
            // arrive together.
            _pill.BeginAnimation(FrameworkElement.WidthProperty, To(rb.ActualWidth, length));

            // The dot follows the thumb instead of waiting where the last
            // orbit was left.
            if (_busy) Orbit();
        }

        public void SetBusy(bool busy)
        {
            _busy = busy;
            if (busy) Orbit();
            else StopOrbit();
        }

        private void StopOrbit()
        {
            // If animations are off or the host is gone, a fade would either be skipped or never
            // complete. The dot is reset immediately instead.
            if (!SystemParameters.ClientAreaAnimation || !_host.IsLoaded)
            {
                // Clear the orbit's transform rather than only its opacity,
                // or a dot whose animations are turned off holds the last
                // one's mid-state.
                _dot.BeginAnimation(UIElement.OpacityProperty, null);
                _dot.Opacity = 0;
                (_dot.RenderTransform as TranslateTransform)
                    ?.BeginAnimation(TranslateTransform.XProperty, null);
                return;
            }

            // The fade goes from the current opacity to 0 over 160 ms.
            var a = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(160)));
            a.Completed += (_, _) =>
            {
                // Orbit may have restarted while the fade ran. In that case the new orbit's
                // transform is left alone.
                if (!_busy)
                    (_dot.RenderTransform as TranslateTransform)
                        ?.BeginAnimation(TranslateTransform.XProperty, null);
            };
            _dot.BeginAnimation(UIElement.OpacityProperty, a);
        }

        private void Orbit()
        {
            var w = _current?.ActualWidth ?? 0;
            // The dot travels from 8 to w - 12, so it needs room to move. With an 80 px tab it
            // sweeps 8 to 68, and its 4 px body ends 8 px short of the right edge.
            if (w < 16) return;

            // Each orbit gets a fresh transform. The previous loop is dropped along with the old
            // transform rather than being re-targeted.
            var t = new TranslateTransform();
            _dot.RenderTransform = t;

            if (!SystemParameters.ClientAreaAnimation)
            {
                _dot.BeginAnimation(UIElement.OpacityProperty, null);
                _dot.Opacity = 1;
                t.X = w / 2 - 2;   // centre the 4px dot
                return;
            }

            // The fade-in starts from wherever the opacity is, so an orbit that restarts mid-fade
            // does not blink.
            _dot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(120))));

            // Out and back rather than a single lap: both ends are this
            // tab, so the loop has no seam and needs no cross-object
            // alignment. The first stop clears the left corner radius.
            var k = new DoubleAnimationUsingKeyFrames
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            // A discrete frame at zero snaps the dot to the start. Without it, the first lap would
            // sweep in from wherever the last orbit left the dot.
            k.KeyFrames.Add(new DiscreteDoubleKeyFrame(8, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Each leg takes 1100 ms, and AutoReverse runs it back on the same curve, so one full
            // back-and-forth takes 2.2 s.
            k.KeyFrames.Add(new SplineDoubleKeyFrame(w - 12,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1100)), Brand));
            t.BeginAnimation(TranslateTransform.XProperty, k);
        }

        private static DoubleAnimationUsingKeyFrames To(double value, Duration length)
        {
            var a = new DoubleAnimationUsingKeyFrames
            {
                // Held where it lands.
                FillBehavior = FillBehavior.HoldEnd
            };
            // With a zero-length duration, the single keyframe applies on the first tick, which is
            // how the non-animated placements land.
            a.KeyFrames.Add(new SplineDoubleKeyFrame(value, KeyTime.FromTimeSpan(length.TimeSpan), Brand));
            return a;
        }
    }
}
