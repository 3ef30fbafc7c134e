using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Views;

public class TerminalTapTmuxTests
{
    private const string AltScreenOn = "\u001b[?1049h";
    private const string Prompt = "user@host:~$ ";

    [Fact]
    public void TmuxsOwnAlternateScreenStillLetsTheShellPromptCount()
    {
        // The attach line typed: tmux puts up the alternate screen with the shell inside it.
        var underTmux = new TerminalTap(() => true, _ => { });
        underTmux.TmuxCommandTyped();
        underTmux.Feed(AltScreenOn + Prompt);
        Assert.True(underTmux.IdleAtShellPrompt());

        // Without tmux the same screen is a full-screen program holding the terminal.
        var plain = new TerminalTap(() => true, _ => { });
        plain.Feed(AltScreenOn + Prompt);
        Assert.False(plain.IdleAtShellPrompt());

        // Once tmux is over (or missing), the alternate screen means a program again.
        underTmux.TmuxLeft();
        underTmux.Feed("\r\n" + AltScreenOn + Prompt);
        Assert.False(underTmux.IdleAtShellPrompt());
    }
}
