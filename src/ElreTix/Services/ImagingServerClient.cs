using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ElreTix.Server;
using ElreTix.Services.Updates;

namespace ElreTix.Services;

/// <summary>
/// Talks to the shared license server, which owns the things that only make sense for many machines:
///
///   - the floating-seat lease itself,
///   - the newest installer,
///   - the shared configuration,
///   - the patient and image lookups.
///
/// Every request carries the API key (X-Api-Key) and who is calling (X-Client-Host, X-Client-User,
/// X-Client-Version).
/// </summary>
public sealed class ImagingServerClient : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="serverUrl">License server base address (http:// or https://).</param>
    /// <param name="apiKey">License server API key, sent on every request in the X-Api-Key header.</param>
    public ImagingServerClient(string serverUrl, string? apiKey, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
            throw new ImagingServerException(
                "App:License:ServerUrl is empty — set it to the license server's address, e.g. http://romexis-server:5480.");

        if (!Uri.TryCreate(serverUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            throw new ImagingServerException(
                "App:License:ServerUrl \"" + serverUrl + "\" is not a valid http:// address.");

        // Stored without the trailing slash, for use in error messages only; requests go through
        // BaseAddress.
        ServerUrl = baseUri.ToString().TrimEnd('/');

        // With UseProxy off, requests go straight to the server even when a system proxy is set.
        // ConnectTimeout caps only the connect phase at 5 s; the overall Timeout still covers
        // large downloads.
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            AutomaticDecompression = DecompressionMethods.None,
            UseProxy = false
        })
        {
            BaseAddress = new Uri(baseUri, "api/v1/"),
            Timeout = timeout ?? TimeSpan.FromMinutes(5)
        };
        // A null key goes out as an empty header value rather than leaving the header out.
        _http.DefaultRequestHeaders.Add(ServerProtocol.ApiKeyHeader, apiKey ?? "");
        _http.DefaultRequestHeaders.Add(ServerProtocol.ClientHostHeader, Host);
        _http.DefaultRequestHeaders.Add(ServerProtocol.ClientUserHeader, User);
        _http.DefaultRequestHeaders.Add(ServerProtocol.ClientVersionHeader, Version);
    }

    public string ServerUrl { get; }

    /// <summary>
    /// ClientId and Host both come from the machine name, so two processes on one machine report
    /// the same seat client.
    /// </summary>
    public string ClientId { get; } = Environment.MachineName;
    public string Host { get; } = Environment.MachineName;
    public string User { get; } = Environment.UserName;

    /// <summary>
    /// The running build, as it identifies itself to the license server: via the
    /// <c>X-Client-Version</c> header on every request and in the seat requests.
    /// </summary>
    public static string Version => typeof(ImagingServerClient).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>Connectivity ping.</summary>
    public Task<HelloResponse> HelloAsync(CancellationToken ct) =>
        GetAsync<HelloResponse>("hello", ct);

    /// <summary>Shared configuration as raw JSON.</summary>
    public async Task<string> GetSharedConfigAsync(CancellationToken ct)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "config"), ct,
            HttpCompletionOption.ResponseContentRead);
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Patients search. A null query is sent as an empty one.</summary>
    public Task<PatientDto[]> SearchPatientsAsync(string? search, CancellationToken ct) =>
        GetAsync<PatientDto[]>("patients?q=" + Uri.EscapeDataString(search ?? ""), ct);

    public Task<ImageDto[]> GetImagesAsync(string patientId, CancellationToken ct) =>
        GetAsync<ImageDto[]>($"patients/{Uri.EscapeDataString(patientId)}/images", ct);

    /// <summary>
    /// Downloads one image file to <paramref name="targetPath"/>.
    /// The advertised file name travels back in the X-Image-Name header, URL-encoded.
    /// </summary>
    public async Task<string> DownloadImageAsync(string patientId, string imageId, string targetPath, CancellationToken ct)
    {
        using var response = await SendAsync(
            new HttpRequestMessage(HttpMethod.Get,
                $"patients/{Uri.EscapeDataString(patientId)}/images/{Uri.EscapeDataString(imageId)}"),
            ct, HttpCompletionOption.ResponseHeadersRead);

        // Only the first header value counts; with no header the name returned is empty, and the
        // file is written either way.
        var name = response.Headers.TryGetValues("X-Image-Name", out var vals)
            ? Uri.UnescapeDataString(vals.First())
            : "";

        // The null-forgiving operator assumes targetPath has a directory part; a bare root path
        // gives null here.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // Through a temp name + move, so the watcher never picks up a half-written file.
        var tmp = targetPath + ".part";
        // The file streams are closed before the move, because File.Move fails while the .part
        // file is still open.
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
        await using (var body = await response.Content.ReadAsStreamAsync(ct))
            await body.CopyToAsync(fs, ct);

        // overwrite replaces an older copy under the same name, so downloading the same image
        // again does not throw.
        File.Move(tmp, targetPath, overwrite: true);
        return name;
    }

    // ---- Self-update ----

    /// <summary>
    /// The server's current build, or null when it has not published one (404 is a normal answer, not an
    /// error) or the manifest cannot be read.
    /// </summary>
    public async Task<UpdateManifest?> GetUpdateManifestAsync(CancellationToken ct)
    {
        // 404 is in the acceptable list, so SendAsync returns it here instead of throwing.
        using var response = await SendAsync(
            new HttpRequestMessage(HttpMethod.Get, "update"),
            ct, HttpCompletionOption.ResponseContentRead, new[] { HttpStatusCode.NotFound });
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        try
        {
            // Only JSON parse errors are caught; any exception FromJson throws for other reasons
            // reaches the caller.
            return UpdateManifest.FromJson(await response.Content.ReadAsStringAsync(ct));
        }
        catch (System.Text.Json.JsonException)
        {
            // A manifest we cannot read is the same as no manifest: no banner, nothing downloaded.
            return null;
        }
    }

    /// <summary>Downloads the newest installer to <paramref name="targetPath"/>.</summary>
    public async Task DownloadUpdateInstallerAsync(string targetPath, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await SendAsync(
            new HttpRequestMessage(HttpMethod.Get, "update/installer"),
            ct, HttpCompletionOption.ResponseHeadersRead);
        // ResponseHeadersRead lets the installer body stream to disk under progress instead of
        // being buffered in memory first.
        await UpdateService.CopyWithProgressAsync(response, targetPath, progress, ct);
    }

    // ---- Floating seats ----

    /// <summary>
    /// Takes a seat. A 409 (no seat free) is a normal answer here and is read as a
    /// <see cref="SeatResponse"/> just like a 200. The previous lease id, if any, is sent along.
    /// </summary>
    public async Task<SeatResponse> AcquireSeatAsync(string? previousLeaseId, CancellationToken ct)
    {
        var request = new SeatAcquireRequest(ClientId, Host, User, Version, previousLeaseId);
        // 409 carries a SeatResponse body like a 200, so both are read the same way. Any other
        // non-success status throws.
        using var response = await SendAsync(JsonPost("seats/acquire", request), ct,
            HttpCompletionOption.ResponseContentRead, new[] { HttpStatusCode.OK, HttpStatusCode.Conflict });
        return await ReadAsync<SeatResponse>(response, ct);
    }

    /// <summary>Renews the lease. null when the server no longer knows it (404).</summary>
    public async Task<SeatResponse?> HeartbeatAsync(string leaseId, CancellationToken ct)
    {
        using var response = await SendAsync(JsonPost("seats/heartbeat", new SeatLeaseRequest(leaseId)), ct,
            HttpCompletionOption.ResponseContentRead, new[] { HttpStatusCode.OK, HttpStatusCode.NotFound });
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        return await ReadAsync<SeatResponse>(response, ct);
    }

    /// <summary>Releases the seat on a clean exit.</summary>
    public async Task ReleaseSeatAsync(string leaseId, CancellationToken ct)
    {
        // The body is never read; only the status matters, and any status outside 2xx throws.
        using var response = await SendAsync(JsonPost("seats/release", new SeatLeaseRequest(leaseId)), ct,
            HttpCompletionOption.ResponseContentRead, new[] { HttpStatusCode.NoContent, HttpStatusCode.OK });
    }

    // ---------------------------------------------------------------------

    public void Dispose() => _http.Dispose();

    private static HttpRequestMessage JsonPost<T>(string path, T body) =>
        new(HttpMethod.Post, path) { Content = JsonContent.Create(body, null, ServerProtocol.Json) };

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, path), ct,
            HttpCompletionOption.ResponseContentRead);
        return await ReadAsync<T>(response, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var value = await response.Content.ReadFromJsonAsync<T>(ServerProtocol.Json, ct);
            // A literal JSON "null" body deserializes to null; it is treated as an error so
            // callers never get a null T.
            if (value is null)
                throw new ImagingServerException("The license server sent an empty answer.");
            return value;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            throw new ImagingServerException(
                $"The license server's answer could not be read — is the address really the ElreTix license server? ({ex.Message})", ex);
        }
    }

    /// <summary>
    /// Sends a request. Success codes and the <paramref name="acceptable"/> ones are handed back; any other
    /// answer becomes an <see cref="ImagingServerException"/> carrying the server's error message and the status.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct,
        HttpCompletionOption completion, HttpStatusCode[]? acceptable = null)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, completion, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ImagingServerException($"The license server at {ServerUrl} did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            throw new ImagingServerException(
                $"Cannot reach the license server at {ServerUrl} — is the ElreTix service running there, the port open in its firewall, and App:License:ServerUrl correct? ({ex.Message})", ex);
        }

        // Acceptable responses are returned undisposed; the caller owns and disposes them.
        if (response.IsSuccessStatusCode || (acceptable is not null && acceptable.Contains(response.StatusCode)))
            return response;

        string message;
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(ServerProtocol.Json, ct);
            message = error?.Message ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        }
        catch
        {
            message = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        }

        var status = response.StatusCode;
        // Disposed here because the response never reaches a caller on this path.
        response.Dispose();
        throw new ImagingServerException(message) { StatusCode = status };
    }
}

/// <summary>A request to the license server failed.</summary>
public sealed class ImagingServerException : Exception
{
    /// <summary>The HTTP status code, when the server answered at all.</summary>
    public HttpStatusCode? StatusCode { get; init; }

    public ImagingServerException(string message) : base(message)
    {
    }

    public ImagingServerException(string message, Exception inner) : base(message, inner)
    {
    }
}
