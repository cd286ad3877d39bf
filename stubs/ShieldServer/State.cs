// Stand-in for the Zaldatec Shield server (see Program.cs): what it knows, kept in memory only.
using System.Security.Cryptography;
using PrivoRix.Admin;

namespace ShieldServer;

/// <summary>A device link the site handed out: who is asked, for which server, and how far it got.</summary>
public sealed class LinkRequest(string token, string guildId, string memberId, string memberName, DateTimeOffset expiresAt)
{
    public string Token { get; } = token;
    public string GuildId { get; } = guildId;
    public string MemberId { get; } = memberId;
    public string MemberName { get; } = memberName;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public bool TpmStarted { get; set; }
    public bool TpmAuthorized { get; set; }
    public bool Used { get; set; }
}

public sealed class GuildState
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string IconUrl { get; init; }
    public bool Protected { get; init; }
    public bool UsesLive { get; init; }
    public int Members { get; init; }
    public string? VerifiedRoleId { get; init; }
    public List<RoleOption> Roles { get; init; } = [];
    public string Preset { get; set; } = "balanced";
    public DateTimeOffset? BansSyncedAt { get; set; }
    public List<Verification> Verifications { get; } = [];
    public List<Ban> Bans { get; } = [];

    public ServerStats Stats => new(
        Verifications.Count(v => v.Outcome == "approved"), Verifications.Count(v => v.Outcome == "review"),
        Verifications.Count(v => v.Outcome == "denied"), Bans.Count);

    // A card's problem is null when there is none: the panel reads any text, even empty, as one.
    public GuildCard Card => new(Id, Name, IconUrl, true, Protected, null!, VerifiedRoleId is not null, Stats, Members);

    public Server Server => new(Id, Name, IconUrl, VerifiedRoleId!, true, false, "", BansSyncedAt, Stats, Preset);
}

public sealed class Conversation
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Name { get; init; }
    public string Status { get; set; } = "waiting";
    public required string Page { get; init; }
    public required string SectorName { get; init; }
    public bool Online { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public required SupportPerson Person { get; init; }
    public List<SupportMessageItem> Messages { get; } = [];

    public SupportInboxItem Item => new(Id, Status, Name, Messages.LastOrDefault()?.Text, Page, CreatedAt,
        Messages.LastOrDefault()?.CreatedAt ?? CreatedAt, Person.AvatarUrl, Online, Person.LastSeenAt, SectorName);

    public SupportConversationView View => new(Id, Status, [.. Messages], Person);
}

/// <summary>Everything the stand-in knows. One lock guards it all; every answer is computed from it.</summary>
public sealed class ShieldState
{
    public Lock Gate { get; } = new();
    public Me User { get; } = new(Guid.NewGuid(), "200000000000000001", "Ana Moderadora", Avatar(1));
    public List<GuildState> Guilds { get; } = [];
    public Dictionary<string, LinkRequest> Links { get; } = [];
    /// <summary>Sign-in codes, each bound to the PKCE challenge it was issued for, used once.</summary>
    public Dictionary<string, (string Challenge, DateTimeOffset Until)> Codes { get; } = [];
    public HashSet<string> Sessions { get; } = [];
    /// <summary>Live tokens: the server each one stands for, and whether its computer is on.</summary>
    public Dictionary<string, (string GuildId, bool Online)> Live { get; } = [];
    public Dictionary<string, DateTimeOffset> Presence { get; } = [];
    public List<Conversation> Support { get; } = [];

    public static string Avatar(int n) => $"https://cdn.discordapp.com/embed/avatars/{n % 6}.png";
    public static string Random64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));
    public static string RandomHex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    public static string RandomUrlSafe(int bytes) => Random64(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public GuildState? Guild(string id) => Guilds.FirstOrDefault(g => g.Id == id);

    /// <summary>A few servers, members, requests and support conversations to start from.</summary>
    public static ShieldState Seed(DateTimeOffset now)
    {
        var state = new ShieldState();
        var cafe = new GuildState
        {
            Id = "100000000000000001", Name = "Café dos Devs", IconUrl = Avatar(2), Protected = true, UsesLive = true,
            Members = 1234, VerifiedRoleId = "300000000000000001",
            Roles = [new("300000000000000001", "Verificado", 5, "#4ADE80"), new("300000000000000002", "Moderação", 9, "#8B7BFF")],
        };
        var books = new GuildState
        {
            Id = "100000000000000002", Name = "Clube do Livro", IconUrl = Avatar(3), Protected = true, Members = 87, Preset = "casual",
        };
        state.Guilds.AddRange([cafe, books,
            new GuildState { Id = "100000000000000003", Name = "Servidor de Testes", IconUrl = Avatar(4), Members = 3 }]);

        Verification Attempt(string member, string name, string outcome, int score, TimeSpan ago, bool young = false) => new(
            Guid.NewGuid(), member, "web", outcome, score,
            outcome == "approved" ? [] : [new Reason("vpn", "Conexão por VPN", 30, false)],
            now - ago, outcome == "approved" ? "ok" : "", "", outcome == "review" ? null : now - ago,
            name, Avatar(member.Length + name.Length), now - TimeSpan.FromDays(young ? 9 : 700),
            [new CheckResult("robot", "Desafio anti-robô", "ok", "Passou"),
             new CheckResult("vpn", "Conexão", outcome == "approved" ? "ok" : "warn", outcome == "approved" ? "Direta" : "VPN")],
            0, false, false);
        cafe.Verifications.AddRange([
            Attempt("400000000000000001", "joao.silva", "approved", 0, TimeSpan.FromDays(3)),
            Attempt("400000000000000002", "mari", "denied", 80, TimeSpan.FromDays(2)),
            Attempt("400000000000000003", "pedro_h", "review", 40, TimeSpan.FromHours(30), young: true),
            Attempt("400000000000000003", "pedro_h", "review", 45, TimeSpan.FromHours(5), young: true),
            Attempt("400000000000000004", "lu.costa", "review", 35, TimeSpan.FromMinutes(40)),
            Attempt("400000000000000005", "rafa", "approved", 5, TimeSpan.FromMinutes(10)),
        ]);
        cafe.Bans.AddRange([
            new Ban("400000000000000009", "Spam de convites", "command", now - TimeSpan.FromDays(12)),
            new Ban("400000000000000010", "", "sync", now - TimeSpan.FromDays(30)),
        ]);
        books.Verifications.Add(Attempt("400000000000000006", "bia", "approved", 0, TimeSpan.FromDays(1)));

        foreach (var (guild, member, name) in new[]
                 {
                     (cafe, "400000000000000007", "carla"), (cafe, "400000000000000008", "dudu"),
                     (books, "400000000000000011", "helena"),
                 })
        {
            var token = RandomHex(24);
            state.Links[token] = new LinkRequest(token, guild.Id, member, name, now + TimeSpan.FromHours(2));
        }

        var waiting = new Conversation
        {
            Name = "carla", Page = "/painel", SectorName = "Geral", Online = true, CreatedAt = now - TimeSpan.FromMinutes(12),
            Person = new SupportPerson("carla", Avatar(5), "400000000000000007", now - TimeSpan.FromDays(40),
                now - TimeSpan.FromDays(900), true, 2, 1, true, now, "/painel", now - TimeSpan.FromMinutes(12)),
        };
        waiting.Messages.AddRange([
            new SupportMessageItem(Guid.NewGuid(), "visitor", "carla", "Oi! O bot não me deu o cargo depois da verificação.", now - TimeSpan.FromMinutes(12)),
            new SupportMessageItem(Guid.NewGuid(), "ai", null, "Você pode conferir se a verificação terminou no site?", now - TimeSpan.FromMinutes(11)),
            new SupportMessageItem(Guid.NewGuid(), "system", null, "handoff:asked:Equipe", now - TimeSpan.FromMinutes(10)),
        ]);
        var human = new Conversation
        {
            Name = "Visitante", Status = "human", Page = "/", SectorName = "Geral", CreatedAt = now - TimeSpan.FromHours(3),
            Person = new SupportPerson(null, null, null, null, null, null, 0, 1, false, now - TimeSpan.FromHours(2), "/", now - TimeSpan.FromHours(3)),
        };
        human.Messages.AddRange([
            new SupportMessageItem(Guid.NewGuid(), "visitor", null, "Como coloco o Shield no meu servidor?", now - TimeSpan.FromHours(3)),
            new SupportMessageItem(Guid.NewGuid(), "staff", "Ana Moderadora", "Pelo painel do site, em Adicionar servidor.", now - TimeSpan.FromHours(2), Avatar(1)),
        ]);
        state.Support.AddRange([waiting, human]);
        return state;
    }
}
