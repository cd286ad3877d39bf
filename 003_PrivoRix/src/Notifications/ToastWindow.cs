using System.Runtime.InteropServices;
namespace PrivoRix.Notifications;

/// <summary>
/// Win32 interop for the window styles.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// A negative index selects the extended style, not a window-data slot.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// Together with the tool-window style, this keeps the toast out of the taskbar and stops it
    /// from taking focus.
    /// </summary>
    public const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// These 32-bit calls hold only the style bits; the W entry points are named explicitly.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    public static extern int SetWindowLong(nint hwnd, int index, int value);
}

/// <summary>
/// The kind of event a notification announces.
/// </summary>
public enum ToastKind
{
    Info,
    Success,
    Problem,
    Review,
}
