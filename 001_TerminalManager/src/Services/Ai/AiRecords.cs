namespace TerminalManager.Services.Ai;

/// <summary>
/// One provider of the registry: its id and name, the client it is reached through, whether it
/// needs a key, its endpoint and whether the user may change it, whether it runs on this machine,
/// its default model and its context window in tokens.
/// </summary>
public sealed record AiProviderInfo(
    string Id,
    string DisplayName,
    AiProviderKind Kind,
    bool RequiresKey,
    string? BaseUrl,
    bool BaseUrlEditable,
    bool IsLocal,
    string DefaultModel,
    int ContextWindow);

/// <summary>A step of a command's change transaction, reported to the command card.</summary>
public sealed record AiChangeUpdate(
    ProposedCommand Proposal,
    AiChangeStage Stage,
    string Details,
    AiRollbackCheckpoint? Checkpoint);

/// <summary>One command the assistant ran and how it ended, for the session report.</summary>
public sealed record AiReportCommand(ProposedCommand Proposal, CommandResult Result);

/// <summary>
/// What the terminal agent saved before a change: the snapshot folder on the host, each declared
/// file with the name of its snapshot in that folder (a file that did not exist yet is marked
/// there as absent) and the read-only command that verifies the restored state.
/// </summary>
public sealed class AiRollbackCheckpoint
{
    public AiRollbackCheckpoint(ProposedCommand proposal, string directory,
        IReadOnlyList<(string Path, string Snapshot)> files, string verificationCommand, bool powerShell)
    {
        Proposal = proposal;
        Directory = directory;
        Files = files;
        VerificationCommand = verificationCommand;
        PowerShell = powerShell;
    }

    public ProposedCommand Proposal { get; }
    public string Directory { get; }
    public IReadOnlyList<(string Path, string Snapshot)> Files { get; }
    public string VerificationCommand { get; }
    public bool PowerShell { get; }
    /// <summary>Set once the snapshot is confirmed and cleared after a rollback or cleanup.</summary>
    public bool CanRollback { get; internal set; }
}

/// <summary>The provider returned a reply that must not be used: cut off, filtered or failed.</summary>
public sealed class AiProviderResponseException(string message) : Exception(message);
