// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
namespace FellowOakDicom;

/// <summary>A DICOM unique identifier with its name; equal UIDs compare equal.</summary>
public sealed class DicomUID : IEquatable<DicomUID>
{
    private static readonly Dictionary<string, string> Names = new()
    {
        ["1.2.840.10008.1.3.10"] = "Media Storage Directory Storage",
        ["1.2.840.10008.1.2"] = "Implicit VR Little Endian",
        ["1.2.840.10008.1.2.1"] = "Explicit VR Little Endian",
        ["1.2.840.10008.1.2.4.50"] = "JPEG Baseline (Process 1)",
        ["1.2.840.10008.1.2.4.51"] = "JPEG Extended (Process 2 & 4)",
    };

    internal DicomUID(string uid) { UID = uid; Name = Names.GetValueOrDefault(uid, uid); }

    public string UID { get; }

    /// <summary>The UID's name when known, otherwise the UID itself.</summary>
    public string Name { get; }

    public static readonly DicomUID MediaStorageDirectoryStorage = new("1.2.840.10008.1.3.10");

    public bool Equals(DicomUID? other) => other is not null && other.UID == UID;
    public override bool Equals(object? obj) => Equals(obj as DicomUID);
    public override int GetHashCode() => UID.GetHashCode();
    public static bool operator ==(DicomUID? a, DicomUID? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(DicomUID? a, DicomUID? b) => !(a == b);
    public override string ToString() => UID;
}

/// <summary>
/// A transfer syntax. Only little-endian syntaxes are read; every syntax other than the two
/// native ones (and big-endian/deflated, which are refused) holds encapsulated pixel data.
/// </summary>
public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
{
    private DicomTransferSyntax(string uid)
    {
        UID = new DicomUID(uid);
        IsExplicitVR = uid != "1.2.840.10008.1.2";
        IsEncapsulated = uid is not ("1.2.840.10008.1.2" or "1.2.840.10008.1.2.1" or "1.2.840.10008.1.2.2" or "1.2.840.10008.1.2.1.99");
    }

    public DicomUID UID { get; }
    public bool IsEncapsulated { get; }
    internal bool IsExplicitVR { get; }

    public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2");
    public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1");
    public static readonly DicomTransferSyntax JPEGProcess1 = new("1.2.840.10008.1.2.4.50");
    public static readonly DicomTransferSyntax JPEGProcess2_4 = new("1.2.840.10008.1.2.4.51");

    /// <summary>The syntax for a UID read from a file; throws for the ones this reader cannot decode.</summary>
    internal static DicomTransferSyntax Parse(string uid)
    {
        uid = uid.Trim('\0', ' ');
        foreach (var known in new[] { ImplicitVRLittleEndian, ExplicitVRLittleEndian, JPEGProcess1, JPEGProcess2_4 })
            if (known.UID.UID == uid) return known;
        if (uid is "1.2.840.10008.1.2.2" or "1.2.840.10008.1.2.1.99" || uid.Length == 0)
            throw new DicomDataException($"Transfer syntax '{uid}' is not supported.");
        return new DicomTransferSyntax(uid);
    }

    public bool Equals(DicomTransferSyntax? other) => other is not null && other.UID == UID;
    public override bool Equals(object? obj) => Equals(obj as DicomTransferSyntax);
    public override int GetHashCode() => UID.GetHashCode();
    public static bool operator ==(DicomTransferSyntax? a, DicomTransferSyntax? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(DicomTransferSyntax? a, DicomTransferSyntax? b) => !(a == b);
    public override string ToString() => UID.Name;
}

/// <summary>Raised for data this replacement cannot read, convert or write.</summary>
public sealed class DicomDataException(string message) : Exception(message);
