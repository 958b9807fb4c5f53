using System.Reflection;

namespace ElreTix;

/// <summary>
/// Names of the installed product - kept free of version numbers.
/// </summary>
public static class AppIdentity
{
    /// <summary>The product as the user knows it.</summary>
    public const string ProductName = "ElreTix for Drarotec";

    /// <summary>
    /// Folder and storage key - fixed, so the working folder, the database and logs are the same location whatever
    /// the assemblies underneath are called or versioned.
    /// </summary>
    public const string StorageId = "ElreTix-for-Drarotec";

    /// <summary>The vendor grouping folder for ProgramData license files.</summary>
    public const string VendorFolder = "Branovex";

    /// <summary>The old license folder name, still checked after migration.</summary>
    public const string LegacyLicenseFolderName = "Drarotec";

    /// <summary>The original storage folder name, still read while users move to the renamed installation.</summary>
    public const string LegacyStorageId = "Branovex-Drarotec-Reports";

    /// <summary>The application id a license must be issued for.</summary>
    public const string LicenseAppId = "ElreTix-for-DGNCT0001";

    /// <summary>The application id licenses of the previous release were issued for.</summary>
    public const string LegacyLicenseAppId = "Branovex-Drarotec-Reports";

    /// <summary>Per-machine folder for state the installation owns.</summary>
    public static string ProgramDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VendorFolder, StorageId);

    /// <summary>The original ProgramData folder, still migrated and read while users move to the vendor folder.</summary>
    public static string LegacyProgramDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StorageId);

    /// <summary>License folder used by the previous release.</summary>
    public static string LegacyLicenseFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        VendorFolder, LegacyLicenseFolderName);

    /// <summary>The name of the built EXE, derived from <see cref="ExeName"/>.</summary>
    public static string ExeFileName => ExeName + ".exe";

    /// <summary>
    /// Each step is guarded, so a failure while reading the name falls through to the next source
    /// instead of stopping type initialisation.
    /// </summary>
    private static string ResolveExeName()
    {
        try
        {
            // The entry assembly can be absent, for example when hosted from unmanaged code, hence
            // the null checks.
            var name = Assembly.GetEntryAssembly()?.GetName().Name;
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }
        catch
        {
        }
        try
        {
            // Fallback: the running executable's file name without ".exe".
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
                return Path.GetFileNameWithoutExtension(processPath);
        }
        catch
        {
        }
        // The last fallback is the fixed storage id, so ExeFileName always has a non-empty base
        // name.
        return StorageId;
    }

    /// <summary>
    /// The ASSEMBLY name, not the product name: taken from the entry assembly, else from the running process's
    /// file, else <see cref="StorageId"/>. Resolved once.
    /// </summary>
    public static string ExeName { get; } = ResolveExeName();
}
