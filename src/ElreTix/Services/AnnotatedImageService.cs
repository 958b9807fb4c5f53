using ElreTix.Configuration;
using ElreTix.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services
{
    /// <summary>
    /// Builds the "AI-annotated images" section of the reports: for every image of a
    /// finished study the API can show, the Drarotec detection polygons are drawn as a
    /// color-coded overlay, optionally with a pathology legend. The images are embedded
    /// into the Word reports and can additionally be saved as PNG files next to them.
    /// </summary>
    /// <remarks>Every failure degrades to "no images" — the patient's reports and the
    /// email still go out.</remarks>
    public sealed class AnnotatedImageService
    {
        private readonly MaskRenderService _masks;
        private readonly DicomService _dicom;
        private readonly ReportSettings _report;
        private readonly ILogger<AnnotatedImageService> _log;

        public AnnotatedImageService(MaskRenderService masks, DicomService dicom,
                                     IOptions<AppSettings> opt, ILogger<AnnotatedImageService> log)
        {
            _masks = masks;
            _dicom = dicom;
            _report = opt.Value.Report;
            _log = log;
        }

        // ---------------- full pipeline: API + DICOM -> drawings ---------------

        /// <summary>
        /// Returns one <see cref="RenderedImage"/> per finished-study image whose
        /// analysis detected something: the image behind the detections' `image_url` is
        /// downloaded, rendered locally and the polygons are drawn on top. Before drawing,
        /// the polygons are scaled onto the served image when its original size is known
        /// to differ — taken from the <paramref name="localSizes">local DICOM
        /// geometries</paramref> when exactly one shares the served image's shape,
        /// otherwise probed from the server (download_link). Images without detections
        /// get no image (there is nothing AI-annotated about them).
        /// </summary>
        public async Task<AnnotatedImagesResult> BuildAsync(
            IDrarotecApiClient api, string studyUid, string studyLogId, string basePath,
            CancellationToken ct,
            IReadOnlyList<PixelSize>? localSizes = null, string localSizesOrigin = "local source file")
        {
            if (!_report.GenerateAnnotatedImages) return AnnotatedImagesResult.Empty;
            if (string.IsNullOrWhiteSpace(studyUid)) return AnnotatedImagesResult.Empty;

            try
            {
                IReadOnlyList<Models.StudyImageRef> imageRefs = await api.ListStudyImagesAsync(studyUid, ct);
                if (imageRefs.Count == 0)
                {
                    _log.LogInformation("Study {Uid}: the API returned no images to annotate.", studyLogId);
                    return AnnotatedImagesResult.Empty;
                }

                var results = new List<RenderedImage>();
                var unannotated = new List<RenderedImage>();
                // Per tooth number, the crops that show it, collected over every study image.
                var toothCrops = new Dictionary<int, List<ToothCropPair>>();

                foreach (Models.StudyImageRef imageRef in imageRefs)
                {
                    string imageUid = imageRef.Uid;
                    // A limit of zero or less means unlimited; the limit counts only images that
                    // produced an annotated drawing.
                    if (_report.MaxAnnotatedImages > 0 && results.Count >= _report.MaxAnnotatedImages)
                    {
                        _log.LogInformation("Report:MaxAnnotatedImages={Max} reached — remaining image(s) skipped.",
                            _report.MaxAnnotatedImages);
                        break;
                    }

                    ImageDetections? det = await api.TryGetImageDetectionsAsync(imageUid, ct);
                    if (det is null || !det.HasAnyMask)
                    { _log.LogDebug("Image {Uid}: no masks available — skipped.", imageUid); continue; }

                    // The masks are drawn onto the image behind `image_url`.
                    if (string.IsNullOrWhiteSpace(det.ImageUrl))
                    { _log.LogWarning("Image {Uid}: the detections carry masks but no image_url — skipped.", imageUid); continue; }

                    // A fresh file name per image keeps parallel runs and successive images from
                    // overwriting each other's download.
                    var tmp = Path.Combine(Path.GetTempPath(), $"dc-masks-{Guid.NewGuid():N}.img");
                    try
                    {
                        if (!await api.TryDownloadFileAsync(det.ImageUrl, tmp, ct, "image/png,image/jpeg;q=0.9,*/*;q=0.5")) continue;

                        RenderedImage? source = _dicom.TryRenderImage(new FileInfo(tmp));
                        if (source is null) continue;

                        // Must run before the unannotated copy and the renders so that every
                        // drawing and crop uses the rescaled polygons.
                        await FitMasksToImageAsync(api, det, source, imageRef, localSizes, localSizesOrigin, ct);

                        // The clean counterpart: the same image with no detections drawn.
                        unannotated.Add(source with { SourceFileName = $"Drarotec slika {unannotated.Count + 1}" });

                        // Index follows successful drawings only, so file names and captions stay
                        // consecutive even when images are skipped.
                        int index = results.Count + 1;
                        RenderedImage? rendered = _masks.Render(source, det, $"AI označene patologije {index}",
                                                                _report.AnnotatedIncludeLegend);
                        if (rendered is null)
                        {
                            _log.LogDebug("Image {Uid}: nothing left to draw after the configured filters.", imageUid);
                            continue;
                        }

                        results.Add(rendered);

                        string file;
                        if (_report.SaveAnnotatedImageFiles)
                        {
                            file = $"{basePath}_AI-{index:D2}.png";
                            await File.WriteAllBytesAsync(file, rendered.PngBytes, ct);
                            _log.LogInformation("Annotated image written: {File}", file);
                        }

                        // The variant without legend — for the optional standalone PNG and
                        // as the base of the tooth crops.
                        RenderedImage? clean = null;
                        // Without a legend the annotated drawing already is the clean variant; a
                        // second render is done only when something uses it.
                        if (!_report.AnnotatedIncludeLegend)
                            clean = rendered;
                        else if (_report.SaveAnnotatedImagesNoLegend || _report.IncludeToothCropsInWord)
                            clean = _masks.Render(source, det, $"AI označene patologije {index} (brez legende)", includeLegend: false);
                        if (_report.AnnotatedIncludeLegend && _report.SaveAnnotatedImagesNoLegend && clean is not null)
                        {
                            file = $"{basePath}_AI-{index:D2}-nolegend.png";
                            await File.WriteAllBytesAsync(file, clean.PngBytes, ct);
                            _log.LogInformation("Annotated image (no legend) written: {File}", file);
                        }

                        // Per-tooth close-ups that only the Word report embeds.
                        if (_report.IncludeToothCropsInWord)
                        {
                            // Clean may be null here only when the legend is on and crops are off,
                            // in which case this loop is not reached.
                            foreach (ToothCropPair crop in _masks.RenderToothCrops(source, clean, det))
                            {
                                if (!toothCrops.TryGetValue(crop.Tooth, out var list))
                                    toothCrops[crop.Tooth] = list = [];
                                list.Add(crop);
                            }
                        }
                    }
                    finally { try { File.Delete(tmp); } catch { } }
                }

                // Per tooth: the largest crops (the widest context) first.
                var byTooth = toothCrops.ToDictionary(kv => kv.Key,
                    kv => (IReadOnlyList<ToothCropPair>)kv.Value.OrderByDescending(c => c.Area).ToList());

                _log.LogInformation("Study {Uid}: {Count} AI-annotated image(s), {Teeth} tooth/teeth with {Views} crop view(s) generated from {Images} study image(s).",
                    studyLogId, results.Count, byTooth.Count,
                    byTooth.Values.Sum(v => v.Count), imageRefs.Count);
                return new AnnotatedImagesResult(results, unannotated, byTooth);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other failure discards images already collected for this study and returns
                // the empty result.
                _log.LogWarning(ex, "Annotated-image generation failed for study {Uid}; the reports are generated without them.", studyLogId);
                return AnnotatedImagesResult.Empty;
            }
        }

        /// <summary>
        /// Scales the detection polygons onto the served image when its original size is
        /// known and differs:
        ///   1. when exactly one local file has the served image's shape, its size is the
        ///      original size; with several, none is chosen;
        ///   2. otherwise a probe on `download_link` gives the original size.
        /// A known original of a different shape leaves the masks unscaled (WARNING).
        /// When no scaling happened and the masks overrun the served image, a WARNING
        /// says the overlay may be misplaced.
        /// </summary>
        private async Task FitMasksToImageAsync(IDrarotecApiClient api, ImageDetections det,
            RenderedImage served, Models.StudyImageRef imageRef,
            IReadOnlyList<PixelSize>? localSizes, string localSizesOrigin, CancellationToken ct)
        {
            var servedSize = new PixelSize(served.Width, served.Height);
            PixelSize? original = null; string via = "";
            if (localSizes is { Count: > 0 })
            {
                // Only same-shape candidates can be the served image's grid; with one the
                // size is known without a request, with several the server is probed.
                var sameShape = localSizes.Where(s => s.SameAspectAs(servedSize, 0.02)).Distinct().ToList();
                if (sameShape.Count == 1)
                {
                    original = sameShape[0]; via = localSizesOrigin;
                }
                else if (sameShape.Count > 1)
                    _log.LogDebug("Image {Uid}: {Count} local files of different sizes share the served image's shape — probing the server instead.",
                        det.ImageUid, sameShape.Count);
            }
            // Reached both with no local candidates and with an ambiguous match; without a
            // download link the original stays unknown.
            if (original is null && !string.IsNullOrWhiteSpace(imageRef.DownloadLink))
            {
                original = await api.TryProbeImageSizeAsync(imageRef.DownloadLink, ct);
                via = "download_link header";
            }

            (double maxX, double maxY) = det.Extent();
            // A 2% margin tolerates rounding in mask coordinates; e.g. on a 1000×800 image masks
            // reaching 1015 do not count as overrunning, 1025 do.
            bool overruns = maxX > served.Width * 1.02 || maxY > served.Height * 1.02;

            // Scaling happens only when the original size is known and differs; an equal size or
            // an unknown one leaves the polygons as delivered.
            if (original is { Width: var ow, Height: var oh } && (ow != served.Width || oh != served.Height))
            {
                if (!original.Value.SameAspectAs(servedSize, 0.02))
                {
                    _log.LogWarning("Image {Uid}: the original ({OW}×{OH}, {Via}) and the served image ({SW}×{SH}) differ in shape — masks are drawn unscaled.",
                        det.ImageUid, ow, oh, via, served.Width, served.Height);
                    return;
                }
                // Scale factors map original coordinates onto the served image, e.g. original
                // 2000×1000 served at 1000×500 gives 0.5 on both axes.
                double sx = (double)served.Width / ow, sy = (double)served.Height / oh;
                // Scale is applied to the detections themselves, so it must run once per image and
                // before both renders and the tooth crops.
                det.Scale(sx, sy);
                _log.LogInformation("Image {Uid}: served at {SW}×{SH}, original {OW}×{OH} ({Via}) — masks scaled by {Scale:0.###}.",
                    det.ImageUid, served.Width, served.Height, ow, oh, via, sx);
                return;
            }

            if (overruns)
            {
                string size = original is null ? "unknown" : "the same (no resize detected)";
                _log.LogWarning("Image {Uid}: masks reach {MaxX:0}×{MaxY:0} on a {SW}×{SH} image and the original's size is {Known} — the overlay will not fit; the AI-annotated image is best checked against the Drarotec web app.",
                    det.ImageUid, maxX, maxY, served.Width, served.Height, size);
            }
        }
    }
}
