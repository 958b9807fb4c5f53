using ElreTix.Services;
using Serilog.Events;

namespace ElreTix.UI;

/// <summary>
/// The log in the window (<c>App:ShowConsoleTab</c>): the lines so far, then each new one as it is
/// written.
/// </summary>
public sealed class ConsoleTab : IAppTab
{
    public string Title => "Logs";
    public int Order => 90;

    /// <summary>Above this many characters the older half of the text is dropped.</summary>
    private const int MaxChars = 2_000_000;

    public Control CreateControl()
    {
        var ui = SynchronizationContext.Current!;
        var root = new Panel { Dock = DockStyle.Fill };
        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, MaxLength = 0,
            ScrollBars = ScrollBars.Both, Font = UiTheme.MonoSized(9f), BackColor = SystemColors.Window,
        };
        void Append(string text)
        {
            if (box.IsDisposed) return;
            if (box.TextLength > MaxChars) box.Text = box.Text[(box.TextLength / 2)..];
            box.AppendText(text.ReplaceLineEndings() + Environment.NewLine);
        }
        // LineEmitted comes on the logging thread; the sink catches what a handler throws.
        void OnLine(string line, LogEventLevel level) => ui.Post(_ => Append(line), null);
        // Subscribed before the snapshot is taken, so no line is lost between the two.
        UiLogSink.Instance.LineEmitted += OnLine;
        root.Disposed += (_, _) => UiLogSink.Instance.LineEmitted -= OnLine;
        var lines = UiLogSink.Instance.Snapshot();
        if (lines.Length > 0) Append(string.Join(Environment.NewLine, lines.Select(l => l.Line)));

        root.Controls.AddRange([box, TabParts.NewBar(DockStyle.Top, TabParts.NewButton("Clear", box.Clear))]);
        return root;
    }
}
