using TerminalManager.Controls;

namespace TerminalManager.Tests.Controls;

public class ConnectingCardRulesTests
{
    [Fact]
    public void PlaceholderShowsOnlyForAListedRunningDialAndWaitsBehindAQuestion()
    {
        Assert.Equal(PlaceholderStep.Show, ConnectingCardRules.OnDelay(taken: false, closed: false, listed: true, modal: false));
        Assert.Equal(PlaceholderStep.Wait, ConnectingCardRules.OnDelay(taken: false, closed: false, listed: true, modal: true));
        // A finished dial stops even while a question is open.
        Assert.Equal(PlaceholderStep.Stop, ConnectingCardRules.OnDelay(taken: true, closed: false, listed: true, modal: true));
        // A dial that is no longer listed stops the placeholder.
        Assert.Equal(PlaceholderStep.Stop, ConnectingCardRules.OnDelay(taken: false, closed: false, listed: false, modal: false));

        Assert.True(ConnectingCardRules.AfterQuestion(pending: true, taken: false, closed: false, listed: true, automatic: false));
        // After a question, the placeholder returns for a manual dial but not for an automatic
        // one.
        Assert.False(ConnectingCardRules.AfterQuestion(pending: true, taken: false, closed: false, listed: true, automatic: true));
    }
}
