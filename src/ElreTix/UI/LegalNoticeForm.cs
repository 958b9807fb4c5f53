namespace ElreTix.UI;

/// <summary>
/// The legal notice and licence agreement: accepted once per computer before the first start
/// (<see cref="EnsureAcknowledged"/>), and shown read-only from Help and About.
/// </summary>
public sealed class LegalNoticeForm : Form
{
    /// <summary>The notice every start logs, first in the dialog.</summary>
    public const string Notice =
        "Not a medical device and not intended for diagnosis. ElreTix transfers images to Drarotec and presents Drarotec's results; every finding must be verified by a qualified dentist. The results shown in the Drarotec application are authoritative.";

    private const string Agreement = """
        LICENSE AGREEMENT

        ElreTix for Drarotec is licensed, not sold, by BRANOVEX d.o.o. A licence lets you install and use the program on the computers and with the number of concurrent seats it was issued for. You may not copy, distribute, rent, modify, decompile or reverse-engineer the program, or pass a licence on, except where the law allows it regardless of this agreement.

        Use. The program sends images and patient data to the Drarotec analysis service on your instruction and under your Drarotec account; you are responsible for having the patients' consent and a legal basis for that transfer. The anonymisation settings change what is sent; check them before use.

        No warranty. The program is provided as it is. To the extent the law allows, BRANOVEX d.o.o. is not liable for lost data, lost profits or indirect damage, nor for decisions taken on the basis of reports the program writes. Reports and annotated images are a copy of Drarotec's results at the time they were fetched; the Drarotec application is authoritative.

        THIRD-PARTY NOTICES

        The program uses .NET, Microsoft.Extensions, DocumentFormat.OpenXml, Microsoft.Data.SqlClient, MySqlConnector and SkiaSharp (MIT License), and Serilog and SixLabors.ImageSharp 2 (Apache License 2.0). Their licences apply to those components.

        Drarotec and the other product names mentioned are trademarks of their respective owners; no affiliation or endorsement is implied.
        """;

    protected override void OnLoad(EventArgs e) { UiTheme.Apply(this); base.OnLoad(e); }

    private LegalNoticeForm(bool acceptance)
    {
        Text = (acceptance ? "Before you start — " : "") + "License agreement and notices";
        UiTheme.SetUpDialog(this, ownerless: acceptance);
        ClientSize = new Size(640, 520);
        MinimumSize = new Size(480, 380);

        var notice = new Label
        {
            Dock = DockStyle.Top, Height = 64, Padding = new Padding(14, 12, 14, 0),
            Text = Notice, Font = UiTheme.Sized(9.5f, FontStyle.Bold), ForeColor = CompanyInfo.Ink,
        };
        var text = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White, Text = Agreement.ReplaceLineEndings(),
        };
        var textPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4) };
        textPanel.Controls.Add(text);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 10, 6),
        };
        if (acceptance)
        {
            var decline = new Button { Text = "Decline", DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            var accept = new Button { Text = "I accept", DialogResult = DialogResult.OK, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            buttons.Controls.AddRange([decline, accept]);
            CancelButton = decline;
        }
        else
        {
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
            buttons.Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
        }

        // Docked controls are laid out in reverse order of adding: the text fills what is left.
        Controls.Add(textPanel);
        Controls.Add(buttons);
        Controls.Add(notice);
        // The agreement has the focus, scrolled to the top with nothing selected, so a stray
        // Enter accepts nothing.
        ActiveControl = text;
        Shown += (_, _) => text.Select(0, 0);
    }

    /// <summary>
    /// True when this computer has accepted the current notice, asking for it first when not;
    /// false when the user declines (the program then exits). Runs on the caller's thread when
    /// it is STA, otherwise on its own STA thread.
    /// </summary>
    public static bool EnsureAcknowledged()
    {
        var record = LegalAcknowledgement.DefaultPath;
        if (LegalAcknowledgement.IsAccepted(record)) return true;
        var accepted = UiTheme.RunOnSta(() =>
        {
            using var form = new LegalNoticeForm(acceptance: true);
            return form.ShowDialog() == DialogResult.OK;
        }, false);
        if (!accepted) return false;
        // A record that cannot be written only means the question comes again next start.
        try { LegalAcknowledgement.Record(record); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return true;
    }

    /// <summary>The notice and agreement, read-only.</summary>
    public static void ShowNotice(IWin32Window? owner)
    {
        using var form = new LegalNoticeForm(acceptance: false);
        form.StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        form.ShowDialog(owner);
    }
}

/// <summary>
/// The per-computer record that the legal notice was accepted: a text file whose first line
/// is the accepted notice version. A newer notice version asks again.
/// </summary>
public static class LegalAcknowledgement
{
    /// <summary>The version of the notice and agreement; raise it when their text changes.</summary>
    public const string NoticeVersion = "2026-10-03";

    public static string DefaultPath => Path.Combine(AppIdentity.ProgramDataFolder, "legal-notice-accepted.txt");

    public static bool IsAccepted(string path, string version = NoticeVersion)
    {
        try { return File.Exists(path) && File.ReadLines(path).FirstOrDefault()?.Trim() == version; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Records acceptance of <paramref name="version"/>, with when and by whom.</summary>
    public static void Record(string path, string version = NoticeVersion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"{version}{Environment.NewLine}accepted {DateTime.Now:yyyy-MM-dd HH:mm:ss} by {Environment.UserDomainName}\\{Environment.UserName}{Environment.NewLine}");
    }
}
