using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ScreenshotTool.Services;

public enum SignatureCheck
{
    Trusted,
    NotSigned,
    WrongSigner,
    /// <summary>Signed, but the signature is broken or the chain does not reach a trusted root.</summary>
    Invalid
}

// Before an unattended install replaces the running app, the file has to come from whoever built
// this copy and have arrived intact. The certificate names the publisher; WinVerifyTrust checks
// the bytes against it.
public static class InstallerSignature
{
    /// <summary>The subject names this copy is accepted from: the brand name of a build after the cutover, and the company behind them.</summary>
    private static readonly string[] BrandSigners = { "Northwind Capture", "Northwind Capture Ltd" };

    /// <summary>
    /// With no expected signer, only the built-in names are accepted. Names match ignoring case.
    /// </summary>
    public static bool IsAcceptedSigner(string signer, string? expectedSigner)
        => (expectedSigner != null && string.Equals(signer, expectedSigner, StringComparison.OrdinalIgnoreCase))
           || BrandSigners.Contains(signer, StringComparer.OrdinalIgnoreCase);

    public static SignatureCheck Check(string path, string? expectedSigner)
    {
        var signer = SignerName(path);
        // The name is read first so an unsigned file reports NotSigned rather than Invalid. The
        // name means nothing until WinVerifyTrust passes, so the name is compared only after that.
        if (signer == null) return SignatureCheck.NotSigned;
        if (!WindowsTrusts(path)) return SignatureCheck.Invalid;
        return IsAcceptedSigner(signer, expectedSigner) ? SignatureCheck.Trusted : SignatureCheck.WrongSigner;
    }

    // "Northwind Capture Ltd", or null when the file carries no usable signature.
    public static string? SignerName(string path)
    {
        try
        {
            // This reads the embedded certificate without verifying it. Only crypto, IO and access
            // errors count as unsigned, and anything else propagates.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                    or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The publisher the running copy of the app shipped with, to hold the update to the same one.
    public static string? RunningSigner()
    {
        var exe = Environment.ProcessPath;
        // Null when the process path is unknown, leaving only the built-in names acceptable.
        return exe == null ? null : SignerName(exe);
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // Enough of WinVerifyTrust to check one file: no UI, no revocation fetch.
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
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

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1,
        WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;

    // WTD_REVOCATION_CHECK_NONE: trust the signature and chain, but never reach the network.
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10;

    private static bool WindowsTrusts(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };
        // The file info must sit in unmanaged memory because WINTRUST_DATA holds only a pointer to
        // it. It is freed in the finally block.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = fileInfoPtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_REVOCATION_CHECK_NONE
        };
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            // 0 means trusted. Any other value is an error code, and its message is logged.
            var result = WinVerifyTrust(nint.Zero, ref action, ref data);
            if (result != 0)
                ErrorLog.LogMessage("[update] signature rejected: " + new Win32Exception(result).Message);
            return result == 0;
        }
        finally
        {
            // Every verify call must be followed by a close call with the same data, even after a
            // failure, so the state it opened is released.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(nint.Zero, ref action, ref data);
            // This frees the marshalled path string before the block that holds it is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
