namespace ElreTix.Models;

/// <summary>
/// Subset of a Drarotec study record. StudyType is kept as a raw string;
/// <see cref="ModalityLabel"/> resolves the modality from StudyName or
/// StudyType.
/// </summary>
public sealed record StudyDetails(
    string Uid,
    string StudyType,
    string StudyDate,
    string StudyName,
    string CreatedAt)
{
    /// <summary>
    /// Resolves the modality label (PX / IO / CT / STL / ""). Prefers
    /// StudyName when it is PX, IO or CT, otherwise falls back to a
    /// StudyType mapping. Anything outside the recognised set returns "".
    /// </summary>
    public string ModalityLabel
    {
        get
        {
            // A name such as " px " normalises to "PX" and wins over StudyType.
            var name = (StudyName ?? "").Trim().ToUpperInvariant();
            if (name is "PX" or "IO" or "CT")
                return name;

            // StudyName never yields "STL"; only a StudyType of "stl" does.
            return (StudyType ?? "").Trim().ToUpperInvariant() switch
            {
                "PANORAMA" => "PX",
                "FMX" => "IO",
                "CBCT" => "CT",
                "STL" => "STL",
                _ => "",
            };
        }
    }

    /// <summary>Parsed StudyDate, or null when the string is unparseable.</summary>
    public DateOnly? Date
    {
        // The exact format comes first, so "2023-05-01T23:30:00-05:00" gives May 1. The fallback
        // would convert to UTC and return May 2. A null or short value goes straight to the
        // fallback.
        get
        {
            // The first 10 chars of a 'yyyy-MM-dd ...' value give the day.
            if (StudyDate is { Length: >= 10 } s && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", out var d))
                return d;
            // Fallback: general date parsing, taking the UTC date.
            return DateTimeOffset.TryParse(StudyDate, out var dto)
                ? DateOnly.FromDateTime(dto.UtcDateTime)
                : null;
        }
    }
}
