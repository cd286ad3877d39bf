using System.Windows;
using System.Windows.Controls;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// A page header: a caption label, a title and a description, then the page's own
/// content; the look lives in the control's template.
/// </summary>
public sealed class PageHeader : ContentControl
{
    /// <summary>
    /// Plain string properties with no render flags; the template binds to them and redraws on its
    /// own.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(PageHeader));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageHeader));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(PageHeader));

    /// <summary>
    /// All three may be null; how an empty or missing value shows is decided by the template.
    /// </summary>
    public string? Label { get => (string?)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Description { get => (string?)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
}
