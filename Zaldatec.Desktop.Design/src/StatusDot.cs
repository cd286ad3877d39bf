using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace Zaldatec.Desktop.Design.Controls;
/// <summary>A small round status indicator. When <see cref="Pulse"/> is set it renders a soft
/// expanding, fading halo behind the dot; implemented in OnRender (push opacity, draw a larger
/// ellipse in Fill, Pop) so it pulses without any backing element or Effect.</summary>
public sealed class StatusDot : FrameworkElement
{
    /// <summary>
    /// AddOwner reuses the Shape Fill property, so setters and styles written against Shape.Fill
    /// also apply here; AffectsRender redraws the dot when the brush changes.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        System.Windows.Shapes.Shape.FillProperty.AddOwner(typeof(StatusDot),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PulseProperty =
        DependencyProperty.Register(nameof(Pulse), typeof(bool), typeof(StatusDot),
            new PropertyMetadata(false, static (d, _) => ((StatusDot)d).UpdatePulse()));

    // 0..1 phase of the halo animation; AffectsRender so it redraws.
    private static readonly DependencyProperty PhaseProperty =
        DependencyProperty.Register("Phase", typeof(double), typeof(StatusDot),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public bool Pulse { get => (bool)GetValue(PulseProperty); set => SetValue(PulseProperty, value); }

    public StatusDot()
    {
        Width = Height = 14;
        // Pulse can be set before the element is loaded, when UpdatePulse bails out, so it is
        // re-evaluated on Loaded.
        Loaded += (_, _) => UpdatePulse();
        Unloaded += (_, _) => BeginAnimation(PhaseProperty, null);
    }

    private void UpdatePulse()
    {
        // Stops any running halo when pulsing is off, the element is not loaded, or the system
        // animation setting is off; InvalidateVisual repaints, since clearing the animation alone
        // may not.
        if (!Pulse || !IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(PhaseProperty, null);
            InvalidateVisual();
            return;
        }
        var halo = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(2))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // AffectsRender triggers per-frame InvalidateVisual, which is relatively expensive,
        // so cap the halo at 30 fps explicitly instead of the monitor refresh rate.
        Timeline.SetDesiredFrameRate(halo, 30);
        BeginAnimation(PhaseProperty, halo);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        if (Pulse)
        {
            // Phase runs 0 to 1: at t = 0.5 the halo has radius 5 and opacity 0.25; at t = 1
            // radius 7 and opacity 0.
            var t = (double)GetValue(PhaseProperty);
            // Fading, expanding halo drawn behind the dot.
            dc.PushOpacity((1 - t) * 0.5);
            dc.DrawEllipse(Fill, null, center, 3 + 4 * t, 3 + 4 * t);
            dc.Pop();
        }
        dc.DrawEllipse(Fill, null, center, 3, 3);
    }
}
