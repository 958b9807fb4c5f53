using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTix.Server;

/// <summary>The central server's HTTP contract. The number in the path is the <i>contract</i> version.</summary>
public static class ServerProtocol
{
    /// <summary>API prefix segment.</summary>
    public const string ApiVersion = "v1";

    /// <summary>Base path of the versioned API.</summary>
    public const string BasePath = "/api/" + ApiVersion;

    /// <summary>The client → server shared API key header.</summary>
    public const string ApiKeyHeader = "X-Api-Key";

    /// <summary>The caller's machine name.</summary>
    public const string ClientHostHeader = "X-Client-Host";

    /// <summary>The caller's Windows user name (see <see cref="ClientHostHeader"/>).</summary>
    public const string ClientUserHeader = "X-Client-User";

    /// <summary>The caller's full ElreTix version string.</summary>
    public const string ClientVersionHeader = "X-Client-Version";

    /// <summary>JSON options shared by server and clients (web defaults, no nulls).</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>The server's self-description: product, license and seat state, timing and shared configuration.</summary>
public sealed record HelloResponse(
    string Product,
    string Version,
    string ServerName,
    string LicenseStatus,
    bool Licensed,
    int SeatsTotal,
    int SeatsUsed,
    int HeartbeatSeconds,
    int SeatTimeoutSeconds,
    string ConfigHash,
    string[] SharedSections,
    bool HasRomexis = false);

/// <summary>One row of the patient list.</summary>
public sealed record PatientDto(
    string PatientId,
    string? FirstName,
    string? LastName,
    DateOnly? BirthDate,
    string? Sex,
    DateTime? LastImageDate,
    int ImageCount);
