using ElreTix.Configuration;
using ElreTix.Models;
using FellowOakDicom;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace ElreTix.Services
{
    public sealed record AnonymizedStudy(PatientInfo Patient, IReadOnlyList<FileInfo> Files, DirectoryInfo? TempFolder)
    {
        /// <summary>Deletes the cleaned copies (only the copies — never the originals).</summary>
        public void Cleanup()
        {
            // Deleting only the temp folder leaves passed-through source files untouched, since
            // those are not inside it.
            try { TempFolder?.Delete(recursive: true); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Builds the copy of a patient's study that is handed to Drarotec: either fully
    /// anonymized — direct identifiers removed via fo-dicom's <see cref="DicomAnonymizer"/>
    /// and replaced by a stable pseudonym (patient ID + name), while keeping year of birth
    /// and sex (configurable) so the AI analysis is as useful as possible — or with only
    /// the patient name encrypted. The original files — and therefore the reports written
    /// to the patient's folder — are never modified. Non-DICOM extras (RVG/PNG…) carry
    /// no standard DICOM identifiers and are uploaded as-is.
    /// </summary>
    /// <remarks>
    /// The pseudonym is derived per study (it includes the Study Instance UID), so a job
    /// is expected to hold the files of a single patient and study.
    /// </remarks>
    public sealed class AnonymizerService
    {
        private readonly DrarotecSettings _cfg;
        private readonly DicomService _dicom;
        private readonly ILogger<AnonymizerService> _log;

        public AnonymizerService(IOptions<AppSettings> opt, DicomService dicom, ILogger<AnonymizerService> log)
        {
            _cfg = opt.Value.Drarotec;
            _dicom = dicom;
            _log = log;
        }

        public AnonymizedStudy Anonymize(StudyJob study)
        {
            string pseudonym = Pseudonym(study);
            PatientInfo anonPatient = PseudonymousPatient(study.Patient, pseudonym);

            DirectoryInfo outDir = new DirectoryInfo(
                Path.Combine(Path.GetTempPath(), "ElreTix-for-Drarotec", "anon-" + Guid.NewGuid().ToString("N")));
            outDir.Create();

            var anonymizer = new DicomAnonymizer();
            // Pseudonymous name and ID are set on the profile so the anonymizer writes them
            // instead of blanking those tags.
            anonymizer.Profile.PatientName = pseudonym + "^Anonymous";
            anonymizer.Profile.PatientID   = pseudonym;
            // The birth date and sex are set explicitly below after anonymizing.

            var outFiles = new List<FileInfo>(study.Files.Count);
            int imagesPassedThrough = 0;
            foreach (FileInfo sourceFile in study.Files)
            {
                if (!_dicom.IsDicomFile(sourceFile.FullName))
                {
                    // Raster extras carry no DICOM tags; the PatientInfo is already pseudonymous.
                    outFiles.Add(sourceFile);
                    imagesPassedThrough++;
                    continue;
                }

                // Each file is opened and rewritten in memory only; the result is saved to the
                // temp folder, never back to the source path.
                DicomFile dicomFile = DicomFile.Open(sourceFile.FullName);
                anonymizer.AnonymizeInPlace(dicomFile);

                DicomDataset ds = dicomFile.Dataset;
                // The pseudonymous birth date (January 1st of the year) when kept, otherwise blank.
                ds.AddOrUpdate(DicomTag.PatientBirthDate, new[] { anonPatient.BirthDate?.ToString("yyyyMMdd") ?? "" });
                // Overwrite so "M"/"F" survive even when the input tag was empty/invalid.
                ds.AddOrUpdate(DicomTag.PatientSex, new[] { anonPatient.Sex });

                // A running five-digit number replaces the original file name.
                string outPath = Path.Combine(outDir.FullName, $"{outFiles.Count:D5}.dcm");
                dicomFile.Save(outPath);
                outFiles.Add(new FileInfo(outPath));
            }

            // Count subtracts passed-through extras, so it reports only the DICOM files actually
            // rewritten.
            _log.LogInformation("Anonymized {Count} file(s) for upload as pseudonym {Pseudonym}.",
                outFiles.Count - imagesPassedThrough, pseudonym);
            if (imagesPassedThrough > 0)
                _log.LogInformation("{Count} raster image(s) uploaded as-is (no DICOM tags; the patient record is pseudonymous).",
                    imagesPassedThrough);

            return new AnonymizedStudy(anonPatient, outFiles, outDir);
        }

        /// <summary>
        /// Replaces only the patient name in the DICOM files by its encrypted form
        /// (last^first); ID, birth date and sex stay unchanged. Files without a patient
        /// name and non-DICOM extras are uploaded as-is; a temporary folder is created
        /// only when at least one file is rewritten.
        /// </summary>
        public AnonymizedStudy EncryptNames(StudyJob study)
        {
            var cipher = new NameCipher(_cfg.AnonymizeSalt);
            PatientInfo patient = study.Patient;
            string lastName  = string.IsNullOrWhiteSpace(patient.LastName)  ? "" : cipher.Encrypt(patient.LastName);
            string firstName = string.IsNullOrWhiteSpace(patient.FirstName) ? "" : cipher.Encrypt(patient.FirstName);
            // Null when both name parts are blank; then every file is passed through and no temp
            // folder is made.
            string? encryptedName = lastName.Length + firstName.Length == 0 ? null : lastName + "^" + firstName;

            DirectoryInfo? outDir = null;
            var outFiles = new List<FileInfo>(study.Files.Count);
            int encrypted = 0;
            foreach (FileInfo sourceFile in study.Files)
            {
                if (encryptedName is null || !_dicom.IsDicomFile(sourceFile.FullName))
                {
                    outFiles.Add(sourceFile);
                    continue;
                }

                DicomFile dicomFile = DicomFile.Open(sourceFile.FullName);
                DicomDataset ds = dicomFile.Dataset;
                // Files with a missing or blank patient name keep their original path, so nothing
                // is rewritten for them.
                if (!ds.Contains(DicomTag.PatientName)
                    || ds.GetSingleValueOrDefault<string>(DicomTag.PatientName, "").Trim().Length == 0)
                {
                    outFiles.Add(sourceFile);
                    continue;
                }

                ds.AddOrUpdate(DicomTag.PatientName, new[] { encryptedName });
                // Folder is created lazily on the first rewrite; TempFolder stays null when no
                // file needed changing.
                outDir ??= Directory.CreateDirectory(
                    Path.Combine(Path.GetTempPath(), "ElreTix-for-Drarotec", $"enc-{Guid.NewGuid():N}"));

                string outPath = Path.Combine(outDir.FullName, $"{outFiles.Count:D5}.dcm");
                dicomFile.Save(outPath);
                outFiles.Add(new FileInfo(outPath));
                encrypted++;
            }

            if (encrypted > 0)
                _log.LogInformation("Patient name encrypted in {Count} DICOM file(s) for upload (ID, birth date and sex unchanged).",
                    encrypted);

            return new AnonymizedStudy(patient, outFiles, outDir);
        }

        /// <summary>
        /// The stable placeholder identity for a job, used for the DICOM tags and the
        /// patient record handed to Drarotec instead of the real name.
        /// </summary>
        private string Pseudonym(StudyJob study)
        {
            var p = study.Patient;
            // The external ID wins over name and birth date; with neither, all such patients share
            // "id:" and differ only by study UID.
            string raw = (!string.IsNullOrWhiteSpace(p.ExternalId)
                            ? "id:" + p.ExternalId
                            : !string.IsNullOrWhiteSpace(p.LastName + p.FirstName)
                                ? $"nm:{p.LastName}|{p.FirstName}|{p.BirthDate:yyyy-MM-dd}"
                                : "id:") + "\u001f" + $"su:{study.StudyInstanceUid}";
            // Salt prefix makes the pseudonym unguessable from patient data alone; changing the
            // salt changes every pseudonym.
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(_cfg.AnonymizeSalt + "\u001f" + raw));
            // 16 hex chars = 64 bits: collision-free for any realistic number of patients.
            return "ANON-" + Convert.ToHexString(digest.AsSpan(0, 8));
        }

        /// <summary>
        /// The patient record of this placeholder identity (pseudonym ID, pseudonym name) —
        /// optionally keeping year of birth and sex, per the same setting as the DICOM
        /// cleaning above, so the record handed to Drarotec matches the cleaned files.
        /// </summary>
        private PatientInfo PseudonymousPatient(PatientInfo real, string pseudonym) => new()
        {
            ExternalId = pseudonym,
            FirstName  = "Anonymous",
            LastName   = pseudonym,
            // Keep year of birth and sex like the pseudonymous DICOM; otherwise blank.
            BirthDate  = _cfg.AnonymizeKeepBirthYearAndGender && real.BirthDate is DateOnly d ? new DateOnly(d.Year, 1, 1) : null,
            Sex        = _cfg.AnonymizeKeepBirthYearAndGender ? real.Sex : "",
        };
    }
}
