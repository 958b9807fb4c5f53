using System.Security.Cryptography;

namespace ElreTix.Server;

/// <summary>Generation of the per-server API key.</summary>
public static class ServerApiKey
{
    /// <summary>A fresh random API key (base64url without padding).</summary>
    public static string Generate()
    {
        // 24 bytes encode to exactly 32 base64 characters, so there is never padding to trim.
        var bytes = RandomNumberGenerator.GetBytes(24);
        // The character swaps make the key safe to send in an HTTP header or URL unchanged.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
