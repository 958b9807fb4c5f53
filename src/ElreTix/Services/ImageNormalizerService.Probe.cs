namespace ElreTix.Services;

/// <summary>Header probes of <see cref="ImageNormalizerService"/>: DICOM magic and JPEG component count.</summary>
public sealed partial class ImageNormalizerService
{
    /// <summary>True when the file holds "DICM" after the 128-byte Part 10 preamble.</summary>
    private static bool IsDicomMagic(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> magic = stackalloc byte[4];
            fs.Seek(128, SeekOrigin.Begin);
            return fs.Read(magic) == 4 && magic.SequenceEqual("DICM"u8);
        }
        catch { return false; }
    }

    /// <summary>
    /// The number of colour components in the JPEG's frame header (SOF0–SOF15), or 0 when the
    /// file is not a JPEG or has no frame header.
    /// </summary>
    private static int JpegComponentCount(string path)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (r.ReadByte() != 0xFF || r.ReadByte() != 0xD8) return 0;
            while (true)
            {
                if (r.ReadByte() != 0xFF) return 0;
                byte marker = r.ReadByte();
                while (marker == 0xFF) marker = r.ReadByte(); // fill bytes
                if (marker is 0xD9 or 0xDA) return 0;         // end of image / scan before any frame
                if (marker is 0x01 or >= 0xD0 and <= 0xD7) continue; // markers without a length
                int length = r.ReadByte() << 8 | r.ReadByte();
                // SOFn are C0–CF except DHT (C4), JPG (C8) and DAC (CC); Nf follows P, Y and X.
                if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                {
                    r.ReadBytes(5);
                    return r.ReadByte();
                }
                r.BaseStream.Seek(length - 2, SeekOrigin.Current);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }
}
