namespace ElreTix.Models;

/// <summary>
/// The referee's decision on one diagnosis finding.
/// </summary>
public enum FindingDecision
{
    /// <summary>Not decided yet.</summary>
    None = 0,

    /// <summary>The model's own conclusion stands, with its confidence.</summary>
    Model = 1,

    /// <summary>The referee keeps a conclusion the model only lists as "others".</summary>
    Confirmed = 2,

    /// <summary>The referee adds a conclusion the model did not report (shown as "own").</summary>
    Added = 3,

    /// <summary>The referee cancels a conclusion the model reported.</summary>
    Rejected = 4,
}
