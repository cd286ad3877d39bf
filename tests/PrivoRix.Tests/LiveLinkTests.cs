/*
 * Drives LiveLink over FakeServer and an in-memory store, checking beats, interval limits, Add
 * validation and stopping, through both the returned states and the last saved entries.
 */
using System.Net;

namespace PrivoRix.Tests;

public class LiveLinkTests
{
    /// <summary>
    /// Save copies the list, so Entries holds the last saved snapshot; Load starts empty.
    /// </summary>
    private sealed class MemoryStore : ILiveStore
    {
        public IReadOnlyList<LiveEntry> Entries { get; private set; } = [];
        public IReadOnlyList<LiveEntry> Load() => Entries;
        public void Save(IReadOnlyList<LiveEntry> entries) => Entries = entries.ToList();
    }

    private static readonly string TokenA = new('a', 64), TokenB = new('b', 64);
    private static readonly Uri Api = new("https://api.example/");

    [Fact]
    public async Task A_beat_reports_states_renames_and_drops_what_the_reply_leaves_out()
    {
        var store = new MemoryStore();
        var server = new FakeServer((_, _) => FakeServer.Ok(
            """{"items":[{"index":1,"serverName":"Café novo","live":true}],"everySeconds":300}"""));
        var live = new LiveLink(server.Client(), Api, store);
        live.Add("1", "Café", TokenA);
        live.Add("2", "Bar", TokenB);

        // Tokens go out as [TokenB, TokenA], so reply index 1 means TokenA, which is guild "1",
        // and that guild is renamed; guild "2" is missing from the reply, so it leaves the store.
        var states = await live.BeatAsync();

        Assert.Equal([new LiveState("1", "Café novo", true)], states);
        Assert.Equal([new LiveEntry("1", "Café novo", TokenA)], store.Entries);
        // An everySeconds of 300 still gives one minute, which acts as a ceiling.
        Assert.Equal(TimeSpan.FromMinutes(1), live.Every);
        Assert.Contains($"\"tokens\":[\"{TokenB}\",\"{TokenA}\"]", server.Seen.Single().Body);
        Assert.Equal("https://api.example/v1/agent/live", server.Seen.Single().Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task A_short_interval_is_raised_to_the_floor_and_a_failed_beat_changes_nothing()
    {
        var store = new MemoryStore();
        // An everySeconds of 0 is raised to the 15-second floor.
        var reply = """{"items":[{"index":0,"live":false}],"everySeconds":0}""";
        var live = new LiveLink(new FakeServer((_, _) => FakeServer.Ok(reply)).Client(), Api, store);
        live.Add("1", "Café", TokenA);

        Assert.Equal([new LiveState("1", "Café", false)], await live.BeatAsync());
        Assert.Equal(TimeSpan.FromSeconds(15), live.Every);

        // The lambda captures reply, so this reassignment changes the next answer. The padded body
        // is refused, so the beat returns null and neither the store nor the interval changes,
        // although the body asks for 40.
        reply = """{"items":[{"index":0,"live":true}],"everySeconds":40}""" + new string(' ', 70_000);
        Assert.Null(await live.BeatAsync());
        Assert.Single(store.Entries);
        Assert.Equal(TimeSpan.FromSeconds(15), live.Every);
    }

    [Fact]
    public void Add_drops_malformed_entries_and_replaces_a_guild_token()
    {
        var store = new MemoryStore();
        var live = new LiveLink(new HttpClient(), Api, store);

        // The token "short" and the guild id "x1" are refused, and the second token for guild "1"
        // replaces the first instead of adding an entry.
        live.Add("1", "Café", "short");
        live.Add("x1", "Café", TokenA);
        live.Add("1", "Café", TokenA);
        live.Add("1", "Café", TokenB);

        Assert.Equal([new LiveEntry("1", "Café", TokenB)], store.Entries);
        // Known reports stored entries as not live before any beat.
        Assert.Equal([new LiveState("1", "Café", false)], live.Known());
    }

    [Fact]
    public async Task Stop_forgets_the_server_and_tells_the_service()
    {
        var store = new MemoryStore();
        var server = new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));
        var live = new LiveLink(server.Client(), Api, store);
        live.Add("1", "Café", TokenA);
        live.Add("2", "Bar", TokenB);

        // Only guild "2" is removed, and only its token is sent to live/off.
        await live.StopAsync("2");

        Assert.Equal([new LiveEntry("1", "Café", TokenA)], store.Entries);
        var (request, body) = server.Seen.Single();
        Assert.Equal("https://api.example/v1/agent/live/off", request.RequestUri!.ToString());
        Assert.Contains(TokenB, body);
        Assert.DoesNotContain(TokenA, body);
    }
}
