namespace TerminalManager.Services;

/// <summary>What to do with a size change of the remote view.</summary>
public enum ArdResizeDecision
{
    Skip,
    Defer,
    Send,
}
