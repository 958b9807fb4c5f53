using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// The Drarotec partner API over HTTP — the typed client Program.cs registers with the resilience
/// handler. Every call carries the token from <see cref="TokenStore"/>; a 401 drops that token and
/// the call is sent once more with a fresh one. A refusal naming a billing reason is raised as
/// <see cref="DrarotecBillingException"/>, any other as an HttpRequestException with status and body.
/// </summary>
public sealed class DrarotecApiClient : IDrarotecApiClient
{
    /// <summary>The wire names are the models' own in snake_case (patient_id, preview_url, …).</summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;
    private readonly TokenStore _tokens;
    private readonly DicomService _dicom;
    private readonly DrarotecSettings _cfg;
    private readonly ReportSettings _report;
    private readonly ILogger<DrarotecApiClient> _log;

    public DrarotecApiClient(HttpClient http, TokenStore tokens, DicomService dicom, IOptions<AppSettings> opt, ILogger<DrarotecApiClient> log)
    {
        _http = http;
        _tokens = tokens;
        _dicom = dicom;
        _cfg = opt.Value.Drarotec;
        _report = opt.Value.Report;
        _log = log;
        // One trailing slash, so the relative "v2/…" paths append to a BaseUrl that has a path
        // (as TokenStore does).
        _http.BaseAddress = new Uri(_cfg.BaseUrl.TrimEnd('/') + "/");
    }

    public Task EnsureAuthenticatedAsync(CancellationToken ct) => _tokens.GetTokenAsync(ct);

    public async Task<string> GetOrCreatePatientAsync(PatientInfo patient, CancellationToken ct)
    {
        // An existing patient is recognised by its patient id alone; without one a new patient is made.
        var id = patient.ExternalId.Trim();
        if (id.Length > 0)
        {
            var found = (await ListPatientsAsync(null, id, null, 200, 0, ct))
                .FirstOrDefault(p => string.Equals(p.PatientId, id, StringComparison.OrdinalIgnoreCase));
            if (found is not null)
            {
                _log.LogInformation("Using existing Drarotec patient {Uid} (patient id '{Id}').", found.Uid, id);
                return found.Uid;
            }
        }
        return await CreatePatientAsync(patient, ct);
    }

    public async Task<IReadOnlyList<PatientMatch>> SearchPatientsAsync(string? firstName, string? lastName,
        DateOnly? birthDate, string? externalId, CancellationToken ct)
    {
        // The server searches one name at a time (and ids by substring); the other given parts
        // narrow the result here to exact matches.
        var name = !string.IsNullOrWhiteSpace(lastName) ? lastName : firstName;
        var rows = await ListPatientsAsync(name, externalId, birthDate?.ToString("yyyy-MM-dd"), 200, 0, ct);
        return rows.Where(p => Same(p.FirstName, firstName) && Same(p.LastName, lastName) && Same(p.PatientId, externalId))
            .Select(p => new PatientMatch(p.Uid, p.PatientId, p.LastName, p.FirstName, p.DateOfBirth, p.Gender))
            .ToList();

        static bool Same(string? actual, string? wanted) => string.IsNullOrWhiteSpace(wanted)
            || string.Equals(actual?.Trim(), wanted.Trim(), StringComparison.CurrentCultureIgnoreCase);
    }

    public async Task<string> CreatePatientAsync(PatientInfo patient, CancellationToken ct)
    {
        if (_cfg.RequireBirthDate && patient.BirthDate is null)
            throw new InvalidOperationException(
                $"Patient '{patient.FullName}' has no birth date and Drarotec:RequireBirthDate is on — the patient was not created in Drarotec.");
        // Drarotec needs a patient id; AutoGeneratePatientId makes one for a patient that has none.
        var id = patient.ExternalId.Trim();
        if (id.Length == 0 && _cfg.AutoGeneratePatientId) id = PatientInfo.NewAutoId();
        var gender = patient.Sex.Trim().ToUpperInvariant() switch { "M" => "male", "F" => "female", _ => "other" };
        var created = await CallAsync<PatientDetails>("create patient", HttpMethod.Post, "v2/patients",
            new PatientCreate(id, patient.LastName, patient.FirstName, patient.BirthDate?.ToString("yyyy-MM-dd"), gender), ct);
        _log.LogInformation("Created Drarotec patient {Uid} (patient id '{Id}').", created!.Uid, id);
        return created.Uid;
    }

    public async Task<string> CreateStudyAsync(string patientUid, StudyJob study, CancellationToken ct)
    {
        var type = StudyKinds.ResolveStudyType(study, _cfg.StudyType).Trim().ToUpperInvariant();
        // The name carries the modality label StudyDetails.ModalityLabel prefers (PX / IO / CT);
        // an STL study is told by its type.
        var name = type == "STL" ? type : StudyKinds.FromStudyType(type).ToString();
        var date = (study.StudyDate ?? DateOnly.FromDateTime(DateTime.Today)).ToString("yyyy-MM-dd");
        var created = await CallAsync<StudyDetails>("create study", HttpMethod.Post, $"v2/patients/{Esc(patientUid)}/studies",
            new StudyCreate(type, date, name), ct);
        _log.LogInformation("Created Drarotec study {Uid} ({Type}) for patient {Patient}.", created!.Uid, type, patientUid);
        return created.Uid;
    }

    public async Task UploadStudyFilesAsync(string patientUid, string studyUid, IReadOnlyList<FileInfo> files, CancellationToken ct)
    {
        var session = (await CallAsync<SessionRequest>("open upload", HttpMethod.Post, "v2/uploads",
            new OpenSessionRequest(studyUid), ct))!.session_id;
        // The index keeps the keys unique when two files share a name.
        var keys = files.Select((f, i) => $"{patientUid}/{studyUid}/{i:D4}-{f.Name}").ToList();
        var urls = (await CallAsync<UploadUrls>("request upload links", HttpMethod.Post, "v2/uploads/urls",
            new RequestUploadUrlsRequest(session, keys), ct))!.Urls;

        // Progress goes to Drarotec (and the log) every N files; 0 reports only the end.
        var every = _cfg.ProgressNotifyEveryFiles > 0 ? _cfg.ProgressNotifyEveryFiles : int.MaxValue;
        var pending = new List<ProgressUpdate>();
        for (var i = 0; i < files.Count; i++)
        {
            // The upload links are presigned, so no token; the bytes are buffered so the
            // resilience handler can send them again.
            using var put = new HttpRequestMessage(HttpMethod.Put, urls[keys[i]])
            {
                Content = new ByteArrayContent(await File.ReadAllBytesAsync(files[i].FullName, ct)),
            };
            using var uploaded = await EnsureAsync("upload " + files[i].Name, await _http.SendAsync(put, ct), ct);
            pending.Add(new ProgressUpdate(keys[i]));
            if (pending.Count >= every || i == files.Count - 1)
            {
                await ReadAsync("upload progress", HttpMethod.Post, "v2/uploads/progress", new ProgressNotifyRequest(session, pending.ToList()), ct);
                pending.Clear();
                _log.LogInformation("Study {Uid}: {Done}/{Total} file(s) uploaded to Drarotec.", studyUid, i + 1, files.Count);
            }
        }
        await ReadAsync("close upload", HttpMethod.Post, "v2/uploads/close", new SessionRequest(session), ct);
    }

    public async Task<string> RequestAnalysisAsync(string studyUid, StudyJob study, CancellationToken ct)
    {
        // The pipeline settles a CBCT study's type before this (the prompt defaults "Ask" to GP).
        var type = !string.IsNullOrWhiteSpace(study.AnalysisTypeOverride) ? study.AnalysisTypeOverride
            : !StudyKinds.ResolveStudyType(study, _cfg.StudyType).Equals("CBCT", StringComparison.OrdinalIgnoreCase) ? _cfg.AnalysisType2D
            : _cfg.AnalysisTypeCbct.Equals("Ask", StringComparison.OrdinalIgnoreCase) ? "GP" : _cfg.AnalysisTypeCbct;
        var analysis = await CallAsync<AnalysisSummary>("request analysis", HttpMethod.Post, $"v2/studies/{Esc(studyUid)}/analyses",
            new ReportRequest(type, _report.Language), ct);
        _log.LogInformation("Drarotec analysis {Uid} ({Type}) requested for study {Study}.", analysis!.Uid, type, studyUid);
        return analysis.Uid;
    }

    public async Task<DrarotecReport> WaitForAnalysisAsync(string analysisUid, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMinutes(Math.Max(0, _cfg.PollTimeoutMinutes));
        var shown = "";
        while (true)
        {
            var json = (await ReadAsync("poll analysis", HttpMethod.Get, $"v2/analyses/{Esc(analysisUid)}", null, ct))!;
            var status = JsonSerializer.Deserialize<AnalysisSummary>(json, J)!;
            if (!string.IsNullOrEmpty(status.Error))
                throw new InvalidOperationException($"Drarotec analysis {analysisUid} failed: {status.Error}");
            if (status.Complete)
            {
                _log.LogInformation("Drarotec analysis {Uid} complete.", analysisUid);
                return ToReport(status, json);
            }
            if (status.StatusText != shown)
                _log.LogInformation("Drarotec analysis {Uid}: {Status}…", analysisUid, shown = status.StatusText);
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException(
                    $"Drarotec analysis {analysisUid} was not complete after {_cfg.PollTimeoutMinutes} min (Drarotec:PollTimeoutMinutes). " +
                    "It may still finish: recreate its reports later from the Analyses tab.");
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _cfg.PollIntervalSeconds)), ct);
        }
    }

    public Task<bool> TryDownloadReportPdfAsync(string analysisUid, string destinationPath, CancellationToken ct)
        => TrySaveAsync("PDF report", async () => (await SendAsync("download PDF report", Get($"v2/analyses/{Esc(analysisUid)}/pdf"), ct))!,
            destinationPath, ct);

    public Task<bool> TryDownloadStlArchiveAsync(string analysisUid, string destinationPath, CancellationToken ct)
        => TrySaveAsync("STL archive", async () => (await SendAsync("download STL archive", Get($"v2/analyses/{Esc(analysisUid)}/stl"), ct))!,
            destinationPath, ct);

    public Task<string?> TryGetPatientWebUrlAsync(string patientUid, CancellationToken ct)
        => TryReadFieldAsync("patients", patientUid, "webpage_url", ct);

    public Task<bool> TryDownloadFileAsync(string url, string destinationPath, CancellationToken ct, string? accept = null)
        => TrySaveAsync(DrarotecWebLink.ForLog(url), async () =>
        {
            var get = Get(url, accept);
            // Links are presigned and need no token; one refused without it is fetched again
            // with the token, as --fetch-preview does.
            HttpResponseMessage plain;
            using (var req = get()) plain = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (plain.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
                return await EnsureAsync("download", plain, ct);
            plain.Dispose();
            return (await SendAsync("download", get, ct))!;
        }, destinationPath, ct);

    public Task<string?> TryGetPreviewUrlAsync(string analysisUid, CancellationToken ct)
        => TryReadFieldAsync("analyses", analysisUid, "preview_url", ct);

    public Task<string?> TryGetAnalysisWebUrlAsync(string analysisUid, CancellationToken ct)
        => TryReadFieldAsync("analyses", analysisUid, "webpage_url", ct);

    public async Task<IReadOnlyList<StudyImageRef>> ListStudyImagesAsync(string studyUid, CancellationToken ct)
        => await CallAsync<List<StudyImageRef>>("list study images", HttpMethod.Get, $"v2/studies/{Esc(studyUid)}/images", null, ct) ?? [];

    public async Task<PixelSize?> TryProbeImageSizeAsync(string url, CancellationToken ct)
    {
        // The original is fetched and its own header read — DICOM or raster alike.
        var tmp = Path.Combine(Path.GetTempPath(), $"dc-probe-{Guid.NewGuid():N}.img");
        try
        {
            return await TryDownloadFileAsync(url, tmp, ct) ? _dicom.TryReadPixelSize(new FileInfo(tmp)) : null;
        }
        finally { try { File.Delete(tmp); } catch { /* best effort */ } }
    }

    public Task<ImageDetections?> TryGetImageDetectionsAsync(string imageUid, CancellationToken ct)
        => TryAsync("image detections", () => CallAsync<ImageDetections>("read image detections", HttpMethod.Post,
            "v2/image-detections/search", new ImageDetectionSearchRequest(imageUid), ct, nullIfNotFound: true), ct);

    public async Task<IReadOnlyList<AnalysisSummary>> ListAnalysesAsync(int limit, int offset, CancellationToken ct)
        => await CallAsync<List<AnalysisSummary>>("list analyses", HttpMethod.Get, $"v2/analyses?limit={limit}&offset={offset}", null, ct) ?? [];

    public Task<PatientDetails?> TryGetPatientAsync(string patientUid, CancellationToken ct)
        => TryAsync("patient", () => CallAsync<PatientDetails>("read patient", HttpMethod.Get, $"v2/patients/{Esc(patientUid)}", null, ct, nullIfNotFound: true), ct);

    public async Task<PatientDetails> UpdatePatientAsync(string patientUid, string? lastName, string? firstName,
        DateOnly? birthDate, string? sex, CancellationToken ct)
        => (await CallAsync<PatientDetails>("update patient", HttpMethod.Patch, $"v2/patients/{Esc(patientUid)}",
            new PatientUpdate(lastName, firstName, birthDate?.ToString("yyyy-MM-dd"), sex), ct))!;

    public async Task<IReadOnlyList<PatientDetails>> ListPatientsAsync(string? name, string? patientId, string? dateOfBirth,
        int limit, int offset, CancellationToken ct)
    {
        var query = $"v2/patients?limit={limit}&offset={offset}" + Param("name", name) + Param("patient_id", patientId)
                    + Param("date_of_birth", dateOfBirth);
        return await CallAsync<List<PatientDetails>>("list patients", HttpMethod.Get, query, null, ct) ?? [];

        static string Param(string key, string? value)
            => string.IsNullOrWhiteSpace(value) ? "" : $"&{key}={Uri.EscapeDataString(value.Trim())}";
    }

    public async Task<IReadOnlyList<AnalysisSummary>> ListAnalysesForPatientAsync(string patientUid, CancellationToken ct)
        => await CallAsync<List<AnalysisSummary>>("list patient analyses", HttpMethod.Get, $"v2/patients/{Esc(patientUid)}/analyses", null, ct) ?? [];

    public Task<StudyDetails?> TryGetStudyAsync(string studyUid, CancellationToken ct)
        => TryAsync("study", () => CallAsync<StudyDetails>("read study", HttpMethod.Get, $"v2/studies/{Esc(studyUid)}", null, ct, nullIfNotFound: true), ct);

    public async Task<DrarotecReport?> FetchCompletedAnalysisAsync(string analysisUid, CancellationToken ct)
    {
        var json = await ReadAsync("read analysis", HttpMethod.Get, $"v2/analyses/{Esc(analysisUid)}", null, ct, nullIfNotFound: true);
        if (json is null) return null;
        var status = JsonSerializer.Deserialize<AnalysisSummary>(json, J)!;
        if (status.Complete && string.IsNullOrEmpty(status.Error)) return ToReport(status, json);
        _log.LogWarning("Drarotec analysis {Uid} is {Status} — it has no report yet.", analysisUid, status.StatusText);
        return null;
    }

    public async Task<DrarotecUser> GetCurrentUserAsync(CancellationToken ct)
        => (await CallAsync<DrarotecUser>("read signed-in user", HttpMethod.Get, "v2/users/me", null, ct))!;

    /// <summary>The report parts of an analysis body, beside its <see cref="AnalysisSummary"/> fields.</summary>
    private sealed record ReportFields(string? WebpageUrl, string? PdfUrl, string? PreviewUrl, string? Stl,
        List<Finding>? Findings, Dictionary<int, string>? Periodontal);

    private sealed record UploadUrls(Dictionary<string, string> Urls);

    private DrarotecReport ToReport(AnalysisSummary status, string json)
    {
        var body = JsonSerializer.Deserialize<ReportFields>(json, J)!;
        return new DrarotecReport
        {
            AnalysisUid = status.Uid,
            StudyUid = status.StudyUid,
            PatientUid = status.PatientUid,
            AnalysisType = status.AnalysisType ?? "",
            WebpageUrl = body.WebpageUrl,
            PdfUrl = body.PdfUrl,
            PreviewUrl = body.PreviewUrl,
            StlUrl = body.Stl,
            // A finding neither the model nor the clinician marked is left out unless asked for;
            // one the clinician rejected is a decision and stays.
            Findings = (body.Findings ?? []).Where(f => _report.IncludeNegativeFindings || f.Decision != FindingDecision.None).ToList(),
            Periodontal = _report.IncludePeriodontalStatus && body.Periodontal is { } perio ? perio : new(),
            RawJson = json,
        };
    }

    private static Func<HttpRequestMessage> Get(string url, string? accept = null) => () =>
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (accept is not null) req.Headers.TryAddWithoutValidation("Accept", accept);
        return req;
    };

    private static string Esc(string value) => Uri.EscapeDataString(value ?? "");

    /// <summary>Sends one API call and deserializes its answer; null for a 404 when asked.</summary>
    private async Task<T?> CallAsync<T>(string action, HttpMethod method, string path, object? body, CancellationToken ct,
        bool nullIfNotFound = false) where T : class
        => await ReadAsync(action, method, path, body, ct, nullIfNotFound) is { } json ? JsonSerializer.Deserialize<T>(json, J) : null;

    private async Task<string?> ReadAsync(string action, HttpMethod method, string path, object? body, CancellationToken ct,
        bool nullIfNotFound = false)
    {
        using var resp = await SendAsync(action, () => new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: J),
        }, ct, nullIfNotFound);
        return resp is null ? null : await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Sends a request with the current token; a 401 invalidates the token and the request is sent
    /// once more. Returns the successful response, or null for a 404 when <paramref name="nullIfNotFound"/>.
    /// </summary>
    private async Task<HttpResponseMessage?> SendAsync(string action, Func<HttpRequestMessage> build, CancellationToken ct,
        bool nullIfNotFound = false)
    {
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage resp;
            using (var req = build())
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetTokenAsync(ct));
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 1)
            {
                resp.Dispose();
                _log.LogInformation("Drarotec did not accept the token for '{Action}' — signing in again.", action);
                _tokens.Invalidate();
                continue;
            }
            if (nullIfNotFound && resp.StatusCode == HttpStatusCode.NotFound)
            {
                resp.Dispose();
                return null;
            }
            return await EnsureAsync(action, resp, ct);
        }
    }

    /// <summary>Returns a successful response; any other is read and thrown, a billing refusal as such.</summary>
    private static async Task<HttpResponseMessage> EnsureAsync(string action, HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return resp;
        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw DrarotecBillingException.TryParse(action, (int)resp.StatusCode, body)
                  ?? new HttpRequestException($"Drarotec '{action}' failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}",
                      null, resp.StatusCode);
        }
    }

    /// <summary>Writes a download to <paramref name="path"/>; a failure is logged, leaves no file and gives false.</summary>
    private async Task<bool> TrySaveAsync(string what, Func<Task<HttpResponseMessage>> fetch, string path, CancellationToken ct)
    {
        try
        {
            using var resp = await fetch();
            await using (var file = File.Create(path))
                await resp.Content.CopyToAsync(file, ct);
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("Drarotec download failed ({What}): {Error}", what, ex.Message);
            try { File.Delete(path); } catch { /* best effort */ }
            return false;
        }
    }

    /// <summary>A lookup that may fail: the failure is logged and gives null; only cancellation propagates.</summary>
    private async Task<T?> TryAsync<T>(string what, Func<Task<T?>> call, CancellationToken ct) where T : class
    {
        try { return await call(); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning("Could not read the Drarotec {What}: {Error}", what, ex.Message);
            return null;
        }
    }

    /// <summary>One string field of a patient or analysis record; null when blank, absent or unreadable.</summary>
    private Task<string?> TryReadFieldAsync(string collection, string? uid, string field, CancellationToken ct)
        => TryAsync(field, async () =>
        {
            if (string.IsNullOrWhiteSpace(uid)) return null;
            var json = await ReadAsync("read " + field, HttpMethod.Get, $"v2/{collection}/{Esc(uid)}", null, ct, nullIfNotFound: true);
            if (json is null) return null;
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }, ct);
}
