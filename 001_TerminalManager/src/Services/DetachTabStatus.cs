namespace TerminalManager.Services;

/// <summary>The state of a tab as the detach rules see it.</summary>
public enum DetachTabStatus
{
    Connecting,
    Connected,
    Disconnected,
    Disabled,
}
