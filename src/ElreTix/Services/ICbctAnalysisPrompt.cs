using ElreTix.Models;

namespace ElreTix.Services;

/// <summary>
/// What a study needs a doctor's answer to before it is processed.
/// </summary>
public interface ICbctAnalysisPrompt
{
    /// <summary>
    /// Asks how a case should proceed before it is sent for analysis.
    /// </summary>
    Task<CbctPromptResult> AskAsync(StudyJob study, CbctPromptRequest request, CancellationToken ct);
}
