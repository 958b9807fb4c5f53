using System.Text.Json;
using ElreTix.Models;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// The ORIGINAL pixel sizes of uploaded files, keyed by the Drarotec study UUID, so a later
/// re-pull of the results can scale them back to the original size.
///
/// Records are written after an upload and read by the downloader; the store tolerates a
/// missing or corrupt file (the study is then simply unknown).
/// </summary>
public sealed class UploadSizeStore
{
    private readonly ILogger<UploadSizeStore> _log;
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private bool _loaded;

    public UploadSizeStore(ILogger<UploadSizeStore> log)
    {
        _log = log;
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElreTix-for-Drarotec", "upload-sizes.json");
    }

    /// <summary>Stores one upload's sizes under its Drarotec study UUID, replacing any
    /// earlier entry for that UUID.</summary>
    public void Remember(string drarotecStudyUid, IReadOnlyList<PixelSize> sizes)
    {
        // An empty UUID or an empty list is ignored and nothing is written.
        if (string.IsNullOrWhiteSpace(drarotecStudyUid) || sizes.Count == 0)
            return;
        lock (_gate)
        {
            EnsureLoaded();
            // Sizes are stored as [width, height] arrays, and TryGet drops any entry that doesn't
            // have exactly two values.
            _entries[drarotecStudyUid] = new Entry(sizes.Select(s => new[] { s.Width, s.Height }).ToArray(), DateTime.UtcNow);
            // Eviction by SavedAtUtc removes exactly the overflow. Because Remember refreshes the
            // timestamp, a re-upload counts as new.
            if (_entries.Count > MaxEntries) // bounded store: evict the oldest first
            {
                // keys are collected with ToList before removal, so the dictionary is not
                // changed during the enumeration
                foreach (var k in _entries.OrderBy(e => e.Value.SavedAtUtc).Take(_entries.Count - MaxEntries).Select(e => e.Key).ToList())
                    _entries.Remove(k);
            }
            // The whole store is written on every Remember, still under the lock, so two writes
            // never interleave on the temp file.
            Save();
        }
    }

    /// <summary>The remembered sizes of a study UUID, or null when unknown. Malformed size
    /// records are skipped.</summary>
    public IReadOnlyList<PixelSize>? TryGet(string drarotecStudyUid)
    {
        if (string.IsNullOrWhiteSpace(drarotecStudyUid))
            return null;
        lock (_gate)
        {
            EnsureLoaded();
            return _entries.TryGetValue(drarotecStudyUid, out var e)
                ? e.Sizes.Where(s => s.Length == 2).Select(s => new PixelSize(s[0], s[1])).ToList()
                : null;
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded)
            return;
        // Set before reading, so a corrupt or unreadable file is tried only once and the store
        // then starts empty.
        _loaded = true;
        try
        {
            if (!File.Exists(_path))
                return;
            // A missing file or a JSON null both leave the store empty; neither is an error.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path));
            if (loaded is not null)
                foreach (var (k, v) in loaded)
                    _entries[k] = v;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read {Path}; re-pulled reports of large images may get unscaled masks.", _path);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temp file and then moving it over the real one means a crash mid-write
            // leaves the previous file whole, not a truncated one.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not write {Path}.", _path);
        }
    }

    // Upper bound on the number of remembered studies.
    private const int MaxEntries = 5000;

    private sealed record Entry(int[][] Sizes, DateTime SavedAtUtc);
}
