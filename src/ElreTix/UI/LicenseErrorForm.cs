/*
 * Builds one auto-sizing licence dialog that serves three cases: the blocking start-up dialog, the
 * expiry or trial notice, and the status view opened with an owner. Each static entry point passes
 * a heading, a colour, a body text, the machine code and a close caption to the private
 * constructor. The constructor stacks them in a top-down column with a copy row, a contact line
 * and the Install and Close buttons. InstallClicked runs the file picker and LicenseInstaller,
 * then either closes the dialog with OK or rewrites the heading and body from Status. _installed
 * records a successful install, and ShowBlocking returns it.
 */
using ElreTix.Licensing;
using LicenseCheckerLib;

namespace ElreTix.UI;

/// <summary>
/// The licence dialogs: the start-up block (<see cref="ShowBlocking"/>), the expiry and trial
/// notice (<see cref="ShowNotice"/>) and the status from About (<see cref="ShowStatus"/>). Each
/// shows the machine code a licence is ordered for, with a Copy button, and installs a licence
/// file through <see cref="LicenseInstaller"/>.
/// </summary>
public sealed class LicenseErrorForm : Form
{
    /// <summary>Whom to ask for a licence, as the start-up log line names them.</summary>
    private const string Contact =
        "Contact Vendor Software Ltd. (support@vendor.example / +1 555 0100 / www.vendor.example) to obtain a license.";

    /// <summary>
    /// Amber heading colour, used for the notice and for the trial state.
    /// </summary>
    private static readonly Color Caution = Color.FromArgb(138, 90, 0);
    /// <summary>
    /// Caps label width so long text wraps. The code box is 90 narrower to leave room for the
    /// 80-wide Copy button. The button row is this wide so right-to-left buttons end at the text's
    /// right edge.
    /// </summary>
    private const int TextWidth = 480;

    /// <summary>
    /// Kept as fields so InstallClicked can rewrite them in place after a status-view install.
    /// </summary>
    private readonly Label _heading;
    private readonly Label _body;
    /// <summary>
    /// True for ShowBlocking and ShowNotice, false for ShowStatus.
    /// </summary>
    private readonly bool _closeOnInstall;

    /// <summary>A licence file was installed from this dialog.</summary>
    private bool _installed;

    protected override void OnLoad(EventArgs e) { UiTheme.Apply(this); base.OnLoad(e); }

    private LicenseErrorForm(string heading, Color headingColor, string body, string machineId,
                             string closeText, bool closeOnInstall, bool ownerless)
    {
        _closeOnInstall = closeOnInstall;
        Text = AppIdentity.ProductName + " — license";
        UiTheme.SetUpDialog(this, ownerless);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // Together with FixedDialog, the window takes the column's size whatever the body length,
        // and the user cannot resize it.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16, 14, 16, 10);

        _heading = TextLine(heading, UiTheme.Sized(11f, FontStyle.Bold), headingColor);
        _body = TextLine(body, UiTheme.Sized(9.5f), CompanyInfo.Ink);
        var codeLabel = TextLine("Machine code of this computer (quote it when you order a license):", UiTheme.Sized(9f), CompanyInfo.Quiet);
        codeLabel.Margin = new Padding(0, 12, 0, 2);

        // Read-only but still selectable, so the code can be copied by hand.
        var code = new TextBox { Text = machineId, ReadOnly = true, Font = UiTheme.MonoSized(10f), Width = TextWidth - 90, BackColor = Color.White };
        var copy = new Button { Text = "Copy", Width = 80, Height = code.Height + 2, UseVisualStyleBackColor = true };
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened. The
            // code is then focused and selected, so the user can copy it with Ctrl+C instead.
            // "Copied" stays as the caption once set.
            try { Clipboard.SetText(machineId); copy.Text = "Copied"; }
            catch (System.Runtime.InteropServices.ExternalException) { code.Focus(); code.SelectAll(); }
        };
        var codeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        codeRow.Controls.AddRange([code, copy]);

        var contact = TextLine(Contact, UiTheme.Sized(9f), CompanyInfo.Quiet);
        contact.Margin = new Padding(0, 12, 0, 0);

        // Close carries DialogResult.Cancel, so closing without installing yields Cancel. Install
        // has no DialogResult, so clicking it keeps the dialog open while the picker runs.
        var close = new Button { Text = closeText, DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        var install = new Button { Text = "Install license…", AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        install.Click += (_, _) => InstallClicked();
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, Width = TextWidth, Height = 40,
            Margin = new Padding(0, 16, 0, 0), Padding = new Padding(0),
        };
        // With right-to-left flow the first control added, close, sits at the right edge and
        // install to its left.
        buttons.Controls.AddRange([close, install]);
        // Enter starts an install and Escape closes.
        AcceptButton = install;
        CancelButton = close;

        var column = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        column.Controls.AddRange([_heading, _body, codeLabel, codeRow, contact, buttons]);
        Controls.Add(column);
    }

    /// <summary>
    /// MaximumSize with height 0 lets AutoSize wrap at TextWidth and grow downward without limit.
    /// UseMnemonic false shows an '&amp;' in a reason text literally instead of as an underline.
    /// </summary>
    private static Label TextLine(string text, Font font, Color color) => new()
    {
        Text = text, Font = font, ForeColor = color, AutoSize = true, UseMnemonic = false,
        MaximumSize = new Size(TextWidth, 0), Margin = new Padding(0, 0, 0, 6),
    };

    private void InstallClicked()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Install license",
            Filter = "License file (*.dat)|*.dat|All files (*.*)|*.*",
        };
        // Cancelling the picker leaves the dialog and the licence unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var result = LicenseInstaller.Install(LicenseGate.AcceptedAppIds, dlg.FileName, LicenseGate.Locations);
        // The outcome is always described. After a failure the dialog stays open, so another file
        // can be tried.
        MessageBox.Show(this, LicenseText.Describe(result), "Install license", MessageBoxButtons.OK,
            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (!result.Success) return;
        _installed = true;
        if (_closeOnInstall)
        {
            // Setting DialogResult on a modal form closes it; the caller then reads _installed.
            DialogResult = DialogResult.OK;
            return;
        }
        // A server seat stays in force until restart; a local licence applies at once.
        if (LicenseGate.Current.Mode != LicenseMode.Server) LicenseGate.Check();
        // Only the heading, its colour and the body change; the machine code and buttons stay as
        // they are.
        var (heading, color, body) = Status();
        _heading.Text = heading;
        _heading.ForeColor = color;
        _body.Text = body;
    }

    /// <summary>
    /// Start-up with no valid licence: the reason, the machine code and the vendor contact.
    /// True when a licence was installed from the dialog (the caller checks again).
    /// </summary>
    public static bool ShowBlocking(string blockReason, string machineId) => UiTheme.RunOnSta(() =>
    {
        // The exit sentence is appended to the caller's reason. closeOnInstall makes a successful
        // install end the dialog at once.
        using var form = new LicenseErrorForm("This computer has no valid license for " + AppIdentity.ProductName + ".", CompanyInfo.Alarm,
            blockReason + "\n\nThe program stops when this window is closed, unless a license is installed.",
            machineId, "Exit", closeOnInstall: true, ownerless: true);
        form.ShowDialog();
        // True only after a successful install; Exit or the window's close box leave it false.
        return form._installed;
    }, false);

    /// <summary>The licence runs out soon, or the program runs as a trial.</summary>
    public static void ShowNotice(string notice, string machineId) => UiTheme.RunOnSta(() =>
    {
        // Same behaviour as the blocking dialog, but the close button reads Continue.
        using var form = new LicenseErrorForm("License notice", Caution, notice, machineId, "Continue",
            closeOnInstall: true, ownerless: true);
        form.ShowDialog();
        // The lambda returns true regardless of how the dialog ended; an install made here is not
        // reported to the caller.
        return true;
    }, true);

    /// <summary>The current licence state, with install or replace.</summary>
    public static void ShowStatus(IWin32Window? owner)
    {
        // Computed before the form is built, so the first heading matches the gate's current
        // state.
        var (heading, color, body) = Status();
        using var form = new LicenseErrorForm(heading, color, body, LicenseGate.SafeMachineId(), "Close",
            closeOnInstall: false, ownerless: owner is null);
        form.ShowDialog(owner);
    }

    private static (string Heading, Color Color, string Body) Status()
    {
        var gate = LicenseGate.Current;
        // Blocked, Trial and Server get their own texts. Any other mode falls to the renewal text,
        // and every mode but Blocked takes its heading from ShortStatus.
        return gate.Mode switch
        {
            LicenseMode.Blocked => ("Not licensed", CompanyInfo.Alarm,
                gate.BlockReason + " New analyses are refused until a license is installed."),
            LicenseMode.Trial => (gate.ShortStatus, Caution,
                "No license is installed; the program runs as a trial. Install the license file you received to keep using it after the trial."),
            LicenseMode.Server => (gate.ShortStatus, CompanyInfo.Ink,
                "This workstation uses a seat of the practice's license server and needs no license of its own."),
            _ => (gate.ShortStatus, CompanyInfo.Ink,
                "To renew the license or add seats, install the new license file; the current one is kept beside it as a backup."),
        };
    }
}
