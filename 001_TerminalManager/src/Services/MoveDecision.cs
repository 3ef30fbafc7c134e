/*
 * Closed set of outcome values for a move, with each nested record carrying only the data its case
 * needs, so callers match on the concrete type.
 */
using System.Collections.Generic;

namespace TerminalManager.Services;

public abstract record MoveDecision
{
    /// <summary>
    /// The private constructor lets only these nested records derive, so the set of cases stays
    /// fixed.
    /// </summary>
    private MoveDecision() { }

    public sealed record Pending : MoveDecision;

    public sealed record DeleteLocal(
        List<string> Files,
        List<string> Directories,
        List<string> Changed) : MoveDecision;

    public sealed record DeleteRemote(
        string SessionId,
        List<string> Files,
        List<string> Directories) : MoveDecision;

    public sealed record KeepFailed(
        string Name,
        int Missing,
        int Total) : MoveDecision;

    public sealed record KeepSkipped(
        string Name,
        int Skipped) : MoveDecision;

    public sealed record KeepSessionGone(
        string Name) : MoveDecision;
}
