using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ElreTix.Configuration;
using ElreTix.Models;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using FellowOakDicom.IO.Writer;
using FellowOakDicom.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// Reads DICOM files (fo-dicom), groups them into studies and extracts patient metadata,
/// and produces PNG-rendered previews of single images for the Word report.
/// </summary>
public sealed class DicomService
{
    private readonly ILogger<DicomService> _log;
    private readonly bool _mergeIntraoral;

    /// <summary>
    /// Optional rescue encoding for patient names — the <c>Drarotec:FallbackTextEncoding</c>
    /// setting. Used only when a DICOM file declares no character set, declares ASCII, or
    /// declares UTF-8 while its name bytes are not valid UTF-8.
    /// </summary>
    private readonly Encoding? _fallbackText;

    /// <summary>UTF-8 decoding that *throws* on malformed input instead of substituting U+FFFD.</summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Modalities that are not image data (structured reports, presentation states, key objects,
    /// encapsulated documents) — they carry file-meta but no pixels and can never become a
    /// study, so they are left out of the pipeline instead of leaking into the "read anyway"
    /// fallback.
    /// </summary>
    private static readonly HashSet<string> NonImageModalities = new(StringComparer.OrdinalIgnoreCase)
    {
        "SR", "PR", "KO", "DOC",
    };

    /// <summary>
    /// Intraoral-camera SOP Classes — <b>Intra-oral Radiography</b> (both presentation-LUT
    /// variants), the class every intraoral camera and intraoral X-ray uses. A series sent
    /// under one of these counts as intraoral whatever its <i>Modality</i> says; only the
    /// device mis-typing its modality (or sending none) is trusted enough to matter here.
    /// </summary>
    private static readonly HashSet<string> IntraoralSopClasses = new(StringComparer.Ordinal)
    {
        "1.2.840.10008.5.1.4.1.1.1.3",     // Intra-oral Radiography
        "1.2.840.10008.5.1.4.1.1.1.3.1",   // Intra-oral Radiography — For Presentation
    };

    /// <summary>
    /// Runs once before any instance, so every file read already sees the aliases.
    /// </summary>
    static DicomService()
    {
        // Aliases for non-standard spellings of character sets that some imaging software writes.
        DicomCharsetAliases.Register();
    }

    public DicomService(ILogger<DicomService> log, IOptions<AppSettings> opt)
    {
        _log = log;
        _mergeIntraoral = opt.Value.Drarotec.MergeIntraoralByDate;

        // Rescue encoding for non-ASCII patient names. Default (blank) disables it, so
        // behaviour is unchanged. A typo or an unsupported name is logged and ignored rather
        // than breaking every study.
        var name = opt.Value.Drarotec.FallbackTextEncoding?.Trim() ?? "";
        if (name.Length > 0)
        {
            try
            {
                // A bad name leaves _fallbackText null, which disables the rescue.
                _fallbackText = Encoding.GetEncoding(name);
            }
            catch (Exception ex)
            {
                _log.LogWarning("Drarotec:FallbackTextEncoding '{Name}' is not a known encoding ({Error}) — ignored.",
                    name, ex.Message);
            }
        }
    }

    /// <summary>
    /// <see langword="true"/> when <paramref name="path"/> is a readable DICOM object. The content check
    /// covers the common situation where an export tool downloads instances with an empty extension.
    /// </summary>
    public bool IsDicomFile(string path)
    {
        // A .dcm extension is accepted without reading the file, so such files always take the
        // DICOM path in rendering and size reading.
        if (path.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            using var fs = File.OpenRead(path);
            // 128-byte preamble plus the 4-byte "DICM" marker; anything shorter cannot hold it.
            if (fs.Length < 132) return false;
            fs.Seek(128, SeekOrigin.Begin); // DICM magic follows the 128-byte preamble
            Span<byte> magic = stackalloc byte[4];
            return fs.Read(magic) == 4
                   && magic[0] == 'D' && magic[1] == 'I' && magic[2] == 'C' && magic[3] == 'M';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// <see langword="true"/> when <paramref name="path"/> is named <c>DICOMDIR</c>.
    /// </summary>
    public static bool IsDicomDir(string path)
        => string.Equals(Path.GetFileName(path), "DICOMDIR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Expands any DICOMDIR among <paramref name="files"/> into the image files it references, deduplicated
    /// against what is already listed. Everything else passes through unchanged.
    /// </summary>
    public List<string> ExpandDicomDirs(IEnumerable<string> files)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string f)
        {
            // Duplicates are detected on the full path, case-insensitively, but the spelling first
            // listed is what is kept. Files listed directly before a DICOMDIR therefore win over
            // its references.
            if (seen.Add(Path.GetFullPath(f))) result.Add(f);
        }

        foreach (var f in files)
        {
            if (!IsDicomDir(f))
            {
                Add(f);
                continue;
            }

            var referenced = ReadDicomDir(f);
            // null means unreadable; an empty list still logs its counts.
            if (referenced == null) continue; // unreadable — already logged

            var before = result.Count;
            foreach (var r in referenced) Add(r);
            _log.LogDebug("DICOMDIR {Path}: {Count} referenced file(s) found ({New} new).",
                f, referenced.Count, result.Count - before);
        }

        return result;
    }

    /// <summary>
    /// Resolves a DICOMDIR to the paths of the files it references, or null when the file cannot be
    /// parsed at all.
    ///
    /// <para>Every directory record is walked recursively; each <c>ReferencedFileID</c> is resolved
    /// relative to the directory containing the DICOMDIR. Referenced files that do not exist on disk,
    /// or whose ids resolve outside that directory, are counted and left out.</para>
    /// </summary>
    public List<string>? ReadDicomDir(string path)
    {
        try
        {
            var dir = DicomDirectory.Open(path);

            // Referenced file ids are relative to the DICOMDIR's own directory.
            var root = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            var files = new List<string>();
            var missing = 0;
            var outside = 0;

            void Walk(IEnumerable<DicomDirectoryRecord> records)
            {
                foreach (var record in records)
                {
                    if (record.TryGetValues<string>(DicomTag.ReferencedFileID, out var components)
                        && components.Length > 0)
                    {
                        // GetFullPath collapses ".." components so the containment check sees the
                        // real target. A rooted component makes Path.Combine discard everything
                        // before it, and that case is caught as outside too.
                        var candidate = Path.GetFullPath(Path.Combine(
                            new[] { root }.Concat(components.Select(p => p.Trim())).ToArray()));
                        if (!IsWithinDirectory(root, candidate))
                            outside++;
                        else if (File.Exists(candidate))
                            files.Add(candidate);
                        else
                            missing++;
                    }
                    // Recursion continues for every record, including patient, study and series
                    // records that carry no file id.
                    Walk(record.LowerLevelDirectoryRecordCollection);
                }
            }
            Walk(dir.RootDirectoryRecordCollection);

            if (missing > 0)
                _log.LogDebug("DICOMDIR {Path}: {Missing} referenced file(s) not present (already processed, or the export is incomplete).",
                    path, missing);
            if (outside > 0)
                _log.LogWarning("DICOMDIR {Path}: {Outside} referenced file id(s) point outside its directory and were ignored.",
                    path, outside);
            return files;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DICOMDIR {Path} could not be read — its files are only processed if they arrive directly.", path);
            return null;
        }
    }

    /// <summary><see langword="true"/> when the full path <paramref name="candidate"/> lies inside <paramref name="root"/>.</summary>
    private static bool IsWithinDirectory(string root, string candidate)
    {
        // With no root directory every reference counts as outside and is ignored.
        if (string.IsNullOrEmpty(root)) return false;
        var rel = Path.GetRelativePath(root, candidate);
        // Only ".." as a whole component counts as escaping, so a file named "..x" inside root
        // stays allowed. GetRelativePath returns the candidate unchanged when it lies on another
        // drive, hence the rooted check.
        return rel != ".."
               && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(rel);
    }

    /// <summary>Reads the dataset of each file, groups them by Study Instance UID and returns the studies.</summary>
    public IEnumerable<StudyJob> GroupIntoStudies(IEnumerable<string> files)
    {
        var map = new Dictionary<string, StudyJob>(StringComparer.Ordinal);

        // Per-study intraoral verdict, kept apart from the job so the output DTO stays focused
        // on what the UI and the run record need.
        var info = new Dictionary<string, MergeInfo>(StringComparer.Ordinal);

        foreach (var file in files)
        {
            DicomDataset ds;
            try
            {
                // SkipLargeTags avoids loading pixel data, which grouping does not need.
                var dicomFile = DicomFile.Open(file, FileReadOption.SkipLargeTags);
                // A DICOMDIR is recognised by its media storage class, whatever its file name.
                if (dicomFile.FileMetaInfo?.MediaStorageSOPClassUID == DicomUID.MediaStorageDirectoryStorage)
                    continue; // a DICOMDIR — its referenced images are processed on their own
                ds = dicomFile.Dataset;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Skipping unreadable DICOM: {Path}", file);
                continue;
            }

            var modality = ds.GetSingleValueOrDefault(DicomTag.Modality, "");

            // Structured reports, presentation states, key objects and document encapsulations
            // are not image data, so they cannot be a study.
            if (NonImageModalities.Contains(modality))
            {
                _log.LogDebug("Skipping non-image DICOM object ({Modality}): {Path}", modality, file);
                continue;
            }

            var studyUid = ds.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "");
            // Files without a Study Instance UID in one directory become one study; the key is
            // compared ordinally.
            if (string.IsNullOrWhiteSpace(studyUid))
            {
                // Fallback: treat the whole containing directory as one study.
                studyUid = "NO_STUDY_UID:" + (Path.GetDirectoryName(file) ?? file);
            }

            // Patient, modality, date and source path come from the first file seen for a study;
            // later files only add to Files, so input order decides which file's metadata wins.
            if (!map.TryGetValue(studyUid, out var job))
            {
                job = new StudyJob
                {
                    StudyInstanceUid = studyUid,
                    Patient = ExtractPatient(ds),
                    Modality = ds.GetSingleValueOrDefault(DicomTag.Modality, ""),
                    StudyDate = ParseDicomDate(ds.GetSingleValueOrDefault(DicomTag.StudyDate, "")),
                    SourcePath = Path.GetDirectoryName(file) ?? file,
                };
                map[studyUid] = job;

                // Merge info exists only when merging is on; MergeIntraoral tolerates a missing
                // entry.
                if (_mergeIntraoral)
                    info[studyUid] = ReadMergeInfo(ds, modality);
            }

            job.Files.Add(new FileInfo(file));
        }

        // Without merging, each Study Instance UID yields exactly one job.
        return _mergeIntraoral ? MergeIntraoral(map, info) : map.Values;
    }

    /// <summary>
    /// What the merge pass needs to know about one study's first file, read from the same
    /// dataset that supplies the patient.
    /// </summary>
    /// <param name="Intraoral">The series is an intraoral capture by either signal below.</param>
    /// <param name="PatientKey">The patient's stable id, or <c>""</c> when none is declared.</param>
    /// <param name="Date">
    /// The first date present among study, series, acquisition and content date, in that order.
    /// </param>
    private sealed record MergeInfo(bool Intraoral, string PatientKey, DateOnly? Date);

    private static MergeInfo ReadMergeInfo(DicomDataset ds, string modality)
    {
        var sop = ds.GetSingleValueOrDefault(DicomTag.SOPClassUID, "");
        var intraoral = modality.Equals("IO", StringComparison.OrdinalIgnoreCase)
                     || modality.Equals("IOXRAY", StringComparison.OrdinalIgnoreCase)
                     || IntraoralSopClasses.Contains(sop);

        // Drarotec keys patients by PatientID. When it is blank (some intraoral cameras send
        // no id at all) the name and date of birth are the next-best stable identity; without
        // either we do not guess.
        var id = ds.GetSingleValueOrDefault(DicomTag.PatientID, "").Trim();
        // The "id:" and "name:" prefixes keep a PatientID from ever matching a name key. The name
        // is upper-cased so case differences still group. A missing birth date leaves the key
        // ending in "|". This reads the name as fo-dicom decodes it, without the fallback
        // encoding.
        var key = id.Length > 0
            ? "id:" + id
            : (ds.GetSingleValueOrDefault(DicomTag.PatientName, "").Trim() is { Length: > 0 } name
                ? "name:" + name.ToUpperInvariant()
                + "|" + ds.GetSingleValueOrDefault(DicomTag.PatientBirthDate, "").Trim()
                : "");

        DateOnly? date = null;
        // The first date that parses wins, so an unparseable study date falls through to the
        // series date.
        foreach (var tag in new[] { DicomTag.StudyDate, DicomTag.SeriesDate,
            DicomTag.AcquisitionDate, DicomTag.ContentDate })
        {
            date = ParseDicomDate(ds.GetSingleValueOrDefault(tag, ""));
            if (date != null) break;
        }

        return new MergeInfo(intraoral, key, date);
    }

    /// <summary>
    /// Collapses the intraoral studies of one patient-day into one study.
    ///
    /// <para>Only <i>intraoral</i> studies with a patient key and a date merge, and only within one
    /// calendar day. All other studies are kept as they are.</para>
    ///
    /// <para>The merged study is keyed by the day and a hash of the patient key; it takes patient,
    /// modality, date and <see cref="StudyJob.SourcePath"/> from the first study in ordinal UID
    /// order and collects the files of all merged studies.</para>
    /// </summary>
    private IEnumerable<StudyJob> MergeIntraoral(
        Dictionary<string, StudyJob> groups, Dictionary<string, MergeInfo> info)
    {
        var result = new List<StudyJob>();
        var buckets = new Dictionary<string, List<(string Uid, StudyJob Job)>>(StringComparer.Ordinal);

        foreach (var (uid, job) in groups)
        {
            // A study missing from info, not intraoral, without a patient key or without any date
            // is never merged.
            if (info.TryGetValue(uid, out var i) && i.Intraoral && i.PatientKey.Length > 0
                && i.Date is { } date)
            {
                // The key is "IO-DATE:", the eight-digit day, ":" and 12 hex characters, so the
                // raw patient key never appears in the study id.
                var bucket = $"IO-DATE:{date:yyyyMMdd}:{ShortHash(i.PatientKey)}";
                if (!buckets.TryGetValue(bucket, out var list))
                    buckets[bucket] = list = new();
                list.Add((uid, job));
                continue;
            }

            result.Add(job); // not a merge candidate — kept verbatim
        }

        foreach (var (bucket, gathered) in buckets)
        {
            // A lone candidate keeps its real Study Instance UID. Only buckets of two or more get
            // the synthetic key.
            if (gathered.Count == 1)
            {
                result.Add(gathered[0].Job); // nothing to merge
                continue;
            }

            // The first study in ordinal UID order leads the merged study.
            gathered.Sort((a, b) => string.CompareOrdinal(a.Uid, b.Uid));
            var lead = gathered[0].Job;

            var merged = new StudyJob
            {
                StudyInstanceUid = bucket,
                Patient = lead.Patient,
                Modality = lead.Modality,
                StudyDate = info[gathered[0].Uid].Date,
                SourcePath = lead.SourcePath,
            };
            foreach (var (_, job) in gathered)
                merged.Files.AddRange(job.Files);

            result.Add(merged);
            _log.LogDebug("Intraoral: {Studies} DICOM studies of one patient from {Date:yyyy-MM-dd} merged into {Key} ({Files} file(s)).",
                gathered.Count, merged.StudyDate, bucket, merged.Files.Count);
        }

        return result;
    }

    /// <summary>A short, stable hash of pseudonymous identifying text (`PatientID` or name+DOB) for
    /// grouping. The raw string is never used.</summary>
    private static string ShortHash(string s)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 12);

    public PatientInfo ExtractPatient(DicomDataset ds)
    {
        var dicomName = DecodePatientName(ds);
        var (first, last) = SplitName(dicomName);
        return new PatientInfo
        {
            ExternalId = ds.GetSingleValueOrDefault(DicomTag.PatientID, ""),
            // Printable() leaves correctly decoded names unchanged and replaces characters that
            // a wrong character set turned into replacement or invisible characters.
            FirstName = Printable(first),
            LastName = Printable(last),
            BirthDate = ParseDicomDate(ds.GetSingleValueOrDefault(DicomTag.PatientBirthDate, "")),
            Sex = NormalizeSex(ds.GetSingleValueOrDefault(DicomTag.PatientSex, "")),
        };
    }

    /// <summary>
    /// Decodes the Patient Name element, applying the configured
    /// <c>Drarotec:FallbackTextEncoding</c> when the name holds non-ASCII bytes and the file
    /// declares no character set, declares ASCII, or declares UTF-8 while its bytes are not valid
    /// UTF-8. Only the first value of the decoded name is kept.
    ///
    /// <para>Every other case is left to fo-dicom's normal decoding:</para>
    /// <list type="bullet">
    ///   <item><description>no fallback configured (the default) → unchanged</description></item>
    ///   <item><description>file declares another character set (e.g. ISO_IR 100) → unchanged</description></item>
    ///   <item><description>file declares several character sets → unchanged</description></item>
    ///   <item><description>name holds no non-ASCII bytes → unchanged</description></item>
    /// </list>
    /// </summary>
    private string? DecodePatientName(DicomDataset ds)
    {
        var fallback = ds.GetSingleValueOrDefault<string>(DicomTag.PatientName, "");
        if (_fallbackText == null)
            return fallback;

        try
        {
            var element = ds.GetDicomItem<DicomElement>(DicomTag.PatientName);
            var raw = element?.Buffer?.Data;
            // A missing element or pure ASCII bytes decode the same under any character set, so
            // the rescue has nothing to change.
            if (raw == null || raw.All(b => b < 0x80))
                return fallback; // no element, or pure ASCII — nothing to rescue

            // Blank values are dropped, so a list whose only other entry is empty counts as one
            // character set.
            var charsets = ds.TryGetValues<string>(DicomTag.SpecificCharacterSet, out var cs) && cs != null
                ? cs.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()
                : Array.Empty<string>();

            // Multi-valued charset (multiple character sets) is beyond this fallback.
            if (charsets.Length > 1) return fallback;

            // An unrecognised name may throw here; the outer catch then returns the normally
            // decoded name.
            var declared = charsets.Length == 0 ? null : DicomEncoding.GetEncoding(charsets[0]);

            bool fallbackApplies;
            string why;
            if (declared == null || declared.CodePage == Encoding.ASCII.CodePage)
            {
                fallbackApplies = true;
                why = charsets.Length == 0 ? "no character set declared" : $"declared '{charsets[0]}' (ASCII)";
            }
            else if (declared.CodePage == Encoding.UTF8.CodePage)
            {
                // Declared UTF-8: the fallback applies only when the bytes are not valid UTF-8.
                bool notUtf8;
                try { StrictUtf8.GetString(raw); notUtf8 = false; }
                catch (DecoderFallbackException) { notUtf8 = true; }

                fallbackApplies = notUtf8;
                // The reason is set either way but only logged when the fallback applies.
                why = $"declared '{charsets[0]}' (UTF-8) but the bytes are not valid UTF-8";
            }
            else
            {
                // Declared sets other than ASCII and UTF-8 are trusted to fo-dicom.
                return fallback; // any other declared character set — fo-dicom decodes it
            }

            if (!fallbackApplies)
                return fallback;

            // Trailing space and NUL padding is trimmed, and only the text before the first
            // backslash is kept, so "A^B\C" yields "A^B".
            var decoded = _fallbackText.GetString(raw).TrimEnd(' ', '\0').Split('\\')[0];

            _log.LogDebug("Patient name: {Why} — decoded as {Encoding} (Drarotec:FallbackTextEncoding).", why, _fallbackText.WebName);
            return decoded;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Patient-name rescue failed; using the name as decoded.");
            return fallback;
        }
    }

    /// <summary>
    /// Checks a DICOM file for a pixel-geometry mismatch or a non-standard character-set spelling
    /// and, when either is repaired, writes a patched copy to a temporary folder and returns it.
    /// Returns <c>null</c> when the file is not DICOM, needs no repair, or the check fails.
    /// </summary>
    public FileInfo? TryRepairForUpload(FileInfo file)
    {
        try
        {
            if (!IsDicomFile(file.FullName)) return null;

            // Opened without SkipLargeTags because the pixel buffer must be measured and the whole
            // dataset saved again.
            var dicomFile = DicomFile.Open(file.FullName);
            var ds = dicomFile.Dataset;

            // Both repairs are separate statements so each always runs. Joined with || the
            // character-set repair would be skipped whenever the geometry was fixed.
            var geometryFixed = RepairPixelGeometry(ds, file.Name);
            var charsetFixed  = RepairCharacterSet(ds, file.Name);

            // null tells the caller to upload the original file.
            if (!(geometryFixed || charsetFixed)) return null;

            var dir = Path.Combine(Path.GetTempPath(), "ElreTix-for-Drarotec", "repair");
            Directory.CreateDirectory(dir);

            // A random file name keeps concurrent repairs from overwriting each other.
            var patched = Path.Combine(dir, $"{Guid.NewGuid():N}.dcm");
            dicomFile.Save(patched);
            return new FileInfo(patched);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Upload-repair check failed for {File}; uploading the file as-is.", file.Name);
            return null;
        }
    }

    /// <summary>
    /// Normalises a non-standard <i>(0008,0005) Specific Character Set</i> value to its standard
    /// spelling, so the scanner accepts the file and treats its text correctly instead of
    /// defaulting to ASCII.
    ///
    /// <para>A value that normalises to UTF-8 is left unchanged when the dataset's top-level
    /// text is not valid UTF-8.</para>
    /// <list type="bullet">
    ///   <item><description>undeclared, empty or already standard → unchanged</description></item>
    /// </list>
    /// </summary>
    private bool RepairCharacterSet(DicomDataset ds, string fileName)
    {
        if (!ds.TryGetValues<string>(DicomTag.SpecificCharacterSet, out var values) || values == null || values.Length == 0)
            return false;

        var canonical = values.Select(v => string.IsNullOrWhiteSpace(v) ? v : DicomCharsetAliases.Canonical(v)).ToArray();
        // Compared with the trimmed originals; blank entries pass through both sides unchanged.
        if (canonical.SequenceEqual(values.Select(v => v?.Trim() ?? v)))
            return false; // nothing non‑standard to normalise

        // Switch to UTF-8 only when the text really is UTF-8.
        if (canonical.Length == 1 && DicomEncoding.GetEncoding(canonical[0]).CodePage == Encoding.UTF8.CodePage
            && !TopLevelTextIsUtf8(ds))
        {
            _log.LogDebug("{File}: declares UTF-8 ('{Old}') but holds non-UTF-8 text — character set left unchanged.", fileName, values[0]);
            return false;
        }

        ds.AddOrUpdate(DicomTag.SpecificCharacterSet, canonical);
        _log.LogInformation("{File}: character set \"{Old}\" is not the standard spelling — uploaded as \"{New}\".",
            fileName, string.Join(@"\", values), string.Join(@"\", canonical));
        return true;
    }

    /// <summary>
    /// <see langword="true"/> when every non-ASCII string element at the top level of the dataset
    /// decodes as strict UTF-8; false for e.g. Latin-1 text.
    /// </summary>
    private static bool TopLevelTextIsUtf8(DicomDataset ds)
    {
        // Only top-level elements are inspected; text inside sequences is not checked.
        foreach (var element in ds.OfType<DicomStringElement>())
        {
            var raw = element.Buffer?.Data;
            if (raw == null || raw.All(b => b < 0x80)) continue;
            try { StrictUtf8.GetString(raw); } catch (DecoderFallbackException) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Rewrites <c>Rows</c> (0028,0010) to match the pixel buffer when the two disagree.
    /// Returns whether anything was changed.
    ///
    /// <para>Only single-frame, unencapsulated data with whole-byte samples is considered, and only
    /// when the buffer holds a whole number of rows (between 8 and 20000). fo-dicom's renderer sizes
    /// its output from the header, so a mismatch would otherwise reject the upload or break
    /// rendering. The pixel buffer itself is never changed.</para>
    /// </summary>
    private bool RepairPixelGeometry(DicomDataset ds, string fileName)
    {
        if (!ds.Contains(DicomTag.PixelData) || !ds.Contains(DicomTag.Rows) || !ds.Contains(DicomTag.Columns))
            return false;
        // An encapsulated buffer holds compressed fragments whose size says nothing about rows.
        if (ds.InternalTransferSyntax.IsEncapsulated)
            return false; // fragments, not one contiguous frame

        var rows = ds.GetSingleValue<ushort>(DicomTag.Rows);
        var columns = ds.GetSingleValue<ushort>(DicomTag.Columns);
        // Absent Bits Allocated is taken as 16 and absent Samples per Pixel as 1.
        var bitsAllocated = ds.GetSingleValueOrDefault(DicomTag.BitsAllocated, (ushort)16);
        var samples = ds.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, (ushort)1);

        if (ds.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1) != 1 || bitsAllocated % 8 != 0)
            return false; // multi-frame / packed bits — the buffer length is not rows×stride

        // long keeps the product from overflowing. Example: 512 columns × 1 sample × 2 bytes =
        // 1024 bytes per row; a 524 288-byte buffer then holds 512 rows.
        long rowBytes = (long)columns * samples * (bitsAllocated / 8);
        // Zero columns, samples or bits allocated make the row stride zero.
        if (rowBytes <= 0) return false;

        var pixelData = ds.GetDicomItem<DicomItem>(DicomTag.PixelData) as DicomElement;
        // A Pixel Data item that is not a plain element counts as size 0 and is left alone.
        var actual = pixelData?.Buffer.Size ?? 0;
        if (actual == 0 || actual == rowBytes * rows)
            return false; // unreadable, or consistent

        // A buffer with a partial row cannot be described by any Rows value.
        if (actual % rowBytes != 0)
            return false; // the buffer is not a whole number of rows

        var rowsByBuffer = actual / rowBytes;
        // 20000 also stays below the ushort limit of Rows.
        if (rowsByBuffer == rows || rowsByBuffer < 8 || rowsByBuffer > 20000)
            return false;

        // Columns is trusted; only Rows follows the buffer.
        ds.AddOrUpdate(DicomTag.Rows, new ushort[] { (ushort)rowsByBuffer });
        _log.LogWarning(
            "{File}: pixel buffer does not match its header (declared {Rows} rows, buffer holds {Actual}) — a repaired copy is uploaded instead. Consider reporting this to the imaging-software vendor.",
            fileName, rows, rowsByBuffer);
        return true;
    }

    /// <summary>
    /// Renders an image to PNG for the Word report. DICOM objects go through
    /// <see cref="RenderDicom"/>, other image files through <see cref="RasterCodec"/>; a file that
    /// cannot be rendered is logged and skipped (<c>null</c>).
    /// </summary>
    public RenderedImage? TryRenderImage(FileInfo file)
    {
        try
        {
            RasterBuffer raster;
            if (!IsDicomFile(file.FullName))
            {
                raster = RasterCodec.Decode(file.FullName);

                // 16-bit grayscale is windowed to the 0.5–99.5 % percentiles.
                if (raster.Layout == RasterLayout.Gray16)
                    raster = RasterCodec.StretchToGray8(raster, 0.005, 0.995) ?? RasterCodec.ToBgra32(raster);
            }
            else
            {
                raster = RenderDicom(file.FullName);
            }

            return new RenderedImage(file.Name, RasterCodec.EncodePng(raster), raster.Width, raster.Height);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not render {File} for the Word report; skipping the image.", file.Name);
            return null;
        }
    }

    /// <summary>
    /// Renders a DICOM object to an 8-bit BGRA raster (top-down, one row every
    /// <c>Width × 4</c> bytes, alpha forced opaque, B/G/R left in stored order).
    /// </summary>
    public static RasterBuffer RenderDicom(string path)
    {
        using var image = new DicomImage(path).RenderImage();
        var pixels = image.AsBytes();
        var width = image.Width;
        var height = image.Height;

        // The length is checked before the alpha loop writes into the buffer.
        if (pixels == null || pixels.Length < width * height * 4)
            throw new InvalidDataException(
                $"fo-dicom rendered {pixels?.Length ?? 0} bytes for a {width}×{height} image.");

        // Alpha is not always written — force it opaque.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

        return new RasterBuffer(width, height, RasterLayout.Bgra32, pixels);
    }

    /// <summary>
    /// Reads the pixel dimensions of a file — <c>(0028,0010)</c>/<c>(0028,0011)</c> for DICOM
    /// objects (large tags skipped), <see cref="RasterCodec.Identify"/> for anything
    /// else. A file that cannot be read yields <c>null</c> (logged); a <c>0×0</c> header counts as
    /// unreadable.
    /// </summary>
    public PixelSize? TryReadPixelSize(FileInfo file)
    {
        try
        {
            if (IsDicomFile(file.FullName))
            {
                var ds = DicomFile.Open(file.FullName, FileReadOption.SkipLargeTags).Dataset;
                var rows = ds.GetSingleValueOrDefault(DicomTag.Rows, (ushort)0);
                var columns = ds.GetSingleValueOrDefault(DicomTag.Columns, (ushort)0);
                // Missing Rows or Columns default to 0 and so yield null.
                return rows > 0 && columns > 0 ? new PixelSize(columns, rows) : null;
            }
            else
            {
                var size = RasterCodec.Identify(file.FullName);
                return size is (var w, var h) ? new PixelSize(w, h) : null;
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not read the pixel size of {File}.", file.Name);
            return null;
        }
    }

    /// <summary>
    /// Makes a decoded string safe for storage and display by replacing with <c>?</c> the
    /// replacement character U+FFFD, lone surrogate halves, and characters in the categories
    /// control, format, private use and unassigned. A surrogate pair is judged as one character
    /// and replaced by a single <c>?</c>. When anything was replaced, the result is trimmed.
    /// </summary>
    public static string Printable(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Surrogate pairs are evaluated together, never as halves.
        var chars = value.ToCharArray();
        var changed = false;

        for (var i = 0; i < chars.Length; i++)
        {
            var ch = chars[i];

            // GetUnicodeCategory(string, int) reads the whole code point, so the pair is judged as
            // one character.
            if (char.IsHighSurrogate(ch) && i + 1 < chars.Length && char.IsLowSurrogate(chars[i + 1]))
            {
                // One complete character (possibly private use or unassigned).
                var unicode = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(value, i);
                var remove = unicode == System.Globalization.UnicodeCategory.PrivateUse
                          || unicode == System.Globalization.UnicodeCategory.OtherNotAssigned;
                // The '\0' placeholder marks the low half for removal later. A NUL in the input is
                // category Control and becomes '?' below, so only these placeholders are ever
                // '\0'.
                if (remove) { chars[i] = '?'; chars[i + 1] = '\0'; changed = true; } // one '?' for the whole pair
                i++; // the low surrogate is part of this character
                continue;
            }

            // Single char, or a lone surrogate half (surrogates are never kept).
            bool removeSingle = ch == '\uFFFD' || char.IsSurrogate(ch);
            if (!removeSingle)
            {
                var category = char.GetUnicodeCategory(ch);
                removeSingle = category is
                      System.Globalization.UnicodeCategory.Control            // Cc
                   or System.Globalization.UnicodeCategory.Format             // Cf
                   or System.Globalization.UnicodeCategory.PrivateUse         // Co
                   or System.Globalization.UnicodeCategory.OtherNotAssigned;  // Cn
            }

            if (removeSingle)
            {
                chars[i] = '?';
                changed = true;
            }
        }

        if (!changed) return value; // common path, no change

        // Drop the placeholders left by replaced surrogate pairs and trim.
        return new string(chars.Where(ch => ch != '\0').ToArray()).Trim();
    }

    private static (string first, string last) SplitName(string dicomName)
    {
        if (string.IsNullOrWhiteSpace(dicomName)) return ("", "");
        // DICOM person names are Family^Given^…; only the first two components are used.
        var parts = dicomName.Split('^');
        var last = parts.Length > 0 ? parts[0].Trim() : "";
        var first = parts.Length > 1 ? parts[1].Trim() : "";
        // When both parts are empty, e.g. "^", the whole trimmed value becomes the last name.
        if (string.IsNullOrEmpty(first) && string.IsNullOrEmpty(last)) last = dicomName.Trim();
        return (first, last);
    }

    /// <summary>
    /// Any other value, including null or blank, becomes "".
    /// </summary>
    private static string NormalizeSex(string? s) => s?.Trim().ToUpperInvariant() switch
    {
        "M" => "M",
        "F" => "F",
        "O" => "O",
        _ => "",
    };

    /// <summary>
    /// Parses a DICOM <c>DA</c> value (YYYYMMDD) from its first eight characters; <c>null</c> when
    /// the value is blank, too short or not a valid date.
    /// </summary>
    public static DateOnly? ParseDicomDate(string? yyyymmdd)
        => string.IsNullOrWhiteSpace(yyyymmdd) || yyyymmdd.Length < 8
               || !DateOnly.TryParseExact(yyyymmdd[..8], "yyyyMMdd", out var d)
               ? null
               : d;
}
