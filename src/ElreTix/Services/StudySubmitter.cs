using System.IO;
using System.Threading.Channels;
using ElreTix.Models;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Queues studies for upload from anywhere in the app. Deduplication is shared with
/// the automatic flow through <see cref="StudyTracker"/>, so the same study is never scheduled
/// twice even when folder scanning and the UI race each other.
/// </summary>
public sealed class StudySubmitter(
    Channel<StudyJob> channel,
    StudyTracker tracker,
    StudyCancellation cancellation,
    SeatGate gate,
    ILogger<StudySubmitter> log)
{
    /// <summary>The refusal message from the most recent <see cref="TrySubmit"/> that returned <c>false</c>
    /// because the app is not licensed, or <c>null</c> if the last refusal was for another
    /// reason. Set synchronously on the calling thread.</summary>
    public string? RefusalReason { get; private set; }

    /// <summary>Message for a refused upload: the licensing refusal if there was one,
    /// otherwise the shutdown text.</summary>
    public string RefusalMessage =>
        RefusalReason ?? "The application is shutting down — the upload was not queued.";

    /// <summary>Whether a study is queued or uploading.</summary>
    public bool IsActive(string studyUid) => tracker.IsActive(studyUid);

    /// <summary>Requests cancellation of an in-progress upload. Returns false if the study
    /// is not active (already finished, or never submitted).</summary>
    public bool TryCancel(string studyUid)
    {
        // A study that is not active reports false and creates no cancellation source.
        if (!tracker.IsActive(studyUid)) return false;
        cancellation.Cancel(studyUid);
        log.LogInformation("Cancellation requested for study {Uid}.", studyUid);
        return true;
    }

    /// <summary>
    /// Builds a manual <see cref="StudyJob"/> from the selected files. <c>Modality</c> is
    /// derived from the study type, and the study type is set as the override.
    /// StudyInstanceUid is synthetic.
    /// </summary>
    public static StudyJob BuildManualJob(
        PatientInfo patient, IEnumerable<string> files,
        string studyType, string? resolvedPatientUid, bool forceNewPatient) => new()
    {
        StudyInstanceUid =
            $"MANUAL:{DateTime.Now:yyyyMMdd-HHmmss}:{Guid.NewGuid():N}"[..48],
        Patient = patient,
        Files = [.. files.Select(f => new FileInfo(f))],
        Modality = studyType.ToUpperInvariant() switch
        {
            "PANORAMA" => "PX",
            "CBCT" => "CT",
            _ => "IO", // FMX / PHOTO — 2D intraoral/photo
        },
        StudyTypeOverride = studyType,
        StudyDate = DateOnly.FromDateTime(DateTime.Today),
        SourcePath = "Manual upload (UI)",
        ResolvedPatientUid = resolvedPatientUid,
        ForceNewPatient = forceNewPatient,
        LeaveSourceFilesInPlace = true, // UI uploads never touch the user's selected files
    };

    /// <summary>Stamps an existing job as a MANUAL upload — source path naming
    /// and never-delete guard — leaving everything else unchanged.</summary>
    public static StudyJob MarkManual(StudyJob job)
    {
        job.SourcePath = "Manual upload (UI)";
        job.LeaveSourceFilesInPlace = true;
        return job;
    }

    /// <summary>
    /// Queues a study for upload. Returns <c>false</c> if the app is not licensed (and then
    /// leaves <see cref="RefusalReason"/> set), if an upload of the same study is already
    /// queued or running, or if the app is shutting down.
    /// </summary>
    public bool TrySubmit(StudyJob job)
    {
        // Cleared first so a refusal for a reason other than licensing leaves RefusalReason null.
        RefusalReason = null;
        if (!gate.Licensed)
        {
            // No seat: refuse, so no job is left waiting in the channel.
            RefusalReason = "Not licensed right now: " + gate.BlockReason + " — the upload was not queued.";
            log.LogWarning("Upload refused — {Reason}", gate.BlockReason);
            return false;
        }

        // Deduplication happens before the write, so a second submit of the same UID is refused
        // without reaching the channel.
        if (!tracker.TryBegin(job.StudyInstanceUid))
            return false; // already queued or uploading

        // TryWrite fails once the writer is completed; the tracker entry is undone so the UID is
        // not left marked active.
        if (!channel.Writer.TryWrite(job))
        {
            tracker.End(job.StudyInstanceUid); // channel closed — app is shutting down
            return false;
        }

        log.LogInformation(
            "Queued manual {Type} study for patient id '{Id}' — {Count} file(s).",
            job.StudyTypeOverride ?? job.Modality,
            job.Patient.ExternalId.Length > 0 ? job.Patient.ExternalId : "(none)",
            job.Files.Count);
        return true;
    }
}
