using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class AutoReconnectMachineTests
{
    [Fact]
    public void CountsDownAttemptsAndGivesUpAfterTheLast()
    {
        var m = new AutoReconnectMachine(maxAttempts: 2);
        m.SetViewed(true);
        // With a two-second countdown, the first tick does nothing and the second starts the
        // attempt.
        m.Lost("reset", firstCountdownSeconds: 2);
        Assert.Equal(AutoReconnectPhase.Counting, m.Phase);
        Assert.Equal(AutoReconnectWindow.Countdown, m.Window);
        Assert.Equal(AutoReconnectEffect.None, m.Tick());
        Assert.Equal(AutoReconnectEffect.StartAttempt, m.Tick());
        Assert.Equal(AutoReconnectPhase.Attempting, m.Phase);
        // A second death path during the attempt is that attempt's failure, not a new cycle.
        m.Lost("again");
        Assert.Equal(AutoReconnectPhase.Counting, m.Phase);
        // The loss during the first attempt counts as its failure, so the count moves on to
        // attempt 2.
        Assert.Equal(2, m.Attempt);
        // ReconnectNow skips the rest of the countdown.
        Assert.Equal(AutoReconnectEffect.StartAttempt, m.ReconnectNow());
        m.AttemptFailed("refused");
        // Failing the last of two attempts gives up.
        Assert.Equal(AutoReconnectPhase.GaveUp, m.Phase);
        Assert.Equal(AutoReconnectWindow.GaveUp, m.Window);
        Assert.False(m.Active);
    }

    [Fact]
    public void CredentialsNeededWaitForTheUserToLook()
    {
        var m = new AutoReconnectMachine();
        m.Lost("auth");
        m.Tick();
        // While the session is not viewed, NeedsUser asks for nothing; AskUser comes only once the
        // user looks.
        Assert.Equal(AutoReconnectEffect.None, m.NeedsUser());
        Assert.Equal(AutoReconnectPhase.Prompting, m.Phase);
        Assert.Equal(AutoReconnectEffect.AskUser, m.SetViewed(true));
    }
}
