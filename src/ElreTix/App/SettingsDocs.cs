using System.Reflection;
using System.Text;
using System.Text.Json;
using ElreTix.Configuration;

namespace ElreTix.App;

/// <summary>
/// The descriptions the settings editor shows: the <c>//</c> comments written in the settings
/// file, kept in the <c>appsettings.comments.json</c> sidecar because saving writes plain JSON,
/// and the comments of the built-in defaults (the program ships no XML docs).
/// </summary>
public static class SettingsDocs
{
    public const string SidecarName = "appsettings.comments.json";

    private static readonly JsonSerializerOptions SidecarOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Comments of the built-in defaults by setting path, read once.</summary>
    private static readonly Lazy<Dictionary<string, string>> DefaultComments =
        new(() => SettingsUpgrade.LoadTemplateText() is { } text ? ParseComments(text) : new(StringComparer.OrdinalIgnoreCase));

    /// <summary>Setting path of each settings class ("App", "App:Watcher", …), from AppSettings' tree.</summary>
    private static readonly Lazy<Dictionary<Type, string>> SectionPaths = new(() =>
    {
        var paths = new Dictionary<Type, string>();
        void Walk(Type t, string path)
        {
            if (!paths.TryAdd(t, path)) return;
            foreach (var p in SettingsUpgrade.SettingsProperties(t).Where(p => SettingsUpgrade.IsSettingsObject(p.PropertyType)))
                Walk(p.PropertyType, path + ":" + p.Name);
        }
        Walk(typeof(AppSettings), "App");
        return paths;
    });

    /// <summary>
    /// Setting path ("App:Watcher:InboxFolder", case-insensitive) → comment: those of the
    /// sidecar next to <paramref name="settingsPath"/>, overridden by those written in the file
    /// itself, which are the newer. Never throws; an unreadable file adds nothing.
    /// </summary>
    public static Dictionary<string, string> LoadJsonComments(string settingsPath)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var sidecar = SidecarPath(settingsPath);
            if (File.Exists(sidecar))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(sidecar)) ?? [])
                    if (!string.IsNullOrWhiteSpace(kv.Value)) result[kv.Key] = kv.Value.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        try
        {
            if (File.Exists(settingsPath))
                foreach (var kv in ParseComments(File.ReadAllText(settingsPath))) result[kv.Key] = kv.Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return result;
    }

    /// <summary>The built-in description of a settings property, or "" when it has none.</summary>
    public static string Summary(PropertyInfo p) =>
        p.DeclaringType is { } t && SectionPaths.Value.TryGetValue(t, out var section)
        && DefaultComments.Value.TryGetValue(section + ":" + p.Name, out var text) ? text : "";

    /// <summary>
    /// Writes the file's comments (with those the sidecar already kept) to the sidecar, before
    /// SettingsFile.Save drops them from the file. Nothing is written when there are none.
    /// </summary>
    public static void SaveSidecar(string settingsPath)
    {
        var comments = LoadJsonComments(settingsPath);
        if (comments.Count == 0) return;
        File.WriteAllText(SidecarPath(settingsPath),
            JsonSerializer.Serialize(new SortedDictionary<string, string>(comments, StringComparer.OrdinalIgnoreCase), SidecarOptions));
    }

    private static string SidecarPath(string settingsPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath)) ?? "", SidecarName);

    /// <summary>
    /// The comments of a JSON text by the path of the property they describe: comment lines
    /// above a property belong to it, as does a comment after its value on the same line.
    /// Comments inside arrays are skipped. Text after a syntax error is ignored.
    /// </summary>
    internal static Dictionary<string, string> ParseComments(string json)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var bytes = Encoding.UTF8.GetBytes(json.TrimStart('\uFEFF'));
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Allow,
            AllowTrailingCommas = true,
        });
        // One entry per open container: its property path ("" for the root), and whether it is
        // an array or lies inside one, where comments describe no setting.
        var open = new Stack<(string Path, bool InArray)>();
        string? property = null;        // path of the property whose value comes next
        string? previous = null;        // path of the property whose value just ended
        long previousEnd = 0;
        var pending = new List<string>();

        void Add(string path, string text) =>
            result[path] = result.TryGetValue(path, out var had) ? had + " " + text : text;

        try
        {
            while (reader.Read())
            {
                var inArray = open.Count > 0 && open.Peek().InArray;
                switch (reader.TokenType)
                {
                    case JsonTokenType.Comment:
                        var text = Clean(reader.GetComment());
                        if (text.Length == 0) break;
                        var sameLine = previous != null &&
                            Array.IndexOf(bytes, (byte)'\n', (int)previousEnd, (int)(reader.TokenStartIndex - previousEnd)) < 0;
                        if (sameLine) Add(previous!, text);
                        else if (!inArray) pending.Add(text);
                        break;
                    case JsonTokenType.PropertyName:
                        var prefix = open.Count > 0 ? open.Peek().Path : "";
                        property = prefix.Length > 0 ? prefix + ":" + reader.GetString() : reader.GetString();
                        if (pending.Count > 0 && !inArray) Add(property!, string.Join(" ", pending));
                        pending.Clear();
                        previous = null;
                        break;
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        open.Push((inArray ? "" : property ?? "", inArray || reader.TokenType == JsonTokenType.StartArray));
                        property = null;
                        pending.Clear();
                        previous = null;
                        break;
                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        var closed = open.Pop().Path;
                        property = closed.Length > 0 ? closed : null;
                        pending.Clear();
                        EndValue(reader.BytesConsumed);
                        break;
                    default:
                        EndValue(reader.BytesConsumed);
                        break;
                }
            }
        }
        catch (JsonException) { /* keep what was read before the error */ }
        return result;

        void EndValue(long end)
        {
            // Only a property's own value takes a trailing comment; array items do not.
            previous = open.Count > 0 && open.Peek().InArray ? null : property;
            previousEnd = end;
            property = null;
        }
    }

    /// <summary>Comment text on one line: block-comment stars and runs of white space collapsed.</summary>
    private static string Clean(string comment) =>
        string.Join(" ", comment.Split('\n').Select(l => l.Trim().TrimStart('*').Trim()).Where(l => l.Length > 0));
}
