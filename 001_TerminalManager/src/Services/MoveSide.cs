namespace TerminalManager.Services;

/// <summary>Which side of the file panel a moved folder came from.</summary>
public enum MoveSide
{
    Local,
    Remote,
}
