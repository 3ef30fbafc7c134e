/*
 * Immutable records describe a proposed RDP action, a rollback checkpoint that pairs such an
 * action with per-file snapshots and a verification command, and the outcome of a PowerShell run.
 */
using System.Collections.Generic;

namespace TerminalManager.Services.Ai
{
    public sealed record ProposedRdpAction(
        RdpAiActionKind Kind,
        string Summary,
        string Details,
        int X = 0,
        int Y = 0,
        string Button = "left",
        IReadOnlyList<string>? Keys = null,
        string? Text = null,
        bool Mutates = false,
        IReadOnlyList<string>? AffectedFiles = null,
        string? VerificationCommand = null);

    public sealed record RdpRollbackCheckpoint(
        ProposedRdpAction Action,
        string Directory,
        IReadOnlyList<(string Path, string Snapshot)> Files,
        string? VerificationCommand);

    public sealed record RdpPowerShellExecution(
        bool Sent,
        int? ExitCode,
        string Output,
        bool TimedOut)
    {
        /// <summary>
        /// A null ExitCode compares unequal to 0, so a run that was not sent, timed out or has no
        /// exit code never counts as a success.
        /// </summary>
        public bool Succeeded => Sent && !TimedOut && ExitCode == 0;
    }
}
