using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix;

/// <summary>
/// A janela de confirmação: o link do site abre o pedido, a pessoa confirma, e o app manda a
/// identificação do computador e a prova do TPM. Em casa mostra os servidores vivos e o histórico.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IShieldClient _client;
    private readonly IDeviceFingerprintReader _reader;
    private readonly ConfirmationHistory _history;
    private readonly Func<ITpmChip> _tpmFactory;
    /// <summary>Each link or return home starts over; whatever the previous one was still doing is cancelled.</summary>
    private CancellationTokenSource _run = new();
    private ShieldLink? _link;

    public MainViewModel(IShieldClient client, IDeviceFingerprintReader reader, ConfirmationHistory history,
        Func<ITpmChip> tpmFactory)
    {
        _client = client;
        _reader = reader;
        _history = history;
        _tpmFactory = tpmFactory;
    }

    /// <summary>Recém-instalado: a tela inicial dá as boas-vindas.</summary>
    public bool JustInstalled { get; init; }

    /// <summary>Links may name a plain-http Shield on this computer, for local development.</summary>
    public bool AllowLocal { get; init; }

    [ObservableProperty] public partial Screen Screen { get; set; }

    [ObservableProperty] public partial string ServerName { get; set; } = "";
    [ObservableProperty] public partial string? ServerIconUrl { get; set; }
    [ObservableProperty] public partial string MemberName { get; set; } = "";
    [ObservableProperty] public partial string ExpiresText { get; set; } = "";
    [ObservableProperty] public partial string Error { get; set; } = "";

    /// <summary>As etapas do envio, marcadas conforme terminam.</summary>
    public ObservableCollection<PartItem> Steps { get; } = [];
    public ObservableCollection<LiveRow> Live { get; } = [];
    public ObservableCollection<SentItem> History { get; } = [];
    public bool HasLive => Live.Count > 0;
    public bool HasHistory => History.Count > 0;

    /// <summary>A confirmação usa o cargo ao vivo: servidor, nome e o token do vínculo.</summary>
    public event Action<string, string, string>? LiveLinked;
    public event Action<string>? LiveStopped;
    /// <summary>O servidor recebeu a confirmação.</summary>
    public event Action<string>? Confirmed;

    /// <summary>Only the shape: the full check happens in OpenAsync, which shows its own failure.</summary>
    public bool Accepts(string link) => ShieldLink.LooksLikeLink(link);

    public void ShowHome()
    {
        Restart();
        History.Clear();
        foreach (var item in _history.Load()) History.Add(item);
        OnPropertyChanged(nameof(HasHistory));
        Screen = Screen.Home;
    }

    public async Task OpenAsync(string text)
    {
        var ct = Restart();
        if (ShieldLink.Parse(text, AllowLocal) is not { } link)
        {
            Fail("Este link não é um pedido válido do Zaldatec Shield. Volte ao navegador e tente de novo.");
            return;
        }
        _link = link;
        Screen = Screen.Loading;
        try
        {
            var result = await _client.ChallengeAsync(link, ct);
            if (result.Value is not { } challenge) { Fail(result.Error); return; }
            ServerName = SafeText.Clean(challenge.ServerName);
            ServerIconUrl = challenge.ServerIconUrl;
            MemberName = SafeText.Clean(challenge.MemberName);
            ExpiresText = $"O pedido vale até {challenge.ExpiresAt.ToLocalTime():HH:mm}.";
            Screen = Screen.Request;
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (Screen != Screen.Request || _link is not { } link) return;
        var ct = _run.Token;
        var device = new PartItem("Identificação do computador");
        var chip = new PartItem("Prova do chip de segurança (TPM)");
        var report = new PartItem("Envio ao Zaldatec Shield");
        Steps.Clear();
        foreach (var step in new[] { device, chip, report }) Steps.Add(step);
        Screen = Screen.Working;
        try
        {
            var fingerprint = await _reader.ReadAsync(ct);
            device.Done = true;
            // The chip's calls block, so the whole proof runs off the window's thread.
            var proof = await Task.Run(() => ProveAsync(link, ct), ct);
            if (proof is null)
            {
                Fail("O Zaldatec Shield não aceitou a prova do chip de segurança. Volte ao navegador e tente de novo.");
                return;
            }
            chip.Done = true;
            var result = await _client.ReportAsync(link, fingerprint, proof, ct);
            if (result.Value is not { } answer) { Fail(result.Error); return; }
            report.Done = true;
            var name = SafeText.Clean(answer.ServerName) is { Length: > 0 } clean ? clean : ServerName;
            var codes = fingerprint.Hashes.Sum(kind => kind.Value.Count);
            _history.Add(new SentItem($"{name} · {DateTime.Now:dd/MM/yyyy HH:mm}",
                $"{codes} códigos do computador e a prova do TPM"));
            if (answer is { UsesLive: true, GuildId: { } guild, LiveToken: { } token })
                LiveLinked?.Invoke(guild, name, token);
            ServerName = name;
            Screen = Screen.Success;
            Confirmed?.Invoke(name);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is InvalidOperationException or FormatException or DllNotFoundException)
        {
            // No TPM, a chip that refuses the session, or an answer it can't read.
            Fail("Não deu para usar o chip de segurança (TPM) deste computador. Sem ele a confirmação não é possível.");
        }
    }

    /// <summary>
    /// The chip's two rounds with the server: its certificates open a session that the server
    /// salted, and the server's authorization runs a command inside it. Null when a step is refused.
    /// </summary>
    private async Task<TpmProof?> ProveAsync(ShieldLink link, CancellationToken ct)
    {
        using var tpm = _tpmFactory();
        if (await _client.StartTpmAsync(link, tpm.Certificates(), ct) is not { } start) return null;
        var nonceTpm = tpm.StartSession(Convert.FromBase64String(start.EncryptedSalt), Convert.FromBase64String(start.NonceCaller));
        if (await _client.AuthorizeTpmAsync(link, nonceTpm, ct) is not { } authorization) return null;
        return tpm.Run(Convert.FromBase64String(authorization.NonceCaller), Convert.FromBase64String(authorization.Hmac),
            (byte)authorization.Attributes);
    }

    [RelayCommand]
    private void Cancel() => ShowHome();

    [RelayCommand]
    private void StopLive(LiveRow row)
    {
        Live.Remove(row);
        OnPropertyChanged(nameof(HasLive));
        LiveStopped?.Invoke(row.GuildId);
    }

    public void SetLive(IReadOnlyList<LiveState> states)
    {
        Live.Clear();
        foreach (var state in states) Live.Add(new LiveRow(state.GuildId, state.ServerName, state.Live));
        OnPropertyChanged(nameof(HasLive));
    }

    private CancellationToken Restart()
    {
        _run.Cancel();
        _run = new CancellationTokenSource();
        return _run.Token;
    }

    private void Fail(string? error)
    {
        Error = error ?? "O Zaldatec Shield recusou o pedido. Volte ao navegador e tente de novo.";
        Screen = Screen.Failed;
    }
}
