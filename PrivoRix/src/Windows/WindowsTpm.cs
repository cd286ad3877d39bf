/*
 * Drives the TPM through the Windows TBS service by building TPM 2.0 command frames by hand, and
 * reads endorsement certificates from the platform crypto provider. The constructor opens the TBS
 * context that every command uses, and Dispose closes it. StartSession must run before Run: it
 * opens a salted HMAC session and stores its handle, which Run places in the authorization area of
 * a GetRandom call. Each command passes through Submit, which frames it, checks the TBS and TPM
 * result codes and trims the reply.
 */
using System.Runtime.InteropServices;

namespace PrivoRix.Windows;

// Narrow TPM 2.0 bridge over TBS.
public sealed class WindowsTpm : ITpmChip, IDisposable
{
    /// <summary>
    /// Persistent key handle passed as the tpmKey of StartAuthSession, so the salt is encrypted to
    /// it.
    /// </summary>
    private const uint EkHandle = 0x81010001;
    private const uint RhNull = 0x40000007;
    private const uint CcStartAuthSession = 0x176, CcGetRandom = 0x17B, CcFlushContext = 0x165;
    /// <summary>
    /// The tag decides whether a command or response carries an authorization area, and the
    /// algorithm IDs fill the session's symmetric and hash fields.
    /// </summary>
    private const ushort NoSessions = 0x8001, Sessions = 0x8002, AlgSha256 = 0x0B, AlgNull = 0x10;

    private nint _context;
    /// <summary>
    /// Handle returned by StartSession and used by Run. Zero means no session exists, so Dispose
    /// skips the flush.
    /// </summary>
    private uint _session;

    [StructLayout(LayoutKind.Sequential)]
    private struct ContextParams { public uint Version; public uint Flags; }

    [DllImport("tbs.dll")]
    private static extern uint Tbsi_Context_Create(ref ContextParams parameters, out nint context);

    [DllImport("tbs.dll")]
    private static extern uint Tbsip_Submit_Command(
        nint context, uint locality, uint priority, byte[] command, uint commandLength, byte[] result, ref uint resultLength);

    [DllImport("tbs.dll")]
    private static extern uint Tbsip_Context_Close(nint context);

    public WindowsTpm()
    {
        var parameters = new ContextParams { Version = 2, Flags = 4 };
        var code = Tbsi_Context_Create(ref parameters, out _context);
        if (code is not 0) throw new InvalidOperationException($"TBS 0x{code:X8}");
    }

    // CNG endorsement certificates.
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out nint provider, string name, int flags);
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptGetProperty(nint handle, string property, byte[] output, int size, out int result, int flags);
    [DllImport("ncrypt.dll")] private static extern int NCryptFreeObject(nint handle);
    [DllImport("crypt32.dll")] private static extern nint CertEnumCertificatesInStore(nint store, nint previous);
    [DllImport("crypt32.dll")] private static extern bool CertCloseStore(nint store, uint flags);

    /// <summary>
    /// Returns the encoded bytes of every certificate in the stores behind both properties. If the
    /// provider cannot be opened, the list is empty, and a property that fails or yields no store
    /// is skipped.
    /// </summary>
    public IReadOnlyList<byte[]> Certificates()
    {
        var certs = new List<byte[]>();
        if (NCryptOpenStorageProvider(out var provider, "Microsoft Platform Crypto Provider", 0) != 0) return certs;
        try
        {
            foreach (var property in new[] { "PCP_RSA_EKCERT", "PCP_RSA_EKNVCERT" })
            {
                // The property value is an 8-byte store handle read as a 64-bit integer, and any
                // other size is skipped.
                var buffer = new byte[8];
                if (NCryptGetProperty(provider, property, buffer, buffer.Length, out var written, 0) is not 0 || written is not 8) continue;
                var store = (nint)BitConverter.ToInt64(buffer);
                if (store == nint.Zero) continue;
                for (var context = nint.Zero; (context = CertEnumCertificatesInStore(store, context)) != nint.Zero;)
                {
                    // CERT_CONTEXT layout: dwCertEncodingType, pbCertEncoded, cbCertEncoded, ...
                    var length = Marshal.ReadInt32(context, 16);
                    var encoded = new byte[length];
                    Marshal.Copy(Marshal.ReadIntPtr(context, 8), encoded, 0, length);
                    certs.Add(encoded);
                }
                CertCloseStore(store, 0);
            }
        }
        finally { NCryptFreeObject(provider); }
        return certs;
    }

    public byte[] StartSession(byte[] encryptedSalt, byte[] nonceCaller)
    {
        var body = new List<byte>();
        body.AddRange(U32(EkHandle)); body.AddRange(U32(RhNull));
        body.AddRange(Sized(nonceCaller)); body.AddRange(Sized(encryptedSalt));
        body.Add(0); // HMAC session
        body.AddRange(U16(AlgNull)); body.AddRange(U16(AlgSha256));
        var response = Submit(NoSessions, CcStartAuthSession, body.ToArray());
        // The reply is a 10-byte header, the 4-byte session handle at offset 10, then the TPM
        // nonce with a 2-byte size at 14. A 32-byte nonce therefore returns bytes 16 to 48.
        _session = ReadU32(response, 10);
        return response[16..(16 + ReadU16(response, 14))];
    }

    public TpmProof Run(byte[] nonceCaller, byte[] hmac, byte attributes)
    {
        var session = new List<byte>();
        session.AddRange(U32(_session)); session.AddRange(Sized(nonceCaller));
        session.Add(attributes); session.AddRange(Sized(hmac));

        // A 4-byte size prefixes the authorization area. The trailing 0x00 0x08 is the
        // bytesRequested parameter, which asks for 8 random bytes.
        var parameters = U32((uint)session.Count).Concat(session).Concat([(byte)0, (byte)8]).ToArray();
        var response = Submit(Sessions, CcGetRandom, parameters);

        // A sessions reply carries a 4-byte parameter size at offset 10, and the slice taken is
        // that whole area. When 8 bytes come back, the size is 10 and the slice keeps the 2-byte
        // length before the random bytes.
        var randomSize = ReadU32(response, 10);
        var randomBytes = response[14..(14 + (int)randomSize)];
        var cursor = 14 + (int)randomSize;
        // The response session follows the parameters: the sized TPM nonce, one attribute byte,
        // then the sized HMAC, walked with cursor.
        var nonceSize = ReadU16(response, cursor);
        var nonceTpm = response[(cursor + 2)..(cursor + 2 + nonceSize)];
        cursor += 2 + nonceSize;
        var attrs = response[cursor++];
        var hmacSize = ReadU16(response, cursor);
        var responseHmac = response[(cursor + 2)..(cursor + 2 + hmacSize)];

        return new TpmProof(
            Convert.ToBase64String(randomBytes),
            Convert.ToBase64String(nonceTpm),
            attrs,
            Convert.ToBase64String(responseHmac));
    }

    public void Dispose()
    {
        if (_context == nint.Zero) return;
        if (_session is not 0)
        {
            // Never leak the session object into the TPM.
            try { Submit(NoSessions, CcFlushContext, U32(_session)); } catch (InvalidOperationException) { }
        }
        Tbsip_Context_Close(_context);
        _context = nint.Zero;
    }

    /// <summary>
    /// The frame is the tag, the total size (the 10-byte header plus the body) and the command
    /// code, all big-endian. A 4-byte flush body gives a size of 14.
    /// </summary>
    private byte[] Submit(ushort tag, uint command, byte[] body)
    {
        var frame = new List<byte>();
        frame.AddRange(U16(tag)); frame.AddRange(U32((uint)(10 + body.Length)));
        frame.AddRange(U32(command)); frame.AddRange(body);

        var result = new byte[4096];
        var resultLength = (uint)result.Length;
        var code = Tbsip_Submit_Command(_context, 0, 200, frame.ToArray(), (uint)frame.Count, result, ref resultLength);
        if (code is not 0) throw new InvalidOperationException($"TBS 0x{code:X8}");

        // The TPM response code follows the 2-byte tag and 4-byte size, and a nonzero code throws
        // even when TBS succeeded.
        var tpmCode = ReadU32(result, 6);
        if (tpmCode is not 0) throw new InvalidOperationException($"TPM 0x{tpmCode:X}");
        return result[..(int)resultLength];
    }

    /// <summary>
    /// Big-endian encoders and readers for TPM frames. Sized adds the 2-byte length prefix of a
    /// TPM2B field.
    /// </summary>
    private static byte[] U16(int v) => [(byte)(v >> 8), (byte)v];
    private static byte[] U32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    private static byte[] Sized(byte[] b) => U16(b.Length).Concat(b).ToArray();
    private static int ReadU16(byte[] b, int o) => (b[o] << 8) | b[o + 1];
    private static uint ReadU32(byte[] b, int o) => (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
}
