namespace ElreTix.Services;

/// <summary>Lets the "open the exe again" second-instance signal reveal the console the tray service put away — hidden or
/// minimized. The tray owns that window, so it registers the real action here; until then (console-less services, a failed
/// tray) TryActivate returns false and the signal is a no-op.</summary>
public sealed class UiActivation
{
    private readonly ILogger<UiActivation> _log;
    /// <summary>
    /// Only the most recent registration is kept; each call to Register replaces the last one.
    /// </summary>
    private Func<bool>? _activate;

    public UiActivation(ILogger<UiActivation> log) => _log = log;

    public bool HasWindow => _activate is not null;

    public void Register(Func<bool> activate) => _activate = activate;

    public bool TryActivate()
    {
        // Reads the field once into a local, so a Register call on another thread cannot swap it
        // between the null check and the call.
        var a = _activate;
        if (a is null) return false;
        // Failures are logged and reported as false, so the second-instance signal never throws.
        try { return a(); }
        catch (Exception ex) { _log.LogWarning(ex, "Could not bring the window to the front."); return false; }
    }
}
