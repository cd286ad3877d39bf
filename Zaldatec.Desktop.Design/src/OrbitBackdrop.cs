using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// An animated orbit backdrop: four rings assemble around the centre, pins fade
/// in at 45° steps on the pin ring, and a comet sweeps in and later circles the
/// pin ring, with expanding waves as it arrives.
/// </summary>
public sealed class OrbitBackdrop : FrameworkElement
{
    /// Timeline seconds.
    private static readonly DependencyProperty ClockProperty =
        DependencyProperty.Register(nameof(Clock), typeof(double), typeof(OrbitBackdrop),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // The rings are assembled by 2.4s; the comet's second pass starts at 9s and
    // lasts 3.6s; after that the timeline loops every 14s from the assembled point.
    private const double Assembled = 2.4;
    /// <summary>
    /// Ring is the pin ring radius and Spiral the outer ring, also where the comet starts and waves
    /// end.
    /// </summary>
    private const double ReplayAt = 9, ReplayLength = 3.6, Loop = 14, Ring = 210, Spiral = 270;

    private static readonly double[] Radii = [90, 150, Ring, Spiral];
    private static readonly double[] Pins = [45, 135, 225, 315];

    /// <summary>
    /// Frozen brushes and pens can be shared by every instance and drawn without change tracking.
    /// </summary>
    private static readonly Pen RingPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24)), 1));
    private static readonly Pen AxisPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x18)), 1));
    private static readonly Pen DashPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), 1)
    {
        DashStyle = new DashStyle([1, 3], 0),
    });
    private static readonly Brush Accent = Freeze(new SolidColorBrush(Color.FromRgb(0x8B, 0x7B, 0xFF)));
    private static readonly Brush Pin = Freeze(new SolidColorBrush(Color.FromRgb(0x5E, 0x5E, 0x5E)));

    private static T Freeze<T>(T item) where T : Freezable
    {
        item.Freeze();
        return item;
    }

    public OrbitBackdrop()
    {
        IsHitTestVisible = false;
        IsVisibleChanged += (_, _) => Update();
        Loaded += (_, _) => Update();
        // Stopping on unload releases the clock; Loaded restarts it from zero.
        Unloaded += (_, _) => BeginAnimation(ClockProperty, null);
    }

    /// Drives Clock at 60Hz while the backdrop is visible, loaded and client
    /// area animation is enabled, and stops it otherwise.
    private void Update()
    {
        if (!IsVisible || !IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(ClockProperty, null);
            InvalidateVisual();
            return;
        }

        // A time-based animation rather than a polling timer. 100,000 seconds is
        // over a day; the modulo in OnRender handles the loop cycles.
        // DesiredFrameRate caps it at 60Hz.
        var animation = new DoubleAnimation(0, 100_000, TimeSpan.FromSeconds(100_000));
        Timeline.SetDesiredFrameRate(animation, 60);
        BeginAnimation(ClockProperty, animation);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var scale = Math.Min(ActualWidth, ActualHeight) / 600;
        if (scale <= 0)
        {
            return;
        }
        // Without animation the assembled frame is drawn still.
        var animated = IsVisible && SystemParameters.ClientAreaAnimation;
        var c = (double)GetValue(ClockProperty);
        // The first cycle plays from zero; later ones restart at Assembled, e.g. c = 20 gives 2.4
        // + 3.6 = 6.
        var t = !animated ? Assembled : c < Assembled + Loop ? c : Assembled + (c - Assembled) % Loop;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);

        dc.PushTransform(new TranslateTransform(centre.X, centre.Y));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // Axes fade in over the first 0.9s.
        dc.PushOpacity(Ease(t / 0.9));
        dc.DrawLine(AxisPen, new Point(-290, 0), new Point(290, 0));
        dc.DrawLine(AxisPen, new Point(0, -290), new Point(0, 290));
        dc.Pop();

        for (var i = 0; i < Radii.Length; i++)
        {
            // Each ring starts 0.14s after the previous one and grows from 86% to full radius.
            var p = Ease((t - 0.1 - i * 0.14) / 0.9);
            var r = Radii[i] * (0.86 + 0.14 * p);
            dc.PushOpacity(p);
            if (i == 1)
            {
                // The dashed ring drifts clockwise at 2.6°/s.
                dc.PushTransform(new RotateTransform(c * 2.6));
                dc.DrawEllipse(null, DashPen, new Point(), r, r);
                dc.Pop();
            }
            else
            {
                dc.DrawEllipse(null, RingPen, new Point(), r, r);
            }
            dc.Pop();
        }

        var held = t - ReplayAt;
        for (var i = 0; i < Pins.Length; i++)
        {
            var p = Polar(Pins[i], Ring);
            // Pins fade in one after another from 1.7s, 0.09s apart.
            var fade = Ease((t - 1.7 - i * 0.09) / 0.4);
            // Each pin glows as the comet passes it on the second pass: 0.6s in, then every
            // 0.5s, a quarter-turn at 180°/s.
            var glow = Glow(held - (0.6 + i * 0.5));
            dc.PushOpacity(fade);
            if (glow > 0.01)
            {
                dc.PushOpacity(1 - glow * 0.4);
                dc.DrawEllipse(null, new Pen(Accent, 1), p, 10 + 16 * glow, 10 + 16 * glow);
                dc.Pop();
            }
            dc.DrawEllipse(glow > 0.2 ? Accent : Pin, null, p, 3.5 + 3 * glow, 3.5 + 3 * glow);
            dc.Pop();
        }

        // Drawn oldest first so the head ends on top; nine trailing copies, 22ms apart, shrink and
        // fade.
        for (var i = 9; i >= 0; i--)
        {
            var p = DotAt(t - i * 0.022);
            if (p is not { } point)
            {
                continue;
            }
            var a = 1 - i / 10.0;
            dc.PushOpacity(i == 0 ? 1 : a * 0.35);
            dc.DrawEllipse(Accent, null, point, 3 + 4.5 * a, 3 + 4.5 * a);
            dc.Pop();
        }

        // Two waves mark the first arrival at 1.9s and two more the end of the second pass.
        Wave(dc, t - 1.9, 1);
        Wave(dc, t - 2.1, 0.5);
        Wave(dc, held - ReplayLength, 1);
        Wave(dc, held - ReplayLength - 0.2, 0.5);
        dc.Pop();
        dc.Pop();
    }

    /// The comet's head: spirals in while the rings assemble, then on the second
    /// pass moves out to the pin ring, circles it once and spirals back in.
    private static Point? DotAt(double t)
    {
        // First pass: two turns inward from the top over 1.5s, reaching the centre at 1.9s.
        if (t is > 0.4 and < 1.9)
        {
            var p = Ease((t - 0.4) / 1.5);
            return Polar(-90 + 720 * p, Spiral * (1 - p));
        }
        var held = t - ReplayAt;
        if (held is <= 0 or >= ReplayLength)
        {
            return null;
        }
        if (held < 0.6)
        {
            var p = Ease(held / 0.6);
            return Polar(p * 45, Ring * p);
        }
        if (held < 2.6)
        {
            // One full circle of the pin ring in 2s, starting and ending at 45°.
            return Polar(45 + (held - 0.6) / 2 * 360, Ring);
        }
        // The last second spirals back in with one more turn, ending at the centre at 3.6s.
        var q = Ease((held - 2.6) / 1);
        return Polar(45 + 360 * q, Ring * (1 - q));
    }

    /// An expanding ring that fades as it grows.
    private static void Wave(DrawingContext dc, double t, double strength)
    {
        if (t is <= 0 or >= 1.1)
        {
            return;
        }
        var p = Ease(t / 1.1);
        dc.PushOpacity((1 - p) * 0.9 * strength);
        dc.DrawEllipse(null, new Pen(Accent, 1.2), new Point(), 20 + Spiral * p, 20 + Spiral * p);
        dc.Pop();
    }

    private static Point Polar(double degrees, double radius)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(Math.Cos(radians) * radius, Math.Sin(radians) * radius);
    }

    /// <summary>
    /// Cubic ease-out; input is clamped, so times before the start give 0 and after the end give 1.
    /// </summary>
    private static double Ease(double x)
    {
        var p = Math.Clamp(x, 0, 1);
        return 1 - Math.Pow(1 - p, 3);
    }

    /// <summary>
    /// Asymmetric bell peaking at 1 when t is 0: rises within about 0.1s and decays over about
    /// 0.3s, zero outside -0.1 to 0.8.
    /// </summary>
    private static double Glow(double t) =>
        t is >= -0.1 and <= 0.8 ? Math.Exp(-Math.Pow(t < 0 ? t / 0.06 : t / 0.3, 2)) : 0;
}
