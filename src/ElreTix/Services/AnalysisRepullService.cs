using System.Diagnostics;
using System.Globalization;
using System.Text;
using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// Fetches a completed Drarotec analysis by UID and recreates the report files that the
/// automatic pipeline produces (XML and/or Word, annotated images, the Drarotec PDF report
/// and the raw JSON), using the existing settings.
/// </summary>
public sealed class AnalysisRepullService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ReportTemplateService _templates;
    private readonly WordReportService _word;
    private readonly WordTemplateService _wordTemplate;
    private readonly AnnotatedImageService _annotated;
    private readonly DicomService _dicom;
    private readonly UploadSizeStore _uploadSizes;
    private readonly SignedInUserCache _signedInUser;
    private readonly WatcherSettings _watch;
    private readonly ReportSettings _report;
    private readonly ILogger<AnalysisRepullService> _log;

    public AnalysisRepullService(
        IServiceScopeFactory scopes,
        ReportTemplateService templates,
        WordReportService word,
        WordTemplateService wordTemplate,
        AnnotatedImageService annotated,
        DicomService dicom,
        UploadSizeStore uploadSizes,
        SignedInUserCache signedInUser,
        IOptions<AppSettings> opt,
        ILogger<AnalysisRepullService> log)
    {
        _uploadSizes = uploadSizes;
        _signedInUser = signedInUser;
        _scopes = scopes;
        _templates = templates;
        _word = word;
        _wordTemplate = wordTemplate;
        _annotated = annotated;
        _dicom = dicom;
        _watch = opt.Value.Watcher;
        _report = opt.Value.Report;
        _log = log;
    }

    /// <summary>
    /// Lists analyses known to the Drarotec account, newest first. A given number loads just
    /// that many; null loads every one of the account's analyses.
    /// </summary>
    public async Task<IReadOnlyList<AnalysisRow>> ListAsync(int? count, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);

        // A limited listing loads exactly the requested number; the unlimited one walks
        // the whole account in 1,000-row pages.
        var analyses = new List<AnalysisSummary>();
        if (count is int take)
        {
            analyses.AddRange(await api.ListAnalysesAsync(take, 0, ct));
        }
        else
        {
            // The unlimited listing is capped at 50 pages of 1,000, so at most 50,000 analyses. It
            // stops early at the first page that comes back short.
            for (var page = 0; page < 50; page++)
            {
                var got = await api.ListAnalysesAsync(1000, page * 1000, ct);
                analyses.AddRange(got);
                if (got.Count < 1000)
                {
                    break;
                }
            }
        }

        var ordered = NewestFirst(analyses);
        return await BuildRowsAsync(api, ordered, knownPatient: null, ct);
    }

    /// <summary>
    /// Resolves patient and study details for analyses. Every distinct patient and study is
    /// fetched at most once; a patient and a study are fetched in parallel. When every analysis
    /// belongs to <paramref name="knownPatient"/> (the per-patient preview), no patient is
    /// fetched at all.
    /// </summary>
    private static async Task<IReadOnlyList<AnalysisRow>> BuildRowsAsync(
        IDrarotecApiClient api, IReadOnlyList<AnalysisSummary> ordered,
        PatientDetails? knownPatient, CancellationToken ct)
    {
        var patients = new Dictionary<string, PatientDetails?>(StringComparer.Ordinal);
        if (knownPatient is not null)
        {
            // The preview's patient is seeded into the cache, so analyses of that patient never
            // trigger a patient fetch.
            patients[knownPatient.Uid] = knownPatient;
        }

        var studies = new Dictionary<string, StudyDetails?>(StringComparer.Ordinal);

        var rows = new List<AnalysisRow>(ordered.Count);
        foreach (var a in ordered)
        {
            // Null results are cached too. TryGetValue returns true for a stored null, so a
            // patient or study that failed to load is not requested again for later analyses.
            var needPatient = !patients.TryGetValue(a.PatientUid, out var p);
            var needStudy = !studies.TryGetValue(a.StudyUid, out var s);

            var pTask = needPatient ? api.TryGetPatientAsync(a.PatientUid, ct) : Task.FromResult(p);
            var sTask = needStudy ? api.TryGetStudyAsync(a.StudyUid, ct) : Task.FromResult(s);
            // Analyses are processed one after another. Within one analysis, at most one patient
            // request and one study request run in parallel.
            await Task.WhenAll(pTask, sTask);

            if (needPatient)
            {
                // The local p or s is assigned here as well, so the row below gets the fetched
                // value and not the default from the failed TryGetValue.
                patients[a.PatientUid] = p = pTask.Result;
            }
            if (needStudy)
            {
                studies[a.StudyUid] = s = sTask.Result;
            }

            rows.Add(new AnalysisRow(a, p, s));
        }

        return rows;
    }

    /// <summary>
    /// A CreatedAt that cannot be parsed sorts as MinValue and ends up last. Parsing uses the
    /// current culture.
    /// </summary>
    private static List<AnalysisSummary> NewestFirst(IEnumerable<AnalysisSummary> analyses) =>
        analyses.OrderByDescending(a =>
            DateTimeOffset.TryParse(a.CreatedAt, out var t) ? t : DateTimeOffset.MinValue).ToList();

    /// <summary>
    /// The latest patients seen for the account, newest first. A given number fetches only as
    /// many 1,000-row pages as that needs; null fetches the whole account, like the unlimited
    /// analyses listing.
    /// </summary>
    public async Task<IReadOnlyList<PatientDetails>> ListPatientsAsync(int? count, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);

        // The requested count is ranked client-side by the last change.
        var all = new List<PatientDetails>();
        for (var page = 0; page < 50; page++)
        {
            var got = await api.ListPatientsAsync(null, null, null, 1000, page * 1000, ct);
            all.AddRange(got);
            if (got.Count < 1000)
            {
                break;
            }

            // A limited listing still fetches whole pages until it holds at least max(count,
            // 1,000) rows. For example, a count of 2,500 fetches three pages (3,000 rows). Only
            // these fetched rows are ranked by LastChange and trimmed to 2,500.
            if (count is int want && all.Count >= Math.Max(want, 1000))
            {
                break;
            }
        }

        var ordered = all.OrderByDescending(x => x.LastChange).ToList();
        // A count of zero or less gives an empty list, because Take returns nothing for it.
        return count is int take ? ordered.Take(take).ToList() : ordered;
    }

    /// <summary>
    /// Preview-only search for patients matching the given demographics (no upload, no report).
    /// Empty result when nothing matches.
    /// </summary>
    public async Task<IReadOnlyList<PatientMatch>> FindPatientMatchesAsync(
        string firstName, string lastName, DateOnly? birthDate, string? patientId, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        return await api.SearchPatientsAsync(firstName, lastName, birthDate,
            string.IsNullOrWhiteSpace(patientId) ? null : patientId, ct);
    }

    /// <summary>
    /// Creates a Drarotec patient and returns its record; when the record cannot be read back,
    /// it is built from the submitted data.
    /// </summary>
    public async Task<PatientDetails> CreatePatientAsync(PatientInfo patient, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);

        var uid = await api.CreatePatientAsync(patient, ct);
        var details = await api.TryGetPatientAsync(uid, ct);
        // When the new record cannot be read back, it is built locally. Sex "M" maps to "male",
        // "F" to "female", and anything else to "other". Web URL and last change stay null.
        return details ?? new PatientDetails(
            uid,
            patient.ExternalId,
            patient.LastName,
            patient.FirstName,
            patient.BirthDate?.ToString("yyyy-MM-dd"),
            patient.Sex switch { "M" => "male", "F" => "female", _ => "other" },
            null,
            null);
    }

    /// <summary>Full record of a patient, or null when it cannot be fetched.</summary>
    public async Task<PatientDetails?> GetPatientAsync(string patientUid, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        return await api.TryGetPatientAsync(patientUid, ct);
    }

    /// <summary>
    /// Updates the demographics on an existing record and returns the refreshed record.
    /// </summary>
    public async Task<PatientDetails> UpdatePatientAsync(
        string patientUid, string lastName, string? firstName, DateOnly? birthDate, string sex, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        return await api.UpdatePatientAsync(patientUid, lastName, firstName, birthDate, sex, ct);
    }

    /// <summary>
    /// Finds patients by name or ID: the whole query goes to the by-ID search, the query's
    /// longest word to the by-name search, whose results are narrowed by every word of the
    /// query case- and accent-insensitively; an exact ID match always joins the results.
    /// A term like "12.6.2026" is a birth-date search.
    /// </summary>
    public async Task<IReadOnlyList<PatientDetails>> SearchPatientsAsync(string term, CancellationToken ct)
    {
        // Null and whitespace-only terms return an empty list without contacting the server.
        term = (term ?? "").Trim();
        if (term.Length == 0)
        {
            return [];
        }

        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        return await SearchPatientsCoreAsync(api, term, ct);
    }

    private static async Task<IReadOnlyList<PatientDetails>> SearchPatientsCoreAsync(
        IDrarotecApiClient api, string term, CancellationToken ct)
    {
        // A date query is the dedicated search type.
        var birthDate = TryParseSearchDate(term);
        // A date search returns at most 200 patients and applies no name filtering.
        if (birthDate is not null)
        {
            var byDate = await api.ListPatientsAsync(null, null, birthDate, 200, 0, ct);
            return byDate.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        var words = term.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Cannot be empty here, because the caller passes a trimmed, non-empty term, which splits
        // into at least one word.
        var longest = words.OrderByDescending(w => w.Length).First();

        // Two separate searches: the whole query over the ID fields, the longest word over the names.
        var byId = api.ListPatientsAsync(null, term, null, 200, 0, ct);
        var byName = api.ListPatientsAsync(longest, null, null, 200, 0, ct);
        await Task.WhenAll(byId, byName);

        // From the by-ID search only an exact ID match is taken.
        var found = new Dictionary<string, PatientDetails>(StringComparer.Ordinal);
        // The by-ID search may return partial matches. Only a patient whose PatientId equals the
        // whole term, ignoring case, is kept from it.
        foreach (var exact in byId.Result.Where(p => string.Equals(p.PatientId, term, StringComparison.OrdinalIgnoreCase)))
        {
            found[exact.Uid] = exact;
        }

        // The by-name search narrows with every word of the query (accent- and case-insensitive).
        foreach (var p in byName.Result)
        {
            var hay = Fold($"{p.FirstName} {p.LastName} {p.PatientId}");
            // Both sides are folded, so "Müller" matches "muller". Every word must occur somewhere
            // in first name, last name or ID, in any order.
            if (words.All(w => hay.Contains(Fold(w), StringComparison.Ordinal)))
            {
                // TryAdd keeps the exact-ID entry when the same patient also matches by name, so
                // no patient appears twice.
                found.TryAdd(p.Uid, p);
            }
        }

        return found.Values.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Case- and accent-insensitive form of a text.</summary>
    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits "é" into "e" plus a combining accent. The accent is a NonSpacingMark and is
        // dropped, which leaves "e".
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }

    /// <summary>Recognizes a date query (d.M.yyyy) and returns it as yyyy-MM-dd.</summary>
    private static string? TryParseSearchDate(string term)
    {
        // "12.6.2026" and "12. 6. 2026" both become "2026-06-12". A term in any other shape is not
        // treated as a date.
        string[] formats = ["d.M.yyyy", "dd.MM.yyyy", "d. M. yyyy", "yyyy-MM-dd"];
        return DateOnly.TryParseExact(term, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd")
            : null;
    }

    /// <summary>
    /// Lists a patient's analyses, newest first; the patient record is already known, so only
    /// the studies are resolved.
    /// </summary>
    public async Task<IReadOnlyList<AnalysisRow>> ListForPatientAsync(PatientDetails patient, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        var summaries = NewestFirst(await api.ListAnalysesForPatientAsync(patient.Uid, ct));
        return await BuildRowsAsync(api, summaries, knownPatient: patient, ct);
    }

    /// <summary>
    /// Find analyses by patient, preview-only (no download, nothing is written): finds the
    /// patients (name / ID / birth date, see SearchPatientsAsync) and lists their analyses,
    /// most recent first. At most <paramref name="maxPatients"/> patients are listed; the
    /// listed patient count and whether more were found is returned with them.
    /// </summary>
    public async Task<(IReadOnlyList<AnalysisRow> Rows, int PatientCount, bool More)> SearchAnalysesAsync(
        string term, CancellationToken ct, int maxPatients = 50)
    {
        // Null and whitespace-only terms find nothing, as in SearchPatientsAsync.
        term = (term ?? "").Trim();
        if (term.Length == 0) return ([], 0, false);

        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        var patients = await SearchPatientsCoreAsync(api, term, ct);

        var take = patients.Take(maxPatients).ToList();
        var rows = new List<AnalysisRow>();
        foreach (var p in take)
        {
            var ordered = NewestFirst(await api.ListAnalysesForPatientAsync(p.Uid, ct));
            // The patient record is already known: resolving patients is skipped entirely.
            rows.AddRange(await BuildRowsAsync(api, ordered, knownPatient: p, ct));
        }

        // Each patient's block is newest-first only within itself. Re-sorting here orders the rows
        // across all listed patients.
        return (rows.OrderByDescending(r =>
                DateTimeOffset.TryParse(r.Summary.CreatedAt, out var t) ? t : DateTimeOffset.MinValue).ToList(),
            take.Count, patients.Count > take.Count);
    }

    /// <summary>
    /// Downloads a completed analysis by UID and writes the report files into OutputFolder.
    /// Returns the base path of the written files; the report, the Word document, the PDF,
    /// the STL archive and the raw JSON are written alongside with related suffixes.
    /// </summary>
    public async Task<string> RepullAsync(string analysisUid, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);

        var report = await api.FetchCompletedAnalysisAsync(analysisUid.Trim(), ct);

        var patientDetails = await api.TryGetPatientAsync(report.PatientUid, ct);
        // A patient that cannot be fetched becomes an empty PatientInfo. The file name then falls
        // back to "patient".
        var patient = patientDetails?.ToPatientInfo() ?? new PatientInfo();

        // Anonymized patient records carry a pseudonym instead of the real name; the re-pulled
        // files then cannot carry the real name either.
        if (patient.FullName.StartsWith("ANON", StringComparison.OrdinalIgnoreCase)
            || patient.ExternalId.StartsWith("ANON", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning("Patient {Uid} is an anonymized record — the re-pulled reports carry the pseudonym, not the real name.",
                report.PatientUid);
        }

        var serverStudy = await api.TryGetStudyAsync(report.StudyUid, ct);
        // Modality, date and study type come from the server's study record.
        var study = new StudyJob
        {
            StudyInstanceUid = report.StudyUid,
            Patient = patient,
            Modality = serverStudy?.ModalityLabel ?? string.Empty,
            StudyDate = serverStudy?.Date,
            SourcePath = "(Drarotec re-pull)",
            LeaveSourceFilesInPlace = true
        };

        // The direct link to the patient's page in the Drarotec web app.
        if (_report.FetchPatientWebUrl)
        {
            report.PatientWebUrl = await api.TryGetPatientWebUrlAsync(report.PatientUid, ct);
            if (report.PatientWebUrl is not null)
            {
                _log.LogInformation("Patient page: {Url}", DrarotecWebLink.ForLog(report.PatientWebUrl));
            }
        }

        var kind = StudyKinds.FromStudyType(serverStudy?.StudyType);
        study.StudyKindLabel = kind.ToString();

        var basePath = BuildOutputBasePath(patient, report.AnalysisUid);
        _log.LogInformation(
            "Recreating reports for analysis {Uid} ({Type}, patient '{Patient}') -> {Base}*",
            report.AnalysisUid, report.AnalysisType,
            patient.FullName.Length > 0 ? patient.FullName : patient.ExternalId, basePath);

        // STL analyses produce a single STL archive; XML/annotated steps don't apply.
        if (report.AnalysisType.Equals("STL", StringComparison.OrdinalIgnoreCase))
        {
            if (_report.DownloadStlFiles)
            {
                var zipPath = basePath + "_STL.zip";
                var ok = await api.TryDownloadStlArchiveAsync(report.AnalysisUid, zipPath, ct);
                // The direct URL is tried only when the archive endpoint fails and the report
                // carries a non-blank StlUrl.
                if (!ok && !string.IsNullOrWhiteSpace(report.StlUrl))
                {
                    ok = await api.TryDownloadFileAsync(report.StlUrl, zipPath, ct);
                }

                if (ok)
                {
                    _log.LogInformation("STL archive downloaded: {File}", zipPath);
                }
                else
                {
                    _log.LogWarning("The STL archive could not be downloaded — it remains available in the Drarotec web app.");
                }
            }

            if (_report.SaveRawJson && report.RawJson is not null)
            {
                await File.WriteAllTextAsync(basePath + ".raw.json", report.RawJson, ct);
            }

            return basePath;
        }

        // Filtering happens before the annotated images are built, so images and report tables
        // leave out the same findings.
        ApplyFindingFilters(report);

        AnnotatedImagesResult annotatedResult;
        if (kind == StudyKind.CT)
        {
            // CT studies get no annotated or unannotated images. The Word preview fallback then
            // has nothing to fall back to.
            annotatedResult = AnnotatedImagesResult.Empty; // CT is 3D
        }
        else
        {
            // The upload size remembered for the study is passed along.
            annotatedResult = await _annotated.BuildAsync(api, report.StudyUid, report.AnalysisUid, basePath, ct,
                _uploadSizes.TryGet(report.StudyUid), "remembered upload size");
        }

        // The signed-in user is used by both reports; it is cached instead of being re-fetched per analysis.
        if (_report.GenerateXmlReport || _report.GenerateWordReport)
        {
            // The signed-in user is fetched only when at least one report type will use it.
            study.SignedInUser = await _signedInUser.GetAsync(api, ct);
        }

        // --- XML report ---
        if (_report.GenerateXmlReport)
        {
            var xmlPath = basePath + _report.OutputExtension;
            await File.WriteAllTextAsync(xmlPath, _templates.Render(patient, study, report), ct);
            _log.LogInformation("Report written: {File}", xmlPath);
        }

        // --- Word report (images embedded or omitted per settings) ---
        if (_report.GenerateWordReport)
        {
            // The server's preview, falling back to the plain source image.
            RenderedImage? preview = _report.DownloadPreviewImage
                ? await TryDownloadPreviewOnceAsync(api, report, ct)
                : null;
            // The source image is used only when preview download is enabled but yielded nothing.
            // With preview download off, no preview is embedded at all.
            if (preview is null && _report.DownloadPreviewImage && _report.UseSourceImageWhenNoPreview)
            {
                preview = annotatedResult.Unannotated.FirstOrDefault()
                          ?? annotatedResult.Images.FirstOrDefault();
            }

            var crops = _report.IncludeToothCropsInWord && annotatedResult.ToothCrops.Count > 0
                ? annotatedResult.ToothCrops
                : null;

            // This list is empty when images are disabled or when unannotated images are embedded
            // through their own slot. A MaxImagesInWord of zero or less means no limit.
            IReadOnlyList<RenderedImage> wordImages = !_report.IncludeImagesInWord || _report.IncludeUnannotatedImagesInWord
                ? Array.Empty<RenderedImage>()
                : (_report.MaxImagesInWord <= 0
                    ? annotatedResult.Unannotated
                    : annotatedResult.Unannotated.Take(_report.MaxImagesInWord).ToList());

            var images = new ReportImages(
                wordImages,
                _report.IncludeUnannotatedImagesInWord ? annotatedResult.Unannotated : Array.Empty<RenderedImage>(),
                _report.IncludeAnnotatedImagesInWord ? annotatedResult.Images : Array.Empty<RenderedImage>(),
                preview,
                crops);

            var docxPath = basePath + ".docx";
            // Use the study kind's Word template when one is active; the built-in generator otherwise.
            if (_wordTemplate.IsActiveFor(kind))
            {
                _wordTemplate.Generate(docxPath, kind, patient, study, report, images);
            }
            else
            {
                _word.Generate(docxPath, patient, study, report, images);
            }

            _log.LogInformation("Word report written: {File} ({Kind} template, {Images} image(s){Preview}).",
                docxPath, kind, images.Count, preview is null ? "" : " + preview");

            // Auto-open it only when a person is at the keyboard — a headless service would
            // otherwise pop a document nobody asked for.
            if (_report.OpenWordReportWhenDone && !WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive)
            {
                try
                {
                    // A failure to open the document is only logged. The Word file is already
                    // written at that point.
                    Process.Start(new ProcessStartInfo(docxPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Could not open the Word report automatically.");
                }
            }
        }

        // --- Drarotec PDF report ---
        if (_report.DownloadDrarotecPdf)
        {
            var pdfPath = basePath + ".pdf";
            var ok = await api.TryDownloadReportPdfAsync(report.AnalysisUid, pdfPath, ct);
            // The PDF URL is only a fallback after the direct report endpoint fails. A failure of
            // both is not logged here.
            if (!ok && !string.IsNullOrWhiteSpace(report.PdfUrl))
            {
                ok = await api.TryDownloadFileAsync(report.PdfUrl, pdfPath, ct);
            }

            if (ok)
            {
                _log.LogInformation("Drarotec PDF downloaded: {File}", pdfPath);
            }
        }

        // --- Raw JSON ---
        if (_report.SaveRawJson && report.RawJson is not null)
        {
            await File.WriteAllTextAsync(basePath + ".raw.json", report.RawJson, ct);
        }

        // Last, so every other download of the analysis has already landed.
        if (_report.OpenDrarotecWhenDone)
        {
            // This waits until all other files of the analysis are written.
            await DrarotecWebLink.OpenWhenDoneAsync(api, report, _report.OpenDrarotecSignedIn, _log, ct);
        }

        _log.LogInformation("Reports recreated for analysis {Uid}: {Base}*", report.AnalysisUid, basePath);
        return basePath;
    }

    /// <summary>
    /// Direct link to an analysis page in the Drarotec web app. Null when none can be
    /// resolved — the button then simply has no target.
    /// </summary>
    public async Task<string?> GetWebUrlAsync(string analysisUid, string? patientUid, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        return await DrarotecWebLink.ResolveAsync(api, analysisUid.Trim(), patientUid, _report.OpenDrarotecSignedIn, ct);
    }

    /// <summary>
    /// Direct link to the record's patient page in the Drarotec web app. Null when none can be
    /// resolved (the button then has no target).
    /// </summary>
    public async Task<string?> GetPatientWebUrlAsync(string? analysisUid, string patientUid, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);
        return await DrarotecWebLink.ResolvePatientAsync(
            api, analysisUid?.Trim(), patientUid, _report.OpenDrarotecSignedIn, ct);
    }

    /// <summary>Drops unwanted findings before any report is generated, so the images and the
    /// tables hide the same ones.</summary>
    private void ApplyFindingFilters(DrarotecReport report)
    {
        // The filters run in order: configured codes first, then teeth without findings, then bare
        // lone-code findings. A later step sees only what the earlier ones left.
        var skip = _report.SkipConditionCodes;
        if (skip is { Length: > 0 })
        {
            var removed = report.Findings.RemoveAll(f => f.Code is { } c && skip.Contains(c));
            if (removed > 0)
            {
                _log.LogInformation("Skipped {Count} finding(s) with configured condition code(s) [{Codes}].",
                    removed, string.Join(", ", skip));
            }
        }

        if (_report.SkipTeethWithoutFindings)
        {
            var removed = ToothOrder.RemoveTeethWithoutFindings(
                report, _report.LoneFindingCode, _report.RootCanalCountCodes ?? []);
            if (removed > 0)
            {
                _log.LogInformation("Left out {Count} tooth/teeth without findings (Report:SkipTeethWithoutFindings).", removed);
            }
        }

        if (_report.SkipLoneFindingCodeWhenAccompanied)
        {
            var code = _report.LoneFindingCode;
            var rcCodes = _report.RootCanalCountCodes ?? [];
            // Findings with a root-canal-count code, or with the lone code itself, do not count as
            // "other" findings for a tooth. Findings without a tooth number are ignored.
            var teethWithOther = report.Findings
                .Where(f => f.Code != code && f.ToothNumber is not null
                            && (f.Code is not { } c || !rcCodes.Contains(c)))
                .Select(f => f.ToothNumber!.Value)
                .ToHashSet();

            // A lone-code finding is removed only when its tooth also has another qualifying
            // finding. Findings without a tooth number are never removed by this step.
            var removed = report.Findings.RemoveAll(f => f.Code == code && f.ToothNumber is not null
                                                         && teethWithOther.Contains(f.ToothNumber.Value));
            if (removed > 0)
            {
                _log.LogInformation("Dropped {Count} bare code-{Code} finding(s) from teeth that carry other findings.",
                    removed, code);
            }
        }
    }

    private async Task<RenderedImage?> TryDownloadPreviewOnceAsync(
        IDrarotecApiClient api, DrarotecReport report, CancellationToken ct)
    {
        // The URL on the report wins. The server is asked only when the report has none.
        var url = report.PreviewUrl ?? await api.TryGetPreviewUrlAsync(report.AnalysisUid, ct);
        if (string.IsNullOrWhiteSpace(url))
        {
            _log.LogWarning("Analysis {Id} has no preview image (preview_url is empty on the server); the Word report is generated without it.", report.AnalysisUid);
            return null;
        }

        // Remember the URL on the report.
        report.PreviewUrl = url;

        // A server may send JPEG instead of PNG.
        var tmpPath = Path.Combine(Path.GetTempPath(), $"dc-preview-{Guid.NewGuid():N}.png");
        try
        {
            if (!await api.TryDownloadFileAsync(url, tmpPath, ct, accept: "image/png,image/jpeg;q=0.9,*/*;q=0.5"))
            {
                _log.LogWarning("The preview of analysis {Id} could not be downloaded from its preview_url (see the download warning above).", report.AnalysisUid);
                return null;
            }

            var image = _dicom.TryRenderImage(new FileInfo(tmpPath));
            if (image is null)
            {
                _log.LogWarning("The downloaded preview of analysis {Id} could not be decoded as an image.", report.AnalysisUid);
            }

            return image is null ? null : image with { SourceFileName = "Drarotec preview" };
        }
        finally
        {
            // The temporary file is removed whether the download failed, decoding failed or an
            // exception propagated. An error during deletion is swallowed.
            try
            {
                File.Delete(tmpPath);
            }
            catch
            {
                // best effort
            }
        }
    }

    private string BuildOutputBasePath(PatientInfo patient, string analysisUid)
    {
        // Splitting on invalid file-name characters and concatenating the pieces removes those
        // characters. For example, "A/B:C" becomes "ABC".
        var patientPart = string.Concat((
            _report.UsePatientNameInFileNames && patient.FullName.Length > 0 ? patient.FullName :
            patient.ExternalId.Length > 0 ? patient.ExternalId : "patient").Split(Path.GetInvalidFileNameChars()));
        // A name made only of invalid characters would otherwise leave an empty prefix.
        if (patientPart.Length == 0)
        {
            patientPart = "patient";
        }

        // The last six UID characters are used, with '.' and ':' replaced by '0'. For example,
        // "c1.2:3" becomes "c10203". Shorter UIDs give "000000".
        var uidPart = analysisUid.Length >= 6
            ? analysisUid[^6..].Replace('.', '0').Replace(':', '0')
            : "000000";
        // Local time to the second, so two re-pulls within the same second share a base name.
        var datePart = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        // The output folder is created on demand. This is a no-op when it already exists.
        Directory.CreateDirectory(_watch.OutputFolder);

        var baseName = $"{patientPart}_{datePart}_{uidPart}";
        var path = Path.Combine(_watch.OutputFolder, baseName);
        var i = 1;
        // A clash is detected only through the report-extension file or the .docx. The first free
        // suffix, "-1", "-2" and so on, is appended to the whole base name.
        while (File.Exists(path + _report.OutputExtension) || File.Exists(path + ".docx"))
        {
            path = Path.Combine(_watch.OutputFolder, $"{baseName}-{i}");
            i++;
        }

        return path;
    }
}
