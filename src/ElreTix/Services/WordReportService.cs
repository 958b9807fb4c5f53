using ElreTix.Configuration;
using ElreTix.Legal;
using ElreTix.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using A = DocumentFormat.OpenXml.Drawing;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using Picture = DocumentFormat.OpenXml.Drawing.Pictures.Picture;

namespace ElreTix.Services;

/// <summary>
/// Word (.docx) report with the patient and analysis details, the embedded images and the findings
/// per tooth. Built directly with the Open XML SDK.
/// </summary>
public sealed class WordReportService(IOptions<AppSettings> opt, ConditionLabeler labels, ILogger<WordReportService> log)
{
    private const long EmuPerCm = 360000L;
    /// <summary>
    /// 16 cm × 360000 EMU per cm.
    /// </summary>
    private const long MaxImageWidthEmu = 5760000L; // 16 cm
    /// <summary>
    /// 3 cm × 360000 EMU per cm.
    /// </summary>
    internal const long ToothCropHeightEmu = 1080000L; // 3 cm

    private readonly ReportSettings _cfg = opt.Value.Report;
    private readonly ConditionLabeler _labels = labels;
    private readonly ILogger<WordReportService> _log = log;

    /// <summary>Writes the Word report to <paramref name="path"/>.</summary>
    public void Generate(
        string path,
        PatientInfo patient,
        StudyJob study,
        DrarotecReport report,
        ReportImages images)
    {
        var img = images.Preview;
        var toothImgs = images.ToothCrops;
        // Each embedded image takes the next number. The increment happens even when embedding
        // throws, so gaps are possible but duplicates are not.
        uint drawingId = 1;

        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());
        var body = main.Document.Body!;

        body.Append(Para(LegalNotices.ReportTitle(_cfg.Language), bold: true, sizeHalfPoints: 40));
        body.Append(Para($"Ustvarjeno: {report.GeneratedAt:yyyy-MM-dd HH:mm}", italic: true, sizeHalfPoints: 18));
        // Empty paragraphs are used as vertical spacing between blocks.
        body.Append(Para(""));

        body.Append(Para("Pacient", bold: true, sizeHalfPoints: 28));
        body.Append(KeyValueTable([
            ("Ime in priimek", patient.FullName),
            ("ID pacienta", patient.ExternalId),
            ("Datum rojstva", patient.BirthDate?.ToString("yyyy-MM-dd") ?? ""),
            ("Spol", SexLabel(patient.Sex))]));

        body.Append(Para(""));
        body.Append(Para("Študija in analiza", bold: true, sizeHalfPoints: 28));
        body.Append(KeyValueTable([
            ("Modaliteta", study.Modality),
            ("Datum študije", study.StudyDate?.ToString("yyyy-MM-dd") ?? ""),
            ("Vrsta analize", report.AnalysisType),
            ("Št. ugotovitev", report.Findings.Count.ToString()),
            ("Analiza (UID)", report.AnalysisUid)]));

        body.Append(Para(""));
        if (img is not null)
        {
            body.Append(Para("Slika z označenimi patologijami (Drarotec)", bold: true, sizeHalfPoints: 22));
            // A failed preview is only logged. The heading above it stays, and the report is still
            // produced.
            try { body.Append(ImageParagraph(main, img, drawingId++)); }
            catch (Exception ex) { _log.LogWarning(ex, "Failed to embed the analysis preview into the Word report."); }
            body.Append(Para(""));
        }

        // Intraoral (I/O) images get their rendered height capped at the configured value;
        // other study kinds remain uncapped.
        var fullImageHeight = FullImageHeightCap(StudyKinds.FromStudyType(study.StudyKindLabel), _cfg);
        AppendImageSection(body, main, "Izvorne slike", images.Original, fullImageHeight, ref drawingId);
        AppendImageSection(body, main, "Analizirane slike (Drarotec, brez oznak)", images.Unannotated, fullImageHeight, ref drawingId);
        AppendImageSection(body, main, "AI označene slike", images.Annotated, fullImageHeight, ref drawingId);

        body.Append(Para("Ugotovitve po zobeh", bold: true, sizeHalfPoints: 28));
        if (report.Findings.Count == 0)
            body.Append(Para(LegalNotices.NoFindings(_cfg.Language), italic: true, sizeHalfPoints: 22));
        else
        {
            var table = NewTable();
            table.Append(Row(header: true, "Diagnoza", "Diagnoza (EN)"));
            foreach (var grp in ToothOrder.Group(report))
            {
                // Findings without a tooth number are grouped under "Splošno".
                var toothRow = SpanRow(grp.Tooth is { } t ? $"Zob {t}" : "Splošno", columns: 2, bold: true, fill: "BFBFBF");
                // With KeepNext, the tooth heading stays on the same page as the image row, or as
                // the first finding row when there are no crops.
                KeepWithNext(toothRow);
                table.Append(toothRow);
                // When crops exist for this tooth, add a row with the annotated + original images,
                // kept on the same page as the tooth heading.
                if (toothImgs is not null && grp.Tooth is { } gt && toothImgs.TryGetValue(gt, out var toothViews))
                {
                    var imageRow = ImagePairRow(main, toothViews, columns: 2, drawingId: ref drawingId);
                    KeepWithNext(imageRow);
                    table.Append(imageRow);
                }
                // Root canal count findings are split off first, so they appear in their own rows
                // ahead of the composed findings.
                var composites = ToothOrder.Compose(
                    ToothOrder.ExtractRootCanalCounts(grp.Findings, _cfg.RootCanalCountCodes ?? Array.Empty<int>(), out var canalSummaries),
                    _labels.ParentOf, _labels.OrderRank);
                // This produces one row per entry in canalSummaries, and each row joins that
                // entry's findings with commas.
                foreach (var (tooth, canalFindings) in canalSummaries)
                {
                    table.Append(Row(false,
                        string.Join(", ", canalFindings.Select(f => _labels.Localized(f.Code))),
                        string.Join(", ", canalFindings.Select(f => _labels.EnglishName(f.Code)))));
                }
                // The fixed text replaces the listing only when the group's sole composite is the
                // configured code with no modifiers. Any extra finding or modifier falls back to
                // the normal listing.
                if (!string.IsNullOrWhiteSpace(_cfg.LoneFindingText) &&
                    composites.Count == 1 && composites[0].Modifiers.Count == 0 &&
                    composites[0].Main.Code == _cfg.LoneFindingCode)
                {
                    table.Append(Row(false, _cfg.LoneFindingText, _cfg.LoneFindingText));
                }
                else
                {
                    foreach (var c in composites)
                    {
                        var f = c.Main;
                        string mods = string.Join(", ", c.Modifiers.Select(m => _labels.Localized(m.Code)));
                        string modsEn = string.Join(", ", c.Modifiers.Select(m => _labels.EnglishName(m.Code)));
                        table.Append(Row(false,
                            _labels.Localized(f.Code) + (mods.Length > 0 ? " — " + mods : ""),
                            _labels.EnglishName(f.Code) + (modsEn.Length > 0 ? " — " + modsEn : "")));
                    }
                }
                if (!string.IsNullOrWhiteSpace(grp.Comment))
                    table.Append(SpanRow("Komentar: " + grp.Comment, columns: 2, italic: true, fill: "F2F2F2"));
                if (!string.IsNullOrWhiteSpace(grp.Periodontal))
                    table.Append(SpanRow("Parodont (PBL): " + grp.Periodontal, columns: 2, italic: true, fill: "F2F2F2"));
            }
            // Keep the header row repeating at the top of every page, keep table rows together
            // across page breaks, and keep the table attached to its preceding content (so it is in the body first).
            body.Append(table);
            ApplyPageFlow(table, headerRows: 1);
        }

        body.Append(Para(""));
        // Links to the web report: whole-case page first, patient page second.
        var urlShow = DrarotecWebLink.Shareable(report.WebpageUrl);
        var urlPatient = DrarotecWebLink.Shareable(report.PatientWebUrl);
        // The link block and its heading appear only when at least one of the two links is
        // non-empty.
        if (urlShow.Length > 0 || urlPatient.Length > 0)
        {
            body.Append(Para("Celotno Drarotec poročilo (z označenimi patologijami na slikah):", bold: true, sizeHalfPoints: 22));
            if (urlShow.Length > 0) body.Append(HyperlinkPara(main, "Spletno poročilo: ", urlShow));
            if (urlPatient.Length > 0) body.Append(HyperlinkPara(main, "Pacient v Drarotecu: ", urlPatient));
            body.Append(Para(""));
        }

        // The footer is added after all body content. That way, a newly created sectPr lands as
        // the last child of the body, which is where the document-level section properties must
        // be.
        AddDisclaimerFooter(main, LegalNotices.ReportDisclaimer(_cfg.Language));

        // The document must be saved before the using declaration disposes the package at the end
        // of the method.
        main.Document.Save();
    }

    /// <summary>
    /// Adds the disclaimer to the bottom of every page — in the default page footer, and also in the
    /// first-page footer when the section declares one (because of <c>TitlePage</c>).
    /// </summary>
    /// <remarks>
    /// Element order inside <c>sectPr</c> is schema-significant: header/footer references come first,
    /// so a new reference is placed after the existing references, or at the start of the section.
    /// </remarks>
    internal static void AddDisclaimerFooter(MainDocumentPart main, string text)
    {
        var body = main.Document?.Body ?? throw new InvalidOperationException("The Word document has no body.");
        // The trailing sectPr of the main body describes the whole document.
        var sect = body.Elements<SectionProperties>().LastOrDefault();
        // A body without a sectPr gets one, so there is something to hang the footer references
        // on.
        if (sect is null)
        {
            sect = new SectionProperties();
            body.Append(sect);
        }
        AddToFooter(main, sect, HeaderFooterValues.Default, text);
        // The first-page footer is only shown when TitlePage is present. Without it, the Default
        // footer covers every page.
        if (sect.Elements<TitlePage>().Any())
            AddToFooter(main, sect, HeaderFooterValues.First, text);
    }

    private static void AddToFooter(MainDocumentPart main, SectionProperties sect,
        HeaderFooterValues type, string text)
    {
        // A reference with no Type counts as the Default footer.
        var refId = sect.Elements<FooterReference>()
            .FirstOrDefault(r => (r.Type?.Value ?? HeaderFooterValues.Default) == type)?.Id?.Value;
        FooterPart? part = null;
        Footer? footer = null;
        if (refId is not null)
        {
            part = main.GetPartById(refId) as FooterPart;
            footer = part?.Footer;
        }
        // When a matching footer already exists, the disclaimer is appended below its current
        // content instead of replacing it.
        if (footer is not null)
        {
            footer.Append(DisclaimerPara(text));
            footer.Save();
            return;
        }

        part = main.AddNewPart<FooterPart>();
        part.Footer = new Footer(DisclaimerPara(text));
        part.Footer.Save();
        var reference = new FooterReference
        {
            Type = type,
            Id = main.GetIdOfPart(part)
        };
        // Schema: header/footer references come first in sectPr — insert after the last one, or at the start.
        var lastReference = sect.Elements().LastOrDefault(e =>
            e is HeaderReference || e is FooterReference);
        // PrependChild is used when the sectPr has no header or footer references yet.
        if (lastReference is null) sect.PrependChild(reference);
        else sect.InsertAfter(reference, lastReference);
    }

    /// <summary>Small grey centred italic line with a thin rule above it (used as the page footer).</summary>
    internal static Paragraph DisclaimerPara(string text)
    {
        var pPr = new ParagraphProperties(
            new ParagraphBorders(new TopBorder { Val = BorderValues.Single, Size = 4, Space = 2, Color = "BFBFBF" }),
            new SpacingBetweenLines { Before = "60", After = "0" },
            new Justification { Val = JustificationValues.Center });
        // 14 half-points is 7 pt.
        var rPr = new RunProperties(new Italic(), new Color { Val = "7F7F7F" }, new FontSize { Val = "14" });
        var run = new Run(rPr, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return new Paragraph(pPr, run);
    }

    /// <summary>Slovenian label for the patient sex code.</summary>
    internal static string SexLabel(string? sex) => sex switch
    {
        "M" => "moški",
        "F" => "ženski",
        "O" => "drugo",
        _ => ""
    };

    /// <summary>
    /// Pagination flow for a generated report table: the first <paramref name="headerRows"/> rows repeat
    /// as table headers at the top of every page (<c>TableHeader</c>), every row is kept together across
    /// page breaks (<c>CantSplit</c>), and the paragraphs right above the table, up to and including the
    /// first non-empty one, stay attached to it (<c>KeepNext</c>) so a heading is never orphaned from its table.
    /// </summary>
    internal static void ApplyPageFlow(Table table, int headerRows)
    {
        var rows = table.Elements<TableRow>().ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            SetCantSplit(rows[i]);
            // Header rows also get KeepNext, so a header never ends a page on its own.
            if (i < headerRows)
            {
                SetTableHeader(rows[i]);
                KeepWithNext(rows[i]);
            }
        }
        if (headerRows > 0)
        {
            // Walks backwards over the paragraphs directly above the table. The empty spacer
            // paragraphs are marked too, until the first paragraph with text (the section heading)
            // is reached. The walk stops at any non-paragraph element.
            for (var prev = table.PreviousSibling(); prev is Paragraph pp; prev = pp.PreviousSibling())
            {
                SetKeepNext(pp);
                if (pp.InnerText.Trim().Length > 0) break;
            }
        }
    }

    /// <summary>
    /// Marks every <c>Paragraph</c> inside <paramref name="row"/> with <c>KeepNext</c>, so the whole row
    /// stays together on a page with the row that follows it.
    /// </summary>
    internal static void KeepWithNext(TableRow row)
    {
        foreach (var p in row.Descendants<Paragraph>())
            SetKeepNext(p);
    }

    /// <summary>Adds <c>KeepNext</c> to paragraph properties (ordering: after <c>pStyle</c>, before the rest).</summary>
    private static void SetKeepNext(Paragraph p)
    {
        // ParagraphProperties must be the first child of a paragraph, so it is prepended when it
        // is missing.
        var pPr = p.ParagraphProperties ?? p.PrependChild(new ParagraphProperties());
        // Calling this again on an already marked paragraph adds nothing.
        if (pPr.Elements<KeepNext>().Any()) return;
        var style = pPr.ParagraphStyleId;
        if (style is not null) pPr.InsertAfter(new KeepNext(), style);
        else pPr.PrependChild(new KeepNext());
    }

    private static TableRowProperties RowProps(TableRow row)
    {
        var pr = row.GetFirstChild<TableRowProperties>();
        if (pr is not null) return pr;
        pr = new TableRowProperties();
        var exceptions = row.GetFirstChild<TablePropertyExceptions>();
        // tblPrEx precedes trPr inside a row, so trPr goes after it when it is present.
        if (exceptions is not null) row.InsertAfter(pr, exceptions);
        else row.PrependChild(pr);
        return pr;
    }

    private static void SetCantSplit(TableRow row)
    {
        var pr = RowProps(row);
        if (pr.Elements<CantSplit>().Any()) return;
        // Schema order inside trPr: cnfStyle, divId, gridBefore, gridAfter, wBefore, wAfter, ins, del, trPrChange, cantSplit, ...
        var anchor = pr.ChildElements.FirstOrDefault(e =>
            e is TableRowHeight or TableHeader or TableCellSpacing or TableJustification or Hidden);
        // CantSplit is placed before the first element that follows it in schema order. Otherwise
        // it goes at the end.
        if (anchor is not null) pr.InsertBefore(new CantSplit(), anchor);
        else pr.Append(new CantSplit());
    }

    private static void SetTableHeader(TableRow row)
    {
        var pr = RowProps(row);
        if (pr.Elements<TableHeader>().Any()) return;
        // <w:tblHeader/> goes before tblCellSpacing, jc and hidden in trPr.
        var anchor = pr.ChildElements.FirstOrDefault(e =>
            e is TableCellSpacing or TableJustification or Hidden);
        if (anchor is not null) pr.InsertBefore(new TableHeader(), anchor);
        else pr.Append(new TableHeader());
    }

    /// <summary>
    /// Left-aligned body paragraph; the text keeps its leading and trailing spaces (<c>xml:space=preserve</c>).
    /// </summary>
    internal static Paragraph Para(string text, bool bold = false, bool italic = false, int sizeHalfPoints = 22)
    {
        var rPr = new RunProperties();
        if (bold) rPr.Append(new Bold());
        if (italic) rPr.Append(new Italic());
        // FontSize is given in half-points: 22 is 11 pt, 28 is 14 pt, and 40 is 20 pt.
        rPr.Append(new FontSize { Val = sizeHalfPoints.ToString() });
        var run = new Run(rPr, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return new Paragraph(run);
    }

    /// <summary>Two-column bordered key/value table.</summary>
    internal static Table KeyValueTable(IEnumerable<(string key, string? value)> rows)
    {
        // NewTable's width of 5000 in the same unit is 100% of the page text width.
        var table = NewTable();
        foreach (var (key, value) in rows)
        {
            var row = new TableRow(
                new TableCell(new Paragraph(new Run(new RunProperties(new Bold(), new FontSize { Val = "20" }),
                    new Text(key) { Space = SpaceProcessingModeValues.Preserve }))),
                new TableCell(new Paragraph(new Run(new RunProperties(new FontSize { Val = "20" }),
                    new Text(value ?? "") { Space = SpaceProcessingModeValues.Preserve }))));
            // give the first cell a fixed width
            var first = row.GetFirstChild<TableCell>()!;
            // A Pct width is in fiftieths of a percent, so 1600 is 32% of the table width.
            first.PrependChild(new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Pct, Width = "1600" }));
            table.Append(row);
        }
        return table;
    }

    /// <summary>Bordered full-width table skeleton with compact cell margins.</summary>
    internal static Table NewTable() => new(
        new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }),
            new TableCellMarginDefault(
                new TopMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                new StartMargin { Width = "110", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                new EndMargin { Width = "110", Type = TableWidthUnitValues.Dxa })));

    /// <summary>
    /// Single-cell row spanning <paramref name="columns"/> columns, optionally shaded
    /// (tooth headings, comments).
    /// </summary>
    internal static TableRow SpanRow(string text, int columns, bool bold = false, bool italic = false, string? fill = null)
    {
        var rPr = new RunProperties(new FontSize { Val = "20" });
        if (bold) rPr.Append(new Bold());
        if (italic) rPr.Append(new Italic());
        // GridSpan must match the number of columns in the table, here the two columns of the
        // findings table.
        var props = new TableCellProperties(new GridSpan { Val = columns });
        if (fill is not null) props.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = fill });
        var cell = new TableCell(props,
            new Paragraph(new Run(rPr, new Text(text) { Space = SpaceProcessingModeValues.Preserve })));
        return new TableRow(cell);
    }

    /// <summary>One table row with a cell per text; header cells are bold on a light grey background.</summary>
    internal static TableRow Row(bool header, params string[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells)
        {
            var rPr = new RunProperties(new FontSize { Val = "20" });
            if (header) rPr.Append(new Bold());
            var cell = new TableCell(
                new Paragraph(new Run(rPr, new Text(c) { Space = SpaceProcessingModeValues.Preserve })));
            if (header)
                cell.PrependChild(new TableCellProperties(
                    new Shading { Val = ShadingPatternValues.Clear, Fill = "DDDDDD" }));
            row.Append(cell);
        }
        return row;
    }

    /// <summary>Paragraph that opens <paramref name="url"/> in the default browser when clicked (blue underlined run).</summary>
    private static Paragraph HyperlinkPara(MainDocumentPart main, string label, string url)
    {
        // The link is registered as an external relationship. new Uri throws when the string is
        // not an absolute URI.
        var rel = main.AddHyperlinkRelationship(new Uri(url), true);
        var run = new Run(
            new RunProperties(new Underline { Val = UnderlineValues.Single }, new Color { Val = "0563C1" }, new FontSize { Val = "20" }),
            new Text(url));
        var link = new Hyperlink(run) { Id = rel.Id };
        return new Paragraph(
            new Run(new RunProperties(new FontSize { Val = "20" }), new Text(label) { Space = SpaceProcessingModeValues.Preserve }),
            link);
    }

    internal static Paragraph ImageParagraph(MainDocumentPart main, RenderedImage img, uint id,
        long? maxHeightEmu = null) => new(ImageRun(main, img, id, maxHeightEmu));

    /// <summary>
    /// Height cap in EMU for full intraoral (I/O) images, from the configured height in cm;
    /// null (uncapped) for other study kinds or when no height is configured.
    /// </summary>
    internal static long? FullImageHeightCap(StudyKind kind, ReportSettings cfg) =>
        kind == StudyKind.IO && cfg.IoImageMaxHeightCm > 0
            ? (long)(cfg.IoImageMaxHeightCm * EmuPerCm)
            : null;

    private void AppendImageSection(Body body, MainDocumentPart main, string heading,
        IReadOnlyList<RenderedImage> images, long? maxHeightEmu, ref uint drawingId)
    {
        // An empty list adds nothing, not even the section heading.
        if (images.Count == 0) return;
        body.Append(Para(heading, bold: true, sizeHalfPoints: 24));
        foreach (var image in images)
        {
            body.Append(Para($"Slika: {image.SourceFileName}", bold: true, sizeHalfPoints: 22));
            // A failure on one image is logged, and the rest of the images are still embedded. The
            // file name caption remains in place.
            try { body.Append(ImageParagraph(main, image, drawingId++, maxHeightEmu)); }
            catch (Exception ex) { _log.LogWarning(ex, "Failed to embed {File} into the Word report.", image.SourceFileName); }
            body.Append(Para(""));
        }
    }

    /// <summary>
    /// One full-width table row with the tooth's images, annotated then original, side by side in a
    /// single cell so the pair stays together. Several views are stacked within that cell, each
    /// labelled with its number when there is more than one.
    /// </summary>
    internal static TableRow ImagePairRow(MainDocumentPart main, IReadOnlyList<ToothCropPair> views,
        int columns, ref uint drawingId)
    {
        // The single cell spans all columns, so every view of the tooth stays inside one row.
        // Together with CantSplit, that row is never divided across pages.
        var cell = new TableCell(new TableCellProperties(new GridSpan { Val = columns }));
        int p = 0;
        foreach (var v in views)
        {
            p++;
            var para = new Paragraph();
            // The "Pogled n/m" label is counted from 1 and is only added when there are several
            // views.
            if (views.Count > 1)
                para.Append(new Run(new Text($"Pogled {p}/{views.Count}:  ")
                    { Space = SpaceProcessingModeValues.Preserve }));
            // Every crop is capped at 3 cm high and then at 16 cm wide. Because the pair sits on
            // one line, the two images may wrap if their combined width exceeds the cell.
            para.Append(ImageRun(main, v.Annotated, drawingId++, ToothCropHeightEmu));
            // When the original and annotated images are the same object, the image is embedded
            // only once.
            if (!ReferenceEquals(v.Original, v.Annotated))
            {
                para.Append(new Run(new Text("  ") { Space = SpaceProcessingModeValues.Preserve }));
                para.Append(ImageRun(main, v.Original, drawingId++, ToothCropHeightEmu));
            }
            cell.Append(para);
        }
        return new TableRow(cell);
    }

    internal static Run ImageRun(MainDocumentPart main, RenderedImage img, uint id,
        long? maxHeightEmu = null)
    {
        // The image part is always declared as PNG, so PngBytes must hold PNG data.
        var imagePart = main.AddImagePart(ImagePartType.Png);
        using (var ms = new MemoryStream(img.PngBytes))
            imagePart.FeedData(ms);
        var relId = main.GetIdOfPart(imagePart);

        // Proportional size: height capped when requested, width capped to 16 cm.
        long cx = img.Width * 9525L, cy = img.Height * 9525L;
        // The height cap is applied before the width cap, so the final size fits both limits and
        // keeps the aspect ratio. Multiplying before dividing keeps the integer rounding small.
        // For example, capping 7,620,000 × 5,715,000 at 1,080,000 high gives a width of 1,440,000.
        if (maxHeightEmu is { } maxH && cy > maxH) { cx = cx * maxH / cy; cy = maxH; }
        // Only the width is checked here. With the 800 px example, the width 7,620,000 exceeds
        // 5,760,000, so the height becomes 5,715,000 × 5,760,000 / 7,620,000 = 4,320,000.
        if (cx > MaxImageWidthEmu) { cy = cy * MaxImageWidthEmu / cx; cx = MaxImageWidthEmu; }

        // Extent and the inner Extents must carry the same cx/cy, otherwise the picture is drawn
        // stretched inside its frame.
        var inline = new Inline(
            new Extent { Cx = cx, Cy = cy },
            new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DocProperties { Id = id, Name = $"Slika {id}" },
            new NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(new A.GraphicData(
                new Picture(
                    new NonVisualPictureProperties(
                        new NonVisualDrawingProperties { Id = 0U, Name = img.SourceFileName },
                        new NonVisualPictureDrawingProperties()),
                    new BlipFill(new A.Blip { Embed = relId }, new A.Stretch(new A.FillRectangle())),
                    new ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                                        new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }))
            )
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
        )
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U };

        return new Run(new Drawing(inline));
    }
}
