using TerminalManager.Services;

namespace TerminalManager.Tests.Controls;

public class TerminalAssetsTests
{
    [Fact]
    public void TheXtermFilesFromNpmAreEmbeddedUnderTheNamesThePageLoads()
    {
        // xterm 5.3's UMD bundles: the page reaches them as the globals Terminal, FitAddon and SearchAddon.
        foreach (var (name, global) in new[]
                 {
                     ("Assets/xterm.min.js", "Terminal"), ("Assets/xterm-addon-fit.min.js", "FitAddon"),
                     ("Assets/xterm-addon-search.min.js", "SearchAddon"), ("Assets/xterm.css", ".xterm"),
                 })
        {
            var text = EmbeddedAssets.ReadText(name);
            Assert.NotNull(text);
            Assert.Contains(global, text);
        }
        Assert.Equal("application/javascript; charset=utf-8", EmbeddedAssets.ContentType("xterm.min.js"));
        Assert.Equal("text/css; charset=utf-8", EmbeddedAssets.ContentType("XTERM.CSS"));
        Assert.Null(EmbeddedAssets.Open("Assets/xterm.js"));
    }
}
