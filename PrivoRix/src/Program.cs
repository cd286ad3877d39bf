using PrivoRix.Admin;
using PrivoRix.Windows;
using Velopack;

namespace PrivoRix;

/// <summary>
/// O início: o gancho do instalador vem antes de tudo, depois uma instância por sessão. Quem chega
/// em segundo entrega o link para a primeira e sai.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var firstRun = false;
        // Velopack's hooks run first: an install or uninstall call returns from here only when the
        // hook has nothing to end.
        VelopackApp.Build()
            .OnFirstRun(_ => firstRun = true)
            .OnBeforeUninstallFastCallback(_ => AppPaths.DeleteData())
            .Run();

        var link = args.FirstOrDefault(a => ShieldLink.LooksLikeLink(a) || LoginLink.LooksLikeLogin(a));
        var trayOnly = args.Contains(AutoStart.TrayOnly);
        var instance = new SingleInstance();
        if (!instance.IsFirst)
        {
            // The link goes on disk before the signal, so the first instance finds it when woken.
            if (link is not null) LinkInbox.Put(link);
            instance.Signal();
            return;
        }

        var app = new App(link, firstRun, trayOnly, instance);
        app.InitializeComponent();
        app.Run();
    }
}
