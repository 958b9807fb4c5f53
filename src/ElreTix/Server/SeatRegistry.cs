using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ElreTix.Server;

/// <summary>
/// The license seat pool: one lease per allowed ElreTix instance. A lease is acquired
/// when a station starts, renewed with a heartbeat while it runs, and freed
/// when it closes. A lease that misses its heartbeat for longer than the configured timeout is dropped,
/// so a crashed station does not keep a seat forever.
/// </summary>
/// <remarks>
/// <para>
/// Leases live in memory and are mirrored to a small JSON file so a service restart finds them again.
/// The file is a cache, not configuration: a corrupt one is treated as empty, and losing it only means
/// every running station re-takes its seat.
/// </para>
/// </remarks>
public sealed class SeatRegistry
{
    private readonly ILogger _log;
    private readonly string _storePath;
    private readonly Func<int> _seatsTotal;
    private readonly Func<TimeSpan> _timeout;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by lease id, not client id, so heartbeats and releases look up directly; the
    /// per-client match in Acquire is a linear scan.
    /// </summary>
    private readonly Dictionary<string, Lease> _byLease = new(StringComparer.Ordinal);

    /// <summary>
    /// The seat count and timeout are read through delegates on every use, so a license or setting
    /// change takes effect without rebuilding the registry.
    /// </summary>
    public SeatRegistry(Func<int> seatsTotal, Func<TimeSpan> timeout, string storePath, ILogger log)
    {
        _seatsTotal = seatsTotal;
        _timeout = timeout;
        _storePath = storePath;
        _log = log;
        Load();
    }

    /// <summary>The number of seats the server's license allows (0 = not licensed).</summary>
    public int SeatsTotal => Math.Max(0, _seatsTotal());

    /// <summary>The number of seats currently held.</summary>
    public int SeatsUsed { get { lock (_gate) { Expire(); return _byLease.Count; } } }

    /// <summary>Who holds the seats right now, oldest first.</summary>
    public SeatHolder[] Holders()
    {
        lock (_gate)
        {
            Expire();
            return _byLease.Values.OrderBy(l => l.SinceUtc)
                .Select(l => new SeatHolder(l.Host, l.User, l.SinceUtc, l.LastSeenUtc)).ToArray();
        }
    }

    /// <summary>Acquire (or refresh) a seat for a station. <see cref="SeatResponse.Granted"/> tells the verdict.</summary>
    public SeatResponse Acquire(SeatAcquireRequest req)
    {
        lock (_gate)
        {
            // Expire runs before every decision so a silent station's seat counts as free for this
            // request.
            Expire();
            var now = DateTime.UtcNow;

            // The same station (same client id) already holds a seat — it just re-sends it, e.g.
            // after restarting. Renew the lease rather than consuming a second one.
            var existing = _byLease.Values.FirstOrDefault(l => string.Equals(l.ClientId, req.ClientId, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A differing previous lease id means another instance on that station took the
                // seat over; the lease id is kept, so the old instance's heartbeats keep renewing
                // it.
                if (!string.Equals(existing.LeaseId, req.PreviousLeaseId, StringComparison.Ordinal))
                    _log.LogInformation("Seat of {Host} taken over by a new instance (user {User}).", req.Host, req.User);
                existing.Host = req.Host;
                existing.User = req.User;
                existing.LastSeenUtc = now;
                Save();
                return Granted(existing);
            }

            // With a total of 0 this always refuses, which is how an unlicensed server turns every
            // new station away.
            if (_byLease.Count >= SeatsTotal)
            {
                _log.LogWarning("Seat refused for {Host} ({User}): {Used}/{Total} seats in use.", req.Host, req.User, _byLease.Count, SeatsTotal);
                return new SeatResponse(false, null, SeatsTotal, _byLease.Count,
                    SeatsTotal == 0
                        ? "The license server is not licensed (its license is missing, expired or invalid)."
                        : $"No more free licenses: all {SeatsTotal} seat{(SeatsTotal == 1 ? "" : "s")} of the server's license are in use.",
                    HoldersUnlocked());
            }

            // Releases and heartbeats use this random id as the lookup key; the client id only
            // decides whether a station already has a seat.
            var lease = new Lease { LeaseId = Guid.NewGuid().ToString("N"), ClientId = req.ClientId, Host = req.Host, User = req.User, SinceUtc = now, LastSeenUtc = now };
            _byLease[lease.LeaseId] = lease;
            Save();
            _log.LogInformation("Seat granted to {Host} ({User}): {Used}/{Total} in use.", req.Host, req.User, _byLease.Count, SeatsTotal);
            return Granted(lease);
        }
    }

    /// <summary>Renew a seat. Returns <c>null</c> when the lease is unknown (e.g. expired) — the station must acquire again.</summary>
    public SeatResponse? Heartbeat(string leaseId)
    {
        lock (_gate)
        {
            Expire();
            if (!_byLease.TryGetValue(leaseId, out var lease)) return null;
            // A heartbeat is not saved to disk; Load resets every restored lease's last-seen time
            // anyway, so the stored value is never used.
            lease.LastSeenUtc = DateTime.UtcNow;
            return Granted(lease);
        }
    }

    /// <summary>Free a seat when its station closes. Releasing an unknown lease is a no-op.</summary>
    public void Release(string leaseId)
    {
        lock (_gate)
        {
            // Release skips Expire, so an already-stale lease can still be released here instead
            // of being dropped silently.
            if (!_byLease.Remove(leaseId, out var lease)) return;
            Save();
            _log.LogInformation("Seat released by {Host} ({User}): {Used}/{Total} in use.", lease.Host, lease.User, _byLease.Count, SeatsTotal);
        }
    }

    /// <summary>
    /// Callers hold the lock; the counts and holder list reflect the state after this request's
    /// change.
    /// </summary>
    private SeatResponse Granted(Lease l) => new(true, l.LeaseId, SeatsTotal, _byLease.Count, null, HoldersUnlocked());

    private SeatHolder[] HoldersUnlocked() => _byLease.Values.OrderBy(l => l.SinceUtc)
        .Select(l => new SeatHolder(l.Host, l.User, l.SinceUtc, l.LastSeenUtc)).ToArray();

    /// <summary>Drop leases that missed their heartbeat. Caller must hold the lock.</summary>
    private void Expire()
    {
        // Example: with a 90-second timeout, a lease last seen at 10:00:00 is dropped by any call
        // after 10:01:30.
        var cutoff = DateTime.UtcNow - _timeout();
        var stale = _byLease.Values.Where(l => l.LastSeenUtc < cutoff).ToList();
        if (stale.Count == 0) return;
        foreach (var l in stale)
        {
            _byLease.Remove(l.LeaseId);
            _log.LogInformation("Seat of {Host} ({User}) freed — no heartbeat since {Seen:u}.", l.Host, l.User, l.LastSeenUtc);
        }
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_storePath)) return;
            var list = JsonSerializer.Deserialize<List<Lease>>(File.ReadAllText(_storePath)) ?? [];
            // Stations cannot heartbeat while the service is down, so old timestamps would expire
            // every restored seat at once.
            var now = DateTime.UtcNow; // grant the restored leases a fresh grace period
            foreach (var l in list)
            {
                // Entries without a lease id could never be heartbeated or released, so they are
                // skipped.
                if (string.IsNullOrEmpty(l.LeaseId)) continue;
                l.LastSeenUtc = now;
                _byLease[l.LeaseId] = l;
            }
            if (_byLease.Count > 0) _log.LogInformation("Restored {Count} seat lease(s) from {Path}.", _byLease.Count, _storePath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read the seat store {Path} — starting with no seats taken.", _storePath);
        }
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over the store means a crash mid-write leaves
    /// the previous file intact rather than a truncated one.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            var tmp = _storePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_byLease.Values.ToList(), new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _storePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed write only loses the cache, so it is logged at debug level and never fails
            // the seat operation.
            _log.LogDebug(ex, "Could not write the seat store {Path}.", _storePath);
        }
    }

    private sealed class Lease
    {
        public string LeaseId { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string Host { get; set; } = "";
        public string User { get; set; } = "";
        public DateTime SinceUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }
}
