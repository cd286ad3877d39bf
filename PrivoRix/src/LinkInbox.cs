using System.IO;

namespace PrivoRix;

/// <summary>
/// O link que a segunda instância deixa para a primeira, em <see cref="AppPaths.PendingLink"/>.
/// </summary>
public static class LinkInbox
{
    public static void Put(string link)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(AppPaths.PendingLink, link);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Returns the waiting link and deletes it, so it opens once; null when none waits.</summary>
    public static string? Take()
    {
        try
        {
            if (!File.Exists(AppPaths.PendingLink)) return null;
            var link = File.ReadAllText(AppPaths.PendingLink).Trim();
            File.Delete(AppPaths.PendingLink);
            return link.Length > 0 ? link : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
