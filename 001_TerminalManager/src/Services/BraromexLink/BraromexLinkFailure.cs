namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Why a link tunnel could not be had.
/// </summary>
public enum BraromexLinkFailure
{
    /// <summary>The native link library is not on this machine.</summary>
    Unavailable,
    NotSignedIn,
    AgentUnknown,
    AgentUnreachable,
    /// <summary>The connection's kind cannot go through a link.</summary>
    NotSupported,
    /// <summary>The connection names both a link agent and another route.</summary>
    TwoRoutes,
    /// <summary>The agent was chosen but the connection is not saved yet.</summary>
    NotSaved,
    AgentTooOld,
    HighPerformanceRefused,
    /// <summary>The native library reported an error of its own.</summary>
    Native,
}
