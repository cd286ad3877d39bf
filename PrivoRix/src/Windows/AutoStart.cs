using System.IO;
using Microsoft.Win32;

namespace PrivoRix.Windows;

/// <summary>
/// Iniciar com o Windows: a entrada Run do usuário, que abre o app só na bandeja.
/// </summary>
public static class AutoStart
{
    /// <summary>The argument the entry starts the program with: tray only, no window.</summary>
    public const string TrayOnly = "--bandeja";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "PrivoRix";

    /// <summary>Marks that the default was applied once; the person's own choice wins after it.</summary>
    private static string Applied => Path.Combine(AppPaths.Data, "inicio-automatico");

    private static string Command => $"\"{Environment.ProcessPath}\" {TrayOnly}";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Name, Command);
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }

    /// <summary>Points an existing entry at the current executable, which an update may have moved.</summary>
    public static void Refresh()
    {
        if (IsEnabled) Set(true);
    }

    /// <summary>Turns the entry on once after install; one the person turned off later stays off.</summary>
    public static void ApplyDefault()
    {
        if (File.Exists(Applied)) return;
        Set(true);
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(Applied, "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
