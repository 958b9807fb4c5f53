/*
 * Builds a fixed-width About dialog by stacking controls top to bottom, each placed at the
 * previous control's Bottom plus a gap. Every label's height is measured with GDI word wrapping at
 * its width, so longer text makes the dialog taller instead of being clipped. A header band pairs
 * a logo with three title lines; below it come the licence status and machine code, the vendor
 * contact lines, the legal text and a row of buttons. The client height is set last, from the
 * Close button. Show owns the dialog's lifetime and, when the License button was used, opens the
 * licence status dialog only after this one is disposed.
 */
namespace ElreTix.UI;

/// <summary>
/// Identifies the product, its version, its vendor and its licence - shown from the tray menu.
/// </summary>
public sealed class AboutForm : Form
{
    /// <summary>
    /// The theme is applied before base.OnLoad raises the Load event, so any Load handler already
    /// sees themed controls.
    /// </summary>
    protected override void OnLoad(EventArgs e) { UiTheme.Apply(this); base.OnLoad(e); }

    /// <summary>
    /// Pad is the outer margin on every side and also the gap between the last text line and the
    /// button row.
    /// </summary>
    private const int Pad = 18;
    /// <summary>
    /// Every full-width line is wrapped to this width; the client width is 484 + 2 × 18 = 520.
    /// </summary>
    private const int ContentWidth = 484;
    /// <summary>
    /// Set only by the License button's click handler and read by Show after ShowDialog returns.
    /// </summary>
    private bool _openLicenseOnClose;

    /// <summary>
    /// Private, so Show is the only way to create and run the dialog.
    /// </summary>
    private AboutForm()
    {
        Text = $"About {AppIdentity.ProductName}";
        Icon = CompanyInfo.AppIcon();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = CompanyInfo.DialogBackground;
        Font = UiTheme.Sized(9.5f);
        // Provisional height only; it is replaced at the end of the constructor once the Close
        // button's position is known.
        ClientSize = new Size(ContentWidth + Pad * 2, 400);

        var sans = UiTheme.Sized(9.5f);
        var sansBold = UiTheme.Sized(9.5f, FontStyle.Bold);
        var mono = UiTheme.MonoSized(9.5f);

        // y is the running vertical cursor; each section reads it and then moves it below what it
        // placed.
        var y = Pad;
        const int logoHeight = 64;

        // The three title lines run down the right of the logo; the logo takes the width the widest title line
        // leaves, kept between 150 and 230 pixels.
        var logoGap = 16;
        var titleFont = UiTheme.Sized(15f);
        var headingWidth = new[]
        {
            TextWidth(AppIdentity.ProductName, titleFont),
            TextWidth("Workflow integration for the Drarotec AI platform", sans),
            TextWidth($"Version {CompanyInfo.VersionText()}", mono),
        }.Max();
        // Worked example: if the widest title line is 250 px, 484 − 16 − 250 = 218, so the logo is
        // requested at 218 px. If it is 400 px, the result is 68, which is raised to 150, and the
        // title lines then wrap.
        var logo = CompanyInfo.BuildLogo(Math.Clamp(ContentWidth - logoGap - headingWidth, 150, 230), logoHeight);
        var textX = Pad + logo.Width + logoGap;
        // The title lines get whatever the actual logo width leaves, so they wrap instead of
        // running past the right margin.
        var textWidth = ContentWidth - logo.Width - logoGap;
        var heading1 = Line(AppIdentity.ProductName, titleFont, CompanyInfo.Ink, textX, y, textWidth);
        var heading2 = Line("Workflow integration for the Drarotec AI platform", sans, CompanyInfo.Quiet, textX, heading1.Bottom + 1, textWidth);
        var heading3 = Line($"Version {CompanyInfo.VersionText()}", mono, CompanyInfo.Quiet, textX, heading2.Bottom + 5, textWidth);
        var textBlockHeight = heading3.Bottom - y;
        // The logo is centred vertically against the three title lines. Math.Max(0, …) stops a
        // logo taller than the text from rising above y: a 60 px text block and a 64 px logo give
        // (60 − 64) / 2 = −2, which becomes 0.
        logo.Location = new Point(Pad, y + Math.Max(0, (textBlockHeight - logo.Height) / 2));
        // The next section starts 14 px below whichever is taller, the text block or the logo.
        y = Math.Max(heading3.Bottom, logo.Bottom) + 14;

        var rule1 = Rule(y);
        y = rule1.Bottom + 12;

        // ---- license ----
        var licenseHeading = Line(Licensing.LicenseGate.Current.ShortStatus, sansBold, CompanyInfo.Ink, Pad, y, ContentWidth);
        // Placed 2 px below the status line, whose height depends on how far the status text
        // wraps.
        var machine = Line($"Machine code:  {Licensing.LicenseGate.SafeMachineId()}",
            mono, CompanyInfo.Quiet, Pad, licenseHeading.Bottom + 2, ContentWidth);
        y = machine.Bottom + 12;

        var rule2 = Rule(y);
        y = rule2.Bottom + 12;

        // ---- company ----
        var companyName = Line("BRANOVEX d.o.o.", sansBold, CompanyInfo.Ink, Pad, y, ContentWidth);
        var street = Line("Example Street 1", sans, CompanyInfo.Ink, Pad, companyName.Bottom, ContentWidth);
        var cityCountry = Line("1000 Example City, Exampleland", sans, CompanyInfo.Ink, Pad, street.Bottom, ContentWidth);
        // LinkLine sizes itself to ContentWidth, so it takes no width argument.
        var email = LinkLine("E-mail:  ", "info@branovex.example", "mailto:info@branovex.example", sans, Pad, cityCountry.Bottom + 6);
        var phone = Line("Phone:   +000 1 234 56 78", sans, CompanyInfo.Ink, Pad, email.Bottom + 2, ContentWidth);
        var website = LinkLine("Web:     ", "www.branovex.example", "https://www.branovex.example", sans, Pad, phone.Bottom + 2);

        var copyright = Line(CompanyInfo.CopyrightText(), sans, CompanyInfo.Quiet, Pad, website.Bottom + 12, ContentWidth);
        var licensed = Line("This program is licensed, not sold. Unauthorised copying, distribution or modification is prohibited.",
            UiTheme.Sized(8.5f), CompanyInfo.Quiet, Pad, copyright.Bottom + 2, ContentWidth);
        var notMedical = Line("Not a medical device and not intended for diagnosis. ElreTix transfers images to Drarotec and presents Drarotec's results; every finding must be verified by a qualified dentist. The results shown in the Drarotec application are authoritative.",
            UiTheme.Sized(8.5f, FontStyle.Bold), CompanyInfo.Ink, Pad, licensed.Bottom + 8, ContentWidth);
        var trademarks = Line("Drarotec and the other product names mentioned are trademarks of their respective owners; no affiliation or endorsement is implied.",
            UiTheme.Sized(8.5f), CompanyInfo.Quiet, Pad, notMedical.Bottom + 2, ContentWidth);

        // Every button shares this top, so a taller legal text pushes the whole button row down.
        var buttonY = trademarks.Bottom + Pad;

        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(90, 30), UseVisualStyleBackColor = true };
        // Close is right-aligned to the content edge: 484 + 18 − 90 = 412.
        close.Location = new Point(ContentWidth + Pad - close.Width, buttonY);
        // Closes the dialog and then opens the licence status dialog.
        var license = new Button { Text = "License…", Size = new Size(96, 30), UseVisualStyleBackColor = true };
        // License sits 8 px left of Close: 412 − 8 − 96 = 308.
        license.Location = new Point(close.Left - 8 - license.Width, buttonY);
        // The status dialog is not opened from inside this handler. Only the flag is set, and Show
        // acts on it after this dialog has been disposed.
        license.Click += (_, _) => { _openLicenseOnClose = true; Close(); };
        // Its own button on the left, opening the licence agreement.
        var legal = new Button { Text = "License agreement…", AutoSize = true, Height = 30, UseVisualStyleBackColor = true };
        legal.Location = new Point(Pad, buttonY);
        // The notice is opened with this dialog as its owner, while the About dialog stays open
        // underneath.
        legal.Click += (_, _) => LegalNoticeForm.ShowNotice(this);
        // Enter and Escape both close the dialog through the same button.
        AcceptButton = close;
        CancelButton = close;

        Controls.AddRange(new Control[]
        {
            logo, heading1, heading2, heading3,
            rule1,
            licenseHeading, machine,
            rule2,
            companyName, street, cityCountry,
            email, phone, website,
            copyright, licensed, notMedical, trademarks,
            legal, license, close,
        });
        // All three buttons share buttonY and a height of 30, so the bottom of Close is the bottom
        // of the row; Pad is added below it as the lower margin.
        ClientSize = new Size(ContentWidth + Pad * 2, close.Bottom + Pad);
    }

    /// <summary>
    /// AutoSize is off so the measured wrapped height is kept. UseMnemonic is off so an ampersand
    /// in the text is shown literally rather than as an access-key marker.
    /// </summary>
    private static Label Line(string text, Font font, Color color, int x, int y, int width)
    {
        var height = Measure(text, font, width);
        return new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            Location = new Point(x, y),
            Size = new Size(width, height),
            AutoSize = false,
            UseMnemonic = false,
            BackColor = Color.Transparent,
        };
    }

    /// <summary>Unwrapped pixel width of <paramref name="text"/> in <paramref name="font"/>, via GDI.</summary>
    private static int TextWidth(string text, Font font) => TextRenderer.MeasureText(
        text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;

    /// <summary>Wrapped pixel height of <paramref name="text"/> in <paramref name="font"/> at <paramref name="width"/>,
    /// via GDI.</summary>
    private static int Measure(string text, Font font, int width) => TextRenderer.MeasureText(
        text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

    /// <summary>
    /// The prefix and the link text form one label, but the link area starts at the prefix's
    /// length. For example, with "Web:     " (9 characters) only the characters from index 9 onward
    /// are clickable. The height is measured on the combined string.
    /// </summary>
    private static LinkLabel LinkLine(string label, string text, string target, Font font, int x, int y)
    {
        var shown = label + text;
        var link = new LinkLabel
        {
            Text = shown,
            LinkArea = new LinkArea(label.Length, text.Length),
            Font = font,
            ForeColor = CompanyInfo.Ink,
            LinkColor = CompanyInfo.BranovexBlue,
            ActiveLinkColor = CompanyInfo.BranovexBlue,
            VisitedLinkColor = CompanyInfo.BranovexBlue,
            Location = new Point(x, y),
            Size = new Size(ContentWidth, Measure(shown, font, ContentWidth)),
            AutoSize = false,
            UseMnemonic = false,
            BackColor = Color.Transparent,
        };
        // The target is captured by the handler, so the visible text and the opened target can
        // differ.
        link.LinkClicked += (_, _) => CompanyInfo.OpenExternal(target);
        return link;
    }

    /// <summary>
    /// A 1 px tall panel spanning the content width serves as a horizontal divider.
    /// </summary>
    private static Panel Rule(int y) => new()
    {
        Location = new Point(Pad, y),
        Size = new Size(ContentWidth, 1),
        BackColor = CompanyInfo.RuleColor,
    };

    /// <summary>
    /// Runs the dialog. When it was closed through the <c>License…</c> button, the licence status dialog is shown
    /// once <em>after</em> this dialog has closed rather than from inside it.
    /// </summary>
    public static void Show(IWin32Window? owner = null)
    {
        // Any exception from building or showing either dialog is swallowed, so a failure here
        // never reaches the caller.
        try
        {
            // The flag is copied out before the using block disposes the dialog.
            bool openLicense;
            using (var dialog = new AboutForm())
            {
                dialog.ShowDialog(owner);
                openLicense = dialog._openLicenseOnClose;
            }
            if (openLicense)
                LicenseErrorForm.ShowStatus(owner);
        }
        catch
        {
        }
    }
}
