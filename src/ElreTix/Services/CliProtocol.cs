namespace ElreTix.Services;

/// <summary>
/// Wire contract between the user-context CLI and the running session-0 worker.
/// </summary>
public static class CliProtocol
{
    /// <summary>
    /// The CLI and the worker must use the same name, or the CLI finds no pipe to connect to.
    /// </summary>
    public const string PipeName = "ElreTix-for-Drarotec.cli";

    /// <summary>Command / response verb for handing the session a prepared job directory.</summary>
    public const string CommandSend = "send";

    /// <summary>
    /// Command / response verb for asking the session to bring its open window back to
    /// the front.
    /// </summary>
    public const string CommandShowWindow = "show-window";
}
