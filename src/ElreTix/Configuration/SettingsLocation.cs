using System.Linq;

using ElreTix.Services;

namespace ElreTix.Configuration;

/// <summary>
/// Where the application reads its settings.
/// <para>
/// <c>appsettings.json</c> next to the program is the <b>template</b> the installer ships.
/// <see cref="Ensure"/> copies it once to a <c>Settings</c> folder under ProgramData, shared
/// by every account, and from then on the program reads and writes that copy. Until the
/// copy exists, the shipped file is used.
/// </para>
/// </summary>
public static class SettingsLocation
{
    public const string FileName = "appsettings.json";

    /// <summary>Where the live settings file lives (writable, shared).</summary>
    public static string ProgramDataFolder => Path.Combine(AppIdentity.ProgramDataFolder, "Settings");
    /// <summary>
    /// The shared settings file. ActivePath switches to it as soon as it exists.
    /// </summary>
    public static string ProgramDataPath => Path.Combine(ProgramDataFolder, FileName);

    /// <summary>The template that ships with the program; never modified.</summary>
    public static string ShippedPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// The <see cref="ProgramDataPath"/> copy when it exists, otherwise the shipped file.
    /// </summary>
    public static string ActivePath => File.Exists(ProgramDataPath) ? ProgramDataPath : ShippedPath;

    /// <summary>True once the shared copy under ProgramData exists.</summary>
    public static bool UsesProgramData => File.Exists(ProgramDataPath);

    /// <summary>
    /// Ensures the <see cref="ProgramDataPath"/> copy exists. An existing file is left as
    /// it is. Returns a message for the operator, or <c>null</c> when there is nothing to say.
    /// </summary>
    public static string? Ensure()
    {
        try
        {
            // The folder grant is reapplied each start, so a copy created while the grant failed
            // can still become writable later.
            if (File.Exists(ProgramDataPath))
            {
                // Reassert the Users grant on the folder of the existing settings file.
                FolderAccess.EnsureUsersCanModify(ProgramDataFolder);
                return null;
            }

            Directory.CreateDirectory(ProgramDataFolder);
            var access = FolderAccess.EnsureUsersCanModify(ProgramDataFolder);

            string where;
            if (File.Exists(ShippedPath))
            {
                // overwrite:false makes a concurrent start that already created the copy throw,
                // which is reported below rather than clobbering its file.
                File.Copy(ShippedPath, ProgramDataPath, overwrite: false);
                var comments = Path.Combine(AppContext.BaseDirectory, "appsettings.comments.json");
                if (File.Exists(comments))
                    File.Copy(comments, Path.Combine(ProgramDataFolder, "appsettings.comments.json"), overwrite: false);
                where = "copied from " + ShippedPath;
            }
            else
            {
                // Without a shipped file, the embedded template is written instead.
                var template = SettingsUpgrade.LoadTemplateText();
                if (template is not null)
                {
                    // Written without the atomic helper, because no reader can see a previous
                    // version of this file yet.
                    File.WriteAllText(ProgramDataPath, template);
                    where = "created from the built-in defaults (no " + FileName + " next to the program)";
                }
                else
                {
                    return "Settings: no " + FileName + " next to the program and no built-in defaults — nothing created.";
                }
            }

            var message = $"Settings: {ProgramDataPath} {where}. From now on the program reads and writes only this file.";
            // The copy stays usable even when the grant failed; the failure is added to the
            // message, not treated as an error.
            return access is null ? message : message + " (Could not give all users write access: " + access + ".)";
        }
        catch (Exception ex)
        {
            // ActivePath still points at the shipped file here, unless the copy was written before
            // the failure.
            return $"Settings: could not create {ProgramDataPath} ({ex.Message}) — using {ShippedPath}.";
        }
    }

    /// <summary>
    /// Points a <see cref="Microsoft.Extensions.Configuration.IConfigurationBuilder"/> at
    /// the ProgramData copy. The existing <c>appsettings.json</c> source is replaced rather
    /// than another one added, so the file next to the program is not loaded as well.
    /// </summary>
    public static void UseIn(Microsoft.Extensions.Configuration.IConfigurationBuilder configuration)
    {
        // Until the shared copy exists, the builder's default source for the shipped file is left
        // alone.
        if (!UsesProgramData) return;

        var sources = configuration.Sources;
        for (var i = 0; i < sources.Count; i++)
        {
            // Only a source added by the bare file name is replaced. A source registered with
            // another path does not match, and the shared file is then added as an extra source
            // after it.
            if (sources[i] is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource existing &&
                string.Equals(existing.Path, FileName, StringComparison.OrdinalIgnoreCase))
            {
                sources[i] = new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource
                {
                    Path = FileName,
                    Optional = true,
                    ReloadOnChange = existing.ReloadOnChange,
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(ProgramDataFolder),
                };
                return;
            }
        }

        // No existing source matched, so the shared file is appended. It is added last, so it
        // overrides the earlier sources.
        Microsoft.Extensions.Configuration.JsonConfigurationExtensions.AddJsonFile(
            configuration, ProgramDataPath, optional: true, reloadOnChange: true);
    }
}
