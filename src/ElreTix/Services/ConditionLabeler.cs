using System.Text.Json;
using ElreTix.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElreTix.Services;

/// <summary>
/// Names, hierarchy and listing order of the Drarotec condition codes for the local reports, read once
/// from the files <c>Report:ConditionMapPath</c> (English), <c>TranslationPath</c> (the report language),
/// <c>HierarchyPath</c> (modifier → the finding it qualifies) and <c>OrderPath</c> (the listing order).
/// A missing or unreadable file is logged and leaves its part empty: codes are then shown by number.
/// </summary>
public sealed class ConditionLabeler
{
    private static readonly JsonSerializerOptions Json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly Dictionary<int, string> _english;
    private readonly Dictionary<int, string> _localized;
    private readonly Dictionary<int, int> _parent;
    private readonly Dictionary<int, int> _rank = new();

    public ConditionLabeler(IOptions<AppSettings> opt, ILogger<ConditionLabeler> log)
    {
        var cfg = opt.Value.Report;
        _english = Read(cfg.ConditionMapPath, log, e => e.GetString() ?? "");
        // With English as the report language the translation is not needed.
        _localized = string.Equals(cfg.Language, "en", StringComparison.OrdinalIgnoreCase)
            ? _english
            : Read(cfg.TranslationPath, log, e => e.GetString() ?? "");
        _parent = Read(cfg.HierarchyPath, log, e => e.GetInt32());
        try
        {
            var order = JsonSerializer.Deserialize<int[]>(File.ReadAllText(Resolve(cfg.OrderPath)), Json) ?? [];
            foreach (var code in order) _rank.TryAdd(code, _rank.Count);
        }
        catch (Exception ex)
        {
            log.LogWarning("Condition order {Path} could not be read ({Error}); findings keep the analysis order.", cfg.OrderPath, ex.Message);
        }
    }

    /// <summary>The code of the finding that <paramref name="code"/> qualifies, or null for a main finding.</summary>
    public int? ParentOf(int code) => _parent.TryGetValue(code, out var p) ? p : null;

    /// <summary>Listing position: the order file's codes first, then other codes by number, a finding without code last.</summary>
    public int OrderRank(int? code) =>
        code is not int c ? int.MaxValue
        : _rank.TryGetValue(c, out var r) ? r
        : _rank.Count + Math.Max(0, c);

    /// <summary>The name in the report language; the English name when there is no translation.</summary>
    public string Localized(int? code) =>
        code is int c && _localized.TryGetValue(c, out var name) && name.Length > 0 ? name : EnglishName(code);

    /// <summary>The English name; "#code" for a code neither file names, "" without code.</summary>
    public string EnglishName(int? code) =>
        code is not int c ? ""
        : _english.TryGetValue(c, out var name) && name.Length > 0 ? name
        : "#" + c;

    /// <summary>A JSON object keyed by code; keys starting with "_" are comments.</summary>
    private static Dictionary<int, T> Read<T>(string configured, ILogger log, Func<JsonElement, T> value)
    {
        var result = new Dictionary<int, T>();
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Resolve(configured)), Json) ?? [];
            foreach (var (key, v) in map)
                if (!key.StartsWith('_') && int.TryParse(key, out var code)) result[code] = value(v);
        }
        catch (Exception ex)
        {
            log.LogWarning("Condition file {Path} could not be read ({Error}); the reports show condition codes instead.", configured, ex.Message);
        }
        return result;
    }

    /// <summary>A relative path is taken from the program folder, as the settings dialog does.</summary>
    private static string Resolve(string configured) =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, FolderAccess.Expand(configured)));
}
