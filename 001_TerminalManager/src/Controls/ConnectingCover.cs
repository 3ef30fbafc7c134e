namespace TerminalManager.Controls;

/// <summary>How a new tab's content is covered while it connects.</summary>
public enum ConnectingCover
{
    /// <summary>Not at all.</summary>
    None,
    /// <summary>A "Connecting..." card over the content.</summary>
    Card,
    /// <summary>The card, with the content hidden: its native window would draw over a card.</summary>
    CardOverHiddenNative,
}
