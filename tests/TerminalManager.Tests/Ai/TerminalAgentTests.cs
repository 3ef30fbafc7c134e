using System.Text.Json.Nodes;
using AiChatStub;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

public class TerminalAgentTests
{
    private static string SharedDirectory()
    {
        var root = Environment.GetEnvironmentVariable("TM_TEST_RUN") ?? Path.GetTempPath();
        var dir = Path.Combine(root, "ai-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        // The ssh test user works in it too.
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_111_111);
        return dir;
    }

    private static string ToolLine(string name, JsonObject args) => $"tool: {name} {args.ToJsonString()}";

    private static string LastToolText(ChatCompletionsStub stub) =>
        string.Concat(stub.Requests[^1]["messages"]!.AsArray()
            .Where(m => m?["role"]?.GetValue<string>() == "tool")
            .Select(m => m!["content"] is System.Text.Json.Nodes.JsonValue v ? v.GetValue<string>() : m["content"]!.ToJsonString()));

    [Fact]
    public async Task ProposedCommandsRunOnTheShellAndTheirResultsGoBackToTheModel()
    {
        using var stub = new ChatCompletionsStub();
        using var shell = await SshShell.OpenAsync();
        var dir = SharedDirectory();
        var made = Path.Combine(dir, "made-by-ai");
        var asked = new List<string>();
        using var agent = new AiTerminalAgent(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl),
            new TerminalCommandRunner(shell.Tap), new AgentContext("127.0.0.1", 22, "tmtest", "test box", "", "", "en"),
            p => { asked.Add(p.Command); return Task.FromResult(!p.Command.StartsWith("rm")); }, autoRunReadOnly: true);
        var finished = new List<(ProposedCommand P, CommandResult R)>();
        var skipped = new List<ProposedCommand>();
        var errors = new List<string>();
        var answer = "";
        agent.CommandFinished += (p, r) => finished.Add((p, r));
        agent.CommandSkipped += skipped.Add;
        agent.Error += errors.Add;
        agent.AssistantText += t => answer += t;

        var prompt = string.Join("\n",
            ToolLine("run_command", new JsonObject { ["command"] = "uname -s", ["purpose"] = "kernel name", ["mutates"] = false }),
            ToolLine("run_command", new JsonObject { ["command"] = $"touch {made}", ["purpose"] = "create a file", ["mutates"] = true }),
            ToolLine("run_command", new JsonObject { ["command"] = $"rm -f {made}", ["purpose"] = "remove it", ["mutates"] = true }));
        await agent.SendAsync(prompt, [], prompt, CancellationToken.None);

        Assert.Empty(errors);
        // The inspection ran on its own; the change waited for approval; the declined one never ran.
        Assert.Equal([$"touch {made}", $"rm -f {made}"], asked);
        Assert.Equal(2, finished.Count);
        Assert.True(finished[0].P.AutoRun);
        Assert.Equal(CommandOutcome.Completed, finished[0].R.Outcome);
        Assert.Equal(0, finished[0].R.ExitCode);
        Assert.Contains("Linux", finished[0].R.Output);
        Assert.Equal((CommandOutcome.Completed, (int?)0), (finished[1].R.Outcome, finished[1].R.ExitCode));
        Assert.True(File.Exists(made));
        Assert.Equal($"rm -f {made}", Assert.Single(skipped).Command);

        // Every result reached the model in the next request.
        Assert.Equal(4, stub.Requests.Count);
        var toolText = LastToolText(stub);
        Assert.Contains("exit code: 0", toolText);
        Assert.Contains("Linux", toolText);
        Assert.Contains("declined", toolText);
        Assert.Contains("declined", answer);
        Assert.Contains(agent.ExportTranscript(), e => e.Role == "command" && e.Text == "uname -s");
    }

    [Fact]
    public async Task ChangeToDeclaredFilesIsCheckedAndRolledBack()
    {
        using var stub = new ChatCompletionsStub();
        using var shell = await SshShell.OpenAsync();
        var dir = SharedDirectory();
        var conf = Path.Combine(dir, "app.conf");
        File.WriteAllText(conf, "listen=80\n");
        File.SetUnixFileMode(conf, (UnixFileMode)0b110_110_110);
        using var agent = new AiTerminalAgent(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl),
            new TerminalCommandRunner(shell.Tap), new AgentContext("127.0.0.1", 22, "tmtest", "test box", "", "", "en"),
            _ => Task.FromResult(true), autoRunReadOnly: true);
        var updates = new List<AiChangeUpdate>();
        agent.ChangeTransactionUpdated += updates.Add;

        var prompt = ToolLine("run_command", new JsonObject
        {
            ["command"] = $"sed -i s/listen=80/listen=8080/ {conf}", ["purpose"] = "change the port", ["mutates"] = true,
            ["affected_files"] = new JsonArray(conf), ["verification_command"] = $"cat {conf}"
        });
        await agent.SendAsync(prompt, [], prompt, CancellationToken.None);

        Assert.Equal([AiChangeStage.Snapshotting, AiChangeStage.SnapshotSaved, AiChangeStage.DiffReady,
            AiChangeStage.Verifying, AiChangeStage.VerificationPassed], updates.Select(u => u.Stage));
        var diff = updates.Single(u => u.Stage == AiChangeStage.DiffReady).Details;
        Assert.Contains("-listen=80", diff);
        Assert.Contains("+listen=8080", diff);
        Assert.Equal("listen=8080\n", File.ReadAllText(conf));
        Assert.Contains("+listen=8080", LastToolText(stub));

        var checkpoint = updates.Single(u => u.Stage == AiChangeStage.SnapshotSaved).Checkpoint!;
        Assert.True(checkpoint.CanRollback);
        updates.Clear();
        await agent.RollbackAsync(checkpoint, CancellationToken.None);

        Assert.Equal([AiChangeStage.RollingBack, AiChangeStage.RolledBack], updates.Select(u => u.Stage));
        Assert.Equal("listen=80\n", File.ReadAllText(conf));
        Assert.False(checkpoint.CanRollback);
        Assert.False(Directory.Exists("/tmp/" + checkpoint.Directory));
    }

    [Fact]
    public async Task ChangeIsNotMadeWhenItsSnapshotFails()
    {
        using var stub = new ChatCompletionsStub();
        using var shell = await SshShell.OpenAsync();
        var dir = SharedDirectory();
        var made = Path.Combine(dir, "marker");
        using var agent = new AiTerminalAgent(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl),
            new TerminalCommandRunner(shell.Tap), new AgentContext("127.0.0.1", 22, "tmtest", "test box", "", "", "en"),
            _ => Task.FromResult(true), autoRunReadOnly: true);
        var updates = new List<AiChangeUpdate>();
        agent.ChangeTransactionUpdated += updates.Add;

        // A directory cannot be snapshotted as a file.
        var prompt = ToolLine("run_command", new JsonObject
        {
            ["command"] = $"touch {made}", ["purpose"] = "change", ["mutates"] = true,
            ["affected_files"] = new JsonArray(dir), ["verification_command"] = $"ls {dir}"
        });
        await agent.SendAsync(prompt, [], prompt, CancellationToken.None);

        Assert.Equal([AiChangeStage.Snapshotting, AiChangeStage.SnapshotFailed], updates.Select(u => u.Stage));
        Assert.False(File.Exists(made));
        Assert.Contains("NOT RUN", LastToolText(stub));
    }
}
