// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.Imaging;

/// <summary>The frames of a data set's pixel data: slices of native data, or fragments when encapsulated.</summary>
public sealed class DicomPixelData
{
    private readonly DicomDataset _ds;

    private DicomPixelData(DicomDataset ds) => _ds = ds;

    internal int Width => _ds.GetSingleValueOrDefault(DicomTag.Columns, 0);
    internal int Height => _ds.GetSingleValueOrDefault(DicomTag.Rows, 0);
    internal int BitsAllocated => _ds.GetSingleValueOrDefault(DicomTag.BitsAllocated, 16);
    internal int SamplesPerPixel => _ds.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
    private long FrameSize => ((long)Width * Height * SamplesPerPixel * BitsAllocated + 7) / 8;

    /// <summary>The pixel data of <paramref name="dataset"/>; with <paramref name="newPixelData"/> an empty element replaces it.</summary>
    public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
    {
        var pd = new DicomPixelData(dataset);
        if (newPixelData)
            dataset.Add(dataset.InternalTransferSyntax.IsEncapsulated
                ? new DicomFragmentSequence(DicomTag.PixelData, "OB", new MemoryByteBuffer([]), [])
                : DicomElement.Create(DicomTag.PixelData, pd.BitsAllocated > 8 ? "OW" : "OB", []));
        else if (!dataset.Contains(DicomTag.PixelData))
            throw new DicomDataException("The data set holds no pixel data.");
        return pd;
    }

    /// <summary>The bytes of one frame; of an encapsulated single frame, all fragments joined.</summary>
    public IByteBuffer GetFrame(int frame)
    {
        switch (_ds.GetDicomItem<DicomItem>(DicomTag.PixelData))
        {
            case DicomElement el:
                if (frame < 0 || (frame + 1) * FrameSize > el.Buffer.Size)
                    throw new DicomDataException($"Frame {frame} is beyond the pixel data.");
                return new MemoryByteBuffer(el.Buffer.Data.AsSpan((int)(frame * FrameSize), (int)FrameSize).ToArray());
            case DicomFragmentSequence fs:
                if (_ds.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1) <= 1) return new MemoryByteBuffer(fs.Fragments.SelectMany(f => f.Data).ToArray());
                var offsets = fs.OffsetTable.Data;
                if (offsets.Length < 4)
                    return frame < fs.Fragments.Count ? fs.Fragments[frame] : throw new DicomDataException($"Frame {frame} is beyond the pixel data.");
                // Offsets count item bytes (8-byte item header plus the fragment) from the first fragment.
                long start = BitConverter.ToUInt32(offsets, frame * 4);
                long end = frame + 1 < offsets.Length / 4 ? BitConverter.ToUInt32(offsets, frame * 4 + 4) : long.MaxValue;
                var bytes = new List<byte>();
                long pos = 0;
                foreach (var f in fs.Fragments)
                {
                    if (pos >= start && pos < end) bytes.AddRange(f.Data);
                    pos += 8 + f.Size;
                }
                return new MemoryByteBuffer(bytes.ToArray());
            default:
                throw new DicomDataException("The data set holds no pixel data.");
        }
    }

    /// <summary>Appends a frame (a fragment when encapsulated) and counts it in Number of Frames when there are several.</summary>
    public void AddFrame(IByteBuffer data)
    {
        bool first;
        switch (_ds.GetDicomItem<DicomItem>(DicomTag.PixelData))
        {
            case DicomElement el:
                first = el.Buffer.Size == 0;
                _ds.Add(DicomElement.Create(DicomTag.PixelData, el.VR, [.. el.Buffer.Data, .. data.Data]));
                break;
            case DicomFragmentSequence fs:
                first = fs.Fragments.Count == 0;
                fs.Fragments.Add(data);
                break;
            default:
                throw new DicomDataException("The data set holds no pixel data.");
        }
        int frames = first ? 1 : _ds.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1) + 1;
        if (frames > 1 || _ds.Contains(DicomTag.NumberOfFrames)) _ds.AddOrUpdate(DicomTag.NumberOfFrames, frames);
    }
}
