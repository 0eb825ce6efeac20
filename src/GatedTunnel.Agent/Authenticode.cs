using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GatedTunnel.Agent;

/// <summary>
/// Reads a file's embedded Authenticode signature. Only Windows can: elsewhere every file reads as
/// unsigned, which makes Updater refuse, as an unsigned build must.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// Signed: the file carries a signature. Trusted: Windows accepts it. Identity: the signer's
    /// <see cref="SignerPolicy.IdentityFromCertificate"/>, or null when there is no signer.
    /// </summary>
    public readonly record struct Result(bool Signed, bool Trusted, string? Identity);

    public static Result Check(string path)
    {
        if (!OperatingSystem.IsWindows()) return new Result(false, false, null);
        string? identity;
        try
        {
#pragma warning disable SYSLIB0057
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            identity = SignerPolicy.IdentityFromCertificate(signer);
        }
        catch (CryptographicException)
        {
            // No embedded signature at all.
            return new Result(false, false, null);
        }
        return new Result(true, VerifyTrust(path), identity);
    }

    /// <summary>The identity of a trusted signature on <paramref name="path"/>, or null.</summary>
    public static string? TrustedIdentity(string? path) =>
        path is not null && Check(path) is { Trusted: true } r ? r.Identity : null;

    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [SupportedOSPlatform("windows")]
    static bool VerifyTrust(string path)
    {
        var file = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            var action = GenericVerifyV2;
            var status = WinVerifyTrust(-1, ref action, ref data);
            // The verify call leaves state behind that only a close call releases.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(-1, ref action, ref data);
            return status == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_WHOLECHAIN = 1;
    const uint WTD_CHOICE_FILE = 1;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);
}
