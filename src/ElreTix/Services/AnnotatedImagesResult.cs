namespace ElreTix.Services
{
    /// <summary>
    /// What the <see cref="AnnotatedImageService"/> hands to the report: the
    /// <b>AI‑annotated</b> drawings (the overlay drawn over the study), the
    /// <b>unannotated</b> drawings (the same images without the overlay), and the
    /// <see cref="ToothCrops">per‑tooth close‑ups</see> — per tooth a report may show.
    /// The two image lists are collected in the same pass over the study images;
    /// the Word report places each image next to its plain copy.
    /// </summary>
    public sealed record AnnotatedImagesResult(
        IReadOnlyList<RenderedImage> Images,
        IReadOnlyList<RenderedImage> Unannotated,
        IReadOnlyDictionary<int, IReadOnlyList<Models.ToothCropPair>> ToothCrops)
    {
        /// <summary>
        /// Shared instance for the "no images" outcome; every early return and failure path hands
        /// this back, so callers never see null.
        /// </summary>
        public static readonly AnnotatedImagesResult Empty =
            new([], [], new Dictionary<int, IReadOnlyList<Models.ToothCropPair>>());
    }
}
