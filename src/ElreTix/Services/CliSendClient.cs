using System.IO.Pipes;
using System.Security.Principal;

namespace ElreTix.Services;

/// <summary>
/// The command-line end of <see cref="CliProtocol"/>: <c>--send</c> copies the given folders and
/// files into a job directory of their own and hands it to the running program, and a second
/// launch asks the running program to show its window.
/// </summary>
public static class CliSendClient
{
    /// <summary>How long to look for the running program's pipe.</summary>
    private const int ConnectTimeoutMs = 2000;

    /// <summary>
    /// <c>--send &lt;folder or files…&gt;</c>: the exit code is 0 when the running program queued the
    /// studies, 1 when it refused them or no instance is running (the reason is printed).
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine($"Usage: {AppIdentity.ExeName} --send <folder or files…>");
            return 1;
        }
        if (args.FirstOrDefault(a => !File.Exists(a) && !Directory.Exists(a)) is { } missing)
        {
            Console.Error.WriteLine("Not found: " + missing);
            return 1;
        }

        // The copies go to a directory of this user's, which the program may read and delete even
        // when it runs as the service; the user's own files are never touched.
        string jobDir = Path.Combine(Path.GetTempPath(), "ElreTix-send-" + Guid.NewGuid().ToString("N"));
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // One subfolder per argument: equal file names cannot collide and a DICOMDIR keeps
                // the tree it refers to.
                string target = Path.Combine(jobDir, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                string source = Path.GetFullPath(args[i]);
                if (File.Exists(source))
                    CopyFile(source, Path.Combine(target, Path.GetFileName(source)));
                else
                    foreach (var f in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                        CopyFile(f, Path.Combine(target, Path.GetFileName(source), Path.GetRelativePath(source, f)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Could not copy the files: " + ex.Message);
            TryDelete(jobDir);
            return 1;
        }

        var (ok, message) = Ask(CliProtocol.CommandSend, jobDir);
        // Once the program has queued studies, the job directory is its own.
        if (!ok) TryDelete(jobDir);
        (ok ? Console.Out : Console.Error).WriteLine(message);
        return ok ? 0 : 1;
    }

    /// <summary>Asks the running program to bring its window forward; true when it did.</summary>
    public static bool TryActivateRunningInstance() => Ask(CliProtocol.CommandShowWindow, "").Ok;

    /// <summary>
    /// Sends one request line <c>verb argument</c> and reads the answer line
    /// <c>verb ok|refused message</c>.
    /// </summary>
    private static (bool Ok, string Message) Ask(string verb, string argument)
    {
        try
        {
            // The running program never acts as this user, so whoever serves the pipe may only identify it.
            using var pipe = new NamedPipeClientStream(".", CliProtocol.PipeName, PipeDirection.InOut,
                PipeOptions.None, TokenImpersonationLevel.Identification);
            pipe.Connect(ConnectTimeoutMs);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(verb + " " + argument);
            var answer = reader.ReadLine()?.Split(' ', 3);
            if (answer is not { Length: >= 2 } || answer[0] != verb)
                return (false, "The running program gave no answer.");
            return (answer[1] == "ok", answer.Length > 2 ? answer[2] : "");
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return (false, $"{AppIdentity.ProductName} is not running on this computer ({ex.Message}) — start it, or its Windows service, and try again.");
        }
    }

    private static void CopyFile(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target);
        // Files from a disc are read-only; the copy must be deletable once it is uploaded.
        File.SetAttributes(target, FileAttributes.Normal);
    }

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { /* best effort */ }
    }
}
