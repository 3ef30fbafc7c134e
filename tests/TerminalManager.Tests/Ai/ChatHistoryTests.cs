using AiChatStub;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

/// <summary>
/// Saving, switching and restoring the chats of a connection, as MainWindow's chat handlers do
/// through AiChatStore, with DPAPI replaced by an identity through the store's seams.
/// </summary>
[Collection(nameof(ChatHistoryTests))]
public class ChatHistoryTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tm-aichats-" + Guid.NewGuid().ToString("N"));

    public ChatHistoryTests()
    {
        AiChatStore.StoreDirectory = _dir;
        AiChatStore.LegacyDirectory = Path.Combine(_dir, "legacy");
        AiChatStore.ProtectForStorage = text => "sealed:" + text;
        AiChatStore.UnprotectFromStorage = text => text.StartsWith("sealed:") ? text["sealed:".Length..] : null!;
    }

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static AiTerminalAgent Agent(ChatCompletionsStub stub) =>
        new(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl),
            new TerminalCommandRunner(new OfflineTerminal()),
            new AgentContext("10.0.0.5", 22, "root", "web-1", "", "", "en"), _ => Task.FromResult(false), true);

    [Fact]
    public async Task ChatsAreSavedSwitchedAndRestored()
    {
        using var stub = new ChatCompletionsStub();
        var chats = AiChatStore.LoadCollection("acct", "conn-1");
        Assert.Empty(chats.Chats);

        // First chat: one turn, saved as SaveCurrentAiChat does.
        var first = AiChatStore.NewChat();
        chats.Chats.Add(first);
        chats.ActiveChatId = first.Id;
        using (var agent = Agent(stub))
        {
            await agent.SendAsync("Where are the nginx logs?", [], "Where are the nginx logs?", CancellationToken.None);
            AiChatStore.Update(first, agent.ExportTranscript());
        }
        Assert.True(AiChatStore.SaveCollection("acct", "conn-1", chats));

        // A second chat becomes active.
        var second = AiChatStore.NewChat();
        chats.Chats.Add(second);
        chats.ActiveChatId = second.Id;
        AiChatStore.Rename(second, "Disk usage");
        Assert.True(AiChatStore.SaveCollection("acct", "conn-1", chats));

        // Another account or connection sees nothing; a reload sees both chats.
        Assert.Empty(AiChatStore.LoadCollection("other", "conn-1").Chats);
        var reloaded = AiChatStore.LoadCollection("acct", "conn-1");
        Assert.Equal(second.Id, reloaded.ActiveChatId);
        Assert.Equal(["Disk usage", "Where are the nginx logs?"], reloaded.Chats.Select(c => c.Title).Order());

        // Switching back restores the first transcript into a fresh agent, which sends it on.
        var restored = reloaded.Chats.Single(c => c.Id == first.Id);
        Assert.Equal(["user", "assistant"], restored.Entries.Select(e => e.Role));
        using (var agent = Agent(stub))
        {
            agent.SeedHistory(restored.Entries);
            await agent.SendAsync("And the error log?", [], "And the error log?", CancellationToken.None);
            var sent = stub.Requests[^1]["messages"]!.ToJsonString();
            Assert.Contains("Where are the nginx logs?", sent);
            Assert.Contains("You said: Where are the nginx logs?", sent);
            Assert.Equal(4, agent.ExportTranscript().Count);
        }
    }

    [Fact]
    public void ADeletionInOneInstanceReachesAnother()
    {
        var mine = AiChatStore.LoadCollection("acct", "conn-2");
        var kept = AiChatStore.NewChat([new ChatTranscriptEntry("user", "keep me")]);
        var doomed = AiChatStore.NewChat([new ChatTranscriptEntry("user", "delete me")]);
        mine.Chats.AddRange([kept, doomed]);
        AiChatStore.SaveCollection("acct", "conn-2", mine);

        // A second window loaded the same chats before the deletion.
        var theirs = AiChatStore.LoadCollection("acct", "conn-2");
        Thread.Sleep(20);
        AiChatStore.DeleteChat(mine, doomed);
        AiChatStore.SaveCollection("acct", "conn-2", mine);
        // The other window adds a chat and saves its stale copy, which still lists the deleted one.
        theirs.Chats.Add(AiChatStore.NewChat([new ChatTranscriptEntry("user", "new elsewhere")]));
        AiChatStore.SaveCollection("acct", "conn-2", theirs);

        var merged = AiChatStore.LoadCollection("acct", "conn-2");
        Assert.Equal(["keep me", "new elsewhere"], merged.Chats.Select(c => c.Title).Order());
    }

    /// <summary>A terminal nobody is connected to; these turns run no command.</summary>
    private sealed class OfflineTerminal : ICommandTerminal
    {
        public bool IsConnected => false;
        public void SendInput(string text) { }
        public event Action<string>? OutputReceived { add { } remove { } }
        public event Action<int?>? CommandFinished { add { } remove { } }
        public bool MarksSupported => false;
        public DateTime LastOutputUtc => DateTime.MinValue;
    }
}
