using ElreTix.Integrations;
using ElreTix.Models;
using ElreTix.Services;
using Microsoft.Extensions.Logging;

namespace ElreTix.UI;

/// <summary>
/// Manual upload: files or a folder (picked or dropped) are grouped into studies; each study gets
/// a study type and a Drarotec patient, is queued through <see cref="StudySubmitter"/>, and its
/// row shows its state until <see cref="StudyTracker.Ended"/>.
/// </summary>
public sealed class UploadTab(StudySubmitter submitter, StudyTracker tracker, DicomService dicom,
    AnalysisRepullService drarotec, ILogger<UploadTab> log) : IAppTab
{
    public string Title => "Upload";
    public int Order => 10;

    /// <summary>A found study with the choices made for it and its job's UID once queued.</summary>
    private sealed class Entry(StudyJob found)
    {
        public StudyJob Found { get; } = found;
        public string Type { get; set; } = TabLogic.DefaultType(found);
        public string State { get; set; } = "Ready";
        public string? QueuedUid { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>A choice in the Drarotec patient box.</summary>
    private sealed record Target(string Text, string? Uid, bool New)
    {
        public override string ToString() => Text;
    }

    public Control CreateControl()
    {
        var root = new Panel { Dock = DockStyle.Fill };
        var list = TabParts.NewList(("Patient", 170), ("Patient ID", 100), ("Birth date", 80), ("Modality", 65),
            ("Files", 45), ("Study type", 85), ("Status", 330));
        list.AllowDrop = true;
        var status = TabParts.NewStatus("Add files or a folder, or drop them on the list.");
        var last = new TextBox { Width = 130 };
        var first = new TextBox { Width = 110 };
        var id = new TextBox { Width = 100 };
        var born = TabParts.DateBox();
        var sex = TabParts.SexBox();
        var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95 };
        type.Items.AddRange(TabLogic.StudyTypes);
        var target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
        Entry? current = null;

        ListViewItem? ItemOf(Entry e) => list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == e);
        void Paint(Entry e)
        {
            if (ItemOf(e) is not { } it) return;
            var p = e.Found.Patient;
            string[] cells = [p.FullName, p.ExternalId, p.BirthDate?.ToString("d.M.yyyy") ?? "",
                e.Found.StudyInstanceUid.Length == 0 ? "images" : e.Found.Modality, e.Found.Files.Count.ToString(), e.Type, e.State];
            for (var i = 0; i < cells.Length; i++) it.SubItems[i].Text = cells[i];
        }
        void ResetTargets()
        {
            target.Items.Clear();
            target.Items.Add(new Target("Match by patient ID, or create", null, false));
            target.Items.Add(new Target("New patient", null, true));
            target.SelectedIndex = 0;
        }
        // The fields edit the selected study; they are kept when another one is selected.
        void Save(Entry e)
        {
            e.Found.Patient = new PatientInfo
            {
                LastName = last.Text.Trim(), FirstName = first.Text.Trim(), ExternalId = id.Text.Trim(),
                BirthDate = TabParts.GetDate(born), Sex = sex.Text,
            };
            e.Type = type.Text;
            Paint(e);
        }
        void Load(Entry? e)
        {
            current = e;
            var p = e?.Found.Patient ?? new PatientInfo();
            last.Text = p.LastName; first.Text = p.FirstName; id.Text = p.ExternalId;
            TabParts.SetDate(born, p.BirthDate);
            sex.SelectedItem = sex.Items.Contains(p.Sex) ? p.Sex : "";
            type.SelectedItem = e?.Type;
            ResetTargets();
        }
        list.SelectedIndexChanged += (_, _) =>
        {
            if (current is not null) Save(current);
            Load(TabParts.Selected<Entry>(list));
        };

        void Add(string[] paths)
        {
            if (paths.Length == 0) return;
            TabParts.Run(root, status, "Reading the files…", () => Task.FromResult(TabLogic.Collect(dicom, paths)), found =>
            {
                foreach (var study in found.Studies)
                {
                    var e = new Entry(study);
                    list.Items.Add(new ListViewItem([.. Enumerable.Repeat("", 7)]) { Tag = e });
                    Paint(e);
                }
                status.Text = $"{found.Studies.Count} study(ies) found"
                    + (found.Skipped > 0 ? $"; {found.Skipped} file(s) left out, neither DICOM nor an image" : "")
                    + ". Select one, check its patient and study type, then Upload.";
                if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
            }, log);
        }
        list.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        list.DragDrop += (_, e) => Add(e.Data?.GetData(DataFormats.FileDrop) as string[] ?? []);

        void PickFiles()
        {
            using var dlg = new OpenFileDialog { Multiselect = true, Title = "Files to upload", Filter = "All files (*.*)|*.*" };
            if (dlg.ShowDialog(root) == DialogResult.OK) Add(dlg.FileNames);
        }
        void PickFolder()
        {
            using var dlg = new FolderBrowserDialog { Description = "Folder with the study", UseDescriptionForTitle = true };
            if (dlg.ShowDialog(root) == DialogResult.OK) Add([dlg.SelectedPath]);
        }
        void Clear()
        {
            foreach (var it in list.Items.Cast<ListViewItem>().ToList())
                if (it.Tag is Entry { QueuedUid: var uid } && (uid is null || !submitter.IsActive(uid))) list.Items.Remove(it);
        }

        void FindMatches()
        {
            if (current is not { } e) { status.Text = "Select a study first."; return; }
            Save(e);
            var p = e.Found.Patient;
            TabParts.Run(root, status, "Searching Drarotec patients…",
                () => drarotec.FindPatientMatchesAsync(p.FirstName, p.LastName, p.BirthDate, p.ExternalId, CancellationToken.None), matches =>
                {
                    ResetTargets();
                    foreach (var m in matches)
                        target.Items.Add(new Target($"{m.DisplayName}, ID {m.PatientId}, born {TabParts.Day(m.DateOfBirth)}", m.Uid, false));
                    status.Text = matches.Count == 0 ? "No Drarotec patient matches; the upload creates one."
                        : $"{matches.Count} Drarotec patient(s) match: choose one under Drarotec patient.";
                    if (matches.Count > 0) target.DroppedDown = true;
                }, log);
        }

        void Submit()
        {
            if (current is not { } e) { status.Text = "Select a study first."; return; }
            // The images get a new UID on every upload, so the tracker alone would not refuse a second click.
            if (e.QueuedUid is { } queued && submitter.IsActive(queued)) { status.Text = "This study is already queued or uploading."; return; }
            Save(e);
            var choice = (Target)target.SelectedItem!;
            var job = TabLogic.ToJob(e.Found, e.Found.Patient, e.Type, choice.Uid, choice.New);
            if (!submitter.TrySubmit(job))
            {
                status.Text = submitter.IsActive(job.StudyInstanceUid) ? "This study is already queued or uploading." : submitter.RefusalMessage;
                return;
            }
            e.QueuedUid = job.StudyInstanceUid;
            e.Cancelled = false;
            e.State = $"Queued {DateTime.Now:HH:mm:ss}: uploading, then waiting for the analysis…";
            Paint(e);
            status.Text = $"Queued {job.Files.Count} file(s) as a {e.Type} study.";
        }

        void Cancel()
        {
            if (current is not { QueuedUid: { } uid } e || !submitter.TryCancel(uid)) { status.Text = "The selected study is not queued or uploading."; return; }
            e.Cancelled = true;
            e.State = "Cancelling…";
            Paint(e);
        }

        TabParts.OnStudyEnded(tracker, root, uid =>
        {
            foreach (var e in list.Items.Cast<ListViewItem>().Select(i => (Entry)i.Tag!).Where(e => e.QueuedUid == uid))
            {
                e.State = e.Cancelled ? $"Cancelled {DateTime.Now:HH:mm:ss}"
                    : $"Ended {DateTime.Now:HH:mm:ss}: reports in the output folder (the log tells of any failure)";
                Paint(e);
            }
        });
        type.SelectedIndexChanged += (_, _) => { if (current is not null) { current.Type = type.Text; Paint(current); } };

        var fields = TabParts.NewBar(DockStyle.Bottom,
            TabParts.Caption("Last name"), last, TabParts.Caption("First name"), first, TabParts.Caption("Patient ID"), id,
            TabParts.Caption("Birth date"), born, TabParts.Caption("Sex"), sex);
        fields.SetFlowBreak(sex, true);
        fields.Controls.AddRange([TabParts.Caption("Study type"), type, TabParts.Caption("Drarotec patient"), target,
            TabParts.NewButton("Find matches", FindMatches), TabParts.NewButton("Upload", Submit), TabParts.NewButton("Cancel upload", Cancel)]);
        var bar = TabParts.NewBar(DockStyle.Top, TabParts.NewButton("Add files…", PickFiles),
            TabParts.NewButton("Add folder…", PickFolder), TabParts.NewButton("Clear list", Clear));
        root.Controls.AddRange([list, fields, status, bar]);
        Load(null);
        return root;
    }
}

/// <summary>
/// What the upload tabs decide apart from drawing: which files form which study, and the job
/// queued for a study.
/// </summary>
public static class TabLogic
{
    /// <summary>The study types a manual upload offers.</summary>
    public static readonly string[] StudyTypes = ["PANORAMA", "CBCT", "FMX", "PHOTO"];

    /// <summary>The studies found among some files and folders, and how many files were neither DICOM nor an image.</summary>
    public sealed record Collected(List<StudyJob> Studies, int Skipped);

    /// <summary>
    /// Folders are taken with their subfolders and DICOMDIRs expanded; the DICOM files are grouped
    /// into their studies, and the images (judged by content) form one more study with an empty
    /// study UID, to which the operator gives the patient.
    /// </summary>
    public static Collected Collect(DicomService dicom, IEnumerable<string> paths)
    {
        var files = dicom.ExpandDicomDirs(paths.SelectMany(p =>
            Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories) : new[] { p }));
        var dicomFiles = files.Where(dicom.IsDicomFile).ToList();
        var images = files.Except(dicomFiles).Where(ImageNormalizerService.IsRasterByMagic).ToList();
        var studies = dicom.GroupIntoStudies(dicomFiles).ToList();
        if (images.Count > 0)
            studies.Add(new StudyJob { Files = [.. images.Select(f => new FileInfo(f))] });
        return new Collected(studies, files.Count - dicomFiles.Count - images.Count);
    }

    /// <summary>The study type offered first: the one the modality implies, PHOTO for images.</summary>
    public static string DefaultType(StudyJob found) =>
        found.StudyInstanceUid.Length == 0 ? "PHOTO" : StudyKinds.ResolveStudyType(found, "AUTO");

    /// <summary>
    /// The job for a study from <see cref="Collect"/>. A DICOM study keeps its UID, so the folder
    /// watcher and the UI never queue it twice; the images get a new manual job. The found study is
    /// copied, so later edits in the tab never reach a queued job.
    /// </summary>
    public static StudyJob ToJob(StudyJob found, PatientInfo patient, string studyType, string? patientUid, bool forceNewPatient) =>
        found.StudyInstanceUid.Length == 0
            ? StudySubmitter.BuildManualJob(patient, found.Files.Select(f => f.FullName), studyType, patientUid, forceNewPatient)
            : StudySubmitter.MarkManual(new StudyJob
            {
                StudyInstanceUid = found.StudyInstanceUid, Patient = patient, StudyDate = found.StudyDate, Files = [.. found.Files],
                Modality = found.Modality, StudyTypeOverride = studyType, ResolvedPatientUid = patientUid, ForceNewPatient = forceNewPatient,
            });

    /// <summary>The job for images fetched from an imaging source; the source's own copies are deleted once it has run.</summary>
    public static StudyJob FetchedJob(IImagingSource source, ImagingPatientRow patient, IEnumerable<string> files, string studyType)
    {
        var job = StudySubmitter.BuildManualJob(new PatientInfo
        {
            ExternalId = patient.PatientId, FirstName = patient.FirstName ?? "", LastName = patient.LastName ?? "",
            BirthDate = patient.BirthDate, Sex = patient.Sex ?? "",
        }, files, studyType, null, false);
        job.DeleteSourceFilesAlways = source.DeletesFetchedFiles;
        return job;
    }
}

/// <summary>Controls, formats and the off-thread runner the tabs share.</summary>
internal static class TabParts
{
    public static ListView NewList(params (string Name, int Width)[] columns)
    {
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        foreach (var (name, width) in columns) list.Columns.Add(name, width);
        return list;
    }

    public static Button NewButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, UseVisualStyleBackColor = true };
        button.Click += (_, _) => click();
        return button;
    }

    public static FlowLayoutPanel NewBar(DockStyle dock, params Control[] controls)
    {
        var bar = new FlowLayoutPanel { Dock = dock, AutoSize = true, Padding = new Padding(4) };
        bar.Controls.AddRange(controls);
        return bar;
    }

    public static Label NewStatus(string text) => new()
    {
        Dock = DockStyle.Bottom, Height = 26, Text = text, AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 6, 0),
    };

    public static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 8, 0, 0) };

    public static TextBox SearchBox(string hint) => new() { Width = 220, PlaceholderText = hint };

    /// <summary>Two controls stacked, each taking half the height.</summary>
    public static Control Halves(Control top, Control bottom)
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        top.Dock = bottom.Dock = DockStyle.Fill;
        table.Controls.Add(top, 0, 0);
        table.Controls.Add(bottom, 0, 1);
        return table;
    }

    /// <summary>A birth date box whose tick box says whether a date is given.</summary>
    public static DateTimePicker DateBox() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "d.M.yyyy", ShowCheckBox = true, Width = 115,
    };

    public static DateOnly? GetDate(DateTimePicker box) => box.Checked ? DateOnly.FromDateTime(box.Value) : null;

    public static void SetDate(DateTimePicker box, DateOnly? date)
    {
        box.Value = (date ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        box.Checked = date is not null;
    }

    /// <summary>Sex as <see cref="PatientInfo.Sex"/> holds it.</summary>
    public static ComboBox SexBox()
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 50 };
        box.Items.AddRange(["", "M", "F"]);
        return box;
    }

    public static T? Selected<T>(ListView list) where T : class =>
        list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as T : null;

    public static void Fill<T>(ListView list, IEnumerable<T> rows, Func<T, string?[]> cells) where T : notnull
    {
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var row in rows) list.Items.Add(new ListViewItem([.. cells(row).Select(c => c ?? "")]) { Tag = row });
        list.EndUpdate();
    }

    /// <summary>A server time stamp in local time, or the text as it came.</summary>
    public static string When(string? stamp) =>
        DateTimeOffset.TryParse(stamp, out var t) ? t.ToLocalTime().ToString("d.M.yyyy HH:mm") : stamp ?? "";

    /// <summary>A server date (yyyy-MM-dd) as d.M.yyyy, or the text as it came.</summary>
    public static string Day(string? date) =>
        DateOnly.TryParseExact(date?.Length >= 10 ? date[..10] : date, "yyyy-MM-dd", out var d) ? d.ToString("d.M.yyyy") : date ?? "";

    public static string[] AnalysisCells(AnalysisRow r) =>
        [When(r.Summary.CreatedAt), r.Modality, r.Summary.AnalysisType, r.Summary.StatusText, r.Patient?.DisplayName ?? "", r.Patient?.PatientId ?? ""];

    /// <summary>
    /// Calls <paramref name="ended"/> on the UI thread (this one) with the UID of each study that
    /// ends while <paramref name="root"/> is there.
    /// </summary>
    public static void OnStudyEnded(StudyTracker tracker, Control root, Action<string> ended)
    {
        var ui = SynchronizationContext.Current!;
        // Ended fires on a pipeline thread; a failure here must never reach the pipeline.
        void OnEnded(string uid)
        {
            try { ui.Post(_ => { if (!root.IsDisposed) ended(uid); }, null); }
            catch { /* the window is gone */ }
        }
        tracker.Ended += OnEnded;
        root.Disposed += (_, _) => tracker.Ended -= OnEnded;
    }

    /// <summary>
    /// Runs <paramref name="work"/> off the UI thread with the tab disabled, then <paramref name="done"/>
    /// on the UI thread (the await returns through its context); a failure is logged and shown.
    /// </summary>
    public static async void Run<T>(Control root, Label status, string busy, Func<Task<T>> work, Action<T> done, ILogger log)
    {
        status.Text = busy;
        root.Enabled = false;
        root.UseWaitCursor = true;
        T result;
        try { result = await Task.Run(work); }
        catch (Exception ex)
        {
            log.LogWarning(ex, "{Action} failed.", busy.TrimEnd('…'));
            status.Text = "Failed: " + ex.Message;
            return;
        }
        finally { root.Enabled = true; root.UseWaitCursor = false; }
        done(result);
    }

    /// <summary>Recreates the reports of a complete analysis into the output folder.</summary>
    public static void Recreate(Control root, Label status, AnalysisRepullService drarotec, AnalysisRow? row, ILogger log)
    {
        if (row is null) { status.Text = "Select an analysis first."; return; }
        if (!row.Summary.Complete) { status.Text = $"The analysis is {row.Summary.StatusText.ToLowerInvariant()}; reports can be recreated once it is complete."; return; }
        Run(root, status, "Recreating the reports…", () => drarotec.RepullAsync(row.Summary.Uid, CancellationToken.None),
            path => status.Text = $"Reports written: {path}*", log);
    }

    /// <summary>Opens the Drarotec web page <paramref name="resolve"/> finds.</summary>
    public static void OpenWeb(Control root, Label status, Func<Task<string?>> resolve, ILogger log) =>
        Run(root, status, "Asking Drarotec for the web link…", resolve, url => status.Text =
            url is null ? "Drarotec gave no web link for it."
            : DrarotecWebLink.Open(url, log) ? "Opened in the browser." : "The browser could not be started (see the log).", log);
}
