// Stands in for the Drarotec cloud analysis service: the account's state and the answers built from it.
using System.Globalization;

namespace DrarotecApi;

// Bodies as the client sends them and records as it reads them; JSON names are these in snake_case.
public sealed record TokenRequest(string? ClientHostId, string? Email, string? Password);
public sealed record PatientBody(string? PatientId, string? NamePart1, string? NamePart2, string? DateOfBirth, string? Gender);
public sealed record StudyBody(string? StudyType, string? StudyDate, string? StudyName);
public sealed record AnalysisBody(string? AnalysisType, string? Lang);
public sealed record UploadBody(string? StudyUid, string? SessionId, List<string>? Keys, List<KeyBody>? Updates);
public sealed record KeyBody(string Key);
public sealed record DetectionSearch(string? ImageUid);
public sealed record PatientDto(string Uid, string PatientId, string LastName, string FirstName, string? DateOfBirth, string Gender,
    string CreatedAt, string UpdatedAt, string WebpageUrl);
public sealed record StudyDto(string Uid, string StudyType, string StudyDate, string StudyName, string CreatedAt);
public sealed record AnalysisDto(string Uid, string AnalysisType, bool Complete, bool Started, string? Error, string CreatedAt,
    string PatientUid, string StudyUid, bool Verified, bool Signed, string? WebpageUrl, string? PdfUrl, string? PreviewUrl,
    string? Stl, List<FindingDto> Findings, Dictionary<int, string> Periodontal);
public sealed record FindingDto(int ToothNumber, int Code, bool ModelPositive, bool UserPositive, bool UserDecision, string TextComment);
public sealed record ImageRefDto(string Uid, string DownloadLink);
public sealed record UserDto(string Id, string Name, string FirstName, string LastName, string Email, string? Phone,
    string OrganizationId, string Organization);

/// <summary>The stand-in's one account, in memory: login, patients, studies, uploads, analyses and their files.</summary>
public sealed class Account(StandInOptions options)
{
    private sealed class Patient
    {
        public required string Uid, PatientId, LastName, FirstName, Gender, CreatedAt;
        public string? DateOfBirth;
        public string UpdatedAt = "";
    }

    private sealed class Study
    {
        public required string Uid, PatientUid, StudyType, StudyDate, StudyName, CreatedAt;
        public readonly List<StoredFile> Files = [];
    }

    private sealed class Upload
    {
        public required Study Study;
        public List<string> Keys = [];
        public readonly Dictionary<int, byte[]> Received = [];
        public int Notified;
    }

    private sealed class Analysis
    {
        public required string Uid, AnalysisType, Lang, CreatedAt;
        public required Study Study;
        public int Polls;
        public Analyzer.Result? Result;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, DateTime> _tokens = [];
    private readonly List<Patient> _patients = [];
    private readonly Dictionary<string, Study> _studies = [];
    private readonly Dictionary<string, Upload> _uploads = [];
    private readonly List<Analysis> _analyses = [];
    private readonly Dictionary<string, Analyzer.Blob> _blobs = [];
    private readonly Dictionary<string, (Analyzer.ImageDto Detections, string PngId)> _detections = [];

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static string Now() => DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    private static string NewUid() => Guid.NewGuid().ToString("N");
    private static string Origin(HttpRequest q) => $"{q.Scheme}://{q.Host}";
    private string Link(HttpRequest q, string blobId) => $"{Origin(q)}{options.BasePath.TrimEnd('/')}/v2/files/{blobId}";

    private string AddBlob(byte[] data, string contentType, string name)
    {
        var id = NewUid();
        _blobs[id] = new(data, contentType, name);
        return id;
    }

    public IResult Login(TokenRequest body)
    {
        if (!string.Equals(body.Email?.Trim(), options.Email, StringComparison.OrdinalIgnoreCase) || body.Password != options.Password)
            return Error(401, "wrong e-mail or password");
        lock (_lock)
        {
            var token = NewUid();
            _tokens[token] = DateTime.UtcNow.AddSeconds(options.TokenSeconds);
            return Results.Ok(new { token, expires_in = options.TokenSeconds });
        }
    }

    public bool Authorize(HttpContext c)
    {
        var auth = c.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : c.Request.Headers["x-api-key"].ToString();
        if (options.ApiKey.Length > 0 && token == options.ApiKey) return true;
        lock (_lock)
        {
            if (!_tokens.TryGetValue(token, out var expires)) return false;
            c.Items["email"] = options.Email;
            return expires > DateTime.UtcNow;
        }
    }

    /// <summary>The login's user; an organization API key has none.</summary>
    public IResult Me(HttpContext c)
    {
        if (c.Items["email"] is not string email) return Error(404, "an organization API key has no user");
        var local = email.Split('@')[0];
        var domain = email.Contains('@') ? email.Split('@')[1] : "example.com";
        var first = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(local.Split('.')[0]);
        var last = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(local.Contains('.') ? local.Split('.')[^1] : "");
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(email)))[..12];
        return Results.Ok(new UserDto(id, (first + " " + last).Trim(), first, last, email, null, domain, domain));
    }

    // ── Patients ────────────────────────────────────────────────────────────────────────────

    private PatientDto Dto(HttpRequest q, Patient p) => new(p.Uid, p.PatientId, p.LastName, p.FirstName, p.DateOfBirth, p.Gender,
        p.CreatedAt, p.UpdatedAt, $"{Origin(q)}/patients/{p.Uid}");

    public IResult CreatePatient(HttpRequest q, PatientBody b)
    {
        if (string.IsNullOrWhiteSpace(b.PatientId)) return Error(400, "patient_id is required");
        if (b.DateOfBirth is { Length: > 0 } d && !DateOnly.TryParseExact(d, "yyyy-MM-dd", out _)) return Error(400, "date_of_birth must be yyyy-MM-dd");
        lock (_lock)
        {
            var p = new Patient
            {
                Uid = NewUid(), PatientId = b.PatientId.Trim(), LastName = b.NamePart1 ?? "", FirstName = b.NamePart2 ?? "",
                DateOfBirth = b.DateOfBirth, Gender = b.Gender ?? "other", CreatedAt = Now(),
            };
            p.UpdatedAt = p.CreatedAt;
            _patients.Add(p);
            return Results.Created($"patients/{p.Uid}", Dto(q, p));
        }
    }

    /// <summary>Filters: name (part of either name), patient_id (part of it), date_of_birth (exact); paged by limit/offset.</summary>
    public IResult ListPatients(HttpRequest q)
    {
        string? Arg(string key) => q.Query[key].ToString() is { Length: > 0 } v ? v.Trim() : null;
        var (name, id, born) = (Arg("name"), Arg("patient_id"), Arg("date_of_birth"));
        lock (_lock)
            return Results.Ok(_patients
                .Where(p => name is null || p.LastName.Contains(name, StringComparison.OrdinalIgnoreCase) || p.FirstName.Contains(name, StringComparison.OrdinalIgnoreCase))
                .Where(p => id is null || p.PatientId.Contains(id, StringComparison.OrdinalIgnoreCase))
                .Where(p => born is null || p.DateOfBirth == born)
                .Skip(int.TryParse(Arg("offset"), out var o) ? o : 0).Take(int.TryParse(Arg("limit"), out var l) ? l : 100)
                .Select(p => Dto(q, p)).ToList());
    }

    public IResult GetPatient(HttpRequest q, string uid)
    {
        lock (_lock)
            return _patients.FirstOrDefault(p => p.Uid == uid) is { } p ? Results.Ok(Dto(q, p)) : Error(404, "no such patient");
    }

    public IResult UpdatePatient(HttpRequest q, string uid, PatientBody b)
    {
        lock (_lock)
        {
            if (_patients.FirstOrDefault(p => p.Uid == uid) is not { } p) return Error(404, "no such patient");
            p.LastName = b.NamePart1 ?? p.LastName;
            p.FirstName = b.NamePart2 ?? p.FirstName;
            p.DateOfBirth = b.DateOfBirth ?? p.DateOfBirth;
            p.Gender = b.Gender ?? p.Gender;
            p.UpdatedAt = Now();
            return Results.Ok(Dto(q, p));
        }
    }

    // ── Studies and uploads ─────────────────────────────────────────────────────────────────

    private static StudyDto Dto(Study s) => new(s.Uid, s.StudyType, s.StudyDate, s.StudyName, s.CreatedAt);

    public IResult CreateStudy(string patientUid, StudyBody b)
    {
        lock (_lock)
        {
            if (_patients.All(p => p.Uid != patientUid)) return Error(404, "no such patient");
            var s = new Study
            {
                Uid = NewUid(), PatientUid = patientUid, StudyType = b.StudyType ?? "", StudyDate = b.StudyDate ?? "",
                StudyName = b.StudyName ?? "", CreatedAt = Now(),
            };
            _studies[s.Uid] = s;
            return Results.Created($"studies/{s.Uid}", Dto(s));
        }
    }

    public IResult GetStudy(string uid)
    {
        lock (_lock)
            return _studies.TryGetValue(uid, out var s) ? Results.Ok(Dto(s)) : Error(404, "no such study");
    }

    /// <summary>The study's images: the uploaded files that decode as pictures, with a link to the original.</summary>
    public IResult ListImages(HttpRequest q, string uid)
    {
        lock (_lock)
            return _studies.TryGetValue(uid, out var s)
                ? Results.Ok(s.Files.Where(f => f.Png is not null).Select(f => new ImageRefDto(f.Uid, Link(q, f.OriginalId))).ToList())
                : Error(404, "no such study");
    }

    public IResult OpenUpload(UploadBody b)
    {
        lock (_lock)
        {
            if (b.StudyUid is null || !_studies.TryGetValue(b.StudyUid, out var s)) return Error(404, "no such study");
            var id = NewUid();
            _uploads[id] = new Upload { Study = s };
            return Results.Ok(new { session_id = id });
        }
    }

    /// <summary>One presigned PUT link per key.</summary>
    public IResult UploadUrls(HttpRequest q, UploadBody b)
    {
        lock (_lock)
        {
            if (b.SessionId is null || !_uploads.TryGetValue(b.SessionId, out var u)) return Error(404, "no such upload session");
            var first = u.Keys.Count;
            u.Keys.AddRange(b.Keys ?? []);
            var prefix = $"{Origin(q)}{options.BasePath.TrimEnd('/')}/v2/uploads/{b.SessionId}/";
            return Results.Ok(new { urls = u.Keys.Skip(first).Select((k, i) => (k, i)).ToDictionary(x => x.k, x => prefix + (first + x.i)) });
        }
    }

    public IResult Put(string session, int index, byte[] data)
    {
        lock (_lock)
        {
            if (!_uploads.TryGetValue(session, out var u) || index < 0 || index >= u.Keys.Count) return Error(404, "no such upload link");
            u.Received[index] = data;
            return Results.Ok();
        }
    }

    public IResult Progress(UploadBody b)
    {
        lock (_lock)
        {
            if (b.SessionId is null || !_uploads.TryGetValue(b.SessionId, out var u)) return Error(404, "no such upload session");
            var missing = (b.Updates ?? []).Where(x => u.Keys.IndexOf(x.Key) is var i && (i < 0 || !u.Received.ContainsKey(i))).Select(x => x.Key).ToList();
            if (missing.Count > 0) return Error(409, "not uploaded: " + string.Join(", ", missing));
            u.Notified += b.Updates?.Count ?? 0;
            return Results.Ok(new { uploaded = u.Received.Count, notified = u.Notified, total = u.Keys.Count });
        }
    }

    /// <summary>Every requested key must have arrived; the files then join the study.</summary>
    public IResult CloseUpload(UploadBody b)
    {
        lock (_lock)
        {
            if (b.SessionId is null || !_uploads.Remove(b.SessionId, out var u)) return Error(404, "no such upload session");
            if (u.Received.Count < u.Keys.Count) return Error(409, $"{u.Keys.Count - u.Received.Count} file(s) not uploaded");
            foreach (var (key, i) in u.Keys.Select((k, i) => (k, i)))
            {
                var name = key[(key.LastIndexOf('/') + 1)..];
                var file = Analyzer.Store(name, u.Received[i]);
                file.OriginalId = AddBlob(file.Data, "application/octet-stream", name);
                if (file.Png is not null) file.PngId = AddBlob(file.Png, "image/png", Path.ChangeExtension(name, ".png"));
                u.Study.Files.Add(file);
            }
            return Results.Ok(new { files = u.Study.Files.Count });
        }
    }

    public IResult Download(string id)
    {
        lock (_lock)
            return _blobs.TryGetValue(id, out var b) ? Results.File(b.Data, b.ContentType, b.Name) : Error(404, "no such file");
    }

    // ── Analyses ────────────────────────────────────────────────────────────────────────────

    /// <summary>Past the account's number of analyses the request is refused for billing, as Drarotec does.</summary>
    public IResult RequestAnalysis(HttpRequest q, string studyUid, AnalysisBody b)
    {
        lock (_lock)
        {
            if (!_studies.TryGetValue(studyUid, out var s)) return Error(404, "no such study");
            if (s.Files.Count == 0) return Error(409, "the study has no files");
            if (_analyses.Count >= options.Analyses)
                return Results.Json(new { error = new { @for = "billing", reason = $"no analyses left on the subscription ({_analyses.Count} of {options.Analyses} used)" } },
                    statusCode: 402);
            var a = new Analysis { Uid = NewUid(), AnalysisType = b.AnalysisType ?? "GP_2D", Lang = b.Lang ?? "en", CreatedAt = Now(), Study = s };
            _analyses.Add(a);
            return Results.Created($"analyses/{a.Uid}", Dto(q, a));
        }
    }

    private AnalysisDto Dto(HttpRequest q, Analysis a)
    {
        var r = a.Result;
        string? Url(string? id) => id is null ? null : Link(q, id);
        return new(a.Uid, a.AnalysisType, r is not null, a.Polls >= 2, null, a.CreatedAt, a.Study.PatientUid, a.Study.Uid, false, false,
            r is null ? null : $"{Origin(q)}/patients/{a.Study.PatientUid}/analyses/{a.Uid}", Url(r?.PdfId), Url(r?.PreviewId), Url(r?.StlId),
            r?.Findings ?? [], r?.Periodontal ?? []);
    }

    /// <summary>Each read of an analysis moves it on: queued, started, then complete on the third.</summary>
    public IResult Poll(HttpRequest q, string uid)
    {
        lock (_lock)
        {
            if (_analyses.FirstOrDefault(x => x.Uid == uid) is not { } a) return Error(404, "no such analysis");
            if (++a.Polls >= 3 && a.Result is null) Complete(a);
            return Results.Ok(Dto(q, a));
        }
    }

    private void Complete(Analysis a)
    {
        var p = _patients.First(x => x.Uid == a.Study.PatientUid);
        var r = a.Result = Analyzer.Analyse(a.Uid, a.AnalysisType, a.Study.Files, $"{p.PatientId}|{p.LastName}|{p.FirstName}");
        foreach (var (file, det) in r.Detections) _detections[file.Uid] = (det, file.PngId!);
        if (r.Preview is not null) r.PreviewId = AddBlob(r.Preview, "image/png", $"preview-{a.Uid}.png");
        r.PdfId = AddBlob(Analyzer.Pdf(
        [
            "Drarotec analysis report (stand-in)",
            $"Patient: {p.LastName}, {p.FirstName} ({p.PatientId})" + (p.DateOfBirth is null ? "" : ", born " + p.DateOfBirth),
            $"Study {a.Study.Uid} ({a.Study.StudyType}, {a.Study.StudyDate}), {a.Study.Files.Count} file(s)",
            $"Analysis {a.Uid} ({a.AnalysisType}), {r.Findings.Count(f => f.ModelPositive)} positive finding(s)",
            "",
            .. r.Findings.Take(40).Select(f => $"Tooth {f.ToothNumber}: condition {f.Code} {(f.ModelPositive ? "found" : "not found")} - {f.TextComment}"),
        ]), "application/pdf", $"report-{a.Uid}.pdf");
        if (a.AnalysisType.Equals("STL", StringComparison.OrdinalIgnoreCase) && a.Study.Files.Any(f => f.Name.EndsWith(".stl", StringComparison.OrdinalIgnoreCase)))
            r.StlId = AddBlob(Analyzer.Zip(a.Study.Files.Where(f => f.Name.EndsWith(".stl", StringComparison.OrdinalIgnoreCase)).Select(f => (f.Name, f.Data))),
                "application/zip", $"stl-{a.Uid}.zip");
    }

    /// <summary>Newest first, paged by limit/offset; for one patient when <paramref name="patientUid"/> is given.</summary>
    public IResult ListAnalyses(HttpRequest q, string? patientUid)
    {
        int Arg(string key, int fallback) => int.TryParse(q.Query[key], out var v) ? v : fallback;
        lock (_lock)
            return Results.Ok(Enumerable.Reverse(_analyses).Where(a => patientUid is null || a.Study.PatientUid == patientUid)
                .Skip(Arg("offset", 0)).Take(Arg("limit", 100)).Select(a => Dto(q, a)).ToList());
    }

    public IResult Artifact(string uid, Func<Analyzer.Result, string?> pick)
    {
        lock (_lock)
        {
            if (_analyses.FirstOrDefault(x => x.Uid == uid) is not { } a) return Error(404, "no such analysis");
            if (a.Result is null) return Error(409, "the analysis is not complete");
            return pick(a.Result) is { } id && _blobs.TryGetValue(id, out var b) ? Results.File(b.Data, b.ContentType, b.Name) : Error(404, "this analysis has no such file");
        }
    }

    public IResult Detections(HttpRequest q, DetectionSearch b)
    {
        lock (_lock)
            return b.ImageUid is not null && _detections.TryGetValue(b.ImageUid, out var d)
                ? Results.Ok(d.Detections with { ImageUrl = Link(q, d.PngId) })
                : Error(404, "no detections for this image");
    }
}
