/*
 * Replaces the network in tests. HttpClients from Client() pass each request to SendAsync, which
 * reads the body as text, stores it with the request in Seen and returns the supplied function's
 * reply. Json and Ok build UTF-8 JSON replies.
 */
using System.Net;
using System.Text;

namespace PrivoRix.Tests;

/// <summary>Stands for the server: answers each request with the given function and keeps what was sent.</summary>
public sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // The request is recorded before the function runs, so it still shows in Seen when the
        // function throws.
        Seen.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Ok(string json) => Json(HttpStatusCode.OK, json);
}
