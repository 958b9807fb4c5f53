using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace ElreTix.Services;

/// <summary>
/// Draws the Drarotec detections onto a rendered study image: condition masks (filled), tooth
/// outlines, tooth anatomies, jaw anatomies and periodontal landmarks, each as the <c>Report:Annotated*</c>
/// settings and <c>Report:AnnotatedColors</c> ask, optionally with a legend band under the image.
/// Drawn with SkiaSharp; the result is PNG.
/// </summary>
public sealed class MaskRenderService(IOptions<AppSettings> opt, ConditionLabeler labels)
{
    private static readonly SKColor[] BuiltInPalette =
    [
        new(0xFFE6194B), new(0xFFF58231), new(0xFFFFE119), new(0xFF3CB44B), new(0xFF42D4F4),
        new(0xFF4363D8), new(0xFF911EB4), new(0xFFF032E6), new(0xFFBFEF45), new(0xFF9A6324),
    ];

    private readonly ReportSettings _cfg = opt.Value.Report;

    /// <summary>
    /// The image with the detections drawn, named <paramref name="caption"/>; with the legend, a band
    /// under it carries the caption and one line per condition drawn. Null when the settings leave
    /// nothing to draw or the image cannot be decoded.
    /// </summary>
    public RenderedImage? Render(RenderedImage source, ImageDetections det, string caption, bool includeLegend)
    {
        using var image = SKBitmap.Decode(source.PngBytes);
        if (image is null) return null;
        var colors = _cfg.AnnotatedColors;
        float stroke = Math.Max(1f, Math.Min(image.Width, image.Height) / 300f);
        var conditions = _cfg.AnnotatedDrawConditionMasks
            ? det.Teeth.SelectMany(t => t.Conditions).Where(c => c.Masks.Count > 0
                && (c.Positive || !_cfg.AnnotatedOnlyPositiveFindings)
                && !_cfg.AnnotatedSkipConditionCodes.Contains(c.EffectiveCode)).ToList()
            : [];
        var codes = conditions.Select(c => c.EffectiveCode).Distinct().OrderBy(c => labels.OrderRank(c)).ToList();

        // The legend band: a caption line and a line per condition.
        float fontSize = Math.Max(12f, image.Width / 70f), line = fontSize * 1.5f;
        int band = includeLegend ? (int)Math.Ceiling(line * (codes.Count + 1) + fontSize) : 0;
        using var surface = SKSurface.Create(new SKImageInfo(image.Width, image.Height + band));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(image, 0, 0);

        var drawn = false;
        if (_cfg.AnnotatedDrawAnatomies)
            foreach (var a in det.Anatomies.Where(a => Listed(a.Anatomy, _cfg.AnnotatedAnatomies)))
            {
                var color = Lookup(colors.Anatomies, a.Anatomy) ?? SKColors.Gold;
                int? fill = Listed(a.Anatomy, colors.FilledAnatomies) ? colors.AnatomyFillAlpha : null;
                drawn |= Draw(canvas, a.Masks, color, fill, stroke, closed: true);
            }
        foreach (var t in det.Teeth)
        {
            if (_cfg.AnnotatedDrawToothOutlines)
                drawn |= Draw(canvas, t.ToothMasks, Parse(colors.ToothOutline) ?? SKColors.White, null, stroke, closed: true);
            if (_cfg.AnnotatedDrawToothAnatomies)
                foreach (var a in t.AnatomyMasks.Where(a => Listed(a.Anatomy, _cfg.AnnotatedToothAnatomies)))
                    drawn |= Draw(canvas, a.Masks, Lookup(colors.ToothAnatomies, a.Anatomy) ?? SKColors.LightSkyBlue, null, stroke, closed: false);
            if (_cfg.AnnotatedDrawPeriodontalLandmarks)
                foreach (var p in t.PerioLandmarks)
                    drawn |= DrawLandmarks(canvas, p, Parse(colors.PeriodontalLine) ?? SKColors.LimeGreen, stroke);
        }
        // Conditions last, so they stay on top of the outlines.
        foreach (var c in conditions)
            drawn |= Draw(canvas, c.Masks, ConditionColor(c.EffectiveCode), Math.Clamp(colors.ConditionFillAlpha, 0, 255), stroke, closed: true);
        if (!drawn) return null;

        if (includeLegend)
        {
            using var font = new SKFont(SKTypeface.Default, fontSize);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            float y = image.Height + line;
            canvas.DrawText(caption, fontSize / 2, y, font, ink);
            foreach (var code in codes)
            {
                y += line;
                using var swatch = new SKPaint { Color = ConditionColor(code), IsAntialias = true };
                canvas.DrawRect(fontSize / 2, y - fontSize * 0.8f, fontSize, fontSize, swatch);
                canvas.DrawText(labels.Localized(code), fontSize * 2, y, font, ink);
            }
        }

        using var snapshot = surface.Snapshot();
        return new RenderedImage(caption, Png(snapshot), image.Width, image.Height + band);
    }

    /// <summary>
    /// Close-ups of every detected tooth: the same region cut from the drawn image without legend
    /// (<paramref name="clean"/>) and from the plain <paramref name="source"/>, framed around the tooth
    /// with a margin of a fifth of its size on each side.
    /// </summary>
    public IEnumerable<ToothCropPair> RenderToothCrops(RenderedImage source, RenderedImage? clean, ImageDetections det)
    {
        var crops = new List<ToothCropPair>();
        using var original = SKImage.FromEncodedData(source.PngBytes);
        using var drawn = clean is null ? null : SKImage.FromEncodedData(clean.PngBytes);
        if (original is null) return crops;
        foreach (var t in det.Teeth.Where(t => t.IsoNumber > 0))
        {
            var masks = t.ToothMasks.Count > 0 ? t.ToothMasks : t.Conditions.SelectMany(c => c.Masks).ToList();
            var xs = masks.SelectMany(m => m.Where((_, i) => i % 2 == 0)).ToList();
            var ys = masks.SelectMany(m => m.Where((_, i) => i % 2 == 1)).ToList();
            if (xs.Count == 0 || ys.Count == 0) continue;
            double mx = (xs.Max() - xs.Min()) / 5, my = (ys.Max() - ys.Min()) / 5;
            var rect = SKRectI.Intersect(
                new SKRectI((int)(xs.Min() - mx), (int)(ys.Min() - my), (int)Math.Ceiling(xs.Max() + mx), (int)Math.Ceiling(ys.Max() + my)),
                new SKRectI(0, 0, original.Width, original.Height));
            if (rect.Width < 2 || rect.Height < 2) continue;
            var plain = Crop(original, rect, $"Zob {t.IsoNumber}");
            crops.Add(new ToothCropPair(t.IsoNumber, drawn is null ? plain : Crop(drawn, rect, $"Zob {t.IsoNumber} (AI)"), plain));
        }
        return crops;
    }

    private static RenderedImage Crop(SKImage image, SKRectI rect, string name)
    {
        using var part = image.Subset(rect);
        return new RenderedImage(name, Png(part), rect.Width, rect.Height);
    }

    private static byte[] Png(SKImage image)
    {
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Draws the polygons (flat x,y lists) as outlines, filled with <paramref name="fillAlpha"/> when given.</summary>
    private static bool Draw(SKCanvas canvas, List<double[]> masks, SKColor color, int? fillAlpha, float stroke, bool closed)
    {
        var any = false;
        using var outline = new SKPaint { Color = color, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, IsAntialias = true };
        using var fill = new SKPaint { Color = color.WithAlpha((byte)(fillAlpha ?? 0)), Style = SKPaintStyle.Fill, IsAntialias = true };
        foreach (var m in masks.Where(m => m.Length >= 4))
        {
            using var path = new SKPath();
            path.MoveTo((float)m[0], (float)m[1]);
            for (int i = 2; i + 1 < m.Length; i += 2) path.LineTo((float)m[i], (float)m[i + 1]);
            if (closed) path.Close();
            if (fillAlpha is > 0) canvas.DrawPath(path, fill);
            canvas.DrawPath(path, outline);
            any = true;
        }
        return any;
    }

    /// <summary>The cemento-enamel junction and the bone level as dots joined by a line.</summary>
    private static bool DrawLandmarks(SKCanvas canvas, PerioLandmarkPair p, SKColor color, float stroke)
    {
        using var paint = new SKPaint { Color = color, StrokeWidth = stroke, IsAntialias = true };
        var points = new[] { p.CementoenamelJunction, p.BoneLevel }.OfType<LandmarkPoint>().Select(l => new SKPoint((float)l.X, (float)l.Y)).ToList();
        if (points.Count == 2) canvas.DrawLine(points[0], points[1], paint);
        foreach (var pt in points) canvas.DrawCircle(pt, stroke * 2, paint);
        return points.Count > 0;
    }

    /// <summary>The configured colour of the code, else the configured palette, else the built-in one; one code keeps one colour.</summary>
    private SKColor ConditionColor(int code)
    {
        if (_cfg.AnnotatedColors.ConditionCodes.TryGetValue(code.ToString(), out var s) && Parse(s) is { } configured) return configured;
        var palette = _cfg.AnnotatedColors.Palette.Select(Parse).OfType<SKColor>().ToArray();
        if (palette.Length == 0) palette = BuiltInPalette;
        return palette[(code % palette.Length + palette.Length) % palette.Length];
    }

    /// <summary>#AARRGGBB, #RRGGBB or an HTML colour name; null when empty or not a colour.</summary>
    private static SKColor? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (SKColor.TryParse(value.Trim(), out var c)) return c;
        var named = System.Drawing.Color.FromName(value.Trim());
        return named.IsKnownColor ? new SKColor(named.R, named.G, named.B, named.A) : null;
    }

    // Anatomy names compare without case and separators: "mandibular_canal" is MandibularCanal.
    private static string Key(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    private static bool Listed(string name, IEnumerable<string> names) => names.Any(n => Key(n) == Key(name));
    private static SKColor? Lookup(Dictionary<string, string> colors, string name) =>
        colors.Where(kv => Key(kv.Key) == Key(name)).Select(kv => Parse(kv.Value)).FirstOrDefault(c => c is not null);
}
