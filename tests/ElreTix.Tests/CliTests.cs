/*
 * Drives CliSendClient against a CliListenerService started inside the test process, checking what
 * a send queues, what it refuses and why, and how a second launch reaches the registered window.
 * The console is redirected to string writers so the client's messages can be asserted.
 * WithListener starts the listener before the client body and stops it afterwards, even when an
 * assertion fails. Test folders live in a per-instance temporary directory. The copies a send
 * makes are found through the ElreTix-send-* directories in the system temp path, which the tests
 * count before and after.
 */
using System.Threading.Channels;
using ElreTix.Configuration;
using ElreTix.Models;
using ElreTix.Services;
using FellowOakDicom;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ElreTix.Tests;

/// <summary>
/// <c>--send</c> and the second-launch signal over the named pipe, with the listener and the
/// command line in this process. The tests share the pipe name, so they run one after another.
/// </summary>
public sealed class CliTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elretix-cli-").FullName;
    /// <summary>
    /// Unbounded, so the submitter can queue a job without a reader, and the tests then read it
    /// with TryRead.
    /// </summary>
    private readonly Channel<StudyJob> _queue = Channel.CreateUnbounded<StudyJob>();
    /// <summary>
    /// Every test starts licensed; the refusal theory turns this off itself.
    /// </summary>
    private readonly SeatGate _gate = new();
    private readonly UiActivation _activation = new(NullLogger<UiActivation>.Instance);
    /// <summary>
    /// Separate writers let tests tell standard output (success messages) from standard error
    /// (refusals).
    /// </summary>
    private readonly StringWriter _out = new(), _err = new();

    public CliTests()
    {
        // Console redirection is process-wide, so it must be undone in Dispose for later tests.
        _gate.Set(true);
        Console.SetOut(_out);
        Console.SetError(_err);
    }

    public void Dispose()
    {
        // Restores real console streams with AutoFlush so later output still appears.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        Directory.Delete(_dir, true);
    }

    /// <summary>Runs <paramref name="body"/> while the listener serves the pipe.</summary>
    private async Task WithListener(Action body)
    {
        var opt = Options.Create(new AppSettings());
        // Only the submitter shares the test's queue and gate, so whatever the listener accepts is
        // visible through those fields.
        var submitter = new StudySubmitter(_queue, new StudyTracker(), new StudyCancellation(), _gate, NullLogger<StudySubmitter>.Instance);
        using var listener = new CliListenerService(new DicomService(NullLogger<DicomService>.Instance, opt), submitter,
            _activation, NullLogger<CliListenerService>.Instance);
        await listener.StartAsync(CancellationToken.None);
        // The client call is synchronous; Task.Run moves it off the test's thread while the
        // listener serves. The finally frees the shared pipe name for the next test.
        try { await Task.Run(body); }
        finally { await listener.StopAsync(CancellationToken.None); }
    }

    private string Folder(string name, bool withStudy)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        // A non-DICOM file, so the tests can check that only DICOM files are copied and counted.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an image");
        if (withStudy)
            for (var i = 1; i <= 2; i++)
            {
                var ds = new DicomDataset();
                // Both files carry the same study UID, so a send should yield one study with two
                // files.
                ds.AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.826.0.1.3680043.2.1125.7");
                ds.AddOrUpdate(DicomTag.PatientID, "P-7");
                ds.AddOrUpdate(DicomTag.PatientName, "Novak^Ana");
                ds.AddOrUpdate(DicomTag.Modality, "PX");
                new DicomFile(ds).Save(Path.Combine(folder, $"IM{i}"));
            }
        return folder;
    }

    /// <summary>
    /// Directories the send client leaves in the system temp path; compared before and after to
    /// show refused copies are removed.
    /// </summary>
    private static string[] JobDirs() => Directory.GetDirectories(Path.GetTempPath(), "ElreTix-send-*");

    [Fact]
    public async Task Send_queues_the_study_of_a_folder_as_copies()
    {
        var folder = Folder("study", withStudy: true);
        await WithListener(() => Assert.Equal(0, CliSendClient.Run([folder])));

        Assert.Contains("Queued 1 study(ies) with 2 file(s)", _out.ToString());
        Assert.True(_queue.Reader.TryRead(out var job));
        // The study UID and patient ID come from the DICOM headers written by Folder.
        Assert.Equal(("1.2.826.0.1.3680043.2.1125.7", "P-7"), (job.StudyInstanceUid, job.Patient.ExternalId));
        Assert.Equal(["IM1", "IM2"], job.Files.Select(f => f.Name).Order());
        // The pipeline deletes the copies when done; the user's own files and the copies stay until then.
        Assert.True(job.DeleteSourceFilesAlways);
        Assert.All(job.Files, f => Assert.True(f.Exists && !f.FullName.StartsWith(folder, StringComparison.Ordinal)));
        // notes.txt plus the two DICOM files: the user's folder is left as it was.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        // The copied files sit two directory levels below the job directory.
        var jobDir = job.Files[0].Directory!.Parent!.Parent!.FullName;
        Assert.Equal(2, Directory.GetFiles(jobDir, "*", SearchOption.AllDirectories).Length);   // notes.txt is gone
        Directory.Delete(jobDir, true);
    }

    [Theory]
    [InlineData(false, true, "No DICOM study found")]
    [InlineData(true, false, "Not licensed right now: no seat")]
    public async Task Send_is_refused_with_the_reason(bool withStudy, bool licensed, string reason)
    {
        // With licensed false, "no seat" is the reason expected in the error text.
        _gate.Set(licensed, "no seat");
        var folder = Folder("refused", withStudy);
        var before = JobDirs();
        // Exit code 1 marks a refusal.
        await WithListener(() => Assert.Equal(1, CliSendClient.Run([folder])));

        Assert.Contains(reason, _err.ToString());
        Assert.False(_queue.Reader.TryRead(out _));
        Assert.Equal(before, JobDirs());   // the refused copies are removed
    }

    [Fact]
    public async Task Second_launch_brings_the_registered_window_forward()
    {
        var shown = 0;
        await WithListener(() =>
        {
            Assert.False(CliSendClient.TryActivateRunningInstance());   // no window registered yet
            // The callback counts its calls and returns true, which TryActivateRunningInstance
            // reports back.
            _activation.Register(() => ++shown > 0);
            Assert.True(CliSendClient.TryActivateRunningInstance());
        });
        // Exactly one call: the first activation, before registration, reached no window.
        Assert.Equal(1, shown);
    }

    [Fact]
    public void Without_a_running_instance_send_fails_and_says_so()
    {
        var before = JobDirs();
        // No listener is started here, so nothing serves the pipe and the client fails on its own.
        Assert.Equal(1, CliSendClient.Run([Folder("alone", withStudy: true)]));
        Assert.Contains("is not running", _err.ToString());
        Assert.Equal(before, JobDirs());
    }
}
