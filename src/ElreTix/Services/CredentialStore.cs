using System.Text.Json;

namespace ElreTix.Services;

/// <summary>
/// What --setup stores: an organization API key, or an account's e-mail and password (the other
/// mode's fields are empty), and the client host id.
/// </summary>
public sealed record StoredCredentials(string ApiToken, string ClientHostId, string Email, string Password);

/// <summary>
/// The one place the Drarotec credentials live: a machine-wide file under ProgramData holding them
/// as JSON, protected with DPAPI LocalMachine (<see cref="SecretProtector"/>), so the Windows
/// Service and every account of this machine can read it and no other machine can.
/// </summary>
public static class CredentialStore
{
    public static string StorePath => Path.Combine(AppIdentity.ProgramDataFolder, "credentials.dat");

    public static bool Exists => File.Exists(StorePath);

    /// <summary>
    /// The stored credentials; null when there are none or the file cannot be read or decrypted by
    /// this account on this machine (callers tell those apart with <see cref="Exists"/>).
    /// </summary>
    public static StoredCredentials? TryLoad()
    {
        try
        {
            return Exists ? JsonSerializer.Deserialize<StoredCredentials>(SecretProtector.Reveal(File.ReadAllText(StorePath).Trim())) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Windows-only: DPAPI throws PlatformNotSupportedException elsewhere.</summary>
    public static void Save(StoredCredentials c)
    {
        Directory.CreateDirectory(AppIdentity.ProgramDataFolder);
        File.WriteAllText(StorePath, SecretProtector.Protect(JsonSerializer.Serialize(c)));
    }

    public static void Delete()
    {
        if (Exists) File.Delete(StorePath);
    }
}
