using License.Core;

namespace LicenseCheckerLib;

/// <summary>Outcome of installing a candidate license file.</summary>
public enum LicenseInstallStatus
{
    /// <summary>Candidate validated and written into the install location (any prior file archived).</summary>
    Installed,
    /// <summary>Candidate validated and is already the file at the install location.</summary>
    AlreadyInstalled,
    /// <summary>The source path was missing or not a readable file.</summary>
    SourceNotFound,
    /// <summary>The candidate did not validate — signature, structure, version, app, machine or expiry.</summary>
    Rejected,
    /// <summary>Writing the license (or archiving the old one) was denied by the operating system.</summary>
    AccessDenied,
    /// <summary>Some other I/O failure.</summary>
    Failed,
}

/// <summary>
/// Result of a license installation attempt. <see cref="Validation"/> is populated once the
/// candidate file has been validated (even on rejection), so callers can show which check failed.
/// </summary>
public sealed record LicenseInstallResult(
    LicenseInstallStatus Status,
    LicenseResult? Validation = null,
    string? InstalledPath = null,
    string? ArchivedPath = null,
    Exception? Error = null)
{
    /// <summary>True when a valid license file is installed at the destination.</summary>
    public bool Success => Status is LicenseInstallStatus.Installed or LicenseInstallStatus.AlreadyInstalled;

    /// <summary>The decoded license payload, when one could be read.</summary>
    public LicensePayload? Payload => Validation?.Payload;
}
