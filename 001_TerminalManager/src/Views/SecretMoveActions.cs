namespace TerminalManager.Views;

/// <summary>
/// A set of callbacks supplied by the caller; every member is required, so none can be left null at
/// initialisation.
/// </summary>
public sealed class SecretMoveActions
{
    /// <summary>
    /// Logs in to the middleware again and moves a password that unlocks there rather than with the master one.
    /// </summary>
    public required Func<TerminalManager.Services.SecretRowInfo, Task<bool>> EnterAgain { get; init; }

    /// <summary>
    /// Clears a password that can no longer be opened.
    /// </summary>
    public required Func<TerminalManager.Services.SecretRowInfo, TerminalManager.Services.SecretClearOutcome> Clear { get; init; }

    /// <summary>
    /// Reads the secret right now and says whether the current key still cannot open it.
    /// </summary>
    public required Func<TerminalManager.Services.SecretRowInfo, bool> StillUnreadable { get; init; }

    /// <summary>Reveals the file in the system file manager.</summary>
    public required Func<string, bool> ShowInFolder { get; init; }
}
