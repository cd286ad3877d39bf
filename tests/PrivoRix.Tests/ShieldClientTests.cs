/*
 * Runs HttpShieldClient against FakeServer to check the challenge call and its parsed reply, how
 * refusals, lost connections and oversized replies become error texts, the JSON shape of the
 * device report, and the TPM start and authorize calls.
 */
using System.Net;
using System.Text.Json;

namespace PrivoRix.Tests;

public class ShieldClientTests
{
    /// <summary>
    /// The link token is 48 characters long, and endpoints are resolved under this base.
    /// </summary>
    private static readonly ShieldLink Link =
        new(new Uri("https://shield.zaldatec.example/"), new string('a', 48));

    /// <summary>
    /// Also serves as the reply to the report, where the test needs only a non-null Value.
    /// </summary>
    private const string Challenge =
        """{"serverName":"Café","serverIconUrl":"https://cdn.discordapp.com/i.png","memberName":"ana","expiresAt":"2030-01-01T00:00:00Z","guildId":"42","liveToken":"t","usesLive":true}""";

    [Fact]
    public async Task The_challenge_comes_back_for_the_link_token()
    {
        var server = new FakeServer((_, _) => FakeServer.Ok(Challenge));

        var result = await new HttpShieldClient(server.Client()).ChallengeAsync(Link, default);

        Assert.Equal("Café", result.Value?.ServerName);
        Assert.True(result.Value!.UsesLive);
        // The link token travels as the token query parameter of the challenge URL.
        Assert.Equal("https://shield.zaldatec.example/v1/device/challenge?token=" + Link.Token,
            server.Seen.Single().Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task A_refusal_shows_the_server_detail_else_the_generic_text()
    {
        // A 410 with a detail field yields that detail as Error, and a bare 400 yields the generic
        // refusal text.
        var detail = new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.Gone, """{"detail":"Pedido vencido."}"""));
        var bare = new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.BadRequest));

        var withDetail = await new HttpShieldClient(detail.Client()).ChallengeAsync(Link, default);
        var without = await new HttpShieldClient(bare.Client()).ChallengeAsync(Link, default);

        Assert.Equal("Pedido vencido.", withDetail.Error);
        Assert.StartsWith("O Zaldatec Shield recusou o pedido", without.Error);
    }

    [Fact]
    public async Task No_answer_or_an_oversized_one_reads_as_offline()
    {
        // The throw leaves SendAsync after the request is recorded. Both it and a body padded with
        // 70,000 spaces give the same offline text.
        var down = new FakeServer((_, _) => throw new HttpRequestException("down"));
        var huge = new FakeServer((_, _) => FakeServer.Ok(Challenge + new string(' ', 70_000)));

        var offline = await new HttpShieldClient(down.Client()).ChallengeAsync(Link, default);
        var oversized = await new HttpShieldClient(huge.Client()).ChallengeAsync(Link, default);

        Assert.StartsWith("Sem conexão", offline.Error);
        Assert.Equal(offline.Error, oversized.Error);
    }

    [Fact]
    public async Task The_report_carries_token_hardware_virtual_flag_and_tpm_proof()
    {
        var server = new FakeServer((_, _) => FakeServer.Ok(Challenge));
        // Hashes for each kind keep their order in the report, so disk index 1 is h2; the
        // TpmProof's last argument becomes tpm.hmac.
        var device = new DeviceFingerprint(
            new Dictionary<string, IReadOnlyList<string>> { ["disk"] = ["h1", "h2"] }, Virtual: true);

        var result = await new HttpShieldClient(server.Client())
            .ReportAsync(Link, device, new TpmProof("p", "n", 1, "m"), default);

        Assert.NotNull(result.Value);
        var (request, body) = server.Seen.Single();
        Assert.Equal("https://shield.zaldatec.example/v1/device/report", request.RequestUri!.ToString());
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(Link.Token, json.GetProperty("linkToken").GetString());
        Assert.Equal("h2", json.GetProperty("hardware").GetProperty("disk")[1].GetString());
        Assert.True(json.GetProperty("virtual").GetBoolean());
        Assert.Equal("m", json.GetProperty("tpm").GetProperty("hmac").GetString());
    }

    [Fact]
    public async Task Tpm_steps_send_base64_and_give_null_on_a_refusal()
    {
        // Reply fields stay base64 strings, and the byte arrays [1,2] and [3] go out as "AQI=" and
        // "Aw==".
        var ok = new FakeServer((_, _) => FakeServer.Ok("""{"encryptedSalt":"c2FsdA==","nonceCaller":"bm9uY2U="}"""));
        var refused = new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.Forbidden));

        var start = await new HttpShieldClient(ok.Client()).StartTpmAsync(Link, [[1, 2], [3]], default);
        // A 403 on either TPM step gives null instead of an error text.
        var noStart = await new HttpShieldClient(refused.Client()).StartTpmAsync(Link, [[1]], default);
        var noAuthorization = await new HttpShieldClient(refused.Client()).AuthorizeTpmAsync(Link, [9], default);

        Assert.Equal("c2FsdA==", start?.EncryptedSalt);
        Assert.Contains("\"certificates\":[\"AQI=\",\"Aw==\"]", ok.Seen.Single().Body);
        Assert.Null(noStart);
        Assert.Null(noAuthorization);
    }
}
