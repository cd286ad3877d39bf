using System.IO;
using System.Text.Json;

namespace PrivoRix;

/// <summary>As confirmações que o app fez, da mais nova para a mais antiga, num arquivo JSON.</summary>
public sealed class ConfirmationHistory(string path)
{
    /// <summary>Only the newest ones are kept, so the file never grows without end.</summary>
    private const int Max = 50;

    /// <summary>A missing, unreadable or damaged file reads as no confirmations.</summary>
    public IReadOnlyList<SentItem> Load()
    {
        try { return JsonSerializer.Deserialize<List<SentItem>>(File.ReadAllText(path)) ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public void Add(SentItem item)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(Load().Prepend(item).Take(Max).ToList()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
