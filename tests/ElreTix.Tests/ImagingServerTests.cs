/*
 * Runs ImagingServerHost in-process against a MySQL-protocol database reached through the
 * ROMEXIS_DB_* variables and an image folder found above the test output. Tests drive it through
 * ImagingServerClient, RemoteImagingSource, raw HttpClient requests and SeatLeaseService. The
 * fixture picks a free port, builds settings holding both SQL queries and a path mapping, creates
 * a one-seat SeatRegistry, and waits until the server answers hello. Seat tests share that
 * registry and change its lease timeout through the fixture property. Several tests read the
 * access log the server writes under the fixture's folder, and Until polls for the effects of
 * background work.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ElreTix.Configuration;
using ElreTix.Integrations;
using ElreTix.Server;
using ElreTix.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ElreTix.Tests;

/// <summary>
/// The license and imaging server in-process on a loopback port, reading the Romexis stand-in
/// (stubs/romexis/romexis.sql in MariaDB, images made by stubs/romexis/make_images.py). The
/// connection comes from ROMEXIS_DB_HOST/PORT/USER/PASSWORD/NAME, by default what .ci/run sets up.
/// </summary>
public sealed class ImagingServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The server requires this value in X-Api-Key. Client uses it unless given another key or
    /// null.
    /// </summary>
    public const string Key = "test-server-key";
    public const string PatientQuery = """
        SELECT p.patient_id AS PatientId, p.first_name AS FirstName, p.last_name AS LastName,
               p.birth_date AS BirthDate, p.sex AS Sex,
               MAX(i.capture_date) AS LastImageDate, COUNT(i.image_id) AS ImageCount
        FROM patients p LEFT JOIN images i ON i.patient_id = p.patient_id
        WHERE @search = '' OR p.last_name LIKE CONCAT('%', @search, '%')
           OR p.first_name LIKE CONCAT('%', @search, '%') OR CAST(p.patient_id AS CHAR) = @search
        GROUP BY p.patient_id, p.first_name, p.last_name, p.birth_date, p.sex
        ORDER BY LastImageDate DESC, p.last_name
        LIMIT @limit
        """;
    /// <summary>
    /// Newest capture first, which is why the images test expects ids 102, 101, 103 in that order.
    /// </summary>
    public const string ImageQuery = """
        SELECT image_id AS ImageId, capture_date AS CaptureDate, capture_time AS CaptureTime,
               image_type AS ImageType, file_path AS FilePath
        FROM images WHERE patient_id = @patientId
        ORDER BY capture_date DESC, capture_time DESC
        """;

    /// <summary>
    /// DisposeAsync stops and disposes the host only if it was created.
    /// </summary>
    private ImagingServerHost? _host;
    public string Dir { get; } = Directory.CreateTempSubdirectory("elretix-server-").FullName;
    public string Url { get; private set; } = "";
    /// <summary>
    /// Resolved when the fixture is constructed. It throws if the folder cannot be found.
    /// </summary>
    public string Images { get; } = FindImages();
    public SeatRegistry Seats { get; private set; } = null!;
    /// <summary>The registry's lease timeout; a test sets it to zero to let a lease lapse.</summary>
    public TimeSpan LeaseTimeout { get; set; } = TimeSpan.FromMinutes(1);

    public async Task InitializeAsync()
    {
        // Listening on port 0 reveals a free port. The listener is stopped so the server can bind
        // that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // An unset or empty variable falls back to the given default.
        static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
        // The server logs into Dir/logs, where LogLines reads. The path mapping rewrites stored
        // file paths under the listed folder to the local images folder.
        var settings = new AppSettings
        {
            LogFolder = Path.Combine(Dir, "logs"),
            Server = new ServerSettings { Enabled = true, ListenUrl = Url, ApiKey = Key },
            Romexis = new RomexisSettings
            {
                Enabled = true, Provider = "MySql",
                Host = Env("ROMEXIS_DB_HOST", "127.0.0.1"), Port = int.Parse(Env("ROMEXIS_DB_PORT", "3306")),
                User = Env("ROMEXIS_DB_USER", "elretix"), Password = Env("ROMEXIS_DB_PASSWORD", "elretix"),
                Database = Env("ROMEXIS_DB_NAME", "romexis"),
                PatientQuery = PatientQuery, ImageQuery = ImageQuery,
                PathMappings = [new RomexisPathMapping { From = @"C:\RomexisData\Images", To = Images }],
            },
        };
        var opt = Options.Create(settings);
        // The seat count is the first argument: on Linux the licence gate grants no seat.
        Seats = new SeatRegistry(() => 1, () => LeaseTimeout, Path.Combine(Dir, "seats.json"), NullLogger.Instance);
        var romexis = new RomexisSource(opt, new DicomService(NullLogger<DicomService>.Instance, opt), NullLogger<RomexisSource>.Instance);
        _host = new ImagingServerHost(opt, Seats, NullLoggerFactory.Instance, NullLogger<ImagingServerHost>.Instance, romexis);
        await _host.StartAsync(CancellationToken.None);
        using var client = Client();
        // Hello is retried every 100 ms. Once i reaches 100 the filter no longer catches the
        // exception, so after 101 attempts the fixture fails.
        for (var i = 0; ; i++)
        {
            try { await client.HelloAsync(CancellationToken.None); return; }
            catch (ImagingServerException) when (i < 100) { await Task.Delay(100); }
        }
    }

    public async Task DisposeAsync()
    {
        if (_host is not null) { await _host.StopAsync(CancellationToken.None); _host.Dispose(); }
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Passing null builds a client that sends no key, which the refusal test uses.
    /// </summary>
    public ImagingServerClient Client(string? key = Key) => new(Url, key);

    /// <summary>Today's access log lines.</summary>
    public string[] LogLines()
    {
        var path = Path.Combine(Dir, "logs", $"access-{DateTime.Now:yyyy-MM-dd}.log");
        // FileShare.ReadWrite lets the read succeed while another handle has the file open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // Empty entries are dropped, so the trailing newline adds no empty line.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string FindImages()
    {
        // Walks up from the test output folder until it finds a folder containing
        // stubs/romexis/romexis.sql.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "romexis", "romexis.sql")))
                return Path.Combine(dir.FullName, "stubs", "romexis", "images");
        throw new DirectoryNotFoundException("stubs/romexis not found above the test folder.");
    }
}

/// <summary>State.Apply and SeatGate read and set LicenseGate.Current, as the gate tests do.</summary>
[Collection("LicenseGate")]
public sealed class ImagingServerTests(ImagingServerFixture f) : IClassFixture<ImagingServerFixture>
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Hello_and_config_for_a_workstation()
    {
        using var client = f.Client();
        var hello = await client.HelloAsync(Ct);
        Assert.True(hello.HasRomexis);
        // The count matches the registry's seat delegate in the fixture.
        Assert.Equal(1, hello.SeatsTotal);
        Assert.Equal(30, hello.HeartbeatSeconds);
        var json = await client.GetSharedConfigAsync(Ct);
        // The config hash is the first 16 uppercase hex characters (8 bytes) of the SHA-256 of the
        // UTF-8 config JSON.
        Assert.Equal(hello.ConfigHash, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("wrong-key")]
    public async Task Missing_or_wrong_api_key_is_refused(string? key)
    {
        using var client = f.Client(key);
        var ex = await Assert.ThrowsAsync<ImagingServerException>(() => client.HelloAsync(Ct));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        // Both a missing key and a wrong key give 401, with a message that names the setting to
        // check.
        Assert.Contains("App:Server:ApiKey", ex.Message);
    }

    [Theory]
    [InlineData("/elsewhere", null, HttpStatusCode.NotFound)]
    [InlineData("/api/v1/seats/acquire", "{}", HttpStatusCode.BadRequest)]
    [InlineData("/api/v1/seats/heartbeat", """{"leaseId":"unknown"}""", HttpStatusCode.NotFound)]
    [InlineData("/api/v1/seats/heartbeat", "not json", HttpStatusCode.NotFound)]
    public async Task Bad_requests_get_their_status(string path, string? body, HttpStatusCode expected)
    {
        using var http = new HttpClient();
        // Uses a raw HttpClient so the key is added by hand and statuses are read without client
        // exceptions. A request with no body is sent as GET, otherwise as POST.
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, f.Url + path);
        req.Headers.Add("X-Api-Key", ImagingServerFixture.Key);
        if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req);
        // Unknown path gives 404, an empty acquire body 400, and an unknown lease or an unparsable
        // heartbeat body 404.
        Assert.Equal(expected, res.StatusCode);
    }

    [Fact]
    public async Task Romexis_patients_and_images_through_the_server()
    {
        using var client = f.Client();
        // Follows the workstation path, going through RemoteImagingSource and the server rather
        // than reading the database directly.
        var source = new RemoteImagingSource(client, NullLogger<RemoteImagingSource>.Instance);

        var ana = Assert.Single(await source.SearchPatientsAsync("novak", Ct));
        Assert.Equal(("1", "Ana Novak", new DateOnly(1980, 4, 12), "F", 3), (ana.PatientId, ana.DisplayName, ana.BirthDate, ana.Sex, ana.ImageCount));
        Assert.Equal(new DateTime(2024, 3, 5), ana.LastImageDate);
        // A term padded with spaces still finds exactly one patient, and that patient has no birth
        // date.
        var marko = Assert.Single(await source.SearchPatientsAsync(" Marko ", Ct));
        Assert.Null(marko.BirthDate);
        // An empty term matches all three patients.
        Assert.Equal(3, (await source.SearchPatientsAsync("", Ct)).Count);

        var images = await source.GetImagesAsync("1", Ct);
        Assert.Equal(new[] { "102", "101", "103" }, images.Select(i => i.ImageId));
        var (photo, pano, missing) = (images[0], images[1], images[2]);
        // The capture date carries the capture time, and a DICOM file is both recognised as DICOM
        // and uploadable.
        Assert.Equal(("101.dcm", true, true, new DateTime(2024, 3, 5, 10, 15, 2)), (pano.SourcePath, pano.IsDicom, pano.Uploadable, pano.CaptureDate));
        Assert.Equal(("102.png", false, true, "PHOTO"), (photo.SourcePath, photo.IsDicom, photo.Uploadable, photo.ImageType));
        // The reported size equals the length of the local file.
        Assert.Equal(new FileInfo(Path.Combine(f.Images, "0001", "102.png")).Length, photo.Size);
        // The file for 103 is absent, so FileExists is false. Its capture date has no time part.
        Assert.Equal(("103.dcm", false, new DateTime(2023, 11, 20)), (missing.SourcePath, missing.FileExists, missing.CaptureDate));

        // An image the server names no file for is saved under its id.
        var paths = await source.FetchToLocalAsync("1", [pano, photo, photo with { SourcePath = null }], null, Ct);
        try
        {
            Assert.EndsWith("101.dcm", paths[0]);
            // The fetched bytes must equal the source file exactly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(f.Images, "0001", "101.dcm")), File.ReadAllBytes(paths[0]));
            Assert.EndsWith("102.png", paths[1]);
            Assert.EndsWith("102_102.bin", paths[2]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(paths[0])!, true); }

        // A listed image whose file is gone, and an id the patient does not have.
        foreach (var (image, error) in new[] { (missing, "not reachable"), (pano with { ImageId = "201" }, "not listed") })
        {
            // Both cases give 404, and the message tells a missing file apart from an id not
            // listed for that patient.
            var ex = await Assert.ThrowsAsync<ImagingServerException>(() => source.FetchToLocalAsync("1", [image], null, Ct));
            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            Assert.Contains(error, ex.Message);
        }

        // Each log line holds a fixed-width status ("OK  " or "FAIL"), then the action and its
        // details.
        var log = f.LogLines();
        Assert.Contains(log, l => l.Contains(" OK   patients.search ") && l.Contains("query=\"novak\" results=1"));
        Assert.Contains(log, l => l.Contains(" OK   images.list ") && l.Contains("patient=1 images=3"));
        Assert.Contains(log, l => l.Contains(" OK   image.fetch ") && l.Contains("image=101 bytes="));
        Assert.Contains(log, l => l.Contains(" FAIL image.fetch ") && l.Contains("image=103 file not reachable"));
    }

    [Fact]
    public async Task Seat_is_leased_kept_lost_retaken_and_released()
    {
        using var client = f.Client();
        var state = new RemoteStartup.State { ServerUrl = client.ServerUrl };
        // A copy of hello with a 1-second heartbeat, so the lease service beats quickly.
        state.Hello = (await client.HelloAsync(Ct)) with { HeartbeatSeconds = 1 };

        // Take the seat as RemoteStartup does; a second workstation is refused while it is held.
        var take = await client.AcquireSeatAsync(null, Ct);
        Assert.True(take.Granted);
        state.LeaseId = take.LeaseId;
        state.Apply(take);
        // A second client with its own workstation identity posts straight to the seat endpoints.
        using var other = new HttpClient { BaseAddress = new Uri(f.Url + "/api/v1/") };
        other.DefaultRequestHeaders.Add("X-Api-Key", ImagingServerFixture.Key);
        var ask = new SeatAcquireRequest("OTHER-PC", "OTHER-PC", "eva", "1.0.0", null);
        using (var refused = await other.PostAsJsonAsync("seats/acquire", ask, ServerProtocol.Json))
        {
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
            var body = await refused.Content.ReadFromJsonAsync<SeatResponse>(ServerProtocol.Json);
            // The refusal body reports not granted, one seat used and one holder.
            Assert.Equal((false, 1, 1), (body!.Granted, body.SeatsUsed, body.Holders.Length));
        }

        // The lease lapses and the other workstation takes the only seat.
        f.LeaseTimeout = TimeSpan.Zero;
        Assert.Equal(0, f.Seats.SeatsUsed);
        f.LeaseTimeout = TimeSpan.FromMinutes(1);
        using var granted = await other.PostAsJsonAsync("seats/acquire", ask, ServerProtocol.Json);
        var otherLease = (await granted.Content.ReadFromJsonAsync<SeatResponse>(ServerProtocol.Json))!.LeaseId!;

        // A fresh gate and lease service for the first workstation, whose state still holds the
        // lapsed lease id.
        var gate = new SeatGate();
        var lease = new SeatLeaseService(client, state, gate, NullLogger<SeatLeaseService>.Instance);
        // The service runs in the background, so Until waits for its effects.
        await lease.StartAsync(Ct);
        try
        {
            // Heartbeat 404, re-acquire refused: new analyses are refused.
            await Until(() => gate.BlockReason.Contains("in use"));
            Assert.False(gate.Licensed);

            // Once the seat is free the next beat takes it again, then heartbeats keep it.
            await other.PostAsJsonAsync("seats/release", new SeatLeaseRequest(otherLease), ServerProtocol.Json);
            await Until(() => gate.Licensed);
            var retaken = state.LeaseId;
            // Retaking the seat gives a new lease id, which the service stores in state.
            Assert.NotEqual(take.LeaseId, retaken);
            // Holders()[0] is the only holder. Its LastSeenUtc must advance, which shows that a
            // heartbeat arrived.
            var seen = f.Seats.Holders()[0].LastSeenUtc;
            await Until(() => f.Seats.Holders()[0].LastSeenUtc > seen);
            Assert.Equal(retaken, state.LeaseId);
        }
        finally { await lease.StopAsync(Ct); }
        // Stopping the service frees the seat.
        Assert.Equal(0, f.Seats.SeatsUsed);

        var log = f.LogLines();
        foreach (var action in new[] { " FAIL seat.refused ", " OK   seat.acquire ", " OK   seat.release " })
            Assert.Contains(log, l => l.Contains(action));
    }

    [Fact]
    public async Task Seat_counts_as_lost_when_the_server_stays_silent()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Same free-port trick as the fixture, but nothing binds afterwards, so requests to this
        // URL get no answer.
        var closed = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var client = new ImagingServerClient(closed, ImagingServerFixture.Key);
        // The lease id and hello are set directly, without contacting any server.
        var state = new RemoteStartup.State
        {
            ServerUrl = client.ServerUrl, LeaseId = "lease",
            Hello = new HelloResponse("p", "1", "srv", "ok", true, 1, 1, 1, 0, "", []),
        };
        var gate = new SeatGate();
        var lease = new SeatLeaseService(client, state, gate, NullLogger<SeatLeaseService>.Instance);
        await lease.StartAsync(Ct);
        // With no answer from the server, the gate's block reason must eventually report the
        // silence.
        try { await Until(() => gate.BlockReason.Contains("has not answered")); }
        finally { await lease.StopAsync(Ct); }
    }

    [Fact]
    public void Access_log_writes_one_line_per_record_and_drops_old_days()
    {
        var dir = Directory.CreateTempSubdirectory("elretix-access-").FullName;
        try
        {
            // The log file name for a day a given number of days back, using the local date.
            string Day(int daysAgo) => Path.Combine(dir, $"access-{DateTime.Now.AddDays(-daysAgo):yyyy-MM-dd}.log");
            File.WriteAllText(Day(91), "");
            File.WriteAllText(Day(90), "");
            // With 90 days kept, the 91-day-old file is removed and the 90-day-old one stays.
            using (var log = new AccessLog(dir, 90))
            {
                var who = new ClientIdentity("PC1", "ana", "127.0.0.1");
                // The CR and LF inside the detail become spaces, so the record stays on one line,
                // as asserted below.
                log.Record("patients.search", who, null, null, "query=\"x\r\n2099-01-01 OK forged\"", true);
                // No detail and false, so the line reads FAIL with patient and image fields.
                log.Record("image.fetch", who, "1", "101", null, false);
            }
            Assert.False(File.Exists(Day(91)));
            Assert.True(File.Exists(Day(90)));
            var lines = File.ReadAllLines(Day(0));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("OK   patients.search host=PC1 user=ana ip=127.0.0.1 query=\"x  2099-01-01 OK forged\"", lines[0]);
            Assert.EndsWith("FAIL image.fetch host=PC1 user=ana ip=127.0.0.1 patient=1 image=101", lines[1]);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Checks every 50 ms for up to 200 tries, about 10 s, and then fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 200, "condition not reached in 10 s");
            await Task.Delay(50);
        }
    }
}
