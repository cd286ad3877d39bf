using Microsoft.Win32;

namespace PrivoRix.Windows;

/// <summary>O protocolo zaldatec-agent: do usuário atual, que abre este executável com o link.</summary>
public static class ProtocolRegistration
{
    public static void Ensure()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ShieldLink.Scheme);
        root.SetValue("", "URL:PrivoRix");
        root.SetValue("URL Protocol", "");
        using (var icon = root.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
        using var command = root.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }
}
