using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ElreTix.Services;

/// <summary>
/// Removes what the app wrote under its pre-1.7.0 identity ("Branovex-Drarotec-Reports" — the
/// data folder under ProgramData and %LOCALAPPDATA%, the SOFTWARE\Branovex\Drarotec-Reports trial
/// record, the HKCU\...\Run\Branovex-Drarotec-Reports autostart value).
///
/// The store files in the old folder (<c>processed-studies.json</c>, <c>appsettings.json</c>,
/// <c>appsettings.comments.json</c>) are MOVED into the ElreTix-for-Drarotec folder, but only onto a
/// name that is not there yet — when the destination already exists, the old file is deleted instead,
/// since the pair is never merged. Every other file in the old folder is deleted, and once all files
/// are out the emptied folder goes too.
///
/// It never fails the caller: anything it could not move or delete stays behind and the next start
/// retries.
/// </summary>
public static class LegacyMigration
{
    private static readonly string[] Carry = { "processed-studies.json", "appsettings.json", "appsettings.comments.json" };
    private const string LegacyTrialRegSubKey = @"SOFTWARE\Branovex\Drarotec-Reports";

    /// <summary>
    /// Returns human-readable notes about what was done, for the caller to log. Empty when there was
    /// nothing pre-1.7.0 to clean up.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var notes = new List<string>();
        try
        {
            CleanFolder(Environment.SpecialFolder.CommonApplicationData, notes);
            CleanFolder(Environment.SpecialFolder.LocalApplicationData, notes);
            if (OperatingSystem.IsWindows())
            {
                DeleteTrialRecord(notes);
                RenameAutostart(notes);
            }
        }
        catch (Exception ex)
        {
            notes.Add("clean-up of the pre-1.7.0 data stopped: " + ex.Message);
        }
        return notes;
    }

    private static void CleanFolder(Environment.SpecialFolder root, List<string> notes)
    {
        string parent;
        try { parent = Environment.GetFolderPath(root); }
        catch { return; }
        if (string.IsNullOrEmpty(parent)) return;

        var legacy = Path.Combine(parent, "Branovex-Drarotec-Reports");
        var current = Path.Combine(parent, "ElreTix-for-Drarotec");
        if (!Directory.Exists(legacy)) return;

        string[] files;
        try { files = Directory.GetFiles(legacy); }
        catch (Exception ex)
        {
            notes.Add(legacy + " could not be read: " + ex.Message);
            return;
        }

        int moved = 0, removed = 0, failed = 0;
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            // Names are matched case-insensitively, as Windows file names are.
            if (Carry.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                var dest = Path.Combine(current, name);
                try
                {
                    if (File.Exists(dest))
                    {
                        // The file already at the destination wins. The legacy copy is discarded
                        // rather than overwriting it.
                        File.Delete(file);   // newer data already owns that name — never merged
                        removed++;
                    }
                    else
                    {
                        // The target folder is created only when a file actually moves there.
                        Directory.CreateDirectory(current);
                        File.Move(file, dest);
                        moved++;
                    }
                }
                catch { failed++; }
            }
            else
            {
                // Files that are not carried over are deleted.
                try { File.Delete(file); removed++; }
                catch { failed++; }
            }
        }

        // "removed" counts both superseded store files and deleted non-store files.
        if (moved + removed > 0)
        {
            notes.Add($"pre-1.7.0 folder {legacy}: {moved} file(s) moved to {current}, {removed} unreadable store file(s) deleted"
                      + (failed > 0 ? $", {failed} left (no rights or in use — retried next start)" : ""));
        }
        else if (failed > 0)
        {
            notes.Add($"pre-1.7.0 folder {legacy}: {failed} file(s) could not be moved or deleted (no rights or in use) — retried next start");
        }

        // Only once every file is actually out; otherwise the folder — and with it the pending
        // work — is still exactly what the next start needs.
        if (failed == 0)
        {
            // A subfolder also keeps the legacy folder alive, because GetFiles only handled
            // top-level files.
            try { if (!Directory.EnumerateFileSystemEntries(legacy).Any()) Directory.Delete(legacy); }
            catch { /* folder still in use — next start */ }
        }
    }

    [SupportedOSPlatform("windows")]
    private static void DeleteTrialRecord(List<string> notes)
    {
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                // The parent key opens writable because the subkey is deleted through it. On a
                // path without the key, Path helpers split "SOFTWARE\Branovex" from
                // "Drarotec-Reports".
                using var parent = hive.OpenSubKey(Path.GetDirectoryName(LegacyTrialRegSubKey)!, writable: true);
                if (parent is null) continue;
                var leaf = Path.GetFileName(LegacyTrialRegSubKey);
                if (parent.GetSubKeyNames().Contains(leaf, StringComparer.OrdinalIgnoreCase))
                {
                    parent.DeleteSubKeyTree(leaf, throwOnMissingSubKey: false);
                    notes.Add($"pre-1.7.0 trial record {hive.Name}\\{LegacyTrialRegSubKey} deleted");
                }
            }
            catch { /* no right (HKLM) or no key — nothing to clean up here */ }
        }
    }

    [SupportedOSPlatform("windows")]
    private static void RenameAutostart(List<string> notes)
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(runKey, writable: true);
            // Only a string value counts as the legacy entry; a missing Run key or another value
            // type leaves everything unchanged.
            if (run?.GetValue("Branovex-Drarotec-Reports") is not string)
                return;

            // Point a new ElreTix-for-Drarotec entry at the current executable when none exists yet;
            // then the old value is gone.
            var exe = Environment.ProcessPath;
            // An existing new entry is kept as is. Quoting the path keeps one with spaces
            // launchable.
            if (!string.IsNullOrEmpty(exe) && run.GetValue("ElreTix-for-Drarotec") is null)
                run.SetValue("ElreTix-for-Drarotec", "\"" + exe + "\"");
            run.DeleteValue("Branovex-Drarotec-Reports", throwOnMissingValue: false);
            notes.Add("autostart entry renamed to ElreTix-for-Drarotec and pointed at " + exe);
        }
        catch { /* autostart not readable/writable — nothing to clean up */ }
    }
}
