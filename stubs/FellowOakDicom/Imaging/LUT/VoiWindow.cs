// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
namespace FellowOakDicom.Imaging.LUT;

/// <summary>The linear VOI window of PS3.3 C.11.2.1.2, mapping modality values to 0–255.</summary>
internal readonly record struct VoiWindow(double Center, double Width)
{
    /// <summary>A window spanning min..max exactly.</summary>
    public static VoiWindow FromRange(double min, double max) => new((min + max + 1) / 2, max - min + 1);

    public byte Apply(double x)
    {
        double c = Center - 0.5, w = Math.Max(Width - 1, 1e-9);
        if (x <= c - w / 2) return 0;
        if (x > c + w / 2) return 255;
        return (byte)Math.Round(((x - c) / w + 0.5) * 255);
    }
}
