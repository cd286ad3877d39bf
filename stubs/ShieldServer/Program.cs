// Stand-in for the Zaldatec Shield server, which can't be had: a small working replacement for
// local runs of PrivoRix, not the real service. It serves only the routes the project's clients
// call (HttpShieldClient, LiveLink, Presence, AdminClient and the panel's sign-in page), from
// state kept in memory, and listens on loopback only. Sign-in and the TPM are plain stand-ins:
// the sign-in page asks nothing and the TPM steps answer fresh random values.
using System.Text.Json;
using PrivoRix;
using PrivoRix.Admin;
using ShieldServer;

var address = new Uri(Environment.GetEnvironmentVariable("PRIVORIX_SHIELD") ?? "http://127.0.0.1:5080");
if (!address.IsLoopback)
{
    Console.Error.WriteLine("PRIVORIX_SHIELD precisa ser um endereço deste computador (loopback).");
    return 1;
}

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(address.GetLeftPart(UriPartial.Authority));
var app = builder.Build();
var state = ShieldState.Seed(DateTimeOffset.UtcNow);

static IResult Problem(int status, string detail) => Results.Json(new { detail }, statusCode: status);

// ---- The device: challenge, TPM start and authorize, report (HttpShieldClient) ----

LinkRequest? Usable(string? token) =>
    token is not null && state.Links.TryGetValue(token, out var link) && !link.Used && link.ExpiresAt > DateTimeOffset.UtcNow
        ? link : null;

app.MapGet("/v1/device/challenge", (string? token) =>
{
    lock (state.Gate)
    {
        if (Usable(token) is not { } link)
            return Problem(410, "Este pedido não vale mais. Volte ao navegador e peça de novo.");
        var guild = state.Guild(link.GuildId)!;
        return Results.Ok(new ShieldChallenge(guild.Name, guild.IconUrl, link.MemberName, link.ExpiresAt));
    }
});

app.MapPost("/v1/device/tpm/start", (TpmStartBody body) =>
{
    lock (state.Gate)
    {
        if (Usable(body.LinkToken) is not { } link || body.Certificates is null) return Problem(403, "Pedido recusado.");
        link.TpmStarted = true;
        return Results.Ok(new TpmStart(ShieldState.Random64(256), ShieldState.Random64(32)));
    }
});

app.MapPost("/v1/device/tpm/authorize", (TpmAuthorizeBody body) =>
{
    lock (state.Gate)
    {
        if (Usable(body.LinkToken) is not { TpmStarted: true } link || string.IsNullOrEmpty(body.NonceTpm))
            return Problem(403, "Pedido recusado.");
        link.TpmAuthorized = true;
        return Results.Ok(new TpmAuthorization(ShieldState.Random64(32), ShieldState.Random64(32), 1));
    }
});

app.MapPost("/v1/device/report", (ReportBody body) =>
{
    lock (state.Gate)
    {
        if (Usable(body.LinkToken) is not { } link) return Problem(410, "Este pedido não vale mais. Volte ao navegador e peça de novo.");
        if (!link.TpmAuthorized || body.Tpm is null) return Problem(403, "Falta a prova do chip de segurança (TPM).");
        var codes = body.Hardware?.Sum(kind => kind.Value.Count) ?? 0;
        if (codes == 0) return Problem(400, "O computador não mandou nenhum código.");
        link.Used = true;
        var guild = state.Guild(link.GuildId)!;
        // A virtual machine goes to review; a real computer with its chip is approved.
        var outcome = body.Virtual ? "review" : "approved";
        var now = DateTimeOffset.UtcNow;
        guild.Verifications.Add(new Verification(Guid.NewGuid(), link.MemberId, "desktop", outcome, body.Virtual ? 40 : 0,
            body.Virtual ? [new Reason("virtual", "Máquina virtual", 40, false)] : [], now, outcome == "approved" ? "ok" : "", "",
            outcome == "approved" ? now : null, link.MemberName, ShieldState.Avatar(link.MemberName.Length), now - TimeSpan.FromDays(365),
            [new CheckResult("tpm", "Chip de segurança", "ok", "Prova do TPM recebida"),
             new CheckResult("device", "Computador", body.Virtual ? "warn" : "ok", $"{codes} códigos do computador")],
            0, false, false));
        string? liveToken = null;
        if (guild.UsesLive)
        {
            liveToken = ShieldState.RandomHex(32);
            state.Live[liveToken] = (guild.Id, true);
        }
        return Results.Ok(new ShieldChallenge(guild.Name, guild.IconUrl, link.MemberName, link.ExpiresAt,
            guild.Id, liveToken, guild.UsesLive));
    }
});

// ---- The agent: live link and presence (LiveLink, Presence) ----

app.MapPost("/v1/agent/live", (TokensBody body) =>
{
    lock (state.Gate)
    {
        var tokens = body.Tokens ?? [];
        var items = new List<object>();
        for (var i = 0; i < tokens.Length; i++)
        {
            // Tokens it doesn't know are left out of the reply, and the agent drops them.
            if (!state.Live.TryGetValue(tokens[i], out var live)) continue;
            state.Live[tokens[i]] = (live.GuildId, true);
            items.Add(new { index = i, serverName = state.Guild(live.GuildId)?.Name, live = true });
        }
        return Results.Ok(new { items, everySeconds = 30 });
    }
});

app.MapPost("/v1/agent/live/off", (TokensBody body) =>
{
    lock (state.Gate)
    {
        foreach (var token in body.Tokens ?? [])
            if (state.Live.TryGetValue(token, out var live)) state.Live[token] = (live.GuildId, false);
        return Results.NoContent();
    }
});

app.MapPost("/v1/agent/presence", (PresenceBody body) =>
{
    if (body.InstallId is not { Length: 32 }) return Problem(400, "Instalação sem identificação.");
    lock (state.Gate) state.Presence[body.InstallId] = DateTimeOffset.UtcNow;
    return Results.NoContent();
});

// ---- Sign-in: the page the panel opens, and the code exchange (PKCE) ----

app.MapGet("/agent/conectar", (string? desafio, string? estado) =>
{
    if (desafio is not { Length: 43 } || string.IsNullOrEmpty(estado))
        return Results.BadRequest("Pedido de entrada incompleto.");
    var code = ShieldState.RandomUrlSafe(32);
    lock (state.Gate) state.Codes[code] = (desafio, DateTimeOffset.UtcNow + TimeSpan.FromMinutes(5));
    return Results.Redirect($"zaldatec-agent://login?code={code}&state={Uri.EscapeDataString(estado)}");
});

app.MapPost("/v1/auth/agent/token", (ExchangeBody body) =>
{
    lock (state.Gate)
    {
        // The code is spent on the first try, right or wrong.
        if (body.Code is null || !state.Codes.Remove(body.Code, out var issued) || issued.Until < DateTimeOffset.UtcNow
            || body.Verifier is null || Pkce.ChallengeOf(body.Verifier) != issued.Challenge)
            return Problem(400, "Esta entrada não vale mais. Entre de novo com o Discord.");
        var token = ShieldState.RandomUrlSafe(32);
        state.Sessions.Add(token);
        return Results.Ok(new AgentSession(token, state.User));
    }
});

app.MapPost("/v1/auth/logout", (HttpContext context) =>
{
    lock (state.Gate)
        return Bearer(context) is { } token && state.Sessions.Remove(token) ? Results.NoContent() : Results.Unauthorized();
});

static string? Bearer(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
        ? header["Bearer ".Length..] : null;

// ---- The panel: every route of AdminClient, behind the session ----

var admin = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
{
    bool known;
    lock (state.Gate) known = Bearer(context.HttpContext) is { } token && state.Sessions.Contains(token);
    return known ? await next(context) : Results.Unauthorized();
});

admin.MapGet("/me", () => Results.Ok(state.User));

admin.MapGet("/guilds", () =>
{
    lock (state.Gate) return Results.Ok(state.Guilds.Select(g => g.Card).ToList());
});

IResult WithGuild(string id, Func<GuildState, IResult> answer)
{
    lock (state.Gate)
        return state.Guild(id) is { Protected: true } guild ? answer(guild) : Problem(404, "O Zaldatec Shield não está ligado neste servidor.");
}

admin.MapGet("/guilds/{id}", (string id) => WithGuild(id, g => Results.Ok(g.Server)));

admin.MapGet("/guilds/{id}/roles", (string id) => WithGuild(id, g => Results.Ok(g.Roles)));

admin.MapPatch("/guilds/{id}", (string id, PresetBody body) => WithGuild(id, g =>
{
    if (!PresetInfo.All.Any(p => p.Id == body.Preset)) return Problem(400, "Esse modelo de regras não existe.");
    g.Preset = body.Preset!;
    return Results.Ok(g.Server);
}));

admin.MapGet("/guilds/{id}/verifications",
    (string id, int? page, int? pageSize, string? outcome, string? q, bool? byMember, bool? oldestFirst) => WithGuild(id, g =>
{
    IEnumerable<Verification> items = g.Verifications;
    // By member, each person shows once: their latest attempt, counting the others.
    if (byMember == true)
        items = items.GroupBy(v => v.DiscordUserId)
            .Select(attempts => attempts.MaxBy(v => v.CreatedAt)! with { Attempts = attempts.Count() });
    if (outcome is not null) items = items.Where(v => v.Outcome == outcome);
    if (!string.IsNullOrWhiteSpace(q))
        items = items.Where(v => v.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || v.DiscordUserId.Contains(q));
    items = oldestFirst == true ? items.OrderBy(v => v.CreatedAt) : items.OrderByDescending(v => v.CreatedAt);
    var all = items.ToList();
    int number = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 25, 1, 100);
    return Results.Ok(new VerificationPage([.. all.Skip((number - 1) * size).Take(size)], number, size, all.Count));
}));

admin.MapPost("/guilds/{id}/verifications/{verificationId:guid}/decide", (string id, Guid verificationId, DecideBody body) => WithGuild(id, g =>
{
    var index = g.Verifications.FindIndex(v => v.Id == verificationId);
    if (index < 0) return Problem(404, "Esse pedido não existe.");
    if (g.Verifications[index].Outcome != "review") return Problem(409, "Esse pedido já foi decidido.");
    var decided = g.Verifications[index] with
    {
        Outcome = body.Approve ? "approved" : "denied",
        DecidedAt = DateTimeOffset.UtcNow,
        RoleStatus = body.Approve ? "ok" : "",
    };
    g.Verifications[index] = decided;
    return Results.Ok(decided);
}));

admin.MapGet("/guilds/{id}/bans", (string id, int? page, int? pageSize) => WithGuild(id, g =>
{
    int number = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 50, 1, 100);
    var all = g.Bans.OrderByDescending(b => b.CreatedAt).ToList();
    return Results.Ok(new BanPage([.. all.Skip((number - 1) * size).Take(size)], number, size, all.Count));
}));

admin.MapPost("/guilds/{id}/bans/sync", (string id) => WithGuild(id, g =>
{
    g.BansSyncedAt = DateTimeOffset.UtcNow;
    return Results.NoContent();
}));

admin.MapGet("/support/pending", () =>
{
    lock (state.Gate) return Results.Ok(new SupportPending(state.Support.Count(c => c.Status == "waiting")));
});

admin.MapGet("/support/inbox", () =>
{
    lock (state.Gate)
        return Results.Ok(state.Support.OrderByDescending(c => c.Item.LastMessageAt).Select(c => c.Item).ToList());
});

IResult WithConversation(Guid id, Func<Conversation, IResult> answer)
{
    lock (state.Gate)
        return state.Support.FirstOrDefault(c => c.Id == id) is { } conversation ? answer(conversation) : Problem(404, "Esse atendimento não existe.");
}

admin.MapGet("/support/inbox/{id:guid}", (Guid id) => WithConversation(id, c => Results.Ok(c.View)));

admin.MapPost("/support/inbox/{id:guid}/messages", (Guid id, ReplyBody body) => WithConversation(id, c =>
{
    if (string.IsNullOrWhiteSpace(body.Text)) return Problem(400, "Escreva a resposta antes de enviar.");
    c.Messages.Add(new SupportMessageItem(Guid.NewGuid(), "staff", state.User.Name, body.Text.Trim(), DateTimeOffset.UtcNow, state.User.AvatarUrl));
    c.Status = "human";
    return Results.Ok(c.View);
}));

admin.MapPost("/support/inbox/{id:guid}/close", (Guid id) => WithConversation(id, c =>
{
    c.Status = "closed";
    c.Messages.Add(new SupportMessageItem(Guid.NewGuid(), "system", null, "closed", DateTimeOffset.UtcNow));
    return Results.Ok(c.View);
}));

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.WriteLine($"Zaldatec Shield (substituto local) em {address}");
    Console.WriteLine($"Para o PrivoRix usar este servidor: PRIVORIX_SHIELD={address.GetLeftPart(UriPartial.Authority)}");
    Console.WriteLine("Pedidos esperando um computador:");
    lock (state.Gate)
        foreach (var link in state.Links.Values)
            Console.WriteLine($"  {state.Guild(link.GuildId)!.Name} · {link.MemberName}: {ShieldLink.Scheme}://{ShieldLink.Host}" +
                $"?api={Uri.EscapeDataString(address.GetLeftPart(UriPartial.Authority))}&token={link.Token}");
});

app.Run();
return 0;

internal sealed record TpmStartBody(string? LinkToken, string[]? Certificates);
internal sealed record TpmAuthorizeBody(string? LinkToken, string? NonceTpm);
internal sealed record ReportBody(string? LinkToken, Dictionary<string, List<string>>? Hardware, bool Virtual, string? Version, TpmProof? Tpm);
internal sealed record TokensBody(string[]? Tokens);
internal sealed record PresenceBody(string? InstallId);
internal sealed record ExchangeBody(string? Code, string? Verifier);
internal sealed record PresetBody(string? Preset);
internal sealed record DecideBody(bool Approve);
internal sealed record ReplyBody(string? Text);
