namespace TerminalManager.Views;

/// <summary>
/// Thrown by Mac reads whose failure the caller explains itself rather than with a generic
/// message.
/// </summary>
public sealed class MacReadExplainedException : Exception
{
    /// <summary>
    /// Carries no message; the catching caller supplies the explanation shown to the user.
    /// </summary>
    public MacReadExplainedException() : base() { }
}
