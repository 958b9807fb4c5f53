using ElreTix.Configuration;
using Microsoft.Extensions.Options;

namespace ElreTix.Services.Updates;

/// <summary>
/// On the license server: keeps the verified manifest and installer of the server's own version,
/// fetched from the website, under ProgramData, where <see cref="UpdateService.TryGetCached"/>
/// finds them for the workstations. Tries again every few hours until it has them.
/// </summary>
public sealed class UpdateCacheService(IOptions<AppSettings> opt, ILogger<UpdateCacheService> log) : BackgroundService
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var url = opt.Value.Update.ManifestUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            log.LogInformation("App:Update:ManifestUrl is empty — the server keeps no installer for the workstations.");
            return;
        }
        var current = UpdateVersions.Current;
        while (UpdateService.TryGetCached(current) is null)
        {
            try
            {
                var manifest = await UpdateService.FetchManifestAsync(url, ct);
                if (UpdateService.VersionOf(manifest) == current)
                {
                    await CacheAsync(manifest, current, ct);
                    log.LogInformation("Update cache: installer of version {Version} kept for the workstations.", manifest.Version);
                    return;
                }
                // Workstations update to the server's version, so a newer one waits for the server's own update.
                log.LogInformation("Update cache: the website offers version {Offered}, this server runs {Current}; nothing to keep for the workstations.",
                    manifest.Version, UpdateVersions.Text(current));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogWarning("Update cache: {Error}", ex.Message);
            }
            try { await Task.Delay(RetryInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Downloads and verifies the installer into its version's folder, dropping the folders of
    /// other versions; the manifest is written last, so a version is only found once it is complete.</summary>
    private static async Task CacheAsync(UpdateManifest manifest, Version version, CancellationToken ct)
    {
        var dir = UpdateService.CacheFolder(version);
        Directory.CreateDirectory(dir);
        foreach (var other in Directory.GetDirectories(Path.GetDirectoryName(dir)!))
            if (other != dir) Directory.Delete(other, recursive: true);
        var installer = Path.Combine(dir, UpdateService.InstallerFileName(manifest));
        await UpdateService.DownloadFileAsync(manifest.DownloadUrl, installer, null, ct);
        UpdateService.VerifyInstaller(manifest, installer, keyless: true);
        await File.WriteAllTextAsync(Path.Combine(dir, UpdateService.ManifestFileName), manifest.ToJson(), ct);
    }
}
