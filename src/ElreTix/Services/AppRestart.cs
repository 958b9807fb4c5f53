using System.Diagnostics;

namespace ElreTix.Services;

public static class AppRestart
{
	public const string Switch = "--restart-after";

public static void LaunchSuccessor()
{
var psi = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The program's own path is unknown."))
{
UseShellExecute = false, //alt ne in aynısını başlat
WorkingDirectory = AppContext.BaseDirectory, //aynı DLL'leri/ayar dosyalarını görsün
};
// Aynı argümanlar — önceki --restart-after (ve PID'i) çıkarılıp tek bir yenisi eklenir.
var args = Environment.GetCommandLineArgs().Skip(1).ToList();
var i = args.FindIndex(a => a.Equals(Switch, StringComparison.OrdinalIgnoreCase));
// Removes the switch and the PID after it; Math.Min keeps a trailing switch with no PID from
// overrunning the list.
if (i >= 0) args.RemoveRange(i, Math.Min(2, args.Count - i));
foreach (var a in args) psi.ArgumentList.Add(a);
// Exactly one switch is appended, so repeated restarts never pile up old parent PIDs.
psi.ArgumentList.Add(Switch);
psi.ArgumentList.Add(Environment.ProcessId.ToString());
// The handle is disposed at once; the child keeps running on its own.
using var child = Process.Start(psi) ?? throw new InvalidOperationException("Windows did not start the program.");
}

/// Waits until the given process ends (for the child to wait for its parent to exit).
public static void WaitForExit(int pid, TimeSpan timeout)
{
try
{
// Throws ArgumentException when the parent has already exited, which counts as done waiting.
using var p = Process.GetProcessById(pid);
p.WaitForExit(timeout);
}
catch (ArgumentException) { }
catch (InvalidOperationException) { }
catch { }
}
}
