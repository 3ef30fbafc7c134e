namespace TerminalManager.Services;

/// <summary>The answer to "run this command after login?".</summary>
public enum StartupCommandAnswer
{
    /// <summary>Do not connect.</summary>
    Cancel,
    /// <summary>Connect without running the command this time.</summary>
    Skip,
    /// <summary>Run the command and remember the answer for this command text.</summary>
    Always,
}
