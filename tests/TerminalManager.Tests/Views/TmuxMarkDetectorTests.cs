using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The tmux marks printed around the attach line, taken out of the shell output.</summary>
public class TmuxMarkDetectorTests
{
    private const string Nonce = "A1B2C3D4E5F60718";

    /// <summary>
    /// An OSC 7770 sequence carrying the state and the session's nonce, ended by BEL.
    /// </summary>
    private static string Mark(string state, string nonce = Nonce) => $"\u001b]7770;tmux={state};{nonce}\u0007";

    [Fact]
    public void MarksOfTheSessionAreReplacedAndReportedInOrder()
    {
        var seen = new List<TmuxState>();
        var detector = new TmuxMarkDetector
        {
            Nonce = Nonce,
            Replacement = s => s == TmuxState.Ended ? "[left]" : null,
        };
        detector.StateChanged += seen.Add;

        // Output between the marks passes through unchanged, escape sequences included.
        var shown = detector.Filter("$ " + Mark("start") + "\u001b[1mtmux\u001b[0m" + Mark("end") + "$ ");

        Assert.Equal("$ \u001b[1mtmux\u001b[0m[left]$ ", shown);
        Assert.Equal(new[] { TmuxState.Active, TmuxState.Ended }, seen);
    }

    [Fact]
    public void AMarkSplitAcrossReadsIsHeldUntilItIsWhole()
    {
        var seen = new List<TmuxState>();
        var detector = new TmuxMarkDetector { Nonce = Nonce };
        detector.StateChanged += seen.Add;
        var mark = Mark("missing");

        // A partial mark is held back rather than shown, so a read can come out empty until the
        // rest arrives.
        var first = detector.Filter("no tmux " + mark[..3]);
        var second = detector.Filter(mark[3..12]);
        var third = detector.Filter(mark[12..] + "$ ");

        Assert.Equal("no tmux ", first);
        Assert.Equal("", second);
        Assert.Equal("$ ", third);
        Assert.Equal(new[] { TmuxState.Missing }, seen);
    }

    [Fact]
    public void AMarkWithAnotherNoncePassesThroughAsOutput()
    {
        var seen = new List<TmuxState>();
        var detector = new TmuxMarkDetector { Nonce = Nonce };
        detector.StateChanged += seen.Add;
        var forged = Mark("end", "0000000000000000");

        // With any other nonce the mark stays in the output and no state is raised, so printed
        // text cannot change the state.
        Assert.Equal("x" + forged + "y", detector.Filter("x" + forged + "y"));
        Assert.Empty(seen);
    }
}
