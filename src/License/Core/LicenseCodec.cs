using System.Text;
using System.Text.Json;

namespace License.Core;

/// <summary>
/// Serializes a license payload and wraps the (payload, signature) envelope in the on-disk
/// license file: a banner of plain-text fields, then the base64-encoded envelope between
/// the BEGIN/END LICENSE markers.
/// </summary>
public static class LicenseCodec
{
    public const string BeginMarker = "-----BEGIN LICENSE-----";
    public const string EndMarker = "-----END LICENSE-----";

    // Compact output: the payload bytes produced with these options are what gets signed.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
    };

    /// <summary>Canonical (compact) JSON bytes of the payload. These bytes are what gets signed.</summary>
    public static byte[] SerializePayload(LicensePayload payload) =>
        JsonSerializer.SerializeToUtf8Bytes(payload, JsonOpts);

    /// <summary>
    /// Builds the final license file text: a plain-text banner (client, machine code, app,
    /// expiry, seats when set), then the BEGIN/END markers around the wrapped base64 envelope.
    /// </summary>
    public static string EncodeFile(LicensePayload payload, byte[] payloadBytes, byte[] signature)
    {
        // The envelope is JSON of two base64 strings, itself base64-encoded, so the block between
        // the markers holds only base64 characters.
        var base64 = Convert.ToBase64String(
            JsonSerializer.SerializeToUtf8Bytes(
                new Envelope(Convert.ToBase64String(payloadBytes), Convert.ToBase64String(signature)),
                JsonOpts));

        var sb = new StringBuilder();
        sb.AppendLine($"Client name: {payload.ClientName}");
        sb.AppendLine($"Machine code: {payload.MachineCode}");
        sb.AppendLine($"AppId: {payload.AppId}");
        // A null expiry is shown as "unlimited" in the banner; the banner is never read back by
        // TryDecode, only the signed payload counts.
        sb.AppendLine($"Expiry date: {payload.Expires ?? "unlimited"}");
        if (payload.Seats.HasValue)
            sb.AppendLine($"Concurrent seats: {payload.Seats.Value}");
        sb.AppendLine();
        sb.AppendLine(BeginMarker);
        // Lines are 64 characters, the last one shorter; e.g. a 150-character string gives lines
        // of 64, 64 and 22.
        foreach (var line in Wrap(base64, 64)) sb.AppendLine(line);
        sb.AppendLine(EndMarker);
        return sb.ToString();
    }

    /// <summary>
    /// Extracts the payload bytes + signature from a license file. Returns false if the
    /// markers are missing or the envelope JSON is invalid.
    /// </summary>
    public static bool TryDecode(string fileText, out byte[] payloadBytes, out byte[] signature)
    {
        payloadBytes = [];
        signature = [];
        try
        {
            // Splitting on '\n' with TrimEntries also drops a trailing '\r', so files with CRLF
            // line endings decode the same way.
            var lines = fileText.Split('\n', StringSplitOptions.TrimEntries);
            // IndexOf returns -1 when the marker is missing, so begin is 0 in that case and the
            // check below rejects it.
            var begin = Array.IndexOf(lines, BeginMarker) + 1;
            var end = Array.IndexOf(lines, EndMarker);
            // Requires at least one line between the markers; an END marker before BEGIN, or a
            // missing one, fails here.
            if (begin <= 0 || end <= begin) return false;

            // Only the first BEGIN and first END marker are used; the wrapped lines are rejoined
            // without separators.
            var base64 = string.Concat(lines[begin..end]);
            var envelope = JsonSerializer.Deserialize<Envelope>(Convert.FromBase64String(base64));
            // A null result comes from the JSON literal null; empty fields are rejected so an
            // empty payload or signature never reaches verification.
            if (envelope is null || string.IsNullOrEmpty(envelope.p) || string.IsNullOrEmpty(envelope.s))
                return false;

            payloadBytes = Convert.FromBase64String(envelope.p);
            signature = Convert.FromBase64String(envelope.s);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null on malformed JSON; the bytes passed in are expected to be already
    /// signature-checked.
    /// </summary>
    public static LicensePayload? TryDeserializePayload(byte[] payloadBytes)
    {
        try
        {
            return JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IEnumerable<string> Wrap(string s, int width)
    {
        // Width must be positive, otherwise the loop never advances.
        for (var i = 0; i < s.Length; i += width)
            yield return s.Substring(i, Math.Min(width, s.Length - i));
    }

    // Property names must stay "p" and "s" to match existing license files.
    private sealed record Envelope(string p, string s);
}
