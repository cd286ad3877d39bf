using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// A partial-arc ring with a marker dot, drawn on a 32-unit grid and scaled to fit.
/// While spinning, the arc is dimmed and the dot circles it once every 1.1 s, eased;
/// with the system's client-area animation turned off it stays still.
/// </summary>
public sealed class OrbitMark : FrameworkElement
{
    /// <summary>
    /// Changing Spinning starts or stops the animation at once; no render flag is needed, since the
    /// animated angle itself redraws.
    /// </summary>
    public static readonly DependencyProperty SpinningProperty =
        DependencyProperty.Register(nameof(Spinning), typeof(bool), typeof(OrbitMark),
                                    new PropertyMetadata(false, (d, _) => ((OrbitMark)d).UpdateSpin()));

    public static readonly DependencyProperty RingBrushProperty =
        DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(OrbitMark),
                                    new FrameworkPropertyMetadata(Brushes.White,
                                                                  FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DotBrushProperty =
        DependencyProperty.Register(nameof(DotBrush), typeof(Brush), typeof(OrbitMark),
                                    new FrameworkPropertyMetadata(Brushes.White,
                                                                  FrameworkPropertyMetadataOptions.AffectsRender));

    // the spin's own angle — drawn and animated, not an element transform, so the
    // rotation leaves the layout bounds alone and nothing re-arranges every frame
    private static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register("Angle", typeof(double), typeof(OrbitMark),
                                    new FrameworkPropertyMetadata(0.0,
                                                                  FrameworkPropertyMetadataOptions.AffectsRender));

    // the three-quarter arc: centered (15,17), r 10.625
    private static readonly Geometry Arc = Geometry.Parse(
        "M 24.735 12.744 A 10.625 10.625 0 1 1 19.256 7.265");

    public bool Spinning { get => (bool)GetValue(SpinningProperty); set => SetValue(SpinningProperty, value); }
    public Brush RingBrush { get => (Brush)GetValue(RingBrushProperty); set => SetValue(RingBrushProperty, value); }
    public Brush DotBrush { get => (Brush)GetValue(DotBrushProperty); set => SetValue(DotBrushProperty, value); }

    public OrbitMark()
    {
        Loaded += (_, _) => UpdateSpin();
        // Clears the animation on unload; UpdateSpin on the next Loaded starts it again if the
        // mark still spins.
        Unloaded += (_, _) => BeginAnimation(AngleProperty, null);
    }

    // one eased full turn every 1.1 s, repeated for as long as the mark spins
    private void UpdateSpin()
    {
        // Not loaded, not spinning, or animations off all remove the animation, so the angle falls
        // back to its base value of 0.
        if (!Spinning || !IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(AngleProperty, null);
            return;
        }

        // A single keyframe from the base 0 to 360; each repeat restarts at 0, which looks the
        // same as 360, so the turn seems seamless.
        DoubleAnimationUsingKeyFrames angle = new() { RepeatBehavior = RepeatBehavior.Forever };
        angle.KeyFrames.Add(new SplineDoubleKeyFrame(360,
                                        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.1)),
                                        new KeySpline(0.2, 0.8, 0.2, 1)));

        // Caps the frame rate at 60 for a small mark, whatever the display rate is.
        Timeline.SetDesiredFrameRate(angle, 60);
        BeginAnimation(AngleProperty, angle);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Fits the 32-unit grid into the smaller side and centers it; a 64×48 element gives scale
        // 1.5 and a horizontal offset of 8.
        double scale = Math.Min(ActualWidth, ActualHeight) / 32;
        // A zero-sized element draws nothing; this also returns before any push, so the pops below
        // always match.
        if (scale <= 0) return;

        dc.PushTransform(new TranslateTransform((ActualWidth - 32 * scale) / 2,
                                                (ActualHeight - 32 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));

        if (Spinning)
        {
            // the arc dimmed under the orbiting dot
            dc.PushOpacity(0.25);
            dc.DrawGeometry(null, new Pen(RingBrush, 3.75), Arc);
            dc.Pop();

            // Turns the dot about the arc's center (15,17), so the dot stays on the ring at any
            // angle.
            dc.PushTransform(new RotateTransform((double)GetValue(AngleProperty), 15, 17));
            dc.DrawEllipse(DotBrush, null, new Point(25, 7), 3.25, 3.25);
            dc.Pop();
        }
        else
        {
            dc.DrawGeometry(null, new Pen(RingBrush, 3.75), Arc);
            dc.DrawEllipse(DotBrush, null, new Point(25, 7), 3.25, 3.25);
        }

        // Pops the scale, then the translate, in reverse of the order they were pushed.
        dc.Pop();
        dc.Pop();
    }
}
