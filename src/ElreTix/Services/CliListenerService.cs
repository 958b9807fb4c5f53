using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using ElreTix.Models;

namespace ElreTix.Services;

/// <summary>
/// The running program's end of <see cref="CliProtocol"/>: takes the job directories
/// <c>--send</c> prepares and queues their studies, and brings the window forward for a second
/// launch. Each connection carries one request line <c>verb argument</c> and gets one answer line
/// <c>verb ok|refused message</c>.
/// </summary>
public sealed class CliListenerService(
    DicomService dicom,
    StudySubmitter submitter,
    UiActivation activation,
    ILogger<CliListenerService> log) : BackgroundService
{
    private static readonly EnumerationOptions AllFiles =
        new() { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pipe = CreatePipe();
        while (pipe is not null)
        {
            try { await pipe.WaitForConnectionAsync(stoppingToken); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            // The next instance opens before this one is served and closed: on Linux the pipe
            // closes with its last instance, dropping a client that connects just then.
            var next = CreatePipe();
            _ = ServeAsync(pipe, stoppingToken);
            pipe = next;
        }
    }

    /// <summary>A new instance of the pipe, or null (logged) when it cannot be opened.</summary>
    private NamedPipeServerStream? CreatePipe()
    {
        try { return OpenInstance(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning("The command-line pipe could not be opened ({Error}); --send and a second launch cannot reach this instance.", ex.Message);
            return null;
        }
    }

    private static NamedPipeServerStream OpenInstance()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(CliProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // As the service the pipe belongs to LocalSystem: signed-in users may still talk to it,
        // but not open pipe instances of their own under its name.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(CliProtocol.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            var request = (await reader.ReadLineAsync(ct))?.Split(' ', 2);
            if (request is null) return;
            string verb = request[0], argument = request.Length > 1 ? request[1] : "";
            var (ok, message) = verb switch
            {
                CliProtocol.CommandSend => Send(argument),
                CliProtocol.CommandShowWindow => activation.TryActivate()
                    ? (true, "The window was brought forward.")
                    : (false, "This instance has no window to show."),
                _ => (false, "Unknown command \"" + verb + "\"."),
            };
            await writer.WriteLineAsync($"{verb} {(ok ? "ok" : "refused")} {message}");
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            log.LogDebug("Command-line client went away: {Error}", ex.Message);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "A command-line request failed.");
        }
    }

    /// <summary>
    /// Queues the DICOM studies in a job directory. Once any is queued the directory belongs to
    /// this program: the files it does not queue are deleted now, the rest by the pipeline once
    /// done. A refused directory stays the sender's.
    /// </summary>
    private (bool Ok, string Message) Send(string jobDir)
    {
        if (!Path.IsPathFullyQualified(jobDir) || !Directory.Exists(jobDir))
            return (false, "No such job directory: " + jobDir);
        List<string> files = [];
        List<StudyJob> studies = [];
        // The whole directory is read, so a DICOMDIR's images are among the files already.
        try
        {
            files = [.. Directory.EnumerateFiles(jobDir, "*", AllFiles)];
            studies = [.. dicom.GroupIntoStudies(files.Where(dicom.IsDicomFile))];
        }
        catch (Exception ex)
        {
            return (false, "The files cannot be taken over: " + ex.Message);
        }
        if (studies.Count == 0)
            return (false, "No DICOM study found in the files sent.");

        var queued = new List<StudyJob>();
        var refusals = new List<string>();
        foreach (var job in studies)
        {
            StudySubmitter.MarkManual(job);
            job.DeleteSourceFilesAlways = true;   // copies made for this send, whatever the outcome
            // TrySubmit gives no reason for a duplicate, so that case is named here.
            if (submitter.IsActive(job.StudyInstanceUid)) refusals.Add($"study {job.StudyInstanceUid} is already queued or uploading");
            else if (submitter.TrySubmit(job)) queued.Add(job);
            else refusals.Add(submitter.RefusalMessage);
        }
        var summary = string.Join("; ", refusals.Distinct());
        if (queued.Count == 0)
            return (false, summary);

        var taken = queued.SelectMany(j => j.Files).Select(f => f.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files.Where(f => !taken.Contains(f)))
            try { File.Delete(f); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log.LogDebug("Could not delete {File}: {Error}", f, ex.Message); }
        log.LogInformation("--send: queued {Count} study(ies) from {Dir}.", queued.Count, jobDir);
        return (true, $"Queued {queued.Count} study(ies) with {taken.Count} file(s) for upload."
            + (refusals.Count > 0 ? " Not queued: " + summary : ""));
    }
}
