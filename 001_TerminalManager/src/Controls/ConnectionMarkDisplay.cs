namespace TerminalManager.Controls;

/// <summary>Whether connection marks are drawn at all (the "show connection marks" setting).</summary>
public static class ConnectionMarkDisplay
{
    /// <summary>Set from the settings at start and whenever they are saved.</summary>
    public static bool Shown { get; set; } = true;
}
