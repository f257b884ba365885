using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalteVik.Companion.Updates;

/// <summary>
/// Authenticode on Windows: the file's signature must verify (WinVerifyTrust, trusted chain, file
/// unaltered), and the signer certificate's subject must contain one of the expected fragments.
/// Anything unsigned, tampered with or signed by someone else is refused.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAuthenticodeInspector : IAuthenticodeInspector
{
    /// <summary>True only when the signature verifies and the signer matches a non-blank fragment.</summary>
    public bool IsSignedBySubject(string filePath, IReadOnlyList<string> subjectFragments)
    {
        if (!SignatureVerifies(filePath))
        {
            return false;
        }

        try
        {
            // Obsolete for loading certificates in general, yet still the framework's one reader of
            // an Authenticode signer; the signature itself was verified just above.
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(filePath);
#pragma warning restore SYSLIB0057
            var subject = signer.Subject;
            // A blank fragment would match every subject, so it matches none.
            return subjectFragments.Any(fragment =>
                !string.IsNullOrWhiteSpace(fragment) && subject.Contains(fragment, StringComparison.Ordinal));
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static unsafe bool SignatureVerifies(string filePath)
    {
        fixed (char* path = filePath)
        {
            var file = new TrustFileInfo { Size = (uint)sizeof(TrustFileInfo), FilePath = path };
            var data = new TrustData
            {
                Size = (uint)sizeof(TrustData),
                UiChoice = 2, // WTD_UI_NONE
                // WTD_REVOKE_NONE: revocation lists need the network, and an offline PC must still
                // be able to check a bundled installer.
                RevocationChecks = 0,
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = &file,
            };
            var action = GenericVerifyV2;
            // INVALID_HANDLE_VALUE: no interactive user, never any UI.
            return WinVerifyTrust(-1, ref action, ref data) == 0;
        }
    }

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy provider.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct TrustFileInfo
    {
        public uint Size;
        public char* FilePath;
        public nint FileHandle;
        public Guid* KnownSubject;
    }

    /// <summary>WINTRUST_DATA; with no state action there is no state to close afterwards.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public TrustFileInfo* File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }
}
