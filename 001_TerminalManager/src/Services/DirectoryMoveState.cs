namespace TerminalManager.Services;

/// <summary>
/// The counts a directory move's progress is reported from.
/// </summary>
public readonly record struct DirectoryMoveState(
    int Total, int Settled, int Completed, int Skipped);
