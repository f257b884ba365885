using System.Security.Cryptography;

namespace RalteVik.Companion.Updates;

/// <summary>
/// Checks a downloaded file against its detached signature: RSA PKCS#1 v1.5 over SHA-256, the raw
/// bytes that <c>openssl dgst -sha256 -sign</c> writes.
/// </summary>
public sealed class RsaSignatureVerifier
{
    private const string EmbeddedKeyName = "RalteVik.Companion.Updates.release-key.pub.pem";

    private readonly string _publicKeyPem;

    /// <summary>Verifies against the given RSA public key (PEM).</summary>
    public RsaSignatureVerifier(string publicKeyPem) => _publicKeyPem = publicKeyPem;

    /// <summary>Verifies against the project's release public key, embedded in this assembly.</summary>
    public static RsaSignatureVerifier FromEmbeddedKey()
    {
        using var stream = typeof(RsaSignatureVerifier).Assembly.GetManifestResourceStream(EmbeddedKeyName)
            ?? throw new InvalidOperationException($"Resource {EmbeddedKeyName} is missing.");
        using var reader = new StreamReader(stream);
        return new RsaSignatureVerifier(reader.ReadToEnd());
    }

    /// <summary>Whether <paramref name="signature"/> signs the file's contents with this key.</summary>
    public bool Verify(string filePath, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(_publicKeyPem);
        byte[] hash;
        using (var file = File.OpenRead(filePath))
        {
            hash = SHA256.HashData(file);
        }
        try
        {
            return rsa.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // A signature of the wrong length is a bad signature, not a fault.
            return false;
        }
    }
}
