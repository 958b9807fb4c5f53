namespace LicenseCheckerLib;

//How a license file source is materialized during startup ensure.
public enum LicenseInstallStatus
{
    Installed,
    AlreadyInstalled,
    SourceNotFound,
    Rejected,
    /// <summary>
    /// AccessDenied is kept apart from Failed so permission errors can be told apart.
    /// </summary>
    AccessDenied,
    Failed
}
