using License.Core;

namespace LicenseCheckerLib;

/// <summary>
/// Validates a license file: verifies the ECDSA signature against the embedded public
/// key, then checks version, app id, machine code, and expiry.
/// </summary>
public static class LicenseChecker
{
    // ECDSA P-256 public key (SubjectPublicKeyInfo), base64. Must match the private key used to issue licenses.
    private const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEU8bRzENgsn99/uIoRmoV3st13+nGeIJnHC36WP6UMe+zOtfKRU/G7MgoWzqqrql0qDJmQhRgggQMyn+CGTIM2Q==";

    /// <summary>
    /// Validates <paramref name="licenseFilePath"/> (default "license.dat") against the expected
    /// client application ID. Checks, in order: file exists/readable, structure (markers + JSON),
    /// signature, version (must be 3), app id, machine code, and expiry.
    /// </summary>
    public static LicenseResult Validate(string appId, string licenseFilePath = "license.dat") =>
        Validate(new[] { appId }, licenseFilePath);

    /// <summary>
    /// Validates <paramref name="licenseFilePath"/> against any of the accepted application IDs.
    /// Use this for clients that may be billed/identified by more than one AppId.
    /// </summary>
    public static LicenseResult Validate(IReadOnlyCollection<string> acceptedAppIds, string licenseFilePath = "license.dat")
    {
        ArgumentNullException.ThrowIfNull(acceptedAppIds);

        // Returns FileNotFound before any read; a file removed after this check surfaces as
        // Corrupt via the IOException handler.
        if (!File.Exists(licenseFilePath))
            return new LicenseResult(LicenseStatus.FileNotFound);

        string fileText;
        try
        {
            fileText = File.ReadAllText(licenseFilePath);
        }
        catch (IOException)          { return new LicenseResult(LicenseStatus.Corrupt); }
        catch (UnauthorizedAccessException) { return new LicenseResult(LicenseStatus.Corrupt); }

        if (!LicenseCodec.TryDecode(fileText, out var payloadBytes, out var signature))
            return new LicenseResult(LicenseStatus.Corrupt);

        // Runs before the payload is parsed, so every field checked below comes from signed bytes.
        if (!LicenseCrypto.Verify(payloadBytes, signature, PublicKeySpkiBase64))
            return new LicenseResult(LicenseStatus.InvalidSignature);

        var payload = LicenseCodec.TryDeserializePayload(payloadBytes);
        if (payload is null)
            return new LicenseResult(LicenseStatus.Corrupt);

        // We verify the signature before the version check so a tampered file still reports InvalidSignature.
        if (payload.Version != 3)
            return new LicenseResult(LicenseStatus.UnsupportedVersion, payload);

        var fileAppId = payload.AppId?.Trim();
        // Both sides are trimmed and compared ignoring case; null entries in the accepted list
        // never match a non-null id.
        if (!acceptedAppIds.Any(id => string.Equals(fileAppId, id?.Trim(), StringComparison.OrdinalIgnoreCase)))
            return new LicenseResult(LicenseStatus.WrongApp, payload);

        // Machine binding only works on Windows, so any other OS reports WrongMachine rather than
        // throwing.
        if (!OperatingSystem.IsWindows())
            return new LicenseResult(LicenseStatus.WrongMachine, payload);

        string machineId;
        try { machineId = MachineId.Get(); }
        catch (Exception) { return new LicenseResult(LicenseStatus.WrongMachine, payload); }

        // Case-insensitive: the machine GUID is hex, so casing varies between tools.
        if (!string.Equals(payload.MachineCode?.Trim(), machineId.Trim(), StringComparison.OrdinalIgnoreCase))
            return new LicenseResult(LicenseStatus.WrongMachine, payload);

        // Checked last, so an expired license for another machine reports WrongMachine.
        if (!IsNotExpired(payload.Expires))
            return new LicenseResult(LicenseStatus.Expired, payload);

        return new LicenseResult(LicenseStatus.Valid, payload);
    }

    /// <summary>Convenience wrapper: true only if the license is fully valid for this machine and AppId.</summary>
    public static bool IsLicenseValid(string appId, string licenseFilePath = "license.dat") =>
        Validate(appId, licenseFilePath).IsValid;

    /// <summary>
    /// Returns this machine's Windows Machine GUID — the value to bind a license to, since
    /// free-text "Computer Name" fields are unreliable. Read-only; never modifies the registry.
    /// Throws if the OS is not Windows or the GUID can't be read.
    /// </summary>
    public static string GetMachineId()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Machine binding requires Windows.");
        return MachineId.Get();
    }

    /// <summary>
    /// True if the license has no expiry (null) or its "yyyy-MM-dd" expiry date is today or later.
    /// Compares dates only, so a license expiring today is still valid; an unparseable date is
    /// treated as expired (fail closed).
    /// </summary>
    private static bool IsNotExpired(string? expires)
    {
        if (string.IsNullOrWhiteSpace(expires)) return true; // no expiry
        // Uses local time; e.g. "2025-03-01" stays valid through the whole of that local day and
        // fails from the next.
        return DateTime.TryParseExact(expires, "yyyy-MM-dd",
                   System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var expiry)
               && expiry >= DateTime.Now.Date;
    }
}
