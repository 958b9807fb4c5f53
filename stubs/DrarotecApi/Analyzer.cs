// Stands in for the Drarotec cloud analysis service: what its "analysis" finds, and the files it serves.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace DrarotecApi;

/// <summary>An uploaded file; a picture also has its pixel size and a PNG rendering.</summary>
public sealed class StoredFile
{
    public required string Uid, Name;
    public required byte[] Data;
    public int Width, Height;
    public byte[]? Png;
    public string OriginalId = "";
    public string? PngId;
}

/// <summary>
/// The stand-in's "analysis": teeth, conditions, periodontal values and their masks are derived
/// from each uploaded picture's pixel size, its place and bytes in the study and the patient, so
/// different input gives different results. Masks lie inside the picture's own pixel size.
/// </summary>
public static class Analyzer
{
    public sealed record Blob(byte[] Data, string ContentType, string Name);
    public sealed record PointDto(double X, double Y);
    public sealed record PerioDto(PointDto CementoenamelJunction, PointDto BoneLevel);
    public sealed record AnatomyDto(string Anatomy, List<double[]> Masks);
    public sealed record ConditionDto(int Code, bool ModelPositive, bool UserPositive, bool UserDecision, List<double[]> Masks);
    public sealed record ToothDto(int IsoNumber, List<double[]> ToothMasks, List<ConditionDto> Conditions, List<PerioDto> PerioLandmarks,
        List<AnatomyDto> AnatomyMasks);
    public sealed record ImageDto(string ImageUid, string? ImageUrl, string ReportId, List<ToothDto> Teeth, List<AnatomyDto> Anatomies);

    public sealed class Result
    {
        public required List<FindingDto> Findings;
        public required Dictionary<int, string> Periodontal;
        public required List<(StoredFile File, ImageDto Detections)> Detections;
        public byte[]? Preview;
        public string? PreviewId, PdfId, StlId;
    }

    private static readonly int[] Upper = [18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28];
    private static readonly int[] Lower = [48, 47, 46, 45, 44, 43, 42, 41, 31, 32, 33, 34, 35, 36, 37, 38];

    /// <summary>Keeps an uploaded file; one that decodes as a picture gets its size and PNG.</summary>
    public static StoredFile Store(string name, byte[] data)
    {
        var file = new StoredFile { Uid = Guid.NewGuid().ToString("N"), Name = name, Data = data };
        using var image = Decode(data);
        if (image is null) return file;
        (file.Width, file.Height) = (image.Width, image.Height);
        file.Png = Png(image);
        return file;
    }

    public static Result Analyse(string analysisUid, string type, IReadOnlyList<StoredFile> files, string patient)
    {
        var findings = new List<FindingDto>();
        var perio = new Dictionary<int, string>();
        var detections = new List<(StoredFile, ImageDto)>();
        var images = files.Where(f => f.Png is not null).ToList();
        for (var i = 0; i < images.Count; i++)
        {
            var f = images[i];
            var (teeth, anatomies) = Detect(f.Width, f.Height, $"{patient}|{f.Width}x{f.Height}|{i}|{files.Count}|{f.Data.Length}", perio);
            detections.Add((f, new ImageDto(f.Uid, null, analysisUid, teeth, anatomies)));
            findings.AddRange(Findings(teeth, $"image {i + 1} ({f.Name})"));
        }
        // A study without pictures (CBCT series, STL scans) is judged on its files alone.
        if (images.Count == 0)
            findings.AddRange(Findings(Detect(1000, 500, $"{patient}|{type}|{files.Count}|{files.Sum(f => (long)f.Data.Length)}", perio).Teeth,
                $"{files.Count} file(s)"));

        byte[]? preview = null;
        if (detections.Count > 0)
        {
            // The first picture with its positive conditions outlined.
            var (file, det) = detections[0];
            using var image = Image.Load<Rgba32>(file.Png!);
            var red = new Rgba32(230, 30, 30);
            var t = Math.Max(2, image.Width / 400);
            foreach (var mask in det.Teeth.SelectMany(x => x.Conditions).Where(c => c.ModelPositive).SelectMany(c => c.Masks))
            {
                int x0 = (int)mask.Where((_, k) => k % 2 == 0).Min(), x1 = (int)mask.Where((_, k) => k % 2 == 0).Max();
                int y0 = (int)mask.Where((_, k) => k % 2 == 1).Min(), y1 = (int)mask.Where((_, k) => k % 2 == 1).Max();
                for (var y = y0; y <= y1; y++)
                    for (var x = x0; x <= x1; x++)
                        if (x - x0 < t || x1 - x < t || y - y0 < t || y1 - y < t) image[x, y] = red;
            }
            preview = Png(image);
        }
        return new Result { Findings = findings, Periodontal = perio, Detections = detections, Preview = preview };
    }

    private static IEnumerable<FindingDto> Findings(List<ToothDto> teeth, string where)
        => teeth.SelectMany(t => t.Conditions.Select(c => new FindingDto(t.IsoNumber, c.Code, c.ModelPositive, false, false, "seen on " + where)));

    /// <summary>
    /// One or two rows of teeth (two on a wide, panoramic picture), each with its outline, crown and
    /// root and a periodontal landmark pair; conditions on some crowns, found or not, at least one of each.
    /// </summary>
    private static (List<ToothDto> Teeth, List<AnatomyDto> Anatomies) Detect(int w, int h, string seed, Dictionary<int, string> perio)
    {
        var rnd = new Random(BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(seed))));
        var pano = w > h * 1.6;
        (int[] Iso, double Top, double Bottom)[] rows = pano ? [(Upper, 0.22, 0.5), (Lower, 0.5, 0.78)] : [(rnd.Next(2) == 0 ? Upper : Lower, 0.15, 0.85)];
        var perRow = pano ? 4 + rnd.Next(5) : 2 + rnd.Next(3);
        var start = Math.Clamp(8 - perRow / 2 + rnd.Next(-3, 4), 0, 16 - perRow);
        var teeth = new List<ToothDto>();
        var crowns = new List<(ToothDto Tooth, double X, double Y, double W, double H)>();
        foreach (var (iso, top, bottom) in rows)
        {
            var upper = iso == Upper;
            double y0 = top * h, y1 = bottom * h, mid = (y0 + y1) / 2, slot = w * 0.7 / perRow;
            // The crown faces the other row (the biting plane), the root away from it.
            var (crownTop, crownBottom) = upper ? (mid, y1) : (y0, mid);
            var (rootTop, rootBottom) = upper ? (y0, mid) : (mid, y1);
            for (var i = 0; i < perRow; i++)
            {
                double x0 = w * 0.15 + (i + 0.08) * slot, x1 = x0 + slot * 0.84, tw = x1 - x0, ch = crownBottom - crownTop;
                var bone = 5 + rnd.Next(40);   // bone loss in % of the root
                var level = upper ? mid - (mid - y0) * bone / 100.0 : mid + (y1 - mid) * bone / 100.0;
                var number = iso[start + i];
                perio.TryAdd(number, $"PBL {bone} %");
                var tooth = new ToothDto(number,
                    [[R(x0 + tw * 0.2), R(y0), R(x1 - tw * 0.2), R(y0), R(x1), R(mid), R(x1 - tw * 0.2), R(y1), R(x0 + tw * 0.2), R(y1), R(x0), R(mid)]],
                    [],
                    [new PerioDto(new PointDto(R(x0 + tw / 2), R(mid)), new PointDto(R(x0 + tw / 2), R(level)))],
                    [new AnatomyDto("Crown", [Box(x0, crownTop, x1, crownBottom)]), new AnatomyDto("Root", [Box(x0 + tw * 0.25, rootTop, x1 - tw * 0.25, rootBottom)])]);
                teeth.Add(tooth);
                crowns.Add((tooth, x0, crownTop, tw, ch));
            }
        }
        // Conditions on the crowns: some found, some looked for and not found, at least one of each.
        foreach (var crown in crowns)
            if (rnd.Next(10) is var roll && roll < 7) AddCondition(crown, positive: roll < 4);
        if (!crowns.Any(c => c.Tooth.Conditions.Any(x => x.ModelPositive))) AddCondition(crowns[^1], positive: true);
        if (!crowns.Any(c => c.Tooth.Conditions.Any(x => !x.ModelPositive))) AddCondition(crowns[0], positive: false);
        List<AnatomyDto> anatomies = pano
            ? [new AnatomyDto("Maxilla", [Box(w * 0.1, h * 0.05, w * 0.9, h * 0.5)]), new AnatomyDto("Mandible", [Box(w * 0.1, h * 0.5, w * 0.9, h * 0.95)])]
            : [];
        return (teeth, anatomies);

        void AddCondition((ToothDto Tooth, double X, double Y, double W, double H) c, bool positive)
        {
            double cx = c.X + c.W * (0.1 + rnd.NextDouble() * 0.5), cy = c.Y + c.H * (0.1 + rnd.NextDouble() * 0.5);
            c.Tooth.Conditions.Add(new ConditionDto(1 + rnd.Next(5), positive, false, false, [Box(cx, cy, cx + c.W * 0.3, cy + c.H * 0.3)]));
        }
    }

    private static double R(double v) => Math.Round(v, 1);

    private static double[] Box(double x0, double y0, double x1, double y1) => [R(x0), R(y0), R(x1), R(y0), R(x1), R(y1), R(x0), R(y1)];

    private static byte[] Png(Image image)
    {
        using var ms = new MemoryStream();
        // In colour, whatever the upload was: the preview's outlines are red.
        image.SaveAsPng(ms, new PngEncoder { ColorType = PngColorType.Rgb });
        return ms.ToArray();
    }

    /// <summary>A picture's pixels: raster formats through ImageSharp, DICOM read here; null for anything else (STL, …).</summary>
    private static Image<Rgba32>? Decode(byte[] data)
    {
        try { return data.Length > 132 && Encoding.ASCII.GetString(data, 128, 4) == "DICM" ? DecodeDicom(data) : Image.Load<Rgba32>(data); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// An uncompressed little-endian DICOM picture (the program uploads DICOM uncompressed), 8- or
    /// 16-bit grey stretched over its own range. Nested sequences (icons) are passed over.
    /// </summary>
    private static Image<Rgba32>? DecodeDicom(byte[] d)
    {
        static int U16(byte[] b, int p) => b[p] | b[p + 1] << 8;
        static uint U32(byte[] b, int p) => (uint)(U16(b, p) | U16(b, p + 2) << 16);
        bool explicitVr = true;
        int rows = 0, cols = 0, bits = 16, samples = 1, pixel = -1, depth = 0;
        for (var p = 132; p + 8 <= d.Length;)
        {
            int group = U16(d, p), elem = U16(d, p + 2);
            if (group == 0xFFFE)
            {
                // Item headers are walked into; a sequence delimiter closes a sequence.
                if (elem == 0xE0DD) depth--;
                p += 8;
                continue;
            }
            var ex = group == 2 || explicitVr;
            var vr = ex ? Encoding.ASCII.GetString(d, p + 4, 2) : "";
            var longForm = vr is "OB" or "OW" or "OF" or "OD" or "OL" or "OV" or "SQ" or "UT" or "UN" or "UC" or "UR" or "SV" or "UV";
            var head = ex && longForm ? 12 : 8;
            var len = !ex ? U32(d, p + 4) : longForm ? U32(d, p + 8) : (uint)U16(d, p + 6);
            var v = p + head;
            if (len == 0xFFFFFFFF)
            {
                if (group == 0x7FE0) return null;   // encapsulated, i.e. compressed, pixel data
                depth++;
                p = v;
                continue;
            }
            if (group == 0x0002 && elem == 0x0010)
                explicitVr = Encoding.ASCII.GetString(d, v, (int)len).TrimEnd('\0', ' ') != "1.2.840.10008.1.2";
            else if (depth == 0 && group == 0x0028)
            {
                if (elem == 0x0002) samples = U16(d, v);
                else if (elem == 0x0010) rows = U16(d, v);
                else if (elem == 0x0011) cols = U16(d, v);
                else if (elem == 0x0100) bits = U16(d, v);
            }
            else if (depth == 0 && group == 0x7FE0 && elem == 0x0010)
            {
                pixel = v;
                break;
            }
            p = v + (int)len;
        }
        if (pixel < 0 || rows == 0 || cols == 0 || samples != 1 || bits is not (8 or 16) || pixel + (long)rows * cols * (bits / 8) > d.Length)
            return null;
        var gray = new byte[rows * cols];
        if (bits == 8) Array.Copy(d, pixel, gray, 0, gray.Length);
        else
        {
            int min = int.MaxValue, max = int.MinValue;
            for (var i = 0; i < gray.Length; i++) { var s = U16(d, pixel + 2 * i); min = Math.Min(min, s); max = Math.Max(max, s); }
            for (var i = 0; i < gray.Length; i++) gray[i] = (byte)((U16(d, pixel + 2 * i) - min) * 255 / Math.Max(1, max - min));
        }
        using var l8 = Image.LoadPixelData<L8>(gray, cols, rows);
        return l8.CloneAs<Rgba32>();
    }

    /// <summary>A one-page PDF with the given lines (Helvetica; letters outside ASCII lose their accents).</summary>
    public static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
        foreach (var line in lines)
        {
            var plain = new string(line.Normalize(NormalizationForm.FormD)
                .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                .Select(c => c < 128 ? c : '?').ToArray());
            text.Append('(').Append(plain.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        }
        text.Append("ET");
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    public static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in entries)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        return ms.ToArray();
    }
}
