// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using System.Numerics;
using System.Text;

namespace FellowOakDicom.IO.Writer;

/// <summary>Writes Part 10 files: sequences and items with undefined length, values padded to even length.</summary>
internal static class DicomFileWriter
{
    private const uint Undefined = 0xFFFFFFFF;

    // A UID under the 2.25 root (derived from a fixed UUID) naming this implementation.
    private static readonly string ImplementationUid =
        "2.25." + new BigInteger(Guid.Parse("5c1f4f0e-6a52-4c1e-9a0b-3d2e8f7b6a41").ToByteArray(true), isUnsigned: true, isBigEndian: true);

    public static void Write(DicomFile file, string path)
    {
        var ds = file.Dataset;
        var meta = file.FileMetaInfo;
        meta.Remove(new DicomTag(0x0002, 0x0000));
        meta.AddOrUpdate(new DicomTag(0x0002, 0x0001), (byte)0, (byte)1);
        foreach (var (metaTag, dsTag) in new[] { (DicomTag.MediaStorageSOPClassUID, DicomTag.SOPClassUID), (DicomTag.MediaStorageSOPInstanceUID, DicomTag.SOPInstanceUID) })
            if (ds.GetSingleValueOrDefault(dsTag, "") is { Length: > 0 } uid) meta.AddOrUpdate(metaTag, uid);
        meta.AddOrUpdate(DicomTag.TransferSyntaxUID, ds.InternalTransferSyntax.UID.UID);
        if (!meta.Contains(DicomTag.ImplementationClassUID)) meta.AddOrUpdate(DicomTag.ImplementationClassUID, ImplementationUid);

        var metaBytes = new MemoryStream();
        WriteDataset(new BinaryWriter(metaBytes), meta, true);

        using var w = new BinaryWriter(File.Create(path));
        w.Write(new byte[128]);
        w.Write("DICM"u8);
        WriteHeader(w, new DicomTag(0x0002, 0x0000), "UL", 4, true);
        w.Write((uint)metaBytes.Length);
        w.Write(metaBytes.ToArray());
        // Values always go out little endian, whatever the syntax; fo-dicom writes Explicit VR Big
        // Endian data sets in big endian.
        WriteDataset(w, ds, ds.InternalTransferSyntax.IsExplicitVR);
    }

    private static void WriteDataset(BinaryWriter w, DicomDataset ds, bool explicitVR)
    {
        foreach (var item in ds)
            switch (item)
            {
                case DicomElement el:
                    var data = el.Buffer.Data;
                    if (data.Length % 2 == 1) data = DicomDataset.Pad(data, el is DicomStringElement && el.VR != "UI" ? (byte)' ' : (byte)0);
                    WriteHeader(w, el.Tag, el.VR, (uint)data.Length, explicitVR);
                    w.Write(data);
                    break;
                case DicomSequence sq:
                    WriteHeader(w, sq.Tag, "SQ", Undefined, explicitVR);
                    foreach (var child in sq.Items)
                    {
                        WriteItemTag(w, 0xE000, Undefined);
                        WriteDataset(w, child, explicitVR);
                        WriteItemTag(w, 0xE00D, 0);
                    }
                    WriteItemTag(w, 0xE0DD, 0);
                    break;
                case DicomFragmentSequence fs:
                    WriteHeader(w, fs.Tag, fs.VR, Undefined, explicitVR);
                    foreach (var fragment in fs.Fragments.Prepend(fs.OffsetTable))
                    {
                        var bytes = DicomDataset.Pad(fragment.Data, 0);
                        WriteItemTag(w, 0xE000, (uint)bytes.Length);
                        w.Write(bytes);
                    }
                    WriteItemTag(w, 0xE0DD, 0);
                    break;
            }
    }

    private static void WriteHeader(BinaryWriter w, DicomTag tag, string vr, uint length, bool explicitVR)
    {
        w.Write(tag.Group);
        w.Write(tag.Element);
        if (!explicitVR) { w.Write(length); return; }
        w.Write(Encoding.ASCII.GetBytes(vr));
        if (DicomElement.HasLongLength(vr))
        {
            w.Write((ushort)0);
            w.Write(length);
        }
        else if (length > ushort.MaxValue) throw new DicomDataException($"{tag} ({vr}) is too long for explicit VR.");
        else w.Write((ushort)length);
    }

    private static void WriteItemTag(BinaryWriter w, ushort element, uint length)
    {
        w.Write((ushort)0xFFFE);
        w.Write(element);
        w.Write(length);
    }
}
