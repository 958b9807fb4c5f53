/*
 * Edits the application's JSON settings file through a dialog with one tab per settings class.
 * Each tab lists the public read/write leaf properties of its class, found by reflection. Each
 * property gets an editor control picked by its type and attributes, and the editor's starting
 * value is read from the file at a colon-joined path, falling back to a fresh `AppSettings`. Each
 * `Editor` record pairs that control with a `Read` closure producing a `JsonNode` and a `Validate`
 * closure. Saving runs every validator first, then writes each `Read` result through
 * `SettingsFile.Set`, then saves the file. If writing is denied, saving offers to write a copy
 * elsewhere.
 */
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElreTix.App;
using ElreTix.Configuration;
using ElreTix.Server;
using ElreTix.Services;

namespace ElreTix.UI;

/// <summary>
/// Editor for appsettings.json. Every setting is written back through
/// SettingsFile.Set and is explained: the comments the person wrote in the
/// JSON, plus the descriptions the settings classes carry.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Width of the label column; each label is 12 pixels narrower so it keeps clear of the editor
    /// column.
    /// </summary>
    private const int LabelWidth = 250;

    /// <summary>
    /// In-memory settings document: editors read their starting values from it, and `SaveClicked`
    /// writes into it with `Set` before calling `Save`.
    /// </summary>
    private readonly SettingsFile _file;
    /// <summary>
    /// Keyed by the same colon path the editors use, for example "App:Watcher:X" for property X;
    /// `Describe` puts this text first.
    /// </summary>
    private readonly Dictionary<string, string> _comments;  // path -> best description
    /// <summary>
    /// Condition code to name, loaded once from the file named by App:Report:ConditionMapPath. When
    /// it is empty, integer-list editors fall back to text boxes and code-keyed colour maps fall
    /// back to fixed or free keys.
    /// </summary>
    private readonly Dictionary<int, string> _conditionNames;
    /// <summary>
    /// The long auto-pop delay keeps multi-paragraph descriptions readable; the tooltip is not in
    /// `Controls`, so `Dispose` frees it explicitly.
    /// </summary>
    private readonly ToolTip _tip = new() { AutoPopDelay = 60000, InitialDelay = 400, ReshowDelay = 200, IsBalloon = false };
    private readonly TextBox _description;
    /// <summary>
    /// Filled by `BuildPage` in tab order. `SaveClicked` validates and writes in this order, so the
    /// first invalid field in tab order is the one reported. The constructor looks editors up here
    /// by `Path`.
    /// </summary>
    private readonly List<Editor> _editors = [];
    /// <summary>
    /// Supplies the fallback value for any setting absent from the file, and the sub-object handed
    /// to each page.
    /// </summary>
    private readonly AppSettings _defaults = new();
    /// <summary>
    /// Checked once at construction and used only for the header text; saving still attempts the
    /// write and handles a refusal then.
    /// </summary>
    private readonly bool _writable;

    /// <summary>
    /// All controls exist by now, since the constructor builds them, so the theme reaches every
    /// page.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        UiTheme.Apply(this);
        base.OnLoad(e);
    }

    /// <summary>
    /// Shows the dialog modally and, if the user accepted the restart prompt, restarts through the
    /// owner.
    /// </summary>
    public static void Open(IWin32Window owner)
    {
        var restart = false;
        // `RestartRequested` is read inside the `using` block, before the form is disposed.
        using (var form = new SettingsForm(SettingsFile.DefaultPath)) { form.ShowDialog(owner); restart = form.RestartRequested; }
        // Restart happens only after the dialog is closed and disposed, and only when the owner is
        // a `MainForm`.
        if (restart) (owner as MainForm)?.RestartApplication();
    }

    /// <summary>The user agreed to the "restart now?" prompt after a save.</summary>
    public bool RestartRequested { get; private set; }

    /// <summary>
    /// Order matters here: `_file` must exist before `LoadConditionNames`, which reads the map path
    /// from it, and the condition names must be loaded before `BuildPage`, because the code editors
    /// read them.
    /// </summary>
    public SettingsForm(string path)
    {
        _file = new SettingsFile(path);
        _comments = SettingsDocs.LoadJsonComments(path);
        _conditionNames = LoadConditionNames();
        _writable = SettingsFile.IsWritable(path);

        Text = "Settings — " + path;
        Icon = CompanyInfo.AppIcon();
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 680);
        MinimumSize = new Size(780, 520);
        Font = UiTheme.Font;
        ShowInTaskbar = false;

        var header = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 40,
            Padding = new Padding(10, 6, 10, 0),
            Text = _writable ? "File: " + path
                : "File: " + path + "\n" +
                  "This location is not writable (no administrator rights?). Saving will ask for another location; move the file here by hand afterwards, or run the program as administrator.",
            ForeColor = _writable ? SystemColors.ControlText : CompanyInfo.Alarm,
        };
        // Taller header so the second line of the warning fits.
        if (!_writable) header.Height = 52;

        _description = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Control, BorderStyle = BorderStyle.None,
            Text = "Hover a setting to see what it does. Most changes take effect after the program is restarted.",
        };

        // Every `BuildPage` call appends to `_editors`, so the path-based hooks below must come
        // after all the pages are built.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        // Only the top-level leaves of `AppSettings` go here; nested settings objects are filtered
        // out by `LeafProperties` and get their own pages.
        tabs.TabPages.Add(BuildPage("General", LeafProperties(typeof(AppSettings)), "App", _defaults));
        tabs.TabPages.Add(BuildPage("Folder watcher", LeafProperties(typeof(WatcherSettings)), "App:Watcher", _defaults.Watcher));
        tabs.TabPages.Add(BuildPage("Drarotec", LeafProperties(typeof(DrarotecSettings)), "App:Drarotec", _defaults.Drarotec));
        // Two pages over the same settings class: the annotated-images
        // settings get a page of their own, the Report page holds the rest.
        tabs.TabPages.Add(BuildPage("Report", LeafProperties(typeof(ReportSettings)).Where(p => !IsAnnotatedProp(p)), "App:Report", _defaults.Report));
        // Same base path and defaults as the Report page. The filter is the exact complement of
        // the one above, so each `ReportSettings` property lands on exactly one of the two pages.
        tabs.TabPages.Add(BuildPage("Annotated images", LeafProperties(typeof(ReportSettings)).Where(IsAnnotatedProp), "App:Report", _defaults.Report));
        tabs.TabPages.Add(BuildPage("Colors", LeafProperties(typeof(AnnotatedColorSettings)),
            "App:Report:AnnotatedColors", _defaults.Report.AnnotatedColors));
        tabs.TabPages.Add(BuildPage("Romexis", LeafProperties(typeof(RomexisSettings)), "App:Romexis", _defaults.Romexis));
        tabs.TabPages.Add(BuildPage("License", LeafProperties(typeof(LicenseSettings)), "App:License", _defaults.License));
        tabs.TabPages.Add(BuildPage("License server", LeafProperties(typeof(ServerSettings)), "App:Server", _defaults.Server));
        tabs.TabPages.Add(BuildPage("Updates", LeafProperties(typeof(UpdateSettings)), "App:Update", _defaults.Update));

        // Server on: generate a key when the box is empty — better than typing
        // one that would not survive a copy.
        if (_editors.FirstOrDefault(e => e.Path == "App:Server:Enabled")?.Control is CheckBox serverEnabled)
        {
            // If either setting is missing or its editor is of another control type, the hook is
            // simply not wired.
            var keyEditor = _editors.FirstOrDefault(e => e.Path == "App:Server:ApiKey");
            if (keyEditor?.Control is Control keyControl)
            {
                // The key editor is the `StringEditor` text panel: its `TextBox`, and the "show"
                // `CheckBox` that exists only for secrets, are direct children of that panel.
                var keyText = keyControl.Controls.OfType<TextBox>().FirstOrDefault();
                var keyShow = keyControl.Controls.OfType<CheckBox>().FirstOrDefault();
                serverEnabled.CheckedChanged += (_, _) =>
                {
                    // Fires only when the box is ticked while the key is blank; an existing key is
                    // never replaced, and unticking does nothing.
                    if (!serverEnabled.Checked || keyText == null || keyText.Text.Trim().Length > 0) return;
                    keyText.Text = ServerApiKey.Generate();
                    // Ticking "show" clears the password mask through its own handler, so the new
                    // key is visible for copying.
                    if (keyShow != null) keyShow.Checked = true;
                    _description.Text = "API key generated. Save, then enter the same key on every workstation (Settings > License > Server Api Key) together with this server's address.";
                };
            }
        }

        // Anonymise on with an empty salt: generate one at once. The box is
        // only filled on a change of the mode while the salt field is empty.
        if (_editors.FirstOrDefault(e => e.Path == "App:Drarotec:AnonymizeMode")?.Control is ComboBox anonMode)
        {
            var saltEditor = _editors.FirstOrDefault(e => e.Path == "App:Drarotec:AnonymizeSalt");
            if (saltEditor?.Control is Control saltControl)
            {
                var saltText = saltControl.Controls.OfType<TextBox>().FirstOrDefault();
                anonMode.SelectedIndexChanged += (_, _) =>
                {
                    // Only a blank salt is filled; any typed or loaded salt is kept whatever mode
                    // is picked.
                    if (saltText == null || saltText.Text.Trim().Length > 0) return;
                    // The mode text is normalised by `AnonymizeModes.Parse`; for the "No" mode the
                    // salt stays empty.
                    if (AnonymizeModes.Parse(anonMode.Text) == "No") return;
                    saltText.Text = NameCipher.GenerateSalt();
                    _description.Text = "Anonymize salt generated. Keep it (it is saved in appsettings.json): with Encrypt, names already uploaded can only be read back with this exact value.";
                };
            }
        }

        // License server on: these two tabs are overwritten with the server's
        // copy at start-up. Mark them so editing does not look pointless.
        if (string.Equals(_file.Read("App:License:Mode", "Local"), "Server", StringComparison.OrdinalIgnoreCase))
        {
            header.Text += "\nServer license: the Drarotec and Report settings come from the ElreTix server at start-up — change them in the server's appsettings.json; edits to those tabs here are overridden.";
            // The header grows by one more line for the added notice and takes a warning colour.
            header.Height += 26;
            header.ForeColor = Color.FromArgb(138, 90, 0);
        }

        var save = new Button { Text = "&Save", Width = 100, Height = 30 };
        // Not a `DialogResult` button: the form stays open when validation or saving fails, and
        // `SaveClicked` closes it only on success.
        save.Click += (_, _) => SaveClicked();
        // Closes without writing anything, because `Set` and `Save` are only called from
        // `SaveClicked`.
        var cancel = new Button { Text = "&Cancel", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
        var openFolder = new Button { Text = "Open &folder", Width = 100, Height = 30 };
        // Uses the full path as the folder when it has no directory part.
        openFolder.Click += (_, _) => TryOpenFolder(Path.GetDirectoryName(path) ?? path);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, Width = 330, Padding = new Padding(6), WrapContents = false };
        buttons.Controls.AddRange([openFolder, save, cancel]);

        var descPanel = new Panel { Dock = DockStyle.Bottom, Height = 90, Padding = new Padding(10, 6, 0, 6) };
        descPanel.Controls.Add(_description);
        descPanel.Controls.Add(buttons);

        // The fill control is added first, so it takes only the space left over by the header and
        // the bottom panel that are added after it.
        Controls.Add(tabs);
        Controls.Add(descPanel);
        Controls.Add(header);
        // With no accept button, Enter inside multi-line boxes and grids never triggers a save;
        // Escape still cancels.
        AcceptButton = null;
        CancelButton = cancel;
    }

    /// <summary>Properties shown on the "Annotated images" page.</summary>
    private static bool IsAnnotatedProp(PropertyInfo p) =>
        p.Name.Contains("Annotated", StringComparison.Ordinal) || p.Name.Contains("ToothCrops", StringComparison.Ordinal);

    /// <summary>public read/write properties of simple type, in declaration order</summary>
    private static IEnumerable<PropertyInfo> LeafProperties(Type t) =>
        t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
         .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
         .Where(p => !IsSettingsObject(p.PropertyType));

    /// <summary>
    /// A nested settings class is recognised by sharing `AppSettings`' namespace and by not being a
    /// string, an array or a collection. Dictionaries and lists therefore stay leaves and get
    /// editors.
    /// </summary>
    private static bool IsSettingsObject(Type t) =>
        t.Namespace == typeof(AppSettings).Namespace && t.IsClass && t != typeof(string) && !t.IsArray && !typeof(IEnumerable).IsAssignableFrom(t);

    /// <summary>
    /// Builds a two-column table of label and editor rows inside a scrolling panel. A property
    /// whose type has no editor is skipped, so it neither shows nor is saved.
    /// </summary>
    private TabPage BuildPage(string title, IEnumerable<PropertyInfo> props, string basePath, object defaults)
    {
        var page = new TabPage(title) { Padding = new Padding(0), UseVisualStyleBackColor = true };
        // Docked to the top and auto-sized, so the table grows with its rows and the `AutoScroll`
        // panel around it scrolls when it is taller than the page.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8, 8, 24, 8),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(table);
        page.Controls.Add(scroll);

        foreach (var p in props)
        {
            // For a property X under "App:Watcher" this gives "App:Watcher:X", the key used for
            // reading, writing and comment lookup.
            var path = basePath + ":" + p.Name;
            var editor = CreateEditor(p, path, defaults);
            if (editor == null) continue;
            _editors.Add(editor);

            // Text boxes, panels, lists and grids lose their `Fill` dock and are anchored left and
            // right, so they stretch across the value column. Checkboxes, number boxes and combos
            // keep their own width.
            if (editor.Control is not CheckBox and not NumericUpDown and not ComboBox)
            {
                editor.Control.Dock = DockStyle.None;
                editor.Control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }

            var label = new Label
            {
                Text = Humanize(p.Name),
                AutoSize = false,
                Width = LabelWidth - 12,
                Height = 24,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(3, 4, 3, 4),
                Cursor = Cursors.Help,
            };
            var desc = Describe(p, path);
            AttachDescription(label, desc);
            AttachDescription(editor.Control, desc);
            // Hovering an inner text box does not raise the panel's `MouseEnter`, so direct
            // children get the description too; deeper descendants do not.
            foreach (Control c in editor.Control.Controls) AttachDescription(c, desc);

            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The post-increment gives the old count as this row's index and grows `RowCount` to
            // match the row style just added.
            var row = table.RowCount++;
            table.Controls.Add(label, 0, row);
            table.Controls.Add(editor.Control, 1, row);
        }

        return page;
    }

    /// <summary>
    /// The description shows both as a tooltip and, on hover, in the bottom text box.
    /// </summary>
    private void AttachDescription(Control c, string desc)
    {
        _tip.SetToolTip(c, desc);
        c.MouseEnter += (_, _) => _description.Text = desc;
    }

    /// <summary>
    /// Joins the user's JSON comment, the class summary unless it repeats that comment, and a final
    /// line with the path and a readable type name, separated by blank lines.
    /// </summary>
    private string Describe(PropertyInfo p, string path)
    {
        var parts = new List<string>();
        if (_comments.TryGetValue(path, out var json) && json.Length > 0) parts.Add(json);
        var furtherDesc = SettingsDocs.Summary(p);
        if (furtherDesc.Length > 0 && !parts.Contains(furtherDesc)) parts.Add(furtherDesc);
        parts.Add($"appsettings.json: {path}   ({TypeName(p.PropertyType)})");
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Nullable types recurse on their underlying type, so `int?` becomes "integer or omitted"; any
    /// other type shows its CLR name.
    /// </summary>
    private static string TypeName(Type t)
    {
        var nullableUnderlying = Nullable.GetUnderlyingType(t);
        if (nullableUnderlying != null) return TypeName(nullableUnderlying) + " or omitted";
        if (t == typeof(bool)) return "true / false";
        if (t == typeof(int)) return "integer";
        if (t == typeof(double)) return "number";
        if (t == typeof(string)) return "text";
        if (t == typeof(string[])) return "list of texts";
        if (t == typeof(int[])) return "list of integers";
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return "key / value map";
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return "list";
        return t.Name;
    }

    /// <summary>"TreatSuspicious" -> "Treat suspicious", "AI_Confidence" -> "AI Confidence"</summary>
    private static string Humanize(string name)
    {
        // Inserts a space before an upper-case letter that follows a lower-case letter or a digit,
        // before the last capital of an acronym run, and before a digit that follows a letter.
        // "HTTPServer" becomes "HTTP Server", and "Retry3Times" becomes "Retry 3 Times".
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (i > 0)
            {
                var prev = name[i - 1];
                // True when the next character is lower-case; this tells an acronym's final
                // capital ("P" in "HTTPServer" stays joined, "S" starts a word) from the middle of
                // the run.
                var nextLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                if ((char.IsUpper(c) && (char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && nextLower))) ||
                    (char.IsDigit(c) && char.IsLetter(prev)))
                    sb.Append(' ');
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- editors

    private sealed record Editor(string Path, string Name, Control Control, Func<JsonNode?> Read, Func<string?> Validate);

    /// <summary>
    /// Dispatches on the exact property type, and on attributes for `int`, to a specific editor. It
    /// returns null for any other type, and `BuildPage` drops such properties.
    /// </summary>
    private Editor? CreateEditor(PropertyInfo p, string path, object defaults)
    {
        var t = p.PropertyType;
        // Reference-type defaults can be null; each branch below substitutes an empty or zero
        // value.
        var def = p.GetValue(defaults);

        if (t == typeof(bool)) return BoolEditor(p, path, (bool)(def ?? false));
        if (t == typeof(bool?)) return NullableBoolEditor(p, path);

        if (t == typeof(int))
        {
            // Integers marked as condition codes get a named drop-down instead of a number box.
            if (p.GetCustomAttribute<ConditionCodesAttribute>() != null) return CodeComboEditor(p, path, (int)(def ?? 0));
            return NumberEditor(p, path, Convert.ToDecimal(def ?? 0), isInteger: true);
        }
        if (t == typeof(double)) return NumberEditor(p, path, Convert.ToDecimal(def ?? 0d), isInteger: false);

        if (t == typeof(string)) return StringEditor(p, path, (string?)def ?? "");

        if (t == typeof(string[])) return StringArrayEditor(p, path, (string[]?)def ?? []);
        if (t == typeof(int[])) return IntArrayEditor(p, path, (int[]?)def ?? []);

        // Only these exact generic types are handled; other dictionaries or lists fall through to
        // null.
        if (t == typeof(Dictionary<string, string>)) return MapEditor(p, path, (Dictionary<string, string>?)def);
        if (t == typeof(List<RomexisPathMapping>)) return PathMappingEditor(p, path);

        return null;
    }

    private Editor BoolEditor(PropertyInfo p, string path, bool def)
    {
        // The file's value, or the class default when the setting is absent.
        var cb = new CheckBox { AutoSize = true, Margin = new Padding(3, 6, 3, 3), Checked = _file.Read(path, def) };
        return new Editor(path, p.Name, cb, () => JsonValue.Create(cb.Checked), () => null);
    }

    /// <summary>
    /// Three-state drop-down: index 0 "(not set)" makes `Read` return null, which is what gets
    /// passed to `Set`.
    /// </summary>
    private Editor NullableBoolEditor(PropertyInfo p, string path)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        combo.Items.AddRange(["(not set)", "true", "false"]);
        var node = _file.Get(path);
        combo.SelectedIndex = node == null ? 0 : (node.GetValue<bool>() ? 1 : 2);
        return new Editor(path, p.Name, combo, () => combo.SelectedIndex switch { 1 => JsonValue.Create(true), 2 => JsonValue.Create(false), _ => null }, () => null);
    }

    /// <summary>
    /// Number box whose range comes from `RangeHintAttribute`, or ±1,000,000,000 without one;
    /// doubles get two decimals and a 0.5 step.
    /// </summary>
    private Editor NumberEditor(PropertyInfo p, string path, decimal def, bool isInteger)
    {
        var hint = p.GetCustomAttribute<RangeHintAttribute>();
        var num = new NumericUpDown
        {
            Width = 140,
            DecimalPlaces = isInteger ? 0 : 2,
            Increment = isInteger ? 1 : 0.5m,
            Minimum = hint == null ? -1_000_000_000 : (decimal)hint.Min,
            Maximum = hint == null ? 1_000_000_000 : (decimal)hint.Max,
            ThousandsSeparator = false,
        };
        // Integers and doubles are read with their own types and widened to `decimal` for the
        // control.
        var current = isInteger ? _file.Read(path, (int)def) : (decimal)_file.Read(path, (double)def);
        // `NumericUpDown.Value` throws outside its range, so the stored value is clamped first.
        // With a hint of 0..100, a stored 250 shows as 100 and is saved as 100.
        num.Value = Math.Clamp(current, num.Minimum, num.Maximum);
        // The `int` cast cannot drop a fraction, because `DecimalPlaces` is 0 for integer editors.
        return new Editor(path, p.Name, num, () => isInteger ? JsonValue.Create((int)num.Value) : JsonValue.Create((double)num.Value), () => null);
    }

    /// <summary>
    /// Lists the catalogued codes in ascending order. A stored code missing from the catalog is put
    /// first so it stays selected: with catalog {1, 2, 5} and a stored 7, the items are 7, 1, 2, 5
    /// and index 0 is selected.
    /// </summary>
    private Editor CodeComboEditor(PropertyInfo p, string path, int def)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
        var current = _file.Read(path, def);
        var codes = _conditionNames.Keys.OrderBy(k => k).ToList();
        if (!codes.Contains(current)) codes.Insert(0, current);     // codes not in the catalog are kept
        foreach (var c in codes) combo.Items.Add(new CodeItem(c, CodeLabel(c)));
        combo.SelectedIndex = codes.IndexOf(current);
        return new Editor(path, p.Name, combo, () => JsonValue.Create(((CodeItem)combo.SelectedItem!).Code), () => null);
    }

    /// <summary>
    /// Shows the number and its name, such as "3  –  name", or the bare number when the code is not
    /// catalogued.
    /// </summary>
    private string CodeLabel(int code) => _conditionNames.TryGetValue(code, out var name) ? $"{code}  –  {name}" : code.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Attributes are checked in a fixed priority: choices, then colour, then multi-line, and
    /// otherwise a single-line box with an extra button or checkbox chosen by `Secret` or by the
    /// name ending.
    /// </summary>
    private Editor StringEditor(PropertyInfo p, string path, string def)
    {
        var current = _file.Read(path, def) ?? "";

        if (p.GetCustomAttribute<ChoicesAttribute>() is { } choices)
        {
            var combo = new ComboBox { DropDownStyle = choices.Strict ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown, Width = 260 };
            combo.Items.AddRange(choices.Values.Cast<object>().ToArray());
            if (choices.Strict)
            {
                // Case-insensitive match, so the catalog's spelling is what gets saved. An
                // unmatched stored value selects the first choice, and saving then replaces it
                // with that choice.
                var idx = Array.FindIndex(choices.Values, v => string.Equals(v, current, StringComparison.OrdinalIgnoreCase));
                combo.SelectedIndex = idx < 0 ? 0 : idx;
            }
            else combo.Text = current;
            // Non-strict combos accept free text; either way the visible text is saved, trimmed.
            return new Editor(path, p.Name, combo, () => JsonValue.Create(combo.Text.Trim()), () => null);
        }

        if (p.GetCustomAttribute<ColorValueAttribute>() != null) return ColorEditor(p, path, current);

        if (p.GetCustomAttribute<MultilineAttribute>() != null)
        {
            var box = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Both, WordWrap = false, Height = 110, Dock = DockStyle.Fill, Font = UiTheme.MonoSized(9.0f), Text = current };
            // Line breaks are saved as bare LF whatever the text box produced.
            return new Editor(path, p.Name, box, () => JsonValue.Create(box.Text.Replace("\r\n", "\n")), () => null);
        }

        // plain text box (+ "show" checkbox for secrets, folder browse button for paths)
        var panel = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var text = new TextBox { Dock = DockStyle.Fill, Text = current, Margin = new Padding(3) };
        panel.Controls.Add(text, 0, 0);

        // Secrets are masked; the "show" checkbox toggles the mask.
        if (p.GetCustomAttribute<SecretAttribute>() != null)
        {
            text.UseSystemPasswordChar = true;
            var show = new CheckBox { Text = "show", AutoSize = true, Margin = new Padding(6, 6, 3, 3) };
            show.CheckedChanged += (_, _) => text.UseSystemPasswordChar = !show.Checked;
            panel.Controls.Add(show, 1, 0);
        }
        else if (p.Name.EndsWith("Folder", StringComparison.Ordinal))
        {
            var browse = new Button { Text = "…", Width = 32, Height = 23, Margin = new Padding(3) };
            browse.Click += (_, _) =>
            {
                // Starts at the current folder resolved against the program folder, or at the
                // program folder when the box is empty.
                using var dlg = new FolderBrowserDialog { SelectedPath = ResolvePath(text.Text), ShowNewFolderButton = true };
                // A picked folder is stored as an absolute path, unlike picked files below.
                if (dlg.ShowDialog(this) == DialogResult.OK) text.Text = dlg.SelectedPath;
            };
            panel.Controls.Add(browse, 1, 0);
        }
        else if (p.Name.EndsWith("Path", StringComparison.Ordinal))
        {
            var browse = new Button { Text = "…", Width = 32, Height = 23, Margin = new Padding(3) };
            browse.Click += (_, _) =>
            {
                // `CheckFileExists` is off, so a not-yet-existing file can be chosen.
                using var dlg = new OpenFileDialog { CheckFileExists = false, FileName = ResolvePath(text.Text), Filter = "All files (*.*)|*.*", Title = Humanize(p.Name) };
                // A file inside the program folder is stored relative to it, with forward slashes.
                if (dlg.ShowDialog(this) == DialogResult.OK) text.Text = MakeRelative(dlg.FileName);
            };
            panel.Controls.Add(browse, 1, 0);
        }

        // Plain text is saved exactly as typed, without trimming.
        return new Editor(path, p.Name, panel, () => JsonValue.Create(text.Text), () => null);
    }

    /// <summary>
    /// Swatch button, hex text box and hint. The swatch follows the text as it is typed, clicking
    /// it opens the picker, and an empty value is allowed.
    /// </summary>
    private Editor ColorEditor(PropertyInfo p, string path, string current)
    {
        var swatch = new Button { Width = 40, Height = 23, FlatStyle = FlatStyle.Flat, Margin = new Padding(3), Text = "" };
        var text = new TextBox { Width = 120, Text = current, Margin = new Padding(3) };
        var hint = new Label { AutoSize = true, Margin = new Padding(6, 7, 3, 3), ForeColor = SystemColors.GrayText, Text = "(empty = built-in default)" };

        // Text that does not parse shows the neutral control colour instead of failing.
        void Refresh() => swatch.BackColor = TryParseColor(text.Text, out var c) ? c : SystemColors.Control;
        text.TextChanged += (_, _) => Refresh();
        swatch.Click += (_, _) =>
        {
            if (PickColor(text.Text, out var c)) { text.Text = ToHex(c); Refresh(); }
        };
        Refresh();

        var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false };
        panel.Controls.AddRange(new Control[] { swatch, text, hint });
        // Validation lets an empty value through and rejects any other text that `TryParseColor`
        // cannot read.
        return new Editor(path, p.Name, panel, () => JsonValue.Create(text.Text.Trim()),
            () => text.Text.Trim().Length != 0 && !TryParseColor(text.Text, out _) ? "'" + text.Text + "' is not a color (use #RRGGBB)." : null);
    }

    /// <summary>
    /// Attributes pick a checked list for `MultiChoice`, a colour list for `ColorValue`, and
    /// otherwise a one-item-per-line text box.
    /// </summary>
    private Editor StringArrayEditor(PropertyInfo p, string path, string[] def)
    {
        var current = _file.Read(path, def) ?? def;

        if (p.GetCustomAttribute<MultiChoiceAttribute>() is { } multi)
        {
            // Catalog values first; values present in the file but not in the
            // catalog (typos, old data) are shown too and unticked ones are
            // dropped on save.
            var all = multi.Values.Concat(current.Where(v => !multi.Values.Contains(v, StringComparer.OrdinalIgnoreCase))).ToList();
            var list = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill, IntegralHeight = false };
            // Ticked when the stored list contains the value in any letter case.
            foreach (var v in all) list.Items.Add(v, current.Contains(v, StringComparer.OrdinalIgnoreCase));
            // Height is capped at 200 pixels. With an item height of 15, five items give 5 × 15 +
            // 6 = 81.
            list.Height = Math.Min(200, all.Count * list.ItemHeight + 6);
            // Saves the ticked items in list order, catalog entries first, using the catalog's
            // spelling.
            return new Editor(path, p.Name, list, () => new JsonArray(list.CheckedItems.Cast<object>().Select(o => (JsonNode)JsonValue.Create(o.ToString()!)).ToArray()), () => null);
        }

        if (p.GetCustomAttribute<ColorValueAttribute>() != null) return ColorListEditor(p, path, current);

        // one item per line
        var box = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 90, Dock = DockStyle.Fill, Text = string.Join(Environment.NewLine, current) };
        _tip.SetToolTip(box, "One value per line.");
        return new Editor(path, p.Name, box, () => new JsonArray(Lines(box.Text).Select(l => (JsonNode)JsonValue.Create(l)).ToArray()), () => null);
    }

    /// <summary>Ordered list of colors with add / edit / remove / move buttons and a color swatch next to every item.</summary>
    private Editor ColorListEditor(PropertyInfo p, string path, string[] current)
    {
        // Local factory for the fixed-size side buttons, each running its handler on click.
        Button Btn(string text, Action handler)
        {
            var b = new Button { Text = text, Width = 70, Height = 24, Margin = new Padding(3, 1, 3, 1) };
            b.Click += (_, _) => handler();
            return b;
        }

        // Owner-drawn, so each row can show a swatch next to its value.
        var list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22, IntegralHeight = false };
        foreach (var v in current) list.Items.Add(v);
        list.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            // An index of -1 occurs when the list is empty or has lost focus; only the background
            // is drawn then.
            if (e.Index < 0) return;
            var text = list.Items[e.Index].ToString() ?? "";
            var swatch = new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 3, 30, e.Bounds.Height - 6);
            using (var brush = new SolidBrush(TryParseColor(text, out var c) ? c : SystemColors.Control))
            {
                e.Graphics.FillRectangle(brush, swatch);
                e.Graphics.DrawRectangle(Pens.Gray, swatch);
            }
            // Rows are numbered from 1 to show the colour order.
            TextRenderer.DrawText(e.Graphics, $"{e.Index + 1}.  {text}", e.Font!, new Point(e.Bounds.X + 40, e.Bounds.Y + 3), e.ForeColor);
            e.DrawFocusRectangle();
        };
        list.DoubleClick += (_, _) => ChangeSelected();

        void ChangeSelected()
        {
            if (list.SelectedIndex < 0) return;
            // The edited item is rewritten as `#RRGGBB`, whatever format it was stored in.
            if (PickColor(list.SelectedItem!.ToString()!, out var c)) list.Items[list.SelectedIndex] = ToHex(c);
        }
        void Move(int delta)
        {
            var from = list.SelectedIndex;
            var to = from + delta;
            // Up on the first item, Down on the last, or either with nothing selected does
            // nothing.
            if (from < 0 || to < 0 || to >= list.Items.Count) return;
            (list.Items[from], list.Items[to]) = (list.Items[to], list.Items[from]);
            // Selection follows the moved item, so repeated Up or Down presses keep moving it.
            list.SelectedIndex = to;
        }

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        buttons.Controls.AddRange(new Control[]
        {
            Btn("Add…", () => { if (PickColor("", out var c)) { list.Items.Add(ToHex(c)); list.SelectedIndex = list.Items.Count - 1; } }),
            Btn("Edit…", ChangeSelected),
            Btn("Remove", () => { if (list.SelectedIndex >= 0) list.Items.RemoveAt(list.SelectedIndex); }),
            Btn("Up", () => Move(-1)),
            Btn("Down", () => Move(+1)),
        });

        var layout = new TableLayoutPanel { ColumnCount = 2, Height = 170, Dock = DockStyle.Fill, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.Controls.Add(list, 0, 0);
        layout.Controls.Add(buttons, 1, 0);

        // Saves the items in list order; stored values that were never edited are written back
        // unchanged.
        return new Editor(path, p.Name, layout, () => new JsonArray(list.Items.Cast<object>().Select(o => (JsonNode)JsonValue.Create(o.ToString()!)).ToArray()), () => null);
    }

    /// <summary>
    /// Uses a checked list of named codes when the property holds condition codes and the catalog
    /// loaded; otherwise a one-integer-per-line box.
    /// </summary>
    private Editor IntArrayEditor(PropertyInfo p, string path, int[] def)
    {
        var current = _file.Read(path, def) ?? def;

        if (p.GetCustomAttribute<ConditionCodesAttribute>() != null && _conditionNames.Count > 0)
        {
            var list = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill, IntegralHeight = false, Height = 220 };
            // The union of catalogued and stored codes, without duplicates and in ascending order,
            // so uncatalogued stored codes stay visible and ticked.
            foreach (var code in _conditionNames.Keys.Concat(current).Distinct().OrderBy(c => c))
                list.Items.Add(new CodeItem(code, CodeLabel(code)), current.Contains(code));
            return new Editor(path, p.Name, list, () => new JsonArray(list.CheckedItems.Cast<CodeItem>().Select(i => (JsonNode)JsonValue.Create(i.Code)).ToArray()), () => null);
        }

        var box = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 70, Dock = DockStyle.Fill, Text = string.Join(Environment.NewLine, current) };
        _tip.SetToolTip(box, "One integer per line.");
        // `Read` runs only after `Validate` has passed in `SaveClicked`, so `int.Parse` sees lines
        // that already parsed.
        return new Editor(path, p.Name, box,
            () => new JsonArray(Lines(box.Text).Select(l => (JsonNode)JsonValue.Create(int.Parse(l, CultureInfo.InvariantCulture))).ToArray()),
            () => Lines(box.Text).All(l => int.TryParse(l, out _)) ? null : "Every line must be an integer.");
    }

    /// <summary>
    /// A grid for string maps in three modes: condition-code keys (a row per catalogued code),
    /// fixed keys from the attribute, or free keys. Colour maps add a swatch column and colour
    /// validation.
    /// </summary>
    private Editor MapEditor(PropertyInfo p, string path, Dictionary<string, string>? def)
    {
        var current = _file.Read(path, def) ?? new Dictionary<string, string>();
        var colors = p.GetCustomAttribute<ColorValueAttribute>();
        // Code keys are only used when the catalog actually loaded; otherwise the editor falls
        // back to fixed or free keys.
        var codeKeys = colors?.ConditionCodeKeys == true && _conditionNames.Count > 0;   // keys are fixed condition codes
        var fixedKeys = colors?.FixedKeys;

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = colors == null || (!codeKeys && fixedKeys == null),
            AllowUserToDeleteRows = colors == null || (!codeKeys && fixedKeys == null),
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            Height = codeKeys ? 320 : Math.Min(300, 24 * (Math.Max(current.Count, fixedKeys?.Length ?? 0) + 2) + 26),
            BackgroundColor = SystemColors.Window,
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
        };
        // The key column is read-only whenever the keys are fixed.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Key", HeaderText = codeKeys ? "Code" : "Key", ReadOnly = codeKeys || fixedKeys != null, FillWeight = (codeKeys ? 12 : 40) });
        if (codeKeys) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Condition", ReadOnly = true, FillWeight = 40 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = colors == null ? "Value" : "Color", FillWeight = colors == null ? 60 : 30 });

        if (colors != null)
        {
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "Swatch", HeaderText = "", Text = "pick…", UseColumnTextForButtonValue = true, FillWeight = 12 });

            // Paints the button cell as a swatch of the row's `Value` colour; `Handled` stops the
            // default button drawing.
            grid.CellPainting += (_, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Swatch"]!.Index) return;
                var value = grid.Rows[e.RowIndex].Cells["Value"].Value?.ToString() ?? "";
                e.PaintBackground(e.ClipBounds, true);
                var r = e.CellBounds;
                r.Inflate(-3, -3);
                using (var brush = new SolidBrush(TryParseColor(value, out var c) ? c : SystemColors.Control))
                {
                    e.Graphics.FillRectangle(brush, r);
                    e.Graphics.DrawRectangle(Pens.Gray, r);
                }
                e.Handled = true;
            };
            grid.CellClick += (_, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Swatch"]!.Index) return;
                var cell = grid.Rows[e.RowIndex].Cells["Value"];
                if (PickColor(cell.Value?.ToString(), out var c)) cell.Value = ToHex(c);
            };
            // The swatch depends on another cell, so the whole row is repainted when a value
            // changes.
            grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) grid.InvalidateRow(e.RowIndex); };     // repaint the swatch
        }

        // The condition name column exists only in code-key mode; a key that is not a number or
        // not catalogued gets an empty name.
        void AddRow(string key, string value)
        {
            var row = grid.Rows.Add();
            grid.Rows[row].Cells["Key"].Value = key;
            if (codeKeys) grid.Rows[row].Cells["Name"].Value = int.TryParse(key, out var k) && _conditionNames.TryGetValue(k, out var n) ? n : "";
            grid.Rows[row].Cells["Value"].Value = value;
        }

        if (codeKeys)
        {
            // Stored entries come first in file order, then catalogued codes not yet present are
            // added in ascending order with empty colours; the set prevents duplicate rows.
            var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in current) { AddRow(kv.Key, kv.Value); shown.Add(kv.Key); }
            foreach (var code in _conditionNames.Keys.OrderBy(c => c))
                if (shown.Add(code.ToString(CultureInfo.InvariantCulture))) AddRow(code.ToString(CultureInfo.InvariantCulture), "");
        }
        else if (fixedKeys != null)
        {
            // Fixed keys come first in attribute order, then any stored keys outside that set, so
            // nothing from the file is hidden.
            foreach (var k in fixedKeys) AddRow(k, current.TryGetValue(k, out var v) ? v : "");
            foreach (var kv in current) if (!fixedKeys.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)) AddRow(kv.Key, kv.Value);
        }
        else foreach (var kv in current) AddRow(kv.Key, kv.Value);

        return new Editor(path, p.Name, grid,
            () =>
            {
                // Commits the cell being edited, so a value typed just before Save is not lost.
                grid.EndEdit();
                var obj = new JsonObject();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    var key = row.Cells["Key"].Value?.ToString()?.Trim() ?? "";
                    var value = row.Cells["Value"].Value?.ToString()?.Trim() ?? "";
                    // Rows with an empty key or value are left out; if two rows share a key, the
                    // later row wins.
                    if (key.Length > 0 && value.Length > 0) obj[key] = JsonValue.Create(value);
                }
                return obj;
            },
            () =>
            {
                // Only colour maps are validated; an empty colour is allowed.
                grid.EndEdit();
                if (colors == null) return null;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    var value = row.Cells["Value"].Value?.ToString()?.Trim() ?? "";
                    if (value.Length > 0 && !TryParseColor(value, out _))
                        return $"'{value}' (row '{row.Cells["Key"].Value}') is not a color (use #RRGGBB).";
                }
                return null;
            });
    }

    /// <summary>
    /// A two-column grid of From and To prefixes saved as an array of objects; rows with both cells
    /// empty are skipped, and the values are not trimmed.
    /// </summary>
    private Editor PathMappingEditor(PropertyInfo p, string path)
    {
        var current = _file.Read<List<RomexisPathMapping>>(path, []) ?? [];
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, Height = 120, RowHeadersVisible = false, AllowUserToResizeRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
        };
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "From", HeaderText = "From (path prefix in the Romexis DB)" });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "To", HeaderText = "To (path prefix on this PC)" });
        foreach (var m in current) grid.Rows.Add(m.From, m.To);
        return new Editor(path, p.Name, grid,
            () =>
            {
                grid.EndEdit();
                var arr = new JsonArray();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    var from = row.Cells["From"].Value?.ToString() ?? "";
                    var to = row.Cells["To"].Value?.ToString() ?? "";
                    if (from.Length == 0 && to.Length == 0) continue;
                    arr.Add(new JsonObject { ["From"] = from, ["To"] = to });
                }
                return arr;
            },
            () => null);
    }

    // ------------------------------------------------------------------ save

    private void SaveClicked()
    {
        // All validators run before any `Set`, so an invalid field leaves the document untouched
        // and focuses that field.
        foreach (var editor in _editors)
        {
            var error = editor.Validate();
            if (error != null)
            {
                MessageBox.Show(this, Humanize(editor.Name) + ": " + error, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusEditor(editor.Control);
                return;
            }
        }
        foreach (var editor in _editors)
        {
            // If a `Set` throws, the earlier writes stay in the in-memory document but nothing
            // reaches disk, because `Save` is never reached.
            try { _file.Set(editor.Path, editor.Read()); }
            catch (Exception e)
            {
                MessageBox.Show(this, Humanize(editor.Name) + ": " + e.Message, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusEditor(editor.Control);
                return;
            }
        }

        try
        {
            // The sidecar is written before the settings file, and only when that file already
            // exists.
            if (File.Exists(_file.Path)) SettingsDocs.SaveSidecar(_file.Path);
            _file.Save();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Program Files (and similar) is not writable for a normal user:
            // offer saving elsewhere, so the settings are not lost.
            var choice = MessageBox.Show(this,
                $"The settings could not be saved to\n{_file.Path}\n\n{ex.Message}\n\n" +
                "This usually means the program lives in Program Files and was not started as administrator.\n\n" +
                "Save the file to another location instead? You can then move it over the original with administrator rights (or run the program as administrator and save again). Choosing No discards the changes.",
                "Cannot write appsettings.json", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Declining returns with the dialog still open.
            if (choice != DialogResult.Yes) return;

            using var dlg = new SaveFileDialog
            {
                Title = "Save appsettings.json to another location",
                FileName = "appsettings.json",
                Filter = "JSON (*.json)|*.json|All files (*.*)|*.*",
                InitialDirectory = SettingsFile.FallbackFolder,
                OverwritePrompt = true,
            };
            // The folder must exist before the dialog can open in it.
            Directory.CreateDirectory(SettingsFile.FallbackFolder);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Writes the in-memory document to the chosen file; `_file.Path` is unchanged, so
                // the program keeps reading the original.
                _file.WriteTo(dlg.FileName);
                // carry the descriptions along next to the copy
                try
                {
                    // Copies the descriptions, sorted and indented, next to the copy so the moved
                    // file keeps them. Failures here are ignored, so the settings copy still
                    // counts as saved.
                    var commentsCopy = Path.Combine(Path.GetDirectoryName(dlg.FileName) ?? "", "appsettings.comments.json");
                    var descriptions = SettingsDocs.LoadJsonComments(_file.Path);
                    if (descriptions.Count > 0)
                        File.WriteAllText(commentsCopy, JsonSerializer.Serialize(new SortedDictionary<string, string>(descriptions), new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { /* best effort */ }
            }
            catch (Exception ex2)
            {
                MessageBox.Show(this, "Saving to " + dlg.FileName + " failed as well:\n" + ex2.Message, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show(this,
                $"Saved to\n{dlg.FileName}\n\nThe program still reads\n{_file.Path}\n\n" +
                "Copy the saved file over it with administrator rights (File Explorer will ask for permission), then restart the program.",
                "Saved to another location", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closes without the restart prompt, because a restart would still read the unchanged
            // original.
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Saving failed:\n" + ex.Message, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Reached only after `Save` succeeded.
        RestartRequested = AskRestart();

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>After a save: offer to restart now (most settings only apply at start-up).</summary>
    private bool AskRestart()
    {
        // Both buttons close the dialog; a cancel or Escape returns neither button instance, which
        // counts as "later".
        var restartNow = new TaskDialogButton("Restart now", true, true);
        var later = new TaskDialogButton("Later", true, true);
        var page = new TaskDialogPage
        {
            Caption = "Settings",
            Heading = "Settings saved.",
            Text = "Most changes take effect after the program is restarted.\n\nRestart now? If studies are still being uploaded or analysed, you are asked first.",
            Icon = TaskDialogIcon.Information,
            Buttons = { restartNow, later },
            DefaultButton = restartNow,
            AllowCancel = true,
        };
        // If the task dialog throws, a plain yes/no message box asks the same question.
        try { return TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner) == restartNow; }
        catch { return MessageBox.Show(this, "Settings saved.\n\nMost changes take effect after the program is restarted. Restart now?", "Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes; }
    }

    /// <summary>
    /// Walks up the control chain (grid inside panel inside tab page) to the
    /// page and selects it, then focuses the control: otherwise a validation
    /// message points at a field the person cannot see.
    /// </summary>
    private static void FocusEditor(Control c)
    {
        // Climbs all the way to the root, selecting the tab at every tab-control level on the way.
        for (var p = c.Parent; p != null; p = p.Parent)
            if (p is TabPage tab && tab.Parent is TabControl tabs) tabs.SelectedTab = tab;
        c.Focus();
    }

    /// <summary>
    /// Returns an empty map when the path does not exist or the file cannot be read or parsed. JSON
    /// comments and trailing commas are tolerated.
    /// </summary>
    private Dictionary<int, string> LoadConditionNames()
    {
        var result = new Dictionary<int, string>();
        try
        {
            var path = ResolvePath(_file.Read("App:Report:ConditionMapPath", _defaults.Report.ConditionMapPath) ?? "");
            if (!File.Exists(path)) return result;
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (dict == null) return result;
            foreach (var kv in dict)
                if (!kv.Key.StartsWith('_') && int.TryParse(kv.Key, out var code)) result[code] = kv.Value;
        }
        catch { }

        return result;
    }

    /// <summary>
    /// A blank path means the program folder; a rooted path is kept; a relative one such as
    /// "data/map.json" is resolved against the program folder and normalised.
    /// </summary>
    private static string ResolvePath(string p) => string.IsNullOrWhiteSpace(p) ? AppContext.BaseDirectory : (Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, p)));

    /// <summary>Stores a path relative to the program folder when it is inside it.</summary>
    private static string MakeRelative(string full)
    {
        // The base is given exactly one trailing separator so that a prefix match ends on a folder
        // boundary. With base C:\App\, "C:\App\maps\x.json" becomes "maps/x.json"; paths outside
        // are returned unchanged.
        var baseDir = AppContext.BaseDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full[baseDir.Length..].Replace('\\', '/') : full;
    }

    /// <summary>
    /// Splits on LF, so trimming also removes the CR of CRLF. Trailing commas are cut and blank
    /// lines dropped: "a,\r\n\r\nb" gives "a" and "b".
    /// </summary>
    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim().TrimEnd(',')).Where(l => l.Length > 0);

    private static void TryOpenFolder(string folder)
    {
        // Any failure to start Explorer is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Starts the picker on the current colour when it parses. `color` is set either way, but
    /// callers use it only when the result is true.
    /// </summary>
    private bool PickColor(string? current, out Color color)
    {
        using var dlg = new ColorDialog { FullOpen = true, AnyColor = true };
        if (TryParseColor(current, out var c)) dlg.Color = c;
        var ok = dlg.ShowDialog(this) == DialogResult.OK;
        color = dlg.Color;
        return ok;
    }

    private sealed record CodeItem(int Code, string Label)
    {
        /// <summary>
        /// List boxes and combos display items through `ToString`, so this shows the label while
        /// `Code` is what gets saved.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Alpha is dropped: (255, 128, 0) becomes "#FF8000".
    /// </summary>
    private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>#RRGGBB, #RRGGBBAA, a named color or "r, g, b"</summary>
    private static bool TryParseColor(string? text, out Color color)
    {
        // Three comma-separated integers are clamped to 0..255, so "300, -5, 10" gives (255, 0,
        // 10); anything else goes to `ColorTranslator.FromHtml`.
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            var t = text.Trim();
            var parts = t.Split(',');
            if (parts.Length == 3 &&
                int.TryParse(parts[0], out var r) && int.TryParse(parts[1], out var g) && int.TryParse(parts[2], out var b))
            {
                color = Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
                return true;
            }
            color = ColorTranslator.FromHtml(t);
            // A zero-alpha result, such as a transparent named colour, counts as not parsed;
            // exceptions from unreadable text also give false.
            return color.A != 0;
        }
        catch { return false; }
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not part of the control tree, so it is disposed here with the form.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
