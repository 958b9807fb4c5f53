using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Remembers which studies have already been finalized, keyed by exam UID and
/// stamped with the series in the report — so a still-inserted disc is not
/// finalized twice.
/// </summary>
/// <remarks>
/// A per-UID signature: if the series no longer match what was recorded, the
/// study is attempted again. Failures are recorded too, so a failed study is
/// not retried in vain.
/// </remarks>
public sealed class DiscStudyStore
{
    private readonly ILogger<DiscStudyStore> _log;
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison, so study UIDs match only when they are exactly equal.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public DiscStudyStore(ILogger<DiscStudyStore> log)
    {
        _log = log;
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElreTix-for-Drarotec", "disc-studies.json");
    }

    public void Load()
    {
        lock (_gate)
        {
            // The store is cleared first, so a missing or unreadable file leaves it empty rather
            // than holding entries from an earlier load.
            _entries.Clear();
            try
            {
                if (!File.Exists(_path)) return;

                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path));
                if (loaded is null) return;

                // Entries older than MaxAge are not kept. A study finalized 31 days ago is treated
                // as new and is attempted again.
                var cutoff = DateTime.UtcNow - MaxAge;
                foreach (var (studyUid, entry) in loaded)
                    if (entry.DoneAtUtc >= cutoff) _entries[studyUid] = entry;
            }
            catch (Exception e)
            {
                _log.LogWarning(e,
                    "Could not read {Path}; studies on discs still in the Inbox may be processed once more.",
                    _path);
            }
        }
    }

    /// <summary>The recorded entry, when this study was finalized with the same series.</summary>
    public Entry? Done(string studyUid, string signature)
    {
        // A recorded UID whose signature differs gives null, so a study whose series changed is
        // attempted again.
        lock (_gate)
            return _entries.TryGetValue(studyUid, out var e) && string.Equals(e.Signature, signature, StringComparison.Ordinal)
                ? e
                : null;
    }

    public void MarkDone(string studyUid, string signature, bool ok)
    {
        lock (_gate)
        {
            // Failures are stored too (ok false), and a later call overwrites the earlier entry
            // for the same UID.
            _entries[studyUid] = new Entry(signature, ok, DateTime.UtcNow);
            // Saving inside the lock keeps two callers from writing the file at the same time.
            Save();
        }
    }

    /// <summary>Drops the given studies, so their slots start over.</summary>
    public void Forget(IEnumerable<string> studyUids)
    {
        lock (_gate)
        {
            var changed = false;
            // The file is rewritten only when at least one UID was actually present.
            foreach (var uid in studyUids) changed |= _entries.Remove(uid);
            if (changed) Save();
        }
    }

    private void Save()
    {
        try
        {
            var cutoff = DateTime.UtcNow - MaxAge;
            // The keys are copied with ToList first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var uid in _entries.Where(kv => kv.Value.DoneAtUtc < cutoff).Select(kv => kv.Key).ToList())
                _entries.Remove(uid);

            // The per-user folder may not exist yet on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Could not persist {Path}.", _path);
        }
    }

    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    public sealed record Entry(string Signature, bool Ok, DateTime DoneAtUtc);
}
