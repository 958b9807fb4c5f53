using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading.Channels;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ElreTix.Configuration;
using ElreTix.Models;
using ElreTix.Services;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO.Buffer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SkiaSharp;
using Xunit;

namespace ElreTix.Tests;

/// <summary>
/// The stores write under the per-user data folder; these tests point it at a temporary folder,
/// so they run alone.
/// </summary>
[CollectionDefinition(nameof(PipelineTests), DisableParallelization = true)]
public sealed class PipelineCollection;

/// <summary>
/// Inbox to reports (jobs J22, J23, J26, J18) through the services as Program.cs registers them,
/// with the Drarotec stand-in in-process and temporary folders.
/// </summary>
[Collection(nameof(PipelineTests))]
public sealed class PipelineTests : IDisposable
{
    /// <summary>
    /// A fixed UTC write time for every written file, so copies made at different moments carry the
    /// same timestamp.
    /// </summary>
    private static readonly DateTime Copied = new(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc);
    private readonly string _root = Directory.CreateTempSubdirectory("elretix-pipeline-").FullName;
    /// <summary>
    /// Captured before the constructor overwrites it, so Dispose can put back the value, or the
    /// absence of one, that the process had.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public PipelineTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("data"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// CreateDirectory is a no-op on an existing folder and creates every missing level, so
    /// "archive/study" works even when "archive" exists.
    /// </summary>
    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// Starts from default AppSettings and lets the caller change only the report section.
    /// Options.Create wraps the object without reloading, so later edits to opt.Value are still
    /// seen.
    /// </summary>
    private static IOptions<AppSettings> Settings(Action<ReportSettings>? report = null)
    {
        var s = new AppSettings();
        report?.Invoke(s.Report);
        return Options.Create(s);
    }

    /// <summary>
    /// Slovenian by default, which the expected labels such as "Zalivka" and "Karies" assume.
    /// </summary>
    private static ConditionLabeler Labels(string language = "sl") =>
        new(Settings(r => r.Language = language), NullLogger<ConditionLabeler>.Instance);

    [Fact]
    public void ConditionLabeler_names_orders_and_nests_the_shipped_codes()
    {
        var sl = Labels();
        // Code 3 has a Slovenian label and a separate English name; the English-language labeler
        // below localizes it to that English name.
        Assert.Equal(("Zalivka", "Filling"), (sl.Localized(3), sl.EnglishName(3)));
        Assert.Equal(("3 koreninski kanali", "Filling"), (sl.Localized(1012), Labels("en").Localized(3)));
        // An unknown code shows as "#" plus the number in both languages, and a null code as an
        // empty string.
        Assert.Equal(("#777", "#777", ""), (sl.Localized(777), sl.EnglishName(777), sl.Localized(null)));
        Assert.Equal((3, null), (sl.ParentOf(12), sl.ParentOf(3)));
        Assert.True(sl.OrderRank(0) < sl.OrderRank(12) && sl.OrderRank(12) < sl.OrderRank(1));
        // Unknown codes rank after every listed one, and a null code ranks last of all.
        Assert.True(sl.OrderRank(1018) < sl.OrderRank(777) && sl.OrderRank(777) < sl.OrderRank(null));

        // As the Word report composes a tooth: the secondary caries rides on its filling.
        var rows = ToothOrder.Compose([new Finding { Code = 12 }, new Finding { Code = 1 }, new Finding { Code = 3 }], sl.ParentOf, sl.OrderRank);
        // Input 12, 1, 3 gives two rows: 12 has parent 3, so it becomes a modifier on the 3 row.
        // The rows come out as "1; 3+12".
        Assert.Equal("1; 3+12", string.Join("; ", rows.Select(r => string.Join("+", r.Modifiers.Prepend(r.Main).Select(f => f.Code)))));

        // Equal ranks keep document order, also past the size where List.Sort stops being stable.
        var many = Enumerable.Range(101, 20).Select(c => new Finding { Code = c }).ToList();
        Assert.Equal(many, ToothOrder.Compose(many, _ => null).Select(r => r.Main));
        // With every code above 100 pointing to 1, code 1 keeps all twenty as modifiers in their
        // input order.
        Assert.Equal(many, Assert.Single(ToothOrder.Compose([new Finding { Code = 1 }, .. many], c => c > 100 ? 1 : null)).Modifiers);
        // A modifier of a modifier rides on the main row its parents reach.
        var nested = ToothOrder.Compose([new Finding { Code = 30 }, new Finding { Code = 20 }, new Finding { Code = 10 }], c => c > 10 ? c - 10 : null);
        Assert.Equal("10+30+20", string.Join("; ", nested.Select(r => string.Join("+", r.Modifiers.Prepend(r.Main).Select(f => f.Code)))));
    }

    [Fact]
    public void ConditionLabeler_without_its_files_shows_codes()
    {
        // All four files point at one nonexistent path, which leaves the labeler with no names, no
        // hierarchy and no order.
        var labels = new ConditionLabeler(Settings(r => r.ConditionMapPath = r.TranslationPath = r.HierarchyPath = r.OrderPath = Path.Combine(_root, "none.json")),
            NullLogger<ConditionLabeler>.Instance);
        // The fallbacks: "#3" for the label, no parent, and rank 0.
        Assert.Equal(("#3", null, 0), (labels.Localized(3), labels.ParentOf(12), labels.OrderRank(0)));
    }

    /// <summary>
    /// The values carry XML-special characters (&lt;, &amp;, quotes) to prove escaping. The two
    /// findings are listed in reverse tooth order, and only tooth 18 is model-positive.
    /// </summary>
    private static (PatientInfo, StudyJob, DrarotecReport) Study() => (
        new PatientInfo { ExternalId = "P<1>", FirstName = "Ana & Eva", LastName = "Novak", Sex = "F", BirthDate = new DateOnly(1980, 2, 3) },
        new StudyJob { StudyInstanceUid = "1.2.3", Modality = "PX", StudyDate = new DateOnly(2024, 3, 5), StudyKindLabel = "PX" },
        new DrarotecReport
        {
            AnalysisUid = "an-1", AnalysisType = "GP_2D",
            Findings = [new Finding { ToothNumber = 21, Code = 3, TextComment = "a \"b\"" }, new Finding { ToothNumber = 18, Code = 0, ModelPositive = true }],
        });

    [Fact]
    public void ReportTemplate_renders_escaped_values_and_one_element_per_finding_in_tooth_order()
    {
        var (patient, study, report) = Study();
        // The template shipped in the test output's Templates folder, not a copy written by the
        // test.
        var shipped = Settings(r => r.TemplatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "report-template.xml"));
        var xml = new ReportTemplateService(shipped, Labels(), NullLogger<ReportTemplateService>.Instance).Render(patient, study, report);

        var doc = XDocument.Parse(xml);
        Assert.Equal("Ana & Eva", doc.Descendants("FirstName").Single().Value);
        Assert.Equal("P<1>", doc.Descendants("Patient").Single().Attribute("id")!.Value);
        // Tooth 18 comes before 21 although listed second. Code 0 reads "Karies" and the
        // model-positive finding is marked "Model", the other "None".
        Assert.Equal([("18", "Karies", "Model"), ("21", "Zalivka", "None")],
            doc.Descendants("Finding").Select(f => (f.Attribute("tooth")!.Value, f.Element("Condition")!.Value, f.Attribute("decision")!.Value)));
        // The comment belongs to tooth 21, which sorts last, and comes back with its quotes
        // unescaped after parsing.
        Assert.Equal("a \"b\"", doc.Descendants("Comment").Last().Value);
        Assert.StartsWith("Ni medicinski pripomoček", doc.Descendants("Disclaimer").Single().Value);
    }

    [Fact]
    public void WordTemplate_is_used_only_when_the_kinds_file_exists_and_fills_it()
    {
        var template = Path.Combine(_root, "io.docx");
        // The IO and PX template paths both lie in the temp root, and neither file exists yet, so
        // no kind is active.
        var words = new WordTemplateService(Settings(r => (r.WordTemplatePathIO, r.WordTemplatePathPX) = (template, Path.Combine(_root, "px.docx"))), Labels(), NullLogger<WordTemplateService>.Instance);
        Assert.False(words.IsActiveFor(StudyKind.IO));
        using (var doc = WordprocessingDocument.Create(template, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            // Word splits text into runs where it likes, placeholders included.
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Pacient: {{Patient")), new Run(new Text("Name}}, {{Nope}}"))),
                new Paragraph(new Run(new Text("{{Findings}}"))),
                new Paragraph(new Run(new Text("{{Images}}")))));
        }
        // Only the IO file was created, so IO turns active while PX stays off.
        Assert.True(words.IsActiveFor(StudyKind.IO));
        Assert.False(words.IsActiveFor(StudyKind.PX));

        var (patient, study, report) = Study();
        // One 8×4 grey PNG, the only image handed to the generator; it should become the
        // document's single image part.
        var image = new RenderedImage("a.png", Png(SKColors.Gray, 8, 4), 8, 4);
        var output = Path.Combine(_root, "out.docx");
        words.Generate(output, StudyKind.IO, patient, study, report, new ReportImages([image], [], [], null, null));

        using var result = WordprocessingDocument.Open(output, false);
        var main = result.MainDocumentPart!;
        // The placeholder split over two runs is still replaced with the patient's name, while the
        // unknown {{Nope}} stays as written.
        Assert.Equal("Pacient: Ana & Eva Novak, {{Nope}}", main.Document!.Body!.Elements<Paragraph>().First().InnerText);
        // First cells of each table row: the header cell, then teeth 18 and 21 in tooth order.
        Assert.Equal(["Zob", "18", "21"], main.Document.Body.Descendants<TableRow>().Select(r => r.Elements<TableCell>().First().InnerText));
        Assert.Single(main.ImageParts);
        // The template had no footer, so the one footer part found holds the disclaimer the
        // service adds.
        Assert.Contains("Ni medicinski pripomoček", main.FooterParts.Single().Footer!.InnerText);
    }

    /// <summary>
    /// Encodes a solid w×h bitmap as PNG bytes, the form RenderedImage carries.
    /// </summary>
    private static byte[] Png(SKColor color, int w, int h)
    {
        using var bitmap = new SKBitmap(w, h);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    [Fact]
    public void MaskRender_draws_what_the_settings_let_through()
    {
        var source = new RenderedImage("x.png", Png(SKColors.Black, 100, 60), 100, 60);
        // Four x,y pairs making a 20×20 square from (20,20) to (40,40); it serves both as the
        // tooth mask and the condition mask.
        double[] box = [20, 20, 40, 20, 40, 40, 20, 40];
        ImageDetections Detections(bool positive) => new()
        {
            Teeth = [new DetectedTooth { IsoNumber = 11, ToothMasks = [box], Conditions = [new MaskedCondition { Code = 3, ModelPositive = positive, Masks = [box] }] }],
        };
        // Code 3 maps to pure red at full fill alpha, so a pixel inside the mask reads back as
        // exactly (255,0,0).
        var masks = new MaskRenderService(Settings(r => r.AnnotatedColors = new AnnotatedColorSettings
        {
            ConditionCodes = new(StringComparer.OrdinalIgnoreCase) { ["3"] = "#FF0000" },
            ConditionFillAlpha = 255,
        }), Labels());

        // The third argument comes back as SourceFileName, and without a legend the output keeps
        // the source's 100×60 size.
        var plain = masks.Render(source, Detections(true), "AI 1", includeLegend: false)!;
        var legend = masks.Render(source, Detections(true), "AI 1", includeLegend: true)!;
        using var drawn = SKBitmap.Decode(plain.PngBytes);
        Assert.Equal(("AI 1", 100, 60), (plain.SourceFileName, plain.Width, plain.Height));
        // (30,30) lies inside the square and is filled; (70,30) lies outside and stays black.
        Assert.Equal(new SKColor(255, 0, 0), drawn.GetPixel(30, 30));
        Assert.Equal(SKColors.Black, drawn.GetPixel(70, 30));
        // The legend is drawn below the image, so only the height grows beyond 60.
        Assert.True(legend.Height > 60);
        // A negative finding is left out while only positives are drawn: nothing remains.
        Assert.Null(masks.Render(source, Detections(false), "AI 1", includeLegend: false));

        // One crop per detected tooth. For the 20-pixel mask both crops come out 28×28, so they
        // reach past the mask itself.
        var crop = Assert.Single(masks.RenderToothCrops(source, plain, Detections(true)));
        Assert.Equal((11, 28, 28), (crop.Tooth, crop.Original.Width, crop.Annotated.Height));
    }

    [Fact]
    public void ProcessedStudyStore_knows_the_same_files_again_and_keeps_them()
    {
        var a = Dir("a");
        var b = Dir("b");
        // The same two contents go to two folders, with the second folder's files written in the
        // opposite order.
        foreach (var (dir, name, text) in new[] { (a, "1.dcm", "one"), (a, "2.dcm", "two"), (b, "2.dcm", "two"), (b, "1.dcm", "one") })
        {
            File.WriteAllText(Path.Combine(dir, name), text);
            File.SetLastWriteTimeUtc(Path.Combine(dir, name), Copied);
        }
        FileInfo[] Files(string dir) => new DirectoryInfo(dir).GetFiles().OrderBy(f => f.Name).ToArray();

        // A copy in another folder, listed in another order, is the same study.
        var signature = ProcessedStudyStore.ComputeSignature(Files(a));
        // The signature ignores the folder and the order of the files passed in: b's files
        // reversed match a's.
        Assert.Equal(signature, ProcessedStudyStore.ComputeSignature(Files(b).Reverse()));
        // Marked through one instance and checked through a new one, so the mark has to persist in
        // the redirected data folder.
        new ProcessedStudyStore(NullLogger<ProcessedStudyStore>.Instance).MarkProcessed("1.2.3", signature);

        var reopened = new ProcessedStudyStore(NullLogger<ProcessedStudyStore>.Instance);
        // The same signature under another study UID does not count as processed.
        Assert.True(reopened.IsProcessed("1.2.3", ProcessedStudyStore.ComputeSignature(Files(b))));
        Assert.False(reopened.IsProcessed("1.2.4", signature));
        // Appending one byte and then restoring the write time leaves the size as the only change,
        // and that alone makes the study new again.
        File.AppendAllText(Path.Combine(b, "1.dcm"), "!");
        File.SetLastWriteTimeUtc(Path.Combine(b, "1.dcm"), Copied);
        Assert.False(reopened.IsProcessed("1.2.3", ProcessedStudyStore.ComputeSignature(Files(b))));
    }

    [Fact]
    public async Task ArchiveCleanup_deletes_files_past_the_retention_and_refuses_a_drive_root()
    {
        var archive = Dir("archive");
        // The old file sits in its own subfolder, so the test can also check that the emptied
        // folder is removed.
        var old = Path.Combine(Dir("archive/study"), "old.dcm");
        var recent = Path.Combine(archive, "recent.dcm");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        // Both timestamps are set 40 days back, past the 30-day retention, whichever of the two
        // the cleanup reads.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-40));
        File.SetCreationTimeUtc(old, DateTime.UtcNow.AddDays(-40));
        var log = new LogCapture();
        var opt = Settings();
        (opt.Value.Watcher.ArchiveFolder, opt.Value.Watcher.ArchiveRetentionDays) = (archive, 30);
        // 100 years: even if the root were not refused, nothing there is that old.
        (opt.Value.Watcher.OutputFolder, opt.Value.Watcher.ReportRetentionDays) = (Path.GetPathRoot(_root)!, 36500);

        // The logger comes from LogCapture, so the refusal message can be found in its lines
        // afterwards.
        var cleanup = new ArchiveCleanupService(opt, log.CreateLogger<ArchiveCleanupService>());
        await cleanup.StartAsync(default);
        // The service runs on its own task after StartAsync; waiting for the delete shows its
        // first pass has run.
        await Until(() => !File.Exists(old));
        await cleanup.StopAsync(default);

        Assert.True(File.Exists(recent));
        Assert.False(Directory.Exists(Path.GetDirectoryName(old)));
        Assert.Contains(log.Lines, l => l.StartsWith("Reports cleanup refused"));
    }

    // ── End to end ────────────────────────────────────────────────────────────────────────────

    /// <summary>The program's services as Program.cs registers them, against the stand-in, in temporary folders.</summary>
    private sealed class Harness : IAsyncDisposable
    {
        public required WebApplication Api;
        public required IHost Host;
        public required LogCapture Log;
        public required AppSettings Settings;
        public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

        public async ValueTask DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
            await Api.DisposeAsync();
        }
    }

    private async Task<Harness> StartAsync(Action<AppSettings>? configure = null, string password = DrarotecApiTests.Password)
    {
        var (api, baseUrl) = await DrarotecApiTests.StartAsync();
        var s = new AppSettings();
        (s.Watcher.InboxFolder, s.Watcher.OutputFolder, s.Watcher.ArchiveFolder, s.Watcher.ErrorFolder) = (Dir("inbox"), Dir("out"), Dir("archive"), Dir("error"));
        (s.Watcher.StableSeconds, s.Watcher.RescanMinutes) = (1, 0);
        (s.Drarotec.BaseUrl, s.Drarotec.PollIntervalSeconds, s.Drarotec.CacheTokenToDisk) = (baseUrl, 0, false);
        (s.Report.AnnotatedIncludeLegend, s.Report.PreviewWaitSeconds) = (true, 0);
        s.Report.TemplatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "report-template.xml");
        configure?.Invoke(s);

        var log = new LogCapture();
        // DisableDefaults leaves out the default configuration sources and logging providers, so
        // only these settings and LogCapture apply.
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Logging.AddProvider(log);
        var services = builder.Services;
        // Registered as an IOptions<AppSettings> instance, so every service sees this same object,
        // changed by the configure callback.
        services.AddSingleton(Options.Create(s));
        // Program.cs's registrations for the watcher, the pipeline and the clean-up.
        services.AddSingleton(new SeatGate());
        // Several readers and writers, because QueueAsync and the STL test write jobs alongside
        // the watcher.
        services.AddSingleton(_ => Channel.CreateUnbounded<StudyJob>(new UnboundedChannelOptions { SingleReader = false, SingleWriter = false }));
        services.AddSingleton<DicomService>();
        services.AddSingleton<ITranscoderManager, ResilientTranscoderManager>();
        services.AddSingleton<ImageNormalizerService>();
        services.AddSingleton<UploadDownscaler>();
        services.AddSingleton<ConditionLabeler>();
        services.AddSingleton<MaskRenderService>();
        services.AddSingleton<AnnotatedImageService>();
        services.AddSingleton<AnalysisRepullService>();
        services.AddSingleton<ReportTemplateService>();
        services.AddSingleton<WordReportService>();
        services.AddSingleton<WordTemplateService>();
        services.AddSingleton<StudyTracker>();
        services.AddSingleton<ProcessedStudyStore>();
        services.AddSingleton<UploadSizeStore>();
        services.AddSingleton<DiscStudyStore>();
        services.AddSingleton<AnonymizerService>();
        services.AddSingleton<DrarotecCredentials>();
        services.AddSingleton<TokenStore>();
        services.AddSingleton<SignedInUserCache>();
        services.AddSingleton<StudyCancellation>();
        services.AddSingleton<ICbctAnalysisPrompt, CbctAnalysisPrompt>();
        // A typed HTTP client with the standard resilience handler, as the program wires it.
        services.AddHttpClient<IDrarotecApiClient, DrarotecApiClient>().AddStandardResilienceHandler();
        services.AddHostedService<FolderWatcherService>();
        services.AddHostedService<ProcessingPipeline>();
        services.AddHostedService<ArchiveCleanupService>();
        var host = builder.Build();

        // What --setup stores goes to the DPAPI credential store (Windows-only): set it directly.
        var creds = host.Services.GetRequiredService<DrarotecCredentials>();
        // Set by reflection on the resolved singleton before the host starts, so the hosted
        // services have the credentials from their first call.
        typeof(DrarotecCredentials).GetProperty("Email")!.SetValue(creds, DrarotecApiTests.Email);
        typeof(DrarotecCredentials).GetProperty("Password")!.SetValue(creds, password);
        await host.StartAsync();
        return new Harness { Api = api, Host = host, Log = log, Settings = s };
    }

    /// <summary>
    /// Writes a 16-bit grey DICOM image, or with <paramref name="jpeg"/> a JPEG Baseline one holding that frame, as a
    /// copy from elsewhere would arrive (an older write time).
    /// </summary>
    private static string WriteDicom(string path, string study, string modality, int w, int h, int seed, byte[]? jpeg = null)
    {
        // A JPEG frame calls for the JPEGProcess1 syntax and 8 bits allocated; otherwise
        // uncompressed little endian with 16 bits.
        var ds = new DicomDataset(jpeg is null ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.JPEGProcess1)
            .AddOrUpdate(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.1")
            .AddOrUpdate(DicomTag.StudyInstanceUID, study).AddOrUpdate(DicomTag.Modality, modality)
            .AddOrUpdate(DicomTag.StudyDate, "20240305").AddOrUpdate(DicomTag.PatientName, "Novak^Ana")
            .AddOrUpdate(DicomTag.PatientID, "PID-" + study).AddOrUpdate(DicomTag.PatientSex, "F")
            .AddOrUpdate(DicomTag.PatientBirthDate, "19800203")
            .AddOrUpdate(DicomTag.Rows, (ushort)h).AddOrUpdate(DicomTag.Columns, (ushort)w)
            .AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1).AddOrUpdate(DicomTag.BitsAllocated, (ushort)(jpeg is null ? 16 : 8))
            .AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0).AddOrUpdate(new DicomTag(0x0028, 0x0004), "MONOCHROME2");
        var pixels = new byte[w * h * 2];
        // Writes only the high byte of each little-endian 16-bit pixel, a horizontal ramp: with w
        // 200 and seed 9, column 100 gets 100·200/200 + 9 = 109, i.e. 109·256.
        for (var i = 0; i < pixels.Length; i += 2) pixels[i + 1] = (byte)((i / 2 % w) * 200 / w + seed);
        // When a JPEG is given its bytes become the frame as they are; the ramp is used only for
        // the uncompressed case.
        DicomPixelData.Create(ds, true).AddFrame(new MemoryByteBuffer(jpeg ?? pixels));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        new DicomFile(ds).Save(path);
        // Runs after Save, so the file ends with the fixed write time even when it is rewritten
        // later.
        File.SetLastWriteTimeUtc(path, Copied);
        return path;
    }

    /// <summary>
    /// Waits until the watcher has queued the study or left it in the Inbox for want of a licence.
    /// In the second case, as on every machine without a licence, the test hands the study on to the
    /// pipeline itself, the way the watcher does once analyses are allowed.
    /// </summary>
    private static async Task QueueAsync(Harness p, string uid, params string[] files)
    {
        // The trailing space keeps one UID from matching a longer one that starts with it, such as
        // 1.2.826.1.7 within 1.2.826.1.77.
        await Until(() => p.Log.Has($"Queued study {uid} ") || p.Log.Has($"Study {uid} stays in the Inbox"));
        if (p.Log.Has($"Queued study {uid} ")) return;
        // This path is taken only when the watcher held the study back for lack of a seat.
        Assert.False(p.Get<SeatGate>().Licensed);
        Assert.All(files, f => Assert.True(File.Exists(f)));
        var job = p.Get<DicomService>().GroupIntoStudies(files).Single();
        // Marks the study active as the watcher would, so later IsActive checks see the pipeline
        // finish it.
        Assert.True(p.Get<StudyTracker>().TryBegin(uid));
        Assert.True(p.Get<Channel<StudyJob>>().Writer.TryWrite(job));
    }

    private static async Task Until(Func<bool> done, int seconds = 60)
    {
        // Checks before each 100 ms pause and fails the test once the deadline passes.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>
    /// Archive and error folders are named by the UID with dots as underscores: "1.2.826.1.77"
    /// becomes "1_2_826_1_77".
    /// </summary>
    private static string Safe(string uid) => uid.Replace('.', '_');

    [Fact]
    public async Task Inbox_study_is_analysed_reported_archived_and_not_sent_again()
    {
        await using var p = await StartAsync();
        const string uid = "1.2.826.1.77";
        // Two PX images of different widths with different seeds in one subfolder, both for the
        // same study UID.
        string[] files = [WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "s", "a.dcm"), uid, "PX", 200, 90, 0),
                          WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "s", "b.dcm"), uid, "PX", 180, 90, 9)];
        await QueueAsync(p, uid, files);

        var archived = Path.Combine(p.Settings.Watcher.ArchiveFolder, Safe(uid));
        // Waits for both files in the archive and the tracker releasing the study, so every output
        // has been written.
        await Until(() => Directory.Exists(archived) && Directory.GetFiles(archived).Length == 2 && !p.Get<StudyTracker>().IsActive(uid));
        var outputs = Directory.GetFiles(p.Settings.Watcher.OutputFolder).Select(Path.GetFileName).ToList();
        // The report stem is taken from the single .xml file and begins with the patient's name
        // from PatientName.
        var stem = Path.GetFileNameWithoutExtension(outputs.Single(f => f!.EndsWith(".xml")))!;
        Assert.StartsWith("Ana Novak_", stem);
        // Each of the two images yields an annotated PNG with and without a legend, since the
        // harness turns the legend on.
        Assert.Equal(new[] { ".docx", ".pdf", ".raw.json", ".xml", "_AI-01-nolegend.png", "_AI-01.png", "_AI-02-nolegend.png", "_AI-02.png" },
            outputs.Select(f => f![stem.Length..]).Order(StringComparer.Ordinal));
        var xml = XDocument.Load(Path.Combine(p.Settings.Watcher.OutputFolder, stem + ".xml"));
        Assert.Equal("PID-" + uid, xml.Descendants("Patient").Single().Attribute("id")!.Value);
        Assert.NotEmpty(xml.Descendants("Finding"));
        Assert.All(files, f => Assert.False(File.Exists(f)));

        // The same files dropped in again (a copy keeps its write time), beside a new study: the
        // scan that sees the new one passes the processed one over.
        foreach (var f in files) WriteDicom(f, uid, "PX", f.EndsWith("a.dcm") ? 200 : 180, 90, f.EndsWith("a.dcm") ? 0 : 9);
        var other = WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "t", "c.dcm"), "1.2.826.1.78", "PX", 200, 90, 3);
        // Log lines about the first study before the rescan; the count must stay the same once the
        // new study has been seen.
        var before = p.Log.Lines.Count(l => l.Contains(uid + " "));
        await Until(() => p.Log.Has("Queued study 1.2.826.1.78 ") || p.Log.Has("Study 1.2.826.1.78 stays in the Inbox"));
        Assert.Equal(before, p.Log.Lines.Count(l => l.Contains(uid + " ")));
        // The new study is either still waiting in the inbox for a seat or has been queued.
        Assert.True(File.Exists(other) || p.Log.Has("Queued study 1.2.826.1.78 "));
    }

    [Fact]
    public async Task Anonymized_JPEG_capture_is_shown_in_the_Word_report_from_its_uncompressed_copy()
    {
        await using var p = await StartAsync(s =>
        {
            s.Drarotec.AnonymizeMode = "Anonymize";
            (s.Report.IncludeAnnotatedImagesInWord, s.Report.IncludeUnannotatedImagesInWord) = (false, false);
        });
        const string uid = "1.2.826.4.1";
        // A 2D capture as a DICOM-wrapped 4-component JPEG, which only its normalized copy can show.
        using var gray = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>(40, 30);
        // A horizontal grey ramp, x·6, running from 0 to 234 across the 40 columns.
        for (var x = 0; x < 40; x++) for (var y = 0; y < 30; y++) gray[x, y] = new((byte)(x * 6));
        var jpeg = new MemoryStream();
        // Luminance-only output gives a one-component baseline JPEG, which FourComponents then
        // rewrites.
        gray.Save(jpeg, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { ColorType = SixLabors.ImageSharp.Formats.Jpeg.JpegColorType.Luminance });
        var file = WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "capture.dcm"), uid, "PX", 40, 30, 0, FourComponents(jpeg.ToArray()));
        await QueueAsync(p, uid, file);

        await Until(() => p.Log.Has("Word report written: ") && !p.Get<StudyTracker>().IsActive(uid));
        Assert.True(p.Log.Has("(PX template, 1 image(s)"));
    }

    /// <summary>A one-component baseline JPEG as four components, each in a scan of its own with the same data.</summary>
    private static byte[] FourComponents(byte[] gray)
    {
        // Keeps the first two bytes, the JPEG start-of-image marker, and then walks the file one
        // marker segment at a time.
        var o = new List<byte>(gray[..2]);
        for (var i = 2; i < gray.Length;)
        {
            // Each segment starts with FF and a marker byte, then a big-endian length that counts
            // its own two bytes but not the marker.
            int marker = gray[i + 1], length = gray[i + 2] << 8 | gray[i + 3];
            var segment = gray[i..(i + 2 + length)];
            i += 2 + length;
            if (marker == 0xC0)
            {
                // In the frame header the count becomes 4 components of three bytes each, for a
                // length of 8 + 12 = 20. Precision, height and width are copied from segment bytes
                // 4 to 8.
                o.AddRange([0xFF, 0xC0, 0, 8 + 3 * 4, .. segment[4..9], 4]);
                // Every component copies the single component's sampling factors and quantization
                // table, and the components are numbered 1 to 4.
                for (byte c = 1; c <= 4; c++) o.AddRange([c, segment[11], segment[12]]);
            }
            else if (marker == 0xDA)
            {
                // The start-of-scan segment is written four times, each naming one component and
                // the original table selectors, with a spectral range of 0 to 63. Each is followed
                // by the whole entropy-coded data, which runs up to the final two bytes.
                for (byte c = 1; c <= 4; c++) o.AddRange([0xFF, 0xDA, 0, 8, 1, c, segment[6], 0, 63, 0, .. gray[i..^2]]);
                break;
            }
            else o.AddRange(segment);
        }
        // Closes with the end-of-image marker, which the scan copies left off.
        return [.. o, 0xFF, 0xD9];
    }

    [Fact]
    public async Task Cbct_study_in_UploadOnly_mode_is_uploaded_without_analysis()
    {
        // In UploadOnly mode the CT study is uploaded but no analysis is requested; the empty
        // analysis list at the end confirms this.
        await using var p = await StartAsync(s => s.Drarotec.CbctMode = "UploadOnly");
        const string uid = "1.2.826.2.1";
        string[] files = [WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "ct1.dcm"), uid, "CT", 16, 16, 0),
                          WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "ct2.dcm"), uid, "CT", 16, 16, 1)];
        await QueueAsync(p, uid, files);

        await Until(() => p.Log.Has($"Study {uid} uploaded to Drarotec — done (upload only"));
        await Until(() => Directory.Exists(Path.Combine(p.Settings.Watcher.ArchiveFolder, Safe(uid))));
        Assert.Empty(Directory.GetFiles(p.Settings.Watcher.OutputFolder));
        using var scope = p.Host.Services.CreateScope();
        var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
        Assert.Empty(await api.ListAnalysesAsync(10, 0, default));
    }

    [Fact]
    public async Task Stl_study_yields_the_segmentation_archive()
    {
        await using var p = await StartAsync(s => s.Drarotec.AnalysisTypeCbct = "STL");
        var scans = Dir("scans");
        var files = new[] { "upper.stl", "lower.stl" }.Select(n =>
        {
            File.WriteAllText(Path.Combine(scans, n), "solid " + n + "\nendsolid\n");
            return new FileInfo(Path.Combine(scans, n));
        }).ToList();
        // Built by hand and written straight to the channel, so the watcher never sees it.
        // LeaveSourceFilesInPlace keeps the STL files where they are.
        var job = new StudyJob
        {
            StudyInstanceUid = "STL:scan-1", Modality = "stl", Files = files, SourcePath = scans, LeaveSourceFilesInPlace = true,
            Patient = new PatientInfo { ExternalId = "P-STL", FirstName = "Ana", LastName = "Novak", BirthDate = new DateOnly(1980, 2, 3) },
        };
        Assert.True(p.Get<StudyTracker>().TryBegin(job.StudyInstanceUid));
        Assert.True(p.Get<Channel<StudyJob>>().Writer.TryWrite(job));

        await Until(() => Directory.GetFiles(p.Settings.Watcher.OutputFolder, "*_STL.zip").Length == 1 && !p.Get<StudyTracker>().IsActive(job.StudyInstanceUid));
        using var zip = ZipFile.OpenRead(Directory.GetFiles(p.Settings.Watcher.OutputFolder, "*_STL.zip").Single());
        // Each entry name carries a prefix before its first dash; splitting at most once keeps the
        // rest of the name whole.
        Assert.Equal(["lower.stl", "upper.stl"], zip.Entries.Select(e => e.Name.Split('-', 2)[1]).Order());
        Assert.All(files, f => Assert.True(File.Exists(f.FullName)));
    }

    [Fact]
    public async Task Study_the_api_refuses_moves_to_the_error_folder()
    {
        await using var p = await StartAsync(password: "not the password");
        const string uid = "1.2.826.3.1";
        var file = WriteDicom(Path.Combine(p.Settings.Watcher.InboxFolder, "x.dcm"), uid, "PX", 200, 90, 0);
        await QueueAsync(p, uid, file);

        await Until(() => File.Exists(Path.Combine(p.Settings.Watcher.ErrorFolder, Safe(uid), "x.dcm")));
        Assert.False(File.Exists(file));
        Assert.Empty(Directory.GetFiles(p.Settings.Watcher.OutputFolder));
    }

    [Fact]
    public async Task Repull_lists_an_earlier_analysis_and_recreates_its_reports()
    {
        await using var p = await StartAsync();
        string analysisUid;
        using (var scope = p.Host.Services.CreateScope())
        {
            var api = scope.ServiceProvider.GetRequiredService<IDrarotecApiClient>();
            // An earlier analysis is created through the API directly, so the pipeline's output
            // folder holds nothing of it.
            var up = await DrarotecApiTests.UploadAsync(api, Dir("earlier"), "ELX-9", (400, 200));
            analysisUid = await api.RequestAnalysisAsync(up.StudyUid, up.Job, default);
            await api.WaitForAnalysisAsync(analysisUid, default);
        }
        var repull = p.Get<AnalysisRepullService>();

        var row = Assert.Single(await repull.ListAsync(25, default));
        Assert.Equal((analysisUid, "ELX-9"), (row.Summary.Uid, row.Patient.PatientId));
        // A blank search returns no rows.
        Assert.Empty((await repull.SearchAnalysesAsync(" ", default)).Rows);
        // Returns the output path without an extension; each report file adds its own suffix to
        // it.
        var basePath = await repull.RepullAsync(analysisUid, default);

        Assert.StartsWith(Path.Combine(p.Settings.Watcher.OutputFolder, "Ana Novak_"), basePath);
        Assert.All(new[] { ".xml", ".docx", ".pdf", "_AI-01.png" }, ext => Assert.True(File.Exists(basePath + ext), ext));
        Assert.Equal(analysisUid, XDocument.Load(basePath + ".xml").Descendants("Analysis").Single().Attribute("uid")!.Value);
    }

    /// <summary>Keeps every log line, formatted, for the tests to look for.</summary>
    private sealed class LogCapture : ILoggerProvider
    {
        /// <summary>
        /// A concurrent queue, because services log from their own threads while tests read the
        /// lines.
        /// </summary>
        private readonly ConcurrentQueue<string> _lines = new();
        public IEnumerable<string> Lines => _lines;
        /// <summary>
        /// Enumerating a ConcurrentQueue walks a snapshot, so this can run while lines are still
        /// being added.
        /// </summary>
        public bool Has(string text) => _lines.Any(l => l.Contains(text));
        public ILogger CreateLogger(string categoryName) => new Logger(_lines);
        /// <summary>
        /// Wraps this provider in a factory, so a Logger&lt;T&gt; writes into the same queue as the
        /// host's loggers.
        /// </summary>
        public ILogger<T> CreateLogger<T>() => new Logger<T>(new LoggerFactory([this]));
        public void Dispose() { }

        private sealed class Logger(ConcurrentQueue<string> lines) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel level) => true;
            /// <summary>
            /// Stores the formatted message only; the exception is kept only if the formatter
            /// writes it into the text.
            /// </summary>
            public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
                => lines.Enqueue(format(state, ex));
        }
    }
}
