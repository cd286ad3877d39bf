/*
 * Runs the desktop tray app. At startup it builds one shared HttpClient and hands it to the
 * confirmation view model, the admin panel model, presence pings and the live link, then starts
 * dispatcher timers that poll review counts, the support queue, presence, live heartbeats and
 * pending updates. Links given at launch, or forwarded later by another instance, go through
 * OpenLink: login callbacks go to the admin panel, and other accepted links go to the main window.
 * Review and support counts are kept between polls, so a toast appears only when a count rises
 * after the first baseline. AppPaths names the per-user data folder, and LiveStore keeps live
 * entries there encrypted with DPAPI.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using PrivoRix.Windows;

namespace PrivoRix;

public partial class App : Application
{
    /// <summary>
    /// Link passed at launch; OnStartup opens it once, after the home screen has been set.
    /// </summary>
    private readonly string? _link;
    private readonly bool _firstRun;
    private readonly bool _trayOnly;
    private readonly SingleInstance _instance;
    private TrayIcon? _tray;
    private MainWindow? _window;
    private MainViewModel? _model;
    private AdminUi.AdminWindow? _adminWindow;
    private AdminUi.AdminViewModel? _admin;
    private LiveLink? _live;
    private readonly Updater _updater = new();
    /// <summary>
    /// Last review count seen per protected guild id. It is cleared on every sign-in change, so a
    /// new account is never compared against another account's numbers.
    /// </summary>
    private readonly Dictionary<string, int> _reviews = new();
    /// <summary>
    /// While false, the next guild load only records baselines and raises no toast.
    /// </summary>
    private bool _reviewsKnown;
    /// <summary>
    /// Last support-queue count; _supportKnown false means the next reading only sets the baseline.
    /// </summary>
    private int _support;
    private bool _supportKnown;
    /// <summary>
    /// Makes the tray hint toast appear at most once per process; the Confirmed toast also sets it,
    /// because that toast already mentions the tray.
    /// </summary>
    private bool _hintShown;
    private readonly Notifications.Notifier _notifier = new();
    private string? _lastLink;
    /// <summary>
    /// Update version already passed to RestartNow, so TryApplyUpdate never restarts twice for the
    /// same download.
    /// </summary>
    private string? _applyTried;
    /// <summary>
    /// Tick count in milliseconds when _lastLink was opened; OpenLink uses it to drop repeats.
    /// </summary>
    private long _lastLinkAt;

    internal App(string? link, bool firstRun, bool trayOnly, SingleInstance instance)
    {
        _link = link;
        _firstRun = firstRun;
        _trayOnly = trayOnly;
        _instance = instance;
        // Subscribed in the constructor, so the handler is in place before OnStartup runs.
        DispatcherUnhandledException += OnUnhandled;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (_updater.IsInstalled)
        {
            // Re-garante o registro a cada início: uma atualização que apontasse o protocolo para o
            // arquivo errado deixaria ele morto sem espelho.
            ProtocolRegistration.Ensure();
            AutoStart.ApplyDefault();
            AutoStart.Refresh();
        }
        // With redirects off, a 3xx response reaches the caller as it is instead of being
        // followed; ConnectTimeout limits only connection setup.
        var http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AllowAutoRedirect = false,
        });
        // Version.ToString(3) gives three parts, such as 1.4.2; an assembly with no version sends
        // "0.0.0".
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "PrivoRix/" + (typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
        // As imagens do Discord vêm do CDN dele; só esse host é aceito.
        Zaldatec.Desktop.Design.Controls.RemoteImage.Http = http;
        Zaldatec.Desktop.Design.Controls.RemoteImage.Allowed = uri =>
            uri.Scheme == Uri.UriSchemeHttps && uri.Host == "cdn.discordapp.com";
        // PRIVORIX_SHIELD points the app at a Zaldatec Shield on this computer (the stand-in in
        // stubs/): the panel, the site and the agent routes go there, and device links may name it.
        var local = Uri.TryCreate(Environment.GetEnvironmentVariable("PRIVORIX_SHIELD"), UriKind.Absolute, out var shield)
            && shield.IsLoopback ? shield : null;
        // AllowLocal is true only when the environment variable parsed as an absolute loopback
        // URI.
        var model = new MainViewModel(new HttpShieldClient(http), new WmiDeviceFingerprintReader(),
            new ConfirmationHistory(AppPaths.History), tpmFactory: () => new WindowsTpm())
        { JustInstalled = _firstRun, AllowLocal = local is not null };
        var window = new MainWindow(model);
        MainWindow = window;
        _window = window;
        _model = model;
        var admin = new AdminUi.AdminViewModel(new Admin.AdminClient(http, local ?? Admin.AdminClient.DefaultApi),
            local?.GetLeftPart(UriPartial.Authority) ?? AdminUi.AdminViewModel.DefaultSite);
        _admin = admin;
        admin.GuildsLoaded += OnGuildsLoaded;
        // A different account invalidates both baselines, so they are reset and support is checked
        // again at once.
        admin.SignedInChanged += () =>
        {
            _reviews.Clear();
            _reviewsKnown = false;
            _supportKnown = false;
            _ = CheckSupportAsync();
            _tray?.Refresh();
        };
        // Re-checa os servidores em segundo plano: um caso novo avisa quando chega,
        // mesmo com a janela fechada na bandeja.
        var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
        poll.Tick += (_, _) => { admin.RefreshCountsAsync(); admin.RetryRevocationsAsync(); _ = CheckSupportAsync(); };
        poll.Start();
        // The first count refresh runs only when signed in; the support check and the revocation
        // retry run in any case.
        if (admin.IsSignedIn) _ = admin.RefreshCountsAsync();
        _ = CheckSupportAsync();
        admin.RetryRevocationsAsync();
        var presence = new Presence(http, admin.Api, AppPaths.Data);
        var presenceTimer = new System.Windows.Threading.DispatcherTimer { Interval = Presence.Every };
        presenceTimer.Tick += (_, _) => presence.PingAsync();
        presenceTimer.Start();
        _ = presence.PingAsync();
        // Entries already stored locally are shown right away, before the first heartbeat answers.
        var live = new LiveLink(http, admin.Api, new LiveStore());
        _live = live;
        model.SetLive(live.Known());
        var beat = new System.Windows.Threading.DispatcherTimer { Interval = LiveLink.DefaultEvery };
        beat.Tick += (_, _) => _ = TickAsync();
        beat.Start();
        _ = TickAsync();
        // A new link beats at once and again 10 seconds later. ContinueWith runs off the UI
        // thread, so the second beat is posted back through the dispatcher.
        model.LiveLinked += (guild, name, token) =>
        {
            live.Add(guild, name, token);
            _ = TickAsync();
            _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => Dispatcher.BeginInvoke(TickAsync));
        };
        model.LiveStopped += guild => _ = live.StopAsync(guild);
        // The tray asks for a status line and the review total each time it refreshes; the line
        // depends on whether admin.Me is set.
        _tray = new TrayIcon(ShowPanel, ShowWindow, Quit, () => admin.Me
            is { } me ? ("Conectado como " + me.Name, admin.TotalReviews)
            : ("Entre para gerenciar seus servidores", admin.TotalReviews), _updater);
        _tray.Show();
        window.HiddenToTray += OnHiddenToTray;
        model.Confirmed += server =>
        {
            _hintShown = true;
            _notifier.Show("Computador confirmado", $"{server} já recebeu a confirmação. O PrivoRix fica na bandeja esperando o próximo pedido.", Notifications.ToastKind.Success, ShowWindow);
        };
        // Work is posted to the dispatcher. When a restart is not possible yet, a toast offers to
        // restart now or later.
        _updater.Downloaded += version => Dispatcher.BeginInvoke(() =>
        {
            if (TryApplyUpdate()) return;
            _notifier.Show("Atualização pronta", $"A versão {version} do PrivoRix já foi baixada. Ela entra sozinha quando você fechar a janela, ou agora:",
                Notifications.ToastKind.Info,
                actions: [new Notifications.ToastAction("Reiniciar agora", _updater.RestartNow, true),
                          new Notifications.ToastAction("Depois", () => { }, false)]);
        });
        // Retries every two minutes, so an update that arrived while the user was busy is applied
        // once the windows are closed.
        var applyWhenClosed = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        applyWhenClosed.Tick += (_, _) => TryApplyUpdate();
        applyWhenClosed.Start();
        model.ShowHome();
        // Launch priority: a passed link first, then the main window on first run, then the panel
        // unless the app started tray-only.
        if (_link is not null)
        {
            OpenLink(_link);
        }
        else if (_firstRun)
        {
            window.BringToFront();
        }
        else if (!_trayOnly)
        {
            ShowPanel();
        }
        // Another instance's signal is handled on the UI thread: a queued link is opened; with
        // none, the panel is shown.
        _instance.Listen(() => Dispatcher.BeginInvoke(() =>
        {
            var link = LinkInbox.Take();
            if (link is not null) OpenLink(link);
            else ShowPanel();
        }));
        // Roda sem travar a janela: uma máquina lenta não pode segurar o app na abertura.
        _ = _updater.PrepareAsync();
        _updater.StartPeriodic();

        // After each beat, the timer takes LiveLink's current interval, so the beat rate follows
        // what LiveLink reports.
        async Task TickAsync()
        {
            var states = await live.BeatAsync();
            if (states is not null) model.SetLive(states);
            beat.Interval = live.Every;
        }
    }

    /// <summary>
    /// Restarts only when a different update is ready, neither window is visible, the main screen
    /// is not mid-request, and the admin panel is not waiting on a browser login or confirmation.
    /// Example: Ready "2.0.0" with everything idle restarts and records "2.0.0"; a later call with
    /// the same Ready returns false.
    /// </summary>
    private bool TryApplyUpdate()
    {
        var ready = _updater.Ready;
        var busy = ready is null || ready == _applyTried
                   || _window?.IsVisible == true || _adminWindow?.IsVisible == true;
        if (!busy) busy = _model?.Screen is Screen.Request or Screen.Working or Screen.Success;
        if (busy || _admin?.WaitingBrowser == true || _admin?.Confirming == true) return false;
        _applyTried = ready;
        _updater.RestartNow();
        return true;
    }

    /// <summary>
    /// The same link within 3000 ms is ignored. Example: opened at 10000, a repeat at 12500 is
    /// dropped, and one at 13500 opens again.
    /// </summary>
    private void OpenLink(string link)
    {
        var now = Environment.TickCount64;
        if (link == _lastLink && now - _lastLinkAt < 3000) return;
        _lastLink = link;
        _lastLinkAt = now;
        if (Admin.LoginLink.LooksLikeLogin(link))
        {
            var code = Admin.LoginLink.CodeOf(link);
            // A login link with no code, or with a state the panel is not expecting, is dropped
            // without any message.
            if (code is null || !_admin!.ExpectsLogin(Admin.LoginLink.StateOf(link))) return;
            ShowPanel();
            _admin.CompleteSignInAsync(code, Admin.LoginLink.StateOf(link));
            return;
        }
        // Links the view model rejects are ignored and the window is not raised.
        if (!_model!.Accepts(link)) return;
        _model.OpenAsync(link);
        _window!.BringToFront();
    }

    /// <summary>
    /// Creates the admin window once and reuses it. Its handlers pause support polling when it is
    /// hidden or minimized and resume it when it is visible again. Data is refreshed on creation,
    /// or when a hidden window is reopened while signed in.
    /// </summary>
    private void ShowPanel()
    {
        if (_admin is null) return;
        if (_adminWindow is null)
        {
            _adminWindow = new AdminUi.AdminWindow(_admin);
            _adminWindow.IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is false)
                {
                    _admin.PauseSupport();
                    // Hiding the panel also counts as going to the tray, so the one-time hint can
                    // appear.
                    OnHiddenToTray();
                    return;
                }
                _admin.ResumeSupport();
            };
            _adminWindow.StateChanged += (_, _) =>
            {
                if (_adminWindow.WindowState == WindowState.Minimized) _admin.PauseSupport();
                else if (_adminWindow.IsVisible) _admin.ResumeSupport();
            };
            if (_admin.IsSignedIn) _admin.RefreshAsync();
        }
        else if (_admin.IsSignedIn && !_adminWindow.IsVisible)
        {
            _admin.RefreshAsync();
        }
        _adminWindow.BringToFront();
    }

    /// <summary>
    /// Compares each protected guild's review count with its stored baseline. Example: baseline 2
    /// and now 5 gives a "3 new" toast that says 5 are waiting; a drop to 1 only stores 1. A guild
    /// seen for the first time defaults its baseline to its own count, so it never raises a toast.
    /// </summary>
    private void OnGuildsLoaded(IReadOnlyList<Admin.GuildCard> guilds)
    {
        _tray?.Refresh();
        foreach (var guild in guilds.Where(g => g.Protected))
        {
            var count = guild.Stats?.Review ?? 0;
            var before = _reviews.GetValueOrDefault(guild.Id, count);
            _reviews[guild.Id] = count;
            if (!_reviewsKnown || count <= before) continue;
            var added = count - before;
            // Copied into a local so each toast's actions capture their own guild id.
            var guildId = guild.Id;
            _notifier.ShowWithImage(added == 1 ? "Novo caso para revisão" : $"{added} novos casos para revisão",
                (count == 1 ? "1 pessoa espera" : $"{count} pessoas esperam") + " a moderação em " + guild.Name + ".",
                Notifications.ToastKind.Review, () => OpenReview(guildId), guild.IconUrl,
                [new Notifications.ToastAction("Revisar", () => OpenReview(guildId), true),
                 new Notifications.ToastAction("Depois", () => { }, false)]);
        }
        _reviewsKnown = true;
    }

    private async Task CheckSupportAsync()
    {
        // A null count leaves the baseline unchanged.
        if (_admin is null || await _admin.SupportWaitingAsync() is not { } now) return;
        // The first reading gives 0 added; after that, 2 followed by 4 gives 2 added.
        var added = _supportKnown ? now - _support : 0;
        _support = now;
        _supportKnown = true;
        if (added <= 0) return;
        _notifier.Show(added == 1 ? "Novo atendimento" : $"{added} novos atendimentos",
            (now == 1 ? "1 pessoa espera" : $"{now} pessoas esperam") + " a equipe no suporte.",
            Notifications.ToastKind.Review, OpenSupport,
            [new Notifications.ToastAction("Abrir", OpenSupport, true),
             new Notifications.ToastAction("Depois", () => { }, false)]);
    }

    private void OpenSupport()
    {
        ShowPanel();
        _admin!.OpenSupportAsync();
    }

    private void OpenReview(string guildId)
    {
        ShowPanel();
        _admin!.OpenReviewAsync(guildId);
    }

    private void ShowWindow()
    {
        if (_window is null || _model is null) return;
        // Screens tied to an ongoing request are kept; any other screen is reset to home.
        if (_model.Screen is not (Screen.Request or Screen.Working or Screen.Success)) _model.ShowHome();
        _window.BringToFront();
    }

    private void OnHiddenToTray()
    {
        if (_hintShown) return;
        _hintShown = true;
        _notifier.Show("O PrivoRix continua na bandeja",
            "Ele não lê nada sozinho: só espera o próximo pedido do site. Para fechar de vez, use Sair no ícone.",
            Notifications.ToastKind.Info, ShowWindow);
    }

    private void Quit()
    {
        var live = _live;
        // OffAsync runs on the thread pool so its awaits do not need the blocked UI thread; the
        // wait is capped at 2 seconds.
        if (live is not null) Task.Run(() => live.OffAsync()).Wait(TimeSpan.FromSeconds(2));
        if (_window is not null)
        {
            _window.Quitting = true;
            _window.Close();
        }
        if (_adminWindow is not null)
        {
            _adminWindow.Quitting = true;
            _adminWindow.Close();
        }
        _tray?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray is disposed here too, because OnExit also runs when shutdown does not come from
        // Quit.
        _tray?.Dispose();
        // ApplyOnExit runs before the base exit handling.
        _updater.ApplyOnExit();
        base.OnExit(e);
    }

    // Última malha: exceção de UI que escapa vira mensagem em vez de fechar o app,
    // e o detalhe fica num log local que ajuda a diagnosticar pelo Discord.
    private static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            // Each entry is an ISO 8601 timestamp ("O" format) followed by the full exception
            // text.
            File.AppendAllText(Path.Combine(AppPaths.Data, "erros.log"),
                $"{DateTimeOffset.Now:O}\n{e.Exception}\n\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* log é melhor-esforço */ }
        MessageBox.Show("Algo deu errado no PrivoRix. Feche e tente de novo pelo navegador.",
            "PrivoRix", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the app running after the message box.
        e.Handled = true;
    }
}

public static class AppPaths
{
    /// <summary>
    /// Per-user folder under LocalApplicationData; History and PendingLink are files inside it.
    /// </summary>
    public static string Data { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoRix.Data");
    public static string History => Path.Combine(Data, "confirmacoes.json");
    public static string PendingLink => Path.Combine(Data, "pending-link");

    /// <summary>Apaga o que o app guarda no computador.</summary>
    public static void DeleteData()
    {
        // Deletes recursively. IO and access errors are swallowed, so some files may remain.
        try { if (Directory.Exists(Data)) Directory.Delete(Data, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// O que o app sabe dos seus servidores vivos, guardado no PC e cifrado com DPAPI para o usuário atual.
/// </summary>
public sealed class LiveStore : ILiveStore
{
    /// <summary>
    /// Extra entropy for DPAPI; Load must pass the same bytes that Save used, or Unprotect fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("privorix/cargo-ao-vivo");
    /// <summary>
    /// The file name includes SessionStore.Scope, so each scope keeps a separate file.
    /// </summary>
    private static string StoreFile => Path.Combine(AppPaths.Data, "ao-vivo" + AdminUi.SessionStore.Scope + ".bin");

    /// <summary>
    /// A missing, unreadable, undecryptable or malformed file yields an empty list, and so does
    /// JSON null.
    /// </summary>
    public IReadOnlyList<LiveEntry> Load()
    {
        try
        {
            if (!File.Exists(StoreFile)) return [];
            return JsonSerializer.Deserialize<List<LiveEntry>>(
                       ProtectedData.Unprotect(File.ReadAllBytes(StoreFile), Entropy, DataProtectionScope.CurrentUser)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                   or CryptographicException or JsonException) { return []; }
    }

    public void Save(IReadOnlyList<LiveEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous file in place.
            var path = StoreFile + ".tmp";
            File.WriteAllBytes(path, ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes<IReadOnlyList<LiveEntry>>(entries),
                Entropy, DataProtectionScope.CurrentUser));
            // Errors are swallowed, so a failed save keeps the old contents without any notice.
            File.Move(path, StoreFile, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                   or CryptographicException) { }
    }
}
