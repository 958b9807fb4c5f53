using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace ElreTix.Services;

/// <summary>
/// Raster decoding, conversion and encoding on SixLabors.ImageSharp (managed, so the same on
/// every platform). Gray16 samples are little-endian.
/// </summary>
public static class RasterCodec
{
    /// <summary>
    /// Decodes a PNG, JPEG, TIFF or BMP. Grayscale stays grayscale (Gray16 when it has more than
    /// 8 bits of content, else Gray8); colour becomes Bgra32.
    /// </summary>
    public static RasterBuffer Decode(string path)
    {
        using var image = Image.Load<Rgba64>(path);
        int w = image.Width, h = image.Height;
        var px = new Rgba64[w * h];
        image.CopyPixelDataTo(px);

        // A sample widened from 8 bits is a multiple of 257; anything else carries more depth.
        bool gray = true, deep = false;
        foreach (var p in px)
        {
            if (p.R != p.G || p.G != p.B) { gray = false; break; }
            deep |= p.R % 257 != 0;
        }
        if (gray && deep)
        {
            var g16 = new byte[px.Length * 2];
            var samples = MemoryMarshal.Cast<byte, ushort>(g16.AsSpan());
            for (int i = 0; i < px.Length; i++) samples[i] = px[i].R;
            return new RasterBuffer(w, h, RasterLayout.Gray16, g16);
        }
        if (gray)
            return new RasterBuffer(w, h, RasterLayout.Gray8, px.Select(p => (byte)(p.R >> 8)).ToArray());
        var bgra = new byte[px.Length * 4];
        for (int i = 0; i < px.Length; i++)
        {
            bgra[i * 4] = (byte)(px[i].B >> 8);
            bgra[i * 4 + 1] = (byte)(px[i].G >> 8);
            bgra[i * 4 + 2] = (byte)(px[i].R >> 8);
            bgra[i * 4 + 3] = (byte)(px[i].A >> 8);
        }
        return new RasterBuffer(w, h, RasterLayout.Bgra32, bgra);
    }

    /// <summary>Width and height from the file header, or null when the format is not recognised.</summary>
    public static (int Width, int Height)? Identify(string path)
    {
        try { return Image.Identify(path) is { } info ? (info.Width, info.Height) : null; }
        catch (ImageFormatException) { return null; }
    }

    /// <summary>Bgra32 with opaque alpha for gray input (Gray16 keeps its high byte).</summary>
    public static RasterBuffer ToBgra32(RasterBuffer src)
    {
        if (src.Layout == RasterLayout.Bgra32) return src;
        var gray = ToGray8Truncated(src);
        var bgra = new byte[gray.Length * 4];
        for (int i = 0; i < gray.Length; i++)
        {
            bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = gray[i];
            bgra[i * 4 + 3] = 255;
        }
        return src with { Layout = RasterLayout.Bgra32, Pixels = bgra };
    }

    /// <summary>Gray16: Gray8 widened (×257), colour as Rec. 601 luma.</summary>
    public static RasterBuffer ToGray16(RasterBuffer src)
    {
        if (src.Layout == RasterLayout.Gray16) return src;
        int n = src.Width * src.Height;
        var g16 = new byte[n * 2];
        var samples = MemoryMarshal.Cast<byte, ushort>(g16.AsSpan());
        var p = src.Pixels;
        for (int i = 0; i < n; i++)
            samples[i] = (ushort)(257 * (src.Layout == RasterLayout.Gray8 ? p[i]
                : (299 * p[i * 4 + 2] + 587 * p[i * 4 + 1] + 114 * p[i * 4] + 500) / 1000));
        return src with { Layout = RasterLayout.Gray16, Pixels = g16 };
    }

    /// <summary>
    /// Gray8 stretched so the <paramref name="lowPct"/> quantile becomes black and the
    /// <paramref name="highPct"/> quantile white (fractions, e.g. 0.005 and 0.995); null when
    /// the image is flat between them.
    /// </summary>
    public static RasterBuffer? StretchToGray8(RasterBuffer src, double lowPct, double highPct)
    {
        var samples = MemoryMarshal.Cast<byte, ushort>(ToGray16(src).Pixels);
        int count = samples.Length;
        if (count == 0) return null;
        var histogram = new int[65536];
        foreach (var s in samples) histogram[s]++;
        int Quantile(double q)
        {
            long target = (long)Math.Clamp(q * count, 0, count - 1), seen = 0;
            for (int v = 0; v < histogram.Length; v++)
                if ((seen += histogram[v]) > target) return v;
            return histogram.Length - 1;
        }
        int low = Quantile(lowPct), high = Quantile(highPct);
        if (high <= low) return null;
        var gray = new byte[samples.Length];
        for (int i = 0; i < gray.Length; i++)
            gray[i] = (byte)Math.Clamp((samples[i] - low) * 255.0 / (high - low) + 0.5, 0, 255);
        return new RasterBuffer(src.Width, src.Height, RasterLayout.Gray8, gray);
    }

    /// <summary>Resized to width×height with a box (area-average) filter, in the same layout.</summary>
    public static RasterBuffer Downscale(RasterBuffer src, int width, int height) => src.Layout switch
    {
        RasterLayout.Gray8 => Resize<L8>(src, width, height),
        RasterLayout.Gray16 => Resize<L16>(src, width, height),
        _ => Resize<Bgra32>(src, width, height),
    };

    public static byte[] EncodePng(RasterBuffer raster)
    {
        using var ms = new MemoryStream();
        Save(raster, image => image.SaveAsPng(ms, PngEncoderFor(raster)));
        return ms.ToArray();
    }

    public static void SavePng(RasterBuffer raster, string path) => Save(raster, image => image.SaveAsPng(path, PngEncoderFor(raster)));

    /// <summary>A baseline JPEG; gray layouts are written as one-component (grayscale) JPEGs.</summary>
    public static void SaveJpeg(RasterBuffer raster, string path, int quality) => Save(raster, image => image.SaveAsJpeg(path,
        new JpegEncoder { Quality = quality, ColorType = raster.Layout == RasterLayout.Bgra32 ? JpegColorType.YCbCrRatio420 : JpegColorType.Luminance }));

    private static PngEncoder PngEncoderFor(RasterBuffer raster) => raster.Layout switch
    {
        RasterLayout.Gray8 => new PngEncoder { ColorType = PngColorType.Grayscale, BitDepth = PngBitDepth.Bit8 },
        RasterLayout.Gray16 => new PngEncoder { ColorType = PngColorType.Grayscale, BitDepth = PngBitDepth.Bit16 },
        _ => new PngEncoder { ColorType = PngColorType.RgbWithAlpha, BitDepth = PngBitDepth.Bit8 },
    };

    private static void Save(RasterBuffer raster, Action<Image> write)
    {
        using Image image = raster.Layout switch
        {
            RasterLayout.Gray8 => Image.LoadPixelData<L8>(raster.Pixels, raster.Width, raster.Height),
            RasterLayout.Gray16 => Image.LoadPixelData<L16>(raster.Pixels, raster.Width, raster.Height),
            _ => Image.LoadPixelData<Bgra32>(raster.Pixels, raster.Width, raster.Height),
        };
        write(image);
    }

    private static RasterBuffer Resize<TPixel>(RasterBuffer src, int width, int height) where TPixel : unmanaged, IPixel<TPixel>
    {
        using var image = Image.LoadPixelData<TPixel>(src.Pixels, src.Width, src.Height);
        image.Mutate(x => x.Resize(width, height, KnownResamplers.Box));
        var pixels = new byte[width * height * src.BytesPerPixel];
        image.CopyPixelDataTo(pixels);
        return new RasterBuffer(width, height, src.Layout, pixels);
    }

    private static byte[] ToGray8Truncated(RasterBuffer src) => src.Layout == RasterLayout.Gray8 ? src.Pixels
        : MemoryMarshal.Cast<byte, ushort>(src.Pixels).ToArray().Select(s => (byte)(s >> 8)).ToArray();
}
