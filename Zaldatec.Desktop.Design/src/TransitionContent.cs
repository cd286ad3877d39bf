using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// A ContentControl that animates newly-set Content with a subtle combined
/// opacity + upward-shift transition on a cubic ease-out curve.
/// </summary>
public sealed class TransitionContent : ContentControl
{
    private static readonly Duration Length = new(TimeSpan.FromMilliseconds(160));
    private static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };
    private readonly TranslateTransform _shift = new();

    public TransitionContent()
    {
        // The transform instance is kept in a field so later transitions animate the same object
        // assigned here.
        RenderTransform = _shift;
        Focusable = false;
    }

    protected override void OnContentChanged(object? oldContent, object? newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        // First assignment is not a transition.
        if (oldContent is null || !SystemParameters.ClientAreaAnimation)
        {
            return;
        }
        // Opacity and the 8 px upward shift share one length and easing so they finish together
        // after 160 ms.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Length) { EasingFunction = Ease });
        _shift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, Length) { EasingFunction = Ease });
    }
}
