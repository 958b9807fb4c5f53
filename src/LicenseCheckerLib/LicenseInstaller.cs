using License.Core;

namespace LicenseCheckerLib;

/// <summary>
/// Installs a license file into the fixed <see cref="LicenseLocations.ProgramDataLicensePath"/>
/// location. The candidate is always fully validated first (signature, version, app, machine,
/// expiry); a rejected file is never written. An existing license at the destination is moved
/// aside — never deleted — before the new one is copied in.
/// </summary>
public static class LicenseInstaller
{
    /// <summary>Date-time portion of an archived license's timestamped name.</summary>
    public const string ArchiveSuffixFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// Validates <paramref name="sourcePath"/> against <paramref name="appId"/> and, only if every
    /// check passes, writes it to the install location. An existing license file at the
    /// destination is renamed with a timestamp, e.g.
    /// <c>license_old-<see cref="ArchiveSuffixFormat"/>.dat</c>, so older licenses are preserved.
    /// </summary>
    /// <param name="locations">Install paths.</param>
    public static LicenseInstallResult Install(string appId, string sourcePath, LicenseLocations locations) =>
        Install(new[] { appId }, sourcePath, locations);

    /// <summary>The multi-<c>AppId</c> variant: the candidate may carry any of the accepted ids.</summary>
    public static LicenseInstallResult Install(
        IReadOnlyCollection<string> acceptedAppIds,
        string sourcePath,
        LicenseLocations locations)
    {
        ArgumentNullException.ThrowIfNull(locations);

        // A directory path fails File.Exists and is reported as SourceNotFound.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return new LicenseInstallResult(LicenseInstallStatus.SourceNotFound);

        LicenseResult validation;
        try
        {
            validation = LicenseChecker.Validate(acceptedAppIds, sourcePath);
        }
        catch (Exception ex)
        {
            // Validate handles its own expected failures, so this only catches unexpected ones and
            // reports Failed.
            return new LicenseInstallResult(LicenseInstallStatus.Failed, Error: ex);
        }

        if (validation.Status != LicenseStatus.Valid)
            return new LicenseInstallResult(LicenseInstallStatus.Rejected, validation);

        var destination = locations.ProgramDataLicensePath;
        // Installing the file already at the destination would otherwise archive it and then copy
        // from a path that no longer exists.
        if (IsSamePath(sourcePath, destination))
            return new LicenseInstallResult(LicenseInstallStatus.AlreadyInstalled, validation, destination);

        string? archived = null;
        try
        {
            // The directory may not exist on first install; CreateDirectory does nothing when it
            // does.
            Directory.CreateDirectory(locations.ProgramDataDirectory);

            if (File.Exists(destination))
            {
                archived = ArchivePathFor(locations, DateTime.Now);
                // Move the old license aside with its timestamp before writing the new one.
                File.Move(destination, archived);
            }

            // overwrite covers a file reappearing at the destination between the move and the
            // copy.
            File.Copy(sourcePath, destination, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            return new LicenseInstallResult(LicenseInstallStatus.AccessDenied, validation, Error: ex);
        }
        catch (Exception ex)
        {
            return new LicenseInstallResult(LicenseInstallStatus.Failed, validation, Error: ex);
        }

        return new LicenseInstallResult(LicenseInstallStatus.Installed, validation, destination, archived);
    }

    /// <summary>
    /// An unused archive name in <see cref="LicenseLocations.ProgramDataDirectory"/>, timestamped
    /// with the current time. A numbered suffix is appended only if that name is somehow already
    /// taken, so an earlier license is never overwritten.
    /// </summary>
    private static string ArchivePathFor(LicenseLocations locations, DateTime now)
    {
        var stem = Path.GetFileNameWithoutExtension(locations.FileName);      // "license"
        var extension = Path.GetExtension(locations.FileName);                // ".dat"
        var stamp = now.ToString(ArchiveSuffixFormat);                        // 20260709-213956
        // Loops until a free name is found; e.g. a second archive in the same second becomes
        // license_old-20260709-213956-1.dat.
        for (var attempt = 0; ; attempt++)
        {
            var suffix = attempt == 0 ? $"{stem}_old-{stamp}{extension}" : $"{stem}_old-{stamp}-{attempt}{extension}";
            var candidate = Path.Combine(locations.ProgramDataDirectory, suffix);
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Whether two paths refer to the same file (case-insensitive on Windows).</summary>
    private static bool IsSamePath(string a, string b)
    {
        try
        {
            // Both paths are resolved against the current directory, so relative and absolute
            // forms of one file compare equal.
            return string.Equals(
                Path.GetFullPath(a),
                Path.GetFullPath(b),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch
        {
            // Any path that cannot be resolved is treated as different, leading to a normal
            // install attempt.
            return false;
        }
    }

}
