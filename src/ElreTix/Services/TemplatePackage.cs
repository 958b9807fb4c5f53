using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTix.Services
{
    /// <summary>
    /// Export/import of the user's editable Word templates as a single portable .zip, so customisations can be
    /// moved to another machine.
    /// <para>Scope is the <i>editable</i> layer only — the template files in the writable templates folder.</para>
    /// <para>Import always snapshots the current templates folder to ProgramData\TemplateBackups first, and writes each
    /// entry to a side-file then swaps it in, so a locked/failed file (typically a template open in Word)
    /// can never half-write the user's only copy.</para>
    /// </summary>
    public static class TemplatePackage
    {
        public const string ManifestName = "elretix-templates.json";
        /// <summary>
        /// Entries larger than this are skipped on import rather than reported as failures; 50 MiB
        /// is 52,428,800 bytes.
        /// </summary>
        private const long MaxEntryBytes = 50L * 1024 * 1024; // zip-bomb / runaway guard

        /// <summary>
        /// Matched case-insensitively against Path.GetExtension, so "Report.DOCX" counts but a file
        /// with no extension never does.
        /// </summary>
        private static readonly string[] TemplateExtensions = [".docx", ".xml", ".txt", ".html", ".htm", ".rtf"];

        public static string BackupFolder => Path.Combine(AppIdentity.ProgramDataFolder, "TemplateBackups");

        /// <summary>True for the editable user templates in a folder. Excludes Word's "~$" lock files — a template
        /// open in Word has a live lock file that would otherwise be exported as a corrupt template.</summary>
        public static bool IsTemplateFile(string name) =>
            !Path.GetFileName(name).StartsWith("~$", StringComparison.Ordinal) &&
            TemplateExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

        /// <summary>The user's editable template files in the writable templates folder, sorted by name.</summary>
        public static IReadOnlyList<string> TemplateFiles(string folder)
        {
            // A missing folder reads as no templates, which also makes Import skip the backup
            // step.
            if (!Directory.Exists(folder)) return [];
            return Directory.EnumerateFiles(folder).Where(IsTemplateFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Creates the package with the current templates. Returns the number exported. Written to a side-file
        /// then swapped in so a mid-write failure can't leave a truncated .zip overwriting the previous export.</summary>
        public static int Export(string folder, string zipPath)
        {
            var files = TemplateFiles(folder);
            // The archive is built beside the target and only moved over it once the using blocks
            // have closed it, because the zip's central directory is written on dispose.
            var part = zipPath + ".part";
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                foreach (var f in files)
                {
                    // Entries are flat filenames, which is exactly what ImportableEntries accepts
                    // back; a subfolder path would be rejected on import.
                    var entry = zip.CreateEntry(Path.GetFileName(f), CompressionLevel.Optimal);
                    entry.LastWriteTime = File.GetLastWriteTime(f);
                    // ReadWrite|Delete: a template open in Word can still be copied off.
                    using var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var dst = entry.Open();
                    src.CopyTo(dst);
                }
                // The manifest goes in last and carries the same file list; import ignores it by
                // name, so it is informational only.
                var manifest = new
                {
                    App = "ElreTix for Drarotec",
                    AppVersion = typeof(TemplatePackage).Assembly.GetName().Version?.ToString(3),
                    Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    Machine = Environment.MachineName,
                    Files = files.Select(Path.GetFileName).ToArray()
                };
                // Each CreateEntry stream must be closed before the next is opened; the using here
                // closes it before the archive itself is disposed.
                using var w = new StreamWriter(zip.CreateEntry(ManifestName).Open());
                w.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            }
            // Nothing overwrites zipPath until the .part file is complete, so an earlier export
            // survives a failed one.
            File.Move(part, zipPath, overwrite: true);
            // An empty folder still yields a valid zip holding only the manifest, and returns 0.
            return files.Count;
        }

        /// <summary>The names a package contains (manifest excluded) — for a confirmation prompt before importing.</summary>
        public static IReadOnlyList<string> PeekImport(string zipPath)
        {
            using var zip = ZipFile.OpenRead(zipPath);
            return ImportableEntries(zip).Select(e => e.Name).ToList();
        }

        /// <summary>
        /// Imports the package into the writable templates folder. Snapshots the current templates first when the
        /// folder isn't empty. Each entry is extracted to a side-file then swapped in, so a locked or failed file is
        /// reported rather than half-written. Only plain filenames are honoured (no path tricks out of the folder).
        /// </summary>
        public static ImportResult Import(string zipPath, string folder)
        {
            Directory.CreateDirectory(folder);

            string? backup = null;
            // The backup is only taken when there is something to lose; an empty folder gives a
            // null BackupPath.
            if (TemplateFiles(folder).Count > 0)
            {
                Directory.CreateDirectory(BackupFolder);
                // The timestamp is only second-resolution, so two imports in the same second write
                // the same backup name and the later overwrites the earlier.
                backup = Path.Combine(BackupFolder, $"templates-before-import-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                // An exception from the backup propagates before anything in the folder is
                // touched.
                Export(folder, backup);
            }

            var written = new List<string>();
            var failed = new List<(string Name, string Reason)>();
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var e in ImportableEntries(zip))
            {
                // e.Name is already restricted to a root-level, valid filename, so dest always
                // stays inside folder.
                var dest = Path.Combine(folder, e.Name);
                var part = dest + ".import-part";
                try
                {
                    // Extracting to a side-file means a locked dest is only hit at the Move,
                    // leaving the existing template unchanged.
                    e.ExtractToFile(part, overwrite: true);
                    File.Move(part, dest, overwrite: true);
                    written.Add(e.Name);
                }
                catch (Exception ex)
                {
                    // Removes the partial side-file so no ".import-part" debris is left in the
                    // templates folder.
                    try { File.Delete(part); } catch { /* best effort */ }
                    // One failed entry does not stop the rest; each is reported with its own
                    // reason.
                    failed.Add((e.Name, ex is IOException or UnauthorizedAccessException
                        ? "the file is in use (open in Word?) or not writable"
                        : ex.Message));
                }
            }

            return new ImportResult(written, failed, backup);
        }

        /// <summary>
        /// Name is empty for directory entries, and FullName differing from Name means the entry
        /// sits under a path.
        /// </summary>
        private static IEnumerable<ZipArchiveEntry> ImportableEntries(ZipArchive zip) => zip.Entries.Where(e =>
            e.Name.Length > 0 &&
            e.FullName == e.Name &&                                     // root-level only: rejects "../"-style paths
            e.Name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !e.Name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) &&
            IsTemplateFile(e.Name) &&                                  // templates only: rejects a stray .exe/.dll/.ps1 dropped into the zip
            e.Length <= MaxEntryBytes);                                 // zip-bomb / runaway guard

        /// <param name="Written">Filenames that were extracted into the templates folder (manifest excluded).</param>
        /// <param name="Failed">Files that could not be written — typically a template open in Word — with the reason.</param>
        /// <param name="BackupPath">The pre-import snapshot zip, or null if there was nothing to back up.</param>
        public sealed record ImportResult(IReadOnlyList<string> Written, IReadOnlyList<(string Name, string Reason)> Failed, string? BackupPath);
    }
}
