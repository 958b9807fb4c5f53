using System.Diagnostics;
using System.Runtime.Versioning;
using System.Web;
using ElreTix.Models;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Opening a Drarotec scan in Drarotec's own web app, and the shareable form of its links.
///
/// <para>A Drarotec analysis has two web pages: the <b>analysis</b> page and the <b>patient</b> page it
/// belongs to. The analysis page's route is <c>/patients/{patientUid}/...</c>, so the patient page can be
/// derived from the analysis URL.</para>
///
/// <para>A signed-in user gets the URL as Drarotec provided it; anything opened signed-out is first
/// stripped of its presigned <c>X-Dc-*</c> query keys.</para>
/// </summary>
public static class DrarotecWebLink
{
    /// <summary>
    /// Whether a URL can be opened in this session at all — never from a Windows Service or a
    /// non-interactive session.
    /// </summary>
    public static bool CanOpen => !WindowsServiceHelpers.IsWindowsService() && Environment.UserInteractive;

    /// <summary>
    /// The best web-app URL for an analysis: the analysis URL when Drarotec provides one, otherwise the
    /// patient URL; for a signed-out user the result is scrubbed of its presigned keys.
    /// </summary>
    public static async Task<string?> ResolveAsync(IDrarotecApiClient api, string? analysisUid, string? patientUid, bool signedIn, CancellationToken ct)
    {
        // The analysis lookup runs even with a blank analysisUid; a null or blank result falls
        // back to the patient URL.
        string? url = await api.TryGetAnalysisWebUrlAsync(analysisUid, ct);
        if (string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(patientUid))
            url = await api.TryGetPatientWebUrlAsync(patientUid, ct);
        // Signed out, a URL whose scrubbing leaves an empty string gives null, so the caller never
        // opens a blank link.
        return ForOpening(url, signedIn);
    }

    /// <summary>
    /// The best web-app URL for a <i>patient page</i>. Signed in, the patient page derived from the analysis
    /// URL comes first and the known patient URL is the fallback; signed out, the other way around.
    /// </summary>
    public static async Task<string?> ResolvePatientAsync(IDrarotecApiClient api, string? analysisUid, string? patientUid, bool signedIn, CancellationToken ct)
    {
        // Signed in, the exact page under the analysis comes first; signed out, the patient URL
        // comes first and is scrubbed the same way.
        if (signedIn)
        {
            string? url = await PatientUrlFromAnalysisAsync(api, analysisUid, ct)
                       ?? await KnownPatientUrlAsync(api, patientUid, ct);
            return ForOpening(url, signedIn);
        }
        else
        {
            string? url = await KnownPatientUrlAsync(api, patientUid, ct)
                          ?? await PatientUrlFromAnalysisAsync(api, analysisUid, ct);
            return ForOpening(url, signedIn);
        }
    }

    // Signed in, the URL is used as is; signed out, it is scrubbed of its presigned keys first, and
    // dropped if that leaves nothing.
    private static string? ForOpening(string? url, bool signedIn)
        => string.IsNullOrWhiteSpace(url) ? null
         : signedIn ? url
         : Shareable(url) is { Length: > 0 } shareable ? shareable
         : null;

    /// <summary>
    /// The analysis page → its patient page: same host and the analysis's path up through the patient-uid
    /// segment, no fragment. <c>null</c> when the URL isn't an analysis page or still carries a presigned
    /// report key.
    /// </summary>
    public static string? PatientUrlFromAnalysisUrl(string? analysisUrl)
    {
        // Only absolute URLs count, so a relative path gives null instead of a half-built link.
        if (string.IsNullOrWhiteSpace(analysisUrl) || !Uri.TryCreate(analysisUrl, UriKind.Absolute, out var viewer))
            return null;
        // This test sees only the X-Dc-Report-Id key; other X-Dc-* keys pass and are kept in the
        // result's query.
        if (viewer.Query.Contains("X-Dc-Report-Id=", StringComparison.OrdinalIgnoreCase))
            return null;    // an unscrubbed presigned link — not a page URL to derive from

        // /patients/{patientUid}/... — cut the path after the patient uid segment.
        var parts = viewer.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first "patients" segment, in any case, marks where the patient uid begins.
        int patients = Array.FindIndex(parts, s => s.Equals("patients", StringComparison.OrdinalIgnoreCase));
        // A path that ends at "patients" has no uid segment after it, so no patient page can be
        // derived.
        if (patients < 0 || patients + 1 >= parts.Length)
            return null;

        // For example, /patients/p1/analyses/a9 splits into four segments, "patients" is at 0, and
        // 0 + 2 keeps /patients/p1.
        string path = "/" + string.Join('/', parts.Take(patients + 2));
        // UriBuilder keeps the scheme, host, port and query, and drops only the fragment.
        return new UriBuilder(viewer) { Path = path, Fragment = "" }.Uri.AbsoluteUri;
    }

    // The patient page derived from the analysis's web URL.
    private static async Task<string?> PatientUrlFromAnalysisAsync(IDrarotecApiClient api, string? analysisUid, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(analysisUid)) return null;
        return PatientUrlFromAnalysisUrl(await api.TryGetAnalysisWebUrlAsync(analysisUid, ct));
    }

    // The patient's own web URL as the server knows it.
    private static async Task<string?> KnownPatientUrlAsync(IDrarotecApiClient api, string? patientUid, CancellationToken ct)
    {
        // A blank uid skips the server call, and an empty answer becomes null so the ?? fallback
        // in the callers can take over.
        if (string.IsNullOrWhiteSpace(patientUid)) return null;
        string url = await api.TryGetPatientWebUrlAsync(patientUid, ct);
        return string.IsNullOrEmpty(url) ? null : url;
    }

    /// <summary>
    /// The <i>shareable</i> form of a web-app URL — the same URL with every presigned query parameter
    /// (<c>X-Dc-*</c>, case-insensitive, also percent-encoded) and the fragment removed; other query
    /// parameters survive. <c>""</c> for a blank or unparseable URL.
    /// </summary>
    public static string Shareable(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return "";
        // With no query there are no keys to strip; the fragment is still removed.
        if (string.IsNullOrEmpty(parsed.Query)) return parsed.GetLeftPart(UriPartial.Path);

        // Only X-Dc-* parameters are presigned-report keys — any other parameter survives.
        var kept = parsed.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("X-Dc-", StringComparison.OrdinalIgnoreCase)
                    && !p.StartsWith("X%2DDc%2D", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // For example, ?a=1&X-Dc-Sig=z&b=2 becomes ?a=1&b=2. When every parameter is removed, the
        // query is empty.
        return new UriBuilder(parsed) { Query = string.Join('&', kept), Fragment = "" }.Uri.AbsoluteUri;
    }

    /// <summary>
    /// A query-free form of a (possibly presigned) web-app URL for log lines — the presigned query
    /// parameters (<c>X-Dc-*</c>) are never written to a log verbatim.
    /// </summary>
    public static string ForLog(string url)
        => string.IsNullOrWhiteSpace(url) ? ""
         : !Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? "(invalid url)"
         : $"{parsed.GetLeftPart(UriPartial.Path)}{(string.IsNullOrEmpty(parsed.Query) ? "" : "?…")}";

    /// <summary>Whether a URL carries <c>X-Dc-*</c> presigned report keys.</summary>
    public static bool IsPresigned(string? url) => !string.IsNullOrWhiteSpace(url) && url!.Contains("X-Dc-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false and logs the error instead of throwing when the shell cannot open the URL.
    /// </summary>
    public static bool Open(string url, ILogger log)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; without it, Process.Start
            // would treat the URL as a file to run.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Log the sanitized form — a presigned URL carries X-Dc-* keys (never logged verbatim).
            log.LogInformation("Opened in Drarotec: {Url}", ForLog(url));
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Could not open the Drarotec web app for {Url}.", ForLog(url));
            return false;
        }
    }

    /// <summary>
    /// Opens the web-app URL for <paramref name="report"/>: its recorded analysis URL, else its recorded
    /// patient URL, else one resolved from the server.
    /// </summary>
    public static async Task OpenWhenDoneAsync(IDrarotecApiClient api, DrarotecReport report, bool signedIn, ILogger log, CancellationToken ct)
    {
        // The check comes first, so a non-interactive run makes no server calls at all.
        if (!CanOpen)
        {
            log.LogDebug("Report:OpenDrarotecWhenDone ignored — not an interactive session.");
            return;
        }
        // The recorded URLs also go through ForOpening, so a stored presigned link is scrubbed for
        // a signed-out user.
        string? url = !string.IsNullOrWhiteSpace(report.WebpageUrl) ? ForOpening(report.WebpageUrl, signedIn)
                    : !string.IsNullOrWhiteSpace(report.PatientWebUrl) ? ForOpening(report.PatientWebUrl, signedIn)
                    : await ResolveAsync(api, report.AnalysisUid, report.PatientUid, signedIn, ct);
        // Null here means nothing was recorded and nothing was resolved, or scrubbing left no URL.
        if (url is null) { log.LogWarning("Analysis {Uid}: the server provided no web link to open.", report.AnalysisUid); return; }
        Open(url, log);
    }
}
