/*
 * Builds a Templates submenu whose items open the configured XML and Word report templates in an
 * external program, and export or import the template folder as a zip package. Each Word item
 * binds its StudyKind and setting name into Open. Open resolves the path through a delegate, calls
 * the service's load method when the file is missing, and resolves the path again before giving
 * up. Export and Import both use the folder that TemplatesFolder picks when the item is clicked.
 * Import calls both services' load methods after copying. Failures from the package operations are
 * reported in message boxes instead of being thrown to the caller.
 */
using ElreTix.Services;

namespace ElreTix.UI;

/// <summary>
/// The Edit ▸ Templates submenu: open the configured report / Word templates in their
/// editor, and export/import the template folder as one package, so workstations can
/// run with the same report templates.
/// </summary>
internal static class TemplateEditMenu
{
    /// <summary>
    /// The lambdas capture owner and both services, so each click acts on those same instances; the
    /// caller decides where the returned item is placed.
    /// </summary>
    public static ToolStripMenuItem Build(Form owner, ReportTemplateService xml, WordTemplateService word)
    {
        var edit = new ToolStripMenuItem("&Templates");
        edit.DropDownItems.Add(new ToolStripMenuItem("&XML report template…", null,
            (_, _) => Open(owner, "XML report template", "Report:TemplatePath", () => xml.TemplateFilePath, xml.LoadTemplate, false)));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Word(owner, "&Intraoral (FMX) Word template…", "Intraoral (FMX) Word template", StudyKind.IO, "Report:WordTemplatePathIO", word));
        edit.DropDownItems.Add(Word(owner, "&Panoramic Word template…", "Panoramic Word template", StudyKind.PX, "Report:WordTemplatePathPX", word));
        edit.DropDownItems.Add(Word(owner, "&CBCT Word template…", "CBCT Word template", StudyKind.CT, "Report:WordTemplatePathCT", word));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(new ToolStripMenuItem("&Export templates…", null,
            (_, _) => Export(owner, TemplatesFolder(xml, word))));
        edit.DropDownItems.Add(new ToolStripMenuItem("I&mport templates…", null,
            (_, _) => Import(owner, TemplatesFolder(xml, word), xml, word)));
        return edit;
    }

    /// <summary>The folder shown to the user — resolved from the configured paths, falling
    /// back to the default location when none are configured.</summary>
    private static string TemplatesFolder(ReportTemplateService xml, WordTemplateService word)
    {
        // The paths are checked in this order (XML, then IO, PX, CT), and the first one with a
        // usable directory decides; e.g. an empty XML path and an IO path of C:\T\io.docx give
        // C:\T.
        foreach (var p in new[] { xml.TemplateFilePath, word.TemplateFileFor(StudyKind.IO),
                                  word.TemplateFileFor(StudyKind.PX), word.TemplateFileFor(StudyKind.CT) })
        {
            if (string.IsNullOrEmpty(p)) continue;
            var dir = System.IO.Path.GetDirectoryName(p);
            // GetDirectoryName yields null or empty for a bare file name or a root, so such a path
            // is skipped rather than returned.
            if (!string.IsNullOrEmpty(dir)) return dir;
        }
        return TemplateLocation.ProgramDataFolder;
    }

    private static void Export(Form owner, string folder)
    {
        // These names are what the success message lists, while the count shown comes from
        // TemplatePackage.Export's return value.
        var files = TemplatePackage.TemplateFiles(folder);
        if (files.Count == 0)
        {
            MessageBox.Show(owner, "There are no templates to export in\n" + folder,
                "Export templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Title = "Export templates",
            Filter = "Template package (*.zip)|*.zip",
            FileName = $"ElreTix-templates-{Environment.MachineName}-{DateTime.Now:yyyyMMdd}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        try
        {
            int n = TemplatePackage.Export(folder, dlg.FileName);
            MessageBox.Show(owner,
                $"{n} template{(n == 1 ? "" : "s")} exported to\n{dlg.FileName}\n\n" +
                string.Join("\n", files.Select(f => "  " + System.IO.Path.GetFileName(f))),
                "Export templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "The templates could not be exported:\n\n" + ex.Message,
                "Export templates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static void Import(Form owner, string folder, ReportTemplateService xml, WordTemplateService word)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Import templates",
            Filter = "Template package (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        IReadOnlyList<string> names;
        // Any exception while reading the package's entry names is reported as "not a template
        // package", and the method stops before anything is copied.
        try { names = TemplatePackage.PeekImport(dlg.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "The file is not a template package (zip):\n\n" + ex.Message,
                "Import templates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (names.Count == 0)
        {
            MessageBox.Show(owner, "The package contains no templates (.docx / .xml).",
                "Import templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Each entry is labelled by checking whether a file of that name already exists in the
        // target folder, e.g. "  report.xml   (replaces the current one)"; the check happens
        // before the user confirms.
        var plan = names.Select(n => "  " + n + (File.Exists(System.IO.Path.Combine(folder, n)) ? "   (replaces the current one)" : "   (new)"));
        var msg = $"These templates will be copied into\n{folder}\n\n{string.Join("\n", plan)}\n\n" +
                  $"Templates of the same name are OVERWRITTEN; the current templates are saved as a backup first ({TemplatePackage.BackupFolder}). " +
                  "Close them in Word before importing.\n\nImport now?";
        // The default button is No (Button2), so pressing Enter does not start an overwrite.
        if (MessageBox.Show(owner, msg, "Import templates", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        TemplatePackage.ImportResult result;
        try { result = TemplatePackage.Import(dlg.FileName, folder); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "The templates could not be imported:\n\n" + ex.Message,
                "Import templates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The newly copied templates are read on the NEXT report — no settings path changes.
        try { xml.LoadTemplate(); } catch { }
        // A load failure is swallowed so that the import summary below is still shown.
        try { word.Load(); } catch { }
        var done = $"{result.Written.Count} template{(result.Written.Count == 1 ? "" : "s")} imported — " +
                   "used from the next report." +
                   (result.BackupPath is null ? "" : "\n\nBackup of the previous templates:\n" + result.BackupPath);
        // Any failed entry switches the icon to a warning and lists each name with its reason.
        if (result.Failed.Count > 0)
            done += "\n\nNot imported:\n" + string.Join("\n", result.Failed.Select(f => "  " + f.Name + ": " + f.Reason));
        MessageBox.Show(owner, done, "Import templates", MessageBoxButtons.OK,
            result.Failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// All three Word items share word.Load as their recreate action; only kind and setting differ
    /// between them.
    /// </summary>
    private static ToolStripMenuItem Word(Form owner, string text, string label, StudyKind kind, string setting, WordTemplateService word)
        => new(text, null, (_, _) =>
            Open(owner, label, setting, () => word.TemplateFileFor(kind), word.Load, isWord: true));

    /// <summary>Resolves the path (<paramref name="resolve"/>; after a (re)create attempt if the file is
    /// missing), opens it in the default app for its type — Word for <c>.docx</c> — and, if it isn't
    /// configured or can't be found, explains why.</summary>
    private static void Open(Form owner, string label, string setting, Func<string> resolve, Action recreate, bool isWord)
    {
        var resolved = resolve();
        // An empty result means the setting is not configured. Because this reads Length, resolve
        // must return an empty string, not null, in that case.
        if (resolved.Length == 0)
        {
            MessageBox.Show(owner,
                $"No {label} is configured ({setting} is empty), so the built-in layout is used.\n\n" +
                "Set the path in File ▸ Settings to use an editable template.",
                "Edit template", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!File.Exists(resolved))
        {
            // Missing (not generated yet, or deleted) — try to generate it now.
            try { recreate(); } catch { /* fall through to the message */ }
            // The path is resolved again because recreate may change what resolve returns.
            resolved = resolve();
        }
        // This second check catches both a recreate that threw and one that ran without producing
        // the file.
        if (!File.Exists(resolved))
        {
            MessageBox.Show(owner,
                $"The {label} could not be found or created:\n{resolved}\n\nSee the log for details.",
                "Edit template", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            if (isWord)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resolved)
                { UseShellExecute = true }); // opens .docx in Word
            }
            else
            {
                // XML — prefer the "Edit" verb, fall back to Notepad.
                var psi = new System.Diagnostics.ProcessStartInfo(resolved) { UseShellExecute = true };
                // Verbs lists the shell verbs registered for the file's extension. Without an
                // "edit" verb, Notepad is started with the path in quotes so that spaces survive.
                if (psi.Verbs.Contains("edit", StringComparer.OrdinalIgnoreCase)) psi.Verb = "edit";
                else psi = new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + resolved + "\"") { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
        }
        catch (Exception ex)
        {
            // This covers launch failures such as a file type with no associated program.
            MessageBox.Show(owner, "Could not open " + resolved + ":\n" + ex.Message,
                "Edit template", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
