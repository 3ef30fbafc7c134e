namespace TerminalManager.Controls;

/// <summary>What a key on the lost-connection card does.</summary>
public enum LostCardAction
{
    /// <summary>Nothing; the key is taken so nothing else acts on it.</summary>
    None,
    /// <summary>Skips the countdown and attempts now.</summary>
    ReconnectNow,
    /// <summary>Stops the automatic attempts.</summary>
    Cancel,
    /// <summary>Reconnects by hand, as the card's button does.</summary>
    Reconnect,
    /// <summary>Closes the tab.</summary>
    Close,
}
