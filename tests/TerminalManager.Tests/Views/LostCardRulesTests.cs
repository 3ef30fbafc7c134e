using TerminalManager.Controls;
using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The lost-connection card: what it shows per reconnect phase and what Enter and Escape do.</summary>
public class LostCardRulesTests
{
    [Fact]
    public void EachPhaseShowsItsCardAndKeys()
    {
        // Prompting shows the same card as Attempting, and Enter does nothing while an attempt
        // runs. A null phase shows the same card as Stopped.
        var table = new (AutoReconnectPhase? Phase, LostCardState State, LostCardAction Enter, LostCardAction Escape)[]
        {
            (AutoReconnectPhase.Counting, LostCardState.Countdown, LostCardAction.ReconnectNow, LostCardAction.Cancel),
            (AutoReconnectPhase.Attempting, LostCardState.Attempting, LostCardAction.None, LostCardAction.Cancel),
            (AutoReconnectPhase.Prompting, LostCardState.Attempting, LostCardAction.None, LostCardAction.Cancel),
            (AutoReconnectPhase.GaveUp, LostCardState.GaveUp, LostCardAction.Reconnect, LostCardAction.Close),
            (AutoReconnectPhase.Stopped, LostCardState.Ended, LostCardAction.Reconnect, LostCardAction.Close),
            (null, LostCardState.Ended, LostCardAction.Reconnect, LostCardAction.Close),
        };
        // Enter and Escape are chosen from the card state alone, not from the phase.
        foreach (var (phase, state, enter, escape) in table)
        {
            Assert.Equal(state, LostCardRules.StateFor(phase));
            Assert.Equal(enter, LostCardRules.PrimaryAction(state));
            Assert.Equal(escape, LostCardRules.SecondaryAction(state));
        }
    }
}
