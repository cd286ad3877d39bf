/*
 * Checks which shield links ShieldLink.Parse accepts: the zaldatec-agent scheme with host shield,
 * an https API that is not a lookalike host and has no explicit port, and a 48-hex token. Plain
 * http passes only for loopback with allowLocal.
 */
namespace PrivoRix.Tests;

public class ShieldLinkTests
{
    /// <summary>
    /// 48 hex characters in mixed case, which Parse is expected to lowercase.
    /// </summary>
    private const string Token = "0123456789ABCDEF0123456789abcdef0123456789abcdef";

    [Fact]
    public void A_good_link_keeps_the_api_origin_and_the_lowercase_token()
    {
        // The API value is percent-encoded and carries a path and query, which Parse reduces to
        // the origin.
        var link = ShieldLink.Parse($"zaldatec-agent://shield?api=https%3A%2F%2Feu.shield.zaldatec.example%2Fx%3Fy&token={Token}");

        Assert.NotNull(link);
        Assert.Equal(new Uri("https://eu.shield.zaldatec.example/"), link.Api);
        Assert.Equal(Token.ToLowerInvariant(), link.Token);
    }

    /// <summary>
    /// Cases in order: wrong link host, lookalike API host, explicit port, 4-character token,
    /// 50-character token, http without allowLocal, and https as the link scheme.
    /// </summary>
    [Theory]
    [InlineData("zaldatec-agent://shield.example?api=https://shield.zaldatec.example&token=" + Token)]
    [InlineData("zaldatec-agent://shield?api=https://xshield.zaldatec.example&token=" + Token)]
    [InlineData("zaldatec-agent://shield?api=https://shield.zaldatec.example:8443&token=" + Token)]
    [InlineData("zaldatec-agent://shield?api=https://shield.zaldatec.example&token=0123")]
    [InlineData("zaldatec-agent://shield?api=https://shield.zaldatec.example&token=" + Token + "00")]
    [InlineData("zaldatec-agent://shield?api=http://127.0.0.1:5080&token=" + Token)]
    [InlineData("https://shield?api=https://shield.zaldatec.example&token=" + Token)]
    public void Lookalikes_wrong_tokens_and_plain_http_are_refused(string text) =>
        Assert.Null(ShieldLink.Parse(text));

    [Fact]
    public void Plain_http_passes_only_for_loopback_when_allowed()
    {
        var local = $"zaldatec-agent://shield?api=http://127.0.0.1:5080&token={Token}";
        var remote = $"zaldatec-agent://shield?api=http://shield.zaldatec.example&token={Token}";

        Assert.Equal(new Uri("http://127.0.0.1:5080/"), ShieldLink.Parse(local, allowLocal: true)?.Api);
        Assert.Null(ShieldLink.Parse(remote, allowLocal: true));
    }
}
