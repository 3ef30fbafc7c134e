using System.Text.Json.Nodes;
using AiChatStub;
using TerminalManager.Controls;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

public class RdpAgentTests
{
    /// <summary>A desktop whose picture changes with each click it is sent.</summary>
    private sealed class FakeDesktop : IAiRemoteDesktopSession
    {
        public List<(int X, int Y, string Button)> Clicks { get; } = [];
        public int Captures { get; private set; }
        public bool AiClipboardAvailable => false;
        /// <summary>
        /// Records each click and reports success.
        /// </summary>
        public bool AiClick(int x, int y, string button) { Clicks.Add((x, y, button)); return true; }
        public bool AiTypeText(string text) => true;
        public bool AiHotkey(IReadOnlyList<string> keys) => true;
        public bool AiSetClipboardText(string text) => false;
        public bool AiRestoreClipboard() => false;
        public Task<string?> WaitForAiClipboardAsync(string marker, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult<string?>(null);
        /// <summary>
        /// The PNG signature followed by the click count, so a capture taken after a click differs
        /// from the one before it.
        /// </summary>
        public byte[]? CapturePng() { Captures++; return [0x89, 0x50, 0x4E, 0x47, (byte)Clicks.Count]; }
        /// <summary>
        /// The frame is 1024x768, so the second click at x 5000 lies outside it.
        /// </summary>
        public (int Width, int Height) FrameSize => (1024, 768);
    }

    [Fact]
    public async Task ApprovedClickIsSentAndTheNewScreenGoesBackToTheModel()
    {
        using var stub = new ChatCompletionsStub();
        var desktop = new FakeDesktop();
        var proposed = new List<ProposedRdpAction>();
        using var agent = new RdpAiAgent(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl), desktop,
            new AgentContext("10.0.0.9", 3389, "admin", "win-1", "", "", "en"),
            a => { proposed.Add(a); return Task.FromResult(true); });
        var errors = new List<string>();
        var answer = "";
        agent.Error += errors.Add;
        agent.AssistantText += t => answer += t;

        // Two clicks: one inside the frame and one outside it.
        var prompt = "Open the start menu\n" +
            $"tool: click {new JsonObject { ["x"] = 12, ["y"] = 760, ["button"] = "left", ["reason"] = "Start button", ["mutates"] = false }.ToJsonString()}\n" +
            $"tool: click {new JsonObject { ["x"] = 5000, ["y"] = 1, ["button"] = "left", ["reason"] = "outside", ["mutates"] = false }.ToJsonString()}";
        await agent.SendAsync(prompt, CancellationToken.None);

        Assert.Empty(errors);
        var click = Assert.Single(proposed);
        Assert.Equal((RdpAiActionKind.Click, 12, 760), (click.Kind, click.X, click.Y));
        Assert.Equal([(12, 760, "left")], desktop.Clicks);
        // The first request carried a screenshot; the one after the click a fresh one and its result.
        var first = stub.Requests[0]["messages"]!.ToJsonString();
        Assert.Contains("image_url", first);
        Assert.Contains("Framebuffer size: 1024x768", first);
        var second = stub.Requests[1]["messages"]!.ToJsonString();
        Assert.Contains("Action completed and the screen changed", second);
        // The click outside the frame was refused before it reached approval or the desktop.
        Assert.Contains("BLOCKED", stub.Requests[2]["messages"]!.ToJsonString());
        Assert.Contains("images seen: 1", answer);
        // The transcript holds only user and assistant entries.
        Assert.Equal(["user", "assistant"], agent.ExportTranscript().Select(e => e.Role).Distinct());
    }
}
