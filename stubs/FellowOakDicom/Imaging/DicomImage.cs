// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using FellowOakDicom.Imaging.LUT;
using Microsoft.Extensions.DependencyInjection;

namespace FellowOakDicom.Imaging;

/// <summary>A rendered image: Width×Height pixels, 32-bit BGRA, top row first.</summary>
public interface IImage : IDisposable
{
    int Width { get; }
    int Height { get; }
    byte[] AsBytes();
}

/// <summary>Makes the <see cref="IImage"/> a rendering is returned in.</summary>
public interface IImageManager
{
    IImage CreateImage(int width, int height, byte[] bgra);
}

/// <summary>Returns renderings as raw BGRA bytes in memory.</summary>
public sealed class RawImageManager : IImageManager
{
    public IImage CreateImage(int width, int height, byte[] bgra) => new RawImage(width, height, bgra);

    private sealed class RawImage(int width, int height, byte[] bgra) : IImage
    {
        public int Width => width;
        public int Height => height;
        public byte[] AsBytes() => bgra;
        public void Dispose() { }
    }
}

/// <summary>
/// Renders native pixel data: grayscale (8/16 bit, signed or not) through rescale slope/intercept
/// and the VOI window (from the data set, else the modality-value range), MONOCHROME1 inverted;
/// RGB interleaved or planar. Encapsulated data needs a codec, which this replacement lacks.
/// </summary>
public sealed class DicomImage(string fileName)
{
    private readonly DicomDataset _ds = DicomFile.Open(fileName).Dataset;

    public IImage RenderImage(int frame = 0)
    {
        if (_ds.InternalTransferSyntax.IsEncapsulated)
            throw new DicomDataException($"No codec for {_ds.InternalTransferSyntax.UID.Name}.");
        var pd = DicomPixelData.Create(_ds);
        int w = pd.Width, h = pd.Height, n = w * h;
        var data = pd.GetFrame(frame).Data;
        var bgra = new byte[n * 4];
        var photometric = _ds.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "MONOCHROME2");

        if (pd.SamplesPerPixel == 3 && pd.BitsAllocated == 8)
        {
            bool planar = _ds.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0) == 1;
            for (int i = 0; i < n; i++)
                for (int c = 0; c < 3; c++)
                    bgra[i * 4 + 2 - c] = data[planar ? c * n + i : i * 3 + c];
        }
        else if (pd.SamplesPerPixel == 1 && pd.BitsAllocated is 8 or 16)
        {
            bool signed = _ds.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
            int bitsStored = _ds.GetSingleValueOrDefault(DicomTag.BitsStored, pd.BitsAllocated);
            double slope = _ds.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0), intercept = _ds.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
            var values = new double[n];
            for (int i = 0; i < n; i++)
            {
                int raw = pd.BitsAllocated == 8 ? data[i] : BitConverter.ToUInt16(data, i * 2);
                raw &= (1 << bitsStored) - 1;
                if (signed && (raw & (1 << (bitsStored - 1))) != 0) raw -= 1 << bitsStored;
                values[i] = raw * slope + intercept;
            }
            var window = _ds.GetSingleValueOrDefault(DicomTag.WindowWidth, 0.0) is > 0 and var width
                ? new VoiWindow(_ds.GetSingleValueOrDefault(DicomTag.WindowCenter, 0.0), width)
                : VoiWindow.FromRange(values.DefaultIfEmpty().Min(), values.DefaultIfEmpty().Max());
            bool invert = photometric.Equals("MONOCHROME1", StringComparison.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                var y = window.Apply(values[i]);
                bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = invert ? (byte)(255 - y) : y;
            }
        }
        else
            throw new DicomDataException($"Cannot render {pd.SamplesPerPixel} sample(s) of {pd.BitsAllocated} bits ({photometric}).");

        for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255;
        var manager = DicomSetupBuilder.Services?.GetService<IImageManager>() ?? new RawImageManager();
        return manager.CreateImage(w, h, bgra);
    }
}
