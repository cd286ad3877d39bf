/*
 * Keeps registered WPF elements painted with a light or dark brush palette that matches the
 * Windows app theme stored in the current user's registry. Apply hooks the system preference event
 * once, swaps the element's palette dictionary and remembers the element weakly, while Watch only
 * does the hooking. When a general preference changes, the handler moves to the UI dispatcher,
 * swaps the palette again on each element that is still alive, and then raises Changed, so
 * listeners see the new palette already in place.
 */
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace PrivoRix.Windows;

/// <summary>
/// Segue o tema do Windows: troca a paleta dos elementos registrados entre clara e escura e avisa
/// quem escuta.
///
/// Resolve no carregamento e segue a configuração do sistema enquanto o app está em pé.
/// </summary>
public static class SystemTheme
{
    /// <summary>
    /// Set on the first Hook call, so the system event gets a single handler however many times
    /// Apply or Watch run.
    /// </summary>
    private static bool _hooked;

    /// <summary>
    /// Weak references let closed windows be collected instead of being held by this static list.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Targets = new();

    public static bool IsLight
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
                // A missing key, a value that is not an integer, or any integer other than 1 reads
                // as dark, and so does a registry access error caught below.
                return key?.GetValue("SystemUsesLightTheme") is int light && light == 1;
            }
            catch (Exception e) when (e is SecurityException or IOException) { return false; }
        }
    }

    public static event Action? Changed;

    public static void Apply(FrameworkElement element)
    {
        Hook();
        Replace(element);
        // Dead entries are pruned before adding, so the list does not grow with every closed
        // window.
        Targets.RemoveAll(w => !w.TryGetTarget(out _));
        Targets.Add(new(element));
    }

    /// <summary>Segue a configuração sem que nada esteja pintado — a bandeja se aparelha pela cor.</summary>
    public static void Watch() => Hook();

    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;

        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Other preference categories are ignored.
            if (e.Category != UserPreferenceCategory.General) return;
            // SystemEvents may raise this off the UI thread, so the work is queued on the WPF
            // dispatcher; with no running Application nothing is repainted and Changed is not
            // raised.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var w in Targets)
                    if (w.TryGetTarget(out var target)) Replace(target);
                Changed?.Invoke();
            }));
        };
    }

    private static void Replace(FrameworkElement element)
    {
        var dictionaries = element.Resources.MergedDictionaries;
        // The palette dictionary is recognised by its P.Text key, so a repeated call replaces the
        // earlier palette instead of stacking another one on top.
        var previous = dictionaries.FirstOrDefault(d => d.Contains("P.Text"));
        if (previous is not null) dictionaries.Remove(previous);
        // IsLight is read again on every call, so the palette matches the registry at the moment
        // of the swap.
        dictionaries.Add(Palette(IsLight));
    }

    private static ResourceDictionary Palette(bool light)
    {
        SolidColorBrush B(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, which lets WPF share it without tracking
            // changes.
            brush.Freeze();
            return brush;
        }

        // Both branches yield tuples with the same element names, so the dictionary below is built
        // once for either theme.
        var p = light
            ? (Panel: "#FFFFFF", Raised: "#F6F6F6", Hover: "#EFEFEF", Line: "#E6E6E6", Strong: "#D4D4D4",
               Text: "#141414", Muted: "#525252", Faint: "#7A7A7A",
               Accent: "#6B5CF5", AccentSoft: "#1F6B5CF5",
               Ok: "#15803D", OkSoft: "#1A16A34A",
               Err: "#C62828", ErrSoft: "#1AC62828", OnText: "#FFFFFF", Shadow: "#40000000")
            : (Panel: "#161616", Raised: "#1C1C1C", Hover: "#232323", Line: "#262626", Strong: "#333333",
               Text: "#EDEDED", Muted: "#A1A1A1", Faint: "#8A8A8A",
               Accent: "#8B7BFF", AccentSoft: "#268B7BFF",
               Ok: "#4ADE80", OkSoft: "#1F4ADE80",
               Err: "#F87171", ErrSoft: "#1FF87171", OnText: "#0A0A0A", Shadow: "#99000000");

        return new ResourceDictionary
        {
            ["P.Panel"] = B(p.Panel),
            ["P.Raised"] = B(p.Raised),
            ["P.Hover"] = B(p.Hover),
            ["P.Line"] = B(p.Line),
            ["P.LineStrong"] = B(p.Strong),
            ["P.Text"] = B(p.Text),
            ["P.Muted"] = B(p.Muted),
            ["P.Faint"] = B(p.Faint),
            ["P.Accent"] = B(p.Accent),
            ["P.AccentSoft"] = B(p.AccentSoft),
            ["P.Ok"] = B(p.Ok),
            ["P.OkSoft"] = B(p.OkSoft),
            ["P.Err"] = B(p.Err),
            ["P.ErrSoft"] = B(p.ErrSoft),
            ["P.OnText"] = B(p.OnText),
            // `P.ShadowColor` é a cor, não um pincel.
            ["P.ShadowColor"] = (Color)ColorConverter.ConvertFromString(p.Shadow),
        };
    }
}
