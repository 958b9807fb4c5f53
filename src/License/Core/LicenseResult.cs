namespace License.Core;

/// <summary>
/// Result of validating a license file: a status, and the decoded payload when one is readable.
/// </summary>
public sealed record LicenseResult(LicenseStatus Status, LicensePayload? Payload = null)
{
    /// <summary>True only when the license is fully valid for the current machine/app/date.</summary>
    public bool IsValid => Status == LicenseStatus.Valid;
}
