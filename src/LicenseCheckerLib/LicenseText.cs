/*
 * Turns licence check results and install outcomes into plain user-facing sentences. A status the
 * switches do not list gets a generic message. The install describer reuses the check describer to
 * explain why a file was rejected, and Installed adds a note when a previous licence was archived.
 */
using License.Core;

namespace LicenseCheckerLib;

/// <summary>Plain-language text for a license result — exposed publicly so any host UI can show it.</summary>
public static class LicenseText
{
    /// <summary>
    /// For a valid licence, the expiry is mentioned only when Payload.Expires is a non-empty
    /// string; otherwise the text is just "Licensed to …". fileName appears only in the
    /// file-not-found and damaged-file messages.
    /// </summary>
    public static string Describe(LicenseResult result, string fileName = "license.dat") => result.Status switch
    {
        LicenseStatus.Valid => result.Payload?.Expires is { Length: > 0 } e
            ? $"Licensed to {result.Payload.ClientName} — expires {e}."
            : $"Licensed to {result.Payload?.ClientName}.",
        LicenseStatus.FileNotFound => $"No license file ({fileName}) was found.",
        LicenseStatus.Corrupt => $"The license file ({fileName}) is damaged or has an invalid format.",
        LicenseStatus.UnsupportedVersion => "The license file was issued for a different version of the licensing system.",
        LicenseStatus.InvalidSignature => "The license file signature is invalid — the file was modified, or was not issued by the vendor.",
        LicenseStatus.Expired => "The license expired on " + result.Payload?.Expires + ".",
        LicenseStatus.WrongApp => "The license file was issued for a different application.",
        LicenseStatus.WrongMachine => "The license file was issued for a different computer.",
        _ => "The license file could not be validated.",
    };

    /// <summary>
    /// Says what installing a license did, in plain language. A refusal is phrased as what was <i>not</i> changed.
    /// </summary>
    public static string Describe(LicenseInstallResult result) => result.Status switch
    {
        LicenseInstallStatus.Installed => Installed(result),
        LicenseInstallStatus.AlreadyInstalled => "This license is already installed:\n\n" + result.InstalledPath,
        LicenseInstallStatus.SourceNotFound => "The selected file could not be found.",
        LicenseInstallStatus.Rejected => "This file was not installed because it is not a valid license for this computer:\n\n"
            + (result.Validation is { } v ? Describe(v) : "The file could not be validated.") +
            "\n\nThe file was left where it is; nothing on this computer was changed.",
        LicenseInstallStatus.AccessDenied => "No permission to write the license to its folder.\n\nRun the application once as an administrator, or copy the license file there manually.",
        _ => "The license could not be installed." + (result.Error is { } e ? "\n\n" + e.Message : ""),
    };

    /// <summary>
    /// The installed path is shown in full, but an archived copy is shown by file name only.
    /// </summary>
    private static string Installed(LicenseInstallResult result)
    {
        var message = $"License installed for {result.Payload?.ClientName}.\n\n{result.InstalledPath}";
        // When nothing was archived, ArchivedPath is null and the message ends after the installed
        // path.
        if (result.ArchivedPath is { } archived)
            message += "\n\nThe previous license was kept as:\n" + System.IO.Path.GetFileName(archived);
        return message;
    }
}
