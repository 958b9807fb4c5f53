using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTix.Services.Updates;

/// <summary>
/// The update manifest - a flat JSON record describing one published package.
/// Optionally <em>signed</em> (<see cref="Signature"/>): it is signed with a private
/// key and clients verify the signature against the embedded public key, while the
/// SHA-256 separately guards the package from corruption. <see cref="SignedText"/>
/// is the exact canonical text that is signed.
/// </summary>
public sealed record UpdateManifest(
    string Product,
    string Version,
    string Released,
    string? MinimumSupported,
    string DownloadUrl,
    string Sha256,
    long Size,
    /// <summary>Base64 ECDSA signature over <see cref="SignedText"/>; null when the
    /// manifest is unsigned.</summary>
    string? Signature = null)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and Never keeps a
    /// null Signature or MinimumSupported written out as an explicit null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>The exact bytes the maintainer's key signs / the client verifies -
    /// the manifest's own fields joined in a fixed order under a version tag, so the
    /// same manifest always produces the same bytes (unlike re-serialised JSON).</summary>
    public string SignedText() => string.Join("\n",
        "ElreTix-update-manifest-v1",
        Product, Version, Released, MinimumSupported ?? "", DownloadUrl,
        Sha256.ToLowerInvariant(), Size.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Throws only if Version is missing or unparsable, since Parse then returns null into a
    /// non-nullable Version.
    /// </summary>
    public Version ParsedVersion => UpdateVersions.Parse(Version);
    public Version? ParsedMinimum => UpdateVersions.Parse(MinimumSupported);

    public string ToJson() => JsonSerializer.Serialize(this, Json);
    public static UpdateManifest? FromJson(string json) =>
        JsonSerializer.Deserialize<UpdateManifest>(json, Json);
}

/// <summary>Version parsing/compare helpers.</summary>
public static class UpdateVersions
{
    public const string Product = "ElreTix-for-Drarotec";

    /// <summary>The version running now, from the bundled assembly.</summary>
    public static Version Current { get; } =
        Normalize(typeof(UpdateVersions).Assembly.GetName().Version) ?? new Version(0, 0, 0);

    /// <summary>
    /// Null, blank or unparsable text gives null rather than throwing, so a bad version string
    /// reads as "none".
    /// </summary>
    public static Version? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Trimming first lets " 1.2 " parse; Normalize then turns it into 1.2.0, so it compares
        // equal to "1.2.0".
        return Version.TryParse(s.Trim(), out var v) ? Normalize(v) : null;
    }

    /// <summary><c>1.10</c> -> <c>1.10.0</c>; negatives -> 0 - so versions compare as
    /// written (a file-version's trailing revision never matters).</summary>
    private static Version? Normalize(Version? v) =>
        v is null ? null : new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>The canonical string form for display and for storing in config.</summary>
    public static string Text(Version v) => v.ToString(3);
}

/// <summary>
/// Signs and verifies update manifests. The maintainer signs each manifest with a
/// private key; clients verify it against the public key embedded in the app as the
/// <c>update-signing.public.pem</c> resource before trusting its contents. The
/// SHA-256 is checked separately to guard each package's bytes.
/// </summary>
public static class UpdateSigning
{
    /// <summary>The public key the client is built with, read from the embedded
    /// <c>update-signing.public.pem</c> resource - null when the resource is absent
    /// or does not hold a public key.</summary>
    private static readonly Lazy<string?> s_publicPem = new(() =>
    {
        // Any failure reading the resource means no key, which makes updates unverifiable instead
        // of crashing at startup.
        try
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("update-signing.public.pem");
            if (s is null) return null;
            using var r = new StreamReader(s);
            var pem = r.ReadToEnd();
            // Only a PEM with a public-key header counts, so a private key or other file embedded
            // by mistake leaves Configured false.
            return pem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal) ? pem : null;
        }
        catch { return null; }
    });

    /// <summary>True when a public key is embedded, i.e. updates can be verified.</summary>
    public static bool Configured => s_publicPem.Value is not null;

    /// <summary>True when the manifest's signature verifies under the embedded key.
    /// False when there is no key or no signature or a bad one - callers decide
    /// strictness.</summary>
    public static bool Verify(UpdateManifest m)
    {
        var pem = s_publicPem.Value;
        // An empty key or signature is answered before any crypto runs; both cases simply fail
        // verification.
        if (pem is null || string.IsNullOrWhiteSpace(m.Signature)) return false;
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            var text = Encoding.UTF8.GetBytes(m.SignedText());
            // Bad base64 throws FormatException here, and the catch below turns it into false.
            var sig = Convert.FromBase64String(m.Signature);
            return ecdsa.VerifyData(text, sig, System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch
        {
            return false; // malformed signature/key material - treat as untrusted
        }
    }

    /// <summary>Signs a manifest with the maintainer's private key (PEM).</summary>
    public static UpdateManifest Sign(UpdateManifest m, string privatePem)
    {
        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportFromPem(privatePem);
        var sig = ecdsa.SignData(Encoding.UTF8.GetBytes(m.SignedText()),
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The signed text already lower-cased Sha256, so storing it lower-cased keeps the
        // published manifest identical to the bytes that were signed.
        return m with { Sha256 = m.Sha256.ToLowerInvariant(), Signature = Convert.ToBase64String(sig) };
    }

    /// <summary>SHA-256 + byte length of a built package.</summary>
    public static (string sha256, long size) HashFile(string path)
    {
        // The stream's length is read after hashing, so size and hash come from the same open
        // file.
        using var fs = File.OpenRead(path);
        var hash = System.Security.Cryptography.SHA256.HashData(fs);
        // Lower-case hex matches the form SignedText uses, e.g. "AB12" becomes "ab12".
        return (Convert.ToHexString(hash).ToLowerInvariant(), fs.Length);
    }
}

/// <summary>An available update: its manifest, where it comes from, its version, and whether the running version is below the supported minimum.</summary>
public sealed record UpdateOffer(
    UpdateManifest Manifest,
    UpdateSource Source,
    System.Version Available,
    bool BelowMinimum,
    string? ServerName
);
