/*
 * Shows an optional system-tray icon that hides and restores the console window while the host
 * runs. StartAsync returns at once unless the process is interactive on Windows, not a Windows
 * service, tray use is enabled and no --console argument was given; otherwise it starts a
 * background STA thread that runs RunTray. RunTray stores that thread's WinForms
 * SynchronizationContext in _uiContext, so the activation callback and StopAsync can post work
 * onto the tray's message loop. The loop ends through Application.ExitThread, either from the Exit
 * menu item or from StopAsync.
 */
using System.Drawing;
using System.Windows.Forms;
using ElreTix.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

public sealed class TrayIconService : IHostedService
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly UiActivation _activation;
    private readonly AppSettings _cfg;
    private readonly ILogger<TrayIconService> _log;
    private Thread? _uiThread;
    private SynchronizationContext? _uiContext;
    private NotifyIcon? _icon;

    public TrayIconService(IHostApplicationLifetime lifetime, UiActivation activation, IOptions<AppSettings> opt,
                           ILogger<TrayIconService> log)
    {
        _lifetime = lifetime; _activation = activation; _cfg = opt.Value; _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || WindowsServiceHelpers.IsWindowsService() || !Environment.UserInteractive
            || !_cfg.MinimizeToTray
            || Environment.GetCommandLineArgs().Contains("--console", StringComparer.OrdinalIgnoreCase))
            return Task.CompletedTask;

        // WinForms owns its own message loop on a dedicated STA thread, so the tray machinery must not block host
        // start-up or shutdown.
        _uiThread = new Thread(RunTray) { IsBackground = true, Name = "TrayIcon" };
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        _log.LogInformation(_cfg.StartHidden
            ? "Running minimized in the system tray (right-click the icon: Show console / About / Exit; start with --console to disable)."
            : "Running with the console visible; the tray icon offers Hide console / About / Exit (App:StartInTray=false).");
        return Task.CompletedTask;
    }

    private void RunTray()
    {
        try
        {
            // A WinForms SynchronizationContext on this thread, so work posted from other threads runs on the tray's
            // message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _uiContext = SynchronizationContext.Current;
            ElreTix.UI.UiTheme.Install();
            bool startHidden = _cfg.StartHidden;
            if (startHidden) ConsoleWindow.Hide();
            else ConsoleWindow.Show();

            var toggle = new ToolStripMenuItem(startHidden ? "Show console" : "Hide console");
            toggle.Click += (_, _) => ToggleConsole(toggle);
            // TryActivate may be called from any thread, so the callback only posts the show and
            // the menu-text change to the tray thread; it returns true as soon as the post is
            // made, before the console actually appears.
            _activation.Register(() =>     // open-the-exe again → bring the console back
            { _uiContext?.Post(_ => { ConsoleWindow.Show(); toggle.Text = "Hide console"; }, null); return true; });

            var about = new ToolStripMenuItem("About…");
            about.Click += (_, _) => ElreTix.UI.AboutForm.Show();

            var exit = new ToolStripMenuItem("Exit");
            exit.Click += (_, _) =>
            {
                // The icon is hidden before shutdown starts and before the loop ends, then the
                // host stops and ExitThread ends this thread's message loop.
                if (_icon is not null) _icon.Visible = false;
                _lifetime.StopApplication();     // graceful host shutdown
                Application.ExitThread();
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add(toggle);
            menu.Items.Add(about);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);

            _icon = new NotifyIcon
            {
                Icon = ElreTix.UI.CompanyInfo.AppIcon(SystemInformation.SmallIconSize),
                Text = "ElreTix for Drarotec",
                ContextMenuStrip = menu,
                Visible = true
            };
            _icon.DoubleClick += (_, _) => ToggleConsole(toggle);

            // Poll for the console being minimized and hide it to the tray instead.
            var sweep = new System.Windows.Forms.Timer { Interval = 300 };
            // A WinForms timer ticks on this thread's message loop, so it can change the menu text
            // directly.
            sweep.Tick += (_, _) =>
            {
                if (!ConsoleWindow.IsMinimized) return;
                ConsoleWindow.Hide();
                toggle.Text = "Show console";
            };
            sweep.Start();

            // Run with no form keeps looping until ExitThread is called on this thread.
            Application.Run();                   // blocks until the message loop ends
            sweep.Dispose();
        }
        catch (Exception ex)
        {
            // A failure anywhere in the setup still leaves the console shown, so the window is
            // never left hidden with no icon to restore it.
            _log.LogWarning(ex, "Tray icon failed; continuing with a normal console window.");
            ConsoleWindow.Show();
        }
        finally
        {
            // Runs after a normal exit or a failure, and clears _icon so that callbacks posted
            // later skip it.
            if (_icon is not null) { _icon.Visible = false; _icon.Dispose(); _icon = null; }
        }
    }

    private static void ToggleConsole(ToolStripMenuItem toggle)
    {
        // The menu text always names the opposite action: a visible console is hidden and the item
        // then reads "Show console".
        if (ConsoleWindow.IsVisible) { ConsoleWindow.Hide(); toggle.Text = "Show console"; }
        else                         { ConsoleWindow.Show(); toggle.Text = "Hide console"; }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // When the tray never started, _uiContext is null and nothing is posted; otherwise
        // ExitThread must run on the tray thread because it only ends the calling thread's loop.
        _uiContext?.Post(_ =>
        {
            if (_icon is not null) _icon.Visible = false;
            Application.ExitThread();
        }, null);
        return Task.CompletedTask;
    }
}
