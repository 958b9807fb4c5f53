using ElreTix.Configuration;
using ElreTix.Licensing;
using ElreTix.Services;
using ElreTix.Services.Updates;

namespace ElreTix.UI;

/// <summary>
/// The main window: the tabs, the File / Edit / Help menus, a status bar (Drarotec session,
/// licence, active studies, server) and the tray icon. Closing it quits the program; File ▸
/// Hide to tray keeps it running in the background.
/// </summary>
public sealed class MainForm : Form
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly SessionService _session;
    private readonly SeatGate _seatGate;
    private readonly StudyTracker _tracker;
    private readonly ServerSettings? _server;
    private readonly UpdateService _updates;
    private readonly bool _minimizeToTray;
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _updateItem;
    private readonly ToolStripStatusLabel _sessionStatus = new();
    private readonly ToolStripStatusLabel _licenseStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _studiesStatus = new();
    private readonly ToolStripStatusLabel _serverStatus = new();
    private readonly ToolStripStatusLabel _updateStatus = new() { Visible = false };
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 2000 };

    /// <summary>Set for a tray start and consumed when Application.Run first shows the window.</summary>
    private bool _hideOnStart;
    private bool _trayHintShown;
    /// <summary>Closing without the question about active studies (host shutdown, restart).</summary>
    private bool _forceClose;

    protected override void OnLoad(EventArgs e) { UiTheme.Apply(this); base.OnLoad(e); }

    public MainForm(IEnumerable<IAppTab> tabs, IHostApplicationLifetime lifetime, SessionService session,
                    SeatGate seatGate, StudyTracker tracker, ReportTemplateService xmlTemplates,
                    WordTemplateService wordTemplates, ServerSettings? server, UpdateService updates,
                    bool startHidden, bool minimizeToTray)
    {
        _lifetime = lifetime; _session = session; _seatGate = seatGate; _tracker = tracker;
        _server = server; _updates = updates; _minimizeToTray = minimizeToTray; _hideOnStart = startHidden;

        Icon = CompanyInfo.AppIcon();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(800, 500);

        // ---- menus ----
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add("&Settings…", null, (_, _) => SettingsForm.Open(this));
        file.DropDownItems.Add("&Hide to tray", null, (_, _) => HideToTray());
        file.DropDownItems.Add("Sign &out of Drarotec…", null, (_, _) => SignOut());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("E&xit", null, (_, _) => Close());

        var edit = new ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(TemplateEditMenu.Build(this, xmlTemplates, wordTemplates));

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add("&About…", null, (_, _) => AboutForm.Show(this));
        help.DropDownItems.Add("License &agreement and notices…", null, (_, _) => LegalNoticeForm.ShowNotice(this));
        help.DropDownItems.Add("&License…", null, (_, _) => LicenseErrorForm.ShowStatus(this));
        help.DropDownItems.Add(new ToolStripSeparator());
        _updateItem = new ToolStripMenuItem("Check for &updates…", null, (_, _) => CheckForUpdates());
        help.DropDownItems.Add(_updateItem);

        var menu = new MenuStrip();
        menu.Items.AddRange([file, edit, help]);
        MainMenuStrip = menu;

        // ---- tabs, in their Order; each builds its control here, on the UI thread ----
        var tabControl = new TabControl { Dock = DockStyle.Fill };
        foreach (var tab in tabs.OrderBy(t => t.Order))
        {
            var page = new TabPage(tab.Title) { UseVisualStyleBackColor = true };
            Control content;
            // One failing tab must not take the whole window with it.
            try { content = tab.CreateControl(); }
            catch (Exception ex) { content = new Label { Text = "This tab could not be opened: " + ex.Message, Padding = new Padding(12) }; }
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            tabControl.TabPages.Add(page);
        }

        var status = new StatusStrip { SizingGrip = true };
        status.Items.AddRange([_sessionStatus, new ToolStripSeparator(), _licenseStatus, _studiesStatus]);
        if (_server is not null) status.Items.AddRange([new ToolStripSeparator(), _serverStatus]);
        status.Items.Add(_updateStatus);

        // Docked controls are laid out in reverse order of adding: the tabs fill what is left.
        Controls.Add(tabControl);
        Controls.Add(status);
        Controls.Add(menu);

        // ---- tray: shown while the window is hidden ----
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("&Open", null, (_, _) => ShowFromTray());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("E&xit", null, (_, _) => Close());
        _tray = new NotifyIcon
        {
            Icon = CompanyInfo.AppIcon(SystemInformation.SmallIconSize),
            Text = AppIdentity.ProductName,
            ContextMenuStrip = trayMenu,
            Visible = startHidden,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        _statusTimer.Tick += (_, _) => RefreshStatus();
        _statusTimer.Start();
        _tracker.Ended += OnStudyEnded;
        RefreshStatus();
    }

    /// <summary>Application.Run shows the window; a tray start keeps it hidden (with a handle, so
    /// the host can still close it) until Open.</summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_hideOnStart)
        {
            _hideOnStart = false;
            value = false;
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_minimizeToTray && WindowState == FormWindowState.Minimized && Visible) HideToTray();
    }

    /// <summary>Brings the window back from the tray or the taskbar (tray icon, second launch).</summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        _tray.Visible = false;
    }

    private void HideToTray()
    {
        _tray.Visible = true;
        Hide();
        if (_trayHintShown) return;
        _trayHintShown = true;
        _tray.ShowBalloonTip(4000, AppIdentity.ProductName,
            "Still running in the background. Double-click the icon to open the window.", ToolTipIcon.Info);
    }

    /// <summary>Closes the window without asking; the host shutdown calls this.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>
    /// Starts a new instance and ends this one, after asking when studies are still being
    /// uploaded or analysed (SettingsForm calls this after a save).
    /// </summary>
    public void RestartApplication()
    {
        if (!ConfirmDespiteActiveStudies("Restart")) return;
        try { AppRestart.LaunchSuccessor(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The program could not be restarted:\n" + ex.Message + "\n\nClose it and start it again.",
                AppIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _lifetime.StopApplication();
        ForceClose();
    }

    /// <summary>True when no study is active, or the user agrees to interrupt them.</summary>
    private bool ConfirmDespiteActiveStudies(string action)
    {
        var n = _tracker.ActiveCount;
        return n == 0 || MessageBox.Show(this,
            $"{n} stud{(n == 1 ? "y is" : "ies are")} still being uploaded or analysed. {action} now anyway? Their processing is interrupted.",
            AppIdentity.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_forceClose && e.CloseReason == CloseReason.UserClosing && !ConfirmDespiteActiveStudies("Quit"))
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    /// <summary>The window is the program: once it is closed, the host stops.</summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _statusTimer.Stop();
        _tracker.Ended -= OnStudyEnded;
        _tray.Visible = false;
        base.OnFormClosed(e);
        _lifetime.StopApplication();
    }

    private void SignOut()
    {
        var who = _session.Description is { } d ? " (" + d + ")" : "";
        if (MessageBox.Show(this,
                $"Sign out of Drarotec{who}?\n\nThe stored credentials are removed from this computer. No studies are sent until you sign in again; the program asks for the account at its next start.",
                "Sign out", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        var result = _session.SignOut();
        RefreshStatus();
        var done = result.CredentialsRemoved
            ? "Signed out: the stored Drarotec credentials were removed from this computer."
            : "Signed out: the cached sign-in was cleared (no stored credentials were found).";
        if (MessageBox.Show(this, done + "\n\nRestart now to sign in again?", "Sign out",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            RestartApplication();
    }

    /// <summary>Help ▸ Check for updates: asks the update source, then offers download and install.</summary>
    private async void CheckForUpdates()
    {
        _updateItem.Enabled = false;
        try
        {
            var check = await _updates.CheckAsync(CancellationToken.None);
            if (check.Offer is not { } offer)
            {
                MessageBox.Show(this, check.Message, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var from = offer.Source == UpdateSource.Server ? "the license server " + offer.ServerName : "the website";
            var question = $"Version {UpdateVersions.Text(offer.Available)} is available from {from} (this is {CompanyInfo.VersionText()})." +
                (offer.BelowMinimum ? "\n\nThis version is no longer supported; please update." : "") +
                "\n\nDownload and install it now? The program closes while the installer runs.";
            if (MessageBox.Show(this, question, "Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes
                || !ConfirmDespiteActiveStudies("Update"))
                return;
            _updateStatus.Visible = true;
            var progress = new Progress<double>(p => _updateStatus.Text = $"Downloading the update… {p:P0}");
            var installer = await _updates.DownloadAsync(offer, progress, CancellationToken.None);
            _updates.Install(installer);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The update failed:\n" + ex.Message, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _updateItem.Enabled = true;
            _updateStatus.Visible = false;
        }
    }

    private void OnStudyEnded(string _)
    {
        // Raised on a pipeline thread; the labels belong to the UI thread.
        if (IsHandleCreated) BeginInvoke(RefreshStatus);
    }

    private void RefreshStatus()
    {
        Text = AppIdentity.ProductName + LicenseGate.Current.TitleSuffix;
        _sessionStatus.Text = _session.Description is { } who ? "Drarotec: " + who : "Drarotec: not signed in";
        _licenseStatus.Text = _seatGate.Licensed ? LicenseGate.Current.ShortStatus : "Analysis refused: " + _seatGate.BlockReason;
        _licenseStatus.ForeColor = _seatGate.Licensed ? CompanyInfo.Ink : CompanyInfo.Alarm;
        var n = _tracker.ActiveCount;
        _studiesStatus.Text = n == 0 ? "No active studies" : $"{n} active stud{(n == 1 ? "y" : "ies")}";
        if (_server is not null) _serverStatus.Text = "Server listening on " + _server.ListenUrl;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _statusTimer.Dispose();
            _tray.Dispose();
        }
        base.Dispose(disposing);
    }
}
