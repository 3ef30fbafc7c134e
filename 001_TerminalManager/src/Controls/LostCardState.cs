namespace TerminalManager.Controls;

/// <summary>What the lost-connection card is showing.</summary>
public enum LostCardState
{
    /// <summary>Counting down to the next automatic attempt.</summary>
    Countdown,
    /// <summary>An attempt is running.</summary>
    Attempting,
    /// <summary>The automatic attempts are used up.</summary>
    GaveUp,
    /// <summary>The session ended and nothing is retried.</summary>
    Ended,
}
