using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ElreTix.Services;

/// <summary>
/// Drarotec refuses a request with a non-2xx that carries
/// <c>{"error": {"for": "billing", "reason": "..."}}</c> when the organization's Drarotec subscription
/// doesn't allow it — the subscription expired, is deactivated, or has no analyses left on it. A plain retry
/// won't clear that, so this names the fault and points at the real fix.
/// </summary>
public sealed class DrarotecBillingException : HttpRequestException
{
    /// <summary>
    /// What Drarotec said, verbatim.
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// The status becomes the base exception's StatusCode, so callers that branch on
    /// HttpRequestException.StatusCode still see the real HTTP code.
    /// </summary>
    public DrarotecBillingException(string action, string reason, int status)
        : base(BuildMessage(action, reason), inner: null, statusCode: (HttpStatusCode)status)
    {
        // Kept raw and untrimmed, and null when Drarotec gave no string reason; only the message
        // trims it.
        Reason = reason;
    }

    /// <summary>
    /// A blank or null reason ends the sentence with a full stop instead of an empty colon clause.
    /// </summary>
    private static string BuildMessage(string action, string reason)
        // A complete, friendly sentence on its own: what failed, why (if Drarotec gave one), and what to do.
        => "Drarotec refused '" + action + "' for a billing reason — the organization's Drarotec subscription " +
           "does not allow it (expired, inactive, or no analyses left)" +
           (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason.Trim() + ".") +
           " Check the subscription with Drarotec; the study can be sent again once it is active.";

    /// <summary>
    /// Recognises Drarotec's billing refusal in <paramref name="body"/> and returns the typed exception, or
    /// <c>null</c> for any other body (including a non-JSON one — an HTML error page, an empty 500).
    /// </summary>
    public static DrarotecBillingException TryParse(string action, int status, string body)
    {
        // A blank body cannot carry the marker; returning here also keeps JsonDocument.Parse from
        // throwing on an empty string.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // Only JsonException is caught, so any other failure from parsing or from the loop
            // still reaches the caller.
            using var doc = JsonDocument.Parse(body);   // the marker may sit at the top level or under "error"
            foreach (var root in Candidates(doc.RootElement))
            {
                // The "for" value must be a JSON string that matches "billing" ignoring case; a
                // number or null there is not a billing refusal.
                if (root.TryGetProperty("for", out var forProp)
                    && forProp.ValueKind == JsonValueKind.String
                    && string.Equals(forProp.GetString(), "billing", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or non-string "reason" becomes null, and the message then carries
                    // no reason clause.
                    string reason = root.TryGetProperty("reason", out var reasonProp)
                                    && reasonProp.ValueKind == JsonValueKind.String ? reasonProp.GetString() : null;
                    // The top-level object is checked before "error", so a marker at the top level
                    // wins when both carry one.
                    return new DrarotecBillingException(action, reason, status);
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON — a gateway error page, an empty body. Not ours to recognise.
        }
        return null;
    }

    /// <summary>
    /// The objects a billing marker might sit in: the body itself, or its <c>error</c> object.
    /// </summary>
    private static IEnumerable<JsonElement> Candidates(JsonElement root)
    {
        // An array or scalar body yields no candidates, so TryParse returns null for it.
        if (root.ValueKind != JsonValueKind.Object) yield break;
        yield return root;
        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            yield return error;
    }
}
