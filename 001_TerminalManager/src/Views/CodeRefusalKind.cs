namespace TerminalManager.Views;

/// <summary>Why a submitted code was refused.</summary>
public enum CodeRefusalKind
{
    /// <summary>
    /// The entered code was wrong.
    /// </summary>
    WrongCode,

    /// <summary>
    /// Refused regardless of the code entered.
    /// </summary>
    Blocked,

    /// <summary>
    /// The check itself did not complete.
    /// </summary>
    Failed,
}
