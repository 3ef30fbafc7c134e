using TerminalManager.Services;

namespace TerminalManager.Controls;

/// <summary>
/// What the lost-connection card shows for each phase of the automatic reconnect, and what its
/// primary key (Enter) and secondary key (Escape) do in each state.
/// </summary>
public static class LostCardRules
{
    /// <summary>The card for a reconnect phase; no reconnect (or one that stopped) shows the ended card.</summary>
    public static LostCardState StateFor(AutoReconnectPhase? phase) => phase switch
    {
        AutoReconnectPhase.Counting => LostCardState.Countdown,
        AutoReconnectPhase.Attempting or AutoReconnectPhase.Prompting => LostCardState.Attempting,
        AutoReconnectPhase.GaveUp => LostCardState.GaveUp,
        _ => LostCardState.Ended,
    };

    /// <summary>
    /// Enter: a countdown is cut short, a running attempt is left alone, and after the attempts
    /// ended (or with none) the tab reconnects by hand.
    /// </summary>
    public static LostCardAction PrimaryAction(LostCardState state) => state switch
    {
        LostCardState.Countdown => LostCardAction.ReconnectNow,
        LostCardState.Attempting => LostCardAction.None,
        _ => LostCardAction.Reconnect,
    };

    /// <summary>Escape: the automatic attempts stop while they run; once they ended the tab closes.</summary>
    public static LostCardAction SecondaryAction(LostCardState state) => state switch
    {
        LostCardState.Countdown or LostCardState.Attempting => LostCardAction.Cancel,
        _ => LostCardAction.Close,
    };
}
