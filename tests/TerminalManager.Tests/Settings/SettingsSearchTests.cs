using TerminalManager.Views;

namespace TerminalManager.Tests.Settings;

/// <summary>Finding a setting by the words of its label, section and page.</summary>
public class SettingsSearchTests
{
    [Fact]
    public void EveryTermMustMatchAndOwnLabelMatchesRankFirst()
    {
        object proxyField = new(), consoleCheck = new(), consoleNote = new();
        var entries = new[]
        {
            new SettingsSearchEntry("Remote Desktop", "Proxy", "Use the console session", consoleCheck),
            new SettingsSearchEntry("Web", "Proxy", "Console proxy address", proxyField),
            new SettingsSearchEntry("Remote Desktop", "Session", "Console only", consoleNote),
            // A second entry for the same control is not listed twice.
            new SettingsSearchEntry("Web", "Proxy", "console proxy hint", proxyField),
        };

        var found = SettingsSearch.Find(entries, "  CONSOLE   proxy ");

        Assert.Equal(new[] { proxyField, consoleCheck }, found.Select(e => e.Anchor));
        Assert.Equal("Console proxy address", found[0].Text);
        Assert.Empty(SettingsSearch.Find(entries, "   "));
    }
}
