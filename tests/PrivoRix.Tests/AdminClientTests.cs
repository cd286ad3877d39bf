/*
 * Tests AdminClient against a FakeServer whose handler answers each call and whose Seen list keeps
 * the requests sent. They check the URL and bearer header the client builds, which 401s end the
 * session, where an error's text comes from, and how a revoke reads the reply.
 */
using System.Net;
using PrivoRix.Admin;

namespace PrivoRix.Tests;

public class AdminClientTests
{
    private static readonly Uri Api = new("https://api.example/");

    [Fact]
    public async Task Calls_carry_the_bearer_token_and_the_history_query()
    {
        var server = new FakeServer((_, _) => FakeServer.Ok("""{"items":[],"page":2,"pageSize":25,"total":0}"""));
        var client = new AdminClient(server.Client(), Api) { Token = "tok" };

        // The query is sent trimmed, so " a b " becomes q=a%20b. pageSize falls back to 25, and
        // oldestFirst=false adds nothing to the URL.
        var page = await client.VerificationsAsync("42", "review", " a b ", 2, byMember: true, oldestFirst: false);

        Assert.Equal(2, page.Value?.Page);
        var request = server.Seen.Single().Request;
        Assert.Equal("Bearer tok", request.Headers.Authorization?.ToString());
        Assert.Equal("https://api.example/v1/guilds/42/verifications?page=2&pageSize=25&outcome=review&q=a%20b&byMember=true",
            request.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task A_401_ends_the_session_only_for_the_token_still_in_use()
    {
        AdminClient? client = null;
        var swap = false;
        // Once swap is set, the handler replaces the token while the request is still in flight,
        // so the 401 answers a token the client no longer uses.
        var server = new FakeServer((_, _) =>
        {
            if (swap) client!.Token = "new";
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        });
        client = new AdminClient(server.Client(), Api) { Token = "old" };
        var lost = 0;
        client.SessionLost += () => lost++;

        var current = await client.MeAsync();
        await client.ExchangeAsync("code", "verifier");
        swap = true;
        await client.MeAsync();

        // Only the first MeAsync raises SessionLost. The exchange carries no bearer header, and
        // the last 401 is for the token that was replaced mid-request.
        Assert.Equal(1, lost);
        Assert.StartsWith("Sua sessão acabou", current.Error);
        Assert.Null(server.Seen[1].Request.Headers.Authorization);
    }

    [Fact]
    public async Task The_problem_detail_comes_before_the_status_text()
    {
        var detail = new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.Forbidden, """{"detail":"Sem acesso."}"""));
        var bare = new FakeServer((_, _) => FakeServer.Json(HttpStatusCode.Forbidden, "not json"));

        // A 403 body that is not JSON falls back to the client's own text for that status.
        var withDetail = await new AdminClient(detail.Client(), Api).GuildsAsync();
        var without = await new AdminClient(bare.Client(), Api).GuildsAsync();

        Assert.Equal("Sem acesso.", withDetail.Error);
        Assert.Equal("Você não gerencia mais este servidor no Discord.", without.Error);
    }

    [Fact]
    public async Task Revoke_counts_a_401_as_revoked_and_a_failure_as_not()
    {
        var status = HttpStatusCode.Unauthorized;
        var server = new FakeServer((_, _) => new HttpResponseMessage(status));
        var client = new AdminClient(server.Client(), Api) { Token = "current" };

        // Revoking sends the given token, not the client's current one. A 401 means the token is
        // already gone and counts as revoked, while a 502 counts as not revoked.
        var gone = await client.RevokeAsync("stale");
        status = HttpStatusCode.BadGateway;
        var failed = await client.RevokeAsync("stale");

        Assert.True(gone);
        Assert.False(failed);
        Assert.Equal("Bearer stale", server.Seen[0].Request.Headers.Authorization?.ToString());
        Assert.Equal("https://api.example/v1/auth/logout", server.Seen[0].Request.RequestUri!.ToString());
    }
}
