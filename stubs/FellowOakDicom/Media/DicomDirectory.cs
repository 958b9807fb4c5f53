// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
namespace FellowOakDicom.Media;

/// <summary>A directory record of a DICOMDIR, with the records one level below it.</summary>
public sealed class DicomDirectoryRecord : DicomDataset
{
    public IEnumerable<DicomDirectoryRecord> LowerLevelDirectoryRecordCollection { get; internal set; } = [];
}

/// <summary>A DICOMDIR: its records linked by the byte offsets they hold into a tree.</summary>
public sealed class DicomDirectory : DicomFile
{
    public IEnumerable<DicomDirectoryRecord> RootDirectoryRecordCollection { get; private set; } = [];

    public static new DicomDirectory Open(string fileName)
    {
        var dir = new DicomDirectory();
        Read(dir, fileName, FileReadOption.Default);
        var items = dir.Dataset.GetDicomItem<DicomSequence>(DicomTag.DirectoryRecordSequence)?.Items
            ?? throw new DicomDataException($"{fileName} holds no directory record sequence.");

        // Each record becomes a DicomDirectoryRecord, found by the file offset its item started at.
        var byOffset = new Dictionary<long, (DicomDataset Item, DicomDirectoryRecord Record)>();
        foreach (var item in items)
        {
            var record = new DicomDirectoryRecord();
            foreach (var element in item) record.Add(element);
            byOffset[item.StreamPosition] = (item, record);
        }
        var visited = new HashSet<long>();
        List<DicomDirectoryRecord> Chain(long offset)
        {
            var list = new List<DicomDirectoryRecord>();
            while (offset != 0 && visited.Add(offset) && byOffset.TryGetValue(offset, out var entry))
            {
                list.Add(entry.Record);
                entry.Record.LowerLevelDirectoryRecordCollection = Chain(entry.Item.GetSingleValueOrDefault(DicomTag.OffsetOfLowerLevelRecord, 0L));
                offset = entry.Item.GetSingleValueOrDefault(DicomTag.OffsetOfNextRecord, 0L);
            }
            return list;
        }
        dir.RootDirectoryRecordCollection = Chain(dir.Dataset.GetSingleValueOrDefault(DicomTag.OffsetOfFirstRootRecord, 0L));
        return dir;
    }
}
