using System.Security.Cryptography;
using ElreTix.Services.Updates;

namespace ElreTix.Services;

/// <summary>
/// The maintainer's <c>--sign-update</c> command: writes the signed update manifest for a built
/// installer beside it, to be published at the address the programs read (App:Update:ManifestUrl).
/// </summary>
public static class UpdateTool
{
    public const string Switch = "--sign-update";

    public static bool Handles(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    /// <summary><c>--sign-update &lt;installer&gt; &lt;version&gt; &lt;download url&gt; &lt;private key .pem&gt; [minimum supported version]</c>;
    /// returns the exit code.</summary>
    public static int Run(string[] args)
    {
        ConsoleWindow.Rewire();   // Program.cs runs this before it sets up the console
        if (args.Length is < 5 or > 6)
        {
            Console.Error.WriteLine($"Usage: {AppIdentity.ExeName} {Switch} <installer> <version> <download url> <private key .pem> [minimum supported version]");
            return 1;
        }
        try
        {
            var version = UpdateVersions.Parse(args[2]) ?? throw new UpdateException("Not a version: " + args[2]);
            var minimum = args.Length > 5 ? UpdateVersions.Parse(args[5]) ?? throw new UpdateException("Not a version: " + args[5]) : null;
            if (!Uri.TryCreate(args[3], UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
                throw new UpdateException("Not an http(s) address: " + args[3]);
            var (sha256, size) = UpdateSigning.HashFile(args[1]);
            var manifest = UpdateSigning.Sign(new UpdateManifest(UpdateVersions.Product, UpdateVersions.Text(version),
                DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), minimum is null ? null : UpdateVersions.Text(minimum),
                args[3], sha256, size), File.ReadAllText(args[4]));
            var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1]))!, UpdateService.ManifestFileName);
            File.WriteAllText(path, manifest.ToJson());
            Console.WriteLine("Update manifest written: " + path);
            if (UpdateSigning.Configured && !UpdateSigning.Verify(manifest))
                Console.Error.WriteLine("Warning: this key is not the pair of the public key built into this program; its installations will refuse the update.");
            return 0;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
        {
            Console.Error.WriteLine("No manifest written: " + ex.Message);
            return 1;
        }
    }
}
