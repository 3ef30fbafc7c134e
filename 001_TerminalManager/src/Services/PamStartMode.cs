namespace TerminalManager.Services;

/// <summary>
/// When a requested access starts: as soon as it is approved, or at a chosen time.
/// </summary>
public enum PamStartMode
{
    Now,
    At,
}
