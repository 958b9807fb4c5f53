namespace ElreTix.Licensing;

/// <summary>
/// Whether this installation is entitled to analyse a case.
/// </summary>
public enum LicenseMode
{
    /// <summary>Everything works. The common case.</summary>
    Licensed,

    /// <summary>
    /// No key is entered, but this installation is inside its trial window.
    /// </summary>
    Trial,

    /// <summary>Analysis is refused; everything else keeps working.</summary>
    Blocked,

    /// <summary>
    /// This installation is a <b>server</b>: analysis is refused while the other work keeps
    /// running. Distinct from <see cref="Blocked"/> so the operator reads a server role, not
    /// an expired trial.
    /// </summary>
    Server,
}
