using ElreTix.Models;

namespace ElreTix.Services;

/// <summary>The rendered images of a study for its report.</summary>
public sealed record ReportImages(
    IReadOnlyList<RenderedImage> Original,
    IReadOnlyList<RenderedImage> Unannotated,
    IReadOnlyList<RenderedImage> Annotated,
    RenderedImage? Preview,
    IReadOnlyDictionary<int, IReadOnlyList<ToothCropPair>>? ToothCrops)
{
    /// <summary>No images at all.</summary>
    public static readonly ReportImages Empty = new(
        Array.Empty<RenderedImage>(), Array.Empty<RenderedImage>(), Array.Empty<RenderedImage>(), null, null);

    /// <summary>Number of original, unannotated and annotated images together.</summary>
    public int Count => Original.Count + Unannotated.Count + Annotated.Count;
}
