/*
 * Exercises DicomService (study grouping, DICOMDIR expansion, repair, pixel size, rendering),
 * UploadDownscaler, ImageNormalizerService and AnonymizerService on DICOM, PNG and JPEG files
 * written into a per-instance temporary directory. Image16 builds a small 16-bit grayscale data
 * set with a fixed patient, and Save writes it, optionally transcoded, under that directory. Files
 * the services produce are registered through Track and deleted one by one in Dispose, ignoring
 * failures, before the directory itself is removed. Job builds a StudyJob whose patient matches
 * Image16's defaults, for the anonymizer tests. A round-trip test checks that a saved file reopens
 * with the same values in either VR encoding.
 */
using System.Security.Cryptography;
using System.Text;
using ElreTix.Configuration;
using ElreTix.Models;
using ElreTix.Services;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO.Buffer;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using Image = SixLabors.ImageSharp.Image;

namespace ElreTix.Tests;

/// <summary>The DICOM and image services on files the tests write (fo-dicom replacement in stubs/).</summary>
public sealed class DicomTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elretix-dicom-").FullName;
    private readonly List<FileInfo> _outputs = [];
    /// <summary>
    /// Photometric Interpretation, Window Center, Window Width and Other Patient Names, given by
    /// their standard group and element numbers.
    /// </summary>
    private static readonly DicomTag Photometric = new(0x0028, 0x0004), WindowCenter = new(0x0028, 0x1050),
        WindowWidth = new(0x0028, 0x1051), OtherPatientNames = new(0x0010, 0x1001);

    public void Dispose()
    {
        foreach (var f in _outputs) { try { f.Delete(); } catch { } }
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Returns default settings, with an optional change applied to the Drarotec section before
    /// wrapping them as options.
    /// </summary>
    private static IOptions<AppSettings> Settings(Action<DrarotecSettings>? set = null)
    {
        var s = new AppSettings();
        set?.Invoke(s.Drarotec);
        return Options.Create(s);
    }

    private static DicomService Dicom() => new(NullLogger<DicomService>.Instance, Settings());

    /// <summary>A 16-bit grayscale DX image; the pixel buffer may hold more rows than declared.</summary>
    private static DicomDataset Image16(int w, int h, ushort[] px, string study = "1.2.3", string name = "Doe^Jane", bool signed = false)
    {
        var ds = new DicomDataset()
            .AddOrUpdate(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.1.1")
            .AddOrUpdate(DicomTag.StudyInstanceUID, study).AddOrUpdate(DicomTag.Modality, "DX")
            .AddOrUpdate(DicomTag.StudyDate, "20240305").AddOrUpdate(DicomTag.PatientName, name)
            .AddOrUpdate(DicomTag.PatientID, "P1").AddOrUpdate(DicomTag.PatientSex, "F")
            .AddOrUpdate(DicomTag.PatientBirthDate, "19800506").AddOrUpdate(OtherPatientNames, "Smith^Jane")
            .AddOrUpdate(DicomTag.Rows, (ushort)h).AddOrUpdate(DicomTag.Columns, (ushort)w)
            .AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1).AddOrUpdate(DicomTag.BitsAllocated, (ushort)16)
            .AddOrUpdate(DicomTag.PixelRepresentation, (ushort)(signed ? 1 : 0)).AddOrUpdate(Photometric, "MONOCHROME2");
        // BlockCopy keeps host byte order, which matches DICOM's little-endian pixel data on
        // little-endian machines.
        var bytes = new byte[px.Length * 2];
        Buffer.BlockCopy(px, 0, bytes, 0, bytes.Length);
        // Create with true adds an empty Pixel Data element, and AddFrame appends the whole
        // buffer. So a buffer longer than Rows×Columns stays longer, as the repair test needs.
        DicomPixelData.Create(ds, true).AddFrame(new MemoryByteBuffer(bytes));
        return ds;
    }

    private string Save(DicomDataset ds, string name, DicomTransferSyntax? syntax = null)
    {
        var path = Path.Combine(_dir, name);
        // Names may hold subfolders, such as IMG/A1 for the DICOMDIR test.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var file = new DicomFile(ds);
        (syntax is null ? file : new DicomTranscoder(ds.InternalTransferSyntax, syntax).Transcode(file)).Save(path);
        return path;
    }

    private FileInfo Track(FileInfo? f)
    {
        // A null result fails the test here, before it can reach later asserts.
        Assert.NotNull(f);
        _outputs.Add(f);
        return f;
    }

    [Fact]
    public void GroupIntoStudies_splits_studies_and_reads_patient_and_modality()
    {
        var a1 = Save(Image16(2, 2, new ushort[4]), "a1.dcm");
        // No extension, yet it is still grouped with a1, as the count of 2 below shows.
        var a2 = Save(Image16(2, 2, new ushort[4]), "a2");
        var b = Save(Image16(2, 2, new ushort[4], "1.2.4", "Roe^Rick"), "b.dcm", DicomTransferSyntax.ImplicitVRLittleEndian);

        var studies = Dicom().GroupIntoStudies([a1, a2, b]).OrderBy(s => s.StudyInstanceUid).ToList();

        Assert.Equal(["1.2.3", "1.2.4"], studies.Select(s => s.StudyInstanceUid));
        Assert.Equal(2, studies[0].Files.Count);
        var p = studies[1].Patient;
        // "Roe^Rick" splits into last and first name; birth date 19800506 becomes 6 May 1980.
        Assert.Equal(("Roe", "Rick", "P1", "F", new DateOnly(1980, 5, 6)), (p.LastName, p.FirstName, p.ExternalId, p.Sex, p.BirthDate));
        Assert.Equal("DX", studies[1].Modality);
        Assert.Equal(new DateOnly(2024, 3, 5), studies[1].StudyDate);
    }

    [Fact]
    public void ExpandDicomDirs_follows_the_record_tree_and_GroupIntoStudies_skips_the_DICOMDIR()
    {
        var image = Save(Image16(2, 2, new ushort[4]), Path.Combine("IMG", "A1"));
        var other = Save(Image16(2, 2, new ushort[4]), "other.dcm");
        DicomDataset Record(string type, params string[] fileId)
        {
            // Directory Record Type, with the next-record (0004,1400) and lower-level (0004,1420)
            // offsets set to 0 as placeholders.
            var r = new DicomDataset().AddOrUpdate(new DicomTag(0x0004, 0x1430), type)
                .AddOrUpdate(new DicomTag(0x0004, 0x1400), 0u).AddOrUpdate(new DicomTag(0x0004, 0x1420), 0u);
            return fileId.Length > 0 ? r.AddOrUpdate(DicomTag.ReferencedFileID, fileId) : r;
        }
        DicomDataset[] records = [Record("PATIENT"), Record("STUDY"), Record("IMAGE", "IMG", "A1"), Record("IMAGE", "IMG", "GONE")];
        // Root-record offset (0004,1200) and the Directory Record Sequence (0004,1220) holding the
        // four records.
        var ds = new DicomDataset().AddOrUpdate(new DicomTag(0x0004, 0x1200), 0u).AddOrUpdate(new DicomTag(0x0004, 0x1220), records);
        var file = new DicomFile(ds);
        // Marks the file as a DICOMDIR. The data set has no SOP Class UID that could overwrite
        // this meta value on saving.
        file.FileMetaInfo.AddOrUpdate(new DicomTag(0x0002, 0x0002), DicomUID.MediaStorageDirectoryStorage.UID);
        var path = Path.Combine(_dir, "DICOMDIR");
        file.Save(path);
        // Offsets point at each record's item tag; they keep their size, so a second save keeps the positions.
        var bytes = File.ReadAllBytes(path);
        // Finds each item tag (FFFE,E000) as the little-endian bytes FE FF 00 E0. The four records
        // are the only items, so at[0..3] are their starts in order.
        var at = Enumerable.Range(0, bytes.Length - 3).Where(i => bytes[i] == 0xFE && bytes[i + 1] == 0xFF && bytes[i + 2] == 0 && bytes[i + 3] == 0xE0)
            .Select(i => (uint)i).ToArray();
        // Builds the chain root → PATIENT → (lower) STUDY → (lower) IMAGE A1 → (next) IMAGE GONE.
        ds.AddOrUpdate(new DicomTag(0x0004, 0x1200), at[0]);
        records[0].AddOrUpdate(new DicomTag(0x0004, 0x1420), at[1]);
        records[1].AddOrUpdate(new DicomTag(0x0004, 0x1420), at[2]);
        records[2].AddOrUpdate(new DicomTag(0x0004, 0x1400), at[3]);
        file.Save(path);

        var dicom = Dicom();
        // The DICOMDIR is replaced by the image it references. The record for the missing file
        // GONE adds nothing, and other.dcm passes through in place.
        Assert.Equal([other, image], dicom.ExpandDicomDirs([other, path]));
        Assert.Empty(dicom.GroupIntoStudies([path]));
    }

    [Fact]
    public void TryRepairForUpload_fixes_rows_and_charset_and_TryReadPixelSize_reads_the_result()
    {
        var dicom = Dicom();
        // A misspelt character set (which DicomService's aliases still decode) and more pixel rows than declared.
        var ds = Image16(4, 4, new ushort[40]).AddOrUpdate(DicomTag.SpecificCharacterSet, "iso-ir-100")
            .AddOrUpdate(DicomTag.PatientName, "Müller^Jörg");
        var broken = new FileInfo(Save(ds, "broken.dcm"));

        var repaired = Track(dicom.TryRepairForUpload(broken));

        var read = DicomFile.Open(repaired.FullName).Dataset;
        Assert.Equal("ISO_IR 100", read.GetSingleValue<string>(DicomTag.SpecificCharacterSet));
        Assert.Equal("Müller", dicom.ExtractPatient(read).LastName);
        // PixelSize is (width, height): the repair makes the rows 40 / 4 = 10.
        Assert.Equal(new PixelSize(4, 10), dicom.TryReadPixelSize(repaired));
        // A file with nothing to repair gives null rather than a copy.
        Assert.Null(dicom.TryRepairForUpload(new FileInfo(Save(Image16(4, 4, new ushort[16]), "fine.dcm"))));
        var png = Path.Combine(_dir, "p.png");
        RasterCodec.SavePng(new RasterBuffer(5, 3, RasterLayout.Gray8, new byte[15]), png);
        Assert.Equal(new PixelSize(5, 3), dicom.TryReadPixelSize(new FileInfo(png)));
    }

    [Theory]
    [InlineData("MONOCHROME2", false, null, new ushort[] { 100, 200, 300, 400 }, new byte[] { 0, 85, 170, 255 })]
    [InlineData("MONOCHROME1", false, null, new ushort[] { 100, 200, 300, 400 }, new byte[] { 255, 170, 85, 0 })]
    [InlineData("MONOCHROME2", true, null, new ushort[] { 0xFF9C, 0, 100, 200 }, new byte[] { 0, 85, 170, 255 })]
    [InlineData("MONOCHROME2", false, "200.5", new ushort[] { 100, 200, 300, 400 }, new byte[] { 0, 128, 255, 255 })]
    public void RenderDicom_windows_16_bit_grayscale(string photometric, bool signed, string? center, ushort[] px, byte[] expected)
    {
        // Without a window the values span 100..400, so steps of 100 give 0, 85, 170, 255. Signed
        // 0xFF9C is −100, so the signed row has the same spacing and the same result.
        var ds = Image16(4, 1, px, signed: signed).AddOrUpdate(Photometric, photometric);
        if (center != null) ds.AddOrUpdate(WindowCenter, center).AddOrUpdate(WindowWidth, "201");

        var raster = DicomService.RenderDicom(Save(ds, "r.dcm"));

        Assert.Equal((4, 1, RasterLayout.Bgra32), (raster.Width, raster.Height, raster.Layout));
        // Bgra32 puts blue first; the gray levels are equal in B, G and R, so the blue byte is
        // checked.
        Assert.Equal(expected, Enumerable.Range(0, 4).Select(i => raster.Pixels[i * 4]));
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(255, raster.Pixels[i * 4 + 3]));
    }

    [Fact]
    public void UploadDownscaler_shrinks_DICOM_and_PNG_and_scales_pixel_spacing()
    {
        var dicom = Dicom();
        var downscaler = new UploadDownscaler(new ResilientTranscoderManager(), NullLogger<UploadDownscaler>.Instance);
        // Pixel Spacing is row spacing then column spacing: 0.1 between rows, 0.2 between columns.
        var ds = Image16(30, 7, Enumerable.Repeat((ushort)1000, 210).ToArray())
            .AddOrUpdate(DicomTag.PixelSpacing, 0.1, 0.2).AddOrUpdate(DicomTag.PixelAspectRatio, "1", "2");
        var big = new FileInfo(Save(ds, "big.dcm"));

        var small = DicomFile.Open(Track(downscaler.TryDownscale(big, 10, dicom)).FullName).Dataset;

        // A limit of 10 scales 30×7 by 3: 10 columns and 7 / 3 = 2 rows, rounded down.
        Assert.Equal((10, 2), (small.GetSingleValue<int>(DicomTag.Columns), small.GetSingleValue<int>(DicomTag.Rows)));
        // Each axis scales by its own ratio: columns 0.2 × 30/10 = 0.6, rows 0.1 × 7/2 = 0.35.
        Assert.Equal([0.35, 0.6], small.GetValues<double>(DicomTag.PixelSpacing).Select(v => Math.Round(v, 6)));
        Assert.False(small.Contains(DicomTag.PixelAspectRatio));
        // The source is uniformly 1000, so every resampled pixel must stay 1000.
        Assert.All(DicomPixelData.Create(small).GetFrame(0).Data.Chunk(2), s => Assert.Equal(1000, BitConverter.ToUInt16(s)));
        // Already within a limit of 30 wide, so nothing is written.
        Assert.Null(downscaler.TryDownscale(big, 30, dicom));

        var png = Path.Combine(_dir, "big.png");
        RasterCodec.SavePng(new RasterBuffer(30, 7, RasterLayout.Gray8, new byte[210]), png);
        Assert.Equal<(int, int)?>((10, 2), RasterCodec.Identify(Track(downscaler.TryDownscale(new FileInfo(png), 10, dicom)).FullName));
    }

    [Fact]
    public void Compressed_DICOM_is_uploaded_as_it_is_and_keeps_its_fragments()
    {
        var jpeg = Path.Combine(_dir, "colour.jpg");
        using (var img = new Image<Rgb24>(40, 30, new Rgb24(200, 40, 10))) img.SaveAsJpeg(jpeg);
        var ds = new DicomDataset(DicomTransferSyntax.JPEGProcess1)
            .AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.5").AddOrUpdate(DicomTag.Modality, "IO")
            .AddOrUpdate(DicomTag.Rows, (ushort)30).AddOrUpdate(DicomTag.Columns, (ushort)40)
            .AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1).AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
        // The whole JPEG file becomes one fragment of JPEG Baseline pixel data.
        DicomPixelData.Create(ds, true).AddFrame(new MemoryByteBuffer(File.ReadAllBytes(jpeg)));
        var file = new FileInfo(Save(ds, "jpeg.dcm"));

        var read = DicomFile.Open(file.FullName);
        Assert.Equal(DicomTransferSyntax.JPEGProcess1, read.FileMetaInfo.TransferSyntax);
        var jpegBytes = File.ReadAllBytes(jpeg);
        // A fragment is padded to even length, so only the JPEG's own length is compared.
        Assert.Equal(jpegBytes, DicomPixelData.Create(read.Dataset).GetFrame(0).Data[..jpegBytes.Length]); // plus even-length padding
        var normalizer = new ImageNormalizerService(NullLogger<ImageNormalizerService>.Instance, Settings(), new ResilientTranscoderManager());
        Assert.Null(normalizer.TryNormalize(file)); // 3-component embedded JPEG: left as it is
        var downscaler = new UploadDownscaler(new ResilientTranscoderManager(), NullLogger<UploadDownscaler>.Instance);
        Assert.Null(downscaler.TryDownscale(file, 10, Dicom())); // no codec here
        Assert.Throws<DicomDataException>(() => DicomService.RenderDicom(file.FullName));
    }

    [Fact]
    public void ImageNormalizer_stretches_a_16_bit_PNG_and_leaves_a_colour_JPEG()
    {
        var normalizer = new ImageNormalizerService(NullLogger<ImageNormalizerService>.Instance, Settings(), new ResilientTranscoderManager());
        var png = Path.Combine(_dir, "deep.png");
        using (var img = new Image<L16>(200, 1))
        {
            // Values 1000 to 4980 in steps of 20: a narrow 16-bit range the normalizer should
            // stretch to 8 bits.
            for (int x = 0; x < 200; x++) img[x, 0] = new L16((ushort)(1000 + 20 * x));
            img.SaveAsPng(png, new PngEncoder { BitDepth = PngBitDepth.Bit16, ColorType = PngColorType.Grayscale });
        }
        var jpeg = Path.Combine(_dir, "colour");
        using (var img = new Image<Rgb24>(8, 8, new Rgb24(200, 40, 10))) img.SaveAsJpeg(jpeg);

        var gray = RasterCodec.Decode(Track(normalizer.TryNormalize(new FileInfo(png))).FullName);

        Assert.Equal((200, 1, RasterLayout.Gray8), (gray.Width, gray.Height, gray.Layout));
        // The ends of the range land near black and white, allowing a little for rounding.
        Assert.InRange(gray.Pixels[0], 0, 8);
        Assert.InRange(gray.Pixels[199], 247, 255);
        Assert.Null(normalizer.TryNormalize(new FileInfo(jpeg)));
        // The file has no extension, so its type is detected from its content.
        Assert.Equal(".jpg", ImageNormalizerService.DetectUploadExtension(jpeg, ""));
        Assert.Equal(".dcm", ImageNormalizerService.DetectUploadExtension(Save(Image16(1, 1, [0]), "noext"), ""));
    }

    private static StudyJob Job(params string[] files) => new()
    {
        StudyInstanceUid = "1.2.3",
        Patient = new PatientInfo { ExternalId = "P1", LastName = "Doe", FirstName = "Jane", Sex = "F", BirthDate = new DateOnly(1980, 5, 6) },
        Files = files.Select(f => new FileInfo(f)).ToList(),
    };

    [Fact]
    public void Anonymize_replaces_the_identity_and_keeps_birth_year_and_sex()
    {
        var png = Path.Combine(_dir, "x.png");
        // Only the first four bytes of a PNG signature, enough for a non-DICOM file the anonymizer
        // should pass through.
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47]);
        var anonymizer = new AnonymizerService(Settings(d => d.AnonymizeSalt = "salt"), Dicom(), NullLogger<AnonymizerService>.Instance);

        var result = anonymizer.Anonymize(Job(Save(Image16(2, 2, new ushort[4]), "a.dcm"), png));
        try
        {
            var pseudonym = result.Patient.ExternalId;
            // ANON- plus 16 hexadecimal digits.
            Assert.Matches("^ANON-[0-9A-F]{16}$", pseudonym);
            var ds = DicomFile.Open(result.Files[0].FullName).Dataset;
            Assert.Equal(pseudonym + "^Anonymous", ds.GetSingleValue<string>(DicomTag.PatientName));
            Assert.Equal(pseudonym, ds.GetSingleValue<string>(DicomTag.PatientID));
            // Birth date 19800506 keeps only its year (19800101); sex is kept.
            Assert.Equal(("19800101", "F"), (ds.GetSingleValue<string>(DicomTag.PatientBirthDate), ds.GetSingleValue<string>(DicomTag.PatientSex)));
            Assert.Equal("", ds.GetSingleValueOrDefault(OtherPatientNames, ""));
            Assert.Equal(png, result.Files[1].FullName);
        }
        finally { result.Cleanup(); }
    }

    [Fact]
    public void EncryptNames_writes_a_name_that_the_salt_decrypts()
    {
        var source = Save(Image16(2, 2, new ushort[4]), "e.dcm");
        var anonymizer = new AnonymizerService(Settings(d => d.AnonymizeSalt = "salt"), Dicom(), NullLogger<AnonymizerService>.Instance);

        var result = anonymizer.EncryptNames(Job(source));
        try
        {
            var ds = DicomFile.Open(result.Files[0].FullName).Dataset;
            var parts = ds.GetSingleValue<string>(DicomTag.PatientName).Split('^');
            // Each name component becomes text in the base32 alphabet of RFC 4648.
            Assert.All(parts, p => Assert.Matches("^[A-Z2-7]+$", p));
            Assert.Equal(["Doe", "Jane"], parts.Select(p => Decrypt(p, "salt")));
            // Only names are encrypted; the patient ID stays, and the source file keeps the plain
            // name.
            Assert.Equal("P1", ds.GetSingleValue<string>(DicomTag.PatientID));
            Assert.Equal("Doe^Jane", DicomFile.Open(source).Dataset.GetSingleValue<string>(DicomTag.PatientName));
        }
        finally { result.Cleanup(); }
    }

    /// <summary>The inverse of NameCipher.Encrypt, from the format its summary describes.</summary>
    private static string Decrypt(string text, string salt)
    {
        // Base32 decoding: each character adds 5 bits, and a byte is emitted whenever 8 or more
        // are buffered; leftover bits under 8 are dropped. "Doe" is 8 + 3 = 11 bytes, 88 bits,
        // written as 18 characters (90 bits), so 2 bits are dropped.
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text)
        {
            buffer = buffer << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            if ((bits += 5) >= 8) bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        // Both keys come from HKDF-SHA256 over the salt as key material, 32 bytes each, told apart
        // only by their info strings.
        byte[] Key(string info) => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(salt), 32, info: Encoding.UTF8.GetBytes(info));
        var iv = bytes.Take(8).ToArray();
        // The first 8 bytes are the IV. Byte i is XORed with byte i % 32 of HMAC(name key, IV
        // followed by the 4-byte block number i / 32), so each 32-byte block uses a fresh
        // keystream.
        var data = bytes.Skip(8).Select((b, i) => (byte)(b ^ HMACSHA256.HashData(Key("ElreTix name key"), iv.Concat(BitConverter.GetBytes(i / 32)).ToArray())[i % 32])).ToArray();
        // The IV must equal the first 8 bytes of an HMAC over the plaintext. It is derived from
        // the name, so the same name and salt always give the same text.
        Assert.Equal(iv, HMACSHA256.HashData(Key("ElreTix name iv"), data).Take(8));
        return Encoding.UTF8.GetString(data);
    }

    [Fact]
    public void A_saved_file_opens_with_the_same_values_in_either_VR_encoding()
    {
        // A value as small as 1e-7 in Pixel Spacing and a nested sequence item test that decimal
        // strings and sequences survive both encodings.
        var ds = Image16(2, 1, [7, 65535]).AddOrUpdate(DicomTag.PixelSpacing, 0.125, 1e-7)
            .AddOrUpdate(new DicomTag(0x0008, 0x1115), new DicomDataset().AddOrUpdate(DicomTag.PatientID, "nested"));
        foreach (var syntax in new[] { DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian })
        {
            var path = Save(ds, "rt.dcm", syntax);
            // The second save has no syntax, so it keeps the syntax the file was read in, and that
            // must still be the one first chosen.
            var again = DicomFile.Open(Save(DicomFile.Open(path).Dataset, "rt2.dcm")).Dataset;

            Assert.Equal(syntax, again.InternalTransferSyntax);
            Assert.Equal("Doe^Jane", again.GetSingleValue<string>(DicomTag.PatientName));
            Assert.Equal([0.125, 1e-7], again.GetValues<double>(DicomTag.PixelSpacing));
            Assert.Equal((ushort)2, again.GetSingleValue<ushort>(DicomTag.Columns));
            // Pixel values 7 and 65535 as little-endian byte pairs.
            Assert.Equal(new byte[] { 7, 0, 255, 255 }, DicomPixelData.Create(again).GetFrame(0).Data);
            Assert.Equal("nested", again.GetDicomItem<DicomSequence>(new DicomTag(0x0008, 0x1115))!.Items[0].GetSingleValue<string>(DicomTag.PatientID));
        }
    }
}
