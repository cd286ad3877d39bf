using System.Runtime.InteropServices;

namespace Zaldatec.Desktop.Design.Interop;

/// <summary>The system backdrop types that DWMWA_SYSTEMBACKDROP_TYPE takes.</summary>
public enum DwmBackdrop
{
    /// <summary>The Mica backdrop of long-lived main windows (DWMSBT_MAINWINDOW).</summary>
    MainWindow = 2,
}

/// <summary>
/// Frame attributes through the desktop window manager. Each attribute is set on its own and its
/// result ignored, so one that this Windows lacks is skipped while the others still apply.
/// </summary>
public static class Dwm
{
    private const int UseImmersiveDarkMode = 20, WindowCornerPreference = 33, CaptionColor = 35, SystemBackdropType = 38;
    private const int RoundCorners = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Windows 11 22H2 (build 22621) and later take a system backdrop.</summary>
    public static bool SupportsBackdrop => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621);

    /// <summary>
    /// Immersive dark mode, rounded corners and the caption colour, given as a COLORREF
    /// (0x00BBGGRR).
    /// </summary>
    public static void ApplyDarkRounded(nint hwnd, uint captionColor)
    {
        if (hwnd == 0) return;
        Set(hwnd, UseImmersiveDarkMode, 1);
        Set(hwnd, WindowCornerPreference, RoundCorners);
        Set(hwnd, CaptionColor, unchecked((int)captionColor));
    }

    public static void ApplyBackdrop(nint hwnd, DwmBackdrop backdrop)
    {
        if (hwnd == 0) return;
        Set(hwnd, SystemBackdropType, (int)backdrop);
    }

    private static void Set(nint hwnd, int attribute, int value)
    {
        try { _ = DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
