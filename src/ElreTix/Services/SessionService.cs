using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>What signing out actually did — returned to the UI so it can say the truth.</summary>
public sealed record SignOutResult(bool CredentialsRemoved, bool TokenCleared);

/// <summary>
/// "Sign out": always drops the cached token, clears the in-memory credentials and deletes
/// the persisted credential store, if there is one.
/// </summary>
public sealed class SessionService(
    DrarotecCredentials creds, TokenStore tokens, ILogger<SessionService> log)
{
    /// <summary>True once any working Drarotec identity is available.</summary>
    public bool IsSignedIn => creds.IsSignedIn;

    /// <summary>Description of the signed-in identity; null when there is none.</summary>
    public string? Description => creds.Description;

    /// <summary>
    /// Forget the signed-in Drarotec identity. The token cache is cleared even when there
    /// are no stored credentials to remove; stored credentials are deleted with
    /// <see cref="CredentialStore.Delete"/>.
    /// </summary>
    public SignOutResult SignOut()
    {
        // The token is dropped before anything else, so even a failing delete below leaves no
        // cached session.
        tokens.SignOut();
        creds.Clear();

        // Stays false when no store existed, so the UI can tell "nothing to remove" from a real
        // removal.
        bool removed = false;
        if (CredentialStore.Exists)
        {
            // Existence is checked again after the delete, so a delete that did nothing is
            // reported as not removed.
            CredentialStore.Delete();
            // Deletion is what "signed out" means — do not leave the account on disk.
            removed = !CredentialStore.Exists;
        }

        log.LogInformation(removed
            ? "Signed out of Drarotec — stored credentials and the cached token were removed from this computer."
            : "Signed out of Drarotec — the cached token was cleared (no stored credentials to remove).");
        // TokenCleared is always true because the token is cleared unconditionally above.
        return new SignOutResult(CredentialsRemoved: removed, TokenCleared: true);
    }
}
