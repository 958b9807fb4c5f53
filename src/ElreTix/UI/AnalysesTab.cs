using ElreTix.Configuration;
using ElreTix.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.UI;

/// <summary>
/// The account's latest Drarotec analyses, or those of the patients a search finds: recreate an
/// analysis' reports, open its Drarotec page or its patient's, open the output folder.
/// </summary>
public sealed class AnalysesTab(AnalysisRepullService drarotec, IOptions<AppSettings> opt, ILogger<AnalysesTab> log) : IAppTab
{
    public string Title => "Analyses";
    public int Order => 40;

    public Control CreateControl()
    {
        var root = new Panel { Dock = DockStyle.Fill };
        var count = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        count.Items.AddRange(["50", "200", "1000", "All"]);
        count.SelectedIndex = 0;
        var search = TabParts.SearchBox("Patient name, ID or d.M.yyyy");
        var list = TabParts.NewList(("Created", 120), ("Modality", 70), ("Type", 130), ("Status", 100), ("Patient", 200), ("Patient ID", 120));
        var status = TabParts.NewStatus("");

        // "All" does not parse as a number, so it asks for null; every other entry asks for its
        // count, e.g. "200" gives 200.
        void Latest() => TabParts.Run(root, status, "Loading the latest analyses…",
            () => drarotec.ListAsync(int.TryParse(count.Text, out var n) ? n : null, CancellationToken.None), rows =>
            {
                TabParts.Fill(list, rows, TabParts.AnalysisCells);
                status.Text = $"{rows.Count} latest analysis(es).";
            }, log);
        void Search() => TabParts.Run(root, status, "Searching analyses…",
            () => drarotec.SearchAnalysesAsync(search.Text, CancellationToken.None), found =>
            {
                TabParts.Fill(list, found.Rows, TabParts.AnalysisCells);
                // The tail tells the user that the search matched more patients than were listed,
                // so some of their analyses are not shown.
                status.Text = $"{found.Rows.Count} analysis(es) of {found.PatientCount} patient(s)"
                    + (found.More ? "; more patients match, narrow the search." : ".");
            }, log);
        search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Search(); };

        void OpenPage(bool patientPage)
        {
            if (TabParts.Selected<AnalysisRow>(list) is not { } r) { status.Text = "Select an analysis first."; return; }
            var (uid, patient) = (r.Summary.Uid, r.Summary.PatientUid);
            TabParts.OpenWeb(root, status, patientPage
                ? () => drarotec.GetPatientWebUrlAsync(uid, patient, CancellationToken.None)
                : () => drarotec.GetWebUrlAsync(uid, patient, CancellationToken.None), log);
        }
        void OpenOutput()
        {
            var folder = opt.Value.Watcher.OutputFolder;
            // A blank setting is caught here too, because Path.GetFullPath throws on an empty or
            // whitespace path.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { status.Text = $"The output folder '{folder}' does not exist yet."; return; }
            CompanyInfo.OpenExternal(Path.GetFullPath(folder));
        }

        // The latest analyses are loaded the first time the tab is shown.
        var loaded = false;
        // VisibleChanged fires on hiding as well as on showing; the flag keeps later visits from
        // reloading and replacing what the user has.
        root.VisibleChanged += (_, _) => { if (root.Visible && !loaded) { loaded = true; Latest(); } };

        // WinForms docks controls from the last in the collection to the first, so the bar takes
        // its edge before the list, added first, fills what remains.
        root.Controls.AddRange([list, status, TabParts.NewBar(DockStyle.Top,
            TabParts.Caption("Latest"), count, TabParts.NewButton("Refresh", Latest), search, TabParts.NewButton("Search", Search),
            TabParts.NewButton("Recreate reports", () => TabParts.Recreate(root, status, drarotec, TabParts.Selected<AnalysisRow>(list), log)),
            TabParts.NewButton("Drarotec page", () => OpenPage(false)), TabParts.NewButton("Patient page", () => OpenPage(true)),
            TabParts.NewButton("Output folder", OpenOutput))]);
        return root;
    }
}
