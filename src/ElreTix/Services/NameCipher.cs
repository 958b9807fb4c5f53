using System.Security.Cryptography;
using System.Text;

namespace ElreTix.Services;

/// <summary>
/// Reversible, deterministic encryption of a name part, keyed by Drarotec:AnonymizeSalt, so a
/// name uploaded in Encrypt mode can be read back by whoever holds the salt.
/// <para>Format: Base32 (A–Z, 2–7, no padding, so it fits a DICOM person-name component) of
/// <c>iv ‖ ciphertext</c>. The 8-byte iv is HMAC-SHA256(macKey, name) cut short: the same name
/// gives the same text, and it checks the name on decryption. The ciphertext is the UTF-8 name
/// XORed with HMAC-SHA256(encKey, iv ‖ block counter). Both keys are HKDF-SHA256 of the salt.</para>
/// </summary>
public sealed class NameCipher
{
    private const int IvLength = 8;
    private readonly byte[] _macKey;
    private readonly byte[] _encKey;

    public NameCipher(string salt)
    {
        var secret = Encoding.UTF8.GetBytes(salt ?? "");
        _macKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: "ElreTix name iv"u8.ToArray());
        _encKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: "ElreTix name key"u8.ToArray());
    }

    /// <summary>A new random salt: 128 bits as 32 hex digits.</summary>
    public static string GenerateSalt() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public string Encrypt(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var iv = HMACSHA256.HashData(_macKey, data).AsSpan(0, IvLength).ToArray();
        var output = new byte[IvLength + data.Length];
        iv.CopyTo(output, 0);
        for (int block = 0; block * 32 < data.Length; block++)
        {
            var pad = HMACSHA256.HashData(_encKey, iv.Concat(BitConverter.GetBytes(block)).ToArray());
            for (int i = block * 32; i < Math.Min(data.Length, block * 32 + 32); i++)
                output[IvLength + i] = (byte)(data[i] ^ pad[i - block * 32]);
        }
        return Base32(output);
    }

    private static string Base32(byte[] bytes)
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = buffer << 8 | b;
            for (bits += 8; bits >= 5; bits -= 5)
                sb.Append(Alphabet[buffer >> (bits - 5) & 31]);
        }
        if (bits > 0) sb.Append(Alphabet[buffer << (5 - bits) & 31]);
        return sb.ToString();
    }
}
