/*
 * Runs a small HTTP server inside a background service. It hands out shared seat leases, selected
 * settings sections with a revision hash, and its own cached installer. When a Romexis source is
 * supplied, it also lists patients and images and streams image files. ExecuteAsync refuses to
 * start without an API key, then builds a Kestrel app and installs a gate middleware that checks
 * every request's path and key. It then maps the endpoints and keeps the app running until the
 * stopping token fires. Seat endpoints delegate to the shared SeatRegistry, image endpoints go
 * through a per-patient list cache, and the imaging, installer and seat acquire/release endpoints
 * write to the access log, which is disposed on shutdown.
 */
namespace ElreTix.Server;

using ElreTix.Configuration;
using ElreTix.Integrations;
using ElreTix.Licensing;
using ElreTix.Services;
using ElreTix.Services.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The license server, hosted inside the Windows service: one HTTPS-less (LAN) port that hands out
/// shared seat leases and shared configuration, and — when Romexis is enabled on this machine —
/// also runs the imaging server, so the Romexis database, its images and their directories can be
/// local to the server.
///
/// A workstation asks here for a seat and for the App: sections configured under
/// App:Server:SharedSections. Images are served in their original formats (as listed, nothing
/// converted).
/// </summary>
public sealed class ImagingServerHost : BackgroundService
{
    /// <summary>
    /// Settings snapshot read once from IOptions in the constructor; ExecuteAsync, Hello,
    /// SharedConfig and ImagesOf's callers all read from it.
    /// </summary>
    private readonly AppSettings _cfg;
    /// <summary>
    /// Null means license-only mode: every imaging endpoint checks this first and answers 503
    /// through NoRomexis.
    /// </summary>
    private readonly RomexisSource? _source;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ImagingServerHost> _log;
    private readonly SeatRegistry _seats;
    private readonly AccessLog _access;
    /// <summary>
    /// Per-patient image lists keyed by the patient id exactly as it appears in the URL, with the
    /// UTC fetch time; ImagesOf reuses entries younger than two minutes.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Fetched, List<ImagingImageRow> Rows)> _imageCache = new();

    public ImagingServerHost(IOptions<AppSettings> opt, SeatRegistry seats, ILoggerFactory loggerFactory, ILogger<ImagingServerHost> log, RomexisSource? source = null)
    {
        _cfg = opt.Value;
        _source = source;
        _seats = seats;
        _loggerFactory = loggerFactory;
        _log = log;
        // The access log goes to the expanded LogFolder, or to a relative "Logs" folder when that
        // expands to null or empty.
        var logFolder = FolderAccess.Expand(_cfg.LogFolder);
        _access = new AccessLog(!string.IsNullOrEmpty(logFolder) ? logFolder : "Logs", _cfg.Server.AccessLogRetentionDays);
    }

    /// <summary>Where this install's service-side seat store lives.</summary>
    public static string SeatStorePath => Path.Combine(AppIdentity.ProgramDataFolder, "seats.json");

    /// <summary>
    /// Order matters: the key check, app build, gate middleware and endpoint mapping all happen
    /// before StartAsync, and the finally block stops and disposes everything once the token is
    /// cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var s = _cfg.Server;
        // Without a key the method returns before any port is opened, so no endpoint is ever
        // reachable.
        if (string.IsNullOrWhiteSpace(s.ApiKey))
        {
            _log.LogError("License server NOT started: App:Server:ApiKey is empty. Set a long random key (the workstations send the same key as App:License:ServerApiKey).");
            return;
        }
        // Only logs the role; a non-Local Romexis mode is warned about but not changed, since the
        // source is used as given.
        if (_source is null)
            _log.LogInformation("Server runs as a license server only (App:Romexis not enabled here) — workstations get seats and shared settings; Romexis images stay local on each of them.");
        else if (!string.Equals(_cfg.Romexis.Mode, "Local", StringComparison.OrdinalIgnoreCase))
            _log.LogWarning("License server: App:Romexis:Mode is \"{Mode}\" on the server itself — the server always reads the database locally; set it to \"Local\" here.", _cfg.Romexis.Mode);

        WebApplication app;
        try
        {
            // Empty Args keeps the service's own command line out of the web host configuration;
            // the content root is pinned to the app folder.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(s.ListenUrl);
            // Stops hosting-startup assemblies from being loaded into this embedded host.
            builder.WebHost.UseSetting(WebHostDefaults.PreventHostingStartupKey, "true");
            builder.Logging.ClearProviders();
            // The last registration wins, so framework components resolve this host's logger
            // factory instead of the default providers just cleared.
            builder.Services.AddSingleton(_loggerFactory);   // route the few framework messages into our own log
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(o =>
            {
                o.AddServerHeader = false;
                // 64 * 1024 = 65,536 bytes; larger bodies are rejected by Kestrel before any
                // endpoint reads them.
                o.Limits.MaxRequestBodySize = 64 * 1024; // requests are tiny (JSON or an empty body)
            });
            app = builder.Build();
        }
        catch (Exception ex)
        {
            // Typical cause is an unparsable ListenUrl; the service keeps running but serves
            // nothing.
            _log.LogError(ex, "License server could not be created (App:Server:ListenUrl = {Url}).", s.ListenUrl);
            return;
        }

        var key = s.ApiKey;
        const string Api = ServerProtocol.BasePath;

        // Every endpoint is behind the shared API key; clients identify themselves to the access log.
        app.Use(async (ctx, next) =>
        {
            // Paths outside the base path get a bare 404 before the key is looked at, so they
            // never produce a key-related answer.
            if (!ctx.Request.Path.StartsWithSegments(Api)) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; return; }
            var given = ctx.Request.Headers[ServerProtocol.ApiKeyHeader].ToString();
            // A missing header yields an empty string, which never equals a non-empty key.
            if (!FixedTimeEquals(given, key))
            {
                _log.LogWarning("License server: request from {Ip} refused — wrong or missing API key.", ctx.Connection.RemoteIpAddress);
                await Error(ctx, StatusCodes.Status401Unauthorized, "unauthorized", "Wrong or missing API key (App:License:ServerApiKey on the workstation must equal App:Server:ApiKey on the server).");
                return;
            }
            // Only requests under the base path that carry the right key reach the endpoints
            // below.
            await next();
        });

        // Hello carries the config revision, so clients can skip /config when their stored
        // revision matches.
        app.MapGet(Api + "/hello", ctx => Json(ctx, Hello()));

        app.MapGet(Api + "/config", ctx =>
        {
            // The revision is dropped here; clients get it from /hello.
            var (json, _) = SharedConfig();
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(json);
        });

        // A limit is applied only when it is positive; null, zero or negative returns everything,
        // e.g. limit=20 with 35 matches returns the first 20.
        app.MapGet(Api + "/patients", async (HttpContext ctx, string? q, int? limit) =>
        {
            var who = Who(ctx);
            if (_source is null) { await NoRomexis(ctx); return; }
            var search = (q ?? "").Trim();
            try
            {
                var rows = await _source.SearchPatientsAsync(search, ctx.RequestAborted);
                if (limit is > 0 && rows.Count > limit.Value) rows = rows.Take(limit.Value).ToList();
                _access.Record("patients.search", who, null, null, search.Length > 0 ? $"query=\"{search}\" results={rows.Count}" : $"latest results={rows.Count}", true);
                await Json(ctx, rows.Select(ToDto).ToArray());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _access.Record("patients.search", who, null, null, search.Length > 0 ? $"query=\"{search}\"" : "latest", false);
                _log.LogError(ex, "License server: patient search failed for {Who}.", who);
                await Error(ctx, StatusCodes.Status502BadGateway, "romexis", "Romexis database error on the server: " + FirstLine(ex.Message));
            }
        });

        app.MapGet(Api + "/patients/{patientId}/images", async (HttpContext ctx, string patientId) =>
        {
            var who = Who(ctx);
            if (_source is null) { await NoRomexis(ctx); return; }
            try
            {
                // Listing always reads the database and refreshes the cache entry that later image
                // fetches use.
                var rows = await ImagesOf(patientId, ctx.RequestAborted, fresh: true);
                _access.Record("images.list", who, patientId, null, $"images={rows.Count}", true);
                await Json(ctx, rows.Select(ToDto).ToArray());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _access.Record("images.list", who, patientId, null, null, false);
                _log.LogError(ex, "License server: image list failed for patient {Id} ({Who}).", patientId, who);
                await Error(ctx, StatusCodes.Status502BadGateway, "romexis", "Romexis database error on the server: " + FirstLine(ex.Message));
            }
        });

        app.MapGet(Api + "/patients/{patientId}/images/{imageId}", async (HttpContext ctx, string patientId, string imageId) =>
        {
            var who = Who(ctx);
            if (_source is null) { await NoRomexis(ctx); return; }
            ImagingImageRow? row;
            try
            {
                // Fetching uses the cache first, so several fetches in a row do not each run a
                // database query.
                var rows = await ImagesOf(patientId, ctx.RequestAborted, fresh: false);
                row = rows.FirstOrDefault(r => string.Equals(r.ImageId, imageId, StringComparison.OrdinalIgnoreCase));
                if (row is null) // cached list may predate a newer export — one fresh look before giving up
                {
                    rows = await ImagesOf(patientId, ctx.RequestAborted, fresh: true);
                    row = rows.FirstOrDefault(r => string.Equals(r.ImageId, imageId, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _access.Record("image.fetch", who, patientId, imageId, null, false);
                _log.LogError(ex, "License server: image lookup failed for patient {Id} image {Img} ({Who}).", patientId, imageId, who);
                await Error(ctx, StatusCodes.Status502BadGateway, "romexis", "Romexis database error on the server: " + FirstLine(ex.Message));
                return;
            }
            // Two separate 404 codes: not_found when the id is not in the patient's list, no_file
            // when it is listed but its file is missing or unmapped.
            if (row is null) { _access.Record("image.fetch", who, patientId, imageId, "not listed for this patient", false); await Error(ctx, StatusCodes.Status404NotFound, "not_found", "The image is not listed for this patient."); return; }
            if (!row.FileExists || row.LocalPath.Length == 0) { _access.Record("image.fetch", who, patientId, imageId, "file not reachable on the server", false); await Error(ctx, StatusCodes.Status404NotFound, "no_file", "The image file is not reachable on the server (check App:Romexis:PathMappings there)."); return; }
            try
            {
                // The file is opened before any header is set, so an open failure can still be
                // answered with a JSON 500.
                await using var fs = new FileStream(row.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
                // Success is recorded once the file opens, before the copy finishes; a failed copy
                // then adds a second, failed entry.
                _access.Record("image.fetch", who, patientId, imageId, $"bytes={fs.Length}", true);
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength = fs.Length;
                ctx.Response.Headers["X-Image-Dicom"] = row.IsDicom ? "1" : "0";
                // Only the file name is sent, escaped so names with non-ASCII or reserved
                // characters fit in a header.
                ctx.Response.Headers["X-Image-Name"] = Uri.EscapeDataString(Path.GetFileName(row.LocalPath));
                await fs.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _access.Record("image.fetch", who, patientId, imageId, null, false);
                _log.LogError(ex, "License server: could not send image {Img} of patient {Id} to {Who}.", imageId, patientId, who);
                // Once bytes are on the wire the status cannot change, so a mid-stream failure is
                // only logged and the response ends short.
                if (!ctx.Response.HasStarted) await Error(ctx, StatusCodes.Status500InternalServerError, "io", "Could not read the image file on the server: " + FirstLine(ex.Message));
            }
        });

        // Self-update: the server serves the cached installer for its own version.
        app.MapGet(Api + "/update", ctx =>
        {
            // Looks for a cached installer matching this server's own version; the manifest is
            // returned as JSON and the file itself via /update/installer.
            var hit = UpdateService.TryGetCached(UpdateVersions.Current);
            if (hit is null) return Error(ctx, StatusCodes.Status404NotFound, "no_update", "The server keeps no installer for its version.");
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(hit.Value.Manifest.ToJson());
        });

        app.MapGet(Api + "/update/installer", async ctx =>
        {
            var who = Who(ctx);
            var hit = UpdateService.TryGetCached(UpdateVersions.Current);
            if (hit is null) { await Error(ctx, StatusCodes.Status404NotFound, "no_update", "The server keeps no installer for its version."); return; }
            // The executable path is opened below; a missing file surfaces as the JSON 500 in the
            // catch.
            var (manifest, exe) = hit.Value;
            try
            {
                await using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
                _access.Record("update.download", who, null, null, $"version={manifest.Version} bytes={fs.Length}", true);
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength = fs.Length;
                await fs.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _access.Record("update.download", who, null, null, "version=" + manifest.Version, false);
                _log.LogError(ex, "License server: could not send the installer to {Who}.", who);
                if (!ctx.Response.HasStarted) await Error(ctx, StatusCodes.Status500InternalServerError, "io", "Could not read the installer on the server: " + FirstLine(ex.Message));
            }
        });

        // Read-only status with the current holders; nothing is recorded in the access log.
        app.MapGet(Api + "/seats", ctx =>
            Json(ctx, new SeatResponse(true, null, _seats.SeatsTotal, _seats.SeatsUsed, null, _seats.Holders())));

        app.MapPost(Api + "/seats/acquire", async ctx =>
        {
            var req = await ReadJson<SeatAcquireRequest>(ctx);
            // ReadJson returns null for malformed or empty bodies, so both end up as 400 here.
            if (req is null || string.IsNullOrWhiteSpace(req.ClientId)) { await Error(ctx, StatusCodes.Status400BadRequest, "bad_request", "ClientId is required."); return; }
            var result = _seats.Acquire(req);
            _access.Record(result.Granted ? "seat.acquire" : "seat.refused", Who(ctx), null, null, $"seats={result.SeatsUsed}/{result.SeatsTotal}", result.Granted);
            // A refusal still returns the full seat result, but with 409 so clients can tell it
            // apart by status.
            await Json(ctx, result, result.Granted ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
        });

        app.MapPost(Api + "/seats/heartbeat", async ctx =>
        {
            var req = await ReadJson<SeatLeaseRequest>(ctx);
            var leaseId = req?.LeaseId;
            // A null result means the registry no longer knows the lease (unknown or expired); the
            // client must acquire again.
            var result = !string.IsNullOrEmpty(leaseId) ? _seats.Heartbeat(leaseId) : null;
            if (result is null) { await Error(ctx, StatusCodes.Status404NotFound, "no_lease", "Unknown or expired seat lease — acquire again."); return; }
            await Json(ctx, result);
        });

        app.MapPost(Api + "/seats/release", async ctx =>
        {
            var req = await ReadJson<SeatLeaseRequest>(ctx);
            var leaseId = req?.LeaseId;
            // Release always answers 204, even for a missing or unknown lease id; only requests
            // that carry an id are logged.
            if (!string.IsNullOrEmpty(leaseId)) { _seats.Release(leaseId); _access.Record("seat.release", Who(ctx), null, null, null, true); }
            ctx.Response.StatusCode = StatusCodes.Status204NoContent;
        });

        try
        {
            // Binding happens here, so a busy port or a foreign address fails in this call and is
            // caught below.
            await app.StartAsync(stoppingToken);
            _log.LogInformation("Server listening on {Urls} ({Role}) — {Seats} concurrent seat(s) ({License}); shared sections: {Sections}; access log in {Folder}.",
                string.Join(", ", app.Urls), _source is null ? "license server" : "license + imaging server",
                _seats.SeatsTotal, LicenseGate.Current.ShortStatus, string.Join(", ", s.SharedSections), _cfg.LogFolder);
            // SeatsTotal of 0 means every acquire is refused.
            if (_seats.SeatsTotal == 0)
                _log.LogWarning("License server: this installation is not licensed — no workstation can take a seat.");
            // Keeps the app alive; cancellation of the stopping token is the normal way out.
            try { await Task.Delay(Timeout.Infinite, stoppingToken); }
            catch (OperationCanceledException) { /* shutting down */ }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "License server failed to start on {Url} — is the port free, and does the address belong to this machine?", s.ListenUrl);
        }
        finally
        {
            // CancellationToken.None is used because stoppingToken is already cancelled, which
            // would cut StopAsync short.
            try { await app.StopAsync(CancellationToken.None); } catch { /* already stopped */ }
            await app.DisposeAsync();
            _access.Dispose();
        }
    }

    // ----- protocol payloads -----

    private HelloResponse Hello()
    {
        // Heartbeat and timeout are floored, e.g. configured 2 and 10 seconds go out as 5 and 15.
        var gate = LicenseGate.Current;
        var (_, revision) = SharedConfig();
        return new HelloResponse("ElreTix for Drarotec", typeof(ImagingServerHost).Assembly.GetName().Version?.ToString(3) ?? "?",
            Environment.MachineName, gate.ShortStatus, gate.Allowed, _seats.SeatsTotal, _seats.SeatsUsed,
            Math.Max(5, _cfg.Server.SeatHeartbeatSeconds), Math.Max(15, _cfg.Server.SeatTimeoutSeconds),
            revision, _cfg.Server.SharedSections, _source is not null);
    }

    /// <summary>The shared sections as stored on this machine (App:&lt;Section&gt; in its settings file), JSON + a short revision hash.</summary>
    private (string Json, string Revision) SharedConfig()
    {
        // The settings file is re-read on every call, so edited sections reach clients without
        // restarting the service.
        var file = new SettingsFile(SettingsFile.DefaultPath);
        var root = new JsonObject();
        foreach (var name in _cfg.Server.SharedSections)
        {
            // Blank names are skipped, and names are trimmed so " Foo " reads App:Foo and is
            // returned as "Foo".
            if (string.IsNullOrWhiteSpace(name)) continue;
            var node = file.Get("App:" + name.Trim());
            // Re-parsing makes a detached copy, because a JsonNode can belong to only one parent;
            // sections missing from the file are left out.
            if (node is not null) root[name.Trim()] = JsonNode.Parse(node.ToJsonString());
        }
        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The revision is the first 16 hex characters (64 bits) of SHA-256 over the indented JSON,
        // so identical content always yields the same revision.
        var revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 16);
        return (json, revision);
    }

    /// <summary>The (cached) image list of a patient; fresh = bypass the cache. Invalidated by age only.</summary>
    private async Task<List<ImagingImageRow>> ImagesOf(string patientId, CancellationToken ct, bool fresh)
    {
        // A hit counts only while it is younger than two minutes; fresh skips the lookup but still
        // stores the new rows.
        if (!fresh && _imageCache.TryGetValue(patientId, out var hit) && DateTime.UtcNow - hit.Fetched < TimeSpan.FromMinutes(2))
            return hit.Rows;
        // Callers check _source for null first; this method is only reached in imaging mode.
        var rows = await _source!.GetImagesAsync(patientId, ct);
        _imageCache[patientId] = (DateTime.UtcNow, rows);
        // Pruning starts only above 200 entries and removes only stale ones, so the count can stay
        // above 200 while all entries are recent.
        if (_imageCache.Count > 200)
            foreach (var key in _imageCache.Where(kv => DateTime.UtcNow - kv.Value.Fetched > TimeSpan.FromMinutes(2)).Select(kv => kv.Key).ToList())
                _imageCache.TryRemove(key, out _);
        return rows;
    }

    private static PatientDto ToDto(ImagingPatientRow p) =>
        new(p.PatientId, p.FirstName, p.LastName, p.BirthDate, p.Sex, p.LastImageDate, p.ImageCount);

    /// <summary>
    /// The file name comes from the local path when one is mapped; otherwise slashes in the source
    /// path become backslashes so GetFileName splits on them, e.g. "a/b/c.dcm" gives "c.dcm".
    /// </summary>
    private static ImageDto ToDto(ImagingImageRow i) =>
        new(i.ImageId, i.CaptureDate, i.ImageType,
            i.LocalPath.Length > 0 ? Path.GetFileName(i.LocalPath) : Path.GetFileName(i.SourcePath.Replace('/', '\\')),
            i.Size, i.FileExists, i.Supported, i.IsDicom);

    // ----- HTTP helpers -----

    private static ClientIdentity Who(HttpContext ctx) => new(
        Clean(ctx.Request.Headers[ServerProtocol.ClientHostHeader].ToString(), "?"),
        Clean(ctx.Request.Headers[ServerProtocol.ClientUserHeader].ToString(), "?"),
        ctx.Connection.RemoteIpAddress?.ToString() ?? "?");

    private static string Clean(string s, string fallback)
    {
        s = s.Trim();
        if (s.Length == 0) return fallback;
        if (s.Length > 64) s = s[..64];
        return new string(s.Where(c => !char.IsControl(c)).ToArray());
    }

    /// <summary>
    /// Serializes with the runtime type, so the payload's own properties are written even though
    /// the parameter is typed object.
    /// </summary>
    private static Task Json(HttpContext ctx, object value, int status = StatusCodes.Status200OK)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(value, value.GetType(), ServerProtocol.Json));
    }

    private static Task Error(HttpContext ctx, int status, string error, string message) =>
        Json(ctx, new ErrorResponse(error, message), status);

    private static Task NoRomexis(HttpContext ctx) => Error(ctx, StatusCodes.Status503ServiceUnavailable, "no_romexis",
        "This ElreTix server is a license server only — Romexis is not enabled on it, so it serves no images. Enable App:Romexis on the server (installed on the Romexis server) or set this workstation's App:Romexis:Mode to \"Local\".");

    /// <summary>
    /// Only JsonException is caught: an empty or malformed body gives null, while a client abort
    /// still surfaces as cancellation.
    /// </summary>
    private static async Task<T?> ReadJson<T>(HttpContext ctx) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, ServerProtocol.Json, ctx.RequestAborted); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Lengths are compared first, and only equal-length byte arrays are compared in constant time;
    /// UTF-8 bytes are compared, not characters.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    /// <summary>
    /// Keeps only the text before the first CR or LF, e.g. "Timeout\r\nat Foo" becomes "Timeout",
    /// so error bodies stay one line.
    /// </summary>
    private static string FirstLine(string s)
    {
        var i = s.IndexOfAny(['\r', '\n']);
        return i < 0 ? s : s[..i];
    }
}
