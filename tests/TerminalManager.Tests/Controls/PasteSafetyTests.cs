using TerminalManager.Controls;

namespace TerminalManager.Tests.Controls;

public class PasteSafetyTests
{
    [Fact]
    public void AnEmbeddedEndMarkerCannotEscapeThePaste()
    {
        // The end marker is rebuilt by a single removal, so it takes the loop to be rid of it.
        Assert.Equal(("ls; rm -rf ~", PasteSafety.Ask.None),
            PasteSafety.Prepare("ls\u001b[20" + PasteSafety.BracketEnd + "1~; rm -rf ~"));
        Assert.Equal(PasteSafety.Ask.ControlCharacters, PasteSafety.Prepare("ls\u001b]0;x\u0007").Ask);

        Assert.Equal(("echo hi", PasteSafety.Ask.None), PasteSafety.Prepare("echo hi\r\n"));
        Assert.Equal(("a\nb\n", PasteSafety.Ask.MultipleLines), PasteSafety.Prepare("a\nb\n"));
        // A right-to-left override hides what will run, so it is asked about.
        Assert.Equal(PasteSafety.Ask.ControlCharacters, PasteSafety.Prepare("echo \u202Eexe.txt").Ask);
    }

    [Fact]
    public void SnippetsDropTheirNewlineAndAskWhenTheyCarriedMarkers()
    {
        Assert.Equal(("a\nb", PasteSafety.Ask.MultipleLines), PasteSafety.PrepareSnippet("a\nb\n"));
        Assert.Equal(("uptime", PasteSafety.Ask.ControlCharacters),
            PasteSafety.PrepareSnippet(PasteSafety.BracketStart + "uptime" + PasteSafety.BracketEnd));
    }

    [Fact]
    public void VisibleFormShowsControlsAndKeepsSurrogatePairsWhole()
    {
        Assert.Equal("a\u241Bb\n<U+202E>x\U0001F600", PasteSafety.Visible("a\u001bb\r\n\u202Ex\U0001F600"));
    }
}
