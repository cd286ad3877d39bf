using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Admin;

namespace PrivoRix.AdminUi;

// ------- linhas de exibição (o card que o Admin já monta, casado com estado local) -------------

/// <summary>Uma guilda na lista: o card do Admin + a seleção, ligada a ele ao vivo.</summary>
public sealed partial class GuildRow : ObservableObject
{
    /// <summary>
    /// The row keeps the card it was given; only Update replaces it.
    /// </summary>
    public GuildRow(GuildCard card) => Card = card;

    public GuildCard Card { get; private set; }

    public string Id => Card.Id;
    public string Name => Card.Name;
    public string? IconUrl => Card.IconUrl;
    /// <summary>
    /// Empty name gives "?"; otherwise the first UTF-16 unit in upper case.
    /// </summary>
    public string Initial => Card.Name.Length > 0 ? Card.Name[..1].ToUpperInvariant() : "?";
    public bool Protected => Card.Protected;
    public int Reviews => Card.Stats?.Review ?? 0;
    public int Approved => Card.Stats?.Approved ?? 0;
    public int Banned => Card.Stats?.ActiveBans ?? 0;

    /// <summary>"1.234 membros" — o texto pronto; " " quando o número ainda não chegou.</summary>
    public string MembersText => Card.Members is { } n
        ? $"{n.ToString("N0", PtBr)} {(n == 1 ? "membro" : "membros")}"
        : " ";

    public bool HasReviews => Reviews > 0;

    /// <summary>
    /// "err" (problema), "warn" (falta o cargo) e "ok" (protegida e pronta) tingem o selo; "off"
    /// quando a guilda não está protegida.
    /// </summary>
    public string State => Card.Protected
        ? (Card.Problem, Card.HasRole) switch { (not null, _) => "err", (_, false) => "warn", _ => "ok" }
        : "off";

    /// <summary>O recado do estado, em português.</summary>
    public string StateText => State switch
    {
        "off" => "desligado",
        "err" => "precisa de atenção",
        "warn" => "falta o cargo",
        _ => "protegido",
    };

    /// <summary>
    /// A legenda inteira da lista — recado do estado + o tanto de gente — calculada AQUI, como
    /// texto pronto.
    /// </summary>
    public string StatusLine => Card is { Protected: true, Members: { } n }
        ? $"{StateText} · {n.ToString("N0", PtBr)} {(n == 1 ? "membro" : "membros")}"
        : StateText;

    [ObservableProperty] private bool isSelected;

    /// <summary>Troca o card e pede pra linha redesenhar tudo.</summary>
    public void Update(GuildCard card)
    {
        Card = card;
        // An empty name in PropertyChanged tells WPF bindings that every property changed, which
        // covers all derived texts.
        OnPropertyChanged(string.Empty); // o bind é compilado; "refrescar tudo" é o que há
    }

    /// <summary>
    /// Fixed pt-BR culture, so 1234 is formatted "1.234" whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");
}

/// <summary>Uma checagem do pedido, já rotulada.</summary>
public sealed record CheckChip(string Label, string Status, string Detail);

/// <summary>Um pedido, com o estado da ação local por cima (finalizando/saindo).</summary>
public sealed partial class VerificationRow : ObservableObject
{
    public VerificationRow(Verification item)
    {
        Item = item;
        // Copied once at construction; the chips never follow later changes to item.Checks.
        Checks = item.Checks.Select(c => new CheckChip(c.Label, c.Status, c.Detail)).ToList().AsReadOnly();
    }

    /// <summary>O registro do Admin, cru.</summary>
    public Verification Item { get; }
    private Verification V => Item;

    public string Name => V.Name ?? "Conta sem perfil no Shield";
    public string DiscordUserId => V.DiscordUserId;
    public string? AvatarUrl => V.AvatarUrl;
    public string Initial => (V.Name is { Length: > 0 } n ? n : "?")[..1].ToUpperInvariant();

    /// <summary>
    /// Banned overrides any outcome, including "review".
    /// </summary>
    public string Outcome => V.Banned ? "banned" : V.Outcome;
    public string OutcomeText => V.Banned ? "banido" : V.Outcome switch
    {
        "approved" => "aprovado",
        "review" => "em revisão",
        "denied" => "recusado",
        _ => V.Outcome,
    };

    public string AgeText => Age(V.AccountCreatedAt);
    /// <summary>Conta com menos de 30 dias.</summary>
    public bool YoungAccount => DateTimeOffset.UtcNow - V.AccountCreatedAt < TimeSpan.FromDays(30);

    /// <summary>
    /// Negative counts fall to the last arm and produce a plural text.
    /// </summary>
    public string? LinkedText => V.Linked switch
    {
        0 => null,
        1 => V.LinkedBanned ? "1 conta ligada, banida" : "1 conta ligada",
        _ => $"{V.Linked} contas ligadas{(V.LinkedBanned ? ", alguma banida" : "")}",
    };
    public bool LinkedBanned => V.LinkedBanned;

    public string? AttemptsText => V.Attempts > 1 ? $"{V.Attempts} tentativas" : null;

    public IReadOnlyList<CheckChip> Checks { get; }
    /// <summary>
    /// Builds a new list on every read; bind once rather than calling it in a loop.
    /// </summary>
    public IReadOnlyList<CheckChip> Alerts => new List<CheckChip>(Checks.Where(c => c.Status != "ok")).AsReadOnly();
    public bool HasAlerts => Checks.Any(c => c.Status != "ok");
    public string OkSummary
    {
        get
        {
            var ok = Checks.Count(c => c.Status == "ok");
            // Examples: 3 of 3 ok gives "todas as 3 checagens ok", 1 of 1 gives "1 checagem ok", 2
            // of 5 gives "2 ok", 0 gives "".
            return ok == 0 ? "" : ok == Checks.Count ? (ok == 1 ? "1 checagem ok" : $"todas as {ok} checagens ok") : ok == 1 ? "1 ok" : $"{ok} ok";
        }
    }

    public string Score => $"{V.Score} pts";
    public string WhenText => When(V.CreatedAt);
    /// <summary>Hora em que pediu; o dia ("HOJE"/"ONTEM"/data) vem em <see cref="Day"/>.</summary>
    public string TimeText => V.CreatedAt.ToLocalTime().ToString("HH:mm");
    [ObservableProperty] private string? dayText;
    public string Day
    {
        get
        {
            var d = V.CreatedAt.ToLocalTime().Date;
            // Compared against the machine's local calendar day, so the same request reads "HOJE"
            // and later "ONTEM" without changing.
            if (d == DateTime.Today) return "HOJE";
            if (d == DateTime.Today.AddDays(-1)) return "ONTEM";
            return V.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy");
        }
    }
    /// <summary>"score · há X" — a linha de apoio de quem não quer uma coluna.</summary>
    public string Meta => $"{V.Score} pts · {When(V.CreatedAt)}";
    public bool Desktop => V.Platform == "desktop";
    /// <summary>
    /// Only "review" can be decided; a banned request still in review stays decidable even though
    /// Outcome shows "banned".
    /// </summary>
    public bool CanDecide => V.Outcome == "review";
    public bool RoleFailed => V.RoleStatus == "failed";

    /// <summary>O que ESTA linha está fazendo — null quando ela está livre pra receber cliques.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private string? busyText;

    /// <summary>Decidida, saindo deslizando.</summary>
    [ObservableProperty] private bool isLeaving;

    /// <summary>Linha parada — botões habilitados, status textual pronto em <see cref="BusyText"/>.</summary>
    public bool IsIdle => BusyText is null;

    private static string Age(DateTimeOffset created)
    {
        var d = (DateTimeOffset.UtcNow - created).TotalDays;
        // From 60 days the age switches to 30-day months: 75 days gives "conta de 2 meses"; 364
        // days gives 12 months; 400 days gives "conta de 1 ano".
        return d < 1 ? "conta de hoje"
             : d < 60 ? $"conta de {(int)d} dia{((int)d == 1 ? "" : "s")}"
             : d < 365 ? $"conta de {(int)(d / 30)} meses"
             : $"conta de {(int)(d / 365)} ano{((int)(d / 365) == 1 ? "" : "s")}";
    }

    public static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // A timestamp in the future gives a negative span and reads "agora".
        var since = DateTimeOffset.Now - local;
        return since < TimeSpan.FromMinutes(1) ? "agora"
             : since < TimeSpan.FromHours(1) ? $"há {(int)since.TotalMinutes} min"
             : local.Date == DateTime.Today ? $"hoje, {local:HH:mm}"
             : local.Date == DateTime.Today.AddDays(-1) ? $"ontem, {local:HH:mm}"
             : $"{local:dd/MM, HH:mm}";
    }
}

public sealed record BanRow(string DiscordUserId, string? Reason, string? Source, string When);

/// <summary>Um preset na lista, marcado quando é o atual.</summary>
public sealed partial class PresetRow : ObservableObject
{
    public PresetRow(PresetInfo info, bool current)
    {
        Info = info;
        isCurrent = current;
    }

    public PresetInfo Info { get; }
    public string Name => Info.Name;
    public string? Text => Info.Text;
    public IReadOnlyList<string> Items => Info.Items;

    [ObservableProperty] private bool isCurrent;
}
