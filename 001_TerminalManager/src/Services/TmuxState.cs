namespace TerminalManager.Services;

/// <summary>Where the tmux attach typed after login stands.</summary>
public enum TmuxState
{
    /// <summary>The attach line is typed; no mark has come back yet.</summary>
    Starting,
    /// <summary>tmux is running.</summary>
    Active,
    /// <summary>tmux has exited or detached; the plain shell is back.</summary>
    Ended,
    /// <summary>The server has no tmux.</summary>
    Missing,
}
