using System.Security.Cryptography;

namespace License.Core;

/// <summary>
/// Signatures are ECDSA over SHA-256 of the exact payload bytes, so any change to those bytes, even
/// whitespace, fails verification.
/// </summary>
public static class LicenseCrypto
{
    /// <summary>Generates an ECDSA P-256 keypair. Private key is PKCS#8 base64; public is SPKI base64.</summary>
    public static (string privateKeyPkcs8Base64, string publicKeySpkiBase64) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (
            Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Signs the raw bytes with the P-256 private key (PKCS#8 base64).</summary>
    public static byte[] Sign(byte[] data, string privateKeyPkcs8Base64)
    {
        // The created key is replaced by the imported one, so the curve comes from the PKCS#8
        // data.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return ecdsa.SignData(data, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Verifies the signature over the raw bytes using the P-256 public key (SPKI base64).
    /// Returns false (never throws) on a bad/tampered signature or malformed input.
    /// </summary>
    public static bool Verify(byte[] data, byte[] signature, string publicKeySpkiBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
