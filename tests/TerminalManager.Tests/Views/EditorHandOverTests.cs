using TerminalManager.Services;
using TerminalManager.Views;

namespace TerminalManager.Tests.Views;

/// <summary>Open editors handed from a panel that lost its connection to the next panel of the same session.</summary>
public class EditorHandOverTests
{
    private static readonly SftpEditorFile File = new([1, 2, 3], new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), 3);

    [Fact]
    public async Task AParkedRemoteEditorGoesToTheNextPanelOfItsSessionOnly()
    {
        var registry = new EditorHandOver();
        object oldPanel = new(), newPanel = new(), otherSession = new();
        // Any part of the key differing makes it another session.
        var key = EditorHandOver.SessionKey("sftp", @"C:\db.sqlite", 7, null, "Host.Example", 22, "root");
        var saves = new List<string>();
        var remote = registry.Open(key, "/etc/hosts", true, oldPanel,
            () => Task.FromResult(File), (b, m, s, f) => { saves.Add("old"); return Task.FromResult(new SftpEditorSaveResult(true, false)); });
        var local = registry.Open(key, "local:C:\\notes.txt", false, oldPanel,
            () => Task.FromResult(File), (b, m, s, f) => { saves.Add("local"); return Task.FromResult(new SftpEditorSaveResult(true, false)); });

        Assert.Same(remote, registry.Find(oldPanel, "/etc/hosts"));
        // Only the remote editor is listed when the panel is lost, and it is then found under no
        // panel.
        Assert.Equal(new[] { remote }, registry.OwnerLost(oldPanel));
        Assert.Null(registry.Find(oldPanel, "/etc/hosts"));
        // The local editor keeps working on its own while nobody holds it.
        await local.Save([], File.ModifiedUtc, 0, false);

        // Another number makes another session: nothing is adopted, and the factory, which would
        // throw, is never called.
        Assert.Empty(registry.Adopt(EditorHandOver.SessionKey("sftp", @"C:\db.sqlite", 8, null, "host.example", 22, "root"), otherSession, _ => throw new InvalidOperationException()));
        // Differs from the first key only in the case of host and path, so it is the same session.
        var adopted = registry.Adopt(EditorHandOver.SessionKey("sftp", @"c:\DB.sqlite", 7, null, "host.example", 22, "root"), newPanel,
            seat => (() => Task.FromResult(File), (b, m, s, f) => { saves.Add("new " + seat.Path); return Task.FromResult(new SftpEditorSaveResult(true, false)); }));

        // Adopt hands over every editor of the session, remote and local.
        Assert.Equal(new[] { remote, local }, adopted);
        await remote.Save([], File.ModifiedUtc, 0, false);
        // The old panel's saver is never called again, and the new one gets the seat's path.
        Assert.Equal(new[] { "local", "new /etc/hosts" }, saves);
        Assert.Same(remote, registry.Find(newPanel, "/etc/hosts"));

        // A closed editor is found under no panel.
        registry.Close(remote);
        Assert.Null(registry.Find(newPanel, "/etc/hosts"));
    }
}
