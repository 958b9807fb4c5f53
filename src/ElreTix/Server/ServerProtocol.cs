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

/// <summary>One image of a patient, as the server lists it.</summary>
public sealed record ImageDto(
    string ImageId,
    DateTime? CaptureDate,
    string? ImageType,
    string FileName,
    long Size,
    bool FileExists,
    bool Supported,
    bool IsDicom);

/// <summary>The answer to every seat call: whether a seat is held, and who holds the seats.</summary>
public sealed record SeatResponse(
    bool Granted,
    string? LeaseId,
    int SeatsTotal,
    int SeatsUsed,
    string? Reason,
    SeatHolder[] Holders);

/// <summary>A workstation holding a seat.</summary>
public sealed record SeatHolder(string Host, string User, DateTime SinceUtc, DateTime LastSeenUtc);

/// <summary>A workstation asks for a seat; <paramref name="PreviousLeaseId"/> takes back a lease the server has lost.</summary>
public sealed record SeatAcquireRequest(string ClientId, string Host, string User, string Version, string? PreviousLeaseId);

/// <summary>A heartbeat or release of the lease.</summary>
public sealed record SeatLeaseRequest(string LeaseId);

/// <summary>Every non-success answer: a short code and a sentence.</summary>
public sealed record ErrorResponse(string Error, string Message);

/// <summary>Who made a request, from its headers and connection.</summary>
public sealed record ClientIdentity(string Host, string User, string Ip);
