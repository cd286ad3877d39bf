/*
 * Checks that Presence keeps a 32-hex-digit install id in instalacao.id under its folder, reuses
 * it across instances, replaces a damaged one and posts it to the presence endpoint.
 */
namespace PrivoRix.Tests;

public sealed class PresenceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, so tests never share an id file; Dispose removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "privorix-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task The_ping_posts_an_install_id_that_survives_a_new_instance()
    {
        var server = new FakeServer((_, _) => FakeServer.Ok("{}"));
        var first = new Presence(server.Client(), new Uri("https://api.example/"), _dir);

        await first.PingAsync();
        // A second instance on the same folder must read back the id written by the first.
        var again = new Presence(server.Client(), new Uri("https://api.example/"), _dir).InstallId;

        Assert.Matches("^[0-9a-f]{32}$", first.InstallId);
        Assert.Equal(first.InstallId, again);
        var (request, body) = server.Seen.Single();
        Assert.Equal("https://api.example/v1/agent/presence", request.RequestUri!.ToString());
        Assert.Equal($$"""{"installId":"{{first.InstallId}}"}""", body);
    }

    [Fact]
    public void A_damaged_id_file_is_replaced()
    {
        Directory.CreateDirectory(_dir);
        // "not-an-id" fails the hex pattern, so construction writes a new id over it.
        File.WriteAllText(Path.Combine(_dir, "instalacao.id"), "not-an-id");

        var id = new Presence(new HttpClient(), new Uri("https://api.example/"), _dir).InstallId;

        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, File.ReadAllText(Path.Combine(_dir, "instalacao.id")));
    }
}
