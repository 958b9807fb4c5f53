using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Remembers the studies that were processed, keyed by study UID and stamped with a signature of
/// their files, so a study whose files are seen again unchanged is not sent a second time. A study
/// whose files changed (another signature) counts as new.
/// </summary>
/// <remarks>Kept in <c>processed-studies.json</c> beside the other stores; a missing or corrupt file
/// starts the store empty.</remarks>
public sealed class ProcessedStudyStore
{
    private readonly ILogger<ProcessedStudyStore> _log;
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private bool _loaded;

    public ProcessedStudyStore(ILogger<ProcessedStudyStore> log)
    {
        _log = log;
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElreTix-for-Drarotec", "processed-studies.json");
    }

    /// <summary>Whether the study was processed with exactly these files.</summary>
    public bool IsProcessed(string studyUid, string signature)
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _entries.TryGetValue(studyUid, out var e) && string.Equals(e.Signature, signature, StringComparison.Ordinal);
        }
    }

    /// <summary>Records the study with its file signature, replacing an earlier record of the same UID.</summary>
    public void MarkProcessed(string studyUid, string signature)
    {
        lock (_gate)
        {
            EnsureLoaded();
            _entries[studyUid] = new Entry(signature, DateTime.UtcNow);
            Save();
        }
    }

    /// <summary>
    /// Stamp of a set of files: name, size and last-write time of each, independent of their order and
    /// folder, so a copy of the same files (copies keep their times) gives the same stamp.
    /// </summary>
    public static string ComputeSignature(IEnumerable<FileInfo> files)
    {
        var lines = files
            .Select(f => f.Exists ? $"{f.Name}|{f.Length}|{f.LastWriteTimeUtc.Ticks}" : f.Name + "|missing")
            .Order(StringComparer.OrdinalIgnoreCase);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // Set first, so an unreadable file is tried once and the store then starts empty.
        _loaded = true;
        try
        {
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path));
            if (loaded is not null)
                foreach (var (k, v) in loaded) _entries[k] = v;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read {Path}; studies left in the Inbox may be processed once more.", _path);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside and moved over, so a crash mid-write keeps the previous file whole.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not write {Path}.", _path);
        }
    }

    private sealed record Entry(string Signature, DateTime ProcessedAtUtc);
}
