/*
 * Pairs an analysis summary with patient and study details and derives a modality from them.
 */
using ElreTix.Models;

namespace ElreTix.Services;

public sealed record AnalysisRow(
    AnalysisSummary Summary,
    PatientDetails Patient,
    StudyDetails Study)
{
    /// <summary>
    /// A non-empty study label wins; otherwise the analysis type is matched case-insensitively, so
    /// "cbct_ortho" gives CT and unknown types give "".
    /// </summary>
    public string Modality => Study?.ModalityLabel is { Length: > 0 } m
        ? m
        : Summary.AnalysisType.ToUpperInvariant() switch
        {
            "GP" or "CBCT_ORTHO" or "IOS_CBCT_SUPERIMPOSITION" => "CT",
            "STL" or "IOS_SEGMENTATION"                       => "STL",
            _ => ""
        };
}
