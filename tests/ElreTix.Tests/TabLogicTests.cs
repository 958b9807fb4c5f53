/*
 * Tests for what the Upload and Images tabs decide before queuing a study. TabLogic.Collect walks
 * the given paths, grouping DICOM files into studies, gathering loose images into one study
 * without a UID and counting other files as skipped. DefaultType, ToJob and FetchedJob turn the
 * results into StudyJob records, and StudySubmitter pushes those onto a channel. The first test
 * follows files on disk through Collect and ToJob into the queue. The second checks that an
 * imaging source's DeletesFetchedFiles flag reaches the job.
 */
using System.Threading.Channels;
using ElreTix.Configuration;
using ElreTix.Integrations;
using ElreTix.Models;
using ElreTix.Services;
using ElreTix.UI;
using FellowOakDicom;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ElreTix.Tests;

/// <summary>What the Upload and Images tabs decide before they queue a study.</summary>
public sealed class TabLogicTests : IDisposable
{
    /// <summary>
    /// A separate folder for each test instance, deleted on Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("elretix-tabs-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Upload_of_a_folder_queues_its_dicom_study_under_its_uid_and_its_images_as_a_new_study()
    {
        // A subfolder, so the image and text file inside it are found only if Collect searches
        // below the top folder.
        var sub = Directory.CreateDirectory(Path.Combine(_dir, "sub")).FullName;
        // Two DICOM files sharing one study UID and patient, saved without an extension, so they
        // are recognised by content and grouped by UID.
        for (var i = 1; i <= 2; i++)
        {
            var ds = new DicomDataset();
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.826.0.1.3680043.2.1125.9");
            ds.AddOrUpdate(DicomTag.PatientID, "P-9");
            ds.AddOrUpdate(DicomTag.Modality, "PX");
            new DicomFile(ds).Save(Path.Combine(_dir, $"IM{i}"));
        }
        File.WriteAllBytes(Path.Combine(_dir, "a.png"), [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        File.WriteAllBytes(Path.Combine(sub, "b.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46]);
        // The only file that is neither DICOM nor an image, which makes Skipped equal 1.
        File.WriteAllText(Path.Combine(sub, "notes.txt"), "not an image");
        // Default settings; the service is only needed to read the DICOM files.
        var dicom = new DicomService(NullLogger<DicomService>.Instance, Options.Create(new AppSettings()));

        var found = TabLogic.Collect(dicom, [_dir]);

        Assert.Equal(1, found.Skipped);
        // A DICOM study carries its UID, while the loose images come back as one study with an
        // empty UID.
        var study = Assert.Single(found.Studies, s => s.StudyInstanceUid.Length > 0);
        var images = Assert.Single(found.Studies, s => s.StudyInstanceUid.Length == 0);
        // A PX study defaults to PANORAMA; loose images default to PHOTO.
        Assert.Equal(("PANORAMA", "PHOTO"), (TabLogic.DefaultType(study), TabLogic.DefaultType(images)));
        // Sorted so the check does not depend on the order the files were found in.
        Assert.Equal(["a.png", "b.jpg"], images.Files.Select(f => f.Name).Order());

        var queue = Channel.CreateUnbounded<StudyJob>();
        var gate = new SeatGate();
        // The gate is set before any submit.
        gate.Set(true);
        var submitter = new StudySubmitter(queue, new StudyTracker(), new StudyCancellation(), gate, NullLogger<StudySubmitter>.Instance);
        var patient = new PatientInfo { ExternalId = "P-9", LastName = "Novak" };
        // The chosen type "CBCT" and a resolved patient UID override what the files say.
        Assert.True(submitter.TrySubmit(TabLogic.ToJob(study, patient, "CBCT", "drarotec-uid", false)));
        Assert.True(submitter.TrySubmit(TabLogic.ToJob(images, patient, "PHOTO", null, true)));
        // The same DICOM study is not queued twice while it runs.
        Assert.False(submitter.TrySubmit(TabLogic.ToJob(study, patient, "CBCT", null, false)));

        // Take(2) stops the read after the two queued jobs; the channel is never completed, so
        // reading on would wait forever.
        var jobs = queue.Reader.ReadAllAsync().ToBlockingEnumerable().Take(2).ToList();
        Assert.Equal("1.2.826.0.1.3680043.2.1125.9", jobs[0].StudyInstanceUid);
        Assert.Equal(("CBCT", "drarotec-uid", 2), (jobs[0].StudyTypeOverride, jobs[0].ResolvedPatientUid, jobs[0].Files.Count));
        // Loose images get a generated UID with the "MANUAL:" prefix.
        Assert.StartsWith("MANUAL:", jobs[1].StudyInstanceUid);
        // The forceNewPatient argument passes straight through, and both images make it into the
        // job.
        Assert.Equal(("IO", true, 2), (jobs[1].Modality, jobs[1].ForceNewPatient, jobs[1].Files.Count));
        // A manual upload never moves or deletes the user's own files.
        Assert.All(jobs, j => Assert.True(j.LeaveSourceFilesInPlace && !j.DeleteSourceFilesAlways));
        Assert.All(jobs, j => Assert.Equal("Novak", j.Patient.LastName));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Fetched_images_are_deleted_after_the_run_only_when_the_source_made_copies(bool copies)
    {
        var row = new ImagingPatientRow("R-1", "Ana", "Novak", new DateOnly(1980, 6, 12), "F", null, 2);

        // Builds the job straight from a search row and the fetched file paths, without touching
        // the files.
        var job = TabLogic.FetchedJob(new Source(copies), row, ["x.dcm", "y.jpg"], "FMX");

        // DeleteSourceFilesAlways copies the source's DeletesFetchedFiles.
        Assert.Equal(copies, job.DeleteSourceFilesAlways);
        // FullName joins the row's first and last name with a space.
        Assert.Equal(("R-1", "Ana Novak", new DateOnly(1980, 6, 12), "F"),
            (job.Patient.ExternalId, job.Patient.FullName, job.Patient.BirthDate, job.Patient.Sex));
        Assert.Equal(("FMX", 2), (job.StudyTypeOverride, job.Files.Count));
    }

    /// <summary>An imaging source that only says whether its fetched files are its own copies.</summary>
    private sealed class Source(bool copies) : IImagingSource
    {
        public string Description => "test";
        public bool DeletesFetchedFiles => copies;
        /// <summary>
        /// FetchedJob must not call these; any call throws and fails the test.
        /// </summary>
        public Task<List<ImagingPatientRow>> SearchPatientsAsync(string search, CancellationToken ct) => throw new NotSupportedException();
        public Task<List<ImagingImageRow>> GetImagesAsync(string patientId, CancellationToken ct) => throw new NotSupportedException();
        public Task<List<string>> FetchToLocalAsync(string patientId, IReadOnlyList<ImagingImageRow> images, IProgress<int> progress, CancellationToken ct) => throw new NotSupportedException();
    }
}
