/*
 * Tests self-update end to end. Publish runs the signing command, which writes update.json next to
 * a random installer, and a minimal ASP.NET Core site on a free loopback port serves both files by
 * name. UpdateService checks the manifest, offers only newer versions and refuses installers whose
 * size, hash or signature do not match. The server test lets UpdateCacheService store the current
 * version's release in the program-data cache, starts ImagingServerHost, and has a Server-mode
 * UpdateService reach the installer through an ImagingServerClient. InitializeAsync must finish
 * before any test, since _url exists only once the site is listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ElreTix.Configuration;
using ElreTix.Server;
using ElreTix.Services;
using ElreTix.Services.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ElreTix.Tests;

/// <summary>
/// Self-update against a website on a loopback port that serves what <c>--sign-update</c> wrote,
/// signed with a key pair made here. Test builds embed no public key, so no installer passes
/// the workstation's signature check.
/// </summary>
public sealed class UpdateTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elretix-update-").FullName;
    /// <summary>
    /// A new P-256 pair for each test: the private half goes to the signing command as PEM, and the
    /// public half checks the manifest's signature.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private WebApplication _site = null!;
    /// <summary>
    /// Filled in by InitializeAsync once the site has a port.
    /// </summary>
    private string _url = "";

    private string Installer => Path.Combine(_dir, "setup.exe");
    private string KeyFile => Path.Combine(_dir, "private.pem");

    public async Task InitializeAsync()
    {
        // 100,000 random bytes give every run a different hash.
        File.WriteAllBytes(Installer, RandomNumberGenerator.GetBytes(100_000));
        File.WriteAllText(KeyFile, _key.ExportPkcs8PrivateKeyPem());
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free port; the real address is read from _site.Urls after
        // start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _site = builder.Build();
        // Serves any file in the test folder by name, which covers both setup.exe and update.json.
        _site.MapGet("/{name}", (string name) => Results.File(Path.Combine(_dir, name), "application/octet-stream"));
        await _site.StartAsync();
        _url = _site.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _site.DisposeAsync();
        _key.Dispose();
        Directory.Delete(_dir, true);
        // DownloadAsync saves into this folder under the temp path, so it is removed as well.
        var downloads = Path.Combine(Path.GetTempPath(), "ElreTix-update");
        if (Directory.Exists(downloads)) Directory.Delete(downloads, true);
    }

    /// <summary>Writes update.json for the installer with the maintainer's command.</summary>
    private UpdateManifest Publish(Version version, Version? minimum = null)
    {
        // Argument order: switch, installer, version, download URL, key file, then an optional
        // minimum version.
        string[] args = [UpdateTool.Switch, Installer, UpdateVersions.Text(version), _url + "/setup.exe", KeyFile];
        Assert.True(UpdateTool.Handles(args));
        // Exit code 0 means the manifest was signed and written beside the installer, where the
        // site serves it.
        Assert.Equal(0, UpdateTool.Run(minimum is null ? args : [.. args, UpdateVersions.Text(minimum)]));
        return UpdateManifest.FromJson(File.ReadAllText(Path.Combine(_dir, UpdateService.ManifestFileName)))!;
    }

    /// <summary>
    /// Same major as the running build with the minor raised by up and the patch set to 0; for
    /// example, a current 2.3 with up 1 gives 2.4.0.
    /// </summary>
    private static Version Minors(int up) => new(UpdateVersions.Current.Major, UpdateVersions.Current.Minor + up, 0);

    /// <summary>
    /// Local mode with no server client fetches straight from the website; the server test passes
    /// "Server" and a client.
    /// </summary>
    private UpdateService Service(string mode = "Local", ImagingServerClient? server = null) => new(
        Options.Create(new AppSettings
        {
            License = new LicenseSettings { Mode = mode },
            Update = new UpdateSettings { ManifestUrl = _url + "/update.json" },
        }),
        new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), NullLogger<UpdateService>.Instance, server);

    [Fact]
    public void Sign_update_writes_a_manifest_signed_with_the_given_key()
    {
        var manifest = Publish(Minors(1), Minors(0));
        var (sha256, size) = UpdateSigning.HashFile(Installer);
        Assert.Equal((UpdateVersions.Product, UpdateVersions.Text(Minors(1)), UpdateVersions.Text(Minors(0)), sha256, size),
            (manifest.Product, manifest.Version, manifest.MinimumSupported, manifest.Sha256, manifest.Size));
        // The signature covers the UTF-8 bytes of SignedText, hashed with SHA-256.
        Assert.True(_key.VerifyData(Encoding.UTF8.GetBytes(manifest.SignedText()),
            Convert.FromBase64String(manifest.Signature!), HashAlgorithmName.SHA256));

        // The old manifest is deleted first, so its absence shows that a failed run writes
        // nothing.
        File.Delete(Path.Combine(_dir, UpdateService.ManifestFileName));
        // "next" is not a version, so the command exits with 1.
        Assert.Equal(1, UpdateTool.Run([UpdateTool.Switch, Installer, "next", _url + "/setup.exe", KeyFile]));
        Assert.False(File.Exists(Path.Combine(_dir, UpdateService.ManifestFileName)));
    }

    [Theory]
    [InlineData(1, null, true, false)]
    [InlineData(0, null, false, false)]
    [InlineData(1, 1, true, true)]
    public async Task Check_offers_only_a_newer_version(int up, int? minimumUp, bool offered, bool belowMinimum)
    {
        // Cases: one minor newer is offered; the same version is not; a minimum one minor above
        // the running build is offered and marked BelowMinimum.
        Publish(Minors(up), minimumUp is int m ? Minors(m) : null);
        var check = await Service().CheckAsync(CancellationToken.None);
        Assert.Equal(offered, check.Offer is not null);
        if (check.Offer is { } offer)
            Assert.Equal((UpdateSource.Website, Minors(up), belowMinimum), (offer.Source, offer.Available, offer.BelowMinimum));
        else
            Assert.Contains("up to date", check.Message);
    }

    [Theory]
    [InlineData("size", "bytes")]
    [InlineData("content", "SHA-256")]
    [InlineData("none", "signature")]
    public async Task Download_refuses_an_installer_that_does_not_match(string change, string fault)
    {
        Publish(Minors(1));
        var bytes = File.ReadAllBytes(Installer);
        // "size" drops the last byte; "content" flips every bit of the first byte and keeps the
        // size; "none" leaves the installer intact, so only the signature check can refuse it.
        if (change == "size") File.WriteAllBytes(Installer, bytes[..^1]);
        if (change == "content") { bytes[0] ^= 0xFF; File.WriteAllBytes(Installer, bytes); }
        var service = Service();
        var offer = (await service.CheckAsync(CancellationToken.None)).Offer!;

        var ex = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAsync(offer, null, CancellationToken.None));
        // Test builds embed no public key, so with no change the message names the missing key.
        Assert.Contains(change == "none" && !UpdateSigning.Configured ? "no update signing key" : fault, ex.Message);
        // A refused download leaves no installer in the download folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ElreTix-update", "setup.exe")));
    }

    [Fact]
    public async Task Server_keeps_its_own_version_and_hands_it_to_workstations()
    {
        var current = UpdateVersions.Current;
        // The cache folder for the running version is cleared first, so the cache service has to
        // fetch it anew.
        var cache = Path.Combine(AppIdentity.ProgramDataFolder, "Updates", UpdateVersions.Text(current));
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        // Published at the running version, which is the release the cache service keeps.
        var manifest = Publish(current);
        var settings = new AppSettings
        {
            LogFolder = Path.Combine(_dir, "logs"),
            Update = new UpdateSettings { ManifestUrl = _url + "/update.json" },
        };
        using var cacheService = new UpdateCacheService(Options.Create(settings), NullLogger<UpdateCacheService>.Instance);
        ImagingServerHost? host = null;
        try
        {
            await cacheService.StartAsync(CancellationToken.None);
            // Awaiting ExecuteTask lets the background fetch finish before the cache is read.
            await cacheService.ExecuteTask!;
            var (cached, installer) = UpdateService.TryGetCached(current)!.Value;
            Assert.Equal(manifest, cached);
            Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(installer));

            // A listener on port 0 finds a free port, then stops so the host can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            settings.Server = new ServerSettings { Enabled = true, ListenUrl = "http://" + probe.LocalEndpoint, ApiKey = "update-test-key" };
            probe.Stop();
            host = new ImagingServerHost(Options.Create(settings),
                new SeatRegistry(() => 0, () => TimeSpan.FromMinutes(1), Path.Combine(_dir, "seats.json"), NullLogger.Instance),
                NullLoggerFactory.Instance, NullLogger<ImagingServerHost>.Instance);
            await host.StartAsync(CancellationToken.None);
            using var client = new ImagingServerClient(settings.Server.ListenUrl, settings.Server.ApiKey);
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until the host answers;
            // after that the exception propagates and fails the test.
            for (var i = 0; ; i++)
            {
                try { await client.HelloAsync(CancellationToken.None); break; }
                catch (ImagingServerException) when (i < 100) { await Task.Delay(100); }
            }

            // A workstation on the server's version has nothing to update; the installer still
            // comes through the server's routes intact and fails only the signature check.
            var workstation = Service("Server", client);
            Assert.Contains("up to date", (await workstation.CheckAsync(CancellationToken.None)).Message);
            // Built by hand because the check reports the workstation as up to date.
            var offer = new UpdateOffer(manifest, UpdateSource.Server, current, false, client.ServerUrl);
            var ex = await Assert.ThrowsAsync<UpdateException>(() => workstation.DownloadAsync(offer, null, CancellationToken.None));
            Assert.Contains(UpdateSigning.Configured ? "does not verify" : "no update signing key", ex.Message);
        }
        finally
        {
            if (host is not null) { await host.StopAsync(CancellationToken.None); host.Dispose(); }
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
            // The Updates folder itself is removed only when empty, so other cached versions stay.
            if (Directory.GetParent(cache) is { Exists: true } updates && !updates.EnumerateFileSystemInfos().Any()) updates.Delete();
        }
    }
}
