using System.Globalization;
using System.Text.Json.Serialization;

namespace ElreTix.Models;

public sealed record SessionRequest(string session_id);
public sealed record ImageDetectionSearchRequest(string image_uid);
public sealed record StudyImageRef(string Uid, string DownloadLink);

/// <summary>Unscaled pixel dimensions of a rendered image (Mode A) — the space server detections live in.</summary>
public readonly record struct PixelSize(int Width, int Height)
{
    /// <summary>
    /// Zero or negative height yields 0 instead of dividing by zero; callers treat 0 as "no
    /// aspect".
    /// </summary>
    public double Aspect => Height > 0 ? (double)Width / Height : 0;

    /// <summary>True when the two dimensions share an aspect ratio within <paramref name="tolerance"/>
    /// (relative) — i.e. the server scaled its Mode-A render coordinates by a single factor.</summary>
    public bool SameAspectAs(PixelSize other, double tolerance = 0.02) =>
        Aspect > 0 && other.Aspect > 0 && Math.Abs(Aspect / other.Aspect - 1.0) <= tolerance;
}

/// <summary>Detections for one image. Coordinates are in the scaled (Mode A 500px) render space.</summary>
public sealed class ImageDetections
{
    public string ImageUid { get; set; } = "";
    public string? ImageUrl { get; set; }
    public string? ReportId { get; set; }
    public List<DetectedTooth> Teeth { get; set; } = new();
    public List<MaxFaxLocalization> Anatomies { get; set; } = new();

    /// <summary>Lets callers tell a legacy model response (which carries no polygons at all — yet must
    /// not be cached as authoritatively "no detections") apart from a modern one that simply found no
    /// anatomy on a particular image.</summary>
    public bool HasAnyMask => Teeth.Any(t =>
        t.Conditions.Any(c => c.Masks.Count > 0) ||
        t.ToothMasks.Count > 0 ||
        t.PerioLandmarks.Count > 0 ||
        t.AnatomyMasks.Any(a => a.Masks.Count > 0)) ||
        Anatomies.Any(a => a.Masks.Count > 0);

    /// <summary>Server image extent implied by the polygons/points — used to heal the Mode-A/Mode-C
    /// 500px-vs-1000px space divergence by scaling this set to the actual image in use.</summary>
    public (double W, double H) Extent()
    {
        double mx = 0, my = 0;
        // Scans x,y pairs and keeps the largest x and largest y seen; a trailing odd value is
        // ignored. Minimum is never tracked, so the extent is measured from the origin and all
        // zeros is returned when there is no geometry.
        void Poly(List<double[]> masks) { foreach (var m in masks) for (int i = 0; i + 1 < m.Length; i += 2) { if (m[i] > mx) mx = m[i]; if (m[i + 1] > my) my = m[i + 1]; } }
        void Pt(LandmarkPoint? p) { if (p is { } pt) { if (pt.X > mx) mx = pt.X; if (pt.Y > my) my = pt.Y; } }
        foreach (var t in Teeth)
        {
            Poly(t.ToothMasks); foreach (var c in t.Conditions) Poly(c.Masks); foreach (var a in t.AnatomyMasks) Poly(a.Masks);
            foreach (var p in t.PerioLandmarks) { Pt(p.CementoenamelJunction); Pt(p.BoneLevel); }
        }
        foreach (var l in Anatomies) Poly(l.Masks);
        return (mx, my);
    }

    /// <summary>Multiplies every polygon/point by (sx, sy) in place.</summary>
    public void Scale(double sx, double sy)
    {
        // Mutates the arrays in place, so every holder of the same mask arrays sees the scaled
        // values; calling Scale twice compounds the factors.
        void Poly(List<double[]> masks) { foreach (var m in masks) for (int i = 0; i + 1 < m.Length; i += 2) { m[i] *= sx; m[i + 1] *= sy; } }
        // LandmarkPoint is an immutable struct, so scaled points are rebuilt and written back to
        // the pair rather than edited.
        LandmarkPoint? Pt(LandmarkPoint? p) => p is { } pt ? new LandmarkPoint(pt.X * sx, pt.Y * sy) : null;
        var (w, h) = Extent();
        // Checked before any mutation so a stub leaves the set untouched. Because Extent starts at
        // zero, an empty response also returns here.
        if (w <= 2 && h <= 2) return; // single-pixel stub response — nothing to scale
        foreach (var t in Teeth)
        {
            Poly(t.ToothMasks);
            foreach (var c in t.Conditions) Poly(c.Masks);
            foreach (var a in t.AnatomyMasks) Poly(a.Masks);
            // A null landmark stays null; only present points are scaled.
            foreach (var p in t.PerioLandmarks) { p.CementoenamelJunction = Pt(p.CementoenamelJunction); p.BoneLevel = Pt(p.BoneLevel); }
        }
        foreach (var l in Anatomies) Poly(l.Masks);
    }
}

public sealed class DetectedTooth
{
    public int IsoNumber { get; set; }
    public List<double[]> ToothMasks { get; set; } = new();
    public List<MaskedCondition> Conditions { get; set; } = new();
    public List<PerioLandmarkPair> PerioLandmarks { get; set; } = new();
    public List<ToothAnatomyMask> AnatomyMasks { get; set; } = new();
}

public sealed class ToothAnatomyMask
{
    public string Anatomy { get; set; } = "";
    public List<double[]> Masks { get; set; } = new();
}

public readonly record struct LandmarkPoint(double X, double Y);

public sealed class PerioLandmarkPair
{
    public LandmarkPoint? CementoenamelJunction { get; set; }
    public LandmarkPoint? BoneLevel { get; set; }
}

public sealed class MaskedCondition
{
    /// <summary>The model's semantic code — modern canonical 0–5, or a legacy 1–39 on old analyses (check LegacyCode).</summary>
    public int Code { get; set; }

    /// <summary>Set when the analysis used the legacy code scheme. If unset (negative),
    /// Code itself is the effective value.</summary>
    public int LegacyCode { get; set; } = -1;
    /// <summary>
    /// Any non-negative LegacyCode wins, including 0, so only the default -1 (or another negative)
    /// falls back to Code.
    /// </summary>
    public int EffectiveCode => LegacyCode >= 0 ? LegacyCode : Code;

    public bool ModelPositive { get; set; }   // raw decision from probability vs threshold
    public bool UserPositive { get; set; }    // set when clinician draws a mask
    public bool UserDecision { get; set; }    // whether clinician has overridden
    public List<double[]> Masks { get; set; } = new();

    /// <summary>
    /// Once UserDecision is set, the model's result no longer affects Positive, even if
    /// ModelPositive changes later.
    /// </summary>
    public bool Positive => UserDecision ? UserPositive : ModelPositive;
}

public sealed class MaxFaxLocalization
{
    public string Anatomy { get; set; } = ""; // mandible / palatal / skull / sinus
    public List<double[]> Masks { get; set; } = new();
}

public sealed record ToothCropPair(int Tooth, ElreTix.Services.RenderedImage Annotated, ElreTix.Services.RenderedImage Original)
{
    /// <summary>
    /// Widened to long before multiplying so large crops cannot overflow int.
    /// </summary>
    public long Area => (long)Original.Width * Original.Height;
}

public sealed class PatientInfo
{
    public string ExternalId { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Sex { get; set; } = "";
    public DateOnly? BirthDate { get; set; }

    /// <summary>
    /// Blank or whitespace parts are skipped so no stray spaces appear; with both blank the result
    /// is an empty string.
    /// </summary>
    public string FullName => string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Local time to the millisecond with invariant digits; two calls within the same millisecond
    /// give the same id.
    /// </summary>
    public static string NewAutoId() => DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
}

public sealed class StudyJob
{
    public string StudyInstanceUid { get; set; } = "";
    public PatientInfo Patient { get; set; } = new();
    public DateOnly? StudyDate { get; set; }
    public List<FileInfo> Files { get; set; } = new();

    /// <summary>
    /// If set, all increments for this job are assigned to an existing patient by their UID.
    /// Null → the patient is resolved/created from Patient.ExternalId.
    /// </summary>
    public string? ResolvedPatientUid { get; set; }

    /// <summary>When true, a brand-new patient is created even if the external id matches an existing one.</summary>
    public bool ForceNewPatient { get; set; }

    public string? DiscDicomDir { get; set; }
    public string? DiscSignature { get; set; }
    public string Modality { get; set; } = "";      // "dcm" or "stl"
    public string SourcePath { get; set; } = "";     // server path to .dcm folder or .stl dir

    /// <summary>Manual override from the disc-detection dialog ("CBCT" / "IOS"); null = auto.</summary>
    public string? StudyTypeOverride { get; set; }

    /// <summary>The signed-in user submitting the job.</summary>
    public DrarotecUser? SignedInUser { get; set; }

    /// <summary>Manual analysis-kind override ("CBCT" / "IOS" / "Mixed"); null = from detection/folder,
    /// resolved to a concrete type at submit time.</summary>
    public string? AnalysisTypeOverride { get; set; }

    public bool LeaveSourceFilesInPlace { get; set; }

    public bool DeleteSourceFilesAfterProcessing { get; set; }

    public bool DeleteSourceFilesAlways { get; set; }

    /// <summary>Human label of what the disc/folder holds (e.g. "7 STL files").</summary>
    public string StudyKindLabel { get; set; } = "";
}
