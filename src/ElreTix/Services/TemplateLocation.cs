using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Where the report templates live — the one place that turns the configured,
/// environment-variable-laden path into an absolute one, and the one place that prepares
/// the ProgramData templates folder.
/// </summary>
/// <remarks>An absolute configured value is used verbatim — no creation, no copying.
/// A relative value resolves against the ProgramData folder, unless that folder turned out
/// not to be writable, in which case it resolves against <c>BaseDirectory</c>. The
/// decision is made once per process, on the first <see cref="Prepare"/>.</remarks>
public static class TemplateLocation
{
    /// <summary>The machine-wide templates folder.</summary>
    public static string ProgramDataFolder =>
        Path.Combine(AppIdentity.ProgramDataFolder, "Templates");

    private static readonly object Gate = new();

    // true = the ProgramData folder is used — decided once, so a run stays consistent
    // with its own earlier work.
    private static bool? s_programDataUsable;

    private static readonly HashSet<string> s_preparedFolders =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The effective templates folder WITHOUT any side effects: absolute configured
    /// values (env expanded) as-is, otherwise under the ProgramData folder — unless it was
    /// found not writable, then under <c>BaseDirectory</c>.</summary>
    public static string Resolve(string configured)
    {
        string folder = FolderAccess.Expand(configured);
        if (folder.Length == 0) return "";
        if (Path.IsPathRooted(folder)) return Path.GetFullPath(folder);
        // Before Prepare has decided, the state is null and the ProgramData folder is assumed.
        bool programData = s_programDataUsable != false;
        return Path.GetFullPath(Path.Combine(
            programData ? AppIdentity.ProgramDataFolder : AppContext.BaseDirectory, folder));
    }

    /// <summary>The effective templates folder WITH preparation: on first use decides whether
    /// the ProgramData folder is usable (granting all users modify access where possible).
    /// When it is, the target's folder is created and a template that exists only next to
    /// the program is copied there once.</summary>
    public static string Prepare(string configured, Microsoft.Extensions.Logging.ILogger log)
    {
        string folder = FolderAccess.Expand(configured);
        if (folder.Length == 0) return "";
        if (Path.IsPathRooted(folder)) return Path.GetFullPath(folder);

        // The lock makes the one-time usability check and the prepared-folder set consistent
        // across threads.
        lock (Gate)
        {
            if (s_programDataUsable is null)
            {
                // The ACL result text is used only for logging; usability is decided by the
                // existence and write-probe checks.
                string? acl = FolderAccess.EnsureUsersCanModify(ProgramDataFolder);
                s_programDataUsable = Directory.Exists(ProgramDataFolder) && CanWrite(ProgramDataFolder);
                if (s_programDataUsable == false)
                    log.LogWarning("Templates: {Folder} cannot be written ({Reason}) — templates stay next to the program.",
                        ProgramDataFolder, acl ?? "access denied");
                else if (acl is not null && acl != "not Windows")
                    log.LogDebug("Templates: could not give all users write access to {Folder} ({Reason}).",
                        ProgramDataFolder, acl);
            }

            string path = Resolve(folder);
            // When ProgramData is not writable, nothing is created or copied; the BaseDirectory
            // path is used directly.
            if (!s_programDataUsable.Value) return path; // templates stay next to the program

            try
            {
                string? parent = Path.GetDirectoryName(path);
                // The prepared-folder set makes each parent folder's creation check run once per
                // process.
                if (!string.IsNullOrEmpty(parent) && s_preparedFolders.Add(parent) && !Directory.Exists(parent))
                    Directory.CreateDirectory(parent);

                // one-time copy of a template that exists only next to the program
                string legacy = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, folder));
                // The copy only fills a missing target and never overwrites an existing
                // ProgramData template.
                if (!File.Exists(path) && File.Exists(legacy))
                {
                    File.Copy(legacy, path, false);
                    log.LogInformation(
                        "Templates: {Legacy} copied to {Target} — from now on only the ProgramData copy is used.", legacy, path);
                }
            }
            catch (Exception ex)
            {
                // Preparation failures are logged and the path is still returned, so callers
                // proceed and fail on their own access.
                log.LogWarning(ex, "Templates: could not prepare {Target}.", path);
            }
            return path;
        }
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            // The process id in the probe name keeps concurrent processes from colliding on the
            // same probe file.
            string probe = Path.Combine(folder, $".write-test-{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
