using ElreTix.Licensing;

namespace ElreTix.Services;

/// <summary>
/// Whether new analyses may start right now. It starts from <see cref="LicenseGate.Current"/>;
/// the licence recheck and the seat lease keep it up to date while the program runs. A refusal
/// stops new uploads only: work already running finishes and everything else keeps working.
/// </summary>
public sealed class SeatGate
{
    private volatile State _state;

    public SeatGate()
    {
        var gate = LicenseGate.Current;
        _state = new State(gate.Allowed, gate.BlockReason);
    }

    public bool Licensed => _state.Licensed;

    /// <summary>Why analyses are refused, a full sentence; empty while <see cref="Licensed"/>.</summary>
    public string BlockReason => _state.BlockReason;

    /// <summary>Sets both values at once, so a reader never sees one without the other.</summary>
    public void Set(bool licensed, string blockReason = "") => _state = new State(licensed, blockReason);

    private sealed record State(bool Licensed, string BlockReason);
}
