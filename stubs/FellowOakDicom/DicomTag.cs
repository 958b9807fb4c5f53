// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
namespace FellowOakDicom;

/// <summary>A (group,element) data element tag; equal tags compare equal.</summary>
public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
{
    // Value representations of the tags this replacement names, for implicit VR reading.
    // Declared before the tag fields so it exists when they are initialised.
    private static readonly Dictionary<uint, string> Vrs = new()
    {
        [0x00020000] = "UL", [0x00020001] = "OB", [0x00020002] = "UI", [0x00020003] = "UI", [0x00020010] = "UI",
        [0x00020012] = "UI", [0x00020013] = "SH", [0x00041130] = "CS", [0x00041200] = "UL", [0x00041202] = "UL",
        [0x00041212] = "US", [0x00041220] = "SQ", [0x00041400] = "UL", [0x00041410] = "US", [0x00041420] = "UL",
        [0x00041430] = "CS", [0x00041500] = "CS", [0x00041510] = "UI", [0x00041511] = "UI", [0x00041512] = "UI",
        [0x00080005] = "CS", [0x00080016] = "UI", [0x00080018] = "UI", [0x00080020] = "DA", [0x00080021] = "DA",
        [0x00080022] = "DA", [0x00080023] = "DA", [0x00080030] = "TM", [0x00080060] = "CS", [0x00080080] = "LO",
        [0x00080081] = "ST", [0x00080090] = "PN", [0x00100010] = "PN", [0x00100020] = "LO", [0x00100030] = "DA",
        [0x00100032] = "TM", [0x00100040] = "CS", [0x00101000] = "LO", [0x00101001] = "PN", [0x00101005] = "PN",
        [0x00101040] = "LO", [0x00101060] = "PN", [0x00102154] = "SH", [0x00104000] = "LT", [0x00181164] = "DS",
        [0x00182010] = "DS", [0x0020000D] = "UI", [0x0020000E] = "UI", [0x00280002] = "US", [0x00280004] = "CS",
        [0x00280006] = "US", [0x00280008] = "IS", [0x00280010] = "US", [0x00280011] = "US", [0x00280030] = "DS",
        [0x00280034] = "IS", [0x00280100] = "US", [0x00280101] = "US", [0x00280102] = "US", [0x00280103] = "US",
        [0x00281050] = "DS", [0x00281051] = "DS", [0x00281052] = "DS", [0x00281053] = "DS", [0x7FE00010] = "OW",
    };

    /// <summary>
    /// A tag built here gets its dictionary VR only from the short Vrs table or the group-length
    /// and private-creator rules. Any other standard tag is UN, so it is read as UN under implicit
    /// VR, and a string set through AddOrUpdate is stored as LO. fo-dicom's full dictionary gives
    /// such a tag its real VR.
    /// </summary>
    public DicomTag(ushort group, ushort element) { Group = group; Element = element; }

    public ushort Group { get; }
    public ushort Element { get; }

    /// <summary>The dictionary VR: UL for group lengths, LO for private creators, UN when unknown.</summary>
    internal string DictionaryVR => Vrs.TryGetValue(((uint)Group << 16) | Element, out var vr) ? vr
        : Element == 0 ? "UL"
        : Group % 2 == 1 && Element is >= 0x10 and <= 0xFF ? "LO"
        : "UN";

    public static readonly DicomTag SpecificCharacterSet = new(0x0008, 0x0005);
    public static readonly DicomTag SOPClassUID = new(0x0008, 0x0016);
    public static readonly DicomTag StudyDate = new(0x0008, 0x0020);
    public static readonly DicomTag SeriesDate = new(0x0008, 0x0021);
    public static readonly DicomTag AcquisitionDate = new(0x0008, 0x0022);
    public static readonly DicomTag ContentDate = new(0x0008, 0x0023);
    public static readonly DicomTag Modality = new(0x0008, 0x0060);
    public static readonly DicomTag PatientName = new(0x0010, 0x0010);
    public static readonly DicomTag PatientID = new(0x0010, 0x0020);
    public static readonly DicomTag PatientBirthDate = new(0x0010, 0x0030);
    public static readonly DicomTag PatientSex = new(0x0010, 0x0040);
    public static readonly DicomTag ImagerPixelSpacing = new(0x0018, 0x1164);
    public static readonly DicomTag NominalScannedPixelSpacing = new(0x0018, 0x2010);
    public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D);
    public static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002);
    public static readonly DicomTag NumberOfFrames = new(0x0028, 0x0008);
    public static readonly DicomTag Rows = new(0x0028, 0x0010);
    public static readonly DicomTag Columns = new(0x0028, 0x0011);
    public static readonly DicomTag PixelSpacing = new(0x0028, 0x0030);
    public static readonly DicomTag PixelAspectRatio = new(0x0028, 0x0034);
    public static readonly DicomTag BitsAllocated = new(0x0028, 0x0100);
    public static readonly DicomTag PixelRepresentation = new(0x0028, 0x0103);
    public static readonly DicomTag ReferencedFileID = new(0x0004, 0x1500);
    public static readonly DicomTag PixelData = new(0x7FE0, 0x0010);

    // Tags used only inside this replacement.
    internal static readonly DicomTag MediaStorageSOPClassUID = new(0x0002, 0x0002);
    internal static readonly DicomTag MediaStorageSOPInstanceUID = new(0x0002, 0x0003);
    internal static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010);
    internal static readonly DicomTag ImplementationClassUID = new(0x0002, 0x0012);
    /// <summary>
    /// SOPInstanceUID and the tags after it are public fields of DicomTag in fo-dicom; here they
    /// are internal, so code outside this assembly must build them with the constructor.
    /// </summary>
    internal static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018);
    internal static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004);
    internal static readonly DicomTag PlanarConfiguration = new(0x0028, 0x0006);
    internal static readonly DicomTag BitsStored = new(0x0028, 0x0101);
    internal static readonly DicomTag WindowCenter = new(0x0028, 0x1050);
    internal static readonly DicomTag WindowWidth = new(0x0028, 0x1051);
    internal static readonly DicomTag RescaleIntercept = new(0x0028, 0x1052);
    internal static readonly DicomTag RescaleSlope = new(0x0028, 0x1053);
    internal static readonly DicomTag OffsetOfFirstRootRecord = new(0x0004, 0x1200);
    internal static readonly DicomTag DirectoryRecordSequence = new(0x0004, 0x1220);
    internal static readonly DicomTag OffsetOfNextRecord = new(0x0004, 0x1400);
    internal static readonly DicomTag OffsetOfLowerLevelRecord = new(0x0004, 0x1420);

    public bool Equals(DicomTag? other) => other is not null && other.Group == Group && other.Element == Element;
    public override bool Equals(object? obj) => Equals(obj as DicomTag);
    public override int GetHashCode() => (Group << 16) | Element;
    public int CompareTo(DicomTag? other) => other is null ? 1 : ((uint)GetHashCode()).CompareTo((uint)other.GetHashCode());
    public static bool operator ==(DicomTag? a, DicomTag? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(DicomTag? a, DicomTag? b) => !(a == b);
    public override string ToString() => $"({Group:X4},{Element:X4})";
}
