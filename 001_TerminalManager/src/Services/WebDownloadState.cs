namespace TerminalManager.Services;

/// <summary>Where a browser download stands.</summary>
public enum WebDownloadState
{
    InProgress,
    Paused,
    Completed,
    Cancelled,
    Failed,
}
