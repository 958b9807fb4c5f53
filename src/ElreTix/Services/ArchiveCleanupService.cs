using ElreTix.Configuration;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// Deletes files that have been in the retention folders longer than the set number of days
/// (the archive / output folder). 0 = never (deletion is DISABLED if that folder is not set either).
///  - Age: maximum(creation, modification) — a copy keeps its original timestamp; "how many days has it been in the
/// folder" is what matters. (drive/share clock skew; precision of a day is sufficient.)
///  - Running: at startup, then every 12 hours.
///  - Failures: a file that cannot be deleted (open, locked, cloud client's sync lock)
/// simply waits until the next run. This is more harmless than destructive for data.
///  - Safety: if the folder is a drive root (C:\, D:\ ...) cleanup does NOT run —
/// do not let a wrong folder setup delete the contents of a whole drive.
public sealed class ArchiveCleanupService : BackgroundService
{
private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

private readonly WatcherSettings _cfg;
private readonly ILogger<ArchiveCleanupService> _log;

public ArchiveCleanupService(IOptions<AppSettings> opt, ILogger<ArchiveCleanupService> log)
{
_cfg = opt.Value.Watcher;
_log = log;
}

protected override async Task ExecuteAsync(System.Threading.CancellationToken ct)
{
var targets = new List<Target>();
foreach (var t in new[]
{
new Target("Archive", _cfg.ArchiveFolder, _cfg.ArchiveRetentionDays),
new Target("Reports", _cfg.OutputFolder, _cfg.ReportRetentionDays) })
{
// Zero or negative days, or a blank folder, disables that target without stopping the other one.
if (t.Days <= 0 || string.IsNullOrWhiteSpace(t.Folder))
{
_log.LogInformation("{Name} cleanup is disabled (retention {Days} day(s), folder '{Folder}').",
t.Name, t.Days, t.Folder);
continue;
}
if (IsDriveRoot(t.Folder))
{
_log.LogWarning("{Name} cleanup refused: '{Folder}' is a drive root — set a dedicated folder.",
t.Name, t.Folder);
continue;
}
targets.Add(t);
_log.LogInformation("{Name} cleanup enabled: files in '{Folder}' older than {Days} day(s) are removed (checked every {Hours} h).",
t.Name, t.Folder, t.Days, Interval.TotalHours);
}
// With nothing to clean the service ends here instead of waking every 12 hours.
if (targets.Count == 0) return;

while (!ct.IsCancellationRequested)
{
foreach (var t in targets) CleanOnce(t);
// Cancellation during the wait ends the loop normally rather than faulting the service.
try { await Task.Delay(Interval, ct); }
catch (OperationCanceledException) { return; }
}
}

/// Drive root (C:\ or /): cleaning silently across a whole drive is a disaster risk.
private static bool IsDriveRoot(string folder)
{
try
{
// Trimming separators makes "C:\" and "C:" compare equal to their root; an empty root string also
// matches.
var full = Path.GetFullPath(folder).TrimEnd('\\', '/');
var root = (Path.GetPathRoot(full) ?? "").TrimEnd('\\', '/');
return string.Equals(full, root, StringComparison.OrdinalIgnoreCase);
}
catch { return true; }
}

private sealed record Target(string Name, string Folder, int Days);

private void CleanOnce(Target t)
{
try
{
if (!Directory.Exists(t.Folder)) return;
// Example: with 30 days set, run on the 31st, a file that entered before the 1st at the same hour
// is removed.
var cutoff = DateTime.UtcNow.AddDays(-t.Days);
long removedFiles = 0, freedBytes = 0;
foreach (var path in Directory.EnumerateFiles(t.Folder, "*", SearchOption.AllDirectories))
{
try
{
var fi = new FileInfo(path);
// Whichever is more recent counts: "when did it come into this folder".
var entered = fi.CreationTimeUtc > fi.LastWriteTimeUtc ? fi.CreationTimeUtc : fi.LastWriteTimeUtc;
if (entered >= cutoff) continue;
// Length is read before Delete, since a deleted file's size can no longer be read.
var len = fi.Length;
fi.Delete();
freedBytes += len;
removedFiles++;
}
catch (Exception ex)
{
_log.LogDebug(ex, "Could not delete {File} ({Name} cleanup) — open or locked, retried next time.",
path, t.Name);
}
}
// Empty folders left behind (deepest first).
foreach (var dir in Directory.EnumerateDirectories(t.Folder, "*", SearchOption.AllDirectories)
.OrderByDescending(d => d.Length))
{
try
{
if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
}
catch (Exception ex) { _log.LogDebug(ex, "Could not remove empty folder {Dir} ({Name} cleanup).", dir, t.Name); }
}
if (removedFiles > 0)
_log.LogInformation("{Name} cleanup: removed {Count} file(s), {MB:F1} MB (older than {Days} day(s)).",
t.Name, removedFiles, freedBytes / 1048576.0, t.Days);
}
catch (Exception ex)
{
_log.LogWarning(ex, "{Name} cleanup failed; will retry at the next interval.", t.Name);
}
}
}
