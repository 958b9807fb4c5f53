using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElreTix.Configuration;

/// <summary>
/// Reads and writes <b>one</b> settings file — the one the application itself
/// reads (<see cref="SettingsLocation.ActivePath"/>). Preserves every key in the file,
/// not just the ones known by this version.
/// </summary>
public sealed class SettingsFile
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Comments and trailing commas are accepted.</summary>
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public SettingsFile(string path)
    {
        Path = path;
        // The document is loaded once here; later changes to the file on disk are not seen by this
        // instance.
        Root = Load(path);
    }

    public string Path { get; }
    public JsonObject Root { get; private set; }

    /// <summary>The settings file the application reads (<see cref="SettingsLocation.ActivePath"/>).</summary>
    public static string DefaultPath => SettingsLocation.ActivePath;

    /// <summary>
    /// <c>LocalApplicationData\ElreTix-for-Drarotec</c>, the per-user folder for files the
    /// program stores outside the settings folder.
    /// </summary>
    public static string FallbackFolder => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElreTix-for-Drarotec");

    private static JsonObject Load(string path)
    {
        // A missing file yields an empty document with an "App" object, so Set and Save can still
        // create the file from scratch.
        if (!File.Exists(path))
            return new JsonObject { ["App"] = new JsonObject() };

        var text = File.ReadAllText(path);
        // A root that parses but is not an object, such as an array, is replaced by an empty
        // document, and that replacement is written over the file on the next Save. Malformed JSON
        // throws instead.
        return JsonNode.Parse(text, documentOptions: ReadOptions) as JsonObject
               ?? new JsonObject { ["App"] = new JsonObject() };
    }

    /// <summary>Value at <paramref name="path"/> (colon separated), or <c>null</c>.</summary>
    public JsonNode Get(string path)
    {
        JsonNode node = Root;
        // Keys match case-sensitively here, unlike the configuration binder. "App:Foo" does not
        // find a property stored as "app:foo".
        foreach (var key in path.Split(':'))
        {
            // A path that runs through a non-object, such as "App:Port:X" where Port is a number,
            // gives null rather than throwing.
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(key, out var next))
                return null;
            node = next;
        }
        return node;
    }

    /// <summary>Sets the value at <paramref name="path"/>, creating missing objects. A <c>null</c> value removes the key.</summary>
    public void Set(string path, JsonNode value)
    {
        var keys = path.Split(':');
        var node = Root;
        for (var i = 0; i < keys.Length - 1; i++)
        {
            // An intermediate key that holds a non-object value is overwritten by a new empty
            // object, so the value it held is lost.
            if (!node.TryGetPropertyValue(keys[i], out var next) || next is not JsonObject obj)
            {
                obj = new JsonObject();
                node[keys[i]] = obj;
            }
            node = obj;
        }
        // Removing a key that does not exist does nothing, but the missing parent objects on the
        // path have already been created.
        if (value is null)
            node.Remove(keys[^1]);
        else
            node[keys[^1]] = value;
    }

    /// <summary>Reads a typed value, or <paramref name="fallback"/> when it is missing or cannot be read.</summary>
    public T Read<T>(string path, T fallback)
    {
        try
        {
            var node = Get(path);
            if (node is null) return fallback;
            // A JSON null deserializes to default(T), which is replaced by fallback. So are a type
            // mismatch and any other exception.
            return node.Deserialize<T>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    public string ToJsonText() => Root.ToJsonString(WriteOptions);

    public void Save() => WriteTo(Path);

    public void WriteTo(string path) => WriteTextAtomic(path, ToJsonText() + Environment.NewLine);

    /// <summary>
    /// Writes the file atomically (temp file + rename) so a reader sees either the old or
    /// the new content, never a half-written one. Shared by saving the in-memory <see cref="Root"/>
    /// and by the upgrade, which rewrites an existing document with its comments kept.
    /// </summary>
    public static void WriteTextAtomic(string path, string text)
    {
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The temporary file sits next to the target, so the rename stays on one volume. A
        // leftover .tmp from a failed run is overwritten.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        // File.Replace keeps a .bak of the previous version next to it.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", ignoreMetadataErrors: true);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// Whether the current account can write this file, or create it where it does not
    /// exist.
    /// </summary>
    public static bool IsWritable(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Opening for read and write, without writing anything, proves write access
                // without changing the file or its timestamp.
                using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                return true;
            }
            var dir = System.IO.Path.GetDirectoryName(path);
            // A folder that does not exist counts as not writable, even if the account could
            // create it.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            // A random name keeps the probe from colliding with a real file or with another
            // process probing at the same time.
            var probe = System.IO.Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
