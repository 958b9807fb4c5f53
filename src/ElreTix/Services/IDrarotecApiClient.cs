/*
 * Declares the cloud client's asynchronous operations for patients, studies, uploads, analyses,
 * reports, images and the signed-in user. Identifiers pass between calls as strings. A patient uid
 * from GetOrCreatePatientAsync or CreatePatientAsync feeds CreateStudyAsync. The resulting study
 * uid goes, with the patient uid, to UploadStudyFilesAsync and then to RequestAnalysisAsync. The
 * analysis uid that call returns is what WaitForAnalysisAsync and the download methods take.
 * Members prefixed Try report an absent result as false or null rather than as a value.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Client for the Drarotec cloud service. Every call takes a CancellationToken so uploads and
/// analysis waits can be cancelled.
/// </summary>
public interface IDrarotecApiClient
{
    Task EnsureAuthenticatedAsync(CancellationToken ct);

    /// <summary>
    /// Returns the patient uid string that the study and upload calls take.
    /// </summary>
    Task<string> GetOrCreatePatientAsync(PatientInfo patient, CancellationToken ct);
    Task<IReadOnlyList<PatientMatch>> SearchPatientsAsync(string? firstName, string? lastName,
                                                         DateOnly? birthDate, string? externalId,
                                                         CancellationToken ct);
    Task<string> CreatePatientAsync(PatientInfo patient, CancellationToken ct);
    Task<string> CreateStudyAsync(string patientUid, StudyJob study, CancellationToken ct);

    Task UploadStudyFilesAsync(string patientUid, string studyUid,
                               IReadOnlyList<FileInfo> files, CancellationToken ct);
    Task<string> RequestAnalysisAsync(string studyUid, StudyJob study, CancellationToken ct);

    /// <summary>
    /// Returns a non-null report, unlike FetchCompletedAnalysisAsync, whose result is nullable.
    /// </summary>
    Task<DrarotecReport> WaitForAnalysisAsync(string analysisUid, CancellationToken ct);

    /// <summary>
    /// Both downloads write to destinationPath and return a bool rather than the file contents.
    /// </summary>
    Task<bool> TryDownloadReportPdfAsync(string analysisUid, string destinationPath, CancellationToken ct);
    Task<bool> TryDownloadStlArchiveAsync(string analysisUid, string destinationPath, CancellationToken ct);

    Task<string?> TryGetPatientWebUrlAsync(string patientUid, CancellationToken ct);

    /// <summary>
    /// accept defaults to null when omitted; the other download methods take no such argument.
    /// </summary>
    Task<bool> TryDownloadFileAsync(string url, string destinationPath, CancellationToken ct,
                                    string? accept = null);

    // ── Image viewer / activation flow ─────────────────────────────────────
    Task<string?> TryGetPreviewUrlAsync(string analysisUid, CancellationToken ct);
    Task<string?> TryGetAnalysisWebUrlAsync(string analysisUid, CancellationToken ct);
    Task<IReadOnlyList<StudyImageRef>> ListStudyImagesAsync(string studyUid, CancellationToken ct);
    /// <summary>
    /// A null PixelSize result means no size was obtained for the url.
    /// </summary>
    Task<PixelSize?> TryProbeImageSizeAsync(string url, CancellationToken ct);
    Task<ImageDetections?> TryGetImageDetectionsAsync(string imageUid, CancellationToken ct);

    // ── ElreTix launcher: lookup surface ──────────────────────────────────
    Task<IReadOnlyList<AnalysisSummary>> ListAnalysesAsync(int limit, int offset, CancellationToken ct);
    Task<PatientDetails?> TryGetPatientAsync(string patientUid, CancellationToken ct);
    /// <summary>
    /// Returns the patient details as a non-null value, unlike TryGetPatientAsync.
    /// </summary>
    Task<PatientDetails> UpdatePatientAsync(
        string patientUid,
        string? lastName,
        string? firstName,
        DateOnly? birthDate,
        string? sex,
        CancellationToken ct);
    /// <summary>
    /// dateOfBirth is a string here, whereas SearchPatientsAsync and UpdatePatientAsync take a
    /// DateOnly.
    /// </summary>
    Task<IReadOnlyList<PatientDetails>> ListPatientsAsync(
        string? name,
        string? patientId,
        string? dateOfBirth,
        int limit,
        int offset,
        CancellationToken ct);
    Task<IReadOnlyList<AnalysisSummary>> ListAnalysesForPatientAsync(string patientUid, CancellationToken ct);
    Task<StudyDetails?> TryGetStudyAsync(string studyUid, CancellationToken ct);
    Task<DrarotecReport?> FetchCompletedAnalysisAsync(string analysisUid, CancellationToken ct);
    Task<DrarotecUser> GetCurrentUserAsync(CancellationToken ct);
}
