using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace ElreTix.Services;

/// <summary>
/// Shows — once per program run — a message box saying the Drarotec subscription can't send studies.
/// </summary>
/// <remarks>
/// Interactive sessions only — a Windows Service or a non-interactive run has no one to show a dialog to.
/// The message is the caller's text. Fire-and-forget: the caller must not wait on a user clicking OK.
/// Fail-safe.
/// </remarks>
public static class BillingNotice
{
    /// <summary>
    /// 0 until the first notice is shown, then 1 for the rest of the process; it is never reset.
    /// </summary>
    private static int _shown;

    /// <param name="message">The notice's text.</param>
    public static void ShowOnce(string message)
    {
        // This check runs before the flag is set, so a refused call in a service session does not
        // use up the one notice.
        if (WindowsServiceHelpers.IsWindowsService() || !Environment.UserInteractive) return;
        // The atomic swap lets only one caller through even when several billing refusals arrive
        // on different threads at the same time.
        if (Interlocked.Exchange(ref _shown, 1) == 1) return;

        // Its own background thread, so the caller never waits on a user clicking OK.
        var ui = new Thread(() =>
        {
            try
            {
                MessageBox.Show(message, "ElreTix for Drarotec — Drarotec subscription",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);
            }
            catch { /* fail-safe */ }
        });
        // A background thread does not keep the process alive when an unanswered dialog is still
        // open at exit.
        ui.IsBackground = true;
        // MessageBox needs a single-threaded apartment, and the apartment can only be set before
        // Start.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }
}
