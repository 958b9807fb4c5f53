namespace ElreTix.Models;

/// <summary>
/// Analysis report: identifiers, links to the related web pages and
/// artifacts, periodontal values and the list of findings.
/// </summary>
public sealed class DrarotecReport
{
    /// <summary>Drarotec analysis UID.</summary>
    public string AnalysisUid { get; set; } = "";

    /// <summary>Drarotec study UID.</summary>
    public string StudyUid { get; set; } = "";

    /// <summary>Drarotec patient UID.</summary>
    public string PatientUid { get; set; } = "";

    /// <summary>Analysis type, e.g. "panoramic" / "cbct" / "fmx" / "stl".</summary>
    public string AnalysisType { get; set; } = "";

    /// <summary>When this report was generated. Defaults to the time the object is created.</summary>
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>URL of the report page.</summary>
    public string WebpageUrl { get; set; }

    /// <summary>URL of the PDF summary.</summary>
    public string PdfUrl { get; set; }

    /// <summary>URL of the preview image.</summary>
    public string PreviewUrl { get; set; }

    /// <summary>URL of the STL download.</summary>
    public string StlUrl { get; set; }

    /// <summary>URL of the patient record page.</summary>
    public string PatientWebUrl { get; set; }

    /// <summary>
    /// Keyed by an int whose meaning is not fixed here. The dictionary and the findings list start
    /// empty, never null, so callers can add entries without a null check.
    /// </summary>
    public Dictionary<int, string> Periodontal { get; set; } = new();
    public List<Finding> Findings { get; set; } = new();

    /// <summary>Full JSON payload that was used to build this report.</summary>
    public string RawJson { get; set; }

    /// <summary>
    /// An explicit parameterless constructor keeps the type buildable with object initializers. The
    /// URL and RawJson properties stay null until they are set.
    /// </summary>
    public DrarotecReport() { }
}

/// <summary>
/// One finding row: tooth, code, comment, the model's prediction and the
/// user's decision.
/// </summary>
public sealed class Finding
{
    /// <summary>Tooth number the finding belongs to.</summary>
    public int? ToothNumber { get; set; }

    /// <summary>Finding category code.</summary>
    public int? Code { get; set; }

    // ModelPositive is the model's prediction; UserDecision tells whether the
    // user has decided, and UserPositive holds that decision. The effective
    // value (Positive) is the user's decision when present, otherwise the
    // model's prediction.
    public bool ModelPositive { get; set; }
    /// <summary>
    /// UserPositive only counts when UserDecision is true. With no decision it is ignored, so a
    /// stale value has no effect.
    /// </summary>
    public bool UserPositive { get; set; }
    public bool UserDecision { get; set; }
    /// <summary>
    /// Worked values: the model predicts true and the user rejects, giving Positive false and
    /// Decision Rejected. The model predicts false and the user marks it, giving Positive true and
    /// Decision Added.
    /// </summary>
    public bool Positive
    => UserDecision
        ? UserPositive
        : ModelPositive;

    /// <summary>Vendor <c>text_comment</c>.</summary>
    public string TextComment { get; set; }

    /// <summary>
    /// Combination of the model's prediction and the user's decision.
    /// </summary>
    public FindingDecision Decision
    => UserDecision
        ? UserPositive
            ? ModelPositive
                ? FindingDecision.Confirmed
                : FindingDecision.Added
            : FindingDecision.Rejected
        : ModelPositive
            ? FindingDecision.Model
            : FindingDecision.None;
}
