using System.Security.Cryptography;
using System.Text;

namespace ElreTix.Services;

/// <summary>
/// Machine-tied protection for stored secrets — Windows DPAPI
/// (<c>ProtectedData</c>, <c>DataProtectionScope.LocalMachine</c>) with a fixed app-specific
/// entropy, so a secret kept in a configuration file is not stored as readable text.
/// Bound to the machine (not the Windows user), so the service's account can decrypt it
/// locally, while the file is worthless anywhere else.
/// </summary>
/// <remarks>
/// <para>No key files are generated — DPAPI needs no store at all (the machine's own DPAPI
/// master key does the work). Entropy is a fixed, app-specific constant baked into every
/// stored <c>dpapi:</c> value — changing it makes values stored earlier unreadable.</para>
/// <para>Windows-only: on other OSes <c>Protect</c> throws <see cref="PlatformNotSupportedException"/>,
/// and reading a <c>dpapi:</c> value on a non-Windows host is a configuration error (they
/// cannot ever be decrypted there) — <see cref="Reveal"/> throws with that explanation.</para>
/// </remarks>
public static class SecretProtector
{
    /// <summary>Marker for a DPAPI-protected value. Value layout: <c>dpapi:</c> + base64(ciphertext).</summary>
    private const string Prefix = "dpapi:";

    // Fixed, app-specific DPAPI entropy. Ciphertexts already stored embed it implicitly.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElreTix-for-Drarotec.v1");

    /// <summary>
    /// Protect <paramref name="plaintext"/> for this machine. Round trip:
    /// <c>Reveal(Protect(s)) == s</c>. Windows-only — throws
    /// <see cref="PlatformNotSupportedException"/> elsewhere.
    /// </summary>
    public static string Protect(string plaintext)
    {
        // The platform check comes first so a non-Windows host gets a clear
        // PlatformNotSupportedException instead of failing inside the DPAPI call.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI protection is only available on Windows.");

        // LocalMachine scope and the fixed entropy must match Reveal exactly; changing either
        // makes every stored value unreadable.
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy,
            DataProtectionScope.LocalMachine);
        // The prefix is what Reveal uses to tell a protected value from a plain one, so it must
        // stay in front of the base64 text.
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Resolve a possibly-protected value at read time: returns values without the
    /// <c>dpapi:</c> prefix verbatim (plain values keep working) and decrypts
    /// prefixed values with <see cref="DataProtectionScope.LocalMachine"/>. Windows-only:
    /// a non-Windows host cannot ever decrypt such a value, so it fails as a config error.
    /// </summary>
    /// <exception cref="CryptographicException">A prefixed value that cannot be unprotected
    /// on this machine — it was protected on another machine, or with an older layout.</exception>
    /// <exception cref="PlatformNotSupportedException">A prefixed value on a non-Windows host.</exception>
    public static string Reveal(string value)
    {
        // Null, empty and unprefixed values come back unchanged, so plain secrets in configuration
        // keep working without protection.
        if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal))
            return value;

        // Checked only after the prefix test, so plain values still work on any OS.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("A dpapi:-protected secret can only be read on Windows.");

        try
        {
            // A malformed base64 tail throws FormatException, which the catch below does not wrap.
            byte[] cipher = Convert.FromBase64String(value[Prefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, Entropy,
                DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException ex)
        {
            // The original exception is kept as the inner exception; only the message gains the
            // re-create hint.
            throw new CryptographicException(
                "A dpapi:-protected value could not be decrypted — it was created on another "
                + "machine or with an older version of this application. Re-create it with "
                + "--protect, or re-run --setup.", ex);
        }
    }
}
