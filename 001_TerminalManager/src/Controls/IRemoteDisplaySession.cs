using TerminalManager.Models;

namespace TerminalManager.Controls;

/// <summary>
/// A remote desktop shown in a tab, whichever engine draws it: the connect, the two moments a host
/// follows (the session is up, the session ended) and why it ended.
/// </summary>
public interface IRemoteDisplaySession : IDisposable
{
    /// <summary>Raised when the session ends, from either side.</summary>
    event EventHandler? Disconnected;

    /// <summary>Raised once per session, the first time it is connected.</summary>
    event EventHandler? Established;

    /// <summary>Whether the last end was asked for rather than a loss.</summary>
    bool LastDisconnectWasClean { get; }

    /// <summary>Whether trying the same connect again can help.</summary>
    bool LastDisconnectRetryable { get; }

    /// <summary>What the engine said about the last end, when it said anything.</summary>
    string? LastDisconnectReason { get; }

    Task ConnectAsync(string host, int port, string username, string password, RdpOptions? options = null,
        string? expectedFingerprint = null, bool secretsToRemoteAllowed = false, bool unverifiedApproved = false,
        string? gatewayExpectedFingerprint = null);

    /// <summary>Repaints by sending the current size again.</summary>
    void RefreshDisplay();
}
