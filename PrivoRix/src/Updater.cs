using System.IO;
using System.Net.Http;
using System.Windows.Threading;
using Velopack;

namespace PrivoRix;

/// <summary>
/// Atualizações pelo Velopack: procura e baixa em segundo plano; a versão baixada entra ao
/// reiniciar agora ou ao sair.
/// </summary>
public sealed class Updater
{
    private const string Feed = AdminUi.AdminViewModel.DefaultSite + "/downloads/privorix";
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);

    private readonly UpdateManager _manager = new(Feed);
    private UpdateInfo? _downloaded;

    /// <summary>Only an installed copy can update; a copy run from a build folder can't.</summary>
    public bool IsInstalled => _manager.IsInstalled;

    public bool Checking { get; private set; }

    /// <summary>The version downloaded and waiting to go in, or null.</summary>
    public string? Ready => _downloaded?.TargetFullRelease.Version.ToString();

    /// <summary>Checking or Ready changed.</summary>
    public event Action? Changed;

    public event Action<string>? Downloaded;

    /// <summary>Checks the feed and downloads a newer version; does nothing when not installed.</summary>
    public async Task PrepareAsync()
    {
        if (!IsInstalled || Checking) return;
        Checking = true;
        Changed?.Invoke();
        try
        {
            if (await _manager.CheckForUpdatesAsync() is { } update && update.TargetFullRelease.Version.ToString() != Ready)
            {
                await _manager.DownloadUpdatesAsync(update);
                _downloaded = update;
                Downloaded?.Invoke(Ready!);
            }
        }
        // No connection, or a feed that answers wrong, leaves the update for the next round.
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException
            or TaskCanceledException or System.Text.Json.JsonException) { }
        finally
        {
            Checking = false;
            Changed?.Invoke();
        }
    }

    public void StartPeriodic()
    {
        var timer = new DispatcherTimer { Interval = Every };
        timer.Tick += (_, _) => _ = PrepareAsync();
        timer.Start();
    }

    /// <summary>Applies the downloaded version and starts it; this process ends.</summary>
    public void RestartNow()
    {
        if (_downloaded is { } update) _manager.ApplyUpdatesAndRestart(update);
    }

    /// <summary>Leaves the updater waiting for this process to exit, then it applies the version quietly.</summary>
    public void ApplyOnExit()
    {
        if (_downloaded is { } update) _manager.WaitExitThenApplyUpdates(update, silent: true, restart: false);
    }
}
