using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElreTix.Configuration;

/// <summary>
/// What running the upgrade over one file found and did.
/// </summary>
public sealed class SettingsUpgradeResult
{
    public List<string> Added { get; } = new();
    public List<string> Renamed { get; } = new();
    public List<string> Removed { get; } = new();
    public List<string> Rewritten { get; } = new();

    public SettingsUpgradeResult(string path) => Path = path;

    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>False when there was no file to upgrade.</summary>
    public bool FileExisted { get; set; }

    /// <summary>
    /// Changed can be true even when nothing was written; check Written and Error for that.
    /// </summary>
    public bool Changed => Added.Count > 0 || Renamed.Count > 0 || Removed.Count > 0 || Rewritten.Count > 0;

    /// <summary>True when the file was rewritten (and the previous version kept as <see cref="BackupPath"/>).</summary>
    public bool Written { get; set; }
    public string BackupPath { get; set; }

    /// <summary>Set when the file could not be read, parsed or written.</summary>
    public string Error { get; set; }

    /// <summary>One line for the operator: what was done, or why it was not.</summary>
    public string Describe()
    {
        if (!FileExisted)
            return "No " + FileName + " next to the program — running with the built-in default settings.";

        if (!Changed && Error is null)
            return FileName + " is up to date.";

        // At this point Error is set and there were no changes, so the message reports a check
        // that failed.
        if (!Changed)
            return FileName + " could not be checked against this version's settings: " + Error + ".";

        var parts = new List<string>(3);
        if (Added.Count > 0) parts.Add($"{Added.Count} missing setting(s) added with their default: {Join(Added)}");
        if (Renamed.Count > 0) parts.Add($"{Renamed.Count} renamed: {Join(Renamed)}");
        if (Removed.Count > 0) parts.Add($"{Removed.Count} obsolete key(s) removed: {Join(Removed)}");
        if (Rewritten.Count > 0) parts.Add($"{Rewritten.Count} value(s) updated: {Join(Rewritten)}");

        var body = string.Join("; ", parts);
        return Written
            ? $"{FileName} was written by an older version and has been upgraded — {body}. " +
              $"The previous file was kept as {System.IO.Path.GetFileName(BackupPath ?? Path + ".bak")}."
            : $"{FileName} was written by another version ({body}) but could not be upgraded: {Error}. " +
              "Missing settings run with their built-in defaults and obsolete keys are ignored; run the program once as administrator (or make the file writable) to upgrade it.";
    }

    /// <summary>
    /// Lists at most 12 items. 15 items print the first 12 and then "… (+3 more)".
    /// </summary>
    private static string Join(List<string> items) =>
        items.Count > 12 ? string.Join(", ", items.Take(12)) + $" … (+{items.Count - 12} more)" : string.Join(", ", items);
}

/// <summary>
/// Keeps <c>appsettings.json</c> in step with the code across versions.
///
/// Three kinds of change:
/// <list type="bullet">
///   <item><b>Added</b> — every setting the code knows that the file lacks is written into it with the type's default value.</item>
///   <item><b>Renamed / converted</b> — a legacy key is written under its new name, so an edited value survives the rename instead of being dropped and re-added as its default.</item>
///   <item><b>Obsolete</b> — a key the code no longer knows is reported and removed.</item>
/// </list>
/// The operator's own values are kept, and the comments of the embedded template
/// survive across all of this.
/// </summary>
public static class SettingsUpgrade
{
    /// <summary>Name of the embedded baseline resource.</summary>
    public const string TemplateResourceName = "appsettings.default.json";

    /// <summary>
    /// Keys renamed between versions, as colon paths. Add entries here if a released
    /// setting ever changes name.
    /// </summary>
    private static readonly (string Old, string New)[] RenamedKeys = Array.Empty<(string Old, string New)>();

    /// <summary>
    /// Legacy values replaced by a new one: key, the old value (compared
    /// case-insensitively), and the replacement. Only that exact old value is replaced,
    /// so an operator's own choice is never touched.
    /// </summary>
    private static readonly (string Key, string CurrentValue, string Replacement)[] RewrittenValues =
    {
        ("App:Drarotec:ClientHostId", "Branovex-Drarotec-Reports", "ElreTix-for-Drarotec"),
    };

    /// <summary>Legacy keys that changed shape, as <c>(old key, new key, converter)</c>. The converter returns <c>null</c> when it cannot translate the value, which then only reports the key obsolete rather than inventing a setting.</summary>
    private static readonly (string OldKey, string NewKey, Func<JsonNode, JsonNode> Convert)[] ConvertedKeys =
    {
        // AnonymizeUploads (bool) became AnonymizeMode; true maps to "Anonymize", anything else to "No".
        ("App:Drarotec:AnonymizeUploads", "App:Drarotec:AnonymizeMode",
            old => JsonValue.Create(old is JsonValue v && v.TryGetValue<bool>(out var b) && b ? "Anonymize" : "No")),
    };

    public static SettingsUpgradeResult Run(string path)
    {
        var result = new SettingsUpgradeResult(path);
        try
        {
            if (!File.Exists(path))
                return result;
            result.FileExisted = true;

            // The embedded template is the baseline — it carries the comments and it is
            // what guarantees every setting the code knows is present in the result.
            var template = LoadTemplateText();
            if (template is null)
            {
                result.Error = "the built-in default settings could not be read from the program";
                return result;
            }

            string merged;
            try
            {
                // Merge throws JsonException for malformed text and for a root that is not an
                // object, so both are reported as a parse failure.
                merged = Merge(template, File.ReadAllText(path), result);
            }
            catch (JsonException ex)
            {
                result.Error = "the file could not be parsed (" + ex.Message + ")";
                return result;
            }

            // An up-to-date file is never rewritten, so no .bak is made and a read-only file
            // raises no error.
            if (!result.Changed) return result;

            try
            {
                // WriteTextAtomic keeps the previous version as <file>.bak.
                SettingsFile.WriteTextAtomic(path, merged);
                result.Written = true;
                result.BackupPath = path + BackupSuffix;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                result.Error = "the file is not writable by this account (" + ex.Message + ")";
            }
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    public const string BackupSuffix = ".bak";

    public static string LoadTemplateText()
    {
        try
        {
            var assembly = typeof(SettingsUpgrade).Assembly;
            // The exact name first, then any resource whose name ends with it.
            using var stream = assembly.GetManifestResourceStream(TemplateResourceName)
                               ?? assembly.GetManifestResourceNames()
                                          .Where(n => n.EndsWith(TemplateResourceName, StringComparison.OrdinalIgnoreCase))
                                          .Select(n => assembly.GetManifestResourceStream(n))
                                          .FirstOrDefault();
            if (stream is null) return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The text the upgrade writes back: the template's comments, the operator's values.</summary>
    public static string Merge(string templateText, string currentText, SettingsUpgradeResult report)
    {
        // Parsed with comments kept.
        var root = CommentedJson.Parse(templateText);
        var currentRoot = JsonNode.Parse(currentText, documentOptions: ReadOptions)
                          as JsonObject ?? throw new JsonException("the document root is not an object");

        // Renames and rewrites run on the operator's tree before the merge, so the merge copies
        // the new keys and values from it.
        ApplyRenames(currentRoot, report);
        ApplyRewrites(currentRoot, report);

        // The written file follows the template's line endings, not the ending used by the
        // operator's file.
        var newline = templateText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        var appEntry = root.Find("App");
        var app = appEntry?.Value as CObject;
        if (app is null)
        {
            app = new CObject();
            if (appEntry is null) root.Add("App", app);
            else appEntry.Value = app;
        }
        var currentApp = Get(currentRoot, "App") as JsonObject;
        if (currentApp is null)
            report.Added.Add("App:*");
        MergeSection(typeof(AppSettings), app, currentApp, "App", report, reportLeaves: currentApp is not null);

        // Anything at the top level the code does not know is carried over untouched — it
        // may be a third-party tool's section, and silently dropping it would be worse.
        foreach (var unknown in currentRoot)
            if (!string.Equals(unknown.Key, "App", StringComparison.OrdinalIgnoreCase))
            {
                var existing = root.Find(unknown.Key);
                // Values copied from the current file carry no comments; only entries the template
                // already has keep their comments.
                if (existing is null) root.Add(unknown.Key, new CValue(unknown.Value));
                else if (!CommentedJson.ValueEquals(existing.Value, unknown.Value)) existing.Value = new CValue(unknown.Value);
            }

        return CommentedJson.Write(root, newline);
    }

    /// <summary>
    /// Brings one settings object into line with its CLR type: every missing property is
    /// added with the type's default, the operator's existing values are kept, keys the
    /// type no longer has are removed — each reported — and the template's comments are
    /// preserved throughout.
    /// </summary>
    private static void MergeSection(Type type, CObject target, JsonObject current, string path, SettingsUpgradeResult report, bool reportLeaves)
    {
        // Built lazily: if every setting is already present there is nothing to default.
        object defaults = null;

        foreach (var property in SettingsProperties(type))
        {
            var name = property.Name;
            var trace = path + ":" + name;

            var existing = target.Find(name);
            JsonNode currentNode = null;
            // The lookup ignores case, so a key written as "apikey" still counts as the property
            // ApiKey.
            var present = current is not null && TryGet(current, name, out currentNode);

            if (IsSettingsObject(property.PropertyType))
            {
                var sub = existing?.Value as CObject;
                if (sub is null)
                {
                    sub = new CObject();
                    if (existing is null) target.Add(name, sub);
                    else existing.Value = sub;
                }
                var currentSub = present ? currentNode as JsonObject : null;
                if (reportLeaves && currentSub is null)
                    report.Added.Add(trace + ":*"); // a whole block missing
                MergeSection(property.PropertyType, sub, currentSub, trace, report, reportLeaves && currentSub is not null);
            }
            else if (IsDictionary(property.PropertyType))
            {
                // Keep every value the operator has; no default entries are added.
                var sub = existing?.Value as CObject;
                if (sub is null)
                {
                    sub = new CObject();
                    if (existing is null) target.Add(name, sub);
                    else existing.Value = sub;
                }
                // A dictionary value that is not an object is treated as missing, and the
                // template's entries are kept.
                if (present && currentNode is JsonObject currentMap)
                {
                    foreach (var pair in currentMap)
                    {
                        var entry = sub.Find(pair.Key);
                        if (entry is null) sub.Add(pair.Key, new CValue(pair.Value));
                        else if (!CommentedJson.ValueEquals(entry.Value, pair.Value)) entry.Value = new CValue(pair.Value);
                    }
                }
                else if (reportLeaves)
                {
                    report.Added.Add(trace);
                }
            }
            else if (present)
            {
                if (existing is null)
                {
                    target.Add(name, new CValue(currentNode));
                }
                else if (!CommentedJson.ValueEquals(existing.Value, currentNode))
                {
                    existing.Value = new CValue(currentNode);
                }
            }
            else
            {
                if (existing is null)
                {
                    // The settings type needs a parameterless constructor; its initial values
                    // become the defaults written into the file.
                    defaults ??= Activator.CreateInstance(type);
                    var value = defaults is null ? null : property.GetValue(defaults);
                    target.Add(name, new CValue(JsonSerializer.SerializeToNode(value, property.PropertyType, SerializeOptions)));
                }
                if (reportLeaves) report.Added.Add(trace);
            }
        }

        // Old source keys of a rename are left out of the report. They are still dropped from the
        // output below, because only the template's keys remain.
        if (current is not null)
            foreach (var pair in current)
                if (!IsKnown(type, pair.Key) && !IsRenamedSource(path + ":" + pair.Key))
                    report.Removed.Add(path + ":" + pair.Key);

        // The entries are listed before any removal, so the collection is not modified while it is
        // being read.
        foreach (var entry in target.Entries.Where(e => !IsKnown(type, e.Key)).ToList())
            target.Remove(entry);
    }

    private static void ApplyRenames(JsonObject root, SettingsUpgradeResult report)
    {
        foreach (var (oldKey, newKey) in RenamedKeys)
        {
            var value = Get(root, oldKey);
            if (value is null)
                continue;
            // A new key that is already present wins; the old value is not copied over it.
            if (Get(root, newKey) is not null)
                continue;
            // A node can belong to only one parent, so the value is cloned before it is placed
            // under the new key.
            Set(root, newKey, value.DeepClone());
            report.Renamed.Add(oldKey + " -> " + newKey);
        }

        foreach (var (oldKey, newKey, convert) in ConvertedKeys)
        {
            var value = Get(root, oldKey);
            if (value is null || Get(root, newKey) is not null) continue;
            var converted = convert(value);
            if (converted is null) continue;
            Set(root, newKey, converted);
            report.Renamed.Add(oldKey + " -> " + newKey + " (" + converted.ToJsonString() + ")");
        }
    }

    private static void ApplyRewrites(JsonObject root, SettingsUpgradeResult report)
    {
        foreach (var (key, currentValue, replacement) in RewrittenValues)
        {
            if (Get(root, key) is not JsonValue value || !value.TryGetValue<string>(out var text))
                continue;
            // Only the exact legacy value, in any case, is replaced; a value the operator changed
            // stays as it is.
            if (!string.Equals(text, currentValue, StringComparison.OrdinalIgnoreCase))
                continue;
            Set(root, key, JsonValue.Create(replacement));
            report.Rewritten.Add($"{key}: {text} -> {replacement}");
        }
    }

    private static bool IsRenamedSource(string path)
        => RenamedKeys.Any(r => string.Equals(r.Old, path, StringComparison.OrdinalIgnoreCase))
           || ConvertedKeys.Any(r => string.Equals(r.OldKey, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Settable properties of a settings type, in declaration order.</summary>
    public static IEnumerable<PropertyInfo> SettingsProperties(Type t) =>
        t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.MetadataToken);

    /// <summary>
    /// A class counts as a nested settings block only if it is in the same namespace as AppSettings
    /// and is not a collection.
    /// </summary>
    public static bool IsSettingsObject(Type t) =>
        t.Namespace == typeof(AppSettings).Namespace && t.IsClass && t != typeof(string) && !t.IsArray
        && !typeof(IEnumerable).IsAssignableFrom(t);

    private static bool IsDictionary(Type t) => typeof(IDictionary).IsAssignableFrom(t);

    private static bool IsKnown(Type t, string key) =>
        SettingsProperties(t).Any(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));

    // ----- small JsonObject helpers (case-insensitive, as the binder is) -----

    private static bool TryGet(JsonObject obj, string key, out JsonNode node)
    {
        foreach (var pair in obj)
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                node = pair.Value;
                return true;
            }
        node = null;
        return false;
    }

    /// <summary>Value at <paramref name="path"/> (colon separated), or <c>null</c>.</summary>
    private static JsonNode Get(JsonObject root, string path)
    {
        JsonNode node = root;
        foreach (var key in path.Split(':'))
        {
            if (node is not JsonObject obj || !TryGet(obj, key, out node))
                return null;
        }
        return node;
    }

    /// <summary>Sets the value at <paramref name="path"/>, creating missing objects on the way.</summary>
    private static void Set(JsonObject root, string path, JsonNode value)
    {
        var keys = path.Split(':');
        var node = root;
        for (var i = 0; i < keys.Length - 1; i++)
        {
            if (!TryGet(node, keys[i], out var next) || next is not JsonObject obj)
            {
                obj = new JsonObject();
                node[keys[i]] = obj;
            }
            node = obj;
        }
        // The key is set with the exact case given; if an existing key differs only in case, the
        // object then holds both.
        node[keys[^1]] = value;
    }

    /// <summary>Property names are added verbatim; the binder matches them case-insensitively anyway.</summary>
    private static readonly JsonSerializerOptions SerializeOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
