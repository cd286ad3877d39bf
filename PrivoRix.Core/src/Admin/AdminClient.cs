/*
 * Wraps an HttpClient around a moderation admin API and returns a ShieldResponse for each call
 * instead of throwing on network or parse errors. Each public method builds a relative path and an
 * optional JSON body and passes them to SendAsync. SendAsync resolves the path against the base
 * Uri and adds the current Token as a bearer header unless the call is anonymous. It also applies
 * a 20-second deadline linked to the caller's token. A 401 on an authenticated call raises
 * SessionLost, but only if the token that was sent is still the current one. RevokeAsync works
 * apart from that path and returns a plain bool.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrivoRix.Admin;

public sealed class AdminClient
{
    private readonly HttpClient http;
    private readonly Uri api;

    /// <summary>
    /// Relative paths are resolved with standard Uri rules, so the base should end in "/". For
    /// example, a base ending in "/api" combined with "v1/me" replaces "api" and gives "/v1/me".
    /// </summary>
    public AdminClient(HttpClient http, Uri api)
    {
        this.http = http;
        this.api = api;
    }

    public static readonly Uri DefaultApi = new("https://api.moderation.example/");

    /// <summary>
    /// Applies to each call as a whole, including reading the response body, not only to
    /// connecting.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string Offline =
        "Sem conexão com o Zaldatec Shield agora. Confira a internet e tente de novo.";

    /// <summary>
    /// Read when each request is built, so a new value affects only calls started after the
    /// assignment.
    /// </summary>
    public string? Token { get; set; }

    public Uri Api => api;

    /// <summary>
    /// Raised synchronously from inside SendAsync, on whichever thread resumes after the response
    /// arrives.
    /// </summary>
    public event Action? SessionLost;

    /// <summary>
    /// A limit of 4 MiB (4,194,304 bytes) on both success and error bodies, enforced through
    /// LimitedBody.
    /// </summary>
    private const int MaxBody = 4 * 1024 * 1024;

    /// <summary>
    /// Sent without a bearer header, so it works before Token is set. Because it is anonymous, a
    /// 401 here takes the generic failure path and does not raise SessionLost.
    /// </summary>
    public Task<ShieldResponse<AgentSession>> ExchangeAsync(string code, string verifier, CancellationToken ct = default)
        => SendAsync<AgentSession>(HttpMethod.Post, "v1/auth/agent/token", new { code, verifier }, ct, true);

    public Task<ShieldResponse<Me>> MeAsync(CancellationToken ct = default)
        => SendAsync<Me>(HttpMethod.Get, "v1/me", null, ct);

    public Task<ShieldResponse<List<GuildCard>>> GuildsAsync(CancellationToken ct = default)
        => SendAsync<List<GuildCard>>(HttpMethod.Get, "v1/guilds", null, ct);

    public Task<ShieldResponse<Server>> ServerAsync(string guildId, CancellationToken ct = default)
        => SendAsync<Server>(HttpMethod.Get, "v1/guilds/" + guildId, null, ct);

    public Task<ShieldResponse<List<RoleOption>>> RolesAsync(string guildId, CancellationToken ct = default)
        => SendAsync<List<RoleOption>>(HttpMethod.Get, "v1/guilds/" + guildId + "/roles", null, ct);

    public Task<ShieldResponse<VerificationPage>> VerificationsAsync(string guildId, string? outcome,
        string? search, int page, bool byMember, bool oldestFirst, CancellationToken ct = default)
    {
        // With page 2 and search "  ana ", the query is "page=2&pageSize=25&q=ana". The outcome
        // value is appended exactly as given.
        var qs = new List<string> { $"page={page}", "pageSize=25" };
        if (outcome != null) qs.Add("outcome=" + outcome);
        if (!string.IsNullOrWhiteSpace(search)) qs.Add("q=" + Uri.EscapeDataString(search.Trim()));
        if (byMember) qs.Add("byMember=true");
        if (oldestFirst) qs.Add("oldestFirst=true");
        return SendAsync<VerificationPage>(HttpMethod.Get,
            "v1/guilds/" + guildId + "/verifications?" + string.Join('&', qs), null, ct);
    }

    public Task<ShieldResponse<Verification>> DecideAsync(string guildId, Guid verificationId, bool approve,
        CancellationToken ct = default)
        => SendAsync<Verification>(HttpMethod.Post,
            $"v1/guilds/{guildId}/verifications/{verificationId}/decide", new { approve }, ct);

    /// <summary>
    /// Bans are fetched in pages of 50, while verifications use pages of 25.
    /// </summary>
    public Task<ShieldResponse<BanPage>> BansAsync(string guildId, int page, CancellationToken ct = default)
        => SendAsync<BanPage>(HttpMethod.Get, $"v1/guilds/{guildId}/bans?page={page}&pageSize=50", null, ct);

    /// <summary>
    /// T is bool, so SendAsync returns true on any success status without reading the body.
    /// </summary>
    public Task<ShieldResponse<bool>> SyncBansAsync(string guildId, CancellationToken ct = default)
        => SendAsync<bool>(HttpMethod.Post, "v1/guilds/" + guildId + "/bans/sync", null, ct);

    public Task<ShieldResponse<SupportPending>> SupportPendingAsync(CancellationToken ct = default)
        => SendAsync<SupportPending>(HttpMethod.Get, "v1/support/pending", null, ct);

    public Task<ShieldResponse<List<SupportInboxItem>>> SupportInboxAsync(CancellationToken ct = default)
        => SendAsync<List<SupportInboxItem>>(HttpMethod.Get, "v1/support/inbox", null, ct);

    public Task<ShieldResponse<SupportConversationView>> SupportConversationAsync(Guid id, CancellationToken ct = default)
        => SendAsync<SupportConversationView>(HttpMethod.Get, $"v1/support/inbox/{id}", null, ct);

    public Task<ShieldResponse<SupportConversationView>> SupportReplyAsync(Guid id, string text, CancellationToken ct = default)
        => SendAsync<SupportConversationView>(HttpMethod.Post, $"v1/support/inbox/{id}/messages", new { text }, ct);

    public Task<ShieldResponse<SupportConversationView>> SupportCloseAsync(Guid id, CancellationToken ct = default)
        => SendAsync<SupportConversationView>(HttpMethod.Post, $"v1/support/inbox/{id}/close", null, ct);

    /// <summary>
    /// The patch object is serialized with web defaults, which use camelCase property names.
    /// </summary>
    public Task<ShieldResponse<Server>> UpdateAsync(string guildId, object patch, CancellationToken ct = default)
        => SendAsync<Server>(HttpMethod.Patch, "v1/guilds/" + guildId, patch, ct);

    /// <summary>
    /// Uses the explicit token and not Token, and never raises SessionLost. A 401 counts as success
    /// because that token is already unusable. A timeout, caller cancellation or network error
    /// returns false.
    /// </summary>
    public async Task<bool> RevokeAsync(string token, CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(api, "v1/auth/logout"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            return false;
        }
    }

    private async Task<ShieldResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body,
        CancellationToken ct, bool anonymous = false)
    {
        // Cancels either when the caller cancels or after Timeout, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);

        try
        {
            using var request = new HttpRequestMessage(method, new Uri(api, path));
            if (body != null) request.Content = JsonContent.Create(body, options: Json);

            // Snapshot of Token, so the comparison on 401 checks the token that was actually sent.
            var sent = anonymous ? null : Token;
            if (sent != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sent);

            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized && !anonymous)
            {
                // If Token changed while this request was in flight, for example after a fresh
                // login, a stale 401 leaves the new session alone.
                if (sent != null && sent == Token) SessionLost?.Invoke();
                return ShieldResponse<T>.Fail("Sua sessão acabou. Entre de novo com o Discord.");
            }

            if (response.IsSuccessStatusCode)
            {
                // A bool result means success only, and no body is read.
                if (typeof(T) == typeof(bool)) return ShieldResponse<T>.Ok((T)(object)true);

                var readJson = await LimitedBody.ReadJsonAsync<T>(response.Content, MaxBody, Json, deadline.Token)
                    .ConfigureAwait(false);
                // A body that deserializes to null, such as the JSON literal null, is reported
                // with the offline message.
                return readJson is null ? ShieldResponse<T>.Fail(Offline) : ShieldResponse<T>.Ok(readJson);
            }

            // A server-supplied detail message wins over the status-based fallback below.
            var problem = await ReadProblemAsync(response, deadline.Token).ConfigureAwait(false);
            problem ??= response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Você não gerencia mais este servidor no Discord.",
                HttpStatusCode.NotFound => "O Zaldatec Shield não está ligado neste servidor.",
                HttpStatusCode.TooManyRequests => "Muitas tentativas seguidas. Espere um minuto.",
                _ => "O Zaldatec Shield recusou o pedido. Tente de novo.",
            };
            return ShieldResponse<T>.Fail(problem);
        }
        catch (Exception e) when ((e is HttpRequestException or OperationCanceledException or JsonException
            or NotSupportedException or InvalidDataException or IOException) && !ct.IsCancellationRequested)
        {
            // The filter requires that the caller has not cancelled. An internal timeout therefore
            // becomes this failure, while a caller's own cancellation propagates as
            // OperationCanceledException.
            return ShieldResponse<T>.Fail(Offline);
        }
    }

    /// <summary>
    /// Returns the error body's Detail, or null if the body is null or cannot be parsed. Network
    /// and cancellation errors propagate to SendAsync's catch.
    /// </summary>
    private static async Task<string?> ReadProblemAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return (await LimitedBody.ReadJsonAsync<Problem>(response.Content, MaxBody, Json, ct)
                .ConfigureAwait(false))?.Detail;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the detail field is read. Web defaults make the property name match case-insensitively.
    /// </summary>
    private sealed record Problem(string? Detail);
}
