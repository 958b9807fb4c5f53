using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading.Channels;

namespace ElreTix.Services;

/// <summary>
/// Consumes study jobs, runs the full Drarotec pipeline and writes the reports.
/// </summary>
public sealed class ProcessingPipeline : BackgroundService
{
    private readonly ChannelReader<StudyJob> _reader;
    private readonly IServiceScopeFactory _scopes;
    private readonly ReportTemplateService _templates;
    private readonly WordReportService _word;
    private readonly WordTemplateService _wordTemplate;
    private readonly DicomService _dicom;
    private readonly AnnotatedImageService _annotatedImages;
    private readonly ImageNormalizerService _normalizer;
    private readonly AnonymizerService _anonymizer;
    private readonly StudyTracker _tracker;
    private readonly StudyCancellation _cancellation;
    private readonly ProcessedStudyStore _processed;
    private readonly DiscStudyStore _discs;
    private readonly UploadSizeStore _uploadSizes;
    private readonly SignedInUserCache _signedInUser;
    private readonly UploadDownscaler _downscaler;
    private readonly ICbctAnalysisPrompt _cbctPrompt;
    private readonly WatcherSettings _watch;
    private readonly DrarotecSettings _drarotec;
    private readonly ReportSettings _report;
    private readonly ILogger<ProcessingPipeline> _log;

    public ProcessingPipeline(
        Channel<StudyJob> channel,
        IServiceScopeFactory scopes,
        ReportTemplateService templates,
        WordReportService word,
        WordTemplateService wordTemplate,
        DicomService dicom,
        AnnotatedImageService annotatedImages,
        ImageNormalizerService normalizer,
        AnonymizerService anonymizer,
        StudyTracker tracker,
        StudyCancellation cancellation,
        ProcessedStudyStore processed,
        DiscStudyStore discs,
        ICbctAnalysisPrompt cbctPrompt,
        UploadSizeStore uploadSizes,
        UploadDownscaler downscaler,
        SignedInUserCache signedInUser,
        IOptions<AppSettings> opt,
        ILogger<ProcessingPipeline> log)
    {
        _reader = channel.Reader;
        _scopes = scopes;
        _templates = templates;
        _word = word;
        _wordTemplate = wordTemplate;
        _dicom = dicom;
        _annotatedImages = annotatedImages;
        _normalizer = normalizer;
        _anonymizer = anonymizer;
        _tracker = tracker;
        _cancellation = cancellation;
        _processed = processed;
        _discs = discs;
        _cbctPrompt = cbctPrompt;
        _uploadSizes = uploadSizes;
        _signedInUser = signedInUser;
        _downscaler = downscaler;
        _watch = opt.Value.Watcher;
        _drarotec = opt.Value.Drarotec;
        _report = opt.Value.Report;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _templates.Load();
        _wordTemplate.Load();
        var workers = Math.Max(1, _watch.MaxParallelStudies);
        _log.LogInformation("Processing pipeline started with {Workers} worker(s).", workers);
        // Each worker reads from the same channel reader, so the studies are spread across the
        // workers and no study is handled twice. The value is clamped to at least one, so a
        // setting of zero or below still yields a single worker.
        await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => WorkerLoopAsync(ct)));
    }

    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        await foreach (var study in _reader.ReadAllAsync(ct))
        {
            var uid = study.StudyInstanceUid;
            // Registering first lets a cancellation that arrived while the study was still queued
            // be seen here. Every path out of this iteration must then End the tracker entry and
            // Release the registration, or the uid stays marked as busy.
            var jobToken = _cancellation.Register(uid);
            if (jobToken.IsCancellationRequested)
            {
                _log.LogInformation("Study {Uid} was cancelled while still queued — skipped.", uid);
                _tracker.End(uid);
                _cancellation.Release(uid);
                continue;
            }
            // The linked token stops the study on either a host shutdown or a per-study
            // cancellation. The catch filters below read the two source tokens to tell which one
            // fired.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, jobToken);
            try
            {
                await ProcessAsync(study, linked.Token);
            }
            catch (OperationCanceledException) when (jobToken.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                _log.LogWarning("Study {Uid} cancelled by the user — processing stopped.", uid);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // On shutdown the loop returns without running the finally block's source-file
                // deletion. That is why the tracker and cancellation entries are released here
                // explicitly.
                _tracker.End(uid);
                _cancellation.Release(uid);
                return;
            }
            catch (DrarotecBillingException ex)
            {
                _log.LogError("Study {Uid} not processed: {Message}", uid, ex.Message);
                BillingNotice.ShowOnce(ex.Message);
                // The billing notice is shown only once, so repeated billing failures across
                // queued studies do not stack up dialogs. The study's files are still moved like
                // any other failure.
                if (!study.LeaveSourceFilesInPlace) MoveFailed(study);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to process study {Uid}.", uid);
                if (!study.LeaveSourceFilesInPlace) MoveFailed(study);
            }
            finally
            {
                // DeleteSourceFilesAlways runs on success, failure and user cancellation alike. On
                // failure this happens after MoveFailed has already moved the files, in which case
                // File.Exists skips them.
                if (study.DeleteSourceFilesAlways) DeleteSourceFiles(study);
                _tracker.End(uid);
                _cancellation.Release(uid);
            }
        }
    }

    private async Task ProcessAsync(StudyJob study, CancellationToken ct)
    {
        _log.LogInformation(
            "Processing study {Uid} — patient id '{PatientId}', {Files} file(s)…",
            study.StudyInstanceUid, study.Patient.ExternalId, study.Files.Count);

        // The upload-only decision is taken BEFORE opening the Drarotec connection, so cancelling the dialog leaves no
        // Drarotec session open.
        var uploadOnly = await ResolveUploadOnlyAsync(study, ct);

        // One scope per study: the Drarotec client is a per-scope service instance, so every call of this study
        // shares one login session — a parallel study gets its own.
        using var scope = _scopes.CreateScope();
        // The client is resolved from the per-study scope. It must not outlive the using block
        // above, and every call below goes through this one instance.
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        await api.EnsureAuthenticatedAsync(ct);

        // Anonymization or, when disabled, name encryption. Never both, and never for the report: the report always
        // uses the patient's real details.
        AnonymizedStudy? anon = _drarotec.AnonymizeUploads ? _anonymizer.Anonymize(study) : null;
        // Name encryption runs only when anonymization is off. That keeps anon and enc mutually
        // exclusive, so uploadFiles comes from exactly one of them or from the originals.
        AnonymizedStudy? enc = anon is null && _drarotec.EncryptNames ? _anonymizer.EncryptNames(study) : null;
        List<FileInfo>? repairedTemps = null;        // DICOM repaired for upload (missing Media Storage SOP Class UID)
        List<FileInfo>? normalizedTemps = null;      // DICOM sent to Drarotec with compression removed (uncompressed)
        Dictionary<string, FileInfo>? normalizedMap = null; // origin path → normalized counterpart (handed to the reports)
        IReadOnlyList<RenderedImage>? sourceImages = null; // rendered once per report, reused for the Word report
        List<FileInfo>? downscaledTemps = null;      // 2D images resized for upload (Drarotec:MaxUploadPixels2D)
        var uploadSizes = new List<PixelSize>();     // pixel sizes of the uploaded files, passed on to the image annotation
        DrarotecReport? report = null;
        try
        {
            var uploadPatient = anon?.Patient ?? study.Patient;
            // Upload transforms are chained in a fixed order: anonymized or encrypted, then
            // repaired, then uncompressed, then downscaled. Each stage replaces entries in place,
            // so a file can pass through several temporaries.
            IReadOnlyList<FileInfo> uploadFiles = anon?.Files ?? enc?.Files ?? study.Files;
            if (_drarotec.RepairMalformedDicom)
            {
                // DICOM directories often omit Media Storage SOP Class UID (0002,0002) — Drarotec then rejects the
                // whole study. Everything else is sent byte-for-byte.
                var files = uploadFiles.ToList();
                for (var i = 0; i < files.Count; i++)
                {
                    var repaired = _dicom.TryRepairForUpload(files[i]);
                    if (repaired is null) continue;
                    (repairedTemps ??= new()).Add(repaired);
                    files[i] = repaired;
                }
                uploadFiles = files;
            }
            {
                // Drarotec cannot read compressed series — drop the compression by handing it uncompressed files;
                // originals are left untouched.
                var files = uploadFiles.ToList();
                for (var i = 0; i < files.Count; i++)
                {
                    var normalized = _normalizer.TryNormalize(files[i]);
                    if (normalized is null) continue;
                    (normalizedTemps ??= new()).Add(normalized);
                    // Keyed by the study's own file: files[i] may be an anonymized, encrypted or repaired copy.
                    (normalizedMap ??= new(StringComparer.OrdinalIgnoreCase))[study.Files[i].FullName] = normalized;
                    files[i] = normalized;
                }
                uploadFiles = files;
            }
            // The report images are rendered ONCE, using the compression-free copies where they exist — the Word report
            // and the preview fallback reuse them.
            if (!uploadOnly && _report.GenerateWordReport && !IsCbctStudy(study))
            {
                // Without the Drarotec preview the Word report needs something to embed — render the source images locally.
                if (_report.IncludeImagesInWord)
                    sourceImages = RenderImagesForWord(study, normalizedMap);
                else if (_report.DownloadPreviewImage && _report.UseSourceImageWhenNoPreview)
                    sourceImages = RenderImagesForWord(study, normalizedMap, firstOnly: true);
            }
            if (!IsCbctStudy(study) && _drarotec.MaxUploadPixels2D > 0)
            {
                // Shrink large 2D images to the configured budget for the upload — only the uploaded copy is resized;
                // originals and the local Word report are untouched. The upload-size list below then reflects the resized
                // dimensions, so the returned 2D annotations are scaled to the file the analysis ran on.
                var files = uploadFiles.ToList();
                for (var i = 0; i < files.Count; i++)
                {
                    var resized = _downscaler.TryDownscale(files[i], _drarotec.MaxUploadPixels2D, _dicom);
                    if (resized is null) continue;
                    (downscaledTemps ??= new()).Add(resized);
                    files[i] = resized;
                }
                uploadFiles = files;
            }
            // CBCT stacks are never decoded for pixel sizes.
            if (!IsCbctStudy(study))
                uploadSizes = uploadFiles.Select(f => _dicom.TryReadPixelSize(f)).OfType<PixelSize>().ToList();

            string patientUid;
            // When uploads are anonymized, a fresh pseudonymous patient is always created. A
            // patient picked by the operator, or a matching patient, is never used on this path,
            // so the real identity is never linked.
            if (anon is not null)
            {
                patientUid = await api.CreatePatientAsync(uploadPatient, ct);
                _log.LogInformation(
                    "Anonymized upload — created pseudonymous patient {Uid} ({Pseudonym}).",
                    patientUid, uploadPatient.ExternalId);
            }
            else if (!string.IsNullOrWhiteSpace(study.ResolvedPatientUid))
            {
                // The operator picked an existing Drarotec patient — upload INTO that patient, never create a new one.
                patientUid = study.ResolvedPatientUid!;
                _log.LogInformation("Uploading into user-selected existing patient {Uid}.", patientUid);
            }
            // Optional strict mode: always create a new patient instead of reusing the matched one.
            else if (study.ForceNewPatient)
            {
                patientUid = await api.CreatePatientAsync(uploadPatient, ct);
            }
            else
            {
                patientUid = await api.GetOrCreatePatientAsync(uploadPatient, ct);
            }
            var studyUid = await api.CreateStudyAsync(patientUid, study, ct);
            await api.UploadStudyFilesAsync(patientUid, studyUid, uploadFiles, ct);

            if (uploadOnly)
            {
                // The operator asked for the upload to Drarotec only — no analysis request, no report.
                _log.LogInformation(
                    "Study {Uid} uploaded to Drarotec — done (upload only, no analysis requested).",
                    study.StudyInstanceUid);
            }
            else
            {
                var analysisUid = await api.RequestAnalysisAsync(studyUid, study, ct);
                // The wait can take a long time. The linked token lets a user cancel or a shutdown
                // break it off. After that the finally block still removes the temporaries.
                report = await api.WaitForAnalysisAsync(analysisUid, ct);
            }
        }
        finally
        {
            // Always clean up the temporary pseudonymized, DICOM-repair and downscaled copies.
            anon?.Cleanup();
            enc?.Cleanup();
            if (repairedTemps is not null)
                foreach (var t in repairedTemps) { try { t.Delete(); } catch { /* best effort */ } }
            if (downscaledTemps is not null)
                foreach (var t in downscaledTemps) { try { t.Delete(); } catch { /* best effort */ } }
            // The uncompressed copies serve the reports; with no report to write they go now.
            if (report is null && normalizedTemps is not null)
                foreach (var n in normalizedTemps) { try { n.Delete(); } catch { /* best effort */ } }
        }

        if (report is not null && _report.FetchPatientWebUrl)
        {
            report.PatientWebUrl = await api.TryGetPatientWebUrlAsync(report.PatientUid, ct);
            if (report.PatientWebUrl is not null)
                _log.LogInformation("Patient page: {Url}", DrarotecWebLink.ForLog(report.PatientWebUrl));
        }

        // An STL (3D surface) analysis yields a segmentation, not 2D images — the usual annotation/Word-report steps do not apply.
        var stlOnly = report is not null && report.AnalysisType.Equals("STL", StringComparison.OrdinalIgnoreCase);
        if (stlOnly)
        {
            _log.LogInformation(
                "Study {Uid}: STL analysis complete — the segmentation is available in Drarotec ({Url}); no local reports are generated for STL.",
                study.StudyInstanceUid,
                report!.WebpageUrl is { Length: > 0 } url ? DrarotecWebLink.ForLog(url) : "web app");

            var stlBase = BuildOutputBasePath(study);
            // The archive endpoint is tried first — it returns the whole segmentation as one ZIP; the `stl` URL is the fallback.
            if (_report.DownloadStlFiles)
            {
                var stlPath = stlBase + "_STL.zip";
                var ok = await api.TryDownloadStlArchiveAsync(report.AnalysisUid, stlPath, ct);
                if (!ok && !string.IsNullOrWhiteSpace(report.StlUrl))
                    ok = await api.TryDownloadFileAsync(report.StlUrl, stlPath, ct);
                if (ok) _log.LogInformation("STL archive downloaded: {File}", stlPath);
                else _log.LogWarning("The STL archive could not be downloaded — it remains available in the Drarotec web app.");
            }

            if (_report.SaveRawJson && report.RawJson is not null)
            {
                // This step is passed a throwaway list, so a failure is only logged. It never
                // counts toward the report-failure summary.
                await ReportStepAsync("raw STL JSON", [], async () =>
                {
                    var stlRawPath = stlBase + ".raw.json";
                    await File.WriteAllTextAsync(stlRawPath, report.RawJson, ct);
                    _log.LogInformation("Raw STL analysis payload written: {File}", stlRawPath);
                });
            }
        }

        if (report is not null && !stlOnly)
        {
            // A write failure (file locked in Word, folder offline …) is logged and the remaining outputs are still written.
            var reportFailures = new List<string>();
            try
            {
                // Remove findings whose condition code is configured to be left out (Report:SkipConditionCodes).
                var skipCodes = _report.SkipConditionCodes;
                if (skipCodes is { Length: > 0 })
                {
                    // Findings with no code are always kept. Only an integer code that appears in
                    // the list is removed.
                    var removed = report.Findings.RemoveAll(f => f.Code is int code && skipCodes.Contains(code));
                    if (removed > 0)
                        _log.LogInformation("Skipped {Count} finding(s) with configured condition code(s) [{Codes}].",
                            removed, string.Join(", ", skipCodes));
                }
                // Optionally drop teeth that carry no findings after the code-level filter above.
                if (_report.SkipTeethWithoutFindings)
                {
                    // This runs after the code filter, so teeth left empty by that filter are
                    // removed too. Changing the order would leave behind teeth whose findings were
                    // all skipped.
                    var skipped = ToothOrder.RemoveTeethWithoutFindings(
                        report, _report.LoneFindingCode, _report.RootCanalCountCodes ?? []);
                    if (skipped > 0)
                        _log.LogInformation(
                            "Left out {Count} tooth/teeth without findings (Report:SkipTeethWithoutFindings).", skipped);
                }
                // Optionally drop bare single-condition entries from teeth that already carry other findings.
                if (_report.SkipLoneFindingCodeWhenAccompanied)
                {
                    var code = _report.LoneFindingCode;
                    var rcCodes = _report.RootCanalCountCodes ?? [];
                    // A tooth counts as having other findings only through findings that carry a
                    // tooth number and a code. That code must be neither the lone code nor a
                    // root-canal count code. For example, a tooth with codes {lone, rc} keeps its
                    // lone entry, while a tooth with {lone, 12} loses it.
                    var teethWithOther = report.Findings
                        .Where(f => f.Code != code && f.ToothNumber is not null && (f.Code is not int cc || !rcCodes.Contains(cc)))
                        .Select(f => f.ToothNumber!.Value).ToHashSet();
                    var dropped = report.Findings.RemoveAll(
                        f => f.Code == code && f.ToothNumber is int t && teethWithOther.Contains(t));
                    if (dropped > 0)
                        _log.LogInformation("Dropped {Count} bare code-{Code} finding(s) from teeth that carry other findings.", dropped, code);
                }

                var basePath = BuildOutputBasePath(study);

                // The AI-annotated images are fetched first, so the Word report already has them available. The upload sizes
                // are remembered so the annotations can be scaled. CBCT studies skip this step entirely.
                var annotatedResult = AnnotatedImagesResult.Empty;
                if (!IsCbctStudy(study))
                {
                    // The sizes are stored under the Drarotec study uid, so a later re-creation
                    // of the report can rescale the annotations without uploading again.
                    _uploadSizes.Remember(report.StudyUid, uploadSizes);
                    await ReportStepAsync("AI-annotated images", reportFailures, async () =>
                    {
                        annotatedResult = await _annotatedImages.BuildAsync(api, report.StudyUid, study.StudyInstanceUid, basePath, ct, uploadSizes, "uploaded file");
                    });
                }
                var annotated = annotatedResult.Images;

                study.StudyKindLabel = StudyKinds.Of(study, _drarotec.StudyType).ToString();
                if (_report.GenerateXmlReport || _report.GenerateWordReport)
                    study.SignedInUser = await _signedInUser.GetAsync(api, ct);

                if (_report.GenerateXmlReport)
                    await ReportStepAsync("XML report", reportFailures, async () =>
                    {
                        var xmlPath = basePath + _report.OutputExtension;
                        await File.WriteAllTextAsync(xmlPath, _templates.Render(study.Patient, study, report), ct);
                        _log.LogInformation("Report written: {File}", xmlPath);
                    });

                if (_report.GenerateWordReport)
                    await ReportStepAsync("Word report", reportFailures, async () =>
                    {
                        // sourceImages is null whenever the up-front render was skipped. A render
                        // here then happens lazily, still using the normalized copies, which exist
                        // until the end of the method.
                        var images = !_report.IncludeImagesInWord ? []
                            : sourceImages ?? RenderImagesForWord(study, normalizedMap);

                        // The "original" panel of the Word report is the Drarotec preview image (configurable).
                        var preview = _report.DownloadPreviewImage ? await TryDownloadPreviewAsync(api, report, ct) : null;
                        // No preview available? Then show the uploaded source image in that panel instead.
                        if (preview is null && _report.DownloadPreviewImage && _report.UseSourceImageWhenNoPreview)
                        {
                            // Reuses the images rendered up front; renders the first one only when none were.
                            preview = images.FirstOrDefault()
                                      ?? (_report.IncludeImagesInWord ? null : (sourceImages ?? RenderImagesForWord(study, normalizedMap, firstOnly: true)).FirstOrDefault());
                            if (preview is not null)
                                _log.LogInformation("No annotated preview available — using the original image in its place.");
                        }

                        var toothCrops = _report.IncludeToothCropsInWord && annotatedResult.ToothCrops.Count > 0
                            ? annotatedResult.ToothCrops : null;
                        var reportImages = new ReportImages(
                            images,
                            _report.IncludeUnannotatedImagesInWord ? annotatedResult.Unannotated : [],
                            _report.IncludeAnnotatedImagesInWord ? annotated : [],
                            preview,
                            toothCrops);
                        var kind = StudyKinds.Of(study, _drarotec.StudyType);
                        study.StudyKindLabel = kind.ToString();
                        var path = basePath + ".docx";
                        if (_wordTemplate.IsActiveFor(kind))
                            _wordTemplate.Generate(path, kind, study.Patient, study, report, reportImages);
                        else
                            _word.Generate(path, study.Patient, study, report, reportImages);
                        _log.LogInformation(
                            "Word report written: {File} ({Kind} template, {Images} image(s){Preview}).",
                            path, kind, reportImages.Count, preview is null ? "" : " + preview");

                        // The report is opened only in an interactive desktop session. Under a
                        // Windows service there is no desktop to show it on.
                        if (_report.OpenWordReportWhenDone && !WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive)
                        {
                            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
                            catch (Exception ex) { _log.LogWarning(ex, "Could not open the Word report automatically."); }
                        }
                    });

                // Drarotec's own PDF report.
                if (_report.DownloadDrarotecPdf)
                    await ReportStepAsync("Drarotec PDF", reportFailures, async () =>
                    {
                        var pdfPath = basePath + ".pdf";
                        // Report endpoint first; the plain URL download is only a fallback.
                        var ok = await api.TryDownloadReportPdfAsync(report.AnalysisUid, pdfPath, ct);
                        if (!ok && !string.IsNullOrWhiteSpace(report.PdfUrl))
                            ok = await api.TryDownloadFileAsync(report.PdfUrl, pdfPath, ct);
                        if (ok) _log.LogInformation("Drarotec PDF downloaded: {File}", pdfPath);
                    });

                // Optional diagnostics capture of the report's own JSON payload.
                if (_report.SaveRawJson && report.RawJson is not null)
                    await ReportStepAsync("raw JSON", reportFailures, () =>
                        File.WriteAllTextAsync(basePath + ".raw.json", report.RawJson, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                reportFailures.Add("reports: " + ex.Message);
                _log.LogError(ex, "Study {Uid}: preparing the reports failed.", study.StudyInstanceUid);
            }
            finally
            {
                // The reports are done with the uncompressed copies, also when a step was cancelled.
                if (normalizedTemps is not null)
                    foreach (var n in normalizedTemps) { try { n.Delete(); } catch { /* best effort */ } }
            }

            if (reportFailures.Count > 0)
            {
                // The analysis itself is fine — only the writing to disk failed. Point at the retry.
                _log.LogError(
                    "Study {Uid}: the analysis {Analysis} is complete in Drarotec, but {Count} report output(s) could not be written ({Failed}). "
                    + "The study is NOT re-uploaded — fix the cause (file open in Word? Reports folder writable?) and use \"Recreate report\" on the Analyses or Patients tab.",
                    study.StudyInstanceUid, report.AnalysisUid, reportFailures.Count, string.Join("; ", reportFailures));
            }
        }

        // Open the finished analysis in the Drarotec web app (per setting).
        if (report is not null && _report.OpenDrarotecWhenDone)
            await DrarotecWebLink.OpenWhenDoneAsync(api, report, _report.OpenDrarotecSignedIn, _log, ct);

        // Delete the original upload files when the operator asked for it; otherwise archive or remember them.
        if (study.DeleteSourceFilesAfterProcessing) DeleteSourceFiles(study);
        else if (!study.LeaveSourceFilesInPlace)
        {
            if (_watch.ArchiveAfterProcessing && study.DiscDicomDir is not null && study.DiscSignature is not null)
                _discs.MarkDone(study.StudyInstanceUid, study.DiscSignature, ok: true);
            else
            {
                // Taken before the move; a moved study is remembered too, so the same files dropped in again are not analysed twice.
                var signature = ProcessedStudyStore.ComputeSignature(study.Files);
                // A failed move must not demote the study to "not yet processed" (it would analyze it again on the next folder scan).
                if (_watch.ArchiveAfterProcessing && !MoveFiles(study, _watch.ArchiveFolder)) RememberLeftInInbox(study, "processed");
                else _processed.MarkProcessed(study.StudyInstanceUid, signature);
            }
        }

        if (normalizedTemps is not null)
            foreach (var n in normalizedTemps) { try { n.Delete(); } catch { /* best effort */ } }
    }

    /// <summary>
    /// Runs one report-output step; a non-cancellation failure is logged with the output's name and recorded in
    /// <paramref name="failures"/> while the remaining outputs are still written.
    /// </summary>
    private async Task ReportStepAsync(string name, List<string> failures, Func<Task> step)
    {
        try { await step(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            failures.Add(name + ": " + ex.Message);
            _log.LogError(ex, "Writing the {Output} failed — the other outputs are still written.", name);
        }
    }

    // ---------------------------------------------------------------------------------------
    // CBCT (3D) vs. 2D analysis type
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Decides whether a CBCT study is uploaded and analysed or merely uploaded (<c>Drarotec:CbctMode</c>), and — for the
    /// analysis — which analysis type the server runs (<c>Drarotec:AnalysisTypeCbct</c>, or asked via the prompt).
    /// </summary>
    /// <returns><c>true</c> when the study must only be uploaded (no analysis).</returns>
    private async Task<bool> ResolveUploadOnlyAsync(StudyJob study, CancellationToken ct)
    {
        if (!IsCbctStudy(study)) return false;  // photo / panoramic — never asked, everything is fully analysed

        // Case, separators and the British spelling are normalized. For example,
        // "upload-and-analyse" becomes UPLOADANDANALYZE. An empty value behaves like Ask.
        var mode = _drarotec.CbctMode.Trim().ToUpperInvariant().Replace("_", "").Replace("-", "").Replace(" ", "").Replace("ANALYSE", "ANALYZE");
        switch (mode)
        {
            case "UPLOADONLY":
                _log.LogInformation(
                    "CBCT study {Uid}: Drarotec:CbctMode=UploadOnly — uploading without analysis (no reports; analysis type not asked).",
                    study.StudyInstanceUid);
                return true;
            case "UPLOADANDANALYZE":
                break;
            case "ASK":
                break;
            case "":
                mode = "ASK";
                break;
            default:
                _log.LogWarning(
                    "Unknown Drarotec:CbctMode '{Mode}' — using UploadAndAnalyze. Valid values: UploadAndAnalyze | UploadOnly | Ask.",
                    _drarotec.CbctMode);
                mode = "UPLOADANDANALYZE";
                break;
        }

        // From here the study is analysed — either straight away with the configured type, or after the prompt when the
        // mode or the analysis type is set to "Ask".
        var configuredType = _drarotec.AnalysisTypeCbct.Trim();
        var askType = configuredType.Equals("Ask", StringComparison.OrdinalIgnoreCase);
        if (mode != "ASK" && !askType)
        {
            study.AnalysisTypeOverride = configuredType;
            return false;
        }

        // The dialog / input prompt lives behind an interface so the pipeline stays free of Windows-Forms references.
        var result = await _cbctPrompt.AskAsync(study, new CbctPromptRequest(mode == "ASK", askType, askType ? "GP" : configuredType), ct);
        if (result.Decision == CbctDecision.UploadOnly)
        {
            _log.LogInformation("CBCT study {Uid}: user chose \"upload only\".", study.StudyInstanceUid);
            return true;
        }
        if (result.Decision == CbctDecision.Cancel)
        {
            // Abort the study completely — nothing is uploaded to Drarotec. The worker loop treats the resulting
            // OperationCanceledException as a user cancellation.
            _log.LogInformation("CBCT study {Uid}: user chose \"Cancel\" — nothing is uploaded.", study.StudyInstanceUid);
            // The study's own token is cancelled first, so that the worker's filter sees a user
            // cancellation. If the token is already cancelled, ThrowIfCancellationRequested
            // throws. The explicit throw after it covers the case where the token was not the one
            // just cancelled.
            _cancellation.Cancel(study.StudyInstanceUid);
            ct.ThrowIfCancellationRequested();
            throw new OperationCanceledException("CBCT upload cancelled by the user.");
        }

        study.AnalysisTypeOverride = result.AnalysisType;
        _log.LogInformation("CBCT study {Uid}: user chose \"upload and analyse\" ({Type}).", study.StudyInstanceUid, result.AnalysisType);
        return false;
    }

    /// <summary>
    /// Whether the study kind is CBCT — either configured for the whole run (<c>Drarotec:StudyType</c>) or resolved from the study.
    /// </summary>
    private bool IsCbctStudy(StudyJob s) =>
        StudyKinds.ResolveStudyType(s, _drarotec.StudyType).Equals("CBCT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders the given study files (up to <c>Report:MaxImagesInWord</c>) as report images, using each original's
    /// compression-free counterpart where one was made. Files that cannot be displayed are dropped.
    /// </summary>
    private IReadOnlyList<RenderedImage> RenderImagesForWord(StudyJob study, IReadOnlyDictionary<string, FileInfo>? normalized, bool firstOnly = false)
    {
        // CBCT files are not rendered as report images.
        if (IsCbctStudy(study)) return [];
        IEnumerable<FileInfo> shown = study.Files;
        // The cap is applied before firstOnly, and files that cannot be rendered are dropped after
        // both. So the firstOnly path yields at most one image, or none at all if that first file
        // cannot be rendered.
        if (_report.MaxImagesInWord > 0) shown = shown.Take(_report.MaxImagesInWord);
        if (firstOnly) shown = shown.Take(1); // fallback for the preview panel
        return shown.Select(f => normalized is not null && normalized.TryGetValue(f.FullName, out var n) ? n : f)
            .Select(_dicom.TryRenderImage)
            .Where(i => i is not null)
            .Select(i => i!)
            .ToList();
    }

    /// <summary>Base path for the report file(s): <c>{patient}_{timestamp}_{uid tail}</c> in the configured output folder.</summary>
    private string BuildOutputBasePath(StudyJob study)
    {
        var namePart = _report.UsePatientNameInFileNames && study.Patient.FullName.Length > 0
            ? study.Patient.FullName
            : study.Patient.ExternalId.Length > 0 ? study.Patient.ExternalId : "patient";
        // Invalid file-name characters are removed rather than replaced. For example, "A/B"
        // becomes "AB". A name made only of such characters falls back to "patient".
        var safeName = string.Concat(namePart.Split(Path.GetInvalidFileNameChars()));
        if (safeName.Length == 0) safeName = "patient";
        // Separator characters in the last six uid characters become '0'. For example, a uid
        // ending "4.5.67" gives "405067". A uid shorter than six characters gives "000000".
        var uidTail = study.StudyInstanceUid.Length >= 6
            ? study.StudyInstanceUid[^6..].Replace('.', '0').Replace(':', '0')
            : "000000";
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var basePath = Path.Combine(_watch.OutputFolder, $"{safeName}_{stamp}_{uidTail}");

        var n = 1;
        // Only the XML and .docx names are checked for collisions. For example, a second run
        // within the same second gets "-1" and then "-2" appended to the base stem.
        while (File.Exists(basePath + _report.OutputExtension) || File.Exists(basePath + ".docx"))
            basePath = Path.Combine(_watch.OutputFolder, $"{safeName}_{stamp}_{uidTail}-{n++}");
        return basePath;
    }

    /// <summary>
    /// Downloads the analysis preview image. The preview link may appear only some time after the analysis finishes, so
    /// wait (bounded, configurable) for it before giving up; the caller then falls back to the source image.
    /// </summary>
    private async Task<RenderedImage?> TryDownloadPreviewAsync(IDrarotecApiClient api, DrarotecReport report, CancellationToken ct)
    {
        var previewUrl = report.PreviewUrl;
        // A negative setting means no waiting at all. Each loop pass waits 5 s before polling, so
        // a budget of 12 s allows up to 3 polls.
        var waitBudget = TimeSpan.FromSeconds(Math.Max(0, _report.PreviewWaitSeconds));
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (string.IsNullOrWhiteSpace(previewUrl) && waited.Elapsed < waitBudget)
        {
            // The message is logged only on the first pass, so the log is not repeated for every
            // poll.
            if (waited.Elapsed < TimeSpan.FromSeconds(6))
                _log.LogInformation("Analysis preview not available yet; waiting up to {Sec}s for it to be rendered…", _report.PreviewWaitSeconds);
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            previewUrl = await api.TryGetPreviewUrlAsync(report.AnalysisUid, ct);
        }
        if (string.IsNullOrWhiteSpace(previewUrl))
        {
            _log.LogWarning("Analysis {Id} has no preview image (preview_url stayed empty); the Word report is generated without it.", report.AnalysisUid);
            return null;
        }
        report.PreviewUrl = previewUrl;
        var tmp = Path.Combine(Path.GetTempPath(), $"dc-preview-{Guid.NewGuid():N}.png");
        try
        {
            // Ask for an image explicitly.
            if (!await api.TryDownloadFileAsync(previewUrl, tmp, ct, "image/png,image/jpeg;q=0.9,*/*;q=0.5"))
            {
                _log.LogWarning("Analysis preview could not be downloaded; the Word report is generated without it.");
                return null;
            }
            var rendered = _dicom.TryRenderImage(new FileInfo(tmp));
            if (rendered is null)
            {
                _log.LogWarning("Analysis preview could not be decoded (server sent a {Format} file); the Word report is generated without it.", SniffImageFormat(tmp));
                return null;
            }
            return rendered with { SourceFileName = "Drarotec preview" };
        }
        finally
        {
            try { File.Delete(tmp); } catch { /* best effort */ }
        }
    }

    /// <summary>Identifies a downloaded image file by its leading bytes — purely for diagnostics when a preview download did not yield an image.</summary>
    private static string SniffImageFormat(string path)
    {
        try
        {
            Span<byte> h = stackalloc byte[12];
            using var fs = File.OpenRead(path);
            if (fs.Read(h) < 12) return "truncated";
            // These are magic-byte checks only. The result is used for log text and never drives
            // any decision. For example, a file starting with '<' is usually an HTML error page.
            if (h[0] == 0x89 && h[1] == 0x50) return "PNG";
            if (h[0] == 0xFF && h[1] == 0xD8) return "JPEG";
            if (h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F' && h[8] == 'W' && h[9] == 'E' && h[10] == 'B' && h[11] == 'P') return "WebP";
            if (h[0] == 'G' && h[1] == 'I' && h[2] == 'F') return "GIF";
            if (h[0] == 'B' && h[1] == 'M') return "BMP";
            if (h[0] == '<') return "HTML/XML (error page?)";
            return $"unknown (starts 0x{h[0]:X2}{h[1]:X2}{h[2]:X2}{h[3]:X2})";
        }
        catch { return "unreadable"; }
    }

    /// <summary>
    /// Deletes the study's source files and any emptied folders below the temp directory.
    /// </summary>
    private void DeleteSourceFiles(StudyJob study)
    {
        int deleted = 0;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in study.Files)
        {
            try
            {
                if (!File.Exists(f.FullName)) continue;
                if (f.DirectoryName is { } dir) folders.Add(dir);
                File.Delete(f.FullName);
                deleted++;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not delete temporary source file {File}.", f.FullName);
            }
        }
        // Delete leftover EMPTY folders in the temp area.
        var tempRoot = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
        foreach (var dir in folders)
        {
            // Only subfolders below the system temp path are removed. The temp root itself and
            // folders outside it are never touched, even when they are empty.
            if (dir.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), tempRoot, StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.Delete(dir); } // succeeds only when it is really empty
                catch { /* best effort */ }
            }
        }
        if (deleted > 0)
            _log.LogInformation("Deleted {Count} temporary source file(s) of study {Uid}.", deleted, study.StudyInstanceUid);
    }

    private void MoveFailed(StudyJob study)
    {
        if (_watch.ArchiveAfterProcessing && study.DiscDicomDir is not null && study.DiscSignature is not null)
            _discs.MarkDone(study.StudyInstanceUid, study.DiscSignature, ok: false);
        else if (!MoveFiles(study, _watch.ErrorFolder))
            RememberLeftInInbox(study, "failed");
    }

    /// <summary>
    /// Called when source files for a study could not be moved out of the Inbox (no <c>ErrorFolder</c>/<c>ArchiveFolder</c>
    /// configured, or the move failed). Records the current file signature so the study is skipped until its files change,
    /// and logs a warning naming the folder setting.
    /// </summary>
    private void RememberLeftInInbox(StudyJob study, string outcome)
    {
        // Signature from fresh FileInfo objects, not the scan's snapshot.
        var liveFiles = study.Files.Select(f => new FileInfo(f.FullName)).Where(f => f.Exists).ToList();
        // If none of the files exist any more, nothing is recorded or logged. The study then
        // simply will not reappear in a scan.
        if (liveFiles.Count == 0) return;
        _processed.MarkProcessed(study.StudyInstanceUid, ProcessedStudyStore.ComputeSignature(liveFiles));
        _log.LogWarning(
            "Study {Uid} ({Outcome}): {Count} file(s) stay in the Inbox — they are skipped until they change or are removed (set Watcher:{Folder} or remove them by hand).",
            study.StudyInstanceUid, outcome, liveFiles.Count, outcome == "failed" ? "ErrorFolder" : "ArchiveFolder");
    }

    private bool MoveFiles(StudyJob study, string? targetRoot)
    {
        if (string.IsNullOrWhiteSpace(targetRoot)) return false;
        try
        {
            var safeUid = study.StudyInstanceUid.Replace(':', '_').Replace('.', '_');
            var target = Path.Combine(targetRoot, safeUid);
            Directory.CreateDirectory(target);
            foreach (var f in study.Files.Where(f => f.Exists))
            {
                var dest = Path.Combine(target, f.Name);
                // A name clash in the target folder gets a GUID suffix, so an earlier file is
                // never overwritten. A failure partway through leaves some files already moved and
                // returns false.
                if (File.Exists(dest))
                    dest = Path.Combine(target, $"{Path.GetFileNameWithoutExtension(f.Name)}_{Guid.NewGuid():N}{f.Extension}");
                File.Move(f.FullName, dest);
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not move source files for study {Uid}.", study.StudyInstanceUid);
            return false;
        }
    }
}
