using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ElreTix.Configuration;
using ElreTix.Legal;
using ElreTix.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// Word reports from the user's own .docx template of the study kind (<c>Report:WordTemplatePathPX</c>,
/// <c>…IO</c>, <c>…CT</c>; an empty one means <c>Report:WordTemplatePath</c>). Used only while that file
/// exists (<see cref="IsActiveFor"/>); otherwise the built-in <see cref="WordReportService"/> layout is used.
/// </summary>
/// <remarks>
/// In the template, the <c>{{Name}}</c> placeholders of the XML report are filled in the body, headers
/// and footers; a paragraph holding a placeholder keeps the formatting of its first run. A paragraph
/// holding only <c>{{Findings}}</c> becomes the findings table, one holding only <c>{{Images}}</c> the
/// report's images. The disclaimer goes into the footer as in the built-in report.
/// </remarks>
public sealed class WordTemplateService(IOptions<AppSettings> opt, ConditionLabeler labels, ILogger<WordTemplateService> log)
{
    private readonly ReportSettings _cfg = opt.Value.Report;

    /// <summary>Prepares the templates folder and logs which study kinds have a template.</summary>
    public void Load()
    {
        // The general template serves a kind whose own setting is empty: it is prepared as well.
        TemplateLocation.Prepare(_cfg.WordTemplatePath, log);
        foreach (var kind in Enum.GetValues<StudyKind>())
        {
            var path = TemplateLocation.Prepare(Configured(kind), log);
            if (File.Exists(path)) log.LogInformation("Word template for {Kind} studies: {File}", kind, path);
            else log.LogInformation("No Word template for {Kind} studies ({File}) — the built-in layout is used.", kind, path);
        }
    }

    /// <summary>The template file of a study kind, resolved as <see cref="TemplateLocation"/> does; "" when none is configured.</summary>
    public string TemplateFileFor(StudyKind kind) => TemplateLocation.Resolve(Configured(kind));

    /// <summary>Whether the study kind's template exists.</summary>
    public bool IsActiveFor(StudyKind kind) => TemplateFileFor(kind) is { Length: > 0 } path && File.Exists(path);

    /// <summary>Writes the Word report to <paramref name="path"/> from the study kind's template.</summary>
    public void Generate(string path, StudyKind kind, PatientInfo patient, StudyJob study, DrarotecReport report, ReportImages images)
    {
        File.Copy(TemplateFileFor(kind), path, overwrite: true);
        using var doc = WordprocessingDocument.Open(path, true);
        var main = doc.MainDocumentPart ?? throw new InvalidDataException("The Word template has no document part.");
        var body = main.Document?.Body ?? throw new InvalidDataException("The Word template has no body.");
        var values = ReportTemplateService.Values(patient, study, report);
        // Drawing ids must be unique in the document, including the template's own pictures.
        uint drawingId = body.Descendants<DocProperties>().Select(d => d.Id?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1;

        var roots = new OpenXmlElement?[] { body }
            .Concat(main.HeaderParts.Select(h => h.Header)).Concat(main.FooterParts.Select(f => f.Footer));
        foreach (var p in roots.OfType<OpenXmlElement>().SelectMany(r => r.Descendants<Paragraph>()).ToList())
        {
            var text = p.InnerText;
            if (!text.Contains("{{")) continue;
            if (text.Trim() == "{{Findings}}" && p.Ancestors<Body>().Any())
            {
                // The page flow marks the paragraphs above the table, so it runs once the table is in place.
                if (p.InsertBeforeSelf(FindingsBlock(report)) is Table table) WordReportService.ApplyPageFlow(table, headerRows: 1);
                p.Remove();
            }
            else if (text.Trim() == "{{Images}}" && p.Ancestors<Body>().Any())
            {
                foreach (var img in new[] { images.Preview }.OfType<RenderedImage>().Concat(images.Original).Concat(images.Unannotated).Concat(images.Annotated))
                {
                    p.InsertBeforeSelf(WordReportService.Para($"Slika: {img.SourceFileName}", bold: true));
                    p.InsertBeforeSelf(WordReportService.ImageParagraph(main, img, drawingId++));
                }
                p.Remove();
            }
            else
            {
                // Word splits text into runs at will: the filled text goes into the first one.
                var texts = p.Descendants<Text>().ToList();
                texts[0].Text = ReportTemplateService.Fill(text, values, xml: false);
                texts[0].Space = SpaceProcessingModeValues.Preserve;
                foreach (var t in texts.Skip(1)) t.Text = "";
            }
        }

        WordReportService.AddDisclaimerFooter(main, LegalNotices.ReportDisclaimer(_cfg.Language));
        main.Document!.Save();
    }

    /// <summary>The findings in tooth order as a table, or the no-findings line.</summary>
    private OpenXmlElement FindingsBlock(DrarotecReport report)
    {
        if (report.Findings.Count == 0)
            return WordReportService.Para(LegalNotices.NoFindings(_cfg.Language), italic: true);
        var table = WordReportService.NewTable();
        table.Append(WordReportService.Row(true, "Zob", "Diagnoza", "Diagnoza (EN)"));
        foreach (var f in ToothOrder.SortFlat(report.Findings))
            table.Append(WordReportService.Row(false, f.ToothNumber?.ToString() ?? "", labels.Localized(f.Code), labels.EnglishName(f.Code)));
        return table;
    }

    /// <summary>The kind's template setting; an empty one falls back to the general template.</summary>
    private string Configured(StudyKind kind)
    {
        var specific = kind switch
        {
            StudyKind.PX => _cfg.WordTemplatePathPX,
            StudyKind.IO => _cfg.WordTemplatePathIO,
            _ => _cfg.WordTemplatePathCT,
        };
        return string.IsNullOrWhiteSpace(specific) ? _cfg.WordTemplatePath : specific;
    }
}
