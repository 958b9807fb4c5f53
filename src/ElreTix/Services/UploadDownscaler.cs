using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO.Buffer;
using Microsoft.Extensions.Logging;

namespace ElreTix.Services;

/// <summary>
/// Downscales a local image for UPLOAD only. A source LARGER than the ceiling is uploaded as a
/// smaller copy, so the server does not have to process an oversized image.
///
/// The source file itself is never touched. Files at or below the ceiling give null (no temp
/// file, nothing added to the upload dir). A downscaled copy goes to a temp folder. Copies older
/// than a day are removed the next time a copy is written.
/// </summary>
public sealed class UploadDownscaler
{
    private readonly ITranscoderManager _transcoders;
    private readonly ILogger<UploadDownscaler> _log;

    public UploadDownscaler(ITranscoderManager transcoders, ILogger<UploadDownscaler> log)
    {
        _transcoders = transcoders;
        _log = log;
    }

    /// <summary>
    /// Returns a temp copy whose long edge ≤ <paramref name="maxLongEdge"/>, or null when the
    /// original should be uploaded (dimensions within the ceiling, an unsupported image, or a
    /// failed resize). A returned file IS the file to upload — never the original.
    /// </summary>
    public FileInfo? TryDownscale(FileInfo file, int maxLongEdge, DicomService dicom)
    {
        // A ceiling of zero or less turns downscaling off.
        if (maxLongEdge <= 0)
            return null;
        try
        {
            return dicom.IsDicomFile(file.FullName)
                ? DownscaleDicom(file, maxLongEdge)
                : DownscaleRaster(file, maxLongEdge);
        }
        catch (Exception ex)
        {
            // A failed resize must not block the upload — the original goes up.
            _log.LogWarning(ex, "{File}: downscaling for upload failed — uploading the original; the AI overlay of a re-pull may not fit.", file.Name);
            // Any exception, including a corrupt DICOM, means the original is uploaded.
            return null;
        }
    }

    /// <summary>
    /// Scales both edges by max / long edge, then forces the long edge to exactly max so rounding
    /// can't overshoot. Example: 3000×2000 with max 1500 gives f = 0.5, so 1500×1000. Each edge is
    /// at least 1, so a very thin image never gets a zero edge.
    /// </summary>
    private static (int W, int H) Target(int w, int h, int max)
    {
        double f = (double)max / Math.Max(w, h);
        int nw = (int)Math.Round(w * f), nh = (int)Math.Round(h * f);
        // snap the long edge to EXACTLY max
        if (w >= h) nw = max; else nh = max;
        return (Math.Max(1, nw), Math.Max(1, nh));
    }

    // ---------------------------------------------------------------------
    // DICOM — box-average resample of the decoded grayscale frame
    // ---------------------------------------------------------------------

    private FileInfo? DownscaleDicom(FileInfo file, int max)
    {
        var dicomFile = DicomFile.Open(file.FullName);
        var ds = dicomFile.Dataset;
        if (!ds.Contains(DicomTag.PixelData))
            return null;

        ushort W = ds.GetSingleValueOrDefault(DicomTag.Columns, (ushort)0);
        ushort H = ds.GetSingleValueOrDefault(DicomTag.Rows, (ushort)0);
        // A zero edge means missing Rows/Columns, and an image within the ceiling is uploaded
        // unchanged.
        if (W == 0 || H == 0 || Math.Max(W, H) <= max)
            return null;

        // Only one grayscale frame with 8 or 16 BitsAllocated is resampled.
        // Multiframe / colour / other bit depths are uploaded as-is.
        int frames = ds.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);
        ushort spp = ds.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, (ushort)1);
        ushort bitsAllocated = ds.GetSingleValueOrDefault(DicomTag.BitsAllocated, (ushort)16);
        if (frames != 1 || spp != 1 || (bitsAllocated != 8 && bitsAllocated != 16))
        {
            _log.LogInformation(
                "{File}: {W}×{H} exceeds MaxUploadPixels2D={Max} but is not a plain single-frame grayscale image (frames {Frames}, samples {Spp}, bits {Bits}) — uploaded as it is.",
                file.Name, W, H, max, frames, spp, bitsAllocated);
            return null;
        }

        // Decode to uncompressed first.
        var ts = ds.InternalTransferSyntax;
        var target = DicomTransferSyntax.ExplicitVRLittleEndian;
        if (ts.IsEncapsulated)
        {
            // Without a codec the frame cannot be decoded, so the original goes up instead of
            // failing.
            if (!_transcoders.CanTranscode(ts, target))
            {
                _log.LogWarning("{File}: {Ts} cannot be decoded here — uploaded at full size; the AI overlay of a re-pull may not fit.", file.Name, ts.UID.Name);
                return null;
            }
            dicomFile = new DicomTranscoder(ts, target).Transcode(dicomFile);
            ds = dicomFile.Dataset;
        }
        else if (ts != target && ts != DicomTransferSyntax.ImplicitVRLittleEndian)
        {
            dicomFile = new DicomTranscoder(ts, target).Transcode(dicomFile);
            ds = dicomFile.Dataset;
        }

        var pixels = DicomPixelData.Create(ds, false);
        var frameData = pixels.GetFrame(0).Data;

        // PixelRepresentation 1 means two's-complement samples, and 0 or absent means unsigned.
        bool signed = ds.GetSingleValueOrDefault(DicomTag.PixelRepresentation, (ushort)0) == 1;
        var (nw, nh) = Target(W, H, max);
        byte[] pix = bitsAllocated == 8
            ? Resample8(frameData, W, H, nw, nh)
            : Resample16(frameData, W, H, nw, nh, signed);

        // --- write the resized grayscale frame back -------------------------
        ds.AddOrUpdate(DicomTag.Columns, (ushort)nw);
        // Rows and Columns must match the new frame before the pixel data element is rebuilt.
        ds.AddOrUpdate(DicomTag.Rows, (ushort)nh);
        // Start a new pixel data element so only the resized frame is stored.
        DicomPixelData.Create(ds, true).AddFrame(new MemoryByteBuffer(pix));

        // --- keep physical extents right ----------------------------------
        // PixelSpacing, ImagerPixelSpacing and NominalScannedPixelSpacing when present; the
        // pair is per-dimension (row spacing scales with the height factor, column with the
        // width).
        double fh = (double)H / nh, fw = (double)W / nw;
        foreach (var tag in new[] { DicomTag.PixelSpacing, DicomTag.ImagerPixelSpacing, DicomTag.NominalScannedPixelSpacing })
        {
            if (!ds.Contains(tag)) continue;
            var v = ds.GetValues<double>(tag);
            // DICOM stores the pair as row spacing first, then column spacing, so [0] takes the
            // height factor.
            if (v.Length == 2) ds.AddOrUpdate(tag, v[0] * fh, v[1] * fw);
            else if (v.Length == 1) ds.AddOrUpdate(tag, v[0] * fw); // scalar form
        }
        // An anisotropic PixelAspectRatio would make a viewer re-stretch the downscaled image —
        // remove it when present.
        if (ds.Contains(DicomTag.PixelAspectRatio))
            ds.Remove(DicomTag.PixelAspectRatio);

        Directory.CreateDirectory(TempRoot);
        // Cleanup runs only when a copy is about to be written, so the folder exists by then.
        CleanupOldTemps();
        // A GUID name keeps concurrent uploads from overwriting each other's copies.
        string output = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.dcm");
        dicomFile.Save(output);

        _log.LogInformation(
            "{File}: {W}×{H} downscaled to {NW}×{NH} for upload (MaxUploadPixels2D={Max}); PixelSpacing adjusted.",
            file.Name, W, H, nw, nh, max);
        return new FileInfo(output);
    }

    // ---------------------------------------------------------------------
    // Raster (PNG / JPEG): decode-and-encode through the shared RasterCodec
    // ---------------------------------------------------------------------

    private FileInfo? DownscaleRaster(FileInfo file, int max)
    {
        // Cheap header probe first — a small image must decode no pixel data here.
        // Full decode only when the header could not be read or resizing is due.
        var header = RasterCodec.Identify(file.FullName);
        // A null header falls through to a full decode rather than being treated as small.
        if (header is { } size && Math.Max(size.Item1, size.Item2) <= max)
            return null;
        var src = RasterCodec.Decode(file.FullName);
        // Checked again after decoding, because the header could be missing or differ from the
        // decoded size.
        if (Math.Max(src.Width, src.Height) <= max)
            return null;

        var (nw, nh) = Target(src.Width, src.Height, max);
        var scaled = RasterCodec.Downscale(src, nw, nh);

        Directory.CreateDirectory(TempRoot);
        CleanupOldTemps();
        // Always written as PNG, whatever the source format was.
        string output = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.png");
        RasterCodec.SavePng(scaled, output);
        _log.LogInformation(
            "{File}: raster {W}×{H} downscaled to {NW}×{NH} for upload (MaxUploadPixels2D={Max}).",
            file.Name, src.Width, src.Height, nw, nh, max);
        return new FileInfo(output);
    }

    // ---------------------------------------------------------------------
    // Area-weighted (box-average) resample. Grayscale only; output keeps the
    // source bit depth.
    // ---------------------------------------------------------------------

    private static byte[] Resample8(byte[] src, int w, int h, int nw, int nh)
    {
        var dst = new byte[nw * nh];
        for (int oy = 0; oy < nh; oy++)
        {
            var (y0, y1) = Span(oy, nh, h);
            for (int ox = 0; ox < nw; ox++)
            {
                var (x0, x1) = Span(ox, nw, w);
                long acc = 0;
                int n = 0;
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++)
                    {
                        acc += src[yy * w + xx];
                        n++;
                    }
                // Adding n/2 before dividing rounds to nearest instead of truncating, and the sum
                // never exceeds 255·n, so the byte cast can't overflow.
                dst[oy * nw + ox] = (byte)((acc + n / 2) / n);
            }
        }
        return dst;
    }

    private static byte[] Resample16(byte[] src, int w, int h, int nw, int nh, bool signed)
    {
        var dst = new byte[nw * nh * 2];
        for (int oy = 0; oy < nh; oy++)
        {
            var (y0, y1) = Span(oy, nh, h);
            for (int ox = 0; ox < nw; ox++)
            {
                var (x0, x1) = Span(ox, nw, w);
                long acc = 0;
                int n = 0;
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++)
                    {
                        int p = (yy * w + xx) * 2;
                        // Reads the frame as little-endian 16-bit, which holds because it was
                        // decoded to a little-endian syntax above.
                        ushort u = (ushort)(src[p] | (src[p + 1] << 8));
                        // Signed samples must be summed as short, or negative values wrap to about
                        // 65k and the average is wrong.
                        acc += signed ? (short)u : u;
                        n++;
                    }
                // round half away from zero (integer division truncates toward zero)
                long v = (acc + (acc >= 0 ? n / 2 : -(n / 2))) / n;
                // Casting back through short keeps the two's-complement bit pattern of a negative
                // average.
                ushort o = signed ? (ushort)(short)v : (ushort)v;
                int d = (oy * nw + ox) * 2;
                dst[d] = (byte)(o & 0xFF);
                dst[d + 1] = (byte)(o >> 8);
            }
        }
        return dst;
    }

    /// <summary>The source index range covered by output cell <paramref name="i"/> (at least one
    /// source pixel).</summary>
    private static (int Start, int End) Span(int i, int n, int len)
    {
        // Floor of the start and ceiling of the end let neighbouring cells share a boundary pixel
        // when len/n is not an integer. Example: len 5, n 2 gives cell 0 = [0,3) and cell 1 =
        // [2,5).
        int start = (int)Math.Floor((double)i * len / n);
        int end = (int)Math.Ceiling((double)(i + 1) * len / n);
        // Makes sure every cell averages at least one pixel, so n in the resamplers is never zero.
        if (end <= start) end = start + 1;
        if (end > len) end = len;
        return (start, end);
    }

    // ---------------------------------------------------------------------
    // Temp management
    // ---------------------------------------------------------------------

    private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "ElreTix-for-Drarotec", "downscaled");

    private static void CleanupOldTemps()
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-1);
            // Files that are still fresh, possibly ones just returned for an upload in progress,
            // are kept by the one-day cutoff.
            foreach (var f in new DirectoryInfo(TempRoot).EnumerateFiles())
                if (f.LastWriteTimeUtc < cutoff)
                    f.Delete();
        }
        catch { /* housekeeping only */ }
    }
}
