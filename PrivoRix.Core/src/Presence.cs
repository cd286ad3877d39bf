/*
 * Posts this installation's id to the presence endpoint, with a 15-second limit, and ignores every
 * outcome listed in its catch. The id is loaded once from a file in the data directory, or created
 * from 16 random bytes as lowercase hex and written back, then cached on the instance.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace PrivoRix;

public sealed class Presence
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(4);

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly HttpClient _http;
    private readonly Uri _api;
    private readonly string _dataDir;

    public Presence(HttpClient http, Uri api, string dataDir)
    {
        _http = http;
        _api = api;
        _dataDir = dataDir;
    }

    /// <summary>
    /// Computed on first read and reused for the life of this object.
    /// </summary>
    public string InstallId => _installId ??= LoadOrCreate();

    private string? _installId;

    public async Task PingAsync(CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_api, "v1/agent/presence"))
            {
                Content = JsonContent.Create(new { installId = InstallId }),
            };
            // The response is never inspected, because only the send itself matters.
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is HttpRequestException or OperationCanceledException
            or IOException or UnauthorizedAccessException) { }
    }

    private string LoadOrCreate()
    {
        var path = Path.Combine(_dataDir, "instalacao.id");
        try
        {
            if (File.Exists(path))
            {
                var saved = File.ReadAllText(path).Trim();
                // A saved id is reused only if it is exactly 32 hex digits. Anything else is
                // replaced by a new id.
                if (saved is { Length: 32 } && saved.All(Uri.IsHexDigit)) return saved;
            }

            var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // When the file cannot be read or written, the id still works for this instance but is
            // not saved, so a later instance gets a different one.
            return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        }
    }
}
