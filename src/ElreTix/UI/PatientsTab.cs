/*
 * Builds the Patients tab: a search bar with buttons, a patient list above an analysis list, and a
 * status line. Local functions inside CreateControl share these controls. Each remote call goes
 * through TabParts.Run with the root, the status label and a progress text, and a callback applies
 * its result. Show refills the patient list and empties the analysis list. Selecting a patient
 * lists that patient's analyses, while creating or editing replaces the list with the one returned
 * record and selects it. Ask is a modal editor that returns null on cancel.
 */
using ElreTix.Models;
using ElreTix.Services;
using Microsoft.Extensions.Logging;

namespace ElreTix.UI;

/// <summary>
/// Drarotec patients: the latest, or found by name, ID or birth date; create or edit one, list its
/// analyses, recreate an analysis' reports, open the patient's Drarotec page.
/// </summary>
public sealed class PatientsTab(AnalysisRepullService drarotec, ILogger<PatientsTab> log) : IAppTab
{
    public string Title => "Patients";
    /// <summary>
    /// Sets the tab's place among the tabs, which are sorted by Order.
    /// </summary>
    public int Order => 30;

    /// <summary>How many of the latest patients the list shows.</summary>
    private const int Latest = 200;

    public Control CreateControl()
    {
        var root = new Panel { Dock = DockStyle.Fill };
        // The hint lists the query forms accepted: a name, an ID or a day.month.year birth date.
        var search = TabParts.SearchBox("Name, ID or d.M.yyyy");
        // Caption and width pairs, one per column.
        var patients = TabParts.NewList(("Patient", 220), ("Patient ID", 120), ("Birth date", 85), ("Sex", 60), ("Last change", 120));
        var analyses = TabParts.NewList(("Created", 120), ("Modality", 70), ("Type", 130), ("Status", 100));
        var status = TabParts.NewStatus("");

        void Show(IReadOnlyList<PatientDetails> rows, string what)
        {
            // A LastChange of DateTimeOffset.MinValue shows blank rather than as the year 1. Other
            // values are converted to local time as d.M.yyyy HH:mm.
            TabParts.Fill(patients, rows, p => [p.DisplayName, p.PatientId, TabParts.Day(p.DateOfBirth), p.SexLabel,
                p.LastChange == DateTimeOffset.MinValue ? "" : p.LastChange.ToLocalTime().ToString("d.M.yyyy HH:mm")]);
            // A new patient list makes any analyses shown for an earlier selection meaningless.
            analyses.Items.Clear();
            status.Text = $"{rows.Count} {what}.";
        }
        // Fetches at most Latest (200) patients.
        void ListLatest() => TabParts.Run(root, status, "Loading the latest patients…",
            () => drarotec.ListPatientsAsync(Latest, CancellationToken.None), rows => Show(rows, "latest patient(s)"), log);
        void Search() => TabParts.Run(root, status, "Searching patients…",
            () => drarotec.SearchPatientsAsync(search.Text, CancellationToken.None), rows => Show(rows, "patient(s) found"), log);
        // Only Enter in the box, or the Search button, starts a search; typing alone does not.
        search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Search(); };

        patients.SelectedIndexChanged += (_, _) =>
        {
            // Cleared before the selection check, so deselecting also empties the analysis list.
            analyses.Items.Clear();
            if (TabParts.Selected<PatientDetails>(patients) is not { } p) return;
            TabParts.Run(root, status, "Listing the analyses…", () => drarotec.ListForPatientAsync(p, CancellationToken.None), rows =>
            {
                // The selection can change while the call runs. Results for a patient no longer
                // selected are dropped, so the list never shows another patient's analyses.
                if (TabParts.Selected<PatientDetails>(patients) != p) return;
                TabParts.Fill(analyses, rows, TabParts.AnalysisCells);
                status.Text = $"{rows.Count} analysis(es) of {p.DisplayName}.";
            }, log);
        };

        // The edited or created record replaces the list, so the change is seen at once.
        void Created(PatientDetails p, string what)
        {
            Show([p], what);
            // Selecting the single row raises SelectedIndexChanged, which lists the new record's
            // analyses.
            patients.Items[0].Selected = true;
        }
        void New()
        {
            // Starts from a blank record with the ID field enabled.
            if (Ask(root, "New Drarotec patient", new PatientInfo(), withId: true) is not { } info) return;
            TabParts.Run(root, status, "Creating the patient…", () => drarotec.CreatePatientAsync(info, CancellationToken.None),
                p => Created(p, "patient created"), log);
        }
        void Edit()
        {
            if (TabParts.Selected<PatientDetails>(patients) is not { } row) { status.Text = "Select a patient first."; return; }
            // The current record is fetched first, so the editor never starts from a stale row.
            TabParts.Run(root, status, "Loading the patient…", () => drarotec.GetPatientAsync(row.Uid, CancellationToken.None), fresh =>
            {
                // When the fetch returns null, the editor starts from the list row instead.
                var p = fresh ?? row;
                // Cancel clears the loading text that the fetch left behind.
                if (Ask(root, "Edit Drarotec patient", p.ToPatientInfo(), withId: false) is not { } info) { status.Text = ""; return; }
                // Sends only the names, birth date and sex, never the ID. Sex "M" is sent as male
                // and "F" as female; anything else, including an empty choice, is sent as other.
                TabParts.Run(root, status, "Saving the patient…", () => drarotec.UpdatePatientAsync(p.Uid, info.LastName, info.FirstName,
                    info.BirthDate, info.Sex switch { "M" => "male", "F" => "female", _ => "other" }, CancellationToken.None),
                    saved => Created(saved, "patient saved"), log);
            }, log);
        }
        void OpenPage()
        {
            if (TabParts.Selected<PatientDetails>(patients) is not { } p) { status.Text = "Select a patient first."; return; }
            // Opens the URL the service returns for the selected patient's Uid.
            TabParts.OpenWeb(root, status, () => drarotec.GetPatientWebUrlAsync(null, p.Uid, CancellationToken.None), log);
        }

        // The latest patients are loaded the first time the tab is shown.
        var loaded = false;
        // VisibleChanged fires on each show and hide. The captured flag limits the automatic load
        // to the first show, and after that the Latest button reloads.
        root.VisibleChanged += (_, _) => { if (root.Visible && !loaded) { loaded = true; ListLatest(); } };

        var lower = new Panel();
        // Recreate reports acts on whichever analysis row is selected when the button is clicked.
        lower.Controls.AddRange([analyses, TabParts.NewBar(DockStyle.Bottom, TabParts.NewButton("Recreate reports",
            () => TabParts.Recreate(root, status, drarotec, TabParts.Selected<AnalysisRow>(analyses), log)))]);
        root.Controls.AddRange([TabParts.Halves(patients, lower), status,
            TabParts.NewBar(DockStyle.Top, search, TabParts.NewButton("Search", Search), TabParts.NewButton("Latest", ListLatest),
                TabParts.NewButton("New patient…", New), TabParts.NewButton("Edit…", Edit), TabParts.NewButton("Drarotec page", OpenPage))]);
        return root;
    }

    /// <summary>The patient editor; null when cancelled. The ID is set only for a new patient.</summary>
    private static PatientInfo? Ask(IWin32Window owner, string title, PatientInfo p, bool withId)
    {
        var last = new TextBox { Text = p.LastName, Width = 220 };
        var first = new TextBox { Text = p.FirstName, Width = 220 };
        // Disabled when editing. The original ExternalId is then carried into the result
        // unchanged.
        var id = new TextBox { Text = p.ExternalId, Width = 220, Enabled = withId };
        var born = TabParts.DateBox();
        TabParts.SetDate(born, p.BirthDate);
        var sex = TabParts.SexBox();
        // A value that is not one of the combo's items falls back to the empty choice.
        sex.SelectedItem = sex.Items.Contains(p.Sex) ? p.Sex : "";
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
        // Caption and field pairs fill the two-column table row by row.
        foreach (var (caption, box) in new (string, Control)[] { ("Last name", last), ("First name", first), ("Patient ID", id), ("Birth date", born), ("Sex", sex) })
            table.Controls.AddRange([TabParts.Caption(caption), box]);
        // The empty label takes the caption column, so the buttons line up under the fields.
        table.Controls.AddRange([new Label(), TabParts.NewBar(DockStyle.None, ok, cancel)]);
        using var form = new Form
        {
            Text = title, Icon = CompanyInfo.AppIcon(), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 250),
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            AcceptButton = ok, CancelButton = cancel,
        };
        form.Controls.Add(table);
        // A last name is required by the patient record.
        form.FormClosing += (_, e) =>
        {
            // Only an OK close with a blank trimmed last name is stopped. Cancel and the close box
            // still end the dialog.
            if (form.DialogResult == DialogResult.OK && last.Text.Trim().Length == 0)
            {
                e.Cancel = true;
                MessageBox.Show(form, "Enter the last name.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        // Applied explicitly, because this plain Form does not theme itself in OnLoad.
        UiTheme.Apply(form);
        if (form.ShowDialog(owner) != DialogResult.OK) return null;
        // Names and ID are trimmed, and sex is taken from the combo's text as shown.
        return new PatientInfo
        {
            LastName = last.Text.Trim(), FirstName = first.Text.Trim(), ExternalId = withId ? id.Text.Trim() : p.ExternalId,
            BirthDate = TabParts.GetDate(born), Sex = sex.Text,
        };
    }
}
