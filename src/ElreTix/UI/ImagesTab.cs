using ElreTix.Integrations;
using ElreTix.Services;
using Microsoft.Extensions.Logging;

namespace ElreTix.UI;

/// <summary>
/// Images from the imaging database (Romexis here, or through the licence server): find a patient,
/// tick the images, and they are fetched and queued as one study.
/// </summary>
public sealed class ImagesTab(IImagingSource source, StudySubmitter submitter, StudyTracker tracker, ILogger<ImagesTab> log) : IAppTab
{
    public string Title => "Images";
    public int Order => 20;

    public Control CreateControl()
    {
        var root = new Panel { Dock = DockStyle.Fill };
        var search = TabParts.SearchBox("Name or patient ID");
        var patients = TabParts.NewList(("Patient", 200), ("Patient ID", 110), ("Birth date", 85), ("Sex", 40),
            ("Last image", 120), ("Images", 60));
        var images = TabParts.NewList(("Captured", 120), ("Type", 140), ("File", 300), ("Uploadable", 150));
        images.CheckBoxes = true;
        var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95 };
        type.Items.AddRange(TabLogic.StudyTypes);
        var status = TabParts.NewStatus($"Search the {source.Description} for a patient.");
        // The UID of the study this tab last queued. Only that study's end is reported in the
        // status line.
        string? queued = null;

        void Search() => TabParts.Run(root, status, "Searching patients…", () => source.SearchPatientsAsync(search.Text.Trim(), CancellationToken.None), rows =>
        {
            TabParts.Fill(patients, rows, p => [p.DisplayName, p.PatientId, p.BirthDate?.ToString("d.M.yyyy"), p.Sex,
                p.LastImageDate?.ToString("d.M.yyyy HH:mm"), p.ImageCount.ToString()]);
            images.Items.Clear();
            status.Text = $"{rows.Count} patient(s) found.";
        }, log);
        search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Search(); };

        patients.SelectedIndexChanged += (_, _) =>
        {
            // The images are cleared before anything else, so deselecting a patient leaves an
            // empty image list.
            images.Items.Clear();
            if (TabParts.Selected<ImagingPatientRow>(patients) is not { } p) return;
            TabParts.Run(root, status, "Listing the images…", () => source.GetImagesAsync(p.PatientId, CancellationToken.None), rows =>
            {
                // If the selection moved to another patient while the images loaded, the late
                // result is dropped rather than shown under the wrong name.
                if (TabParts.Selected<ImagingPatientRow>(patients) != p) return;
                TabParts.Fill(images, rows, i => [i.CaptureDate?.ToString("d.M.yyyy HH:mm"), i.ImageType, Path.GetFileName(i.SourcePath),
                    i.Uploadable ? "yes" : i.FileExists ? "no: not an image format" : "no: file not found"]);
                // The cast relies on each item's Tag holding its row, as the Upload code also
                // assumes.
                foreach (ListViewItem it in images.Items)
                    if (!((ImagingImageRow)it.Tag!).Uploadable) it.ForeColor = SystemColors.GrayText;
                status.Text = $"{rows.Count} image(s) of {p.DisplayName}. Tick the ones to upload, choose the study type, then Upload.";
            }, log);
        };
        images.ItemCheck += (_, e) =>
        {
            // A tick on an image that cannot be uploaded is reverted, so the checked items are
            // always uploadable rows. Unticking is never blocked.
            if (e.NewValue == CheckState.Checked && !((ImagingImageRow)images.Items[e.Index].Tag!).Uploadable) e.NewValue = CheckState.Unchecked;
        };

        void Upload()
        {
            if (TabParts.Selected<ImagingPatientRow>(patients) is not { } p) { status.Text = "Select a patient first."; return; }
            var rows = images.CheckedItems.Cast<ListViewItem>().Select(i => (ImagingImageRow)i.Tag!).ToList();
            if (rows.Count == 0) { status.Text = "Tick the images to upload."; return; }
            if (type.SelectedItem is not string studyType) { status.Text = "Choose the study type."; return; }
            // Progress is made here, on the UI thread, so its reports come back to it.
            var progress = new Progress<int>(n => status.Text = $"Fetching the images… {n}/{rows.Count}");
            // The job is built and submitted only after every image has been fetched. The file
            // list from the fetch becomes the job's files.
            TabParts.Run(root, status, "Fetching the images…", () => source.FetchToLocalAsync(p.PatientId, rows, progress, CancellationToken.None), files =>
            {
                var job = TabLogic.FetchedJob(source, p, files, studyType);
                if (!submitter.TrySubmit(job))
                {
                    // A refused job never runs, so the fetched copies it would have deleted are deleted here.
                    if (job.DeleteSourceFilesAlways) job.Files.ForEach(f => { try { f.Delete(); } catch { } });
                    status.Text = submitter.RefusalMessage;
                    return;
                }
                // This is set only when the submitter accepts the job, so a refused upload never
                // matches a later end notice.
                queued = job.StudyInstanceUid;
                status.Text = $"Queued {files.Count} image(s) of {p.DisplayName} as a {studyType} study at {DateTime.Now:HH:mm:ss}: uploading, then waiting for the analysis…";
            }, log);
        }

        // The notice is shown only for the last study queued here. An earlier study that ends
        // after a newer one was queued is not reported.
        TabParts.OnStudyEnded(tracker, root, uid =>
        {
            if (uid == queued) status.Text = $"The study ended at {DateTime.Now:HH:mm:ss}: reports in the output folder (the log tells of any failure).";
        });

        var lower = new Panel();
        lower.Controls.AddRange([images, TabParts.NewBar(DockStyle.Bottom, TabParts.Caption("Study type"), type, TabParts.NewButton("Upload ticked images", Upload))]);
        root.Controls.AddRange([TabParts.Halves(patients, lower), status,
            TabParts.NewBar(DockStyle.Top, search, TabParts.NewButton("Search", Search), TabParts.Caption(source.Description))]);
        return root;
    }
}
