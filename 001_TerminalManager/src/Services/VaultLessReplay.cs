namespace TerminalManager.Services;

/// <summary>
/// The secrets a queued change could not open on this computer when it was replayed (the
/// database has no master password any more, or sealed for another Windows user): the replay
/// leaves them out and the row keeps what it stores.
/// </summary>
internal sealed class VaultLessReplay
{
    /// <summary>True once any secret was left out.</summary>
    public bool AnyOut { get; set; }

    /// <summary>The columns left out, as the row names them ("password", "ssh_key", ...).</summary>
    public List<string> Columns { get; } = new();

    /// <summary>The row the change was made to; null for a create.</summary>
    public int? RowId { get; init; }

    public bool IsCreate { get; init; }
}
