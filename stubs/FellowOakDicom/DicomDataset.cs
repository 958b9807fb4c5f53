// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using System.Buffers.Binary;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace FellowOakDicom;

/// <summary>A DICOM data set: its items in tag order, with typed access to their values.</summary>
public class DicomDataset : IEnumerable<DicomItem>
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SortedDictionary<DicomTag, DicomItem> _items = new();

    public DicomDataset() { }

    public DicomDataset(DicomTransferSyntax internalTransferSyntax) => InternalTransferSyntax = internalTransferSyntax;

    /// <summary>The syntax the data set was read in and is written in (Explicit VR Little Endian for a new one).</summary>
    public DicomTransferSyntax InternalTransferSyntax { get; internal set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

    /// <summary>The data set holding this one as a sequence item; its character set applies here too.</summary>
    internal DicomDataset? Parent { get; set; }

    /// <summary>Where this data set began in the file it was read from (for DICOMDIR offsets).</summary>
    internal long StreamPosition { get; set; }

    public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

    public T? GetDicomItem<T>(DicomTag tag) where T : DicomItem => _items.GetValueOrDefault(tag) as T;

    public DicomDataset Remove(params DicomTag[] tags)
    {
        foreach (var tag in tags) _items.Remove(tag);
        return this;
    }

    public T GetSingleValue<T>(DicomTag tag) =>
        TryGetValues<T>(tag, out var v) && v.Length > 0 ? v[0] : throw new DicomDataException($"{tag} holds no value.");

    /// <summary>The first value, or <paramref name="defaultValue"/> when the element is absent, empty or not convertible.</summary>
    public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
    {
        try { return TryGetValues<T>(tag, out var v) && v.Length > 0 ? v[0] : defaultValue; }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
    }

    public T[] GetValues<T>(DicomTag tag) =>
        TryGetValues<T>(tag, out var v) ? v : throw new DicomDataException($"{tag} is not in the data set.");

    /// <summary>All values of the element converted to <typeparamref name="T"/>; false when it is absent or not an element.</summary>
    public bool TryGetValues<T>(DicomTag tag, [NotNullWhen(true)] out T[]? values)
    {
        values = null;
        if (_items.GetValueOrDefault(tag) is not DicomElement el) return false;
        values = ReadValues(el).Select(v => v is T t ? t
            : typeof(T) == typeof(string) ? (T)(object)Convert.ToString(v, Inv)!
            : (T)Convert.ChangeType(v, typeof(T), Inv)).ToArray();
        return true;
    }

    /// <summary>
    /// Sets the element to <paramref name="values"/>, encoded in the VR the element or the tag has;
    /// data sets as values make a sequence.
    /// </summary>
    public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
    {
        if (values is DicomDataset[] items)
        {
            foreach (var item in items) item.Parent = this;
            _items[tag] = new DicomSequence(tag, [.. items]);
            return this;
        }
        var vr = _items.GetValueOrDefault(tag)?.VR is { } old && old != "UN" ? old : tag.DictionaryVR;
        if (vr == "UN") vr = values switch
        {
            ushort[] => "US", short[] => "SS", uint[] => "UL", int[] => "SL",
            float[] => "FL", double[] => "FD", byte[] => "OB", _ => "LO",
        };
        _items[tag] = DicomElement.Create(tag, vr, Encode(tag, vr, values.Cast<object>().ToArray()));
        return this;
    }

    internal void Add(DicomItem item) => _items[item.Tag] = item;

    /// <summary>The encoding of this data set's text, from its own or its parent's Specific Character Set.</summary>
    internal Encoding TextEncoding =>
        TryGetValues<string>(DicomTag.SpecificCharacterSet, out var cs) && cs.FirstOrDefault(c => c.Length > 0) is { } term
            ? DicomEncoding.GetEncoding(term)
            : Parent?.TextEncoding ?? Encoding.ASCII;

    /// <summary>Text VRs are in the data set's character set; other strings, and that term itself, are ASCII.</summary>
    private Encoding EncodingFor(DicomTag tag, string vr) =>
        vr is "LO" or "LT" or "PN" or "SH" or "ST" or "UC" or "UT" && tag != DicomTag.SpecificCharacterSet ? TextEncoding : Encoding.ASCII;

    private object[] ReadValues(DicomElement el)
    {
        var d = el.Buffer.Data;
        if (el is DicomStringElement)
        {
            var text = EncodingFor(el.Tag, el.VR).GetString(d);
            if (text.TrimEnd(' ', '\0').Length == 0) return [];
            return el.VR is "LT" or "ST" or "UT" or "UR" ? [text.TrimEnd(' ', '\0')]
                : text.Split('\\').Select(s => (object)s.Trim(' ', '\0')).ToArray();
        }
        int size = el.VR switch { "US" or "SS" or "OW" => 2, "UL" or "SL" or "FL" or "OL" or "OF" or "AT" => 4, "FD" or "OD" or "SV" or "UV" => 8, _ => 1 };
        var vals = new object[d.Length / size];
        for (int i = 0; i < vals.Length; i++)
        {
            var s = d.AsSpan(i * size, size);
            vals[i] = el.VR switch
            {
                "US" or "OW" => BinaryPrimitives.ReadUInt16LittleEndian(s),
                "SS" => BinaryPrimitives.ReadInt16LittleEndian(s),
                "UL" or "OL" or "AT" => BinaryPrimitives.ReadUInt32LittleEndian(s),
                "SL" => BinaryPrimitives.ReadInt32LittleEndian(s),
                "FL" or "OF" => BinaryPrimitives.ReadSingleLittleEndian(s),
                "FD" or "OD" => BinaryPrimitives.ReadDoubleLittleEndian(s),
                "SV" => BinaryPrimitives.ReadInt64LittleEndian(s),
                "UV" => BinaryPrimitives.ReadUInt64LittleEndian(s),
                _ => s[0],
            };
        }
        return vals;
    }

    private byte[] Encode(DicomTag tag, string vr, object[] values)
    {
        if (DicomElement.IsStringVR(vr))
        {
            var parts = values.Select(v => vr == "DS" ? DecimalString(Convert.ToDouble(v, Inv))
                : vr == "IS" ? Convert.ToInt64(v, Inv).ToString(Inv) : Convert.ToString(v, Inv) ?? "").ToArray();
            DicomValidation.Check(tag, vr, parts);
            var bytes = EncodingFor(tag, vr).GetBytes(string.Join('\\', parts));
            return Pad(bytes, vr == "UI" ? (byte)0 : (byte)' ');
        }
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        foreach (var v in values)
            switch (vr)
            {
                case "US" or "OW": w.Write(Convert.ToUInt16(v, Inv)); break;
                case "SS": w.Write(Convert.ToInt16(v, Inv)); break;
                case "UL" or "OL" or "AT": w.Write(Convert.ToUInt32(v, Inv)); break;
                case "SL": w.Write(Convert.ToInt32(v, Inv)); break;
                case "FL" or "OF": w.Write(Convert.ToSingle(v, Inv)); break;
                case "FD" or "OD": w.Write(Convert.ToDouble(v, Inv)); break;
                case "SV": w.Write(Convert.ToInt64(v, Inv)); break;
                case "UV": w.Write(Convert.ToUInt64(v, Inv)); break;
                default: w.Write(Convert.ToByte(v, Inv)); break;
            }
        return Pad(ms.ToArray(), 0);
    }

    internal static byte[] Pad(byte[] b, byte pad) => b.Length % 2 == 0 ? b : [.. b, pad];

    /// <summary>A DS value: the shortest round-trip form, shortened to the 16 characters DS allows.</summary>
    private static string DecimalString(double v)
    {
        var s = v.ToString("R", Inv);
        for (int p = 15; s.Length > 16 && p > 0; p--) s = v.ToString("G" + p, Inv);
        return s;
    }

    /// <summary>A copy whose sequences are copied too; elements are immutable and shared.</summary>
    internal DicomDataset Clone(DicomDataset? parent = null)
    {
        var copy = new DicomDataset { InternalTransferSyntax = InternalTransferSyntax, Parent = parent };
        foreach (var item in _items.Values)
            copy.Add(item is DicomSequence sq ? new DicomSequence(sq.Tag, sq.Items.Select(i => i.Clone(copy)).ToList()) : item);
        return copy;
    }

    public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
