namespace TerminalManager;

/// <summary>The two colour schemes the windows are drawn in.</summary>
public enum AppTheme
{
    Light,
    Dark,
}
