using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Admin;

namespace PrivoRix.AdminUi;

/// <summary>O painel dos servidores no Agent: espelho das rotas /painel do site, com o mesmo login (PKCE).</summary>
public sealed partial class AdminViewModel : ObservableObject
{
    /// <summary>Endereço do Zaldatec Shield; o de produção é o padrão, e dá para apontar outro para testes.</summary>
    public const string DefaultSite = "https://shield.example";

    /// <summary>Com até tantos servidores o campo de busca fica escondido.</summary>
    private const int SearchAbove = 6;

    private readonly AdminClient _client;
    /// <summary>Uma rodada de revogações de cada vez; quem chega com outra em andamento não espera.</summary>
    private readonly SemaphoreSlim _revoking = new(1, 1);
    private Pkce? _pending;
    private TaskCompletionSource<bool>? _confirm;
    /// <summary>Quem está nas telas; cada troca de servidor vira outro, e o que volta depois é deixado.</summary>
    private int _generation;
    /// <summary>Quem entrou por último vence: o login da conta anterior que voltar depois da troca é deixado.</summary>
    private int _loginAttempt;
    /// <summary>A última página do histórico já carregada; cada pedido leva um número, e a resposta que volta atrasada é deixada.</summary>
    private int _historyPage;
    private int _historyRequest;
    private (string Outcome, string Search, bool Every) _historyQuery;
    private System.Windows.Threading.DispatcherTimer? _supportTimer;
    private bool _supportPaused;

    public ObservableCollection<VerificationRow> Review { get; } = [];
    public ListState ReviewState { get; } = new();
    public ObservableCollection<VerificationRow> History { get; } = [];
    public ListState HistoryState { get; } = new();
    public ObservableCollection<BanRow> Bans { get; } = [];
    public ListState BansState { get; } = new();

    /// <summary>Os modelos prontos para escolher, com o que cada um liga.</summary>
    public ObservableCollection<PresetRow> Presets { get; } = [];
    /// <summary>Editar o que o modelo liga à mão vira um modelo "Personalizado" que só existe daí para cá.</summary>
    public bool IsCustomRules => Server?.Preset == "custom";

    private CancellationTokenSource _load = new();

    /// <summary>Todos os servidores da conta, na ordem da API.</summary>
    public ObservableCollection<GuildRow> Guilds { get; } = [];
    public ObservableCollection<GuildRow> ProtectedGuilds { get; } = [];
    public ObservableCollection<GuildRow> OtherGuilds { get; } = [];

    public string SiteUrl { get; }
    public Uri Api => _client.Api;

    public bool IsBusy => GuildsLoading || ServerLoading || ReviewState.Loading || HistoryState.Loading || BansState.Loading
        || HistoryLoadingMore || Syncing || IsApplyingPreset;

    public AdminViewModel(AdminClient client, string siteUrl = DefaultSite)
    {
        // IsBusy is computed, so list states report their Loading changes through this handler.
        foreach (var list in new[] { ReviewState, HistoryState, BansState })
            list.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ListState.Loading)) OnPropertyChanged(nameof(IsBusy)); };
        _client = client;
        SiteUrl = siteUrl.TrimEnd('/');
        // Se o servidor derruba a sessão (conta desligada, acesso retirado), o app salta para o login.
        _client.SessionLost += () => Application.Current?.Dispatcher.BeginInvoke(() =>
            SignOutLocally("Sua sessão acabou. Entre de novo com o Discord."));
        // Sessão guardada: já abre logado, depois o app confere se o servidor ainda reconhece.
        if (SessionStore.Load() is { } saved)
        {
            // The stored token is used without a check. A server that no longer accepts it raises
            // SessionLost on the next call.
            _client.Token = saved.Token;
            Me = saved.User;
        }
    }
    /// <summary>Quem está logado, ou nulo. É o que decide qual tela aparece.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedIn), nameof(MeInitial), nameof(ShowServersPage))]
    public partial Me? Me { get; set; }
    /// <summary>O navegador já foi aberto e o app espera o login nele terminar.</summary>
    [ObservableProperty] public partial bool WaitingBrowser { get; set; }
    [ObservableProperty] public partial string? SignInError { get; set; }
    public bool IsSignedIn => Me is not null;
    /// <summary>
    /// Example: "ana" gives "A". An empty or missing name gives "?".
    /// </summary>
    public string MeInitial => Me is { Name.Length: > 0 } me ? me.Name[..1].ToUpperInvariant() : "?";

    /// <summary>Entrou ou saiu da conta.</summary>
    public event Action? SignedInChanged;

    /// <summary>Só a janela sabe entregar o código que o navegador devolve; o app pergunta a quem está logado.</summary>
    public bool ExpectsLogin(string state) => _pending?.Matches(state) == true;

    /// <summary>Terminou o login no navegador: o servidor emite o token e o app passa a ser tratado como o site.</summary>
    public async Task CompleteSignInAsync(string code, string state)
    {
        // Only a code carrying the state of the attempt this instance started is accepted.
        // _pending is cleared before the await, so a second delivery of the same code returns
        // here.
        if (_pending is not { } pending || !pending.Matches(state)) return;
        _pending = null;
        // Taken before the await. SignIn and CancelSignIn both increment _loginAttempt, so any
        // difference after the exchange means this response belongs to an abandoned attempt.
        var attempt = _loginAttempt; // se o login anterior voltar depois da troca de conta, a resposta é dele
        var result = await _client.ExchangeAsync(code, pending.Verifier);
        // When the account changed while this exchange was running, the token it returns is
        // discarded. A token written to the revocation queue is revoked by the retry round. A
        // token that could not be queued is revoked directly, and only if that direct revoke also
        // fails does the queue round run.
        if (attempt != _loginAttempt)
        {
            // A conta já foi trocada: o token dela não pode virar sessão de ninguém nem ficar vivo no servidor.
            if (result.Value is { } stale && (SessionStore.AddRevocation(stale.Token)
                || !await _client.RevokeAsync(stale.Token)))
                await RetryRevocationsAsync(); // só vira antigo se ficou escrito aqui; sem disco, revoga direto
            return;
        }
        WaitingBrowser = false;
        // The waiting screen closes before the result is checked, so a failed exchange shows its
        // error on the sign-in screen.
        if (result.Value is not { } session) { SignInError = result.Error; return; }
        // The token is set before Save and before Me. RefreshAsync returns early unless IsSignedIn
        // is true, and Me is what makes it true.
        _client.Token = session.Token;
        SessionStore.Save(session);
        Me = session.User;
        SignedInChanged?.Invoke();
        await RefreshAsync();
    }

    [RelayCommand]
    private void SignIn()
    {
        // PKCE em memória: o navegador traz o código de volta para este mesmo app, que troca por um token aqui dentro.
        _pending = Pkce.Create();
        // Incremented so an exchange still running from an earlier attempt is discarded when it
        // returns.
        _loginAttempt++;
        SignInError = null;
        WaitingBrowser = true;
        Open($"/agent/conectar?desafio={_pending.Challenge}&estado={_pending.State}");
    }

    [RelayCommand]
    private void CancelSignIn()
    {
        _pending = null;
        _loginAttempt++; // se o login do navegador voltar depois, a resposta não volta para a tela de espera
        WaitingBrowser = false;
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (!await AskAsync("Sair da conta no PrivoRix?", "O app para de mostrar seus servidores e de avisar sobre revisões. A conta no site continua conectada.", "Sair", false)) return;
        // Read before SignOutLocally, which sets the client token to null.
        var token = _client.Token;
        // Se nem guardar o pedido nem revogar der certo, a sessão não apaga: esse token seguiria servindo daqui em diante.
        if (token is not null
            && (!SessionStore.AddRevocation(token) && !await _client.RevokeAsync(token)))
        {
            Error = "Não deu para sair agora: sem internet e sem conseguir guardar o pedido neste computador. Tente de novo.";
            return;
        }
        SignOutLocally(null);
        // Runs after the local sign-out, so the token queued above is revoked along with any left
        // from earlier failures.
        await RetryRevocationsAsync(); // a fila está pronta: o que ficou de uma vez que deu erro sai agora
    }

    /// <summary>
    /// Revoga no site o que saiu aqui sem a internet funcionar: fica no disco, na ordem, e é tentado de novo
    /// na próxima vez. Só uma rodada de cada vez.
    /// </summary>
    public async Task RetryRevocationsAsync()
    {
        // WaitAsync(0) does not wait. A caller that arrives during a running round returns at
        // once, and whatever it queued stays on disk for a later round.
        if (!await _revoking.WaitAsync(0)) return;
        try
        {
            foreach (var pending in SessionStore.PendingRevocations())
            {
                // The round stops at the first failure, so the rest keep their order. A token
                // leaves the queue only after its revoke succeeded.
                if (!await _client.RevokeAsync(pending.Token)) return; // sem internet: fica para a próxima volta
                SessionStore.RemoveRevocation(pending.Token);
            }
        }
        finally { _revoking.Release(); }
    }

    private void SignOutLocally(string? reason)
    {
        // A null reason (the user's own sign-out) always runs. A session-lost message arriving
        // after the account is already gone is ignored.
        if (Me is null && reason is not null) return; // já saiu por outro caminho: não escreve a mensagem por cima
        // Incremented first, so every load still in flight drops its result when it comes back.
        _generation++;
        _client.Token = null;
        SessionStore.Clear();
        Me = null;
        Guilds.Clear();
        ProtectedGuilds.Clear();
        OtherGuilds.Clear();
        Selected = null;
        // A server load still in flight is dropped by the generation, so its flag is cleared here.
        ServerLoading = false;
        ForgetSupport();
        GuildsReady = false;
        GuildFilter = "";
        Server = null;
        SignInError = reason;
        // TotalReviews is computed from Guilds, and clearing the collection does not raise its
        // change.
        OnPropertyChanged(nameof(TotalReviews));
        SignedInChanged?.Invoke();
    }

    private void Open(string path) => Process.Start(new ProcessStartInfo(SiteUrl + path) { UseShellExecute = true });
    /// <summary>Abrir no site: "?banidos" continua no servidor aberto; qualquer outro caminho é o que veio (ex.: /conta).</summary>
    [RelayCommand] private void OpenOnSite(string? path)
    {
        var guild = Selected;
        // A null path opens "/painel". A path starting with "?" is attached to the open server,
        // e.g. "/painel/123?banidos".
        Open(guild is not null && path?.StartsWith('?') == true ? $"/painel/{guild.Id}{path}" : (path ?? "/painel"));
    }

    /// <summary>A ficha da pessoa que pediu verificação: no site ela mostra o que o administrador checa antes.</summary>
    [RelayCommand] private void OpenMember(VerificationRow row)
    {
        if (Selected is { } guild) Open($"/painel/{guild.Id}/membro/{row.DiscordUserId}");
    }

    /// <summary>Aviso rápido que some sozinho. A página liga no evento e mostra por cima da tela, sem layout próprio.</summary>
    public event Action<string>? Toast;

    /// <summary>À espera de confirmação: aprovar, recusar e sair não agem com um clique só.</summary>
    [ObservableProperty] public partial bool Confirming { get; set; }
    [ObservableProperty] public partial string ConfirmTitle { get; set; } = "";
    [ObservableProperty] public partial string ConfirmText { get; set; } = "";
    [ObservableProperty] public partial string ConfirmLabel { get; set; } = "";
    [ObservableProperty] public partial bool ConfirmDanger { get; set; }

    private Task<bool> AskAsync(string title, string text, string label, bool danger)
    {
        // Only one question can be pending. Asking a new one answers the previous one false, so
        // its awaiting action stops.
        _confirm?.TrySetResult(false); // se clicaram em outra ação sem responder, a de antes conta como não
        _confirm = new TaskCompletionSource<bool>();
        (ConfirmTitle, ConfirmText, ConfirmLabel, ConfirmDanger) = (title, text, label, danger);
        Confirming = true;
        return _confirm.Task;
    }
    [RelayCommand] private void ConfirmYes() { Confirming = false; _confirm?.TrySetResult(true); }
    [RelayCommand] private void ConfirmNo() { Confirming = false; _confirm?.TrySetResult(false); }

    /// <summary>Têm casos novos na fila além da página aberta.</summary>
    [ObservableProperty] public partial bool ReviewHasNews { get; set; }

    [RelayCommand]
    private async Task LoadReviewAsync()
    {
        if (Server is not { } s) return;
        var gen = _generation;
        ReviewState.Start();
        var result = await _client.VerificationsAsync(s.GuildId, "review", null, 1, false, true);
        if (gen != _generation) return; // o servidor mudou no meio: os casos que chegam são de outro, e estão deixados de lado
        if (result.Value is not { } page) { ReviewState.Fail(result.Error); return; }
        Review.Clear();
        foreach (var v in page.Items) Review.Add(new VerificationRow(v));
        ReviewHasNews = false;
        ReviewState.Done(Review.Count);
    }

    [RelayCommand(AllowConcurrentExecutions = true)] private Task ApproveAsync(VerificationRow row) => DecideAsync(row, true);
    [RelayCommand(AllowConcurrentExecutions = true)] private Task RejectAsync(VerificationRow row) => DecideAsync(row, false);

    private async Task DecideAsync(VerificationRow row, bool approve)
    {
        // AllowConcurrentExecutions lets several rows be decided at the same time. IsIdle keeps a
        // second click on the same row out.
        if (Server is not { } s || !row.IsIdle) return; // sem servidor aberto, ou a linha já está sendo decidida
        var gen = _generation;
        var ok = approve
            ? await AskAsync($"Aprovar {row.Name}?", "O bot do Zaldatec Shield dá o cargo de verificado em instantes. A decisão fica registrada no histórico.", "Aprovar", false)
            : await AskAsync($"Recusar {row.Name}?", "Fica sem o cargo de verificado. Se tentar de novo, passa pela verificação outra vez.", "Recusar", true);
        // The server can be switched while the question is open, so the generation is checked
        // again after the answer.
        if (!ok || gen != _generation) return;
        row.BusyText = approve ? "Aprovando…" : "Recusando…";
        var result = await _client.DecideAsync(s.GuildId, row.Item.Id, approve);
        // Cleared before the generation check, so a row whose result is dropped is not left
        // showing the busy text.
        row.BusyText = null;
        if (gen != _generation) return; // o servidor mudou enquanto respondia
        if (result.Value is not { } done) { Error = result.Error; return; }
        // Sai da fila com o mesmo deslizamento da linha do painel.
        if (Review.FirstOrDefault(x => x.Item.Id == row.Item.Id) is { } inReview)
        {
            inReview.IsLeaving = true;
            // Waits 220 ms so the IsLeaving animation can play before removal. With client-area
            // animation turned off in Windows it waits 0.
            await Task.Delay(SystemParameters.ClientAreaAnimation ? 220 : 0);
            if (gen != _generation) return; // o servidor mudou enquanto a linha saía
            Review.Remove(inReview);
        }
        // Set from the collection, so the count is right even when the row was not in the review
        // list.
        ReviewState.Count = Review.Count;
        if (History.FirstOrDefault(h => h.Item.Id == row.Item.Id) is { } inHistory)
            History[History.IndexOf(inHistory)] = new VerificationRow(done) { DayText = inHistory.DayText };
        Toast?.Invoke(approve ? "Aprovado: o cargo vai em instantes" : "Recusado");
        // Not awaited. The counters catch up on their own.
        RefreshCountsAsync();
    }

    /// <summary>Resultado escolhido e busca digitada no histórico.</summary>
    [ObservableProperty] public partial string? HistoryFilter { get; set; }
    [ObservableProperty] public partial string HistorySearch { get; set; } = "";
    /// <summary>Inclui as repetições: cada tentativa do mesmo membro. Por padrão entra só o que mudou.</summary>
    [ObservableProperty] public partial bool HistoryEveryAttempt { get; set; }
    [ObservableProperty] public partial bool HistoryHasMore { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] public partial bool HistoryLoadingMore { get; set; }
    /// <summary>A sincronização com o Discord em andamento, para o botão não disparar duas vezes.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] public partial bool Syncing { get; set; }
    /// <summary>A lista voltou ao topo: a página rola para o início.</summary>
    public event Action? HistoryReset;

    [RelayCommand]
    private Task FilterHistoryAsync(string? outcome)
    {
        HistoryFilter = string.IsNullOrEmpty(outcome) ? null : outcome;
        return LoadHistoryAsync(reset: true);
    }

    /// <summary>O parâmetro vem do botão: "1" inclui todas as tentativas.</summary>
    [RelayCommand]
    private Task ToggleEveryAttemptAsync(string? every)
    {
        HistoryEveryAttempt = every == "1";
        return LoadHistoryAsync(reset: true);
    }

    [RelayCommand] private Task SearchHistoryAsync() => LoadHistoryAsync(reset: true);

    [RelayCommand]
    private Task MoreHistoryAsync() => HistoryLoadingMore ? Task.CompletedTask : LoadHistoryAsync(reset: false);

    private async Task LoadHistoryAsync(bool reset)
    {
        if (Server is not { } s) return;
        var gen = _generation; // a troca de servidor vira outro; o que volta depois é deixado de lado
        // Só uma página de cada vez: a resposta fora de ordem colocaria linhas repetidas na lista.
        var request = ++_historyRequest;
        if (reset) HistoryState.Start(reset: !HistoryState.Loaded); // nada some antes de a nova busca aparecer
        else HistoryLoadingMore = true;
        // Nova pesquisa começa da primeira página; o botão "Mais" segue a pesquisa já feita.
        var page = reset ? 1 : _historyPage + 1;
        // "Mais" reuses the stored query. A search typed but not submitted does not leak into the
        // next page.
        var query = reset ? (Outcome: HistoryFilter, Search: HistorySearch, Every: HistoryEveryAttempt) : _historyQuery;
        var result = await _client.VerificationsAsync(s.GuildId, query.Outcome, query.Search, page, !query.Every, false);
        if (gen != _generation || request != _historyRequest) return; // uma resposta mais nova alcançou estes campos antes
        // Cleared only for the current response. A stale one leaves the flag to the newer load.
        HistoryLoadingMore = false;
        if (result.Value is not { } history) { HistoryState.Fail(result.Error); return; }
        // The query is stored only after a successful reset. After a failed search, "Mais" keeps
        // following the previous one.
        if (reset) { History.Clear(); HistoryReset?.Invoke(); _historyQuery = query; }
        // The page number comes from the response, not from the local count.
        _historyPage = history.Page;
        foreach (var v in history.Items)
        {
            var row = new VerificationRow(v);
            // A day header goes on the first row of each day, including across pages, because
            // LastOrDefault is the last row of the previous page. After a reset the list is empty,
            // so the first row always gets one.
            if (query.Every && History.LastOrDefault()?.Day != row.Day) row.DayText = row.Day;
            History.Add(row);
        }
        // Example: Total 120 with 50 rows loaded leaves "Mais" available. At 120 of 120 it goes
        // away.
        HistoryHasMore = History.Count < history.Total;
        HistoryState.Done(History.Count);
    }

    private async Task LoadBansAsync()
    {
        if (Server is not { } s) return;
        var gen = _generation;
        BansState.Start();
        var result = await _client.BansAsync(s.GuildId, 1);
        if (gen != _generation) return;
        if (result.Value is not { } bans) { BansState.Fail(result.Error); return; }
        Bans.Clear();
        foreach (var b in bans.Items)
            Bans.Add(new BanRow(b.DiscordUserId, string.IsNullOrWhiteSpace(b.Reason) ? "Sem motivo informado" : b.Reason,
                b.Source switch { "command" => "pelo comando /shield-banir", "sync" => "importado do Discord", _ => b.Source }, VerificationRow.When(b.CreatedAt)));
        BansState.Done(Bans.Count);
    }

    /// <summary>Traz a lista de banidos do Discord como está hoje.</summary>
    [RelayCommand]
    private async Task SyncBansAsync()
    {
        if (Server is not { } s || Syncing) return;
        var gen = _generation;
        if (!await AskAsync("Sincronizar os banimentos agora?", "O Zaldatec Shield lê a lista de banidos do Discord e atualiza a dele. Leva alguns segundos.", "Sincronizar", false)) return;
        if (gen != _generation) return;
        Syncing = true;
        var result = await _client.SyncBansAsync(s.GuildId);
        // Cleared before the generation check, so the button is usable again even when the result
        // is dropped.
        Syncing = false;
        if (gen != _generation) return;
        if (!result.Value) { Error = result.Error; return; }
        Toast?.Invoke("Lista de banidos atualizada");
        await LoadBansAsync();
    }

    /// <summary>O modelo que está sendo aplicado; enquanto um troca, os outros ficam parados.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsApplyingPreset), nameof(CanApplyPreset), nameof(IsBusy))]
    public partial string? ApplyingPreset { get; set; }
    public bool IsApplyingPreset => ApplyingPreset is not null;
    public bool CanApplyPreset => ApplyingPreset is null;

    [RelayCommand]
    private async Task UsePresetAsync(PresetRow preset)
    {
        // The current preset and a second apply while one is running are both ignored.
        if (Server is not { } s || preset.IsCurrent || ApplyingPreset is not null) return;
        var gen = _generation;
        var ajuste = IsCustomRules ? ", e os ajustes feitos à mão se perdem" : "";
        if (!await AskAsync($"Usar o modelo {preset.Name}?", $"Todas as regras de computador e celular passam a ser as do {preset.Name}{ajuste}. Vale para as próximas verificações.", $"Usar {preset.Name}", false)) return;
        if (gen != _generation) return;
        // Modelos trocam as regras de uma vez; o que o próprio modelo liga, a tela já mostra marcado.
        ApplyingPreset = preset.Info.Id;
        var result = await _client.UpdateAsync(s.GuildId, new { preset = preset.Info.Id });
        ApplyingPreset = null;
        if (gen != _generation) return;
        if (result.Value is not { } updated) { Error = result.Error; return; }
        Server = updated;
        // After an update to a custom preset no row matches, so none is marked.
        foreach (var p in Presets) p.IsCurrent = p.Info.Id == updated.Preset;
        Toast?.Invoke("Regras atualizadas");
    }

    /// <summary>Filtra <see cref="Guilds"/> sem apagar nada: limpar o campo volta a mostrar todos.</summary>
    [ObservableProperty]
    public partial string GuildFilter { get; set; } = "";

    partial void OnGuildFilterChanged(string value) => SplitGuilds();

    public bool HasProtected => ProtectedGuilds.Count > 0;
    public bool HasOthers => OtherGuilds.Count > 0;
    public bool ShowGuildFilter => Guilds.Count > SearchAbove;
    /// <summary>Tem servidores, mas o filtro escondeu todos.</summary>
    public bool NoGuildMatch => Guilds.Count > 0 && ProtectedGuilds.Count + OtherGuilds.Count == 0;

    /// <summary>Separa a lista da API segundo o filtro: os protegidos no topo, com o selecionado marcado.</summary>
    private void SplitGuilds()
    {
        // Setting GuildFilter to empty triggers OnGuildFilterChanged, which runs the split again
        // with the empty filter, so this call returns.
        if (Guilds.Count <= SearchAbove && GuildFilter.Length > 0) { GuildFilter = ""; return; } // com poucos servidores o campo fica escondido: um filtro esquecido esconderia servidores
        var q = GuildFilter.Trim();
        ProtectedGuilds.Clear();
        OtherGuilds.Clear();
        // The filter is trimmed, so one made of spaces shows every server. The match uses the
        // current culture and ignores case.
        foreach (var g in Guilds.Where(g => q.Length == 0 || g.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            (g.Protected ? ProtectedGuilds : OtherGuilds).Add(g);
        OnPropertyChanged(nameof(HasProtected));
        OnPropertyChanged(nameof(HasOthers));
        OnPropertyChanged(nameof(ShowGuildFilter));
        OnPropertyChanged(nameof(NoGuildMatch));
        OnPropertyChanged(nameof(ProtectedCount));
        OnPropertyChanged(nameof(ProtectedMembers));
        OnPropertyChanged(nameof(TotalBans));
        OnPropertyChanged(nameof(TotalReviews));
    }

    /// <summary>O servidor selecionado: null na tela de escolha.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(ShowNoShield), nameof(ShowPickServer), nameof(ShowServersPage))]
    public partial GuildRow? Selected { get; set; }

    /// <summary>A visão geral do servidor aberto: regras e cargo.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasServer), nameof(RoleText), nameof(IsCustomRules))]
    public partial Server? Server { get; set; }

    /// <summary>Buscando a lista dos servidores do Shield (traz cada um consultando no Discord: demora mais).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(NoGuilds), nameof(ShowPickServer), nameof(GuildsFirstLoad))]
    public partial bool GuildsLoading { get; set; }

    /// <summary>Buscando um servidor ao escolher na lista: a tela não fica branca até chegar a resposta.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(ShowPickServer))]
    public partial bool ServerLoading { get; set; }

    /// <summary>Mensagem de erro de qualquer tela; a janela mostra uma faixa quando não é nula.</summary>
    [ObservableProperty] public partial string? Error { get; set; }

    /// <summary>Em qual tela o servidor aberto está: o menu lateral acompanha. Cada tela busca os próprios dados ao abrir.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TabTitle))]
    public partial AdminTab Tab { get; set; }

    public string TabTitle => Tab switch
    {
        AdminTab.Review => "Revisão",
        AdminTab.History => "Histórico",
        AdminTab.Bans => "Banidos",
        AdminTab.Rules => "Regras",
        _ => "Visão geral",
    };

    /// <summary>Nome do cargo escolhido, consultado no Discord (só a sigla no rodapé podia enganar).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RoleText))] public partial string? RoleName { get; set; }

    public int TotalReviews => Guilds.Sum(g => g.Reviews);
    public bool HasSelection => Selected is not null;
    public bool HasServer => Server is not null;
    public int ProtectedCount => Guilds.Count(g => g.Protected);
    public int TotalBans => Guilds.Sum(g => g.Banned);
    /// <summary>Total de membros dos servidores protegidos, com separador de milhar.</summary>
    public string ProtectedMembers => Guilds.Where(g => g.Protected).Sum(g => g.Card.Members ?? 0).ToString("N0", new CultureInfo("pt-BR"));
    /// <summary>O servidor aberto ainda não tem o Shield.</summary>
    public bool ShowNoShield => Selected is { } selected && !selected.Protected;
    public bool ShowPickServer => Selected is null && !ServerLoading && !GuildsLoading && Guilds.Count > 0;

    /// <summary>A lista já chegou ao menos uma vez: antes disso "nenhum servidor" não vale.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoGuilds))]
    public partial bool GuildsReady { get; set; }
    public bool NoGuilds => IsSignedIn && GuildsReady && !GuildsLoading && Guilds.Count == 0;
    public bool GuildsFirstLoad => GuildsLoading && Guilds.Count == 0;

    public string RoleText => Server?.VerifiedRoleId is not null
        ? RoleName ?? "Carregando o nome do cargo…"
        : "Nenhum cargo escolhido ainda";

    /// <summary>Carrega os cartões dos servidores do Shield.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (!IsSignedIn) return;
        var gen = _generation; // trocar de servidor no meio de uma chamada deixa a resposta de lado
        GuildsLoading = true;
        Error = null;
        var result = await _client.GuildsAsync();
        // Cleared before the generation check, so a list dropped by a server switch or a sign-out
        // does not leave the loading views on.
        GuildsLoading = false;
        if (gen != _generation) return;
        // Sem rede a lista mostrada fica como está: nunca se sabe o que aconteceu com os servidores.
        if (result.Value is not { } cards) { Error = result.Error; return; }
        // Set only after a successful load. Before this, an empty list does not count as "no
        // servers".
        GuildsReady = true; // a partir daqui os contadores valem
        // Protegidos primeiro, cada grupo em ordem alfabética; a página é que separa e marca o selecionado.
        var ordered = cards.OrderByDescending(g => g.Protected).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Existing rows are reused by id. Selected and the ReferenceEquals check in SelectAsync
        // keep pointing at the same objects after a refresh.
        var byId = Guilds.ToDictionary(g => g.Id);
        Guilds.Clear();
        foreach (var g in ordered)
        {
            // A linha que já existia fica e só ajusta os próprios números.
            if (!byId.TryGetValue(g.Id, out var existing)) existing = new GuildRow(g);
            else existing.Update(g);
            Guilds.Add(existing);
        }
        Motion.ListLoaded();
        SplitGuilds();
        OnPropertyChanged(nameof(TotalReviews));
        OnPropertyChanged(nameof(NoGuilds));
        OnPropertyChanged(nameof(ShowPickServer));
        GuildsLoaded?.Invoke(cards);
        // O servidor aberto recarrega: senão seguiria com a cópia anterior na memória.
        if (Selected is { } picked)
            await SelectAsync(Guilds.FirstOrDefault(g => g.Id == picked.Id));
    }

    /// <summary>A lista de servidores chegou (inteira ou só os contadores).</summary>
    public event Action<IReadOnlyList<GuildCard>>? GuildsLoaded;

    /// <summary>
    /// Cada troca de servidor começa uma rodada nova: as chamadas anteriores que voltarem atrasadas
    /// são deixados de lado, senão o servidor escolhido agora poderia aparecer com os dados do outro.
    /// </summary>
    [RelayCommand]
    private async Task SelectAsync(GuildRow? row)
    {
        // The previous server's calls are cancelled and the generation moves on, so late answers
        // from them are ignored and a cancelled load ends quietly.
        _load.Cancel();
        _load = new CancellationTokenSource();
        var ct = _load.Token;
        var gen = ++_generation;
        foreach (var g in Guilds) g.IsSelected = ReferenceEquals(g, row);
        Selected = row;
        Server = null;
        ResetLists();
        // With no row, or a server without the Shield, no server data is fetched. ShowNoShield
        // covers the unprotected case.
        if (row is null || !row.Protected)
        {
            ServerLoading = false;
            return;
        }
        ServerLoading = true;
        Error = null;
        ShieldResponse<Server> server;
        try { server = await _client.ServerAsync(row.Id, ct); } // a visão geral de um servidor: regras e cargos
        catch (OperationCanceledException) { return; }
        if (gen != _generation) return;
        ServerLoading = false;
        if (server.Value is not { } info) { Error = server.Error; return; }
        Server = info;
        Motion.ListLoaded();
        Presets.Clear();
        // Presets are rebuilt for each server, marking the one the server currently uses.
        foreach (var p in PresetInfo.All) Presets.Add(new PresetRow(p, p.Id == info.Preset));
        // O nome do cargo é uma consulta no Discord: a visão geral aparece na hora e o nome chega depois.
        LoadRoleNameAsync(row.Id, info.VerifiedRoleId, gen, ct);
        await LoadTabAsync(reset: true);
    }

    [RelayCommand]
    private async Task BackToServersAsync()
    {
        // Set before deselecting, so reopening a server starts on the overview.
        Tab = AdminTab.Overview; // por fora nada muda: o painel reabre na visão geral
        await SelectAsync(null);
        await RefreshCountsAsync();
    }

    /// <summary>Seleciona o servidor pelo id: serve para abrir direto na fila de revisão vindo da tela inicial.</summary>
    public async Task OpenReviewAsync(string guildId)
    {
        // A call coming straight from the start screen may find the list empty, so it loads first.
        // Tab is set before SelectAsync so the review list is what loads. An unknown id changes
        // the tab but selects nothing.
        // Support is left first, as OpenSupportAsync leaves the server, so only one page shows.
        LeaveSupport();
        if (Guilds.Count == 0) await RefreshAsync();
        Tab = AdminTab.Review;
        if (Guilds.FirstOrDefault(g => g.Id == guildId) is { } g) await SelectAsync(g);
    }

    private async Task LoadRoleNameAsync(string guildId, string? roleId, int gen, CancellationToken ct)
    {
        // Cleared first, so RoleText shows the loading text until the answer arrives.
        RoleName = null;
        if (roleId is null) return;
        var roles = await _client.RolesAsync(guildId, ct);
        // A role id missing from the returned list shows the "no longer exists" text.
        if (gen == _generation) RoleName = roles.Value?.FirstOrDefault(r => r.Id == roleId)?.Name ?? "Cargo que não existe mais no Discord";
    }

    /// <summary>Abre uma aba do menu e carrega a própria lista ao abrir.</summary>
    [RelayCommand]
    private async Task OpenTabAsync(AdminTab tab)
    {
        Tab = tab;
        await LoadTabAsync(reset: false);
    }

    /// <summary>Esvazia as três listas: o servidor novo busca tudo de novo.</summary>
    private void ResetLists()
    {
        // Start is used to reset each state, then Loading is turned off, so no spinner shows until
        // a tab loads.
        ReviewState.Start(reset: true); ReviewState.Loading = false;
        HistoryState.Start(reset: true); HistoryState.Loading = false;
        BansState.Start(reset: true); BansState.Loading = false;
        Review.Clear(); History.Clear(); Bans.Clear();
        ReviewHasNews = false;
    }

    /// <summary>A aba aberta busca os próprios dados; o histórico guarda o que já carregou para abrir sem buscar de novo.</summary>
    private Task LoadTabAsync(bool reset) => Server is null ? Task.CompletedTask : Tab switch
    {
        AdminTab.Review => LoadReviewAsync(),
        AdminTab.History => HistoryState.Loaded && !reset ? Task.CompletedTask : LoadHistoryAsync(reset: true),
        AdminTab.Bans => LoadBansAsync(),
        _ => Task.CompletedTask,
    };

    /// <summary>Releitura leve dos contadores (só a fila de revisão e o total de banidos), sem refazer a lista de casos.</summary>
    public async Task RefreshCountsAsync()
    {
        if (!IsSignedIn) return;
        var gen = _generation;
        var result = await _client.GuildsAsync();
        if (result.Value is not { } cards || gen != _generation) return;
        var protecidos = Guilds.Where(g => g.Protected).Select(g => g.Id).ToHashSet();
        // Cards for servers not already in the list are ignored. Only RefreshAsync adds new rows.
        foreach (var c in cards) Guilds.FirstOrDefault(g => g.Id == c.Id)?.Update(c);
        // Só refaz a separação se os protegidos mudaram: senão as listas ficam onde estão.
        if (!protecidos.SetEquals(Guilds.Where(g => g.Protected).Select(g => g.Id))) SplitGuilds();
        OnPropertyChanged(nameof(TotalReviews));
        OnPropertyChanged(nameof(TotalBans));
        OnPropertyChanged(nameof(ProtectedMembers));
        GuildsLoaded?.Invoke(cards);
        // The news flag is raised when the server's review count differs from the number of rows
        // on screen, and only after the review list has loaded.
        if (Server is { } current && ReviewState.Loaded
            && cards.FirstOrDefault(g => g.Id == current.GuildId)?.Stats?.Review is { } reviews && reviews != Review.Count)
            ReviewHasNews = true;
    }

    [RelayCommand] private void DismissError() => Error = null;

    // ——— Suporte ——————————————————————————————————————————————

    public bool HasSupportOpen => SupportSelected is not null;
    public bool HasSupportConversations => SupportList.Count > 0;

    /// <summary>Esta conta atende suporte?</summary>
    [ObservableProperty] public partial bool IsSupportStaff { get; set; }
    [ObservableProperty] public partial int SupportPending { get; set; }

    /// <summary>Consulta leve do sininho do menu lateral. Nulo quando a conta não atende ou não há acesso agora.</summary>
    public async Task<int?> SupportWaitingAsync()
    {
        if (!IsSignedIn) return null;
        var result = await _client.SupportPendingAsync();
        if (result.Value is not { } pending) return null;
        // Any successful answer marks the account as staff. A failure returns null without
        // clearing the flag.
        IsSupportStaff = true;
        SupportPending = pending.Waiting;
        return pending.Waiting;
    }

    /// <summary>A aba Suporte: lista própria, pensada para muitos atendimentos ao mesmo tempo.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowServersPage))] public partial bool ShowSupport { get; set; }
    public bool ShowServersPage => IsSignedIn && Selected is null && !ShowSupport;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSupportOpen))]
    [NotifyCanExecuteChangedFor(nameof(SendSupportCommand), nameof(CloseConversationCommand))]
    public partial SupportRow? SupportSelected { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendSupportCommand))]
    public partial string SupportDraft { get; set; } = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendSupportCommand))]
    public partial bool SupportSending { get; set; }
    [ObservableProperty] public partial string? SupportError { get; set; }

    /// <summary>De quem é a conversa aberta: só conta e avisos, sem o que digitaram. Nulo enquanto carrega ou sem conversa.</summary>
    [ObservableProperty] public partial SupportInfo? SupportPerson { get; set; }

    /// <summary>A ficha de quem conversa: só informação, nunca o que digitaram (o site é o lugar da conversa).</summary>
    private static SupportInfo ToInfo(SupportPerson p, string sector)
    {
        var facts = new List<SupportFact>();
        // Null or empty values are skipped, so the sheet lists only what is known.
        static void Add(string label, string? value, List<SupportFact> facts)
        { if (!string.IsNullOrEmpty(value)) facts.Add(new SupportFact(label, value)); }

        Add("ID do Discord", p.DiscordId, facts);
        Add("Conta no Shield desde", p.AccountSince?.ToLocalTime().ToString("dd/MM/yyyy"), facts);
        Add("Conta do Discord desde", p.DiscordSince?.ToLocalTime().ToString("dd/MM/yyyy"), facts);
        if (p.TwoFactor is { } twoFactor) Add("Duas etapas no Discord", twoFactor ? "Ligada" : "Desligada", facts);
        // A null DiscordId is a visitor without an account. The account counters are replaced by
        // that note.
        if (p.DiscordId is not null)
        {
            Add("Servidores ativados", p.Servers.ToString(), facts);
            Add("Atendimentos", p.Conversations.ToString(), facts);
        }
        else facts.Add(new SupportFact("Conta", "Sem conta: conversou sem entrar no site."));
        Add("Setor", sector, facts);
        Add("Abriu em", PageName(SafeText.Clean(p.Page, 200)), facts);
        Add("Começou em", p.StartedAt.ToLocalTime().ToString("dd/MM HH:mm"), facts);

        var name = SafeText.Clean(p.Name, 100);
        return new SupportInfo(name is { Length: > 0 } ? name : "Visitante", p.AvatarUrl, p.Online,
            p.Online ? "Online agora" : $"Visto por último {Ago(p.LastSeenAt)}", facts);
    }

    /// <summary>
    /// Matched by prefix: "/painel/123" gives "Painel". An unknown path is shown as it came, and
    /// null shows empty.
    /// </summary>
    private static string PageName(string? path) => path == "/" ? "Página inicial"
        : path?.StartsWith("/painel") == true ? "Painel"
        : path?.StartsWith("/conta") == true ? "Minha conta"
        : path?.StartsWith("/privacidade") == true ? "Privacidade"
        : path?.StartsWith("/termos") == true ? "Termos"
        : path?.StartsWith("/agent") == true ? "Conectar o PrivoRix" : path ?? "";

    private static string Ago(DateTimeOffset at)
    {
        var span = DateTimeOffset.UtcNow - at;
        // Example: 90 minutes gives "há 1 h" and 25 hours gives "há 1 d". A time in the future
        // counts as "agora há pouco".
        return span.TotalMinutes < 1 ? "agora há pouco"
            : span.TotalHours < 1 ? $"há {(int)span.TotalMinutes} min"
            : span.TotalDays < 1 ? $"há {(int)span.TotalHours} h"
            : $"há {(int)span.TotalDays} d";
    }

    /// <summary>
    /// An unrecognised note falls back to the hand-off text.
    /// </summary>
    private static string NoteText(string text) => text switch
    {
        "closed" => "Atendimento encerrado.",
        "unknown" => "Sentinel não achou a resposta e pediu mais detalhes.",
        "sector" => "Conversa voltou para o atendimento geral.",
        _ when text.StartsWith("sector:") => $"Conversa passada para {SafeText.Clean(text["sector:".Length..], 60)}.",
        _ when text.StartsWith("handoff:asked:") => $"Sentinel passou para {SafeText.Clean(text["handoff:asked:".Length..], 60)}.",
        _ => "Sentinel passou para a equipe.",
    };

    /// <summary>
    /// System messages become notes with no author. For the others, "ai" shows Sentinel, staff
    /// falls back to "Equipe", and anyone else to "Visitante".
    /// </summary>
    private static SupportLine ToLine(SupportMessageItem m) => m.Author switch
    {
        "system" => new(m.Id, "", NoteText(m.Text), false, true),
        _ => new(m.Id,
            m.Author == "ai" ? "Sentinel" : m.Author == "staff" ? SafeText.Clean(m.AuthorName, 100) is { Length: > 0 } name ? name : "Equipe" : SafeText.Clean(m.AuthorName, 100) is { Length: > 0 } visitor ? visitor : "Visitante",
            SafeText.Clean(m.Text, 2000), m.Author == "staff", false, m.AvatarUrl, m.Author == "ai"),
    };

    /// <summary>A fila: todos os atendimentos, logo que crescem.</summary>
    public ObservableCollection<SupportRow> SupportList { get; } = [];
    /// <summary>A conversa aberta no momento, em ordem de chegada.</summary>
    public ObservableCollection<SupportLine> SupportLines { get; } = [];

    [RelayCommand]
    public async Task OpenSupportAsync()
    {
        // Leaving the open server first, so the support page replaces the panel.
        if (Selected is not null) await SelectAsync(null);
        ShowSupport = true;
        await RefreshSupportAsync();
        // Enquanto a aba está aberta a fila de quem atende confere de tempos em tempos, como o site faz com a página aberta.
        _supportTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = SupportEvery };
        _supportTimer.Tick -= OnSupportTick;
        _supportTimer.Tick += OnSupportTick;
        // While paused the timer stays stopped. ResumeSupport restarts it.
        if (!_supportPaused) _supportTimer.Start();
    }

    private void OnSupportTick(object? sender, EventArgs e) => _ = RefreshSupportAsync();

    /// <summary>A página deixa de ser visível (trocou de aba): para de consultar atendimentos neste dispositivo.</summary>
    public void PauseSupport()
    {
        _supportPaused = true;
        _supportTimer?.Stop();
    }

    public void ResumeSupport()
    {
        _supportPaused = false;
        // Resuming restarts polling only while the support tab is open.
        if (!ShowSupport) return;
        _supportTimer?.Start();
        _ = RefreshSupportAsync();
    }

    private void ForgetSupport()
    {
        LeaveSupport();
        SupportList.Clear();
        OnPropertyChanged(nameof(HasSupportConversations));
        IsSupportStaff = false;
        SupportPending = 0;
        SupportDraft = "";
    }

    [RelayCommand] private void LeaveSupport()
    {
        _supportTimer?.Stop();
        ShowSupport = false;
        SupportSelected = null;
        SupportPerson = null;
        SupportLines.Clear();
    }

    private async Task RefreshSupportAsync()
    {
        var result = await _client.SupportInboxAsync();
        // ShowSupport is checked after the await, so an inbox arriving after the user left the tab
        // is dropped.
        if (result.Value is not { } list || !ShowSupport) return;
        var keep = SupportSelected?.Id;
        var rows = list.Select(c =>
        {
            var name = SafeText.Clean(c.Name, 100);
            var who = name is { Length: > 0 } ? name : "Visitante";
            var preview = SafeText.Clean(c.Preview, 120);
            var status = StatusText(c.Status);
            var urgent = c.Status == "waiting";
            var date = c.LastMessageAt.ToLocalTime().ToString("dd/MM HH:mm");
            return new SupportRow(c.Id, who, preview, status, urgent, date, c.AvatarUrl, c.Online, SafeText.Clean(c.SectorName, 60));
        }).ToList(); // linha já na tela fica, só o que chegou ou saiu entra ou sai
        // Rows are compared by position and replaced only where they differ, so unchanged rows
        // stay on screen.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i == SupportList.Count) SupportList.Add(rows[i]);
            else if (SupportList[i] != rows[i]) SupportList[i] = rows[i];
        }
        while (SupportList.Count > rows.Count) SupportList.RemoveAt(SupportList.Count - 1);
        OnPropertyChanged(nameof(HasSupportConversations));
        // The open conversation is found again by id after its row was replaced. It falls back to
        // the first row, or null on an empty inbox.
        SupportSelected = SupportList.FirstOrDefault(r => r.Id == keep) ?? SupportList.FirstOrDefault();
        await LoadConversationAsync();
    }

    private static string StatusText(string status) => status switch
    {
        "waiting" => "Esperando",
        "human" => "Em atendimento",
        "ai" => "Com Sentinel",
        _ => "Encerrada",
    };

    /// <summary>Carrega a conversa aberta e a ficha de quem conversa.</summary>
    private async Task LoadConversationAsync()
    {
        var row = SupportSelected;
        if (row is null) { SupportLines.Clear(); SupportPerson = null; return; }
        var result = await _client.SupportConversationAsync(row.Id);
        // Dropped if another conversation was picked while this one loaded.
        if (result.Value is null || SupportSelected?.Id != row.Id) return;
        SupportPerson = result.Value.Person is { } person ? ToInfo(person, row.Sector) : null;
        // Mesma quantidade e mesma última mensagem: nada mudou.
        if (SupportLines.Count == result.Value.Messages.Count
            && SupportLines.LastOrDefault()?.Id == result.Value.Messages.LastOrDefault()?.Id) return;
        var messages = result.Value.Messages;
        var kept = SupportLines.Count;
        // Example: 10 lines shown, 12 returned, and the 10th ids match, so 2 lines are appended.
        // With 12 shown and 10 returned, the list is rebuilt.
        if (kept == 0 || kept > messages.Count || SupportLines[kept - 1].Id != messages[kept - 1].Id)
        { SupportLines.Clear(); kept = 0; } // conversa menor ou diferente: refaz desta vez
        // Só anexa o que é novo.
        foreach (var message in messages.Skip(kept)) SupportLines.Add(ToLine(message));
    }

    [RelayCommand]
    private async Task PickConversationAsync(SupportRow row)
    {
        SupportSelected = row;
        SupportError = null;
        SupportDraft = "";
        // Cleared so the next load rebuilds the new conversation from the start.
        SupportLines.Clear();
        await LoadConversationAsync();
    }

    private bool CanSendSupport() => SupportSelected is not null && !SupportSending && !string.IsNullOrWhiteSpace(SupportDraft);
    [RelayCommand(CanExecute = nameof(CanSendSupport))]
    private async Task SendSupportAsync()
    {
        SupportSending = true;
        SupportError = null;
        // CanSendSupport guarantees a selection here. The draft is sent trimmed.
        var result = await _client.SupportReplyAsync(SupportSelected!.Id, SupportDraft.Trim());
        SupportSending = false;
        if (result.Value is null) { SupportError = result.Error; return; }
        SupportDraft = "";
        // The conversation is reloaded rather than the reply appended, so the lines keep the
        // server's ids.
        await RefreshSupportAsync();
    }

    /// <summary>Encerrar espera o aval de quem usa, igual ao que pede aprovar, recusar e sair do painel.</summary>
    private bool HasConversation() => SupportSelected is not null;
    [RelayCommand(CanExecute = nameof(HasConversation))]
    private async Task CloseConversationAsync()
    {
        // Taken before the question, so the refresh cannot swap the conversation that is closed.
        var conversation = SupportSelected!;
        if (!await AskAsync("Encerrar este atendimento?", "Se a pessoa escrever de novo, a conversa reabre.", "Encerrar", false)) return;
        var result = await _client.SupportCloseAsync(conversation.Id);
        if (result.Value is null) SupportError = result.Error;
        // Refreshes even after a failed close, so the inbox shows the server's state.
        await RefreshSupportAsync();
    }

    // A fila e a conversa aberta conferem a cada cinco segundos.
    private static readonly TimeSpan SupportEvery = TimeSpan.FromSeconds(5);
}
