namespace ElreTix.Configuration;

/// <summary>
/// Controls the post-analysis report, built after each successfully analyzed patient — the
/// scanned images + every completed analysis item with its findings.
/// </summary>
public sealed class ReportSettings
{
    /// <summary>Include conditions with no finding (Value == 0). Default off.</summary>
    public bool IncludeNegativeFindings { get; set; } = false;

    /// <summary>Skip teeth with no findings in the report/Word document. Default off.</summary>
    public bool SkipTeethWithoutFindings { get; set; } = false;

    /// <summary>Open the Word report automatically when the report is done. Default off.</summary>
    public bool OpenWordReportWhenDone { get; set; } = false;

    /// <summary>
    /// When the patient report (and the Word report, if it ran) is done, also open the study's
    /// Drarotec patient web page (<c>&lt;base host&gt;/patient/&lt;uuid&gt;?token=…</c>) in the
    /// default browser. Default off.
    /// </summary>
    public bool OpenDrarotecWhenDone { get; set; } = false;

    /// <summary>
    /// How the Drarotec web page gets opened when <see cref="OpenDrarotecWhenDone"/> is on:
    /// true = already signed in; false (default) = the normal
    /// <c>…/patient/&lt;uuid&gt;?token=…</c> link directly in the default browser.
    /// </summary>
    public bool OpenDrarotecSignedIn { get; set; }

    /// <summary>
    /// Also call GET /api/patient/analysis-statuses/{patientUuid} and copy the periodontal status
    /// into the annotated/report infographics. Default off.
    /// </summary>
    public bool IncludePeriodontalStatus { get; set; } = false;

    public string TemplatePath { get; set; } = "Templates/report-template.xml";
    public string WordTemplatePath { get; set; } = "Templates/report-template.docx";

    /// <summary>
    /// Panoramic report template: used when all of the study's images were analyzed as panoramic.
    /// Empty = always use <see cref="WordTemplatePath"/>.
    /// </summary>
    public string WordTemplatePathPX { get; set; } = "Templates/report-template-PX.docx";

    /// <summary>
    /// Intraoral (2D, non-panoramic) report template — the IO counterpart of
    /// <see cref="WordTemplatePathPX"/>. Same file/variable contract as
    /// <see cref="WordTemplatePath"/>. Empty = always use <see cref="WordTemplatePath"/>.
    /// </summary>
    public string WordTemplatePathIO { get; set; } = "Templates/report-template-IO.docx";

    /// <summary>
    /// CBCT/3D report template — the CT counterpart of
    /// <see cref="WordTemplatePathPX"/>/<see cref="WordTemplatePathIO"/> — used for a pure-CBCT
    /// study. Same file/variable contract as <see cref="WordTemplatePath"/>. Empty = always use
    /// <see cref="WordTemplatePath"/>.
    /// </summary>
    public string WordTemplatePathCT { get; set; } = "Templates/report-template-CT.docx";

    /// <summary>
    /// IO Word report: max. height of a whole-image figure. 0 = off (full-size image, width only).
    /// </summary>
    [RangeHint(0, 30)]
    public double IoImageMaxHeightCm { get; set; } = 6.0;

    public bool IncludeUnannotatedImagesInWord { get; set; } = true;

    /// <summary>Source of condition-key guessing only — never part of the request.</summary>
    public string ConditionMapPath { get; set; } = "Conditions/conditions.en.json";

    /// <summary>Partner's localized condition names for the local report. Not part of the request.</summary>
    public string TranslationPath { get; set; } = "Conditions/conditions.sl.json";
    public string HierarchyPath { get; set; } = "Conditions/conditions.hierarchy.json";
    public string OrderPath { get; set; } = "Conditions/conditions.order.json";
    [Choices("sl", "en")] public string Language { get; set; } = "sl";

    /// <summary>Drarotec condition codes (cid) to skip. Empty (default) = nothing excluded.</summary>
    [ConditionCodes] public int[] SkipConditionCodes { get; set; } = [];

    /// <summary>
    /// Report code for findings without a Word report tag of their own (default 1000,
    /// "VARIOUS_FINDINGS"). With <c>SkipLoneFindingCodeWhenAccompanied</c> it's skipped when any
    /// other shown finding exists for the same tooth; otherwise it renders with
    /// <c>LoneFindingText</c> (empty = the built-in text). Set <c>LoneFindingCode</c> to 0 to turn
    /// this off.
    /// </summary>
    [ConditionCodes] public int LoneFindingCode { get; set; } = 1000;
    /// <summary>
    /// An empty value uses the built-in text.
    /// </summary>
    public string LoneFindingText { get; set; } = "";
    /// <summary>
    /// This setting only matters while LoneFindingCode is non-zero.
    /// </summary>
    public bool SkipLoneFindingCodeWhenAccompanied { get; set; } = true;

    /// <summary>
    /// Conditions that only report how many root canals a tooth has — shown as one row per
    /// distinct condition per tooth instead of one row per finding.
    /// </summary>
    [ConditionCodes] public int[] RootCanalCountCodes { get; set; } = [1010, 1011, 1012, 1013, 1014, 1015, 1016, 1017, 1018];

    public int PreviewWaitSeconds { get; set; } = 45;

    /// <summary>
    /// Fallback when Drarotec still hasn't prepared a generated preview at the end of the wait:
    /// use the original image for both thumbnail and full-size figure instead.
    /// </summary>
    public bool UseSourceImageWhenNoPreview { get; set; } = true;

    /// <summary>
    /// Write raw.json next to the report — Drarotec's /api/analysis/get response as received, the
    /// basis for diagnosing a weird/empty report after the fact. Small files, a few per case;
    /// turn off to save disk/backup space.
    /// </summary>
    public bool SaveRawJson { get; set; } = true;

    /// <summary>Generate the report file (single-file list of findings). Turn off to only send data to Drarotec without writing the report file.</summary>
    public bool GenerateXmlReport { get; set; } = true;
    /// <summary>
    /// This extension is only used when GenerateXmlReport is on.
    /// </summary>
    public string OutputExtension { get; set; } = ".xml";

    /// <summary>
    /// Fill the Word report template (<see cref="WordTemplatePath"/>) — what clinicians actually
    /// read/file. Independent of the report file above.
    /// </summary>
    public bool GenerateWordReport { get; set; } = true;

    /// <summary>Embed each tooth's own scanned X-ray next to its findings in the Word report.</summary>
    public bool IncludeImagesInWord { get; set; } = true;

    /// <summary>Download Drarotec's own processed preview image (.jpg) too.</summary>
    public bool DownloadPreviewImage { get; set; } = true;

    /// <summary>Download Drarotec's own PDF for the patient's images.</summary>
    public bool DownloadDrarotecPdf { get; set; } = true;

    /// <summary>
    /// Download the STL item's own mesh file to output\&lt;Patient&gt;-&lt;date&gt;\stl\.
    /// </summary>
    public bool DownloadStlFiles { get; set; } = true;

    /// <summary>
    /// After a patient's full analysis: GET /api/patient/preview/{uuid} to get the link to the
    /// patient's web page on Drarotec.
    /// </summary>
    public bool FetchPatientWebUrl { get; set; } = true;

    /// <summary>
    /// Render annotated images (condition masks and outlines over the tooth) locally after every
    /// successful analysis, from data already on disk — nothing is re-uploaded.
    /// </summary>
    public bool GenerateAnnotatedImages { get; set; } = true;

    /// <summary>Save the annotated PNGs on disk next to the report. On by default.</summary>
    public bool SaveAnnotatedImageFiles { get; set; } = true;

    /// <summary>
    /// When saving annotated renderings, also write a PNG without the legend. On by default.
    /// </summary>
    public bool SaveAnnotatedImagesNoLegend { get; set; } = true;

    /// <summary>
    /// Include per-tooth annotated images in the Word report. Requires
    /// <see cref="GenerateAnnotatedImages"/>: nothing is embedded if no annotated file exists.
    /// </summary>
    public bool IncludeAnnotatedImagesInWord { get; set; } = true;

    public bool IncludeToothCropsInWord { get; set; } = true;

    /// <summary>
    /// Also draw the per-condition mask regions (MaskPercent > 0, clipped to the tooth). False:
    /// such masks are not drawn on the tooth.
    /// </summary>
    public bool AnnotatedDrawConditionMasks { get; set; } = true;

    /// <summary>Render masks for positive findings only. On by default.</summary>
    public bool AnnotatedOnlyPositiveFindings { get; set; } = true;

    /// <summary>Condition codes that are never drawn on an annotated image. Empty by default.</summary>
    [ConditionCodes] public int[] AnnotatedSkipConditionCodes { get; set; } = [];

    /// <summary>
    /// Which tooth anatomies to outline (root / crown / enamel / …). The tooth body is controlled
    /// separately (<see cref="AnnotatedDrawToothOutlines"/>).
    /// </summary>
    [MultiChoice("Root", "RootCanal", "Crown", "PulpChamber", "Enamel", "IncisalEdge")] public string[] AnnotatedToothAnatomies { get; set; } =
    ["Root", "RootCanal", "Crown", "PulpChamber", "Enamel", "IncisalEdge"];

    /// <summary>
    /// Which anatomies to outline. Names: MandibularCanal, Mandible, Maxilla, MaxillarySinus,
    /// NasalCavity, VestibularBone, OralBone.
    /// </summary>
    [MultiChoice("MandibularCanal", "Mandible", "Maxilla", "MaxillarySinus", "NasalCavity", "VestibularBone", "OralBone")]
    public string[] AnnotatedAnatomies { get; set; } =
        ["MandibularCanal", "Mandible", "Maxilla", "MaxillarySinus", "NasalCavity", "VestibularBone", "OralBone"];

    /// <summary>Anatomy outlines (MandibularCanal, Mandible, Maxilla, sinus, bone…) drawn over an annotated RVG. On by default; off if the outlines clutter the image.</summary>
    public bool AnnotatedDrawAnatomies { get; set; } = true;

    /// <summary>Custom colors (#AARRGGBB/#RRGGBB/HTML name). Empty = built-in defaults.</summary>
    public AnnotatedColorSettings AnnotatedColors { get; set; } = new();

    public bool UsePatientNameInFileNames { get; set; } = true;

    /// <summary>Include the legend and the mm ruler under an annotated tooth image.</summary>
    public bool AnnotatedIncludeLegend { get; set; }

    /// <summary>Draw tooth outlines (the whole tooth shape) over an annotated RVG.</summary>
    public bool AnnotatedDrawToothOutlines { get; set; }

    /// <summary>Draw periodontal landmarks: CEJ line, crown height, apex.</summary>
    public bool AnnotatedDrawPeriodontalLandmarks { get; set; }

    /// <summary>Draw root anatomy polylines.</summary>
    public bool AnnotatedDrawToothAnatomies { get; set; }

    /// <summary>
    /// The integer default here is 0.
    /// </summary>
    public int MaxImagesInWord { get; set; }

    /// <summary>
    /// Cap on annotated images per tooth slot in the Word report. Only affects how many annotated
    /// rows are written into the .docx, never which recording gets analyzed or uploaded.
    /// </summary>
    public int MaxAnnotatedImages { get; set; }
}

/// <summary>
/// Colors for annotated images: full ARGB strings (#AARRGGBB), RGB (#RRGGBB) or HTML name (red).
/// Empty string / missing key = built-in fallback. Key of dictionary = condition code (e.g. "1001")
/// or anatomy name.
/// </summary>
public sealed class AnnotatedColorSettings
{
    /// <summary>Per-diagnosis color palette. Empty = built-in palette.</summary>
    [ColorValue] public string[] Palette { get; set; } = [];
    
    /// <summary>Per condition code (e.g. "1001").</summary>
    [ColorValue(ConditionCodeKeys = true)] public Dictionary<string, string> ConditionCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Transparency of condition fill on the annotated image (0=transparent,
    /// 255=fully opaque). Default 70.
    /// </summary>
    [RangeHint(0, 255)]
    public int ConditionFillAlpha { get; set; } = 70;

    /// <summary>Outline color per tooth anatomy (Root, RootCanal, Crown, PulpChamber, Enamel, IncisalEdge).</summary>
    [ColorValue(FixedKeys = ["Root", "RootCanal", "Crown", "PulpChamber", "Enamel", "IncisalEdge"])]
    public Dictionary<string, string> ToothAnatomies { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Periodontal lines. Empty = built-in default.
    /// </summary>
    [ColorValue]
    public string PeriodontalLine { get; set; } = "";

    /// <summary>
    /// Whole-tooth body (ToothOutline). Empty = built-in default.
    /// </summary>
    [ColorValue]
    public string ToothOutline { get; set; } = "";
    
    /// <summary>
    /// Outline color per anatomy (MandibularCanal, Mandible, Maxilla, MaxillarySinus, NasalCavity,
    /// VestibularBone, OralBone). Fill uses <see cref="AnatomyFillAlpha"/>.
    /// </summary>
    [ColorValue(FixedKeys = ["MandibularCanal", "Mandible", "Maxilla", "MaxillarySinus", "NasalCavity", "VestibularBone", "OralBone"])]
    public Dictionary<string, string> Anatomies { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Anatomies that are filled as well as outlined.
    /// </summary>
    [MultiChoice("MandibularCanal", "Mandible", "Maxilla", "MaxillarySinus", "NasalCavity", "VestibularBone", "OralBone")]
    public string[] FilledAnatomies { get; set; } = ["MandibularCanal"];

    /// <summary>
    /// Transparency of anatomy fill — low, so lines/conditions above it stay visible.
    /// </summary>
    [RangeHint(0, 255)]
    public int AnatomyFillAlpha { get; set; } = 60;
}
