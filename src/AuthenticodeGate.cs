using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DalteTro.NativePeerIdentity;

/// <summary>
/// Accepts a file only when its Authenticode signature verifies on the open handle and the signer's
/// certificate is one of the publisher's; and a signed release only when it is not below the floor.
/// </summary>
public static class AuthenticodeGate
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static FileStream VerifyAndHold(string path, IReadOnlyCollection<string> publisherCertificateSha256)
    {
        // FileShare.Read lets others read the file but not write it while this handle is open, so
        // the verified bytes stay the bytes that run.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (!publisherCertificateSha256.Contains(SignerCertificateSha256(file), StringComparer.OrdinalIgnoreCase))
                throw new SecurityException("Publisher certificate is not trusted");
            return file;
        }
        catch { file.Dispose(); throw; }
    }

    public static void RequireReleaseFloor(ulong signedRelease, ulong current)
    {
        if (signedRelease < current) throw new SecurityException("Release is below the floor");
    }

    private static string SignerCertificateSha256(FileStream file)
    {
        var path = Marshal.StringToHGlobalUni(file.Name);
        var info = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WinTrustFileInfo>());
        Marshal.StructureToPtr(new Native.WinTrustFileInfo
        {
            Size = Marshal.SizeOf<Native.WinTrustFileInfo>(), FilePath = path, File = file.SafeFileHandle.DangerousGetHandle(),
        }, info, false);
        // No UI (2), the file choice (1), and state kept (verify 1) so that the signer can be read.
        var data = new Native.WinTrustData
        {
            Size = Marshal.SizeOf<Native.WinTrustData>(), UiChoice = 2, UnionChoice = 1, FileInfo = info, StateAction = 1,
        };
        var action = GenericVerifyV2;
        try
        {
            if (Native.WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new SecurityException("Authenticode signature refused");
            var signer = Native.WTHelperGetProvSignerFromChain(Native.WTHelperProvDataFromStateData(data.StateData), 0, false, 0);
            var certificate = signer == IntPtr.Zero ? IntPtr.Zero : Native.WTHelperGetProvCertFromChain(signer, 0);
            if (certificate == IntPtr.Zero) throw new SecurityException("Authenticode signer unavailable");
            // CRYPT_PROVIDER_CERT holds its size, then the signer's CERT_CONTEXT.
            using var x509 = new X509Certificate2(Marshal.ReadIntPtr(certificate, IntPtr.Size));
            return Convert.ToHexString(x509.GetCertHash(HashAlgorithmName.SHA256));
        }
        finally
        {
            // State close (2) frees what the verify kept.
            data.StateAction = 2;
            Native.WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(path);
        }
    }
}
