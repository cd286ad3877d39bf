/*
 * Talks to the Shield server over HTTP: it fetches a challenge, runs the two TPM steps (start and
 * authorize), then reports the device. The TPM steps go through PostAsync, which returns the
 * parsed object or null. The challenge and the report go through SendAsync, which wraps the result
 * in a ShieldResponse carrying either a challenge or a message for the user. Both helpers link the
 * caller's token to a 20-second deadline and read bodies through LimitedBody with the same byte
 * cap. Only caller cancellation escapes as an exception; timeouts and the listed transport and
 * JSON errors become null or a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace PrivoRix;

/// <summary>Conversa com o servidor do Zaldatec Shield.</summary>
public sealed class HttpShieldClient(HttpClient http) : IShieldClient
{
    /// <summary>
    /// Covers the whole exchange, including the body read, because deadline.Token is also passed to
    /// LimitedBody.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string Offline = "Sem conexão com o Zaldatec Shield agora. Confira a internet e tente de novo.";
    /// <summary>
    /// Passed to LimitedBody as the byte cap on every response body, whether success or error.
    /// </summary>
    private const int MaxBody = 65536;
    /// <summary>
    /// Shape of an error body; only Detail is read, and it is shown to the user as is.
    /// </summary>
    private sealed record Problem(string Detail);

    public Task<ShieldResponse<ShieldChallenge>> ChallengeAsync(
        ShieldLink link, CancellationToken ct) =>
        SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
            new Uri(link.Api, "v1/device/challenge?token=" + link.Token)), ct);

    public async Task<TpmStart?> StartTpmAsync(
        ShieldLink link, IReadOnlyList<byte[]> certificates, CancellationToken ct)
    {
        return await PostAsync<TpmStart>(link, "v1/device/tpm/start", new
        {
            linkToken = link.Token,
            certificates = certificates.Take(4).Select(Convert.ToBase64String).ToArray()
        }, ct).ConfigureAwait(false);
    }

    public async Task<TpmAuthorization?> AuthorizeTpmAsync(
        ShieldLink link, byte[] nonceTpm, CancellationToken ct)
    {
        return await PostAsync<TpmAuthorization>(link, "v1/device/tpm/authorize",
            new { linkToken = link.Token, nonceTpm = Convert.ToBase64String(nonceTpm) }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null on a non-success status, on a null body and on a handled failure, so callers
    /// cannot tell these apart.
    /// </summary>
    private async Task<T?> PostAsync<T>(ShieldLink link, string path, object body, CancellationToken ct)
        where T : class
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(link.Api, path))
                { Content = JsonContent.Create(body, options: Json) };
            // ResponseHeadersRead stops HttpClient from buffering the body, so the size cap in
            // LimitedBody applies to the read.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await LimitedBody.ReadJsonAsync<T>(
                    response.Content, MaxBody, Json, deadline.Token).ConfigureAwait(false)
                : null;
        }
        // O prazo mata negociações penduradas, não só conexões sem resposta.
        catch (Exception ex) when (
            (ex is HttpRequestException or OperationCanceledException or JsonException
                or NotSupportedException or InvalidDataException or IOException)
            && !ct.IsCancellationRequested)
        { return null; }
    }

    public Task<ShieldResponse<ShieldChallenge>> ReportAsync(
        ShieldLink link, DeviceFingerprint device, TpmProof tpm, CancellationToken ct)
    {
        var body = new
        {
            linkToken = link.Token,
            hardware = device.Hashes,
            @virtual = device.Virtual,
            version = typeof(HttpShieldClient).Assembly.GetName().Version?.ToString(3),
            tpm
        };
        // SendAsync takes a factory so that building the request happens inside its try block and
        // the request is disposed there.
        return SendAsync(() => new HttpRequestMessage(HttpMethod.Post, new Uri(link.Api, "v1/device/report"))
        {
            Content = JsonContent.Create(body, options: Json)
        }, ct);
    }

    private async Task<ShieldResponse<ShieldChallenge>> SendAsync(
        Func<HttpRequestMessage> build, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);
        try
        {
            using var request = build();
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var body = await LimitedBody.ReadJsonAsync<ShieldChallenge>(
                    response.Content, MaxBody, Json, deadline.Token).ConfigureAwait(false);
                // A success status whose body parses to null, such as the JSON literal null, is
                // treated the same as being offline.
                return body is null
                    ? ShieldResponse<ShieldChallenge>.Fail(Offline)
                    : ShieldResponse<ShieldChallenge>.Ok(body);
            }
            // An error status may carry a Problem body; if it has no Detail, the generic refusal
            // message below is used instead.
            var problem = await LimitedBody.ReadJsonAsync<Problem>(
                response.Content, MaxBody, Json, deadline.Token).ConfigureAwait(false);
            return ShieldResponse<ShieldChallenge>.Fail(problem?.Detail
                ?? "O Zaldatec Shield recusou o pedido. Volte ao navegador e tente de novo.");
        }
        catch (Exception ex) when (
            (ex is HttpRequestException or OperationCanceledException or JsonException
                or NotSupportedException or InvalidDataException or IOException)
            && !ct.IsCancellationRequested)
        { return ShieldResponse<ShieldChallenge>.Fail(Offline); }
    }
}
