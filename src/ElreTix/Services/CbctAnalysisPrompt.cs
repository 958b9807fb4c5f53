using System.Drawing;
using ElreTix.Models;
using Microsoft.Extensions.Hosting.WindowsServices;
using WF = System.Windows.Forms;

namespace ElreTix.Services;

/// What the operator is offered for a pending CBCT study.
public sealed record CbctPromptRequest(bool OfferUploadOnly, bool OfferAnalysisType, string DefaultAnalysisType);

/// Answer to <see cref="CbctPromptRequest" />. <paramref name="AnalysisType" />
/// is only meaningful when <see cref="ICbctAnalysisPrompt.AskAsync" /> returned
/// <see cref="CbctDecision.Analyze" /> and <see cref="CbctPromptRequest.OfferAnalysisType" />
/// was set (otherwise it echoes the default).
public sealed record CbctPromptResult(CbctDecision Decision, string AnalysisType);

/// Modal dialog asking what to do with a gate-filtered CBCT study: just upload,
/// or analyse (GP/STL as configured). Opens in an STA thread and waits for the
/// answer; closing the dialog or shutdown resolves to <see cref="CbctDecision.Cancel" />
/// (the caller decides what Cancel means), a failure falls back to analyse.
public sealed class CbctAnalysisPrompt : ICbctAnalysisPrompt
{
private readonly ILogger<CbctAnalysisPrompt> _log;
public CbctAnalysisPrompt(ILogger<CbctAnalysisPrompt> log) => _log = log;

public Task<CbctPromptResult> AskAsync(StudyJob study, CbctPromptRequest request, CancellationToken ct)
{
if (!OperatingSystem.IsWindows() || WindowsServiceHelpers.IsWindowsService() || !Environment.UserInteractive)
{
// No UI possible (service session 0 / headless) — same fallback as the gate default.
_log.LogWarning("A CBCT question is configured (CbctMode/AnalysisTypeCbct = Ask), but there is no UI in this run mode — falling back to analyse ({Type}) for study {Uid}.",
request.DefaultAnalysisType, study.StudyInstanceUid);
return Task.FromResult(new CbctPromptResult(CbctDecision.Analyze, request.DefaultAnalysisType));
}

// Continuations run asynchronously, so the caller does not resume on the dialog's STA thread while
// the dialog is still up.
var tcs = new TaskCompletionSource<CbctPromptResult>(TaskCreationOptions.RunContinuationsAsynchronously);
var thread = new Thread(() =>
{
try
{
using var dlg = new AskDialog(study, request);
// Cancellation closes the dialog through its own thread; it resolves as Cancel because ShowDialog
// then returns that.
using var reg = ct.Register(() =>
{
// Before the handle exists there is nothing to close; a failure here is ignored.
try { if (dlg.IsHandleCreated) dlg.BeginInvoke(dlg.Close); }
catch { }
});
// A cancellation before the handle existed closes the dialog as soon as it is shown.
dlg.Shown += (_, _) => { if (ct.IsCancellationRequested) dlg.Close(); };
var dr = dlg.ShowDialog();
// TrySetResult, because the catch below may also try to set a result.
tcs.TrySetResult(dr switch
{
WF.DialogResult.Yes => new CbctPromptResult(CbctDecision.Analyze, dlg.ChosenType ?? request.DefaultAnalysisType),
WF.DialogResult.No => new CbctPromptResult(CbctDecision.UploadOnly, request.DefaultAnalysisType),
_ => new CbctPromptResult(CbctDecision.Cancel, request.DefaultAnalysisType),
});
}
catch (Exception ex)
{
_log.LogWarning(ex, "CBCT dialog failed — falling back to analyse ({Type}).", request.DefaultAnalysisType);
tcs.TrySetResult(new CbctPromptResult(CbctDecision.Analyze, request.DefaultAnalysisType));
}
})
{ IsBackground = true, Name = "CbctAskDialog" };
// WinForms dialogs need a single-threaded apartment.
thread.SetApartmentState(ApartmentState.STA);
thread.Start();
return tcs.Task;
}

private sealed class AskDialog : WF.Form
{
protected override void OnLoad(EventArgs e)
{
UI.UiTheme.Apply(this);
base.OnLoad(e);
}

public string? ChosenType { get; private set; }

public AskDialog(StudyJob study, CbctPromptRequest request)
{
Text = "ElreTix for Drarotec — CBCT study";
StartPosition = WF.FormStartPosition.CenterScreen;
FormBorderStyle = WF.FormBorderStyle.FixedDialog;
MinimizeBox = false;
MaximizeBox = false;
ShowInTaskbar = true;
// Kept on top, since a background service has no window to raise it from.
TopMost = true;
Font = UI.UiTheme.Font;

// Read the study's own patient data.
var name = study.Patient.FullName;
var pid = study.Patient.ExternalId;
// Empty name and ID each pick a different wording; both are assumed non-null.
var who = (name.Length > 0)
? (pid.Length > 0 ? name + " (ID " + pid + ")" : name)
: (pid.Length > 0 ? "patient ID '" + pid + "'" : "patient without name or ID");
string question;
if (request.OfferAnalysisType)
{
question = request.OfferUploadOnly
? "Which analysis should run — the GP report or STL segmentation — or should the study only be uploaded (no analysis, no reports)?"
: "Which analysis should run: the GP report or STL segmentation?";
}
else
{
question = "Should the AI analysis run as well, or should the study only be uploaded (no analysis, no reports)?";
}
var lbl = new WF.Label
{
AutoSize = true,
MaximumSize = new Size(492, 0),
Location = new Point(14, 14),
Text = $"A CBCT study for {who} — {study.Files.Count} file(s) — is ready to upload to Drarotec.\n\n"
+ question,
};

var btnPanel = new WF.FlowLayoutPanel
{
Dock = WF.DockStyle.Bottom,
FlowDirection = WF.FlowDirection.RightToLeft,
Height = 46,
Padding = new WF.Padding(8, 8, 12, 6),
};

// FlowDirection RightToLeft + Controls.Add order ⇒ visually right→left.
var cancel = AddButton(btnPanel, "Cancel", WF.DialogResult.Cancel);
if (request.OfferUploadOnly)
AddButton(btnPanel, "Upload only", WF.DialogResult.No);
WF.Button analyze;
if (request.OfferAnalysisType)
{
// Both typed buttons return Yes; the Click handler records which type was picked before the dialog
// closes.
AddButton(btnPanel, "Analyse (STL)", WF.DialogResult.Yes).Click += (_, _) => ChosenType = "STL";
analyze = AddButton(btnPanel, "Analyse (GP)", WF.DialogResult.Yes);
analyze.Click += (_, _) => ChosenType = "GP";
}
else
{
analyze = AddButton(btnPanel, "Upload and analyse", WF.DialogResult.Yes);
}

Controls.Add(lbl);
Controls.Add(btnPanel);
AcceptButton = analyze;
CancelButton = cancel;
var pref = lbl.GetPreferredSize(new Size(492, 0));
// Height is 14 top margin + wrapped label height + 16 gap + button panel; width leaves 14 each
// side of the 492 wrap.
ClientSize = new Size(520, 14 + pref.Height + 16 + btnPanel.Height);
}

internal static WF.Button AddButton(WF.FlowLayoutPanel panel, string text, WF.DialogResult result)
{
var b = new WF.Button
{
Text = text,
DialogResult = result,
AutoSize = true,
Padding = new WF.Padding(8, 2, 8, 2),
};
panel.Controls.Add(b);
return b;
}
}
}
