/*
 * Drives MainViewModel through a device link: opening the link fetches the challenge, and
 * confirming reads the fingerprint from Reader, runs the TPM steps on Chip against a fake Shield,
 * sends the report and records it in a ConfirmationHistory file. Other tests cover the failure
 * screen, the live rows and the history file itself.
 */
using System.Net;
using System.Text.Json;

namespace PrivoRix.Tests;

public sealed class ConfirmationTests : IDisposable
{
    private const string Link = "zaldatec-agent://shield?api=https://shield.zaldatec.example&token=" +
        "abcdefabcdefabcdefabcdefabcdefabcdefabcdefabcdef";

    /// <summary>
    /// xUnit builds a new instance and calls Dispose for each test. A fresh folder per instance
    /// keeps one test's history from leaking into another's.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "privorix-" + Guid.NewGuid().ToString("N"), "confirmacoes.json");

    public void Dispose()
    {
        if (Directory.Exists(Path.GetDirectoryName(_file))) Directory.Delete(Path.GetDirectoryName(_file)!, true);
    }

    private sealed class Reader : IDeviceFingerprintReader
    {
        /// <summary>
        /// Three codes in all, which the history later shows as "3 códigos do computador".
        /// </summary>
        public Task<DeviceFingerprint> ReadAsync(CancellationToken ct) => Task.FromResult(new DeviceFingerprint(
            new Dictionary<string, IReadOnlyList<string>> { ["disk"] = ["d1", "d2"], ["board"] = ["b1"] }, false));
    }

    private sealed class Chip : ITpmChip
    {
        /// <summary>
        /// Calls records each chip step with the bytes it was given, so a test can check both their
        /// order and that the server's values reached the chip unchanged.
        /// </summary>
        public List<string> Calls { get; } = [];
        public IReadOnlyList<byte[]> Certificates() => [[7]];
        public byte[] StartSession(byte[] encryptedSalt, byte[] nonceCaller)
        {
            Calls.Add($"start {encryptedSalt[0]} {nonceCaller[0]}");
            return [5];
        }
        public TpmProof Run(byte[] nonceCaller, byte[] hmac, byte attributes)
        {
            Calls.Add($"run {nonceCaller[0]} {hmac[0]} {attributes}");
            return new TpmProof("params", "nonce", attributes, "proof-hmac");
        }
        public void Dispose() => Calls.Add("dispose");
    }

    /// <summary>
    /// Answers by path, and any other path gets 404. tpmStart lets a test refuse the TPM start. The
    /// challenge's server name carries a zero-width space that ServerName must not show.
    /// </summary>
    private static FakeServer Shield(HttpStatusCode tpmStart = HttpStatusCode.OK) => new((request, _) =>
        request.RequestUri!.AbsolutePath switch
        {
            "/v1/device/challenge" => FakeServer.Ok(
                """{"serverName":"Café\u200B","serverIconUrl":"https://cdn.discordapp.com/i.png","memberName":"ana","expiresAt":"2030-01-01T00:00:00Z"}"""),
            "/v1/device/tpm/start" => FakeServer.Json(tpmStart, """{"encryptedSalt":"AQ==","nonceCaller":"Ag=="}"""),
            "/v1/device/tpm/authorize" => FakeServer.Ok("""{"nonceCaller":"Aw==","hmac":"BA==","attributes":1}"""),
            "/v1/device/report" => FakeServer.Ok(
                """{"serverName":"Café","serverIconUrl":"","memberName":"ana","expiresAt":"2030-01-01T00:00:00Z","guildId":"42","liveToken":"live","usesLive":true}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });

    [Fact]
    public async Task A_link_is_confirmed_with_fingerprint_and_tpm_proof_and_joins_the_live_link()
    {
        var server = Shield();
        var chip = new Chip();
        var model = new MainViewModel(new HttpShieldClient(server.Client()), new Reader(), new ConfirmationHistory(_file), () => chip);
        (string, string, string)? linked = null;
        string? confirmed = null;
        model.LiveLinked += (guild, name, token) => linked = (guild, name, token);
        model.Confirmed += name => confirmed = name;

        await model.OpenAsync(Link);
        Assert.Equal((Screen.Request, "Café", "ana"), (model.Screen, model.ServerName, model.MemberName));
        await model.ConfirmCommand.ExecuteAsync(null);

        Assert.Equal(Screen.Success, model.Screen);
        Assert.All(model.Steps, step => Assert.True(step.Done));
        // The chip gets the start reply's salt and nonce, then the authorize reply's nonce, hmac
        // and attributes, and is disposed after the run.
        Assert.Equal(["start 1 2", "run 3 4 1", "dispose"], chip.Calls);
        // The report is the last request sent. It carries the chip's proof and each fingerprint
        // list in the order Reader gave it.
        var report = JsonDocument.Parse(server.Seen.Last().Body).RootElement;
        Assert.Equal("proof-hmac", report.GetProperty("tpm").GetProperty("hmac").GetString());
        Assert.Equal("d2", report.GetProperty("hardware").GetProperty("disk")[1].GetString());
        Assert.Equal(("42", "Café", "live"), linked);
        Assert.Equal("Café", confirmed);
        model.ShowHome();
        Assert.Equal("3 códigos do computador e a prova do TPM", Assert.Single(model.History).Codes);
    }

    [Fact]
    public async Task A_bad_link_a_refused_tpm_step_or_no_tpm_ends_on_the_failure_screen_without_a_report()
    {
        // The start step answers 403 here, so the confirmation must stop before any report is
        // sent.
        var refused = Shield(HttpStatusCode.Forbidden);
        var model = new MainViewModel(new HttpShieldClient(refused.Client()), new Reader(), new ConfirmationHistory(_file), () => new Chip());
        // Its chip factory throws, as when no TPM can be opened.
        var noChip = new MainViewModel(new HttpShieldClient(Shield().Client()), new Reader(), new ConfirmationHistory(_file),
            () => throw new InvalidOperationException("TBS 0x8028400F"));

        // A link pointing at another api host ends on the failure screen as soon as it is opened.
        await model.OpenAsync("zaldatec-agent://shield?api=https://evil.example&token=" + new string('a', 48));
        Assert.Equal(Screen.Failed, model.Screen);

        await model.OpenAsync(Link);
        await model.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(Screen.Failed, model.Screen);
        Assert.DoesNotContain(refused.Seen, s => s.Request.RequestUri!.AbsolutePath == "/v1/device/report");

        await noChip.OpenAsync(Link);
        await noChip.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(Screen.Failed, noChip.Screen);
        Assert.Contains("TPM", noChip.Error);
        // None of the three cases leaves a confirmation in the history file.
        Assert.Empty(new ConfirmationHistory(_file).Load());
    }

    [Fact]
    public async Task A_refused_challenge_shows_the_server_text()
    {
        // Every path answers 410 with a detail, so the challenge fails and its detail becomes the
        // error.
        var server = new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.Gone, """{"detail":"Este pedido já venceu."}"""));
        var model = new MainViewModel(new HttpShieldClient(server.Client()), new Reader(), new ConfirmationHistory(_file), () => new Chip());

        await model.OpenAsync(Link);

        Assert.Equal((Screen.Failed, "Este pedido já venceu."), (model.Screen, model.Error));
    }

    [Fact]
    public void Live_rows_follow_the_beat_and_a_stop_is_handed_on()
    {
        var model = new MainViewModel(new HttpShieldClient(new HttpClient()), new Reader(), new ConfirmationHistory(_file), () => new Chip());
        string? stopped = null;
        model.LiveStopped += guild => stopped = guild;

        model.SetLive([new LiveState("1", "Café", true), new LiveState("2", "Bar", false)]);
        // Stopping the offline row for guild "2" hands that guild id to LiveStopped and removes
        // the row, leaving only the online one, shown as Conectado.
        model.StopLiveCommand.Execute(model.Live[1]);

        Assert.Equal("2", stopped);
        Assert.Equal("Conectado", Assert.Single(model.Live).Status);
    }

    [Fact]
    public void History_keeps_the_newest_first_and_reads_a_damaged_file_as_empty()
    {
        // Entries come back newest first, and a file that is not valid JSON loads as an empty list
        // instead of failing.
        var history = new ConfirmationHistory(_file);
        history.Add(new SentItem("old", "1"));
        history.Add(new SentItem("new", "2"));
        Assert.Equal(["new", "old"], history.Load().Select(i => i.Label));

        File.WriteAllText(_file, "{ damaged");
        Assert.Empty(history.Load());
    }
}
