using ElreTix.Models;

namespace ElreTix.Services;

/// <summary>
/// Sorts tooth-level findings in the order they sit in the dentition, using FDI numbering —
/// 18,17,…,11,21,…,28, 48,…,41,31,…,38 — so a patient's findings are listed in a predictable order. Tooth numbers
/// outside the chart sort after it by their number; findings without a tooth number sort last, in their original order.
/// </summary>
public static class ToothOrder
{
    /// <summary>The 32 permanent teeth in FDI numbering, in dentition order.</summary>
    public static readonly int[] Chart = { 18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28,
                                            48, 47, 46, 45, 44, 43, 42, 41, 31, 32, 33, 34, 35, 36, 37, 38 };
    /// <summary>
    /// Maps each charted tooth number to its dentition position, e.g. 18 → 0, 11 → 7, 21 → 8, 38 →
    /// 31.
    /// </summary>
    private static readonly Dictionary<int, int> Index = Chart.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i);

    /// <summary>Sort key for a tooth: the dentition position (0–31) if it's on the chart, else past the end by its number
    /// (1000 + number), else <see cref="int.MaxValue"/> when there is no tooth number.</summary>
    public static int OrderKey(int? tooth) => tooth is int t ? (Index.TryGetValue(t, out var i) ? i : 1000 + t) : int.MaxValue;

    /// <summary>The findings grouped per tooth, in dentition order, with the first non-blank text comment of the group and
    /// the periodontal comment from <see cref="DrarotecReport.Periodontal"/>.</summary>
    public static List<ToothGroup> Group(DrarotecReport report)
        => report.Findings.GroupBy(f => f.ToothNumber)
                          .OrderBy(g => OrderKey(g.Key))
                          .Select(g => new ToothGroup(g.Key, g.ToList(), g.Select(f => f.TextComment).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)),
                                                       g.Key is int k && report.Periodontal.TryGetValue(k, out var p) ? p : null))
                          .ToList();

    /// <summary>Pairs each finding with its <i>modifier</i> findings — the ones whose code's parent (per
    /// <paramref name="parentOf"/>) is the code of a finding in the list — and removes those modifiers from the top level;
    /// findings whose parent is not present stay as standalone main rows. Modifiers and main rows are then ordered by
    /// <paramref name="rankOf"/> (stable, so document order breaks ties).</summary>
    public static List<CompositeFinding> Compose(IReadOnlyList<Finding> findings, Func<int, int?> parentOf,
                                                 Func<int?, int>? rankOf = null)
    {
        // With the default rank every key is equal, so the stable OrderBy below leaves document
        // order unchanged.
        rankOf ??= _ => 0;                                  // neutral: keep the document-order tie-break below.
        // Codes present anywhere in the list; a finding counts as a modifier only if its parent
        // code is among these.
        var present = findings.Where(f => f.Code.HasValue)
                              .Select(f => f.Code!.Value).ToHashSet();
        // Top-level rows, in document order until the rank sort at the end.
        var result = new List<CompositeFinding>();
        // When two main findings share a code, the later one wins, so that code's modifiers all
        // attach to the last of them.
        var byCode = new Dictionary<int, CompositeFinding>();
        foreach (var f in findings)
            if (!(f.Code is int c && parentOf(c) is int p && present.Contains(p)))        // not a modifier of a shown finding
            {
                // Each main row starts with an empty modifier list that the second pass fills.
                var composite = new CompositeFinding(f, new List<Finding>());
                result.Add(composite);
                if (f.Code is int k) byCode[k] = composite;
            }
        // The second pass runs after every main row exists, so a modifier listed before its parent
        // still finds its host. A modifier of a modifier climbs its parents to the main row they reach.
        foreach (var f in findings)
            if (f.Code is int c && parentOf(c) is int p)
            {
                for (var seen = new HashSet<int>(); !byCode.ContainsKey(p) && present.Contains(p) && seen.Add(p) && parentOf(p) is int up; ) p = up;
                if (byCode.TryGetValue(p, out var host)) host.Modifiers.Add(f);
            }
        // Stable sub-order: hierarchy when available, doc order otherwise (OrderBy is stable, List.Sort is not).
        return result.Select(cf => cf with { Modifiers = cf.Modifiers.OrderBy(m => rankOf(m.Code)).ToList() })
                     .OrderBy(cf => rankOf(cf.Main.Code)).ToList();
    }

    /// <summary>The flat list of findings sorted by tooth in dentition order. Stable.</summary>
    public static List<Finding> SortFlat(IEnumerable<Finding> findings)
        => findings.OrderBy(f => OrderKey(f.ToothNumber)).ToList();

    /// <summary>Pulls the findings whose code is in <paramref name="codes"/> out of the flat list and groups them per tooth
    /// (dentition order, each group sorted by code) into <paramref name="countsPerTooth"/>; returns the remaining findings.
    /// With no <paramref name="codes"/>, nothing is pulled and <paramref name="countsPerTooth"/> stays empty.</summary>
    public static List<Finding> ExtractRootCanalCounts(IReadOnlyList<Finding> findings, IReadOnlyCollection<int> codes,
                                                       out List<(int? Tooth, List<Finding> Counts)> countsPerTooth)
    {
        // Assigned before the early return so the out parameter is always set, even when no codes
        // are given.
        countsPerTooth = new();
        if (codes.Count == 0) return findings.ToList();
        var rest = new List<Finding>();
        var perTooth = new Dictionary<int, List<Finding>>();
        // int.MinValue stands in for a missing tooth number, because a dictionary key cannot be
        // null.
        foreach (var f in findings)
            if (f.Code is int c && codes.Contains(c))
                (perTooth.TryGetValue(f.ToothNumber ?? int.MinValue, out var list) ? list : (perTooth[f.ToothNumber ?? int.MinValue] = new List<Finding>())).Add(f);
            else rest.Add(f);
        // Turns the int.MinValue key back into null, so findings without a tooth sort last through
        // OrderKey.
        countsPerTooth = perTooth.OrderBy(g => OrderKey(g.Key == int.MinValue ? (int?)null : g.Key))
                                  .Select(g => (g.Key == int.MinValue ? (int?)null : g.Key, g.Value.OrderBy(f => f.Code).ToList()))
                                  .ToList();
        // Findings not pulled out keep their original relative order.
        return rest;
    }

    /// <summary>Removes the findings of every tooth whose findings all have either <paramref name="loneCode"/> or one of
    /// <paramref name="rootCanalCodes"/>; teeth carrying any other finding keep their listing in full. Returns the number
    /// of teeth removed.</summary>
    public static int RemoveTeethWithoutFindings(DrarotecReport report, int loneCode,
                                                  IReadOnlyCollection<int> rootCanalCodes)
    {
        // Findings without a tooth number are never grouped here, so they are never removed.
        var healthy = report.Findings.Where(f => f.ToothNumber is not null)
                             .GroupBy(f => f.ToothNumber!.Value)
                             .Where(g => g.All(f => f.Code == loneCode || (f.Code is int c && rootCanalCodes.Contains(c))))
                             .Select(g => g.Key).ToHashSet();
        // Returns early so the list is not scanned again when there is nothing to remove.
        if (healthy.Count == 0) return 0;
        // Every finding on a selected tooth is dropped, including any lone-code or root-canal
        // entries.
        report.Findings.RemoveAll(f => f.ToothNumber is int t && healthy.Contains(t));
        return healthy.Count;
    }
}
