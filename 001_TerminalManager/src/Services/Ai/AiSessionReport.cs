using System.Globalization;
using System.Text;

namespace TerminalManager.Services.Ai;

/// <summary>
/// The Markdown report of a terminal assistant session: the connection, the conversation and
/// every command that ran with its result, with secrets hidden and counted.
/// </summary>
public sealed class AiSessionReport
{
    private AiSessionReport(string markdown, int hiddenSecrets)
    {
        Markdown = markdown;
        HiddenSecrets = hiddenSecrets;
    }

    public string Markdown { get; }
    public int HiddenSecrets { get; }

    /// <summary>
    /// All redacted text passes through Safe, so HiddenSecrets counts the secrets hidden in every
    /// section of the report.
    /// </summary>
    public static AiSessionReport Build(AgentContext context, IReadOnlyList<ChatTranscriptEntry> transcript,
        IReadOnlyList<AiReportCommand> commands, DateTimeOffset createdAt)
    {
        int hidden = 0;
        string Safe(string? text, string? source = null)
        {
            var outcome = AiSecretRedactor.Redact(text, source);
            hidden += outcome.Count;
            return outcome.Text;
        }

        var md = new StringBuilder();
        md.AppendLine("# AI assistant session report").AppendLine();
        // OneLine runs first, so a line break in the name cannot start a new Markdown line.
        md.AppendLine($"- Connection: {Safe(AiTerminalAgent.OneLine(context.ConnectionName, 200))}");
        md.AppendLine($"- Host: {AiTerminalAgent.OneLine(context.Host, 200)}:{context.Port}");
        md.AppendLine($"- User: {AiTerminalAgent.OneLine(context.Username, 100)}");
        md.AppendLine($"- Shell: {(context.PowerShell ? "PowerShell" : "POSIX shell")}");
        // A fixed format in the invariant culture with the offset, so the time reads the same in
        // every UI language.
        md.AppendLine($"- Created: {createdAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}");
        md.AppendLine($"- Commands run: {commands.Count}").AppendLine();

        md.AppendLine("## Conversation").AppendLine();
        foreach (var entry in transcript)
        {
            // A command stays on one line inside a code span. Its backticks become quotes, so they
            // cannot close the span.
            if (entry.Role == "command")
                md.AppendLine("`$ " + Safe(AiTerminalAgent.OneLine(entry.Text, 2000)).Replace("`", "'") + "`").AppendLine();
            else
                md.AppendLine($"**{entry.Role}:** {Safe(entry.Text)}").AppendLine();
        }

        md.AppendLine("## Commands").AppendLine();
        int n = 0;
        foreach (var (proposal, result) in commands.Select(c => (c.Proposal, c.Result)))
        {
            n++;
            md.AppendLine($"### {n}. {Safe(proposal.Purpose)}").AppendLine();
            md.AppendLine(Fence(Safe(proposal.Command)));
            md.AppendLine($"- Risk: {proposal.Risk.Level} ({proposal.Risk.Reason})");
            md.AppendLine($"- Approval: {(proposal.AutoRun ? "ran automatically as read-only" : "approved by the user")}");
            md.AppendLine($"- Outcome: {result.Outcome}" + (result.ExitCode is { } code ? $", exit code {code}" : ""));
            if (proposal.AffectedFiles.Count > 0)
                md.AppendLine($"- Declared files: {string.Join(", ", proposal.AffectedFiles)}");
            if (proposal.VerificationCommand is { } verification)
                md.AppendLine($"- Verification: `{Safe(verification).Replace("`", "'")}`");
            if (result.Output.Length > 0)
                md.AppendLine().AppendLine(Fence(Safe(result.Output, proposal.Command)));
            md.AppendLine();
        }
        if (n == 0) md.AppendLine("No commands were run.").AppendLine();
        // This total covers the header, the conversation and the commands.
        md.AppendLine($"Hidden secrets: {hidden}");
        return new AiSessionReport(md.ToString(), hidden);
    }

    // A fence longer than any backtick run inside the text, so the text cannot close it.
    private static string Fence(string text)
    {
        int longest = 0, run = 0;
        foreach (char ch in text)
        {
            run = ch == '`' ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }
        // Three backticks for plain text; text that contains a run of four gets a fence of five.
        var fence = new string('`', Math.Max(3, longest + 1));
        // Trailing line breaks are dropped, so the closing fence follows the text directly.
        return fence + "\n" + text.TrimEnd('\n', '\r') + "\n" + fence;
    }
}
