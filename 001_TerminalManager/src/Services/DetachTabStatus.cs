namespace TerminalManager.Services;

/// <summary>A tab's connection state as the detach rules see it.</summary>
public enum DetachTabStatus
{
    Connecting,
    Connected,
    Disconnected,
    /// <summary>The tab cannot be moved at all.</summary>
    Disabled,
}
