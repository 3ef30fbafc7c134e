namespace TerminalManager.Services;

/// <summary>Where an <see cref="AutoReconnectMachine"/> stands.</summary>
public enum AutoReconnectPhase
{
    /// <summary>Connected, or never lost.</summary>
    Idle,
    /// <summary>Counting down to the next attempt.</summary>
    Counting,
    /// <summary>A reconnect attempt is in flight.</summary>
    Attempting,
    /// <summary>An attempt needs the user (a prompt), so the machine waits for them.</summary>
    Prompting,
    /// <summary>The last allowed attempt failed; the tab shows its offline screen.</summary>
    GaveUp,
    /// <summary>Reconnecting was stopped (by the user or because a question is waiting).</summary>
    Stopped,
}

/// <summary>What the owner of an <see cref="AutoReconnectMachine"/> must do after a transition.</summary>
public enum AutoReconnectEffect
{
    None,
    /// <summary>Start a reconnect attempt now.</summary>
    StartAttempt,
    /// <summary>Show the user the question the automatic attempt could not ask.</summary>
    AskUser,
}

/// <summary>What the tab shows about reconnecting.</summary>
public enum AutoReconnectWindow
{
    None,
    Countdown,
    GaveUp,
}
