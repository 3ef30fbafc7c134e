namespace TerminalManager.Services;

/// <summary>
/// One queued change waiting for the server: its kind ("conn.update", "cred.delete",
/// "folder.add"...), the row it touches, what it sends and the row version it was made against.
/// </summary>
public sealed class OutboxOp
{
    /// <summary>Queue order; never reused within a store.</summary>
    public long Seq { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>The row id, negative for a row created while offline, 0 for an op on no row.</summary>
    public int EntityId { get; set; }
    public string? PayloadJson { get; set; }
    /// <summary>The server row version the change was made against; a conflict when the server moved on.</summary>
    public string? BaseUpdatedAt { get; set; }
    /// <summary>A create made while the server was never tried: it cannot have landed already.</summary>
    public bool NeverSent { get; set; }
    /// <summary>Set by a conflict resolution that keeps this change: the kind and base it goes out with.</summary>
    public string? RebaseKind { get; set; }
    public string? RebaseBaseUpdatedAt { get; set; }
    /// <summary>The rebase applies even when it changes neither kind nor base.</summary>
    public bool RebaseEvenIfUnchanged { get; set; }

    /// <summary>A copy that the caller may change without touching the queue.</summary>
    public OutboxOp Clone() => (OutboxOp)MemberwiseClone();
}

/// <summary>A queued change the server refused because the row changed or went away there.</summary>
public sealed record SyncConflictItem(long Seq, OutboxOp Op, bool DeletedOnServer, string? RejectionReason = null);
