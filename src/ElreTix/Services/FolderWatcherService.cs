using System.Threading.Channels;
using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// Watches <c>Watcher:InboxFolder</c> and queues the DICOM studies that arrive there: once the folder has
/// been quiet for <c>StableSeconds</c>, and again every <c>RescanMinutes</c> (events can be missed, e.g. on
/// network shares), DICOMDIRs are expanded and the files grouped into studies. A study already queued, or
/// processed with the same files (<see cref="ProcessedStudyStore"/>, <see cref="DiscStudyStore"/>), is
/// skipped; while the licence refuses analyses (<see cref="SeatGate"/>) a study stays in the Inbox.
/// </summary>
public sealed class FolderWatcherService(
    Channel<StudyJob> channel,
    DicomService dicom,
    ProcessedStudyStore processed,
    DiscStudyStore discs,
    StudyTracker tracker,
    SeatGate gate,
    IOptions<AppSettings> opt,
    ILogger<FolderWatcherService> log) : BackgroundService
{
    private readonly WatcherSettings _cfg = opt.Value.Watcher;
    private readonly SemaphoreSlim _changed = new(0);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var inbox = FolderAccess.Expand(_cfg.InboxFolder);
        if (inbox.Length == 0)
        {
            log.LogWarning("Watcher:InboxFolder is not set — no folder is watched.");
            return;
        }
        discs.Load();
        var stable = TimeSpan.FromSeconds(Math.Max(0, _cfg.StableSeconds));
        var rescan = _cfg.RescanMinutes > 0 ? TimeSpan.FromMinutes(_cfg.RescanMinutes) : Timeout.InfiniteTimeSpan;
        using var watcher = Watch(inbox);
        log.LogInformation("Watching {Inbox} for studies{Sub}.", inbox, _cfg.IncludeSubdirectories ? " (with subfolders)" : "");

        var wait = TimeSpan.Zero;
        while (!ct.IsCancellationRequested)
        {
            await _changed.WaitAsync(wait, ct);
            // Files are still arriving while changes keep coming: scan once the folder has been quiet.
            while (await _changed.WaitAsync(stable, ct)) { }
            wait = Scan(inbox, stable) ? rescan : stable;
        }
    }

    /// <summary>Change events wake the scan; null when the folder cannot be watched (rescans still run).</summary>
    private FileSystemWatcher? Watch(string inbox)
    {
        try
        {
            Directory.CreateDirectory(inbox);
            var w = new FileSystemWatcher(inbox) { IncludeSubdirectories = _cfg.IncludeSubdirectories };
            FileSystemEventHandler wake = (_, _) => _changed.Release();
            w.Created += wake;
            w.Changed += wake;
            w.Renamed += (_, _) => _changed.Release();
            w.Error += (_, e) => { log.LogWarning("Inbox change events were lost ({Error}); the folder is scanned again.", e.GetException().Message); _changed.Release(); };
            w.EnableRaisingEvents = true;
            return w;
        }
        catch (Exception ex)
        {
            log.LogWarning("Inbox {Inbox} cannot be watched ({Error}); it is scanned every {Minutes} minute(s) only.", inbox, ex.Message, _cfg.RescanMinutes);
            return null;
        }
    }

    /// <summary>One pass over the Inbox. False when a file changed less than <paramref name="stable"/> ago: the pass is repeated then.</summary>
    private bool Scan(string inbox, TimeSpan stable)
    {
        List<string> files;
        try
        {
            files = Directory.EnumerateFiles(inbox, "*", _cfg.IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
            var now = DateTime.UtcNow;
            // A study still being copied must not go out with only part of its files.
            if (files.Any(f => (now - File.GetLastWriteTimeUtc(f)).Duration() < stable)) return false;
        }
        catch (Exception ex)
        {
            log.LogWarning("Inbox {Inbox} could not be read: {Error}", inbox, ex.Message);
            return true;
        }

        // Studies on a CD/DVD cannot be moved to the archive: they are remembered per disc instead.
        var discOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in files.Where(f => DicomService.IsDicomDir(f) && OnDisc(f)))
            foreach (var f in dicom.ReadDicomDir(dir) ?? []) discOf.TryAdd(f, dir);

        foreach (var study in dicom.GroupIntoStudies(dicom.ExpandDicomDirs(files).Where(dicom.IsDicomFile)))
        {
            var uid = study.StudyInstanceUid;
            if (tracker.IsActive(uid) || !study.Files.All(f => File.Exists(f.FullName))) continue;
            var signature = ProcessedStudyStore.ComputeSignature(study.Files);
            if (processed.IsProcessed(uid, signature) || discs.Done(uid, signature) is not null) continue;
            if (study.Files.Select(f => discOf.GetValueOrDefault(f.FullName)).FirstOrDefault(d => d is not null) is { } disc)
                (study.DiscDicomDir, study.DiscSignature) = (disc, signature);
            if (!gate.Licensed)
            {
                log.LogWarning("Study {Uid} stays in the Inbox: {Reason}", uid, gate.BlockReason);
                continue;
            }
            if (!tracker.TryBegin(uid)) continue;
            if (!channel.Writer.TryWrite(study))
            {
                tracker.End(uid);   // the channel is closed: the program is shutting down
                break;
            }
            log.LogInformation("Queued study {Uid} — patient id '{PatientId}', {Count} file(s) from {Source}.",
                uid, study.Patient.ExternalId, study.Files.Count, study.DiscDicomDir ?? study.SourcePath);
        }
        return true;
    }

    private static bool OnDisc(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).DriveType == DriveType.CDRom; }
        catch { return false; }
    }
}
