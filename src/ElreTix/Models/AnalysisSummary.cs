namespace ElreTix.Models;

/// <summary>
/// Summary of an analysis row with its lifecycle flags (complete / started /
/// error) and the verification and signing state.
/// </summary>
public sealed record AnalysisSummary(
    string Uid,
    string AnalysisType,
    bool Complete,
    bool Started,
    string? Error,
    string CreatedAt,
    string PatientUid,
    string StudyUid,
    bool Verified,
    bool Signed)
{
    /// <summary>
    /// Status text for the analysis:
    ///   - "Failed"      when an error was reported
    ///   - "Signed"      when complete and signed
    ///   - "Complete"    when complete but not signed
    ///   - "In progress" when started but not complete
    ///   - "Queued"      otherwise
    /// </summary>
    public string StatusText
    {
        get
        {
            // The error check runs first, so an analysis that failed after completing still shows
            // "Failed". Whitespace-only error text also counts as a failure.
            if (!string.IsNullOrEmpty(Error))
                return "Failed";
            // Signed is only read once the analysis is complete, so a signed but incomplete row
            // shows "In progress" or "Queued".
            if (Complete)
                return Signed ? "Signed" : "Complete";
            return Started ? "In progress" : "Queued";
        }
    }
}
