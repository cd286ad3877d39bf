/*
 * Interfaces that keep the core apart from network, storage and hardware. IShieldClient asks a
 * remote service for a challenge, starts and authorizes a TPM session, and reports a device
 * fingerprint with a TPM proof. ITpmChip supplies certificates, opens a session and produces that
 * proof, and ILiveStore loads and saves live entries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix;

public interface IShieldClient
{
    Task<ShieldResponse<ShieldChallenge>> ChallengeAsync(ShieldLink link, CancellationToken ct);
    Task<ShieldResponse<ShieldChallenge>> ReportAsync(ShieldLink link, DeviceFingerprint device, TpmProof tpm, CancellationToken ct);
    Task<TpmStart> StartTpmAsync(ShieldLink link, IReadOnlyList<byte[]> certificates, CancellationToken ct);
    Task<TpmAuthorization> AuthorizeTpmAsync(ShieldLink link, byte[] nonceTpm, CancellationToken ct);
}

public interface ILiveStore
{
    IReadOnlyList<LiveEntry> Load();
    void Save(IReadOnlyList<LiveEntry> entries);
}

public interface IDeviceFingerprintReader
{
    Task<DeviceFingerprint> ReadAsync(CancellationToken ct);
}

public interface ITpmChip : System.IDisposable
{
    IReadOnlyList<byte[]> Certificates();
    byte[] StartSession(byte[] encryptedSalt, byte[] nonceCaller);
    TpmProof Run(byte[] nonceCaller, byte[] hmac, byte attributes);
}
