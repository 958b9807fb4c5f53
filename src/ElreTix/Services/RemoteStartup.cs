using System.Text.Json.Nodes;
using System.Windows.Forms;
using ElreTix.Licensing;
using ElreTix.Server;

namespace ElreTix.Services;

/// <summary>
/// Start-up handshake with the imaging server: obtain the shared settings, merge them over the local
/// settings (with a cache for offline start-ups), and — in server-seat mode — take a seat BEFORE any service starts.
/// </summary>
public static class RemoteStartup
{
    /// <summary>Where the last settings received from the licence server are cached (repeat start-ups when it is unreachable).</summary>
    public static string CachePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElreTix-for-Drarotec", "server-config.json");

    /// <summary>
    /// Handshake at start-up. <paramref name="interactive"/>: a window (the service passes false — there is
    /// no one to answer a prompt). <paramref name="needSeat"/>: <see cref="LicenseMode.ServerSeat"/>
    /// — without a seat the workstation does not work at all. <c>null</c> — abort.
    /// </summary>
    public static async Task<Result?> RunAsync(string serverUrl, string apiKey, string localSettingsPath,
        bool interactive, bool needSeat)
    {
        ImagingServerClient client;
        try
        {
            client = new ImagingServerClient(serverUrl, apiKey);
        }
        catch (ImagingServerException ex)
        {
            Fail(ex.Message, interactive);
            return null;
        }

        var state = new State { ServerUrl = client.ServerUrl };
        string? sharedJson = null;

        // 1) hello + /config — without a server there is nothing to do in server-seat mode.
        //    In the window mode the user may retry; the service falls through to the cached/local configuration.
        while (true)
        {
            try
            {
                // A single 15-second budget covers both hello and /config; if it runs out in
                // either call, the whole step is retried or abandoned.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    state.Hello = await client.HelloAsync(cts.Token);
                    sharedJson = await client.GetSharedConfigAsync(cts.Token);
                }

                break;
            }
            catch (Exception ex) when (ex is ImagingServerException or OperationCanceledException)
            {
                // A timeout carries no useful message of its own, so a readable reason naming the
                // server is built instead.
                var reason = ex is OperationCanceledException ? $"The license server at {client.ServerUrl} did not answer in time." : ex.Message;
                Console.Error.WriteLine(reason);

                if (!interactive)
                {
                    if (needSeat)
                    {
                        Fail("No license: the license server is unreachable — " + reason, interactive);
                        client.Dispose();
                        return null;
                    }
                    state.Notes.Add("License server unreachable at start-up: " + reason);
                    // Service mode without a seat requirement carries on with the cached or local
                    // settings and never prompts.
                    break;   // we start with the cached settings / our own files
                }

                // Retry or Cancel. With a workstation license Cancel starts with the last server settings.
                if (!needSeat)
                {
                    if (MessageBox.Show(reason + "\n\nRetry, or Cancel to start with the last settings received from the server?",
                            "ElreTix for Drarotec — license server", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
                        continue;
                    state.Notes.Add("License server unreachable at start-up (workstation license, cached settings): " + reason);
                    break;
                }
                if (MessageBox.Show(reason + "\n\nThis computer is licensed through the server and cannot work without it.\n\nRetry the connection, or Cancel to close the program.",
                        "ElreTix for Drarotec — no license", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry)
                    continue;
                // Cancel in server-seat mode ends the start-up, and the client is disposed because
                // no Result will own it.
                client.Dispose();
                return null;
            }
        }

        // 2) cache the server's settings; if the server is unreachable — take them from the cache
        if (sharedJson != null && state.Hello != null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, sharedJson, System.Text.Encoding.UTF8);
            }
            catch (Exception ex) { state.Notes.Add("Could not cache the server settings: " + ex.Message); }

            state.Notes.Add($"Shared settings received from the license server {state.Hello.ServerName} " +
                            $"(v{state.Hello.Version}, sections {string.Join(", ", state.Hello.SharedSections)}, hash {state.Hello.ConfigHash}).");
            // A version mismatch is only noted; it never stops the start-up.
            if (!SameMinor(state.Hello.Version, ImagingServerClient.Version))
                state.Notes.Add($"WARNING: the license server runs version {state.Hello.Version}, this workstation {ImagingServerClient.Version} — keep both on the same version.");
        }
        else if (File.Exists(CachePath))
        {
            try
            {
                sharedJson = File.ReadAllText(CachePath, System.Text.Encoding.UTF8);
                state.Notes.Add($"Using the cached server settings from {CachePath} ({File.GetLastWriteTime(CachePath):yyyy-MM-dd HH:mm}).");
            }
            catch (Exception ex) { state.Notes.Add("Could not read the cached server settings: " + ex.Message); }
        }
        else
        {
            state.Notes.Add("No server settings available — running with this file's own Drarotec/Report settings.");
        }

        // When no server or cached settings exist, mergedJson is null and the caller keeps its own
        // settings sources.
        string? mergedJson = sharedJson != null ? TryMerge(localSettingsPath, sharedJson, state.Notes) : null;

        // 3) seat — the workstation does not work without one; the user may retry while seats are taken.
        if (needSeat)
        {
            // Hello is only null here after the service-mode fallthrough, which already returns
            // when a seat is needed, so this is a guard rather than a normal path.
            if (state.Hello == null) { client.Dispose(); return null; }

            while (true)
            {
                try
                {
                    SeatResponse take;
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                        take = await client.AcquireSeatAsync(null, cts.Token);

                    // On success the lease id is kept in State and the seat counts are published
                    // through LicenseGate before any service starts.
                    if (take.Granted)
                    {
                        state.LeaseId = take.LeaseId;
                        state.Apply(take);
                        Console.WriteLine($"Seat {take.SeatsUsed} of {take.SeatsTotal} taken on the license server {state.Hello.ServerName} ({state.Hello.LicenseStatus}).");
                        break;
                    }

                    // Holders are only listed when the server reports some, so an empty list adds
                    // nothing to the message.
                    var holders = take.Holders.Length == 0 ? "" :
                        "\n\nSeats in use:\n" + string.Join("\n", take.Holders.Select(h =>
                            $"  • {h.Host} ({h.User}) since {h.SinceUtc.ToLocalTime():HH:mm}, last seen {h.LastSeenUtc.ToLocalTime():HH:mm:ss}"));
                    var denied = $"{take.Reason}{holders}\n\nServer: {state.Hello.ServerName} — {state.Hello.LicenseStatus}.";
                    Console.Error.WriteLine(denied.Replace("\n\n", " "));

                    // Without a window there is no one to wait for a free seat, so a denial ends
                    // the start-up at once.
                    if (!interactive) { Fail(denied, interactive); client.Dispose(); return null; }

                    if (MessageBox.Show(denied + $"\n\nRetry once a workstation has closed ElreTix for Drarotec (seats free up within about {state.Hello.SeatTimeoutSeconds} s " +
                                        "after a workstation disappears), or Cancel to close the program.",
                            "ElreTix for Drarotec — no more free licenses", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry)
                        continue;

                    client.Dispose();
                    return null;
                }
                catch (Exception ex) when (ex is ImagingServerException or OperationCanceledException)
                {
                    if (!interactive) { Fail("No license seat: " + ex.Message, interactive); client.Dispose(); return null; }
                    if (MessageBox.Show(ex.Message + "\n\nRetry?", "ElreTix for Drarotec — license server",
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry) continue;
                    client.Dispose();
                    return null;
                }
            }
        }
        else
        {
            // Workstation license: with its own local license that license is remembered; otherwise the server's
            // license status is recorded as the server seat information.
            if (LicenseGate.Current.Mode == LicenseMode.Licensed)
                state.LocalLicense = LicenseGate.Current;
            else if (state.Hello != null)
                LicenseGate.SetServerSeat(new ServerSeatInfo(client.ServerUrl, state.Hello.ServerName, state.Hello.LicenseStatus, state.Hello.SeatsTotal, state.Hello.SeatsUsed));
        }

        // From here the Result owns the client; every early return above disposes it instead.
        return new Result(client, state, mergedJson);
    }

    /// <summary>Apply the server settings over the local "App" section without touching local-only sections (Watcher, Romexis and Server).</summary>
    public static string? TryMerge(string localSettingsPath, string sharedJson, List<string> notes)
    {
        try
        {
            var opts = new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true };
            // A missing local file, or one whose root is not a JSON object, yields an empty
            // object, so the shared settings are merged over nothing rather than failing.
            var local = (File.Exists(localSettingsPath) ? JsonNode.Parse(File.ReadAllText(localSettingsPath), documentOptions: opts) as JsonObject : null)
                        ?? new JsonObject();
            // A missing or non-object "App" value is replaced by an empty object, so the shared
            // sections always have a place to go.
            var localApp = local["App"] as JsonObject ?? (JsonObject)(local["App"] = new JsonObject());
            var shared = JsonNode.Parse(sharedJson, documentOptions: opts) as JsonObject;
            if (shared == null) { notes.Add("The server's shared settings were not a JSON object — ignored."); return null; }

            var replaced = new List<string>();
            foreach (var (section, node) in shared)
            {
                if (node == null) continue;
                // These three sections are skipped even when the server sends them, so the merged
                // settings always keep the local values for them.
                if (section is "Watcher" or "Romexis" or "Server") continue; // these sections stay local
                // Each section is re-parsed from its JSON text because a JsonNode that already has
                // a parent cannot be attached to another object; the copy leaves the shared
                // document untouched.
                localApp[section] = JsonNode.Parse(node.ToJsonString());
                replaced.Add(section);
            }
            notes.Add(replaced.Count == 0 ? "The server sent no shared sections." : "Settings sections taken from the license server: " + string.Join(", ", replaced) + ".");
            return local.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            notes.Add("Could not merge the server settings into the local file — using local settings: " + ex.Message);
            return null;
        }
    }

    /// <summary>Replace the appsettings*.json sources in the builder with the merged JSON, at the position of the first one removed.</summary>
    public static void ReplaceSettingsSource(Microsoft.Extensions.Configuration.IConfigurationBuilder configuration, string mergedJson)
    {
        var sources = configuration.Sources;
        var pos = -1;
        // Walking backwards keeps the indexes of unvisited sources valid while removing, and
        // leaves pos at the lowest matching index. For example, matches at 1 and 3 are both
        // removed, pos ends as 1, and the merged source is inserted at 1.
        for (var i = sources.Count - 1; i >= 0; i--)
            if (sources[i] is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource js &&
                js.Path is { } p && p.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase) && p.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                sources.RemoveAt(i);
                pos = i;
            }

        var merged = new Microsoft.Extensions.Configuration.Json.JsonStreamConfigurationSource
        {
            Stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(mergedJson)),
        };
        // When no appsettings source was found pos stays -1 and the merged source goes last, so it
        // overrides every other source; otherwise it takes the lowest matching slot, so sources
        // added after it keep precedence over it.
        if (pos < 0 || pos > sources.Count) sources.Add(merged);
        else sources.Insert(pos, merged);
    }

    private static bool SameMinor(string a, string b)
    {
        // Only the first two dot-separated parts are compared. For example, "2.4.1" and "2.4.7"
        // both become "2.4" and count as the same; a value with no dot is compared whole.
        string Cut(string v) { var p = v.Split('.'); return p.Length < 2 ? v : p[0] + "." + p[1]; }
        return string.Equals(Cut(a), Cut(b), StringComparison.Ordinal);
    }

    /// <summary>Writes the message to the console and the license log and, in the window mode, shows it.</summary>
    private static void Fail(string message, bool interactive)
    {
        Console.Error.WriteLine(message);
        // Logging failures are swallowed so that a bad log folder cannot hide the original
        // failure, which has already reached the console.
        try
        {
            var dir = FolderAccess.ConfiguredLogFolder();
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "license.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message.Replace(Environment.NewLine, " ").Replace("\n", " ")}{Environment.NewLine}");
        }
        catch { /* no files — leave it at least in the console */ }

        if (interactive)
        {
            // A failing message box is ignored, so Fail never throws.
            try { MessageBox.Show(message, "ElreTix for Drarotec — license server", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch { /* no UI — done */ }
        }
    }

    public sealed class State
    {
        public HelloResponse? Hello { get; set; }
        public string? LeaseId { get; set; }
        public string ServerUrl { get; set; } = "";
        public List<string> Notes { get; } = new();

        /// <summary>The license of the workstation's own config (if any).</summary>
        public GateResult? LocalLicense { get; set; }

        /// <summary>
        /// Without a hello this falls back to the host of ServerUrl and "?" as the status; new Uri
        /// throws if ServerUrl is not an absolute URI.
        /// </summary>
        public void Apply(SeatResponse res) => LicenseGate.SetServerSeat(new ServerSeatInfo(
            ServerUrl, Hello?.ServerName ?? new Uri(ServerUrl).Host, Hello?.LicenseStatus ?? "?", res.SeatsTotal, res.SeatsUsed));
    }

    public sealed record Result(ImagingServerClient Client, State State, string? MergedSettingsJson);
}
