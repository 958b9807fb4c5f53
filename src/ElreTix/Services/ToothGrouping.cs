using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElreTix.Models;

namespace ElreTix.Services
{
    /// <summary>A report entry: findings grouped under a tooth number, with an optional comment and periodontal note.</summary>
    public sealed record ToothGroup(int? Tooth, IReadOnlyList<Finding> Findings, string? Comment, string? Periodontal);
}

namespace ElreTix.Services
{
    /// <summary>
    /// A main finding together with its modifier findings.
    /// </summary>
    public sealed record CompositeFinding(Finding Main, List<Finding> Modifiers);
}
