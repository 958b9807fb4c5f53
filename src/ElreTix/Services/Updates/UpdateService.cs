using System.Diagnostics;
using ElreTix.Configuration;
using Microsoft.Extensions.Options;

namespace ElreTix.Services.Updates;

/// <summary>
/// Finds, downloads and starts a newer version. A workstation licensed by a server
/// (License Mode "Server") updates to the server's version from the server; any other
/// installation reads the website's manifest (App:Update:ManifestUrl). An installer is only
/// accepted when its size and SHA-256 match the manifest and the manifest's signature verifies
/// against the public key built into the program.
/// </summary>
public sealed class UpdateService(
    IOptions<AppSettings> opt,
    IHostApplicationLifetime lifetime,
    ILogger<UpdateService> log,
    ImagingServerClient? server = null)
{
    /// <summary>The manifest's file name, beside the installer and in the server's cache.</summary>
    public const string ManifestFileName = "update.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>The server's cache: one folder per version, holding the manifest and its installer.</summary>
    internal static string CacheFolder(Version version) =>
        Path.Combine(AppIdentity.ProgramDataFolder, "Updates", UpdateVersions.Text(version));

    /// <summary>Asks the update source whether a newer version is published.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        var cfg = opt.Value;
        if (server is not null && string.Equals(cfg.License.Mode, "Server", StringComparison.OrdinalIgnoreCase))
            return Evaluate(await server.GetUpdateManifestAsync(ct), UpdateSource.Server, server.ServerUrl);
        if (string.IsNullOrWhiteSpace(cfg.Update.ManifestUrl))
            return new UpdateCheckResult(null, "No update address is set (Settings ▸ Updates ▸ Manifest Url).");
        return Evaluate(await FetchManifestAsync(cfg.Update.ManifestUrl, ct), UpdateSource.Website, null);
    }

    private static UpdateCheckResult Evaluate(UpdateManifest? manifest, UpdateSource source, string? serverName)
    {
        var current = UpdateVersions.Current;
        if (manifest is null)
            return new UpdateCheckResult(null, "The license server offers no update.");
        if (VersionOf(manifest) is not { } available)
            return new UpdateCheckResult(null, "The update manifest is not for this program.");
        if (available <= current)
            return new UpdateCheckResult(null, $"Version {UpdateVersions.Text(current)} is up to date.");
        var belowMinimum = manifest.ParsedMinimum is { } minimum && current < minimum;
        return new UpdateCheckResult(new UpdateOffer(manifest, source, available, belowMinimum, serverName),
            $"Version {UpdateVersions.Text(available)} is available.");
    }

    /// <summary>The manifest's version, or null when it is for another product or has none.</summary>
    internal static Version? VersionOf(UpdateManifest manifest) =>
        manifest.Product == UpdateVersions.Product ? UpdateVersions.Parse(manifest.Version) : null;

    /// <summary>Downloads the offered installer and returns its path once it is accepted.</summary>
    public async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ElreTix-update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, InstallerFileName(offer.Manifest));
        if (offer.Source == UpdateSource.Server)
            await (server ?? throw new UpdateException("No license server is configured."))
                .DownloadUpdateInstallerAsync(path, progress, ct);
        else
            await DownloadFileAsync(offer.Manifest.DownloadUrl, path, progress, ct);
        VerifyInstaller(offer.Manifest, path);
        log.LogInformation("Update {Version} downloaded and verified: {Path}", offer.Manifest.Version, path);
        return path;
    }

    /// <summary>
    /// Starts the installer and ends the program so its files can be replaced; the installer
    /// starts the new version when it is done.
    /// </summary>
    public void Install(string installerPath)
    {
        // Shell execution lets the installer ask for elevation; refusing it throws here and the
        // program keeps running.
        using (Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true })) { }
        log.LogInformation("Installer {Path} started; the program ends so it can be updated.", installerPath);
        lifetime.StopApplication();
    }

    /// <summary>The cached manifest and installer of <paramref name="version"/>, or null.</summary>
    public static (UpdateManifest Manifest, string InstallerPath)? TryGetCached(Version version)
    {
        try
        {
            var dir = CacheFolder(version);
            var manifest = UpdateManifest.FromJson(File.ReadAllText(Path.Combine(dir, ManifestFileName)));
            if (manifest is null || VersionOf(manifest) != version) return null;
            var installer = Path.Combine(dir, InstallerFileName(manifest));
            return File.Exists(installer) ? (manifest, installer) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    internal static async Task<UpdateManifest> FetchManifestAsync(string url, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"The update address {url} answered HTTP {(int)response.StatusCode}.");
        try
        {
            return UpdateManifest.FromJson(await response.Content.ReadAsStringAsync(ct))
                ?? throw new UpdateException($"The update address {url} sent an empty manifest.");
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new UpdateException($"The update manifest at {url} cannot be read.", ex);
        }
    }

    internal static async Task DownloadFileAsync(string url, string targetPath, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"The installer download from {url} answered HTTP {(int)response.StatusCode}.");
        await CopyWithProgressAsync(response, targetPath, progress, ct);
    }

    /// <summary>
    /// Streams a response body to <paramref name="targetPath"/>, reporting the fraction done when the
    /// length is known; through a <c>.part</c> file, so a broken download never looks complete.
    /// </summary>
    public static async Task CopyWithProgressAsync(HttpResponseMessage response, string targetPath,
        IProgress<double>? progress, CancellationToken ct)
    {
        var total = response.Content.Headers.ContentLength;
        var part = targetPath + ".part";
        try
        {
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0) progress?.Report((double)done / total.Value);
                }
            }
            File.Move(part, targetPath, overwrite: true);
        }
        catch
        {
            File.Delete(part);
            throw;
        }
    }

    /// <summary>
    /// Accepts an installer only when its size and SHA-256 match the manifest and the manifest's
    /// signature verifies; otherwise deletes it and throws. <paramref name="keyless"/> lets a build
    /// without a key accept a matching installer unsigned: the server's cache, whose workstations
    /// check the signature themselves.
    /// </summary>
    internal static void VerifyInstaller(UpdateManifest manifest, string path, bool keyless = false)
    {
        var (sha256, size) = UpdateSigning.HashFile(path);
        var fault = size != manifest.Size ? $"it has {size} bytes, the manifest says {manifest.Size}"
            : !string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase) ? "its SHA-256 differs from the manifest's"
            : !UpdateSigning.Configured ? (keyless ? null : "this build holds no update signing key to verify the manifest with")
            : !UpdateSigning.Verify(manifest) ? "the manifest's signature does not verify"
            : null;
        if (fault is null) return;
        File.Delete(path);
        throw new UpdateException($"The installer for version {manifest.Version} was refused: {fault}.");
    }

    /// <summary>The installer's file name from its download address, so it keeps its extension.</summary>
    internal static string InstallerFileName(UpdateManifest manifest) =>
        Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri) && Path.GetFileName(uri.LocalPath) is { Length: > 0 } name
            ? name : "ElreTix-setup.exe";
}
