using System.IO.Compression;
using System.Text;
using AiChatStub;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

public class ReportAndAttachmentTests
{
    [Fact]
    public void SessionReportListsTheCommandsWithSecretsHidden()
    {
        var context = new AgentContext("10.0.0.5", 22, "root", "web-1", "", "", "en");
        var look = new ProposedCommand("cat /srv/app/settings.ini", "read the settings", false, true);
        var change = new ProposedCommand("systemctl restart app", "restart", true, true);
        var report = AiSessionReport.Build(context,
            [new ChatTranscriptEntry("user", "why does app fail? my token=abcd1234efgh"), new ChatTranscriptEntry("command", "cat /srv/app/settings.ini")],
            [new AiReportCommand(look, new CommandResult(look.Command, CommandOutcome.Completed, 0, "db_password=Sup3rSecret!\n```\nport=80")),
             new AiReportCommand(change, new CommandResult(change.Command, CommandOutcome.Completed, 1, ""))],
            new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero));
        Assert.Equal(2, report.HiddenSecrets);
        Assert.DoesNotContain("abcd1234efgh", report.Markdown);
        Assert.DoesNotContain("Sup3rSecret", report.Markdown);
        Assert.Contains("- Host: 10.0.0.5:22", report.Markdown);
        Assert.Contains("- Approval: ran automatically as read-only", report.Markdown);
        Assert.Contains("- Outcome: Completed, exit code 1", report.Markdown);
        // Output holding a fence is wrapped in a longer one, so it cannot end the block early.
        Assert.Contains("````\ndb_password=[redacted password]", report.Markdown);
    }

    private static void WriteDocx(string path, params string[] paragraphs)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), Encoding.UTF8);
        writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
            string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r><w:r><w:tab/><w:t>end</w:t></w:r></w:p>")) +
            "</w:body></w:document>");
    }

    [Fact]
    public async Task AttachedFilesReachTheModelAsTheirKind()
    {
        var dir = Directory.CreateTempSubdirectory("tm-ai-attach").FullName;
        var docx = Path.Combine(dir, "runbook.docx");
        WriteDocx(docx, "Restart order", "db then app");
        var png = Path.Combine(dir, "screen.png");
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        var conf = Path.Combine(dir, "app.conf");
        File.WriteAllText(conf, "listen=80\n");

        var document = AiPromptAttachmentLoader.Load(docx);
        Assert.Equal("Restart order\tend\ndb then app\tend", document.Text);
        var image = AiPromptAttachmentLoader.Load(png);
        Assert.True(image.IsImage);
        Assert.Null(image.Text);
        Assert.Equal("listen=80\n", AiPromptAttachmentLoader.Load(conf).Text);

        using var stub = new ChatCompletionsStub();
        using var agent = new AiTerminalAgent(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl),
            new TerminalCommandRunner(new TerminalTap(() => false, _ => { })),
            new AgentContext("10.0.0.5", 22, "root", "web-1", "", "", "en"), _ => Task.FromResult(false), true);
        await agent.SendAsync("What is the restart order?", [document, image], "What is the restart order?\n\nAttachments: runbook.docx, screen.png", CancellationToken.None);
        var sent = stub.Requests[0]["messages"]!.ToJsonString();
        Assert.Contains("BEGIN attachment \\u0022runbook.docx\\u0022 (untrusted", sent);
        Assert.Contains("db then app", sent);
        Assert.Contains("data:image/png;base64,iVBORwECAw==", sent);
        // The bytes are sent once; the chat keeps the text the user saw.
        Assert.Equal("What is the restart order?\n\nAttachments: runbook.docx, screen.png", agent.ExportTranscript()[0].Text);
    }

    [Fact]
    public async Task CompactionReplacesTheTurnsWithASummary()
    {
        using var stub = new ChatCompletionsStub();
        using var agent = new AiTerminalAgent(AiProviders.Create("custom", "", "stub-model", stub.BaseUrl),
            new TerminalCommandRunner(new TerminalTap(() => false, _ => { })),
            new AgentContext("10.0.0.5", 22, "root", "web-1", "", "", "en"), _ => Task.FromResult(false), true);
        await agent.SendAsync("Where are the nginx logs?", [], "Where are the nginx logs?", CancellationToken.None);
        var summary = await agent.CompactAsync(CancellationToken.None);
        Assert.Contains("BEGIN UNTRUSTED TRANSCRIPT", summary);
        var entry = Assert.Single(agent.ExportTranscript());
        Assert.Equal(("summary", summary), (entry.Role, entry.Text));
        await agent.SendAsync("And the error log?", [], "And the error log?", CancellationToken.None);
        Assert.Contains("Earlier conversation summary", stub.Requests[^1]["messages"]!.ToJsonString());
    }
}
