using System.Security;
using System.Text.RegularExpressions;
using ElreTix.Configuration;
using ElreTix.Legal;
using ElreTix.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// The report file (XML by default) written for every analysis: the template at
/// <c>Report:TemplatePath</c> with its <c>{{Name}}</c> placeholders filled and its
/// <c>{{#Findings}}…{{/Findings}}</c> block repeated per finding. Values are XML-escaped.
/// </summary>
/// <remarks>The template is read at every report, so an edited template applies to the next one.
/// With an empty setting the template shipped next to the program is used.</remarks>
public sealed class ReportTemplateService(IOptions<AppSettings> opt, ConditionLabeler labels, ILogger<ReportTemplateService> log)
{
    private static readonly Regex FindingsBlock = new(@"\{\{#Findings\}\}(.*?)\{\{/Findings\}\}", RegexOptions.Singleline);
    private static readonly Regex Placeholder = new(@"\{\{(\w+)\}\}");

    private readonly ReportSettings _cfg = opt.Value.Report;

    /// <summary>The configured template, resolved as <see cref="TemplateLocation"/> does; "" when none is configured.</summary>
    public string TemplateFilePath => TemplateLocation.Resolve(_cfg.TemplatePath);

    /// <summary>Prepares the template at start-up.</summary>
    public void Load() => LoadTemplate();

    /// <summary>
    /// Resolves the template path, copying the shipped template into the templates folder when it is
    /// missing there, and logs which template the reports use.
    /// </summary>
    public void LoadTemplate()
    {
        TemplateLocation.Prepare(_cfg.TemplatePath, log);
        var used = EffectivePath();
        if (File.Exists(used)) log.LogInformation("Report template: {File}", used);
        else log.LogWarning("Report template {File} does not exist — the report file cannot be written until it does.", used);
    }

    /// <summary>The report text for one analysed study.</summary>
    public string Render(PatientInfo patient, StudyJob study, DrarotecReport report)
    {
        var template = File.ReadAllText(EffectivePath());
        var values = Values(patient, study, report);
        values["Disclaimer"] = LegalNotices.ReportDisclaimer(_cfg.Language);
        var text = FindingsBlock.Replace(template, m => string.Concat(ToothOrder.SortFlat(report.Findings).Select(f =>
            Fill(m.Groups[1].Value, new(values)
            {
                ["Tooth"] = f.ToothNumber?.ToString() ?? "",
                ["Code"] = f.Code?.ToString() ?? "",
                ["Condition"] = labels.Localized(f.Code),
                ["ConditionEn"] = labels.EnglishName(f.Code),
                ["Decision"] = f.Decision.ToString(),
                ["Comment"] = f.TextComment ?? "",
            }))));
        return Fill(text, values);
    }

    /// <summary>The study's values by placeholder name, unescaped; shared with the Word templates.</summary>
    internal static Dictionary<string, string> Values(PatientInfo patient, StudyJob study, DrarotecReport report) => new()
    {
        ["PatientId"] = patient.ExternalId,
        ["PatientFirstName"] = patient.FirstName,
        ["PatientLastName"] = patient.LastName,
        ["PatientName"] = patient.FullName,
        ["BirthDate"] = patient.BirthDate?.ToString("yyyy-MM-dd") ?? "",
        ["Sex"] = patient.Sex,
        ["StudyUid"] = study.StudyInstanceUid,
        ["StudyDate"] = study.StudyDate?.ToString("yyyy-MM-dd") ?? "",
        ["Modality"] = study.Modality,
        ["StudyKind"] = study.StudyKindLabel,
        ["SignedInUser"] = study.SignedInUser?.Name ?? "",
        ["AnalysisUid"] = report.AnalysisUid,
        ["AnalysisType"] = report.AnalysisType,
        ["DrarotecStudyUid"] = report.StudyUid,
        ["DrarotecPatientUid"] = report.PatientUid,
        ["GeneratedAt"] = report.GeneratedAt.ToString("yyyy-MM-ddTHH:mm:sszzz"),
        ["WebpageUrl"] = report.WebpageUrl ?? "",
        ["PatientWebUrl"] = report.PatientWebUrl ?? "",
        ["PdfUrl"] = report.PdfUrl ?? "",
        ["FindingCount"] = report.Findings.Count.ToString(),
    };

    /// <summary>Fills known placeholders, XML-escaped unless <paramref name="xml"/> is false; an unknown one stays visible in the output.</summary>
    internal static string Fill(string text, Dictionary<string, string> values, bool xml = true) =>
        Placeholder.Replace(text, m => !values.TryGetValue(m.Groups[1].Value, out var v) ? m.Value : xml ? SecurityElement.Escape(v) : v);

    private string EffectivePath() => TemplateFilePath is { Length: > 0 } path
        ? path
        : Path.Combine(AppContext.BaseDirectory, new ReportSettings().TemplatePath);
}
