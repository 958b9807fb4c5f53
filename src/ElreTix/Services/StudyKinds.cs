using ElreTix.Models;

namespace ElreTix.Services;

/// <summary>
/// Resolves a study's type to the three image kinds: studies typed PANORAMA are 2D
/// panoramics, FMX/PHOTO (and IO) studies are intraoral/photo 2D, everything else
/// (CBCT/…) is CT. A configured type of "AUTO" infers the type from the modality.
/// A per-study type override wins over both.
/// </summary>
public static class StudyKinds
{
    /// <summary>The study's effective type token: per-study override → configured value → modality inference → CBCT.</summary>
    public static string ResolveStudyType(StudyJob s, string configuredStudyType)
    {
        // An override only counts when it holds non-whitespace text; it is returned as is, not
        // upper-cased.
        if (!string.IsNullOrWhiteSpace(s.StudyTypeOverride)) return s.StudyTypeOverride!;
        // Any configured value other than AUTO, in any case, wins over modality inference.
        if (!configuredStudyType.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
            return configuredStudyType;

        // Unrecognized or empty modalities become CBCT.
        return s.Modality.ToUpperInvariant() switch
        {
            "PX" or "PANO" or "PANORAMIC" => "PANORAMA",
            "IO" or "CR" or "DX" or "RG" or "IOXRAY" => "FMX",
            "XC" or "OP" or "VL" or "ES" or "PHOTO" => "PHOTO",
            _ => "CBCT",
        };
    }

    /// <summary>Maps a type token to its kind — unknown tokens fall back to CT.</summary>
    public static StudyKind FromStudyType(string? studyType) =>
        (studyType ?? "").Trim().ToUpperInvariant() switch
        {
            "PANORAMA" or "PANO" or "PANORAMIC" or "PX" => StudyKind.PX,
            "IO" or "CR" or "DX" or "RG" or "FMX" or "IOXRAY" => StudyKind.IO,
            "XC" or "OP" or "VL" or "ES" or "PHOTO" => StudyKind.IO,
            _ => StudyKind.CT,
        };

    /// <summary>The kind of a study — its resolved type token run through <see cref="FromStudyType"/>.</summary>
    public static StudyKind Of(StudyJob s, string configuredStudyType) =>
        FromStudyType(ResolveStudyType(s, configuredStudyType));
}
