// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using FellowOakDicom.IO.Buffer;
using FellowOakDicom.IO.Writer;
using System.Text;

namespace FellowOakDicom;

/// <summary>How <see cref="DicomFile.Open(string, FileReadOption)"/> treats large values.</summary>
public enum FileReadOption
{
    Default,
    /// <summary>Values above 64 KiB (pixel data) are skipped and left out of the data set.</summary>
    SkipLargeTags,
}

/// <summary>The group 0002 file meta information of a Part 10 file.</summary>
public sealed class DicomFileMetaInformation : DicomDataset
{
    public DicomUID? MediaStorageSOPClassUID =>
        GetSingleValueOrDefault(DicomTag.MediaStorageSOPClassUID, "") is { Length: > 0 } uid ? new DicomUID(uid) : null;

    /// <summary>
    /// Get-only here; in fo-dicom this property can also be set.
    /// </summary>
    public DicomTransferSyntax? TransferSyntax =>
        GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, "") is { Length: > 0 } uid ? DicomTransferSyntax.Parse(uid) : null;
}

/// <summary>A DICOM Part 10 file: meta information and data set.</summary>
public class DicomFile
{
    public DicomFile() : this(new DicomDataset()) { }

    /// <summary>
    /// FileMetaInfo starts empty here, so its TransferSyntax and MediaStorageSOPClassUID are null;
    /// fo-dicom's constructor builds the meta information from the data set at once.
    /// </summary>
    public DicomFile(DicomDataset dataset) => Dataset = dataset;

    public DicomFileMetaInformation FileMetaInfo { get; internal set; } = new();
    public DicomDataset Dataset { get; internal set; }

    public static DicomFile Open(string fileName) => Open(fileName, FileReadOption.Default);

    public static DicomFile Open(string fileName, FileReadOption readOption)
    {
        var file = new DicomFile();
        Read(file, fileName, readOption);
        return file;
    }

    /// <summary>Writes the file in the data set's syntax, with meta information brought up to date.</summary>
    public void Save(string fileName) => DicomFileWriter.Write(this, fileName);

    internal static void Read(DicomFile file, string fileName, FileReadOption option)
    {
        using var stream = File.OpenRead(fileName);
        var r = new Reader(new BinaryReader(stream), option == FileReadOption.SkipLargeTags);
        var head = new byte[132];
        if (stream.ReadAtLeast(head, 132, false) == 132 && Encoding.ASCII.GetString(head, 128, 4) == "DICM")
            r.ReadMeta(file.FileMetaInfo);
        else
        {
            // No preamble: a bare data set is accepted when it starts with group 0002 or 0008.
            stream.Position = 0;
            var group = r.In.ReadUInt16();
            stream.Position = 0;
            // A file that is neither gives DicomDataException here, and read errors are not
            // wrapped; fo-dicom's Open reports a bad file with DicomFileException.
            if (group == 0x0002) r.ReadMeta(file.FileMetaInfo);
            else if (group != 0x0008) throw new DicomDataException($"{fileName} is not a DICOM file.");
        }
        var ts = file.FileMetaInfo.TransferSyntax;
        if (ts is null)
        {
            // Without a declared syntax, explicit VR shows as two capital letters after the first tag.
            long at = stream.Position;
            stream.Position = at + 4;
            ts = stream.Length - at >= 6 && char.IsAsciiLetterUpper((char)stream.ReadByte()) && char.IsAsciiLetterUpper((char)stream.ReadByte())
                ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;
            stream.Position = at;
        }
        file.Dataset.InternalTransferSyntax = ts;
        // Only the explicit/implicit choice is taken from the syntax: values are always read
        // little endian and a deflated data set is not inflated, whereas fo-dicom reads Explicit
        // VR Big Endian and Deflated files.
        r.ReadDataset(file.Dataset, ts.IsExplicitVR, stream.Length, false);
    }

    /// <summary>A little-endian DICOM stream reader.</summary>
    private sealed class Reader(BinaryReader input, bool skipLarge)
    {
        private const uint Undefined = 0xFFFFFFFF;
        private const int LargeValue = 64 * 1024;
        public BinaryReader In { get; } = input;
        private Stream S => In.BaseStream;

        public void ReadMeta(DicomFileMetaInformation meta)
        {
            while (S.Length - S.Position >= 8)
            {
                var group = In.ReadUInt16();
                S.Position -= 2;
                if (group != 0x0002) break;
                ReadElement(meta, true);
            }
        }

        /// <summary>Reads elements into <paramref name="ds"/> up to <paramref name="end"/> or an item delimiter.</summary>
        public void ReadDataset(DicomDataset ds, bool explicitVR, long end, bool untilDelimiter)
        {
            while (S.Position < end && S.Length - S.Position >= 8)
            {
                if (In.ReadUInt16() == 0xFFFE)
                {
                    var element = In.ReadUInt16();
                    In.ReadUInt32();
                    if (element == 0xE00D) return;
                    throw new DicomDataException($"Unexpected (FFFE,{element:X4}) at offset {S.Position - 8}.");
                }
                S.Position -= 2;
                ReadElement(ds, explicitVR);
            }
            if (untilDelimiter) throw new DicomDataException("Item delimiter missing.");
        }

        private void ReadElement(DicomDataset ds, bool explicitVR)
        {
            var tag = new DicomTag(In.ReadUInt16(), In.ReadUInt16());
            string vr;
            uint length;
            if (explicitVR)
            {
                vr = Encoding.ASCII.GetString(In.ReadBytes(2));
                if (DicomElement.HasLongLength(vr))
                {
                    In.ReadUInt16();
                    length = In.ReadUInt32();
                }
                else length = In.ReadUInt16();
            }
            else
            {
                vr = tag.DictionaryVR;
                length = In.ReadUInt32();
            }

            if (tag == DicomTag.PixelData && length == Undefined)
            {
                var fragments = new List<IByteBuffer>();
                while (ReadItemHeader() is { } len) fragments.Add(new MemoryByteBuffer(ReadValue(len, skipLarge)));
                if (fragments.Count == 0) throw new DicomDataException("Encapsulated pixel data without offset table.");
                if (!skipLarge) ds.Add(new DicomFragmentSequence(tag, vr == "OW" ? "OB" : vr, fragments[0], fragments.Skip(1).ToList()));
                return;
            }
            // An undefined length outside pixel data is a sequence; UN sequences are implicit VR inside.
            if (vr == "SQ" || length == Undefined)
            {
                bool innerExplicit = explicitVR && vr == "SQ";
                var items = new List<DicomDataset>();
                long seqEnd = length == Undefined ? long.MaxValue : S.Position + length;
                while (S.Position < seqEnd)
                {
                    long itemStart = S.Position;
                    if (ReadItemHeader() is not { } itemLength) break;
                    var item = new DicomDataset { Parent = ds, StreamPosition = itemStart, InternalTransferSyntax = ds.InternalTransferSyntax };
                    ReadDataset(item, innerExplicit, itemLength == Undefined ? long.MaxValue : S.Position + itemLength, itemLength == Undefined);
                    items.Add(item);
                }
                ds.Add(new DicomSequence(tag, items));
                return;
            }
            var data = ReadValue(length, skipLarge && length > LargeValue);
            if (!(skipLarge && length > LargeValue)) ds.Add(DicomElement.Create(tag, vr, data));
        }

        /// <summary>Reads an item tag and returns its length, or null at a sequence delimiter.</summary>
        private uint? ReadItemHeader()
        {
            var (group, element, length) = (In.ReadUInt16(), In.ReadUInt16(), In.ReadUInt32());
            if (group != 0xFFFE) throw new DicomDataException($"Item expected at offset {S.Position - 8}.");
            return element == 0xE000 ? length : element == 0xE0DD ? null : throw new DicomDataException($"Unexpected ({group:X4},{element:X4}).");
        }

        private byte[] ReadValue(uint length, bool skip)
        {
            if (length > S.Length - S.Position) throw new DicomDataException("Value runs past the end of the file.");
            if (!skip) return In.ReadBytes((int)length);
            S.Position += length;
            return [];
        }
    }
}
