using Serilog.Events;
using Serilog.Formatting.Display;

namespace ElreTix.Services;

/// <summary>Serilog sink that mirrors every log event into the UI, harmless as a no-op when nothing's listening. It
/// formats each event with a fixed template and keeps a bounded buffer, so a window attached mid-run can replay the
/// earlier lines.</summary>
public sealed class UiLogSink : Serilog.Core.ILogEventSink
{
    /// <summary>The single shared instance.</summary>
    public static UiLogSink Instance { get; } = new();

    /// <summary>
    /// Above this count the oldest lines are dropped, so memory stays bounded during long runs.
    /// </summary>
    private const int Capacity = 4000;                       // lines kept for late-attaching windows
    /// <summary>
    /// The template ends with a newline and the exception, so a logged exception spans several
    /// lines; only the trailing newline is trimmed.
    /// </summary>
    private static readonly MessageTemplateTextFormatter Formatter = new("[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

    private readonly object _gate = new();
    private readonly Queue<(string Line, LogEventLevel Level)> _buffer = new();

    /// <summary>Fired for every event, on the logging thread.</summary>
    public event Action<string, LogEventLevel>? LineEmitted;

    private UiLogSink() { }

    public void Emit(LogEvent logEvent)
    {
        string line;
        using (var writer = new StringWriter())
        {
            Formatter.Format(logEvent, writer);
            // Trims only the newline the template adds at the end; line breaks inside an exception
            // trace remain.
            line = writer.ToString().TrimEnd('\r', '\n');
        }
        // Emit can run on several logging threads at once, and Snapshot reads the same queue, so
        // both take this lock.
        lock (_gate)
        {
            _buffer.Enqueue((line, logEvent.Level));
            while (_buffer.Count > Capacity) _buffer.Dequeue();
        }
        // The event is raised outside the lock, so slow handlers never block buffering or
        // snapshots; handlers must marshal to their UI thread themselves.
        try { LineEmitted?.Invoke(line, logEvent.Level); } catch { /* never let the UI break logging */ }
    }

    /// <summary>Copy of the buffered lines (oldest first), for replaying into a just-attached window.</summary>
    public (string Line, LogEventLevel Level)[] Snapshot() { lock (_gate) return _buffer.ToArray(); }
}
