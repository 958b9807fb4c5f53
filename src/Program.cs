/*
 * Starts the desktop, tray or Windows Service process, or runs one of several one-shot
 * command-line tasks and exits. Main first handles a restart hand-off and the update tool, then
 * migrates settings, then tries each command switch in turn; the first one that matches does its
 * work and returns. Otherwise, outside the list and repull modes, it takes a machine-wide mutex.
 * It then decides between local and remote licensing and checks the local licence or obtains one
 * from a licence server. Next it fills in missing generated secrets and builds a generic host
 * whose registrations depend on server, imaging and interactive flags. Notes gathered before
 * logging exists are written once the host is built; the host then runs until shutdown, or, for
 * the list and repull switches, the built services are used once without running the host.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ElreTix;
using ElreTix.Configuration;
using ElreTix.Integrations;
using ElreTix.Licensing;
using ElreTix.Models;
using ElreTix.Server;
using ElreTix.Services;
using ElreTix.Services.Updates;
using ElreTix.UI;
using FellowOakDicom;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Serilog;

internal class Program
{
    /// <summary>
    /// Failure paths report their status through Environment.ExitCode, not a return value; a plain
    /// return with no code set ends the process with exit code zero.
    /// </summary>
    static async Task Main(string[] args)
    {
        // True only when ConsoleWindow.Ensure returned true; WaitForConsoleClose pauses only then,
        // so commands run from an existing terminal return immediately.
        bool consoleAllocated = false;
        // Default used until settings are read; it is reassigned from configuration once the host
        // builder exists.
        string logFolder = "Logs";
        // Assigned just before logging is set up; no earlier path reads it.
        int logRetentionDays;

        // Runs before anything else touches DICOM data.
        DicomCharsetAliases.Register();
        // Finds the restart switch anywhere in the argument list, case-insensitively; the result
        // is -1 when the switch is absent.
        int restart = Array.FindIndex(args, a => a.Equals(AppRestart.Switch, StringComparison.OrdinalIgnoreCase));
        if (restart >= 0)
        {
            // The value after the switch is the id of the process being replaced. Waiting up to 60
            // seconds for it to exit keeps it from still holding the single-instance mutex taken
            // further down, which would make this launch give way.
            if (restart + 1 < args.Length && int.TryParse(args[restart + 1], out int pid)) AppRestart.WaitForExit(pid, TimeSpan.FromSeconds(60));
            // Removes the switch and the argument after it, whether or not that argument parsed as
            // a process id, so later checks see the same list as a normal launch. Example:
            // [switch, 1234, --console] becomes [--console].
            args = [.. args.Where((_, i) => i != restart && i != restart + 1)];
        }
        // Update-tool invocations are recognised before any settings migration or console
        // handling, and they end the process with the tool's own exit code; Environment.Exit skips
        // the rest of Main.
        if (UpdateTool.Handles(args)) Environment.Exit(UpdateTool.Run(args));
        if (OperatingSystem.IsWindows())
        {
            // The theme's typography everywhere, not just the main window: every MessageBox
            // and other theme-free surface otherwise falls back to Control.DefaultFont.
            // Best-effort: SetDefaultFont throws once the app has already created a control.
            try { System.Windows.Forms.Application.SetDefaultFont(ElreTix.UI.UiTheme.Font); } catch (InvalidOperationException) { /* already initialized */ }
        }
        // Skipped for the Windows Service, which has no console to attach.
        if (OperatingSystem.IsWindows() && !WindowsServiceHelpers.IsWindowsService())
        {
            // Any first argument other than the send and console switches gets a console opened
            // for its output. No arguments, the send switch or the console switch only rewire
            // output.
            if (args.Length >= 1
                && !args[0].Equals("--send", StringComparison.OrdinalIgnoreCase)
                && !args[0].Equals("--console", StringComparison.OrdinalIgnoreCase))
                consoleAllocated = ConsoleWindow.Ensure();
            else
                ConsoleWindow.Rewire();          // no-op when a terminal is already attached
        }

        // Settings file lives in %ProgramData% now, outside the install folder, so the
        // software can be upgraded by replacing that folder without touching the settings.
        var legacyMigration = LegacyMigration.Run();
        // Both migrations return notes that are kept here and logged only after the host's logger
        // exists, near the end of Main.
        var programDataMigration = ProgramDataMigration.Run();
        // Runs before every command switch, so each of them reads its settings from the same
        // active path.
        var settingsLocationNote = SettingsLocation.Ensure();

        // Needs exactly two arguments, the switch and the plain value; the protected form is
        // printed to standard output.
        if (args.Length == 2 && args[0].Equals("--protect", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine(SecretProtector.Protect(args[1]));
            WaitForConsoleClose();
            return;
        }
        // Setup takes its base URL, auth mode and client host id from the active settings file. It
        // falls back to built-in defaults when the file or a key is absent.
        if (args.Length == 1 && args[0].Equals("--setup", StringComparison.OrdinalIgnoreCase))
        {
            IConfigurationRoot cliConfig = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(SettingsLocation.ActivePath, optional: true).Build();
            await InteractiveSetup.RunAsync(
                cliConfig["App:Drarotec:BaseUrl"] ?? "https://app.drarotec.eu/partner-api",
                DrarotecAuthModes.Parse(cliConfig["App:Drarotec:AuthMode"]),
                cliConfig["App:Drarotec:ClientHostId"] ?? "ElreTix-for-Drarotec");
            WaitForConsoleClose();
            return;
        }
        if (args.Length == 1 && args[0].Equals("--reset-credentials", StringComparison.OrdinalIgnoreCase))
        {
            // Removes only the stored credential file and leaves settings untouched; the next
            // interactive launch finds no store and starts first-run setup.
            CredentialStore.Delete();
            Console.WriteLine($"Stored credentials removed ({CredentialStore.StorePath}).");
            WaitForConsoleClose();
            return;
        }
        // Fetch the latest shared preview for an existing analysis straight from the API.
        if (args.Length == 2 && args[0].Equals("--fetch-preview", StringComparison.OrdinalIgnoreCase))
        {
            IConfigurationRoot config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(SettingsLocation.ActivePath, optional: true).Build();
            // Trimming and then appending exactly one slash makes the relative paths below resolve
            // under the configured path. With a base ending in partner-api and no slash, a request
            // for v2/auth/token would replace that last segment instead of extending it.
            string baseUrl = (config["App:Drarotec:BaseUrl"] ?? "https://app.drarotec.eu/partner-api").TrimEnd('/') + "/";
            string apiToken = "", email = "", password = "";
            // A missing or empty client host id falls back to the default.
            string clientHostId = config["App:Drarotec:ClientHostId"] is { Length: > 0 } h ? h : "ElreTix-for-Drarotec";
            // The stored credentials may hold an API token, an email and password, or both; the
            // token is tried first.
            StoredCredentials? cliStored = CredentialStore.TryLoad();
            if (cliStored is not null)
            {
                apiToken = cliStored.ApiToken; email = cliStored.Email; password = cliStored.Password;
            }
            using HttpClient api = new() { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(60) };
            // A non-blank token is sent as the bearer header directly, without any login call.
            if (!string.IsNullOrWhiteSpace(apiToken)) api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
            else
            {
                // Without a token, both email and password are required. The login call trades
                // them for a token, which then becomes the bearer for every following request of
                // this client.
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
                {
                    Console.Error.WriteLine("No credentials found — run --setup first.");
                    WaitForConsoleClose();
                    return;
                }
                using HttpResponseMessage auth = await api.PostAsJsonAsync("v2/auth/token", new AuthTokenRequest(clientHostId, email, password),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (!auth.IsSuccessStatusCode)
                {
                    Console.Error.WriteLine($"Login failed: {(int)auth.StatusCode} {auth.ReasonPhrase}");
                    WaitForConsoleClose();
                    return;
                }
                using var loginDoc = JsonDocument.Parse(await auth.Content.ReadAsStringAsync());
                // GetProperty throws when the login response has no token property.
                apiToken = loginDoc.RootElement.GetProperty("token").GetString()!;
                api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
            }
            // The analysis id is escaped so characters such as a slash stay inside one path
            // segment; a failure status makes GetStringAsync throw.
            string report = await api.GetStringAsync("v2/analyses/" + Uri.EscapeDataString(args[1]));
            using (JsonDocument rep = JsonDocument.Parse(report))
            {
                // Prints only the fields the response contains. URL fields go through a link
                // helper for display; the other values are printed as their raw JSON text.
                foreach (string k in new[] { "analysis_type", "complete", "signed", "preview_url", "webpage_url", "pdf_url" })
                    if (rep.RootElement.TryGetProperty(k, out var v))
                        Console.WriteLine(k + ": " + (k.EndsWith("_url") ? DrarotecWebLink.ForLog(v.GetString()) : v.ToString()));

                var root = rep.RootElement;
                string? previewUrl = root.TryGetProperty("preview_url", out var p) ? p.GetString() : null;
                // A missing, null or blank preview URL ends the command here.
                if (string.IsNullOrWhiteSpace(previewUrl))
                {
                    Console.WriteLine("This report has no preview_url.");
                    WaitForConsoleClose();
                    return;
                }
                using HttpClient dl = new() { Timeout = TimeSpan.FromSeconds(120) };
                // The first attempt is anonymous; only on a failure status is the bearer token
                // added and the request repeated once.
                HttpResponseMessage resp = await dl.GetAsync(previewUrl);
                if (!resp.IsSuccessStatusCode)
                {
                    // Some environments serve previews behind the token as well.
                    dl.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
                    resp.Dispose(); resp = await dl.GetAsync(previewUrl);
                }
                // When both attempts fail, no file is written and the command still ends with exit
                // code zero.
                if (!resp.IsSuccessStatusCode)
                {
                    Console.Error.WriteLine($"Preview download failed: {(int)resp.StatusCode} {resp.ReasonPhrase} — " +
                        "with an Organization API Key the link must be presigned first (see /general/presign in the API docs).");
                    resp.Dispose();
                }
                else
                {
                    // Extension follows the response MIME type.
                    string contentType = resp.Content.Headers.ContentType?.MediaType ?? "";
                    // Matches the bare media type without parameters. For example, image/jpeg
                    // gives .jpg, while a missing Content-Type header gives an empty string and so
                    // .bin.
                    string ext = contentType switch { "image/png" => ".png", "image/jpeg" => ".jpg", "application/pdf" => ".pdf", _ => ".bin" };
                    // The file is placed in the install folder and named after the analysis id; a
                    // download with the same id and extension overwrites the earlier file.
                    string outFile = Path.Combine(AppContext.BaseDirectory, "preview-" + args[1] + ext);
                    byte[] downloaded = await resp.Content.ReadAsByteArrayAsync();
                    await File.WriteAllBytesAsync(outFile, downloaded);
                    resp.Dispose();
                    Console.WriteLine("Saved (" + contentType + "): " + outFile);
                }
                WaitForConsoleClose();
                return;
            }
        }
        // The send client never pauses through WaitForConsoleClose; its result becomes the process
        // exit code.
        if (args.Length >= 1 && args[0].Equals("--send", StringComparison.OrdinalIgnoreCase))
        {
            Environment.ExitCode = CliSendClient.Run(args.Skip(1).ToArray());
            return;
        }

        // Enable or disable autostart for the current user (HKCU Run key): the app then
        // starts minimized to the tray at login. Do not combine with the Windows Service —
        // only one ElreTix-for-Drarotec instance may run, whichever starts first wins.
        if (args.Length == 2 && args[0].Equals("--autostart", StringComparison.OrdinalIgnoreCase))
        {
            // CreateSubKey opens the key when it exists and creates it otherwise, under the
            // current user only.
            using var runKey = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            // Any second value other than on, such as off, disables autostart.
            if (args[1].Equals("on", StringComparison.OrdinalIgnoreCase))
            {
                // The executable path is quoted so that a path containing spaces is read as one
                // program at login.
                runKey.SetValue("ElreTix-for-Drarotec", $"\"{Environment.ProcessPath}\"");
                Console.WriteLine("Autostart enabled: the app will start in the tray at user login.");
                Console.WriteLine("NOTE: do not combine with the Windows Service — only one instance may run.");
            }
            else
            {
                // Passing false turns removal of an already absent value into a no-op instead of
                // an error.
                runKey.DeleteValue("ElreTix-for-Drarotec", false);
                Console.WriteLine("Autostart disabled.");
            }
            WaitForConsoleClose();
            return;
        }

        if (args.Length == 1 && args[0].Equals("--machine-id", StringComparison.OrdinalIgnoreCase))
        {
            // Prints the machine code used in licence messages and starts nothing else.
            Console.WriteLine(LicenseGate.SafeMachineId());
            WaitForConsoleClose();
            return;
        }

        // --list-analyses / --repull <uid>: list the recent analyses, or recreate the local
        // report files for one of them.
        bool cliListAnalyses = args.Length >= 1 && args[0].Equals("--list-analyses", StringComparison.OrdinalIgnoreCase);
        // Repull needs exactly one analysis uid after the switch; listing accepts an optional
        // count as its second argument.
        bool cliRepull = args.Length == 2 && args[0].Equals("--repull", StringComparison.OrdinalIgnoreCase);
        // Analysis mode skips the mutex, seat leasing and running the host; it uses the built
        // services once and exits.
        bool cliAnalysisMode = cliListAnalyses | cliRepull;

        // Single-instance guard: a second launch must never double-process the folders it
        // shares with the app. CLI analysis mode is deliberately exempt.
        Mutex? instanceMutexGuard = null;
        // Stays true in analysis mode, where no mutex is created, so the check below lets those
        // runs through.
        bool firstInstance = true;
        // The Global prefix puts the mutex in the machine-wide namespace, so instances in other
        // user sessions and the service see it. Because initiallyOwned is true, the first instance
        // owns it from creation until it is disposed in the finally block.
        if (!cliAnalysisMode)
            try { instanceMutexGuard = new Mutex(true, @"Global\ElreTix-for-Drarotec", out firstInstance); }
            // The service's mutex, created under a system account, denies this user: an instance runs.
            catch (UnauthorizedAccessException) { firstInstance = false; }
        // The finally block releases the mutex on every way out of this block, including each
        // early return below.
        try
        {
        if (!firstInstance)
        {
            // When the running instance can be reached and activated, this launch ends without any
            // message.
            if (CliSendClient.TryActivateRunningInstance())
                return;
            Console.Error.WriteLine(
                "ElreTix for Drarotec is already running on this computer — as a Windows Service or in another user's session — so it has no window to show here. Studies dropped into the watched folder are still processed by that instance.");
            // The message box is tried only on an interactive desktop launch; the console line
            // above is written in every case.
            if (OperatingSystem.IsWindows() && Environment.UserInteractive && !WindowsServiceHelpers.IsWindowsService())
            {
                try
                {
                    System.Windows.Forms.MessageBox.Show(
                        "ElreTix for Drarotec is already running on this computer — as a Windows Service or in another user's session — so it has no window to show here. Studies dropped into the watched folder are still processed by that instance.",
                        "ElreTix for Drarotec", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                catch
                {
                    // No window station (service session) — console notice above stands alone.
                }
            }
            // Returns with exit code zero, so another running instance is not treated as an error.
            return;

        }

        bool remoteMode = false, remoteImaging = false;
        string remoteUrl = "", remoteApiKeyProtected = "";
        {
            // Licensing and imaging modes are read straight from the settings file, before the
            // host exists, because they decide which services the host gets.
            IConfigurationRoot cfg = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(SettingsLocation.ActivePath, optional: true).Build();
            // Server mode means this machine licenses against another machine's licence server.
            remoteMode = string.Equals(cfg["App:License:Mode"], "Server", StringComparison.OrdinalIgnoreCase);
            // Remote imaging: only valid with a Server-mode client (the images come from that server).
            remoteImaging = string.Equals(cfg["App:Romexis:Enabled"], "true", StringComparison.OrdinalIgnoreCase)
                && string.Equals(cfg["App:Romexis:Mode"], "Remote", StringComparison.OrdinalIgnoreCase);
            bool serverEnabledInFile = string.Equals(cfg["App:Server:Enabled"], "true", StringComparison.OrdinalIgnoreCase);
            // Example outcomes: Server mode with the server enabled falls back to local licensing.
            // Remote imaging without Server mode falls back to local imaging. Remote imaging with
            // Server mode keeps both.
            if (remoteMode && serverEnabledInFile)
            {
                // Misconfiguration: a server licenses itself with its own license.dat.
                // Local wins and the mistake is loud.
                Console.Error.WriteLine("App:Server:Enabled and App:License:Mode = \"Server\" are both set — a server licenses itself with its own license.dat. Using Local licensing here.");
                remoteMode = false;
            }
            if (remoteImaging && !remoteMode)
            {
                Console.Error.WriteLine("App:Romexis:Mode = \"Remote\" needs App:License:Mode = \"Server\" (the images come from that server). Treating Romexis as Local.");
                remoteImaging = false;
            }
            if (remoteMode)
            {
                // The URL and key are read only in remote mode; the key stays protected until it
                // is revealed just before connecting.
                remoteUrl = cfg["App:License:ServerUrl"] ?? "";
                remoteApiKeyProtected = cfg["App:License:ServerApiKey"] ?? "";
            }
        }

        GateResult gate;
        // Remote clients skip the local gate entirely; their licence comes from the server later
        // in startup.
        if (!remoteMode)
        {
            gate = LicenseGate.Check();
            if (!gate.Allowed)
            {
                // Computed once and used in both the console line and the dialog.
                string machineId = LicenseGate.SafeMachineId();
                string line = $"{gate.BlockReason} Machine code: {machineId} — " +
                    "contact Vendor Software Ltd. " +
                    "(support@vendor.example / +1 555 0100 / www.vendor.example) to obtain a license.";
                Console.Error.WriteLine(line);
                try
                {
                    // Written straight to a file because logging is not configured yet at this
                    // point.
                    string licenseLogFolder = FolderAccess.ConfiguredLogFolder();
                    Directory.CreateDirectory(licenseLogFolder);
                    File.AppendAllText(Path.Combine(licenseLogFolder, "license.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
                }
                catch { /* logging must never block startup */ }
                // Show the error to the user first and only stop once they have
                // closed the dialog; a licence installed from the dialog is re-checked.
                if (!WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive
                    && LicenseErrorForm.ShowBlocking(gate.BlockReason, machineId))
                {
                    gate = LicenseGate.Check();      // a licence was found and validated
                }
                // When there is no dialog, as in the service or a non-interactive session, or when
                // the dialog returned false, the first result stands and the process exits with
                // code 1.
                if (!gate.Allowed)
                {
                    Environment.ExitCode = 1;
                    return;
                }
                // Reached only when the dialog installed a licence that passed the second check.
                Console.WriteLine($"License installed — continuing startup. {gate.ShortStatus}");   // continue loading the program
            }
            // Trial mode counts as allowed and only adds a console line.
            if (gate.Mode == LicenseMode.Trial)
                Console.WriteLine($"No license file found — running in TRIAL mode, {gate.TrialDaysRemaining} day(s) remaining. Machine code: {LicenseGate.SafeMachineId()}");

            // Warn early when the licence expires within 30 days, or when running on a trial.
            if (!WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive)
            {
                // Examples: a licence with 1 day left gives the expiry text with the singular day,
                // and one with 31 days gives no notice. A licence without a day count gives none
                // either. Any trial gives the trial text whatever its remaining days.
                string? expiryNotice =
                    gate.Mode != LicenseMode.Trial
                    && gate.LicenseDaysRemaining is int days && days <= 30
                        ? $"Your license expires on {gate.Payload?.Expires} " +
                          $"({days} day{(days == 1 ? "" : "s")} remaining). " +
                          "Please renew it in time to avoid interruption."
                        : gate.Mode == LicenseMode.Trial
                            ? $"No license is installed — the application is running in TRIAL mode: {gate.TrialDaysRemaining} day{(gate.TrialDaysRemaining == 1 ? "" : "s")} remaining. " +
                              "After the trial ends the application will stop working until a license is installed."
                            : null;
                if (expiryNotice is not null)
                    LicenseErrorForm.ShowNotice(expiryNotice, LicenseGate.SafeMachineId());
            }
        }

        // First-line notice, logged on every start — what the app is and is not, and that
        // the results shown in the Drarotec application are authoritative.
        Console.WriteLine(
            "ElreTix for Drarotec: Not a medical device and not intended for diagnosis. ElreTix transfers images to Drarotec and presents Drarotec's results; every finding must be verified by a qualified dentist. The results shown in the Drarotec application are authoritative.");

        // Declining the notice ends the process with exit code zero, before DICOM setup, settings
        // changes or the host.
        if (OperatingSystem.IsWindows() && !WindowsServiceHelpers.IsWindowsService()
            && Environment.UserInteractive && !ElreTix.UI.LegalNoticeForm.EnsureAcknowledged())
        {
            Console.Error.WriteLine("The legal notice was not accepted — exiting.");
            return;
        }

        // Register the image and transcoder managers up front, before any use of fo-dicom.
        new DicomSetupBuilder()
            .RegisterServices(s => s.AddFellowOakDicom()
                .AddImageManager<FellowOakDicom.Imaging.RawImageManager>()
                .AddTranscoderManager<ResilientTranscoderManager>())
            .SkipValidation()
            .Build();
        // Never hold the process working directory: it pins whatever folder the process
        // was launched from.
        try { Directory.SetCurrentDirectory(AppContext.BaseDirectory); } catch { /* none */ }
        // The result records whether the file existed, was written or failed; it is reported only
        // once the host's logger exists.
        SettingsUpgradeResult settingsUpgrade = SettingsUpgrade.Run(SettingsFile.DefaultPath);
        // Set only when a salt is generated, so that a warning to back it up can be logged later.
        string? generatedAnonymizeSalt = null;
        try
        {
            var file = new SettingsFile(SettingsFile.DefaultPath);
            // Any mode other than No needs a salt. A blank one is replaced with a random salt that
            // is saved at once, so every later run reuses that value.
            if (AnonymizeModes.Parse(file.Read<string>("App:Drarotec:AnonymizeMode", "")) != "No"
                && string.IsNullOrWhiteSpace(file.Read<string>("App:Drarotec:AnonymizeSalt", "")))
            {
                generatedAnonymizeSalt = NameCipher.GenerateSalt();
                file.Set("App:Drarotec:AnonymizeSalt", generatedAnonymizeSalt);
                file.Save();
            }
        }
        catch (Exception ex)
        {
            // On failure the salt stays empty and startup continues.
            Console.Error.WriteLine("Could not generate Drarotec:AnonymizeSalt in appsettings.json: " + ex.Message);
        }

        // The content root is fixed to the install folder, so the host does not depend on the
        // directory it was launched from.
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // Points the host configuration at the active settings file found earlier.
        SettingsLocation.UseIn(builder.Configuration);
        // Quick Edit would freeze the visible console the moment its window receives a
        // mouse-selection click, stalling the whole application until Enter is pressed.
        if (OperatingSystem.IsWindows() && !WindowsServiceHelpers.IsWindowsService())
            ConsoleWindow.DisableQuickEdit();

        // Remote mode: this machine licenses against another one.
        RemoteStartup.Result? remote = null;
        if (remoteMode)
        {
            string remoteApiKey;
            // The key is stored protected; if it cannot be revealed, the process stops with exit
            // code 1 before contacting the server.
            try { remoteApiKey = SecretProtector.Reveal(remoteApiKeyProtected); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("App:License:ServerApiKey could not be decrypted: " + ex.Message);
                Environment.ExitCode = 1;
                return;
            }
            // A valid local licence on a remote-mode machine means no seat is requested from the
            // server.
            GateResult localLicense = LicenseGate.TryLocalLicense(out string localLine);
            Console.WriteLine(localLine);
            // A CLI analysis run or a machine already licensed locally claims no seat.
            remote = await RemoteStartup.RunAsync(remoteUrl, remoteApiKey, SettingsFile.DefaultPath,
                interactive: !WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive,
                needSeat: !cliAnalysisMode && localLicense is null);
            // The local licence line is inserted before the null check, and only when a result
            // exists; it then leads the server notes logged after the host is built.
            remote?.State.Notes.Insert(0, localLine);
            // A null result means remote startup could not license this machine, so the process
            // stops with exit code 1.
            if (remote is null)
            {
                Environment.ExitCode = 1;
                return;
            }
            // When the server supplies merged settings, they replace the settings source before
            // binding, so the bound options carry the server's values.
            if (remote.MergedSettingsJson is { } merged)
                RemoteStartup.ReplaceSettingsSource(builder.Configuration, merged);
            builder.Services.AddSingleton(remote.Client);
            builder.Services.AddSingleton(remote.State);
            if (!cliAnalysisMode && localLicense is null)
            {
                // Registered as a singleton and then exposed as the hosted service through that
                // same instance, so anything that injects the lease service works with the running
                // one.
                builder.Services.AddSingleton<SeatLeaseService>();
                builder.Services.AddHostedService(sp => sp.GetRequiredService<SeatLeaseService>());
            }
        }

        // Registered in every licensing mode.
        builder.Services.AddSingleton(new SeatGate());
        // Only local licensing gets the periodic recheck; remote mode has no recheck service.
        if (!remoteMode)
            builder.Services.AddHostedService<LicenseRecheckService>();

        // Read from the host configuration, so in remote mode these values may already come from
        // the server's merged settings.
        IConfigurationSection dc = builder.Configuration.GetSection("App:Drarotec");
        // A missing credential store on an interactive launch runs first-run setup.
        if (!CredentialStore.Exists
            && !WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive)
        {
            if (OperatingSystem.IsWindows())
                ConsoleWindow.Show();
            Console.WriteLine("No Drarotec credentials configured — starting first-run setup.");
            // When setup returns false, the process ends with exit code zero before any service is
            // built.
            if (!await InteractiveSetup.RunAsync(
                    dc["BaseUrl"] ?? "https://app.drarotec.eu/partner-api",
                    DrarotecAuthModes.Parse(dc["AuthMode"]),
                    dc["ClientHostId"] ?? "ElreTix-for-Drarotec"))
                return;               // setup required but not completed
        }

        AppSettings.Bind(builder.Services, builder.Configuration.GetSection("App"));
        // Protected secrets are revealed after binding. Every consumer of the options sees plain
        // values, while the settings file keeps the protected form.
        builder.Services.PostConfigure<AppSettings>(a =>
        {
            a.Romexis.Password = SecretProtector.Reveal(a.Romexis.Password);
            a.License.ServerApiKey = SecretProtector.Reveal(a.License.ServerApiKey);
            a.Server.ApiKey = SecretProtector.Reveal(a.Server.ApiKey);
        });

        // A blank or missing folder setting falls back to the relative folder Logs. That path
        // resolves against the working directory, which was set to the install folder earlier when
        // that succeeded.
        logFolder =
            FolderAccess.Expand(builder.Configuration["App:LogFolder"]) is { Length: > 0 } log
            ? log : "Logs";
        // A missing or unparseable value means 30 days; zero or a negative value becomes null
        // below, which keeps every daily file.
        logRetentionDays = int.TryParse(builder.Configuration["App:LogRetentionDays"], out var retentionDays) ? retentionDays : 30;
        Directory.CreateDirectory(logFolder);
        // Returns a note only when granting modify access failed; the note is logged at debug
        // level once the host exists.
        string? logAccessNote = FolderAccess.EnsureUsersCanModify(logFolder);
        // Microsoft, HttpClient and Polly categories are held to warnings to keep routine request
        // detail out, and the UI sink receives the same events. With shared set, an analysis-mode
        // run, which skips the mutex, can write to the same daily file as the running app. Because
        // rolling on size is not enabled, writing to a day's file stops once it reaches the cap.
        builder.Services.AddSerilog(lc => lc
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Polly", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Sink(UiLogSink.Instance)
            .WriteTo.File(Path.Combine(logFolder, "drarotec-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024 * 1024,   // hard cap: one day can never exceed 1 GB
                shared: true,
                retainedFileCountLimit: logRetentionDays > 0 ? logRetentionDays : null));

        // One queue instance serves the whole app; with single reader and single writer both
        // false, any number of producers and consumers may use it concurrently.
        builder.Services.AddSingleton(_ => Channel.CreateUnbounded<StudyJob>(
            new UnboundedChannelOptions { SingleReader = false, SingleWriter = false }));
        builder.Services.AddSingleton<DicomService>();
        // This is the host container's own registration, separate from the one given to the
        // fo-dicom setup builder above.
        builder.Services.AddSingleton<FellowOakDicom.Imaging.Codec.ITranscoderManager, ResilientTranscoderManager>();
        builder.Services.AddSingleton<ImageNormalizerService>();
        builder.Services.AddSingleton<UploadDownscaler>();
        builder.Services.AddSingleton<ConditionLabeler>();
        builder.Services.AddSingleton<MaskRenderService>();
        builder.Services.AddSingleton<AnnotatedImageService>();
        builder.Services.AddSingleton<AnalysisRepullService>();
        builder.Services.AddSingleton<ReportTemplateService>();
        builder.Services.AddSingleton<WordReportService>();
        builder.Services.AddSingleton<WordTemplateService>();
        builder.Services.AddSingleton<StudyTracker>();
        builder.Services.AddSingleton<ProcessedStudyStore>();
        builder.Services.AddSingleton<UploadSizeStore>();
        builder.Services.AddSingleton<DiscStudyStore>();
        builder.Services.AddSingleton<AnonymizerService>();
        builder.Services.AddSingleton<UiActivation>();
        builder.Services.AddSingleton<DrarotecCredentials>();
        builder.Services.AddSingleton<TokenStore>();
        builder.Services.AddSingleton<SignedInUserCache>();
        builder.Services.AddSingleton<SessionService>();
        builder.Services.AddSingleton<StudySubmitter>();
        builder.Services.AddSingleton<StudyCancellation>();
        builder.Services.AddSingleton<ICbctAnalysisPrompt, CbctAnalysisPrompt>();
        // The resilience pipeline wraps every request the typed API client makes. Each attempt is
        // capped at 60 seconds, and all attempts for one request together at five minutes.
        builder.Services.AddHttpClient<IDrarotecApiClient, DrarotecApiClient>()
            .AddStandardResilienceHandler(o =>
            {
                o.AttemptTimeout.Timeout = TimeSpan.FromSeconds(60);
                o.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(5);
                // Wide sampling window: the circuit must not trip on the handful of
                // requests in one study (upload + poll + download).
                o.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(120);
            });

        // Read again from the host configuration, which in remote mode may differ from the file
        // read earlier.
        bool serverEnabled = string.Equals(
            builder.Configuration["App:Server:Enabled"], "true", StringComparison.OrdinalIgnoreCase);
        // The imaging source is created for the server only when the server itself is also
        // enabled.
        bool romexisEnabled = serverEnabled && string.Equals(
            builder.Configuration["App:Romexis:Enabled"], "true", StringComparison.OrdinalIgnoreCase);
        string? generatedApiKey = null;
        if (serverEnabled)
        {
            // Only the raw value is checked, so a key stored in protected form counts as present.
            if (string.IsNullOrWhiteSpace(builder.Configuration["App:Server:ApiKey"]))
            {
                // The key is mandatory, so it is generated once, persisted, and shown at startup.
                generatedApiKey = ServerApiKey.Generate();
                try
                {
                    var file = new SettingsFile(SettingsFile.DefaultPath);
                    file.Set("App:Server:ApiKey", generatedApiKey);
                    file.Save();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Generated a server API key but could not save it to appsettings.json: " + ex.Message);
                }
                builder.Configuration["App:Server:ApiKey"] = generatedApiKey;   // effective in this run too
            }

            if (romexisEnabled)
                builder.Services.AddSingleton<RomexisSource>();
            // Seat count and timeout are read through delegates, so each lookup sees the current
            // licence and options rather than values captured at registration. Example: a
            // configured timeout of 10 seconds becomes 15, the minimum.
            builder.Services.AddSingleton(sp => new SeatRegistry(
                () => LicenseGate.Current.SeatsTotal,
                () => TimeSpan.FromSeconds(Math.Max(15, sp.GetRequiredService<IOptions<AppSettings>>().Value.Server.SeatTimeoutSeconds)),
                ImagingServerHost.SeatStorePath,
                sp.GetRequiredService<ILoggerFactory>().CreateLogger("Seats")));
            // Background services that run only when the server is enabled.
            builder.Services.AddHostedService<ImagingServerHost>();
            builder.Services.AddHostedService<ElreTix.Services.Updates.UpdateCacheService>();
        }

        // Registered in every mode, unlike the update cache, which only the server hosts.
        builder.Services.AddSingleton<ElreTix.Services.Updates.UpdateService>();
        // Hosted services start in registration order. These four start after any licence, seat or
        // server services registered above, and before the UI or tray service.
        builder.Services.AddHostedService<FolderWatcherService>();
        builder.Services.AddHostedService<ProcessingPipeline>();
        builder.Services.AddHostedService<ArchiveCleanupService>();
        builder.Services.AddHostedService<CliListenerService>();

        // Interactive desktop launches get the window; the Windows Service, an explicit
        // --console run, non-interactive sessions and CLI analysis runs get the tray service.
        if (OperatingSystem.IsWindows()
            && !WindowsServiceHelpers.IsWindowsService()
            && Environment.UserInteractive
            && !args.Contains("--console", StringComparer.OrdinalIgnoreCase)
            && !cliAnalysisMode)
        {
            // A consumer of all tab registrations receives them in the order they are added here,
            // with the upload tab always first.
            builder.Services.AddSingleton<ElreTix.UI.IAppTab, ElreTix.UI.UploadTab>();
            // Checked separately from the server-scoped flag, so a workstation without the server
            // still gets the images tab.
            if (string.Equals(builder.Configuration["App:Romexis:Enabled"], "true", StringComparison.OrdinalIgnoreCase))
            {
                // Remote imaging was already forced off above unless remote licensing is on.
                if (remoteImaging)
                    builder.Services.AddSingleton<IImagingSource, RemoteImagingSource>();
                else
                {
                    // One shared instance when the imaging server runs in this process too.
                    if (!romexisEnabled) builder.Services.AddSingleton<RomexisSource>();
                    // Forwarding to the concrete singleton means that, when the server also runs
                    // in this process, the UI and the server share one imaging source.
                    builder.Services.AddSingleton<IImagingSource>(sp => sp.GetRequiredService<RomexisSource>());
                }
                builder.Services.AddSingleton<ElreTix.UI.IAppTab, ElreTix.UI.ImagesTab>();
            }
            // The patients and analyses tabs are on unless explicitly set to false; the console
            // tab is off unless explicitly set to true.
            if (!string.Equals(builder.Configuration["App:ShowPatientsTab"], "false", StringComparison.OrdinalIgnoreCase))
                builder.Services.AddSingleton<ElreTix.UI.IAppTab, ElreTix.UI.PatientsTab>();
            if (!string.Equals(builder.Configuration["App:ShowAnalysesTab"], "false", StringComparison.OrdinalIgnoreCase))
                builder.Services.AddSingleton<ElreTix.UI.IAppTab, ElreTix.UI.AnalysesTab>();
            if (string.Equals(builder.Configuration["App:ShowConsoleTab"], "true", StringComparison.OrdinalIgnoreCase))
                builder.Services.AddSingleton<ElreTix.UI.IAppTab, ElreTix.UI.ConsoleTab>();
            // The window service is chosen only when all five conditions above hold; otherwise the
            // tray service runs.
            builder.Services.AddHostedService<UiService>();
        }
        else
            builder.Services.AddHostedService<TrayIconService>();

        // Takes effect only when the process really runs as a Windows Service, where it supplies
        // the service lifetime and name.
        builder.Services.AddWindowsService(o => o.ServiceName = "ElreTix-for-Drarotec");

        // Building ends registration, so every service must be added before this line.
        IHost host = builder.Build();
        // Notes collected before logging existed are written through this logger now.
        Microsoft.Extensions.Logging.ILogger settingsLog = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Settings");
        foreach (string note in programDataMigration)
            settingsLog.LogInformation("{Note}", note);
        if (settingsLocationNote != null)
            settingsLog.LogInformation("{Note}", settingsLocationNote);
        settingsLog.LogInformation("Settings file: {Path}", SettingsLocation.ActivePath);
        if (logAccessNote != null)
            settingsLog.LogDebug("Log folder {Folder}: could not grant Users modify ({Reason}) — other Windows accounts on this computer may not be able to write the log.", logFolder, logAccessNote);
        host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Legal")
            .LogInformation("{Notice} (notice {Version}; Help > License agreement and notices)",
                "Not a medical device and not intended for diagnosis. ElreTix transfers images to Drarotec and presents Drarotec's results; every finding must be verified by a qualified dentist. The results shown in the Drarotec application are authoritative.",
                "2026-10-03");
        // Legacy migration notes are logged with a fixed prefix.
        foreach (string note in legacyMigration)
            settingsLog.LogInformation("Pre-1.7.0 data: {Note}", note);
        // Warns only on the run that generated the key.
        if (generatedApiKey != null)
            settingsLog.LogWarning("Server API key was empty — generated one and saved it to appsettings.json ("
                + "Settings > License server > Api Key > show). Enter the same key on every workstation "
                + "(Settings > License > Server Api Key).");
        if (remote is not null)
            foreach (var note in remote.State.Notes)
            {
                // The check is case-sensitive: a note starting with WARNING, or containing either
                // of the two phrases, is logged as a warning, and any other note as information.
                if (note.StartsWith("WARNING", StringComparison.Ordinal) || note.Contains("unreachable") || note.Contains("Could not"))
                    settingsLog.LogWarning("License server: {Note}", note);
                else
                    settingsLog.LogInformation("License server: {Note}", note);
            }
        if (generatedAnonymizeSalt != null)
            settingsLog.LogWarning("Drarotec:AnonymizeMode is on but AnonymizeSalt was empty — a random salt was generated and saved to appsettings.json. Back it up: with Encrypt, uploaded names can only be read back with it.");
        // A missing file or an upgrade error gives a warning, and a successful rewrite gives
        // information; an existing file left unchanged logs nothing.
        if (settingsUpgrade.Error is not null || !settingsUpgrade.FileExisted)
            settingsLog.LogWarning("{Message}", settingsUpgrade.Describe());
        else if (settingsUpgrade.Written)
            settingsLog.LogInformation("{Message}", settingsUpgrade.Describe());
        var codecLog = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("DicomCodecs");
        // Resolve the manager now so the logged status is the one the app transcodes with.
        host.Services.GetRequiredService<FellowOakDicom.Imaging.Codec.ITranscoderManager>();
        // When native codecs are missing, the level drops to warning and the message lists what
        // can still be decoded.
        if (ResilientTranscoderManager.NativeCodecsAvailable)
            codecLog.LogInformation("DICOM codecs: {Status}. Decodable: {Syntaxes}.",
                ResilientTranscoderManager.Status, ResilientTranscoderManager.RegisteredSyntaxes);
        else
            codecLog.LogWarning("DICOM codecs: {Status}. Decodable: {Syntaxes}. Compressed DICOMs in syntaxes outside that list cannot be decompressed and will be uploaded as-is (Drarotec is likely to reject them).",
                ResilientTranscoderManager.Status, ResilientTranscoderManager.RegisteredSyntaxes);

        // One-shot mode: same services the windowed app builds, the host is never run.
        if (cliAnalysisMode)
        {
            // The host is never started in this mode, so the templates are loaded here by hand.
            host.Services.GetRequiredService<ElreTix.Services.ReportTemplateService>().Load();
            host.Services.GetRequiredService<ElreTix.Services.WordTemplateService>().Load();
            ElreTix.Services.AnalysisRepullService rp = host.Services.GetRequiredService<ElreTix.Services.AnalysisRepullService>();
            // Any failure in listing or repulling is caught below and turns into exit code 1.
            try
            {
                if (cliListAnalyses)
                {
                    // Examples: all gives no limit, 5000 is clamped to 1000 and 0 to 1, and a
                    // missing or non-numeric count gives 25.
                    int? max = args.Length >= 2 && args[1].Equals("all", StringComparison.OrdinalIgnoreCase) ? null
                        : (args.Length >= 2 && int.TryParse(args[1], out int cliMax) ? Math.Clamp(cliMax, 1, 1000) : 25);
                    IReadOnlyList<ElreTix.Services.AnalysisRow> rows = await rp.ListAsync(max, CancellationToken.None);
                    Console.WriteLine();
                    Console.WriteLine($"{rows.Count} analysis(es), newest first:");
                    Console.WriteLine($"{"Created",-17} {"Mod",-4} {"Type",-11} {"Status",-13} {"Patient (ID)",-32} Analysis UID");
                    foreach (ElreTix.Services.AnalysisRow row in rows)
                    {
                        // Parsed timestamps are shown in local time as 16 characters in a 17-wide
                        // column; unparseable ones are printed as received.
                        string created = DateTimeOffset.TryParse(row.Summary.CreatedAt, out var cr)
                            ? cr.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : row.Summary.CreatedAt ?? "";
                        ElreTix.Models.PatientDetails? p = row.Patient;
                        // Shows the name, then the patient id in parentheses when there is one.
                        string name = p is not null ? (p.DisplayName.Length > 0 ? p.DisplayName : "(no name)") + (p.PatientId.Length > 0 ? " (" + p.PatientId + ")" : "") : "(unknown patient)";
                        // Keeps the column at 32 characters: a 40-character name becomes its first
                        // 31 characters plus an ellipsis.
                        if (name.Length > 32) name = name.Substring(0, 31) + "…";
                        Console.WriteLine($"{created,-17} {row.Modality,-4} {row.Summary.AnalysisType,-11} {row.Summary.StatusText,-13} {name,-32} {row.Summary.Uid}");
                    }
                    Console.WriteLine();
                    Console.WriteLine("Recreate the local reports for one of them with:");
                    Console.WriteLine("  " + AppIdentity.ExeName + " --repull <analysis uid>");
                }
                else
                {
                    string recreated = await rp.RepullAsync(args[1], CancellationToken.None);
                    Console.WriteLine("Reports recreated: " + recreated + "*");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed: " + ex.Message);
                Environment.ExitCode = 1;
            }
            // The pause happens on success and failure alike, and only when this process opened
            // its own console.
            WaitForConsoleClose();
            return;
        }

        // Runs until shutdown, after which the finally block releases the mutex.
        await host.RunAsync();
        }
        finally
        {
            // Also reached in runs that never created the mutex, where it is null.
            instanceMutexGuard?.Dispose();
        }

        // Keeps a console window this process opened itself readable until a key is pressed.
        void WaitForConsoleClose()
        {
            // Command paths call this before returning; when the console was already attached, it
            // returns at once.
            if (!consoleAllocated)
                return;
            Console.WriteLine();
            Console.Write("Press any key to close…");
            // ReadKey throws when input is redirected or absent, and the pause is then skipped.
            try { Console.ReadKey(true); } catch { /* no console input */ }
        }
    }
}
