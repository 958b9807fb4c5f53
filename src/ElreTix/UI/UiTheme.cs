using System.Collections.Concurrent;

namespace ElreTix.UI;

/// <summary>
/// The one typography and menu look every window of the program shares: Segoe UI for text,
/// Consolas for codes and paths.
/// </summary>
public static class UiTheme
{
    private const string Sans = "Segoe UI";
    private const string Mono = "Consolas";

    /// <summary>Fonts are GDI objects: each size and style is made once and shared.</summary>
    private static readonly ConcurrentDictionary<(string, float, FontStyle), Font> Fonts = new();

    /// <summary>The program's default font (9 pt Segoe UI).</summary>
    public static Font Font => Sized(9f);

    public static Font Sized(float size, FontStyle style = FontStyle.Regular) =>
        Fonts.GetOrAdd((Sans, size, style), k => new Font(k.Item1, k.Item2, k.Item3));

    public static Font MonoSized(float size) =>
        Fonts.GetOrAdd((Mono, size, FontStyle.Regular), k => new Font(k.Item1, k.Item2, k.Item3));

    /// <summary>
    /// Run once on each UI thread before its first window: the theme's font becomes the default
    /// for every control and message box, and menus get the theme's renderer.
    /// </summary>
    public static void Install()
    {
        // SetDefaultFont refuses once any window exists; the font then comes from Apply.
        try { Application.SetDefaultFont(Font); } catch (InvalidOperationException) { }
        // The manager's renderer is per thread, so each UI thread gets its own.
        ToolStripManager.Renderer = new ToolStripProfessionalRenderer(new MenuColors()) { RoundedEdges = false };
    }

    /// <summary>
    /// Themes a window built in code: a window still on the system font (Install came too late
    /// to set the default) gets the theme's; the children inherit it. Fonts set on purpose stay.
    /// </summary>
    public static void Apply(Control root)
    {
        if (root.Font.Equals(Control.DefaultFont) && !root.Font.Equals(Font)) root.Font = Font;
    }

    /// <summary>
    /// The frame the program's own dialogs share. One with no owner (at start-up no window of the
    /// program is there to find it by) centres on the screen, shows in the taskbar and is raised
    /// above other windows; one with an owner centres on it.
    /// </summary>
    internal static void SetUpDialog(Form dialog, bool ownerless)
    {
        dialog.Icon = CompanyInfo.AppIcon();
        dialog.StartPosition = ownerless ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        dialog.MinimizeBox = dialog.MaximizeBox = false;
        dialog.ShowInTaskbar = dialog.TopMost = ownerless;
        dialog.BackColor = CompanyInfo.DialogBackground;
    }

    /// <summary>
    /// Runs <paramref name="dialog"/> on a single-threaded apartment, as WinForms dialogs, the
    /// clipboard and file dialogs need; from any other thread (the async Main) it runs on a new
    /// STA thread and is waited for. A failure gives <paramref name="fallback"/>.
    /// </summary>
    internal static T RunOnSta<T>(Func<T> dialog, T fallback)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            return dialog();
        var result = fallback;
        var thread = new Thread(() =>
        {
            try
            {
                // As UiService sets them: the first window of the process fixes both.
                Application.EnableVisualStyles();
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
                Install();
                result = dialog();
            }
            catch { /* the fallback stands */ }
        }) { IsBackground = true, Name = "Dialog" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }

    /// <summary>Menu colours from the company palette instead of the system's blue gradients.</summary>
    private sealed class MenuColors : ProfessionalColorTable
    {
        public override Color MenuItemSelected => Color.FromArgb(40, CompanyInfo.BranovexBlue);
        public override Color MenuItemBorder => CompanyInfo.BranovexBlue;
        public override Color MenuItemSelectedGradientBegin => MenuItemSelected;
        public override Color MenuItemSelectedGradientEnd => MenuItemSelected;
        public override Color MenuItemPressedGradientBegin => CompanyInfo.DialogBackground;
        public override Color MenuItemPressedGradientEnd => CompanyInfo.DialogBackground;
        public override Color MenuStripGradientBegin => CompanyInfo.DialogBackground;
        public override Color MenuStripGradientEnd => CompanyInfo.DialogBackground;
        public override Color ToolStripDropDownBackground => CompanyInfo.DialogBackground;
        public override Color ImageMarginGradientBegin => CompanyInfo.DialogBackground;
        public override Color ImageMarginGradientMiddle => CompanyInfo.DialogBackground;
        public override Color ImageMarginGradientEnd => CompanyInfo.DialogBackground;
        public override Color SeparatorDark => CompanyInfo.RuleColor;
        public override Color StatusStripGradientBegin => CompanyInfo.DialogBackground;
        public override Color StatusStripGradientEnd => CompanyInfo.DialogBackground;
    }
}
