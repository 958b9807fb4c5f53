/*
 * Runs the credential setup dialog and returns whether anything was saved. RunAsync stops at once
 * on non-Windows systems, then has PrepareFolders create the configured folders, which only
 * reports problems. It then reads either an API key, or an e-mail and password, using ReadHidden
 * for the secret. Only account logins are checked, through TryLoginAsync against the token
 * endpoint, before CredentialStore.Save writes the record.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.Configuration;

namespace ElreTix.Services;

/// <summary>
/// Interactive console dialog for --setup.
///
/// Fills the encrypted credential store (<see cref="CredentialStore"/>) on this machine.
/// Two login methods are supported: an organization API key or a Drarotec account's
/// e-mail + password.
/// </summary>
public static class InteractiveSetup
{
    /// <summary>
    /// Returns true only after CredentialStore.Save has run; it returns false on a non-Windows
    /// system, on empty input, or when the user declines to save after a failed check. Any mode
    /// other than ApiKey takes the e-mail path.
    /// </summary>
    public static async Task<bool> RunAsync(string baseUrl, DrarotecAuthMode mode, string clientHostId)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Secure credential storage (DPAPI) is only available on Windows, and it is the only place this app reads Drarotec credentials from.");
            return false;
        }

        // Folders are prepared before any prompt, and their failures never stop the credential
        // setup.
        PrepareFolders();

        Console.WriteLine();
        Console.WriteLine("── Drarotec credentials setup ────────────────────────────────────────");
        Console.WriteLine("Credentials are stored DPAPI-encrypted (this machine only) in:");
        Console.WriteLine("  " + CredentialStore.StorePath);
        Console.WriteLine("This is the ONLY place the secret lives — appsettings.json cannot hold it.");
        Console.WriteLine("Re-run any time: --setup   |   wipe it: --reset-credentials");
        Console.WriteLine();

        // A blank id is replaced with the default, so both the stored record and the login request
        // always carry one.
        if (string.IsNullOrWhiteSpace(clientHostId))
            clientHostId = "ElreTix-for-Drarotec";

        StoredCredentials creds;

        if (mode == DrarotecAuthMode.ApiKey)
        {
            Console.WriteLine("Login method: Organization API key   (App:Drarotec:AuthMode = \"ApiKey\")");
            Console.WriteLine("Issued by Drarotec — api-support@drarotec.com.");
            Console.WriteLine();

            var key = ReadHidden("API key: ").Trim();
            if (key.Length == 0)
            {
                Console.Error.WriteLine("Empty key — aborted.");
                return false;
            }

            // The record leaves e-mail and password empty, and the key is not checked here.
            creds = new StoredCredentials(key, clientHostId, "", "");
            Console.WriteLine("(The key will be verified when the first study is processed.)");
        }
        else
        {
            Console.WriteLine("Login method: Drarotec account e-mail + password   (App:Drarotec:AuthMode = \"EmailPassword\")");
            Console.WriteLine("Client host id: " + clientHostId + "   (App:Drarotec:ClientHostId)");
            Console.WriteLine();

            Console.Write("E-mail: ");
            var email = (Console.ReadLine() ?? "").Trim();
            var password = ReadHidden("Password: ");

            if (email.Length == 0 || password.Length == 0)
            {
                Console.Error.WriteLine("E-mail and password must not be empty — aborted.");
                return false;
            }

            // The record is built before the check, so a failed check can still be saved when the
            // user agrees.
            creds = new StoredCredentials("", clientHostId, email, password);

            Console.Write("Verifying against the Drarotec API… ");
            var (ok, error) = await TryLoginAsync(baseUrl, clientHostId, email, password);
            Console.WriteLine(ok ? "OK." : "FAILED (" + error + ").");
            if (!ok)
            {
                Console.Write("Save anyway? [y/N]: ");
                // Only an answer starting with y or Y counts as yes; an empty line or end of input
                // declines.
                if (!(Console.ReadLine() ?? "").Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        CredentialStore.Save(creds);
        Console.WriteLine();
        Console.WriteLine("Saved. To wipe it later:  " + AppIdentity.ExeName + " --reset-credentials");
        Console.WriteLine(mode == DrarotecAuthMode.ApiKey
            ? "To switch to an account login, set App:Drarotec:AuthMode to \"EmailPassword\" and re-run --setup."
            : "To switch to an organization API key, set App:Drarotec:AuthMode to \"ApiKey\" and re-run --setup.");
        return true;
    }

    /// <summary>
    /// Reads the folder settings from appsettings.json and makes them exist, with the local Users group
    /// allowed to work with the files. Relative paths are resolved against the binary's directory. Items
    /// that cannot be prepared are REPORTED, not fatal — credentials are still worth saving, but the
    /// operator has to know a folder needs an administrator's second look.
    /// </summary>
    private static void PrepareFolders()
    {
        IConfigurationRoot cfg;
        try
        {
            // With optional: true a missing file gives an empty configuration, so every setting is
            // null and every item is skipped; only a file that cannot be parsed reaches the catch.
            cfg = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(SettingsLocation.ActivePath, optional: true).Build();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Folders: appsettings.json could not be read (" + ex.Message + ") — skipped.");
            return;
        }

        var items = new[]
        {
            ("Inbox", cfg["App:Watcher:InboxFolder"]),
            ("Reports", cfg["App:Watcher:OutputFolder"]),
            ("Archive", cfg["App:Watcher:ArchiveFolder"]),
            ("Errors", cfg["App:Watcher:ErrorFolder"]),
            ("Logs", cfg["App:LogFolder"]) };

        Console.WriteLine();
        Console.WriteLine("── Folders ─────────────────────────────────────────────────────────────");
        Console.WriteLine("Created if missing; the local Users group gets \"Modify\" so every Windows account");
        Console.WriteLine("(this program, its Windows Service, the imaging software) can work with the files.");

        bool anyFailed = false;
        foreach (var (label, setting) in items)
        {
            var raw = FolderAccess.Expand(setting);
            if (raw.Length == 0) { Console.WriteLine($"  {label,-8} (not configured — skipped)"); continue; }
            // Path.Combine returns a rooted setting unchanged, so absolute paths are kept; a
            // relative "Inbox" becomes the binary's directory plus "Inbox".
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, raw));
            var err = FolderAccess.EnsureUsersCanModify(full);
            Console.WriteLine(err is null ? $"  {label,-8} OK      {full}" : $"  {label,-8} FAILED  {full} — {err}");
            // Failures are collected so the administrator hint is printed once, after every folder
            // was tried.
            anyFailed |= err is not null;
        }
        if (anyFailed)
            Console.WriteLine("Run this setup once as administrator (right-click > Run as administrator) to fix the failed folders.");
    }

    private static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        // Console.ReadKey throws when input is redirected, so piped input must take this plain
        // path.
        if (Console.IsInputRedirected)
            return Console.ReadLine() ?? "";   // no hidden input possible in piped use

        var sb = new StringBuilder();
        while (true)
        {
            var k = Console.ReadKey(intercept: true);
            // Intercepted keys are not echoed, so the newline is written here to end the prompt
            // line.
            if (k.Key == ConsoleKey.Enter) { Console.WriteLine(); return sb.ToString(); }
            if (k.Key == ConsoleKey.Backspace)
            {
                // "\b \b" steps back, blanks the star and steps back again; on an empty buffer the
                // key is ignored.
                if (sb.Length > 0) { sb.Length--; Console.Write("\b \b"); }
            }
            else if (!char.IsControl(k.KeyChar))
            {
                // Only non-control characters are kept, each shown as one star; Tab, Escape and
                // similar keys are dropped.
                sb.Append(k.KeyChar);
                Console.Write('*');
            }
        }
    }

    /// <summary>
    /// Checks the credentials against the Drarotec API's token endpoint.
    /// </summary>
    private static async Task<(bool ok, string? error)> TryLoginAsync(
        string baseUrl, string clientHostId, string email, string password)
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            // Web defaults send camelCase property names in the JSON body.
            using var resp = await http.PostAsJsonAsync("v2/auth/token",
                new AuthTokenRequest(clientHostId, email, password), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Any non-success status is a failure, reported as code and reason, for example "401
            // Unauthorized".
            return resp.IsSuccessStatusCode
                ? (true, null)
                : (false, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and bad addresses all become a failed check, so the caller
            // can still offer to save.
            return (false, ex.Message);
        }
    }
}
