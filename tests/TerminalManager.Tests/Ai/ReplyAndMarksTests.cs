using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

public class ReplyAndMarksTests
{
    [Fact]
    public void ReplyIsSplitIntoProseCodeAndTables()
    {
        var text = "Disk use is high:\n\n| Mount | Used |\n|:--|--:|\n| / | 91% |\n| /var | 40% |\n\nCheck with `du -sh /var/log`:\n```bash\ndu -sh /var/log/*\n```\nDone.";
        var segments = AiMessageSegments.Parse(text);
        var table = Assert.Single(segments, s => s.Table != null).Table!;
        Assert.Equal(["Mount", "Used"], table.Header);
        Assert.Equal([AiMessageSegments.TableAlign.Left, AiMessageSegments.TableAlign.Right], table.Align);
        Assert.Equal(2, table.Rows.Count);
        Assert.Contains(segments, s => s.IsCode && !s.IsBlock && s.Text == "du -sh /var/log");
        Assert.Contains(segments, s => s.IsCode && s.IsBlock && s.Text.Contains("du -sh /var/log/*"));
    }

    [Fact]
    public void OnlyTheTapsOwnFinishMarkEndsACommand()
    {
        var nonce = Guid.NewGuid().ToString("N");
        var parser = new CommandMarkParser(nonce);
        var codes = new List<int?>();
        parser.CommandFinished += codes.Add;
        // A mark split across reads still counts once and leaves nothing on screen; a mark without
        // the nonce, as any program could print, is plain output.
        var shown = parser.Feed("ok\n\u001b]133;D;" + nonce[..10]) + parser.Feed(nonce[10..] + ";3\u0007$ ")
                    + parser.Feed("\u001b]133;D;0\u0007");
        Assert.Equal([3], codes);
        Assert.Equal("ok\n$ \u001b]133;D;0\u0007", shown);
        Assert.Throws<ArgumentException>(() => ShellIntegration.BuildInjection(true, true, "1234'; rm -rf ~"));
        Assert.Equal("", ShellIntegration.BuildInjection(false, false));
    }

    [Fact]
    public void TheTapReportsAFinishAfterTheOutputBeforeIt()
    {
        var tap = new TerminalTap(() => true, _ => { });
        var seen = new List<string>();
        tap.OutputReceived += s => seen.Add("out:" + s);
        tap.CommandFinished += c => seen.Add("done:" + c);
        tap.Feed("result line\r\n\u001b]133;D;" + tap.CompletionNonce + ";0\u0007");
        Assert.Equal(["out:result line\r\n", "done:0"], seen);
        Assert.True(tap.MarksSupported);
    }
}
