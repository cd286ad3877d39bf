using System.Text.Json;

namespace PrivoRix;

/// <summary>
/// Reads a reply body with a ceiling, so a server that keeps sending can't fill the memory.
/// </summary>
public static class LimitedBody
{
    /// <summary>
    /// Deserializes at most <paramref name="max"/> bytes of the body; a longer one, announced or
    /// not, throws <see cref="InvalidDataException"/>. An empty body gives default.
    /// </summary>
    public static async Task<T?> ReadJsonAsync<T>(
        HttpContent content, int max, JsonSerializerOptions options, CancellationToken ct)
    {
        if (content.Headers.ContentLength > max)
            throw new InvalidDataException("Resposta maior que o limite.");
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[16 * 1024];
        for (int read; (read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
        {
            // Checked before writing, so no more than max bytes are ever held.
            if (body.Length + read > max) throw new InvalidDataException("Resposta maior que o limite.");
            body.Write(buffer, 0, read);
        }
        return body.Length == 0 ? default : JsonSerializer.Deserialize<T>(body.GetBuffer().AsSpan(0, (int)body.Length), options);
    }
}
