namespace ElreTix.Services;

/// <summary>
/// One-time move of the ProgramData state of the renamed product
/// (<c>C:\ProgramData\ElreTix-for-Drarotec</c> → <c>…\Braintec\ElreTix-for-Drarotec</c>): the settings/data folder
/// and the license-server state folder. Moves the folder in one step where possible, otherwise merges file by file
/// (an existing new file wins), removes the now-empty old folders and fixes any settings file that points into the
/// old folder. Files that cannot be moved yet stay where they are; the next start retries.
/// </summary>
public static class ProgramDataMigration
{
    /// <summary>
    /// Never throws; every outcome, including a failure partway through, comes back as a note line,
    /// so an empty list means there was nothing to migrate.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var notes = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            return notes;
        }

        try
        {
            Migrate(AppIdentity.LegacyProgramDataFolder, AppIdentity.ProgramDataFolder, "data folder", notes);
            // Both legacy folders are merged into the same target, so on a clash between them the
            // file moved first by the data-folder pass wins.
            Migrate(AppIdentity.LegacyLicenseFolder, AppIdentity.ProgramDataFolder, "license folder", notes);
            // Runs after the moves, so a settings file that was itself moved is found at its new
            // location.
            FixSettingsPaths(notes);
        }
        catch (Exception ex)
        {
            notes.Add("ProgramData migration stopped: " + ex.Message);
        }

        return notes;
    }

    private static void Migrate(string from, string to, string what, List<string> notes)
    {
        if (!Directory.Exists(from) || SamePath(from, to))
        {
            return;
        }

        if (!Directory.Exists(to))
        {
            try
            {
                // Directory.Move needs the target's parent to exist but fails if the target itself
                // exists, which the check above rules out.
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                Directory.Move(from, to);
                notes.Add($"ProgramData: moved the {what} {from} -> {to}.");
                return;
            }
            catch (Exception ex)
            {
                notes.Add($"ProgramData: could not move the {what} in one step ({ex.Message}) — merging file by file.");
            }
        }

        // merge file by file — never overwrite what is there
        var moved = 0;
        var copied = 0;
        var kept = 0;
        var stuck = 0;
        foreach (var file in SafeEnumerateFiles(from))
        {
            var rel = Path.GetRelativePath(from, file);
            var dest = Path.Combine(to, rel);
            try
            {
                if (File.Exists(dest))
                {
                    // Counts as kept even if the old copy cannot be deleted; the next run counts
                    // it again.
                    kept++;
                    TryDelete(file);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                try
                {
                    File.Move(file, dest);
                    moved++;
                }
                catch (Exception) when (!File.Exists(dest))
                {
                    File.Copy(file, dest);
                    copied++;
                    // If this delete fails the file stays in both places, and the next run counts
                    // it as kept.
                    TryDelete(file);
                }
            }
            catch
            {
                stuck++;
            }
        }

        // Runs even when files are stuck, so only the branches that still hold files survive.
        RemoveEmptyFolders(from);
        if (moved + copied + kept + stuck > 0)
        {
            notes.Add($"ProgramData: {what} {from} -> {to}: {moved} moved, {copied} copied, {kept} already there (kept the new one), {stuck} not possible yet" +
                      (Directory.Exists(from) ? " — the old folder remains until an account with the rights starts the program." : "."));
        }
    }

    /// <summary>A settings file that references the old folder is rewritten to the equivalent path under the new
    /// root.</summary>
    private static void FixSettingsPaths(List<string> notes)
    {
        var settings = Configuration.SettingsLocation.ActivePath;
        if (!File.Exists(settings))
        {
            return;
        }

        try
        {
            var text = File.ReadAllText(settings);
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var fixedText = text;
            foreach (var prefix in new[] { "%ProgramData%", common })
            {
                // Settings text is JSON, so each backslash is doubled before matching; the
                // IgnoreCase match lets a different casing of the root still be rewritten.
                var oldRoot = (prefix + "\\ElreTix-for-Drarotec\\").Replace("\\", "\\\\"); // json escaped
                var newRoot = (prefix + "\\Branovex\\ElreTix-for-Drarotec\\").Replace("\\", "\\\\");
                // Doubling "$" keeps the replacement literal, since "$" starts a substitution in
                // Regex.Replace.
                fixedText = System.Text.RegularExpressions.Regex.Replace(
                    fixedText, System.Text.RegularExpressions.Regex.Escape(oldRoot), newRoot.Replace("$", "$$"),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            if (fixedText != text)
            {
                Configuration.SettingsFile.WriteTextAtomic(settings, fixedText);
                notes.Add("ProgramData: settings that pointed into the old folder now point to " + AppIdentity.ProgramDataFolder + ".");
            }
        }
        catch (Exception ex)
        {
            notes.Add($"ProgramData: could not update paths in {settings} ({ex.Message}).");
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> SafeEnumerateFiles(string root)
    {
        try
        {
            // Materialised up front so that moving and deleting files does not disturb the
            // enumeration.
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch
        {
            // still there; harmless
        }
    }

    /// <summary>Deepest first; never throws; keeps a folder if something is still inside.</summary>
    private static void RemoveEmptyFolders(string root)
    {
        try
        {
            // Longer paths are nested deeper, so children are emptied and deleted before their
            // parents.
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
                catch
                {
                    // not empty or not ours to delete
                }
            }

            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
        catch
        {
            // whatever is left behind is harmless
        }
    }
}
