using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The rules quick connect and the command palette rest on: reading a typed address,
/// "Save as connection", and filtering the palette's open tabs and actions by title alone.</summary>
public class QuickConnectTests
{
    [Fact]
    public void ATypedAddressGivesUserHostAndPortOrNothing()
    {
        // PortFor falls back to the protocol's default port when none was typed. vnc gives 5900.
        var t = CommandPalette.ParseTarget("root@10.0.0.5:2222")!;
        Assert.Equal(("root", "10.0.0.5", 2222), (t.User, t.Host, t.PortFor("ssh")));
        Assert.Equal(5900, CommandPalette.ParseTarget("host.example")!.PortFor("vnc"));
        // Square brackets let an IPv6 host carry a port.
        Assert.Equal("::1", CommandPalette.ParseTarget("[::1]:22")!.Host);
        Assert.Equal("sftp", CommandPalette.ParseTarget("sftp://me@box")!.Scheme);

        // An empty user, port 0, an unknown scheme or a path gives null, never a partial target.
        Assert.Null(CommandPalette.ParseTarget("@host"));
        Assert.Null(CommandPalette.ParseTarget("host:0"));
        Assert.Null(CommandPalette.ParseTarget("gopher://host"));
        Assert.Null(CommandPalette.ParseTarget("some/path"));
    }

    [Fact]
    public void SaveAsIsOfferedForSessionOnlyRowsAndDraftsTheTypedLogin()
    {
        // Save as is offered only for a negative id present in the set. A positive id is refused
        // even when present.
        var ids = new HashSet<int> { -3, 5 };
        Assert.True(QuickConnectSaveAs.Offers(-3, ids));
        Assert.False(QuickConnectSaveAs.Offers(5, ids));
        Assert.False(QuickConnectSaveAs.Offers(-4, ids));

        var session = new Client { Id = -3, Type = "sftp", Host = " box ", Port = 2222, Username = "old" };
        // The draft always gets id 0 and type ssh, even from an sftp session. The trimmed host
        // doubles as its name, the port is kept and the typed login is trimmed.
        var draft = QuickConnectSaveAs.Draft(session, " typed ", "pw");
        Assert.Equal((0, "ssh", "box", "box", 2222, "typed", "pw"),
            (draft.Id, draft.Type, draft.Name, draft.Host, draft.Port, draft.Username, draft.Password));

        // A null login keeps the session's user. The session here has no password, so the password
        // stays null.
        var untyped = QuickConnectSaveAs.Draft(session, null!, null!);
        Assert.Equal(("old", (string?)null), (untyped.Username, untyped.Password));
    }

    [Fact]
    public void SaveAsWithNothingTypedKeepsTheSessionsPassword()
    {
        var session = new Client { Id = -3, Type = "ssh", Host = "box", Username = "old", Password = "session-pw" };
        // Empty typed strings count as nothing typed, so the session's password carries over.
        Assert.Equal("session-pw", QuickConnectSaveAs.Draft(session, "", "").Password);
    }

    [Fact]
    public void ATitleAloneIsScoredWithEveryTokenRequired()
    {
        // A match at the start of the title scores higher. A blank query scores 0, not -1. Any
        // token that is not found gives -1.
        Assert.True(CommandPalette.Score("web", "web-01") > CommandPalette.Score("01", "web-01"));
        Assert.Equal(0, CommandPalette.Score("  ", "anything"));
        Assert.Equal(-1, CommandPalette.Score("web db", "web-01"));
        Assert.Equal(-1, CommandPalette.Score("settings", "Home"));
    }
}
