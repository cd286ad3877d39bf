/*
 * Keeps up to MaxServers live entries (guild id, server name, 64-hex-digit token) in an ILiveStore
 * and reports them to the API by posting only their tokens. Every read and write of the store runs
 * under _gate, but network calls run outside it. BeatAsync therefore posts a snapshot and later
 * merges the reply into whatever the store holds by then. Add puts the newest entry first and
 * replaces any older entry for the same guild. StopAsync and OffAsync post tokens to the off
 * endpoint, and only StopAsync also removes entries from the store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrivoRix;

public sealed class LiveLink
{
    private readonly HttpClient _http;
    private readonly Uri _api;
    private readonly ILiveStore _store;

    public static readonly TimeSpan DefaultEvery = TimeSpan.FromSeconds(30);

    public const int MaxServers = 20;

    private static readonly TimeSpan MinEvery = TimeSpan.FromSeconds(15);

    private static readonly TimeSpan MaxEvery = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private const int MaxBody = 65_536;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Lock _gate;

    public LiveLink(HttpClient http, Uri api, ILiveStore store)
    {
        _http = http;
        _api = api;
        _store = store;
        _gate = new Lock();
        Every = DefaultEvery;
    }

    public TimeSpan Every { get; private set; }

    public IReadOnlyList<LiveState> Known()
    {
        lock (_gate)
        {
            return _store.Load().Select(e => new LiveState(e.GuildId, e.ServerName, false)).ToList().AsReadOnly();
        }
    }

    public void Add(string guildId, string serverName, string token)
    {
        // The token must be exactly 64 hex digits and the guild id must contain only ASCII digits;
        // otherwise the call does nothing.
        if (token is not { Length: 64 } || !token.All(Uri.IsHexDigit) || !guildId.All(char.IsAsciiDigit))
            return;
        lock (_gate)
        {
            var list = new List<LiveEntry> { new(guildId, serverName, token) };
            // Keeps at most MaxServers - 1 older entries so the saved list never exceeds
            // MaxServers, with the newest one at index 0.
            list.AddRange(_store.Load().Where(e => e.GuildId != guildId).Take(MaxServers - 1));
            _store.Save(list.AsReadOnly());
        }
    }

    public async Task<IReadOnlyList<LiveState>?> BeatAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LiveEntry> sent;
        lock (_gate) sent = _store.Load();
        // An empty list means nothing was sent, while null means the request or its reply failed.
        if (sent.Count == 0) return Array.Empty<LiveState>();
        var response = await PostAsync<Reply>("v1/agent/live", sent, ct).ConfigureAwait(false);
        if (response?.Items is null) return null;
        // The server's interval is clamped into 15 to 60 seconds, so 5 becomes 15, 300 becomes 60,
        // and a reply without the field (0) becomes 15.
        Every = TimeSpan.FromSeconds(Math.Clamp(response.EverySeconds, MinEvery.TotalSeconds, MaxEvery.TotalSeconds));
        // Reply items refer to the snapshot by position, so out-of-range indexes are dropped
        // before each item is mapped to the token it points at.
        var valid = response.Items
            .Where(i => i.Index >= 0 && i.Index < sent.Count)
            .ToDictionary(i => sent[i.Index].Token, i => i);
        var states = new List<LiveState>();
        lock (_gate)
        {
            var sentTokens = sent.Select(e => e.Token).ToHashSet();
            // Entries added while the request was running were not sent and are kept. Sent entries
            // are kept only if some reply item pointed at them.
            var current = _store.Load().Where(e => !sentTokens.Contains(e.Token) || valid.ContainsKey(e.Token)).ToList();
            // The stored name is replaced only when the reply's name is still non-empty after
            // SafeText.Clean.
            var kept = current.Select(e => valid.TryGetValue(e.Token, out var item)
                ? e with { ServerName = SafeText.Clean(item.ServerName ?? "") is { Length: > 0 } name ? name : e.ServerName }
                : e).ToList();
            _store.Save(kept);
            states.AddRange(kept.Select(e => new LiveState(e.GuildId, e.ServerName,
                valid.TryGetValue(e.Token, out var item) && item.Live)));
        }
        return states;
    }

    public async Task StopAsync(string guildId, CancellationToken ct = default)
    {
        IReadOnlyList<LiveEntry> stopping;
        lock (_gate)
        {
            var all = _store.Load();
            stopping = all.Where(e => e.GuildId == guildId).ToList().AsReadOnly();
            // The entries are removed from the store before the off request, so they are gone even
            // if that request fails.
            _store.Save(all.Where(e => e.GuildId != guildId).ToList().AsReadOnly());
        }
        if (stopping.Count > 0)
            await PostAsync<object>("v1/agent/live/off", stopping, ct).ConfigureAwait(false);
    }

    public async Task OffAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LiveEntry> entries;
        lock (_gate) entries = _store.Load();
        if (entries.Count > 0)
            await PostAsync<object>("v1/agent/live/off", entries, ct).ConfigureAwait(false);
    }

    private async Task<T?> PostAsync<T>(string path, IReadOnlyList<LiveEntry> entries, CancellationToken ct) where T : class
    {
        // The 15-second timeout is linked to the caller's token, and either one cancels the
        // request and the body read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_api, path));
            request.Content = JsonContent.Create(new { tokens = entries.Select(e => e.Token).ToArray() }, options: Json);
            // ResponseHeadersRead lets LimitedBody read the body itself, capped at MaxBody bytes.
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // A failed status, or 204 with no body, yields null.
            if (!response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }

            return await LimitedBody.ReadJsonAsync<T>(response.Content, MaxBody, Json, deadline.Token)
                .ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is HttpRequestException or OperationCanceledException
            or JsonException or NotSupportedException or InvalidDataException or IOException)
        {
            // Network, timeout, cancellation and parse failures all come back as null, never as an
            // exception.
            return null;
        }
    }

    private sealed record Reply(List<Item>? Items, int EverySeconds);

    private sealed record Item(int Index, string? ServerName, bool Live);
}
