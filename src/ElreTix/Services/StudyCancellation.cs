using System.Collections.Concurrent;

namespace ElreTix.Services;

/// <summary>Per-study cancellation tokens, so an in-progress upload — whether automatic or
/// a manual upload from the UI — can be aborted.</summary>
public sealed class StudyCancellation
{
    /// <summary>
    /// Ordinal comparison means study UIDs that differ only in case get separate tokens.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _map =
        new(StringComparer.Ordinal);

    /// <summary>The cancellation token for this study's upload (created on demand).</summary>
    public CancellationToken Register(string studyUid) =>
        _map.GetOrAdd(studyUid, _ => new CancellationTokenSource()).Token;

    /// <summary>Requests cancellation of this study's upload (the token is created on demand).</summary>
    public void Cancel(string studyUid) =>
        _map.GetOrAdd(studyUid, _ => new CancellationTokenSource()).Cancel();

    /// <summary>Releases the token once the study is finished.</summary>
    public void Release(string studyUid)
    {
        // Disposal happens only when this call removed the entry, so a source is never disposed
        // twice.
        if (_map.TryRemove(studyUid, out CancellationTokenSource? cts))
            cts.Dispose();
    }
}
