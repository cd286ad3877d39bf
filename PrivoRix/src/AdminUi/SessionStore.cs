using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrivoRix.Admin;
namespace PrivoRix.AdminUi;

/// <summary>
/// A sessão do painel, guardada em <c>AppPaths.Data</c>.
/// Protegida por DPAPI: só este usuário neste computador a lê de volta.
/// </summary>
public static class SessionStore
{
    /// <summary>A chave de quem usa, que entra no nome dos arquivos.</summary>
    public static string Scope { get; set; } = "";

    /// <summary>
    /// Scope goes into the file name, so each user key gets its own session file; an empty Scope
    /// gives the plain name shared by every caller without one.
    /// </summary>
    private static string SessionFile => Path.Combine(AppPaths.Data, $"painel{Scope}.bin");
    private static string RevocationFile => Path.Combine(AppPaths.Data, $"revogar{Scope}.bin");

    /// <summary>
    /// Protect and Unprotect must pass the same entropy, or every existing session and queue file
    /// stops decrypting.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("privorix/sessao-do-painel");

    /// <summary>
    /// Os tokens que não conseguimos revogar na hora, porque o emissor não respondeu.
    /// </summary>
    /// <remarks>
    /// Usam a mesma proteção da sessão do painel (DPAPI), e cada um carrega quando entrou na fila.
    /// </remarks>
    public sealed record Revocation(string Token, DateTimeOffset At);

    // O quanto um token dura — depois disso, já expirou,
    // e não há o que revogar; a fila não cresce sem fim.
    private static readonly TimeSpan RevocationLife = TimeSpan.FromDays(31);

    // A fila é relida e regravada por mais de um ponto; sem a trava, uma gravação
    // podia perder a outra.
    private static readonly System.Threading.Lock RevocationLock = new();

    /// <summary>
    /// Returns null when there is no file, or when it cannot be read, decrypted or parsed, so any
    /// failure leads back to sign-in.
    /// </summary>
    public static AgentSession? Load()
    {
        try
        {
            if (!File.Exists(SessionFile))
            {
                return default;
            }

            byte[] protectedData = File.ReadAllBytes(SessionFile);
            // DPAPI bound to the current user: another Windows account, or this account on another
            // machine, gets a CryptographicException here.
            byte[] raw = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AgentSession>(raw);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Arquivo corrompido ou trancado -> abre na tela de login de novo.
            return default;
        }
    }

    /// <summary>
    /// Failures are swallowed, so a caller cannot tell whether the session was stored.
    /// </summary>
    public static void Save(AgentSession session)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            byte[] raw = JsonSerializer.SerializeToUtf8Bytes(session);
            byte[] protectedData = ProtectedData.Protect(
                raw, Entropy, DataProtectionScope.CurrentUser);
            // Written in place, unlike the revocation queue; an interrupted write leaves a file
            // that Load treats as absent.
            File.WriteAllBytes(SessionFile, protectedData);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Sem cofre o painel volta a pedir o token a cada nova abertura — incômodo, não dano.
        }
    }

    public static void Clear()
    {
        try { File.Delete(SessionFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Os tokens que ainda esperam a revogação, sem os já vencidos.
    /// </summary>
    public static IReadOnlyList<Revocation> PendingRevocations() { using var _ = RevocationLock.EnterScope(); return ReadRevocations(); }

    /// <summary>
    /// Guarda qual sessão precisa ser derrubada (para revogar quando a máquina voltar),
    /// com a hora em que entrou na fila — ver <see cref="PendingRevocations"/>.
    /// </summary>
    public static bool AddRevocation(string token) { using var _ = RevocationLock.EnterScope();
        // Read and write happen under the same lock, so two concurrent adds cannot drop each
        // other's token.
        var pending = ReadRevocations();
        // Adding the same token twice keeps both entries; RemoveRevocation drops every copy at
        // once.
        return WriteRevocations([.. pending, new Revocation(token, DateTimeOffset.UtcNow)]);
    }

    public static void RemoveRevocation(string token) { using var _ = RevocationLock.EnterScope();
        // Expired entries are filtered out on read, so any removal also prunes them from the file.
        WriteRevocations([.. ReadRevocations().Where(r => r.Token != token)]);
    }

    /// <summary>
    /// Lê as revogações pedidas aqui e que ainda valem um olhar (as vencidas somem).
    /// </summary>
    /// <returns>Vazio se não houver ou estiverem ilegíveis — o resto não fica parado por isso.</returns>
    private static List<Revocation> ReadRevocations()
    {
        try
        {
            if (!File.Exists(RevocationFile)) { return []; }
            byte[] protectedData = File.ReadAllBytes(RevocationFile);
            byte[] raw = ProtectedData.Unprotect(
                protectedData, Entropy, DataProtectionScope.CurrentUser);
            var all = JsonSerializer.Deserialize<List<Revocation>>(raw) ?? [];
            // Example: with a 31-day life, an entry queued 32 days ago is older than the limit and
            // is dropped.
            var limit = DateTimeOffset.UtcNow - RevocationLife;
            return [.. all.Where(r => r.At > limit)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Grava a lista e diz se pôde — quem chama mostra o erro na hora.</summary>
    private static bool WriteRevocations(List<Revocation> list)
    {
        try
        {
            // An empty queue deletes the file instead of storing an empty list; deleting a missing
            // file does not throw.
            if (list.Count == 0) { File.Delete(RevocationFile); return true; }
            Directory.CreateDirectory(AppPaths.Data);
            byte[] raw = JsonSerializer.SerializeToUtf8Bytes(list);
            byte[] protectedData = ProtectedData.Protect(
                raw, Entropy, DataProtectionScope.CurrentUser);
            // Do lado, para um `File.WriteAllBytes` interrompido não deixar a fila ilegível
            var tmp = $"{RevocationFile}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(tmp, protectedData);
            // The replace happens only after the temporary file is fully written, so readers see
            // either the old queue or the new one.
            File.Move(tmp, RevocationFile, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }
}
