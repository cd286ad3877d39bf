/*
 * Draws one Geometry, authored on a 24-unit grid, scaled uniformly to the element's smaller side
 * and centred. It is either filled with Foreground or stroked with a round-capped pen. Every
 * property is registered with AffectsRender, so changing any of them reruns OnRender.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zaldatec.Desktop.Design.Controls;

public sealed class Icon : FrameworkElement
{
    public Geometry? Geometry
    {
        get => (Geometry?)GetValue(GeometryProperty);
        set => SetValue(GeometryProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public static readonly DependencyProperty GeometryProperty =
        DependencyProperty.Register(nameof(Geometry), typeof(Geometry), typeof(Icon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shares TextElement's Foreground and inherits, so a foreground set on an enclosing control
    /// reaches the icon unless set locally; white otherwise.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender |
                                                          FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Measured in grid units, so it scales with the icon: 1.75 at scale 2 strokes 3.5 pixels wide.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(1.75, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(Icon),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override void OnRender(DrawingContext dc)
    {
        // Only width is checked; zero height still reaches the drawing code with a scale of 0.
        if (Geometry is null || ActualWidth <= 0)
        {
            return;
        }

        // The geometry is drawn on a 24x24 grid and scaled to fit the element.
        var scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        // Round caps and joins suit open outline paths; the pen is built each render and used only
        // when not Filled.
        var pen = new Pen(Foreground, StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };

        // Translate is pushed before scale so the offset stays in element pixels; for 40x32, scale
        // is 32/24 and the 32-unit square shifts by (4, 0).
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        if (Filled)
        {
            dc.DrawGeometry(Foreground, null, Geometry);
        }
        else
        {
            dc.DrawGeometry(null, pen, Geometry);
        }

        // Two pops match the two pushes, undoing scale then translate.
        dc.Pop();
        dc.Pop();
    }
}
