/*
 * Runs the partner API host in-process on a loopback port through StandIn.Build and drives it with
 * the real IDrarotecApiClient, built from a fresh service provider for each test. The fixture
 * starts one shared host, uploads a two-image study and waits for its analysis, so the read-only
 * tests reuse that study and analysis uid. Tests that need a different token lifetime or analysis
 * count start their own host through StartAsync. Client can record each request's status, method
 * and path through Recorder. UploadAsync writes synthetic PNGs, then looks up or creates the
 * patient, creates the study and uploads the files, in that order.
 */
using System.Net;
using System.Text.Json;
using DrarotecApi;
using ElreTix.Configuration;
using ElreTix.Models;
using ElreTix.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace ElreTix.Tests;

/// <summary>
/// The Drarotec stand-in (stubs/DrarotecApi) in-process on a loopback port, with one study
/// uploaded and analysed through the client, for the tests that read it back.
/// </summary>
public sealed class DrarotecApiFixture : IAsyncLifetime
{
    /// <summary>
    /// The shared host is started with this key, and the sign-in theory expects it to be the only
    /// API key accepted.
    /// </summary>
    public const string ApiKey = "org-key-for-tests";
    public WebApplication App { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Created when the fixture is constructed, so the folder exists before InitializeAsync writes
    /// PNGs into it. DisposeAsync deletes it with its contents.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("elretix-api-").FullName;
    public DrarotecApiTests.Uploaded Study { get; private set; } = null!;
    public string AnalysisUid { get; private set; } = "";

    /// <summary>
    /// The order matters. The host must listen before a client can be built, and the study must
    /// exist before analysis is requested. Waiting here leaves a complete analysis that tests can
    /// fetch without polling.
    /// </summary>
    public async Task InitializeAsync()
    {
        (App, BaseUrl) = await DrarotecApiTests.StartAsync("--api-key", ApiKey);
        var (api, services) = DrarotecApiTests.Client(BaseUrl);
        // Disposing the provider ends this client. The uids it returned stay usable because they
        // refer to data held by the host.
        using (services)
        {
            // Two images of 1500x700 and 900x700. The image test expects exactly these sizes in
            // this order.
            Study = await DrarotecApiTests.UploadAsync(api, Dir, "ELX-1001", (1500, 700), (900, 700));
            AnalysisUid = await api.RequestAnalysisAsync(Study.StudyUid, Study.Job, default);
            await api.WaitForAnalysisAsync(AnalysisUid, default);
        }
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before its upload folder is deleted.
        await App.DisposeAsync();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>
/// xUnit builds one fixture for this class and passes it to each test. Tests share its host and
/// study but build their own clients.
/// </summary>
public sealed class DrarotecApiTests(DrarotecApiFixture f) : IClassFixture<DrarotecApiFixture>
{
    /// <summary>
    /// The host is started with these credentials in StartAsync, and Client stores them for email
    /// and password sign-in.
    /// </summary>
    public const string Email = "dentist@example.com", Password = "s3cret pass";

    /// <summary>
    /// Carries the host's patient and study uids together with the job, because
    /// RequestAnalysisAsync needs the job again.
    /// </summary>
    public sealed record Uploaded(string PatientUid, string StudyUid, StudyJob Job);

    /// <summary>
    /// Extra options are appended after the defaults, for example "--token-seconds", "1" or
    /// "--analyses", "1".
    /// </summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(params string[] options)
    {
        // Port 0 lets the OS pick a free port. app.Urls holds the bound address only once
        // StartAsync has completed, so it is read after the await.
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--email", Email, "--password", Password, .. options]);
        await app.StartAsync();
        // The recorded calls in RefusedToken_IsRenewedOnce show full paths under this prefix, such
        // as /partner-api/v2/analyses.
        return (app, app.Urls.First() + "/partner-api");
    }

    /// <summary>
    /// The client as Program.cs registers it. The credential store is DPAPI (Windows-only), so what
    /// --setup would store is put into DrarotecCredentials directly.
    /// </summary>
    public static (IDrarotecApiClient Api, ServiceProvider Services) Client(string baseUrl, Action<AppSettings>? configure = null,
        string? password = Password, string? apiKey = null, List<string>? calls = null)
    {
        var settings = new AppSettings();
        settings.Drarotec.BaseUrl = baseUrl;
        settings.Drarotec.PollIntervalSeconds = 0;
        // A null apiKey selects email and password sign-in. Any other value selects key sign-in,
        // even a wrong key.
        settings.Drarotec.AuthMode = apiKey is null ? "EmailPassword" : "ApiKey";
        // configure runs after the defaults, so a test can override any value set above.
        configure?.Invoke(settings);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Options.Create(settings));
        services.AddSingleton<DicomService>();
        services.AddSingleton<DrarotecCredentials>();
        services.AddSingleton<TokenStore>();
        // Adds the standard resilience pipeline to the typed client, so one client call may send a
        // request more than once.
        services.AddHttpClient<IDrarotecApiClient, DrarotecApiClient>().AddStandardResilienceHandler();
        // The recorder is added only when a list is passed. It goes into every HttpClient's
        // handler chain.
        if (calls is not null) services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new Recorder(calls)));
        var provider = services.BuildServiceProvider();
        var creds = provider.GetRequiredService<DrarotecCredentials>();
        // Only one credential set is filled for each mode: key mode blanks Email and Password, and
        // password mode blanks ApiToken. A null password argument is stored as null.
        foreach (var (name, value) in new[] { ("Email", apiKey is null ? Email : ""), ("Password", apiKey is null ? password : ""), ("ApiToken", apiKey ?? "") })
            typeof(DrarotecCredentials).GetProperty(name)!.SetValue(creds, value);
        // The caller owns the returned provider and must dispose it, which also ends the client
        // resolved from it.
        return (provider.GetRequiredService<IDrarotecApiClient>(), provider);
    }

    /// <summary>Writes greyscale PNGs of the given sizes and sends them as one panoramic study of a new patient.</summary>
    public static async Task<Uploaded> UploadAsync(IDrarotecApiClient api, string dir, string patientId, params (int W, int H)[] sizes)
    {
        // The index i becomes both the file-name suffix and a pixel offset, so two images of the
        // same size still differ.
        var files = sizes.Select((s, i) =>
        {
            var path = Path.Combine(dir, $"{patientId}-{i}.png");
            using var image = new Image<L8>(s.W, s.H);
            for (var y = 0; y < s.H; y++)
                for (var x = 0; x < s.W; x++)
                    image[x, y] = new L8((byte)(x * y + i));
            image.SaveAsPng(path);
            return new FileInfo(path);
        }).ToList();
        var patient = new PatientInfo { ExternalId = patientId, FirstName = "Ana", LastName = "Novak", Sex = "F", BirthDate = new DateOnly(1980, 2, 3) };
        // The study instance uid is built from the patient id, so each patient id gets a distinct
        // study. The round-trip test reads the modality and study date back.
        var job = new StudyJob { StudyInstanceUid = "1.2.840." + patientId, Patient = patient, Modality = "PX", Files = files, StudyDate = new DateOnly(2024, 5, 6) };
        // This call comes first because the study is created under the patient uid it returns.
        var patientUid = await api.GetOrCreatePatientAsync(patient, default);
        var studyUid = await api.CreateStudyAsync(patientUid, job, default);
        await api.UploadStudyFilesAsync(patientUid, studyUid, files, default);
        return new Uploaded(patientUid, studyUid, job);
    }

    /// <summary>Notes each request the way "200 GET /path" after any retries.</summary>
    private sealed class Recorder(List<string> calls) : DelegatingHandler
    {
        /// <summary>
        /// The entry is written after the response arrives, so its status code is known. The lock
        /// is needed because responses can complete on different threads.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Only the path is kept, without the query string. For example: "401 GET
            // /partner-api/v2/analyses".
            lock (calls) calls.Add($"{(int)response.StatusCode} {request.Method} {request.RequestUri!.AbsolutePath}");
            return response;
        }
    }

    [Fact]
    public async Task Study_IsUploadedAnalysedAndItsReportPreviewAndPdfRead()
    {
        var calls = new List<string>();
        // With this setting and three uploaded files, the test expects two progress reports among
        // the recorded calls.
        var (api, services) = Client(f.BaseUrl, s => s.Drarotec.ProgressNotifyEveryFiles = 2, calls: calls);
        // The discard ties the provider's disposal to the end of the test method.
        using var _ = services;
        var dir = Directory.CreateTempSubdirectory("elretix-study-").FullName;
        try
        {
            var up = await UploadAsync(api, dir, "ELX-2002", (1200, 500), (640, 480), (300, 400));
            // The same patient id finds the patient again instead of making a second one.
            Assert.Equal(up.PatientUid, await api.GetOrCreatePatientAsync(up.Job.Patient, default));
            // Progress calls are counted from the recorder because the upload call returns nothing
            // about them.
            Assert.Equal(2, calls.Count(c => c.EndsWith("/v2/uploads/progress")));

            var analysisUid = await api.RequestAnalysisAsync(up.StudyUid, up.Job, default);
            var report = await api.WaitForAnalysisAsync(analysisUid, default);
            Assert.Equal((analysisUid, up.StudyUid, up.PatientUid, "GP_2D"), (report.AnalysisUid, report.StudyUid, report.PatientUid, report.AnalysisType));
            Assert.NotEmpty(report.Findings);
            // The patient URL derived from the report's web page URL must be a prefix of that URL
            // and must end with the patient uid.
            Assert.StartsWith(DrarotecWebLink.PatientUrlFromAnalysisUrl(report.WebpageUrl)!, report.WebpageUrl);
            Assert.EndsWith("/patients/" + up.PatientUid, DrarotecWebLink.PatientUrlFromAnalysisUrl(report.WebpageUrl));
            var study = await api.TryGetStudyAsync(up.StudyUid, default);
            Assert.Equal(("PX", new DateOnly(2024, 5, 6)), (study!.ModalityLabel, study.Date!.Value));

            var preview = Path.Combine(dir, "preview.png");
            // The preview must come back at the size of the first uploaded image, 1200x500.
            Assert.True(await api.TryDownloadFileAsync(report.PreviewUrl, preview, default, "image/png"));
            // Identify reads the image dimensions from the file header without decoding the
            // pixels.
            var info = Image.Identify(preview);
            Assert.Equal((1200, 500), (info.Width, info.Height));
            var pdf = Path.Combine(dir, "report.pdf");
            Assert.True(await api.TryDownloadReportPdfAsync(analysisUid, pdf, default));
            // The PDF is read as text, so the patient line must appear uncompressed in the file.
            Assert.Contains("Patient: Novak, Ana", File.ReadAllText(pdf));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public async Task StudyImages_CarryDetectionsInsideTheirOwnPixelSize()
    {
        // Uses the fixture's study instead of uploading, so the two image sizes are known in
        // advance.
        var (api, services) = Client(f.BaseUrl);
        using var _ = services;
        var images = await api.ListStudyImagesAsync(f.Study.StudyUid, default);
        Assert.Equal(2, images.Count);
        var sizes = new List<PixelSize>();
        foreach (var image in images)
        {
            var size = await api.TryProbeImageSizeAsync(image.DownloadLink, default);
            var det = await api.TryGetImageDetectionsAsync(image.Uid, default);
            Assert.True(det!.HasAnyMask);
            var (w, h) = det.Extent();
            // Each detection extent must lie between 1 and the probed width or height of its own
            // image.
            Assert.InRange(w, 1, size!.Value.Width);
            Assert.InRange(h, 1, size.Value.Height);
            sizes.Add(size.Value);
        }
        Assert.Equal(new[] { new PixelSize(1500, 700), new PixelSize(900, 700) }, sizes);
        // An unknown image uid gives null rather than an exception.
        Assert.Null(await api.TryGetImageDetectionsAsync("no-such-image", default));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task Report_KeepsNegativeFindingsAndPeriodontalValuesOnlyWhenAsked(bool negatives, bool periodontal)
    {
        // The tuple assignment sets both report options from the theory data.
        var (api, services) = Client(f.BaseUrl, s => (s.Report.IncludeNegativeFindings, s.Report.IncludePeriodontalStatus) = (negatives, periodontal));
        using var _ = services;
        var report = (await api.FetchCompletedAnalysisAsync(f.AnalysisUid, default))!;
        var raw = JsonDocument.Parse(report.RawJson).RootElement;
        var all = raw.GetProperty("findings").EnumerateArray().ToList();
        // Makes sure the raw data holds at least one negative finding. Without one, the false case
        // could not tell filtering apart from there being nothing to filter.
        Assert.Contains(all, x => !x.GetProperty("model_positive").GetBoolean());
        // For example, with 5 raw findings of which 3 are model_positive, negatives=false expects
        // 3 and negatives=true expects 5.
        Assert.Equal(negatives ? all.Count : all.Count(x => x.GetProperty("model_positive").GetBoolean()), report.Findings.Count);
        // Periodontal entries are counted as the properties of the raw "periodontal" object, and
        // zero are expected when excluded.
        Assert.Equal(periodontal ? raw.GetProperty("periodontal").EnumerateObject().Count() : 0, report.Periodontal.Count);
    }

    [Fact]
    public async Task Analyses_AreListedNewestFirstInPages()
    {
        var (api, services) = Client(f.BaseUrl);
        using var _ = services;
        // Both analyses are requested after the fixture's, so they are the two newest in the
        // shared host. xUnit runs this class's tests one at a time, so no other test adds analyses
        // meanwhile.
        var older = await api.RequestAnalysisAsync(f.Study.StudyUid, f.Study.Job, default);
        var newer = await api.RequestAnalysisAsync(f.Study.StudyUid, f.Study.Job, default);
        // The arguments are page size and offset: the first page covers items 0 and 1, the second
        // covers items 2 and 3.
        var first = await api.ListAnalysesAsync(2, 0, default);
        var second = await api.ListAnalysesAsync(2, 2, default);
        Assert.Equal(new[] { newer, older }, first.Select(a => a.Uid));
        Assert.Equal("Queued", first[0].StatusText);
        Assert.DoesNotContain(second, a => a.Uid == newer || a.Uid == older);
        // The fixture waited for its analysis, so that analysis is listed as Complete for its
        // patient.
        Assert.Contains(await api.ListAnalysesForPatientAsync(f.Study.PatientUid, default), a => a.Uid == f.AnalysisUid && a.StatusText == "Complete");
        // Only a complete analysis has a report to recreate.
        Assert.Null(await api.FetchCompletedAnalysisAsync(newer, default));
        // An unknown uid also gives null, rather than an exception.
        Assert.Null(await api.FetchCompletedAnalysisAsync("no-such-analysis", default));
    }

    [Fact]
    public async Task Patients_AreFoundByExactNameIdAndBirthDate_AndUpdated()
    {
        var (api, services) = Client(f.BaseUrl, s => s.Drarotec.RequireBirthDate = false);
        using var _ = services;
        var born = new DateOnly(1975, 9, 30);
        // The two external ids share a prefix and the two first names share "Ana". Only exact
        // matching tells them apart.
        var ana = await api.CreatePatientAsync(new PatientInfo { ExternalId = "ELX-31", FirstName = "Ana", LastName = "Kralj", BirthDate = born, Sex = "F" }, default);
        await api.CreatePatientAsync(new PatientInfo { ExternalId = "ELX-310", FirstName = "Anamarija", LastName = "Kralj", BirthDate = born }, default);

        // Matching ignores case ("ana", "KRALJ") but still leaves out the longer first name.
        Assert.Equal(new[] { ana }, (await api.SearchPatientsAsync("ana", "KRALJ", born, null, default)).Select(p => p.Uid));
        Assert.Equal(new[] { ana }, (await api.SearchPatientsAsync(null, null, null, "ELX-31", default)).Select(p => p.Uid));
        // A birth date one day off finds no patient.
        Assert.Empty(await api.SearchPatientsAsync("Ana", "Kralj", new DateOnly(1975, 9, 29), null, default));
        // Two pages of size 1, at offsets 0 and 1, must together hold both patients with that last
        // name.
        Assert.Equal(2, (await api.ListPatientsAsync("kralj", null, null, 1, 0, default)).Concat(await api.ListPatientsAsync("kralj", null, null, 1, 1, default)).DistinctBy(p => p.Uid).Count());

        // The null arguments leave those fields as stored, so only the first name changes. The
        // stored sex "F" is returned as "female".
        var updated = await api.UpdatePatientAsync(ana, null, "Ana Marija", null, null, default);
        Assert.Equal(("Ana Marija", "Kralj", "1975-09-30", "female"), (updated.FirstName, updated.LastName, updated.DateOfBirth, updated.Gender));
        Assert.Equal("Ana Marija", (await api.TryGetPatientAsync(ana, default))!.FirstName);
    }

    [Fact]
    public async Task NewPatient_FollowsRequireBirthDateAndAutoGeneratePatientId()
    {
        var nameless = new PatientInfo { FirstName = "Iztok", LastName = "Zupan" };
        var (strict, s1) = Client(f.BaseUrl);
        var (generating, s2) = Client(f.BaseUrl, s => s.Drarotec.RequireBirthDate = false);
        // The three clients differ only in RequireBirthDate and AutoGeneratePatientId.
        var (plain, s3) = Client(f.BaseUrl, s => (s.Drarotec.RequireBirthDate, s.Drarotec.AutoGeneratePatientId) = (false, false));
        using var _ = s1; using var __ = s2; using var ___ = s3;

        // The strict client refuses a patient without a birth date by throwing
        // InvalidOperationException, not an HTTP error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => strict.CreatePatientAsync(nameless, default));
        var uid = await generating.CreatePatientAsync(nameless, default);
        // A patient created without an external id gets a generated id of exactly 17 digits.
        Assert.Matches("^[0-9]{17}$", (await generating.TryGetPatientAsync(uid, default))!.PatientId);
        // With both settings off, the host answers the request with 400.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => plain.CreatePatientAsync(nameless, default));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Theory]
    [InlineData("EmailPassword", "wrong password", false)]
    [InlineData("ApiKey", "wrong-key", false)]
    [InlineData("ApiKey", DrarotecApiFixture.ApiKey, true)]
    public async Task SignIn_TakesOnlyTheAccountsPasswordOrKey(string mode, string secret, bool accepted)
    {
        // The secret goes into the slot for its mode. The other slot gets the defaults that Client
        // sets for that mode.
        var (api, services) = mode == "ApiKey" ? Client(f.BaseUrl, apiKey: secret) : Client(f.BaseUrl, password: secret);
        using var _ = services;
        // Signs in and then makes a protected request, so a rejected credential surfaces at one of
        // the two calls.
        async Task Call()
        {
            await api.EnsureAuthenticatedAsync(default);
            await api.ListAnalysesAsync(5, 0, default);
        }
        if (accepted) await Call();
        else Assert.Contains("401", (await Assert.ThrowsAnyAsync<HttpRequestException>(Call)).Message);
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public async Task RefusedToken_IsRenewedOnce(string tokenSeconds, bool renewalWorks)
    {
        // With "1", the first token stops working after the 1.2 s wait below. With "0", the calls
        // show that even a renewed token is refused.
        var (app, baseUrl) = await StartAsync("--token-seconds", tokenSeconds);
        await using var __ = app;
        var calls = new List<string>();
        // A separate host and recorder, so the recorded calls contain only this test's requests.
        var (api, services) = Client(baseUrl, calls: calls);
        using var _ = services;
        if (renewalWorks)
        {
            await api.ListAnalysesAsync(5, 0, default);
            await Task.Delay(1200);   // the first token lapses
            await api.ListAnalysesAsync(5, 0, default);
            // Sign in and succeed; after the wait get a 401; then one renewed sign-in, and the
            // retried request succeeds.
            Assert.Equal(new[] { "200 POST /partner-api/v2/auth/token", "200 GET /partner-api/v2/analyses", "401 GET /partner-api/v2/analyses",
                "200 POST /partner-api/v2/auth/token", "200 GET /partner-api/v2/analyses" }, calls);
        }
        else
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.ListAnalysesAsync(5, 0, default));
            Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
            // Exactly two token requests, the first sign-in and one renewal. After that, the 401
            // is thrown instead of being retried again.
            Assert.Equal(2, calls.Count(c => c.EndsWith("/v2/auth/token")));
        }
    }

    [Fact]
    public async Task AnalysisPastTheAccountsCount_IsABillingRefusal()
    {
        // This host allows the account a single analysis.
        var (app, baseUrl) = await StartAsync("--analyses", "1");
        await using var __ = app;
        var (api, services) = Client(baseUrl);
        using var _ = services;
        var dir = Directory.CreateTempSubdirectory("elretix-billing-").FullName;
        try
        {
            var up = await UploadAsync(api, dir, "ELX-3003", (400, 300));
            await api.RequestAnalysisAsync(up.StudyUid, up.Job, default);
            // The second request goes past that count and throws a billing exception carrying the
            // 402 status and a reason.
            var refusal = await Assert.ThrowsAsync<DrarotecBillingException>(() => api.RequestAnalysisAsync(up.StudyUid, up.Job, default));
            Assert.Equal(HttpStatusCode.PaymentRequired, refusal.StatusCode);
            Assert.Contains("no analyses left", refusal.Reason);
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
