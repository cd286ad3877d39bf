using System.Windows.Controls;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// A frame around its content; the look lives in the control's template.
/// </summary>
public sealed class PlusFrame : ContentControl
{
}
