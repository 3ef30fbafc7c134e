/*
 * Builds an immutable description of one command the agent proposes, settling at construction
 * whether it may run without approval. The constructor asks the PowerShell or generic guard for a
 * blocking reason, turns that into a verdict and risk assessment, and keeps only the affected
 * files and verification command that pass validation. It then derives the auto-run and
 * interactive flags from those results. The purpose text is flattened to one line and capped
 * before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TerminalManager.Services.Ai;

public sealed record ChatTranscriptEntry(string Role, string Text);

// One command the agent wants to run.
public sealed class ProposedCommand
{
    public ProposedCommand(string command, string purpose, bool modelSaysMutates, bool autoRunSetting,
        IEnumerable<string>? affectedFiles = null, string? verificationCommand = null,
        bool modelSaysInteractive = false, bool powerShell = false)
    {
        Command = command;
        Purpose = SanitizeDisplayText(purpose);
        ModelSaysMutates = modelSaysMutates;
        // A non-null reason means the command needs approval, and null means it is read-only.
        GuardReason = powerShell ? PowerShellCommandGuard.Why(command) : AiCommandGuard.Why(command);
        Verdict = GuardReason == null ? CommandVerdict.ReadOnly : CommandVerdict.NeedsApproval;
        // The command is assessed as mutating if either the model or the guard says it changes
        // something.
        Risk = AiCommandGuard.Assess(command, modelSaysMutates || Verdict != CommandVerdict.ReadOnly, GuardReason, powerShell);
        AffectedFiles = AiChangeTransaction.ValidateFiles(affectedFiles);
        VerificationCommand = AiChangeTransaction.IsSafeVerification(verificationCommand, powerShell) ? verificationCommand!.Trim() : null;
        // All three must hold for auto-run: the setting is on, the model claims no mutation, and
        // the verdict is read-only.
        AutoRun = autoRunSetting && !modelSaysMutates && Verdict == CommandVerdict.ReadOnly;
        Interactive = modelSaysInteractive || AiCommandGuard.NeverReturns(GuardReason);
    }

    internal static string SanitizeDisplayText(string? value)
    {
        var sb = new StringBuilder(Math.Min(value?.Length ?? 0, 300));
        foreach (var r in (value ?? "").EnumerateRunes())
        {
            // The cap is checked before each append, so a surrogate pair added at length 299 ends
            // the text at 301 chars.
            if (sb.Length >= 300) break;
            if (r.Value is '\n' or '\r' or '\t') sb.Append(' ');
            else if (AiCommandGuard.IsHiddenRune(r)) sb.Append('\uFFFD');
            else sb.Append(r.ToString());
        }
        return sb.ToString();
    }

    public string Command { get; }
    public string Purpose { get; }
    public bool ModelSaysMutates { get; }
    public CommandVerdict Verdict { get; }
    public CommandRiskAssessment Risk { get; }
    public string? GuardReason { get; }
    public bool Interactive { get; }
    public bool AutoRun { get; }
    public IReadOnlyList<string> AffectedFiles { get; }
    public string? VerificationCommand { get; }
    /// <summary>
    /// A rollback plan needs an approval-gated command that has both a file list and a verification
    /// command.
    /// </summary>
    public bool HasRollbackPlan => Verdict == CommandVerdict.NeedsApproval && AffectedFiles.Count > 0 && VerificationCommand != null;
}
