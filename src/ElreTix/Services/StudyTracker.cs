using System.Collections.Concurrent;

namespace ElreTix.Services;

/// <summary>
/// The set of studies that are queued or mid-upload, shared by automatic discovery and
/// the UI so the same study is never scheduled twice. A study is released once its run
/// has finished.
/// </summary>
public sealed class StudyTracker
{
    private readonly ConcurrentDictionary<string, byte> _active =
        new(StringComparer.Ordinal);

    /// <summary>Marks a study as active. Returns false if it already was (dedup).</summary>
    public bool TryBegin(string studyUid) => _active.TryAdd(studyUid, 0);

    /// <summary>Whether a study is queued or uploading.</summary>
    public bool IsActive(string studyUid) => _active.ContainsKey(studyUid);

    /// <summary>Number of queued + uploading studies.</summary>
    public int ActiveCount => _active.Count;

    /// <summary>Releases a study (its run finished), if this call removed it.</summary>
    public void End(string studyUid)
    {
        // Ended fires only for the call that removed the entry, so each release raises it once.
        if (_active.TryRemove(studyUid, out _))
            Ended?.Invoke(studyUid);
    }

    /// <summary>Fired after a study is released from the active set.</summary>
    public event Action<string>? Ended;
}
