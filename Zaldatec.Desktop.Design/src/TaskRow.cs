/*
 * Declares the four-state TaskTone enum and a TaskRow control whose state lives in dependency
 * properties, so a template can bind to it. The control's only logic is one derivation. Setting
 * Progress runs a change callback that writes the read-only IsIndeterminate and Percent values.
 * Templates can then read a ready 0..100 number and a NaN flag instead of computing them. Title,
 * Caption, Status, Leading and Actions go through the Register helper, so they start null and have
 * no change callback.
 */
using System.Windows;
using System.Windows.Controls;
namespace Zaldatec.Desktop.Design.Controls;

/// <summary>Interaction state of a task.</summary>
public enum TaskTone
{
    /// <summary>Task exists but is not being run.</summary>
    Neutral,
    /// <summary>Task is currently running.</summary>
    Active,
    /// <summary>Last run finished successfully.</summary>
    Success,
    /// <summary>Last run failed.</summary>
    Error,
}

/// <summary>Task row shell:
/// leading content; title; secondary line; progress; action area; status text.</summary>
public sealed class TaskRow : Control
{
    /// <summary>
    /// Created through Register&lt;T&gt; without metadata, so the default is null and no callback
    /// runs.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = Register<string>(nameof(Title));
    public static readonly DependencyProperty CaptionProperty = Register<string>(nameof(Caption));
    public static readonly DependencyProperty StatusProperty = Register<string>(nameof(Status));
    public static readonly DependencyProperty LeadingProperty = Register<object>(nameof(Leading));
    public static readonly DependencyProperty ActionsProperty = Register<object>(nameof(Actions));

    /// <summary>
    /// TaskRow stores Tone but attaches no callback, so any visual response comes from whatever
    /// binds to it.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(TaskTone), typeof(TaskRow),
            new PropertyMetadata(TaskTone.Neutral));

    public static readonly DependencyProperty ShowProgressProperty =
        DependencyProperty.Register(nameof(ShowProgress), typeof(bool), typeof(TaskRow), new PropertyMetadata(false));

    /// <summary>
    /// The default is NaN, so a new row starts indeterminate. Because the callback fires only on
    /// change, the read-only defaults below (true and 0) are chosen to match NaN.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(TaskRow),
            new PropertyMetadata(double.NaN, static (d, e) =>
            {
                var v = (double)e.NewValue;
                // For example, 0.42 yields false and 42, 1.7 clamps to 100, -0.2 clamps to 0, and
                // NaN yields true and 0.
                d.SetValue(IsIndeterminatePropertyKey, double.IsNaN(v));
                // Math.Clamp passes NaN through unchanged, so the explicit NaN check keeps Percent
                // from ever holding NaN.
                d.SetValue(PercentPropertyKey, double.IsNaN(v) ? 0 : Math.Clamp(v, 0, 1) * 100);
            }));

    /// <summary>
    /// The key stays private so only the Progress callback can set the value; outside code sees
    /// only IsIndeterminateProperty.
    /// </summary>
    private static readonly DependencyPropertyKey IsIndeterminatePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsIndeterminate), typeof(bool), typeof(TaskRow),
            new PropertyMetadata(true));
    public static readonly DependencyProperty IsIndeterminateProperty = IsIndeterminatePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey PercentPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Percent), typeof(double), typeof(TaskRow), new PropertyMetadata(0.0));
    public static readonly DependencyProperty PercentProperty = PercentPropertyKey.DependencyProperty;

    /// <summary>
    /// Registers with TaskRow as owner and no metadata, so these properties have no callbacks or
    /// render flags.
    /// </summary>
    private static DependencyProperty Register<T>(string name) =>
        DependencyProperty.Register(name, typeof(T), typeof(TaskRow));

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Caption { get => (string?)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public string? Status { get => (string?)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
    public object? Leading { get => GetValue(LeadingProperty); set => SetValue(LeadingProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public TaskTone Tone { get => (TaskTone)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }
    public bool ShowProgress { get => (bool)GetValue(ShowProgressProperty); set => SetValue(ShowProgressProperty, value); }

    /// <summary>Progress value from 0 to 1; use NaN for indeterminate.</summary>
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    /// <summary>Read-only: true when <see cref="Progress"/> is NaN.</summary>
    public bool IsIndeterminate => (bool)GetValue(IsIndeterminateProperty);

    /// <summary>Read-only: <see cref="Progress"/> expressed as a 0..100 percentage
    /// (indeterminate maps to 0); usable from markup triggers, which cannot run
    /// expressions or clamp.</summary>
    public double Percent => (double)GetValue(PercentProperty);
}
