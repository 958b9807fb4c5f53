// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using System.Text;

namespace FellowOakDicom;

/// <summary>Maps Specific Character Set terms to .NET encodings.</summary>
public static class DicomEncoding
{
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        ["ISO_IR 6"] = "us-ascii", ["ISO 2022 IR 6"] = "us-ascii", ["ISO_IR 13"] = "shift_jis", ["ISO 2022 IR 13"] = "shift_jis",
        ["ISO_IR 100"] = "iso-8859-1", ["ISO 2022 IR 100"] = "iso-8859-1", ["ISO_IR 101"] = "iso-8859-2", ["ISO 2022 IR 101"] = "iso-8859-2",
        ["ISO_IR 109"] = "iso-8859-3", ["ISO 2022 IR 109"] = "iso-8859-3", ["ISO_IR 110"] = "iso-8859-4", ["ISO 2022 IR 110"] = "iso-8859-4",
        ["ISO_IR 126"] = "iso-8859-7", ["ISO 2022 IR 126"] = "iso-8859-7", ["ISO_IR 127"] = "iso-8859-6", ["ISO 2022 IR 127"] = "iso-8859-6",
        ["ISO_IR 138"] = "iso-8859-8", ["ISO 2022 IR 138"] = "iso-8859-8", ["ISO_IR 144"] = "iso-8859-5", ["ISO 2022 IR 144"] = "iso-8859-5",
        ["ISO_IR 148"] = "iso-8859-9", ["ISO 2022 IR 148"] = "iso-8859-9", ["ISO_IR 149"] = "x-cp20949", ["ISO 2022 IR 149"] = "x-cp20949",
        ["ISO_IR 166"] = "windows-874", ["ISO 2022 IR 166"] = "windows-874", ["ISO_IR 203"] = "iso-8859-15", ["ISO 2022 IR 203"] = "iso-8859-15",
        ["ISO 2022 IR 87"] = "iso-2022-jp", ["ISO 2022 IR 159"] = "iso-2022-jp", ["ISO 2022 IR 58"] = "gb2312",
        ["ISO_IR 192"] = "utf-8", ["GB18030"] = "gb18030", ["GBK"] = "gbk",
    };

    static DicomEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The encoding for a Specific Character Set term; ASCII for an empty or unknown term.</summary>
    public static Encoding GetEncoding(string charset)
    {
        string? name;
        lock (Map) Map.TryGetValue(charset.Trim(), out name);
        try { return name is null ? Encoding.ASCII : Encoding.GetEncoding(name); }
        catch (ArgumentException) { return Encoding.ASCII; }
    }

    /// <summary>Adds or replaces the .NET encoding a term stands for.</summary>
    public static void RegisterEncoding(string charset, string encodingName)
    {
        lock (Map) Map[charset] = encodingName;
    }
}
