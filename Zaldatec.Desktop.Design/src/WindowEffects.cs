using System.Threading.Tasks;
using System.Windows;
using Zaldatec.Desktop.Design.Interop;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>Window chrome integration: dark frame styling and close animation.</summary>
public static class WindowEffects
{
    /// <summary>
    /// Applies the standard frame: immersive dark mode plus rounded corners.
    /// Applied right away when the window already has a handle, otherwise once its source is initialized.
    /// </summary>
    public static void ApplyZaldatecFrame(Window window)
    {
        void Set() => Dwm.ApplyDarkRounded(new System.Windows.Interop.WindowInteropHelper(window).Handle,
            0x1F1F1Fu);
        // A zero handle means the native window does not exist yet, and frame attributes cannot be
        // applied until SourceInitialized.
        if (new System.Windows.Interop.WindowInteropHelper(window).Handle != 0)
        {
            Set();
        }
        else
        {
            window.SourceInitialized += (_, _) => Set();
        }
    }

    /// <summary>
    /// Enables the translucent system backdrop behind a transparent window.
    /// Returns false when the system does not support a backdrop.
    /// </summary>
    public static bool TryApplyMica(Window window)
    {
        if (!Dwm.SupportsBackdrop)
        {
            return false;
        }
        // The window background must be transparent or it paints over the backdrop.
        window.Background = System.Windows.Media.Brushes.Transparent;   // let the backdrop through
        (window as ZaldatecWindow)?.RefreshChrome();

        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        void Apply()
        {
            // Reads the handle again inside Apply because when deferred, the handle captured
            // earlier is still zero.
            var nativeHandle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            var source = System.Windows.Interop.HwndSource.FromHwnd(nativeHandle);
            if (source?.CompositionTarget is { } target)
            {
                // The composition target also clears to a color; it must be transparent too for
                // the backdrop to show.
                target.BackgroundColor = System.Windows.Media.Colors.Transparent;
            }
            Dwm.ApplyBackdrop(nativeHandle, DwmBackdrop.MainWindow);
        }
        if (handle != 0)
        {
            Apply();
        }
        else
        {
            window.SourceInitialized += (_, _) => Apply();
        }
        // Returns true once the backdrop is applied or scheduled, even if the window has no handle
        // yet.
        return true;
    }

    /// <summary>Fades the window out then closes it; closes at once when client-area animations are off.</summary>
    public static Task FadeOutAndCloseAsync(this Window window, int ms = 180)
    {
        var done = new TaskCompletionSource();
        if (!SystemParameters.ClientAreaAnimation)   // "show animations OFF" also suppresses the fade
        {
            window.Close();
            done.TrySetResult();
            return done.Task;
        }
        // A From-less animation fades from the current opacity to 0 over ms milliseconds.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(ms));
        // Closing only after the fade completes keeps the window visible for the whole animation;
        // the task completes after Close returns.
        anim.Completed += (_, _) =>
        {
            window.Close();
            done.TrySetResult();
        };
        window.BeginAnimation(UIElement.OpacityProperty, anim);
        return done.Task;
    }
}
