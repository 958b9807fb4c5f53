using ElreTix.Models;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Caches the signed-in Drarotec account for the report's
/// <c>user.*</c> / <c>organization.name</c> placeholders: refreshed at most once per <see
/// cref="Ttl"/>, retried after a failure once per <see cref="RetryAfterFailure"/> (so a
/// transient outage never leaves the placeholders empty for a whole hour), or
/// immediately when the signed-in account changes.
/// </summary>
/// <remarks>
/// Access is serialized by a semaphore, so concurrent callers share one refresh instead of
/// each calling the API. Errors are not cached as a user — those fields just render empty,
/// and a later access retries.
/// </remarks>
public sealed class SignedInUserCache(
    DrarotecCredentials creds, ILogger<SignedInUserCache> log)
{
    /// <summary>How long a successfully-fetched user is reused.</summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(1);

    /// <summary>Failure is not cached as "unknown forever": after this long the next access retries.</summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10);

    private readonly SemaphoreSlim _gate = new(1, 1);

    // --- Guarded by _gate ---
    private DrarotecUser? _user;
    private DateTime _fetchedUtc;
    private string _key = "";
    private bool _apiKeyNoted;

    /// <summary>
    /// Signed-in account (name + organization) for report placeholders, or null in ApiKey mode
    /// (Drarotec has no user for an organization API key) and whenever the fetch fails — in
    /// which case those placeholders simply stay empty. Never throws for fetch problems;
    /// only a cancellation of the caller's token propagates.
    /// </summary>
    public async Task<DrarotecUser?> GetAsync(IDrarotecApiClient api, CancellationToken ct)
    {
        // ApiKey mode returns before taking the gate, so it never fetches and never touches the
        // cached fields.
        if (creds.EffectiveMode == DrarotecAuthMode.ApiKey)
        {
            // The flag keeps the information message to once per instance instead of once per
            // report.
            if (!_apiKeyNoted)
            {
                _apiKeyNoted = true;
                log.LogInformation("Signed in with an organization API key — Drarotec has no user for it, so the user.* / organization.name report placeholders stay empty.");
            }
            return null;
        }

        // The email is normalized so a change in case or surrounding spaces alone does not count
        // as a new account.
        string key = creds.Email.Trim().ToLowerInvariant();
        await _gate.WaitAsync(ct);
        try
        {
            TimeSpan age = DateTime.UtcNow - _fetchedUtc;
            // A failed fetch leaves _user null and is retried after 10 minutes; a success is
            // reused for an hour. A different account key is never fresh. Initially _key is empty
            // and _fetchedUtc is the minimum date, so the first call always fetches.
            bool fresh = key == _key && age < (_user is null ? RetryAfterFailure : Ttl);
            if (fresh) return _user;

            try
            {
                _user = await api.GetCurrentUserAsync(ct);
                log.LogDebug("Drarotec user for reports: {Name} ({Organization}).", _user.Name, _user.Organization);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A transient failure must not masquerade as "no user" — remember null, retry later.
                _user = null;
                log.LogWarning("Could not read the signed-in Drarotec user ({Error}) — the user.* / organization.name report placeholders stay empty; retrying in {Minutes} min.", ex.Message, (int)RetryAfterFailure.TotalMinutes);
            }

            // The key and timestamp are stamped after failures too, which is what starts the retry
            // interval.
            _key = key;
            _fetchedUtc = DateTime.UtcNow;
            return _user;
        }
        finally
        {
            // Released in finally so a cancelled or failed fetch never leaves later callers
            // blocked.
            _gate.Release();
        }
    }
}
