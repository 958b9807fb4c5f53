// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom;

/// <summary>An entry of a data set: element, sequence or encapsulated pixel data.</summary>
public abstract class DicomItem(DicomTag tag, string vr)
{
    public DicomTag Tag { get; } = tag;
    internal string VR { get; } = vr;
}

/// <summary>An element with its value bytes as stored (little endian, padded to even length).</summary>
public class DicomElement : DicomItem
{
    internal DicomElement(DicomTag tag, string vr, IByteBuffer buffer) : base(tag, vr) => Buffer = buffer;

    public IByteBuffer Buffer { get; }

    internal static bool IsStringVR(string vr) =>
        vr is "AE" or "AS" or "CS" or "DA" or "DS" or "DT" or "IS" or "LO" or "LT" or "PN" or "SH" or "ST" or "TM" or "UC" or "UI" or "UR" or "UT";

    /// <summary>VRs whose explicit-VR header has two reserved bytes and a 32-bit length (PS3.5 7.1.2).</summary>
    internal static bool HasLongLength(string vr) =>
        vr is "OB" or "OD" or "OF" or "OL" or "OV" or "OW" or "SQ" or "SV" or "UC" or "UN" or "UR" or "UT" or "UV";

    /// <summary>Creates the element class that fits the VR.</summary>
    internal static DicomElement Create(DicomTag tag, string vr, byte[] data) =>
        IsStringVR(vr) ? new DicomStringElement(tag, vr, new MemoryByteBuffer(data)) : new DicomElement(tag, vr, new MemoryByteBuffer(data));
}

/// <summary>An element whose value is text.</summary>
public sealed class DicomStringElement : DicomElement
{
    internal DicomStringElement(DicomTag tag, string vr, IByteBuffer buffer) : base(tag, vr, buffer) { }
}

/// <summary>A sequence of nested data sets.</summary>
public sealed class DicomSequence(DicomTag tag, List<DicomDataset> items) : DicomItem(tag, "SQ")
{
    public IList<DicomDataset> Items { get; } = items;
}

/// <summary>Encapsulated pixel data: the basic offset table and the fragments, as read.</summary>
public sealed class DicomFragmentSequence(DicomTag tag, string vr, IByteBuffer offsetTable, List<IByteBuffer> fragments) : DicomItem(tag, vr)
{
    internal IByteBuffer OffsetTable { get; } = offsetTable;
    internal List<IByteBuffer> Fragments { get; } = fragments;
}
