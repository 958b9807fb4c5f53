/*
 * Loads the Drarotec credentials from CredentialStore when constructed and again on each Reload,
 * keeping only the fields that belong to the effective auth mode. Mode is parsed once from
 * settings, while EffectiveMode can switch to the other mode when only that mode's credential is
 * stored. IsSignedIn and Description are computed from the current fields, so their answers change
 * after Reload or Clear. ClientHostId prefers the configured value, then the stored one, then the
 * default.
 */
using ElreTix.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace ElreTix.Services;

/// <summary>
/// Holds the Drarotec credentials for the mode in effect; fields of the other mode are always
/// blank.
/// </summary>
public sealed class DrarotecCredentials
{
    public const string DefaultClientHostId = "ElreTix-for-Drarotec";
    
    private readonly DrarotecSettings _cfg;
    private readonly ILogger<DrarotecCredentials> _log;

    public string ApiToken { get; private set; } = "";

    public string Email { get; private set; } = "";
    public string Password { get; private set; } = "";

    public string ClientHostId { get; private set; } = DefaultClientHostId;

    public DrarotecCredentials(IOptions<AppSettings> opt, ILogger<DrarotecCredentials> log)
    {
        _cfg = opt.Value.Drarotec;
        _log = log;
        // Mode is fixed for the object's life, and Parse turns unrecognized text into
        // EmailPassword.
        Mode = DrarotecAuthModes.Parse(_cfg.AuthMode);
        // Must run after Mode is set, because Reload derives EffectiveMode from it.
        Reload();
    }

    /// <summary>
    /// The mode the configuration asks for.
    /// </summary>
    public DrarotecAuthMode Mode { get; }

    /// <summary>
    /// The mode actually in use.
    /// </summary>
    public DrarotecAuthMode EffectiveMode { get; private set; }

    /// <summary>
    /// Only the effective mode's fields are checked, and whitespace-only values count as missing.
    /// </summary>
    public bool IsSignedIn =>
        EffectiveMode == DrarotecAuthMode.ApiKey
        ? !string.IsNullOrWhiteSpace(ApiToken)
        : !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);

    public string Description => IsSignedIn
        ? (EffectiveMode == DrarotecAuthMode.ApiKey
            ? "Signed in with an organization API key."
            : "Signed in as " + Email + ".")
        : "Not signed in.";

    public void Reload()
    {
        StoredCredentials? stored = CredentialStore.TryLoad();
        if (stored is null)
        {
            Clear();   // nothing stored
            return;
        }

        string token = stored.ApiToken ?? "";
        string email = stored.Email ?? "";
        string password = stored.Password ?? "";
        bool haveToken = !string.IsNullOrWhiteSpace(token);
        bool haveEmail = !string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password);

        // A mode whose own credential is missing while the other one is stored is a misconfiguration —
        // run with what works rather than failing later at sign-in.
        EffectiveMode = Mode == DrarotecAuthMode.ApiKey && !haveToken && haveEmail ? DrarotecAuthMode.EmailPassword
                      : Mode == DrarotecAuthMode.EmailPassword && !haveEmail && haveToken ? DrarotecAuthMode.ApiKey
                      : Mode;
        // Example: Mode is ApiKey, the stored token is blank, and an e-mail and password are
        // stored, so EffectiveMode becomes EmailPassword and this warning is logged.
        if (EffectiveMode != Mode)
            _log.LogWarning(
                "App:Drarotec:AuthMode is '{Configured}' but the credential store holds {Stored} — using that. " +
                "Run '{Exe} --setup' to store the credential this mode expects.",
                Mode,
                EffectiveMode == DrarotecAuthMode.ApiKey ? "an organization API key" : "an e-mail and password",
                AppIdentity.ExeName);

        // The other mode's fields are blanked, so a credential from the unused mode never reaches
        // sign-in.
        ApiToken = EffectiveMode == DrarotecAuthMode.ApiKey ? token : "";
        Email = EffectiveMode == DrarotecAuthMode.ApiKey ? "" : email;
        Password = EffectiveMode == DrarotecAuthMode.ApiKey ? "" : password;
        ClientHostId = FirstNonBlank(_cfg.ClientHostId, stored.ClientHostId, DefaultClientHostId);
        _log.LogDebug("Drarotec credentials loaded from {Path} ({Mode}).", CredentialStore.StorePath, EffectiveMode);
    }

    public void Clear()
    {
        ApiToken = "";
        Email = "";
        Password = "";
        // With every field blank, IsSignedIn becomes false, and EffectiveMode falls back to the
        // configured Mode.
        EffectiveMode = Mode;
        // The stored host id is no longer consulted, only the configured value or the default.
        ClientHostId = FirstNonBlank(_cfg.ClientHostId, DefaultClientHostId);
    }

    private static string FirstNonBlank(params string?[] values)
    {
        foreach (string? value in values)
        {
            // The value is trimmed, so "  host " becomes "host".
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        // Never returns null.
        return DefaultClientHostId;
    }
}
