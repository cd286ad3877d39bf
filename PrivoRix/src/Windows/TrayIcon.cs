/*
 * Owns the notification-area icon and builds its menu and tooltip from caller-supplied callbacks
 * and from the updater's state. Show creates the icon once, sends left clicks to the panel
 * callback and right clicks to OpenMenu, and subscribes to updater and theme changes. Refresh
 * rebuilds the tooltip, and OpenMenu builds a new menu from fresh state each time it opens.
 * Dispose undoes the subscriptions, closes any open menu and removes the icon.
 */
using H.NotifyIcon;
using PrivoRix.Popups;

namespace PrivoRix.Windows;

/// <summary>
/// Ícone da bandeja: o clique esquerdo abre o painel e o direito abre o menu. O tooltip mostra os
/// casos em revisão e a atualização pronta, e o ícone segue o tema do sistema.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Action _panel, _verify, _quit;
    /// <summary>
    /// Called on every menu open and tooltip refresh to get the current account name and review
    /// count.
    /// </summary>
    private readonly Func<(string account, int reviews)> _who;
    private readonly Updater _updater;
    private TaskbarIcon? _icon;
    private TrayMenu? _menu;

    public TrayIcon(Action panel, Action verify, Action quit, Func<(string account, int reviews)> who, Updater updater)
    {
        _panel = panel;
        _verify = verify;
        _quit = quit;
        _who = who;
        _updater = updater;
    }

    public void Show()
    {
        // Later calls return early, so handlers and subscriptions are attached only once.
        if (_icon is not null) return;
        _icon = new TaskbarIcon
        {
            IconSource = Source(),
            ToolTipText = "PrivoRix",
            NoLeftClickDelay = true,
        };
        _icon.TrayLeftMouseUp += (_, _) => _panel();
        _icon.TrayRightMouseUp += (_, _) => OpenMenu();
        _icon.ForceCreate(false);
        _updater.Changed += OnUpdaterChanged;
        // Watch starts theme tracking even though nothing is painted here, so Changed still fires
        // and the icon can be swapped.
        SystemTheme.Watch();
        SystemTheme.Changed += OnTheme;
        Refresh();
    }

    public void OpenMenu()
    {
        _menu?.Close();
        var (account, reviews) = _who();
        // ToString(3) keeps major, minor and build, so version 1.5.0 is labelled v1.5.0; with no
        // assembly version the label is just v.
        var version = typeof(TrayIcon).Assembly.GetName().Version?.ToString(3) ?? "";
        string updateTitle, updateHint;
        // The cases are checked in order: a ready update wins over a running check, and a copy
        // that is not installed falls through to the last branch.
        var ready = _updater.Ready;
        if (ready is not null)
        {
            updateTitle = "Atualização " + ready + " pronta";
            updateHint = "Instala ao sair, ou agora";
        }
        else if (_updater.Checking)
        {
            updateTitle = "Procurando atualização…";
            updateHint = "";
        }
        else if (_updater.IsInstalled)
        {
            updateTitle = "Procurar atualização";
            updateHint = "Você está na versão mais recente que o app conhece";
        }
        else
        {
            updateTitle = "Atualização";
            updateHint = "Só na versão instalada";
        }
        // The last flag enables the update entry only for an installed copy that is not already
        // checking.
        _menu = new TrayMenu(
            new TrayMenuState("v" + version, account, reviews, AutoStart.IsEnabled, updateTitle, updateHint,
                _updater.Ready is not null, _updater.IsInstalled && !_updater.Checking),
            _panel, _verify,
            () => AutoStart.Set(!AutoStart.IsEnabled),
            () =>
            {
                // Ready is read again at click time, so an update that became ready after the menu
                // opened is installed by restarting instead of being prepared again.
                if (_updater.Ready is not null)
                {
                    _updater.RestartNow();
                    return;
                }
                // The returned task is not awaited.
                _updater.PrepareAsync();
            },
            _quit);
        // Clearing the field means a later OpenMenu has no closed menu left to close.
        _menu.Closed += (_, _) => { _menu = null; };
        _menu.Show();
    }

    /// <summary>
    /// The updater may raise Changed off the UI thread, so Refresh is queued on the dispatcher
    /// before it touches the icon.
    /// </summary>
    private void OnUpdaterChanged() => System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(Refresh));

    public void Refresh()
    {
        // Does nothing until Show has created the icon.
        if (_icon is null) return;
        var (_, reviews) = _who();
        var parts = new List<string> { "PrivoRix" };
        // With reviews 2 and Ready "1.5.0", the tooltip reads "PrivoRix · 2 casos em revisão ·
        // atualização 1.5.0 pronta".
        if (reviews > 0) parts.Add(reviews == 1 ? "1 caso em revisão" : $"{reviews} casos em revisão");
        var ready = _updater.Ready;
        if (ready is not null) parts.Add("atualização " + ready + " pronta");
        _icon.ToolTipText = string.Join(" · ", parts);
    }

    private void OnTheme()
    {
        if (_icon is not null) _icon.IconSource = Source();
    }

    /// <summary>
    /// A light system theme picks the dark icon file, and a dark theme picks the light one.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage Source() =>
        new(new Uri("pack://application:,,,/Assets/" + (SystemTheme.IsLight ? "tray-dark.ico" : "tray-light.ico")));

    public void Dispose()
    {
        // SystemTheme.Changed is static, so without this unsubscribe it would keep this instance
        // alive and keep calling OnTheme.
        SystemTheme.Changed -= OnTheme;
        _updater.Changed -= OnUpdaterChanged;
        _menu?.Close();
        _icon?.Dispose();
    }
}
