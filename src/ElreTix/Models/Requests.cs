/*
 * Request bodies for a JSON API, written as immutable positional records whose snake_case
 * parameter names become the property names that System.Text.Json writes. Optional fields carry
 * JsonIgnore so they are left out when null.
 */
namespace ElreTix.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record AuthTokenRequest(string client_host_id, string email, string password);

/// <summary>
/// Only date_of_birth can be left out; the other four properties are always written, even when
/// null.
/// </summary>
public sealed record PatientCreate(
    string patient_id,
    string name_part1,
    string name_part2,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? date_of_birth,
    string gender);

/// <summary>
/// Each field is dropped when null, so new PatientUpdate(null, null, null, "F") serializes to just
/// {"gender":"F"}.
/// </summary>
public sealed record PatientUpdate(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? name_part1,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? name_part2,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? date_of_birth,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? gender);

public sealed record StudyCreate(
    string study_type,
    string study_date,
    string study_name);

public sealed record ReportRequest(string analysis_type, string lang);

public sealed record OpenSessionRequest(string study_uid);

public sealed record RequestUploadUrlsRequest(
    string session_id,
    IReadOnlyList<string> keys);

public sealed record ProgressUpdate(string key);

/// <summary>
/// updates serializes as an array of objects such as [{"key":"a"}].
/// </summary>
public sealed record ProgressNotifyRequest(
    string session_id,
    IReadOnlyList<ProgressUpdate> updates);
