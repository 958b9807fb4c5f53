/*
 * Runs the WinForms main window on its own STA thread while the generic host keeps running.
 * StartAsync starts that thread and returns at once. RunUi hides the console, sets up styles,
 * theme and DPI, builds MainForm from the injected services, and registers a callback that lets
 * another launch bring the window forward. _form is shared between the UI thread and StopAsync,
 * which closes the form through BeginInvoke. If the UI fails, the error is logged and the console
 * is shown again, and the host keeps running.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElreTix.Configuration;
using ElreTix.Services;

namespace ElreTix.UI;

public sealed class UiService : IHostedService
{
    private readonly IEnumerable<IAppTab> _tabs;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly SessionService _session;
    private readonly UiActivation _activation;
    private readonly AppSettings _cfg;
    private readonly Microsoft.Extensions.Logging.ILogger<UiService> _log;
    private Thread? _uiThread;
    /// <summary>
    /// Written on the UI thread and read by StopAsync on a host thread; null until the form is
    /// built and again after its message loop ends.
    /// </summary>
    private MainForm? _form;
    private readonly SeatGate _seatGate;
    private readonly StudyTracker _tracker;
    private readonly ReportTemplateService _xmlTemplates;
    private readonly WordTemplateService _wordTemplates;
    private readonly Services.Updates.UpdateService _updates;

    public UiService(IEnumerable<IAppTab> tabs, IHostApplicationLifetime lifetime, SessionService session,
                     UiActivation activation, IOptions<AppSettings> opt, SeatGate seatGate, StudyTracker tracker,
                     ReportTemplateService xmlTemplates, WordTemplateService wordTemplates,
                     Services.Updates.UpdateService updates, Microsoft.Extensions.Logging.ILogger<UiService> log)
    {
        _tabs = tabs; _seatGate = seatGate; _tracker = tracker;
        _xmlTemplates = xmlTemplates; _wordTemplates = wordTemplates; _updates = updates;
        _lifetime = lifetime; _session = session; _activation = activation; _cfg = opt.Value; _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Dedicated STA thread that owns the Windows message loop (and the tray icon).
        _uiThread = new Thread(RunUi) { IsBackground = true, Name = "MainWindow" };
        // The apartment state must be set before Start, and WinForms needs STA for its message
        // loop and dialogs.
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        _log.LogInformation(_cfg.StartHidden
            ? "UI started in the system tray — double-click the icon (or right-click > Open) for the window (App:StartInTray=false opens it at startup)."
            : "UI window opened. Closing it quits; File > Hide to tray keeps it running in the background.");
        return Task.CompletedTask;
    }

    private void RunUi()
    {
        try
        {
#pragma warning disable CA1416 // Windows-desktop-only
            // The console window is hidden while the UI runs; it is shown again if the UI fails.
            ConsoleWindow.DisableCloseButton(); // a stray × must not kill the headless app
            ConsoleWindow.Hide();

            Application.EnableVisualStyles();
            UiTheme.Install();
            // The high-DPI mode has to be set before any window is created, so it comes before
            // MainForm is constructed.
            Application.SetHighDpiMode(HighDpiMode.SystemAware);

            // Installing the context on this thread lets the activation callback, which may run on
            // another thread, post work onto this message loop.
            var ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            _form = new MainForm(_tabs, _lifetime, _session, _seatGate, _tracker,
                                 _xmlTemplates, _wordTemplates,
                                 _cfg.Server.Enabled ? _cfg.Server : null,
                                 _updates,
                                 startHidden: _cfg.StartHidden,
                                 minimizeToTray: _cfg.MinimizeToTray);
            // Let a second launch raise this window.
            _activation.Register(() =>
            {
                // Post queues ShowFromTray without waiting, so the callback returns true at once.
                ui.Post(_ => _form?.ShowFromTray(), null);
                return true;
            });
            // This blocks until the main form closes. Clearing _form afterwards makes StopAsync
            // skip a form that is already gone.
            Application.Run(_form);
            _form = null;
#pragma warning restore CA1416
        }
        catch (System.Exception ex)
        {
            // Only this thread ends; the host and its other services keep running.
            _log.LogError(ex, "The UI failed to start; the service keeps running headless (console shown again).");
            ConsoleWindow.Show();
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        var f = _form;
        // BeginInvoke needs a window handle. The catch covers a form that is disposed between this
        // check and the call.
        if (f is not null && f.IsHandleCreated)
        {
            try { f.BeginInvoke(() => f.ForceClose()); } catch { /* window already gone */ }
        }
        return Task.CompletedTask;
    }
}
