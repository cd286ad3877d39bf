/*
 * Draws a small line chart from a list of doubles, with no state beyond its dependency properties
 * and one shared pen. When the list raises change notifications, each change only invalidates the
 * visual, and OnRender rebuilds everything from the current values. In one pass over the values it
 * builds two geometries: an open polyline for the stroke and a closed polygon down to the bottom
 * edge for the gradient fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// A mini line chart: up to <see cref="Capacity"/> values, right-aligned, stroked over a
/// faint gradient fill that fades out toward the bottom.
///
/// Set <see cref="Values"/> to any read-only list of doubles; a list that raises
/// collection-change notifications redraws the chart as it changes.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double>), typeof(Sparkline),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender, OnValuesChanged));

    public static readonly DependencyProperty MaxProperty =
        DependencyProperty.Register(nameof(Max), typeof(double), typeof(Sparkline),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CapacityProperty =
        DependencyProperty.Register(nameof(Capacity), typeof(int), typeof(Sparkline),
            new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGuidesProperty =
        DependencyProperty.Register(nameof(ShowGuides), typeof(bool), typeof(Sparkline),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Frozen once and shared by every instance; the dash pattern is 2 on and 3 off, in multiples
    /// of the pen's 1-unit width.
    /// </summary>
    private static readonly Pen GuidePen = Freeze(new Pen(
        new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F)), 1.0) { DashStyle = new DashStyle([2, 3], 0) });

    public IReadOnlyList<double>? Values { get => (IReadOnlyList<double>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public double Max { get => (double)GetValue(MaxProperty); set => SetValue(MaxProperty, value); }
    public int Capacity { get => (int)GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public bool ShowGuides { get => (bool)GetValue(ShowGuidesProperty); set => SetValue(ShowGuidesProperty, value); }

    // an observable series changed in place redraws the chart
    private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        Sparkline s = (Sparkline)d;
        if (e.OldValue is INotifyCollectionChanged oldSeries)
            CollectionChangedEventManager.RemoveHandler(oldSeries, s.OnCollectionChanged);
        // Unhooks the old series before hooking the new one, so a replaced list no longer redraws
        // this chart; the weak hook lets a list that outlives the chart not keep it alive.
        if (e.NewValue is INotifyCollectionChanged newSeries)
            CollectionChangedEventManager.AddHandler(newSeries, s.OnCollectionChanged);
    }

    /// <summary>
    /// Every kind of change, whether add, remove, replace or reset, redraws the whole chart.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // A transparent background makes the whole area hit-testable, even where no line is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        if (ShowGuides)
        {
            foreach (double f in new[] { 0.25, 0.5, 0.75 })
            {
                // Rounding and adding 0.5 puts the 1-pixel line on a pixel center so it stays
                // crisp: with h = 40 and f = 0.25, y = 10.5.
                double y = Math.Round(h * f) + 0.5;
                dc.DrawLine(GuidePen, new Point(0, y), new Point(w, y));
            }
        }

        IReadOnlyList<double>? values = Values;
        // Two points are the fewest that form a line; the guides above are drawn even when the
        // chart itself is empty.
        if (values is null || values.Count < 2 || w <= 0 || h <= 0)
            return;

        // A Max of zero or less falls back to the largest value, floored at 1: with values {0.2,
        // 0.5}, max is 1.
        double max = Max > 0 ? Max : Math.Max(1, values.Max());
        // Capacity slots span the full width: with w = 118 and Capacity = 60, step = 2. A Capacity
        // of 1 or less gives a step of w.
        double step = w / Math.Max(1, Capacity - 1);
        // The newest value sits at the right edge. With w = 118, step = 2 and 10 values, x0 = 100.
        // With more values than Capacity, x0 goes negative.
        double x0 = w - step * (values.Count - 1);
        const double pad = 1.5;

        StreamGeometry stroke = new(), fill = new();
        using (StreamGeometryContext sc = stroke.Open())
        using (StreamGeometryContext fc = fill.Open())
        {
            for (int i = 0; i < values.Count; i++)
            {
                double v = Math.Clamp(values[i] / max, 0, 1);
                // Values are clamped to 0..1 and y is inverted. The pad keeps the 1.5-wide stroke
                // inside the bounds: v = 1 gives y = 1.5, and v = 0 gives y = h − 1.5.
                Point p = new(x0 + i * step, pad + (h - 2 * pad) * (1 - v));

                if (i == 0)
                {
                    sc.BeginFigure(p, false, false);
                    // The fill begins at the bottom, directly below the first point. Its segments
                    // are unstroked because the fill is drawn with no pen.
                    fc.BeginFigure(new Point(p.X, h), true, true);
                    fc.LineTo(p, false, false);
                }
                else
                {
                    sc.LineTo(p, isStroked: true, isSmoothJoin: true);
                    fc.LineTo(p, false, false);
                }
            }

            // The fill drops from the last point, which sits at x = w, to the bottom-right corner,
            // and the closed figure returns to its start.
            fc.LineTo(new Point(w, h), false, false);
        }

        stroke.Freeze();
        fill.Freeze();

        // the stroke's color at about 15% opacity, fading out toward the bottom edge
        Color color = (Stroke as SolidColorBrush)?.Color ?? Colors.White;
        LinearGradientBrush wash = new(
            Color.FromArgb(0x26, color.R, color.G, color.B),
            Color.FromArgb(0x00, color.R, color.G, color.B), 90);
        wash.Freeze();

        dc.DrawGeometry(wash, null, fill);
        // The stroke is drawn after the fill so the line sits on top of the wash.
        dc.DrawGeometry(null, new Pen(Stroke, 1.5) { LineJoin = PenLineJoin.Round }, stroke);
    }

    /// <summary>
    /// Returns the same object, so a frozen value can be used inline in a static initializer.
    /// </summary>
    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
