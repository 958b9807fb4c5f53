using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Microsoft.Extensions.Options;
using ElreTix.Configuration;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Makes an image file uploadable: returns a normalized copy (grayscale JPEG or uncompressed DICOM),
/// or null when the file is already fine or can't be handled here.
/// <list type="bullet">
/// <item>Raster files (4-component JPEG, TIFF, PNG deeper than 8 bit) are decoded and re-saved as a
/// standard grayscale JPEG.</item>
/// <item>Compressed DICOM is decoded with fo-dicom: an embedded 4-component JPEG becomes a grayscale
/// JPEG, otherwise the file is decompressed to Explicit VR Little Endian (when enabled) or, for a
/// single-frame non-CT capture, rendered to a grayscale JPEG.</item>
/// </list>
/// Anything that cannot be normalized still uploads unmodified.
/// </summary>
public sealed partial class ImageNormalizerService
{
    // Temp space for normalized files; CleanupOldTemps removes entries older than a day.
    private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "ElreTix-for-Drarotec", "normalized");

    private readonly ILogger<ImageNormalizerService> _log;
    private readonly bool _decompressDicom;
    private readonly ITranscoderManager _transcoders;

    public ImageNormalizerService(ILogger<ImageNormalizerService> log, IOptions<AppSettings> opt, ITranscoderManager transcoders)
    {
        _log = log;
        // This is read once at construction, so a change to the setting takes effect only for new
        // service instances.
        _decompressDicom = opt.Value.Drarotec.DecompressDicom;
        _transcoders = transcoders;
    }

    private enum RasterKind { None, Jpeg, Png, Tiff, Bmp }

    /// <summary>What kind of raster file this is, judged by its magic bytes (not its extension).</summary>
    private static RasterKind Sniff(string path)
    {
        try
        {
            Span<byte> h = stackalloc byte[8];
            using var fs = File.OpenRead(path);
            // Files shorter than 8 bytes are never treated as raster, even if their first bytes
            // match a signature.
            if (fs.Read(h) < 8) return RasterKind.None;
            if (h[0] == 0xFF && h[1] == 0xD8) return RasterKind.Jpeg;                    // JPEG
            if (h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47) return RasterKind.Png; // PNG
            if (h[0] == 0x49 && h[1] == 0x49 && h[2] == 0x2A && h[3] == 0x00                          // II*\0
                || h[0] == 0x4D && h[1] == 0x4D && h[2] == 0x00 && h[3] == 0x2A)                      // MM\0*
                return RasterKind.Tiff;
            if (h[0] == 0x42 && h[1] == 0x4D) return RasterKind.Bmp;                     // BM
            return RasterKind.None;
        }
        catch { return RasterKind.None; }
    }

    /// <summary>True for a raster image (JPEG/PNG/TIFF/BMP) judged by content, not extension.</summary>
    public static bool IsRasterByMagic(string path) => Sniff(path) != RasterKind.None;

    /// <summary>
    /// The extension a scanner-discovered file should be uploaded under, judged by content, falling
    /// back to the file's own extension (lower-cased).
    /// </summary>
    public static string DetectUploadExtension(string path, string fallbackExtension)
    {
        // DICOM takes precedence over the raster magic checks, the same order TryNormalize uses.
        if (IsDicomMagic(path)) return ".dcm";
        return Sniff(path) switch
        {
            RasterKind.Jpeg => ".jpg",
            RasterKind.Png => ".png",
            RasterKind.Tiff => ".tif",
            RasterKind.Bmp => ".bmp",
            _ => string.IsNullOrWhiteSpace(fallbackExtension) ? "" : fallbackExtension.ToLowerInvariant()
        };
    }

    /// <summary>
    /// Bits per channel of a PNG, read from the IHDR chunk (offset 24; magic 8 + chunk length 4 +
    /// "IHDR" 4 + width 4 + height 4 = 24). 8 if the header can't be read.
    /// </summary>
    private static int PngBitDepth(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            fs.Seek(24, SeekOrigin.Begin);
            var depth = fs.ReadByte();
            // ReadByte returns −1 past the end of the file. That case, and a zero byte, both fall
            // back to 8, which means "not deep".
            return depth > 0 ? depth : 8;
        }
        catch { return 8; }
    }

    /// <summary>
    /// Returns a normalized copy suitable for Drarotec upload, or null if the file should be uploaded as-is.
    /// </summary>
    public FileInfo? TryNormalize(FileInfo file)
    {
        try
        {
            // The DICOM check runs before the raster sniff, so a DICOM file never reaches the
            // raster branches.
            if (IsDicomMagic(file.FullName)) return TryNormalizeDicom(file);

            var kind = Sniff(file.FullName);
            RasterBuffer? buffer = null; string? reason = null;
            switch (kind)
            {
                case RasterKind.Jpeg:
                    // 4-component (CMYK-style) JPEGs.
                    if (JpegComponentCount(file.FullName) == 4)
                    { buffer = DecodeToGray(file.FullName); reason = "4-component JPEG (Romexis 2D capture)"; }
                    break;
                case RasterKind.Tiff:
                    // Every TIFF goes through the deep decoder.
                    buffer = DecodeDeepToGray(file.FullName); reason = "TIFF (bit depth / photometric normalized)"; break;
                case RasterKind.Png:
                    // PNGs deeper than 8 bit get a windowed 16->8 conversion.
                    if (PngBitDepth(file.FullName) > 8)
                    { buffer = DecodeDeepToGray(file.FullName); reason = $"{PngBitDepth(file.FullName)}-bit PNG"; }
                    break;
            }
            // `reason` is set only when a conversion was attempted. A set reason with a null
            // buffer means decoding failed.
            if (reason == null) return null;   // nothing to normalize
            if (buffer == null)
            {
                _log.LogWarning("{File}: could not be normalized ({Kind}) — uploading the original as-is.", file.Name, kind);
                return null;
            }
            // The folder is created before each write, so the code does not depend on it having
            // survived cleanup.
            Directory.CreateDirectory(TempRoot);
            // Cleanup runs before the new file is written. Output from this call is therefore
            // never older than the cutoff.
            CleanupOldTemps();
            // GUID names keep concurrent normalizations from overwriting one another's output.
            var outPath = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.jpg");
            RasterCodec.SaveJpeg(buffer, outPath, 95);
            _log.LogInformation("{File}: normalized for upload — {Reason} -> standard grayscale JPEG.", file.Name, reason);
            return new FileInfo(outPath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Normalization of {File} failed — uploading the original as-is.", file.Name);
            return null;
        }
    }

    /// <summary>
    /// Normalizes a DICOM. Native (uncompressed) DICOM is left untouched. A single-frame non-CT
    /// JPEG Baseline / Extended (1.2.840.10008.1.2.4.50 / 4.51) file is first handed to
    /// <see cref="TryNormalizeEmbeddedJpeg"/>. Otherwise, when enabled, the file is decompressed to
    /// Explicit VR Little Endian; CT and multi-frame files that can't be decompressed upload as-is,
    /// and the remaining 2D captures are rendered to a grayscale JPEG.
    /// </summary>
    private FileInfo? TryNormalizeDicom(FileInfo file)
    {
        try
        {
            var dicom     = DicomFile.Open(file.FullName, FileReadOption.SkipLargeTags);
            var ds        = dicom.Dataset;
            // The file meta transfer syntax is preferred. The dataset's internal syntax is used
            // when no meta info is present.
            var ts        = dicom.FileMetaInfo?.TransferSyntax ?? ds.InternalTransferSyntax;
            var isEncaps  = ts != null && ts.IsEncapsulated;
            if (!isEncaps) return null;   // native DICOM → render + JPEG-recompress is a lossy downgrade; upload as-is.

            var isCt   = ds.GetSingleValueOrDefault(DicomTag.Modality, "").Equals("CT",
                         StringComparison.OrdinalIgnoreCase);
            // A missing NumberOfFrames counts as 1, so such a file is treated as single-frame.
            var isMultiFrame = ds.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1) != 1;

            // Baseline (.50) / Extended (.51) JPEG DICOM → try the embedded JPEG first.
            var isJpegBaselineExtended = !isCt && !isMultiFrame && ts != null && (
                ts.UID.UID == DicomTransferSyntax.JPEGProcess1.UID.UID ||
                ts.UID.UID == DicomTransferSyntax.JPEGProcess2_4.UID.UID);
            if (isJpegBaselineExtended)
            {
                // The embedded JPEG is tried before decompression. A 4-component capture therefore
                // becomes a grayscale JPEG even when decompression is enabled, and any other
                // baseline/extended file returns the original without being decompressed.
                var (outFile, shouldSkip) = TryNormalizeEmbeddedJpeg(file);
                if (outFile != null) return outFile;
                // shouldSkip = true → the embedded JPEG is not 4-component — leave the original untouched.
                if (shouldSkip) return null;
            }

            if (_decompressDicom)
            {
                // `ts` cannot be null here because `isEncaps` is true only when `ts` is non-null.
                // The same holds for the later `ts!` uses.
                var decompressed = TryDecompressDicom(file, ts!);
                if (decompressed != null) return decompressed;
            }

            // This is reached only when decompression is disabled or it returned null.
            if (isCt || isMultiFrame)
            {
                _log.LogWarning("{File}: compressed {Kind} DICOM ({Ts}) could not be decompressed — uploading it as-is (Drarotec may reject it).",
                    file.Name, isCt ? "CT/CBCT" : "multi-frame", ts!.UID.Name);
                return null;
            }

            // Only single-frame, non-CT compressed files get this far.
            return TryNormalizeByRendering(file, ts!);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "DICOM normalization check failed for {File}; uploading the file as-is.", file.Name);
            return null;
        }
    }

    /// <summary>
    /// Decodes the DICOM with fo-dicom and re-saves it as Explicit VR Little Endian in the temp folder.
    /// Returns null when no codec is registered for the source syntax or the transcode fails.
    /// </summary>
    private FileInfo? TryDecompressDicom(FileInfo file, DicomTransferSyntax ts)
    {
        var target = DicomTransferSyntax.ExplicitVRLittleEndian;
        try
        {
            var src = DicomFile.Open(file.FullName);
            var srcTs = src.Dataset.InternalTransferSyntax;
            // The check uses the dataset's internal syntax, the one the transcoder will actually
            // decode from.
            if (!_transcoders.CanTranscode(srcTs, target))
            {
                // Name the syntax and the codecs actually available, so the log shows whether a codec is missing.
                _log.LogWarning("{File}: no codec registered for {Ts} — cannot decompress. Codecs currently available: {Syntaxes}.",
                    file.Name, ts.UID.Name, ResilientTranscoderManager.RegisteredSyntaxes);
                return null;
            }
            // The transcode uses the syntax read from the freshly opened dataset. The `ts`
            // argument is only used for log text.
            var transcoded = new DicomTranscoder(srcTs, target).Transcode(src);
            Directory.CreateDirectory(TempRoot);
            CleanupOldTemps();
            var outPath = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.dcm");
            transcoded.Save(outPath);
            _log.LogInformation("{File}: decompressed for upload — {Ts} -> Explicit VR Little Endian.",
                file.Name, ts.UID.Name);
            return new FileInfo(outPath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "{File}: decompression of {Ts} failed.", file.Name, ts.UID.Name);
            return null;
        }
    }

    /// <summary>
    /// Extracts the first frame of the DICOM's encapsulated pixel data as a JPEG. A <b>4-component</b>
    /// JPEG is decoded and re-saved as a standard grayscale JPEG.
    /// <para>
    /// <b>Return contract</b>: <c>(outFile, shouldSkip)</c>.
    /// <c>(outFile, false)</c> → normalized grayscale JPEG.
    /// <c>(null, false)</c>   → the frame is not a JPEG or could not be decoded; the caller falls back.
    /// <c>(null, true)</c>    → the embedded JPEG is not 4-component; the caller uploads the original unchanged.
    /// </para>
    /// </summary>
    private (FileInfo? outFile, bool shouldSkip) TryNormalizeEmbeddedJpeg(FileInfo file)
    {
        var dicom = DicomFile.Open(file.FullName);
        // Only frame 0 is read. The caller routes multi-frame files elsewhere before calling this.
        var data  = DicomPixelData.Create(dicom.Dataset).GetFrame(0).Data;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return (null, false);   // unexpected container — leave to the fallback.

        Directory.CreateDirectory(TempRoot);
        CleanupOldTemps();
        var input  = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.jpg");
        // The frame is written to disk because JpegComponentCount and DecodeToGray take a path,
        // not bytes.
        File.WriteAllBytes(input, data);

        try
        {
            // Every return after this point goes through the finally block, so the extracted input
            // file is always deleted.
            var comps = JpegComponentCount(input);
            if (comps != 4)
            {
                // Not a 4-component JPEG: the original file is uploaded unchanged.
                return (null, true);
            }
            var gray = DecodeToGray(input);
            if (gray == null) return (null, false);
            var output = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.jpg");
            RasterCodec.SaveJpeg(gray, output, 95);
            _log.LogInformation("{File}: normalized for upload — DICOM-wrapped 4-component JPEG (Planmeca 2D) -> standard grayscale JPEG.", file.Name);
            return (new FileInfo(output), false);
        }
        finally
        {
            // Remove the extracted input JPEG; the output (if any) stays for the caller.
            try { File.Delete(input); } catch { }
        }
    }

    /// <summary>
    /// Renders a compressed 2D DICOM (DICOM windowing applied) and saves the result as a standard
    /// grayscale JPEG. Returns null when the pixel data can't be decoded.
    /// </summary>
    private FileInfo? TryNormalizeByRendering(FileInfo file, DicomTransferSyntax ts)
    {
        try
        {
            var buf = DicomService.RenderDicom(file.FullName);   // BGRA32, DICOM windowing applied
            int w = buf.Width, h = buf.Height;
            var bgra = buf.Pixels;
            // One byte per pixel: the BGRA buffer holds 4·w·h bytes, and gray[i] reads pixel i's
            // bytes at i*4.
            var gray = new byte[w * h];
            for (int i = 0; i < gray.Length; i++)
                gray[i] = (byte)((299 * bgra[i * 4 + 2] + 587 * bgra[i * 4 + 1] + 114 * bgra[i * 4]) / 1000);
            Directory.CreateDirectory(TempRoot);
            CleanupOldTemps();
            var output = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.jpg");
            RasterCodec.SaveJpeg(new RasterBuffer(w, h, RasterLayout.Gray8, gray), output, 95);
            _log.LogInformation("{File}: normalized for upload — compressed 2D DICOM ({Ts}) -> rendered grayscale JPEG.",
                file.Name, ts.UID.Name);
            return new FileInfo(output);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "{File}: compressed 2D DICOM ({Ts}) could not be decoded for normalization — uploading the DICOM as-is (Drarotec may reject it).",
                file.Name, ts.UID.Name);
            return null;
        }
    }

    /// <summary>
    /// Deep raster (multi-strip TIFF, 16-bit PNG/TIFF) → Gray8 through <see cref="RasterCodec"/>'s
    /// windowed 16→8 stretch (0.5 % / 99.5 %).
    /// </summary>
    private RasterBuffer? DecodeDeepToGray(string path)
    {
        try
        {
            var deep = RasterCodec.Decode(path);
            var g16 = RasterCodec.ToGray16(deep);
            // The 0.5 % and 99.5 % percentiles set the black and white points, so isolated extreme
            // pixels do not compress the usable range.
            return RasterCodec.StretchToGray8(g16, 0.005, 0.995);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Deep decode failed for {Path}.", path);
            return null;
        }
    }

    /// <summary>
    /// Best-effort grayscale: the decoded pixels (RasterCodec, and GDI+ as a fallback) are separated
    /// into their R/G/B planes and the grayscale is reconstructed from the per-channel statistics
    /// (see <see cref="ReconstructGray"/>).
    /// </summary>
    private RasterBuffer? DecodeToGray(string path)
    {
        try
        {
            var bgra = RasterCodec.ToBgra32(RasterCodec.Decode(path));
            var (r, g, b) = ExtractChannels(bgra);
            var gray = ReconstructGray(r, g, b, bgra.Width, bgra.Height);
            if (gray != null) return gray;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "WIC could not decode {Path}; trying GDI+.", path);
        }

        // Fallback: GDI+ via System.Drawing (Windows only), read as BGR24.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var bmp = new Bitmap(path);
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Requesting Format24bppRgb makes GDI+ convert whatever the source format is. That
            // gives a fixed 3 bytes per pixel in B, G, R order.
            var dataBmp = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                int w = bmp.Width, h = bmp.Height;
                // Rows are padded to the stride, which can exceed 3·w. This is why each row starts
                // at y*stride rather than y*w*3.
                int stride = Math.Abs(dataBmp.Stride);
                var raw = new byte[stride * h];
                System.Runtime.InteropServices.Marshal.Copy(dataBmp.Scan0, raw, 0, raw.Length);
                var r = new byte[w * h];
                var g = new byte[w * h];
                var b = new byte[w * h];
                for (int y = 0; y < h; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        int idx = row + x * 3;
                        int oi = y * w + x;
                        b[oi] = raw[idx];      // BGR
                        g[oi] = raw[idx + 1];
                        r[oi] = raw[idx + 2];
                    }
                }
                return ReconstructGray(r, g, b, w, h);
            }
            finally { bmp.UnlockBits(dataBmp); }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "GDI+ could not decode {Path} either.", path);
            return null;
        }
    }

    /// <summary>Splits a 32 bpp BGRA buffer into three separate channel planes (one per RGB).</summary>
    private static (byte[] r, byte[] g, byte[] b) ExtractChannels(RasterBuffer bgra)
    {
        // Pixels are read as 4 bytes each with no row padding, so the buffer is assumed to be
        // tightly packed BGRA.
        int n = bgra.Width * bgra.Height;
        var r = new byte[n]; var g = new byte[n]; var b = new byte[n];
        var p = bgra.Pixels;
        for (int i = 0; i < n; i++)
        {
            b[i] = p[i * 4];
            g[i] = p[i * 4 + 1];
            r[i] = p[i * 4 + 2];
        }
        return (r, g, b);
    }

    /// <summary>
    /// Reconstructs a grayscale buffer from three colour-channel planes. Returns null when every
    /// channel is flat or the result has too little range. Channels with similar texture are
    /// combined with a luminosity blend; otherwise the most textured channel is taken. A picture
    /// brighter at the border than in the center is inverted.
    /// </summary>
    private static RasterBuffer? ReconstructGray(byte[] r, byte[] g, byte[] b, int w, int h)
    {
        var stats = new[] { Stats(r), Stats(g), Stats(b) };
        var datas = new[] { r, g, b };
        double maxStd = stats.Max(s => s.std);
        if (maxStd < 1) return null;                     // every channel flat

        byte[]? source;
        // Within ~30 % of one another → a grayscale / near-grayscale photo: combine (luminosity blend).
        if (stats.Min(s => s.std) > 0.7 * maxStd)
        {
            source = new byte[r.Length];
            for (int i = 0; i < source.Length; i++)
                source[i] = (byte)((299 * r[i] + 587 * g[i] + 114 * b[i]) / 1000);
        }
        else
        {
            // Pick the most textured channel.
            var idx = Array.IndexOf(stats, stats.First(s => s.std == maxStd));
            source = datas[idx];
        }

        // Brighter border than center → invert.
        if (BorderMean(source, w, h) > CenterMean(source, w, h))
            for (int i = 0; i < source.Length; i++) source[i] = (byte)(255 - source[i]);

        // Sampled histogram; 1 % / 99 % percentiles measure the usable range.
        var hist = new long[256];
        // Only every 7th pixel is counted, the same stride Stats uses. A 1000×800 image gives
        // 114,286 samples.
        for (int i = 0; i < source.Length; i += 7) hist[source[i]]++;
        long tot = 0; for (int i = 0; i < 256; i++) tot += hist[i];
        int lo = 0, hi = 255;
        // The threshold `tot / 100` is integer division. With fewer than 100 samples it is 0, so
        // lo stays at bin 0 and hi at bin 255.
        long cum = 0; for (int i = 0; i < 256; i++) { cum += hist[i]; if (cum >= tot / 100) { lo = i; break; } }
        cum = 0; for (int i = 255; i >= 0; i--) { cum += hist[i]; if (cum >= tot / 100) { hi = i; break; } }
        // A spread under 10 means the middle 98 % of sampled pixels span fewer than 10 gray
        // levels. Such an image is rejected rather than saved.
        if (hi - lo < 10) return null;   // too flat
        return new RasterBuffer(w, h, RasterLayout.Gray8, source);
    }

    private static (double mean, double std) Stats(byte[] c)
    {
        double s = 0, ss = 0; int n = 0;
        // The variance is computed as E[x²] − mean². It is clamped at 0 because floating-point
        // rounding can leave it slightly negative for a flat channel.
        for (int i = 0; i < c.Length; i += 7) { s += c[i]; ss += (double)c[i] * c[i]; n++; }
        double m = s / n;
        return (m, Math.Sqrt(Math.Max(0, ss / n - m * m)));
    }
    private static double BorderMean(byte[] c, int w, int h)
    {
        // The band is 1/25 of the shorter side and at least 2 px wide. For 1000×800 that is 800/25
        // = 32 px; for a 40×30 image it is 2 px.
        int b = Math.Max(2, Math.Min(w, h) / 25);
        double s = 0; long n = 0;
        // Rows inside the top and bottom bands are all border, so they are sampled every third
        // pixel. Every other row walks each x but adds only the left and right bands.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x += y < b || y >= h - b ? 3 : 1)
            if (y < b || y >= h - b || x < b || x >= w - b) { s += c[y * w + x]; n++; }
        // An image with no border samples yields 0.
        return n > 0 ? s / n : 0;
    }
    private static double CenterMean(byte[] c, int w, int h)
    {
        double s = 0; long n = 0;
        // The center is the middle half of each dimension, sampled every third pixel both ways.
        // The result is compared against BorderMean to decide on inversion.
        for (int y = h / 4; y < 3 * h / 4; y += 3) for (int x = w / 4; x < 3 * w / 4; x += 3) { s += c[y * w + x]; n++; }
        return n > 0 ? s / n : 0;
    }

    /// <summary>
    /// Best-effort removal of temp files older than 24 hours.
    /// </summary>
    private static void CleanupOldTemps()
    {
        try
        {
            // The cutoff is 24 hours on last-write time in UTC. Files returned earlier in the day
            // remain available for upload.
            var cutoff = DateTime.UtcNow.AddDays(-1);
            // Only files directly in TempRoot are examined. Any file that cannot be deleted is
            // skipped and retried on a later call.
            foreach (var f in Directory.EnumerateFiles(TempRoot))
                if (File.GetLastWriteTimeUtc(f) < cutoff) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
}
