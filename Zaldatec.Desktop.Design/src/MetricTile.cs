/*
 * Has no drawing code of its own: it holds the text fields, up to two numeric series with a scale
 * value, and an optional meter for its template to bind to. Meter defaults to NaN, meaning no
 * meter. Its change callback keeps the read-only HasMeter in step, so a template can show or hide
 * the meter from that flag. The Register helper adds plain properties without metadata.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Zaldatec.Desktop.Design.Controls;

public sealed class MetricTile : Control
{
    public static readonly DependencyProperty IndexProperty = Register<string>("Index");
    public static readonly DependencyProperty LabelProperty = Register<string>("Label");
    public static readonly DependencyProperty ValueProperty = Register<string>("Value");
    public static readonly DependencyProperty UnitProperty = Register<string>("Unit");
    public static readonly DependencyProperty CaptionProperty = Register<string>("Caption");
    /// <summary>
    /// Only a newly assigned list counts as a change; editing the same list in place raises no
    /// property change.
    /// </summary>
    public static readonly DependencyProperty SeriesProperty = Register<IReadOnlyList<double>>("Series");
    public static readonly DependencyProperty SecondarySeriesProperty = Register<IReadOnlyList<double>>("SecondarySeries");

    /// <summary>
    /// The default is written as 100.0 because a boxed int default would be rejected for a double
    /// property.
    /// </summary>
    public static readonly DependencyProperty SeriesMaxProperty =
        DependencyProperty.Register(nameof(SeriesMax), typeof(double), typeof(MetricTile), new PropertyMetadata(100.0));

    /// <summary>
    /// Any number, including 0, counts as a meter: Meter = 0.42 sets HasMeter true, and assigning
    /// NaN again sets it false.
    /// </summary>
    public static readonly DependencyProperty MeterProperty =
        DependencyProperty.Register(nameof(Meter), typeof(double), typeof(MetricTile), new PropertyMetadata(double.NaN, (d, e) =>
        {
            // Writes through the key because HasMeter is read-only. Referring to the key declared
            // below works since the callback only runs after static initialisation.
            d.SetValue(HasMeterPropertyKey, !double.IsNaN((double)e.NewValue));
        }));

    private static readonly DependencyPropertyKey HasMeterPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasMeter), typeof(bool), typeof(MetricTile), new PropertyMetadata(false));

    /// <summary>
    /// Public identifier so templates and triggers can bind to HasMeter.
    /// </summary>
    public static readonly DependencyProperty HasMeterProperty = HasMeterPropertyKey.DependencyProperty;

    public string Index { get => (string)GetValue(IndexProperty); set => SetValue(IndexProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Unit { get => (string)GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public IReadOnlyList<double>? Series { get => (IReadOnlyList<double>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IReadOnlyList<double>? SecondarySeries { get => (IReadOnlyList<double>?)GetValue(SecondarySeriesProperty); set => SetValue(SecondarySeriesProperty, value); }
    public double SeriesMax { get => (double)GetValue(SeriesMaxProperty); set => SetValue(SeriesMaxProperty, value); }
    public double Meter { get => (double)GetValue(MeterProperty); set => SetValue(MeterProperty, value); }
    public bool HasMeter => (bool)GetValue(HasMeterProperty);

    /// <summary>
    /// No metadata, so each property defaults to null; the string getters return null until set.
    /// </summary>
    private static DependencyProperty Register<T>(string name) =>
        DependencyProperty.Register(name, typeof(T), typeof(MetricTile));
}
