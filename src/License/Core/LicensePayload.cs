using System.Text.Json.Serialization;

namespace License.Core;

/// <summary>
/// The signed license contents. Property names are fixed: existing license files
/// rely on them. Current file version is 3; the validator rejects any other version.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>
    /// Defaults apply when a field is absent from the JSON, so a payload without "v" reads as
    /// version 3.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; init; } = 3;
    [JsonPropertyName("app")] public string AppId { get; init; } = "";
    [JsonPropertyName("machine")] public string MachineCode { get; init; } = "";
    [JsonPropertyName("client")] public string ClientName { get; init; } = "";

    /// <summary>ISO date "yyyy-MM-dd", or null for a non-expiring license.</summary>
    [JsonPropertyName("expires")] public string? Expires { get; init; }

    /// <summary>Concurrent seat count. Absent/null means 1.</summary>
    [JsonPropertyName("seats")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Seats { get; init; }
}
