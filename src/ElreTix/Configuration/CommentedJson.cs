using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElreTix.Configuration;

/// <summary>
/// A JSON tree that keeps its <c>//</c> and <c>/* */</c> comments, so the settings upgrade can
/// change values and drop keys without losing the template's explanations. The comments before an
/// entry, and one on the same line after it, belong to that entry; objects are <see cref="CObject"/>,
/// everything else (arrays included, whose inner comments are dropped) is a <see cref="CValue"/>.
/// </summary>
public static class CommentedJson
{
    private static readonly JsonReaderOptions ReaderOptions = new()
    {
        CommentHandling = JsonCommentHandling.Allow,
        AllowTrailingCommas = true,
    };

    private static readonly JsonDocumentOptions ValueOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>Parses a document whose root is an object; throws <see cref="JsonException"/> otherwise.</summary>
    public static CObject Parse(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text.TrimStart('\uFEFF'));
        var reader = new Utf8JsonReader(bytes, ReaderOptions);
        var header = new List<string>();
        while (reader.Read() && reader.TokenType == JsonTokenType.Comment)
            header.Add(CommentText(bytes, ref reader));
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("the document root is not an object");

        var root = ReadObject(bytes, ref reader);
        root.Header.AddRange(header);
        // Comments after the root object are kept, inside it, at its end.
        while (reader.Read())
            if (reader.TokenType == JsonTokenType.Comment) root.Tail.Add(CommentText(bytes, ref reader));
        return root;
    }

    /// <summary>True when <paramref name="value"/> holds the same JSON as <paramref name="other"/>; comments do not count.</summary>
    public static bool ValueEquals(CNode? value, JsonNode? other) => JsonNode.DeepEquals(ToJsonNode(value), other);

    /// <summary>The document as indented text (two spaces) with its comments, each line ended by <paramref name="newline"/>.</summary>
    public static string Write(CObject root, string newline)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            IndentSize = 2,
            NewLine = newline,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        var sb = new StringBuilder();
        foreach (var comment in root.Header)
            AppendComment(sb, comment, newline).Append(newline);
        WriteObject(sb, root, "", newline, options);
        return sb.Append(newline).ToString();
    }

    private static CObject ReadObject(byte[] bytes, ref Utf8JsonReader reader)
    {
        var obj = new CObject();
        var pending = new List<string>();
        CEntry? last = null;
        var lastEnd = 0;
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Comment:
                    var start = (int)reader.TokenStartIndex;
                    var comment = CommentText(bytes, ref reader);
                    // A comment on the line of the previous value describes that value.
                    if (last is { Trailing: null } && pending.Count == 0 && Array.IndexOf(bytes, (byte)'\n', lastEnd, start - lastEnd) < 0)
                        last.Trailing = comment;
                    else
                        pending.Add(comment);
                    break;

                case JsonTokenType.PropertyName:
                    var key = reader.GetString()!;
                    while (reader.Read() && reader.TokenType == JsonTokenType.Comment)
                        pending.Add(CommentText(bytes, ref reader));
                    CNode value = reader.TokenType == JsonTokenType.StartObject
                        ? ReadObject(bytes, ref reader)
                        : ReadValue(bytes, ref reader);
                    last = new CEntry(key, value);
                    last.Comments.AddRange(pending);
                    pending.Clear();
                    obj.Add(last);
                    lastEnd = (int)reader.BytesConsumed;
                    break;

                case JsonTokenType.EndObject:
                    obj.Tail.AddRange(pending);
                    return obj;
            }
        }
        throw new JsonException("the document ends inside an object");
    }

    /// <summary>An array or a primitive, parsed from its own text.</summary>
    private static CValue ReadValue(byte[] bytes, ref Utf8JsonReader reader)
    {
        var start = (int)reader.TokenStartIndex;
        reader.Skip();
        var end = (int)reader.BytesConsumed;
        return new CValue(JsonNode.Parse(bytes.AsSpan(start, end - start), documentOptions: ValueOptions));
    }

    /// <summary>The comment as written, delimiters included.</summary>
    private static string CommentText(byte[] bytes, ref Utf8JsonReader reader)
    {
        var start = (int)reader.TokenStartIndex;
        return Encoding.UTF8.GetString(bytes, start, (int)reader.BytesConsumed - start).TrimEnd();
    }

    private static void WriteObject(StringBuilder sb, CObject obj, string indent, string newline, JsonSerializerOptions options)
    {
        var entries = obj.Entries.ToList();
        if (entries.Count == 0 && obj.Tail.Count == 0)
        {
            sb.Append("{}");
            return;
        }

        var inner = indent + "  ";
        sb.Append('{').Append(newline);
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            foreach (var comment in entry.Comments)
                AppendComment(sb.Append(inner), comment, newline).Append(newline);
            sb.Append(inner).Append(JsonSerializer.Serialize(entry.Key, options)).Append(": ");
            if (entry.Value is CObject child)
                WriteObject(sb, child, inner, newline, options);
            else
                sb.Append(((entry.Value as CValue)?.Value?.ToJsonString(options) ?? "null").Replace(newline, newline + inner));
            if (i < entries.Count - 1) sb.Append(',');
            if (entry.Trailing is { } trailing) AppendComment(sb.Append(' '), trailing, newline);
            sb.Append(newline);
        }
        foreach (var comment in obj.Tail)
            AppendComment(sb.Append(inner), comment, newline).Append(newline);
        sb.Append(indent).Append('}');
    }

    /// <summary>A block comment over several lines keeps its lines, with the document's line ending.</summary>
    private static StringBuilder AppendComment(StringBuilder sb, string comment, string newline) =>
        sb.Append(comment.Replace("\r\n", "\n").Replace("\n", newline));

    private static JsonNode? ToJsonNode(CNode? node) => node switch
    {
        CValue v => v.Value,
        CObject o => new JsonObject(o.Entries.Select(e => KeyValuePair.Create(e.Key, ToJsonNode(e.Value)?.DeepClone()))),
        _ => null,
    };
}

/// <summary>A value in a <see cref="CommentedJson"/> tree: a <see cref="CObject"/> or a <see cref="CValue"/>.</summary>
public abstract class CNode;

/// <summary>Any JSON value other than an object.</summary>
public sealed class CValue(JsonNode? value) : CNode
{
    public JsonNode? Value { get; } = value;
}

/// <summary>A JSON object whose entries keep their order and their comments.</summary>
public sealed class CObject : CNode
{
    private readonly List<CEntry> _entries = new();

    public IEnumerable<CEntry> Entries => _entries;

    /// <summary>Comments before the object (the document's header); only the root has them.</summary>
    internal List<string> Header { get; } = new();

    /// <summary>Comments after the last entry.</summary>
    internal List<string> Tail { get; } = new();

    /// <summary>The entry with this key, ignoring case as the configuration binder does.</summary>
    public CEntry? Find(string key) => _entries.Find(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds an entry, without comments, at the end.</summary>
    public void Add(string key, CNode value) => Add(new CEntry(key, value));

    public void Remove(CEntry e) => _entries.Remove(e);

    internal void Add(CEntry entry) => _entries.Add(entry);
}

/// <summary>One key of a <see cref="CObject"/>, its value and its comments; replacing the value keeps the comments.</summary>
public sealed class CEntry(string key, CNode? value)
{
    public string Key { get; } = key;
    public CNode? Value { get; set; } = value;

    /// <summary>The comments on the lines before the entry.</summary>
    internal List<string> Comments { get; } = new();

    /// <summary>A comment on the entry's own line, after the value.</summary>
    internal string? Trailing { get; set; }
}
