using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>What a move of a local store's saved secrets under the master password found and did.</summary>
public enum LocalMoveOutcome
{
    /// <summary>Survey: values would move once a master password is set.</summary>
    NeedsMasterPassword,
    /// <summary>Nothing to move.</summary>
    NoChangeNeeded,
    /// <summary>Values were sealed under the master password.</summary>
    MigratedToMasterPassword,
    Moved,
    NothingToMove,
    /// <summary>The store has no master password.</summary>
    NoVault,
    /// <summary>The vault is locked, or the key loaded is not this store's.</summary>
    Locked,
    /// <summary>Not now: offline, or queued changes come first.</summary>
    Deferred,
    Failed,
}

/// <summary>A row that stays as it is, with the reason.</summary>
public sealed record LocalMoveRow(string Slot, string Table, int RowId, string Reason);

/// <summary>What the move carried inside its transaction, for the check after the commit.</summary>
public sealed record LocalMoveCarried(MigrationPlan Plan, MigrationResult Result, string BackupPath);

/// <summary>Faults the tests inject into a move; null in the program.</summary>
public sealed class LocalMoveFaults
{
    public Action<DatabaseService, int>? AfterBackup { get; init; }
    public Action<DatabaseService, int>? BeforeWrite { get; init; }
    /// <summary>Seals in place of the master key (the check that the value opens stays).</summary>
    public Func<string, SecretRef, string>? Seal { get; init; }
    public Action? ReadAfterCommit { get; init; }
    public Func<int, bool>? MisreadAfterCommit { get; init; }
    public Action? BeforeCompact { get; init; }
    public bool SkipCompact { get; init; }
}

/// <summary>A row changed between the plan and its write; the move is tried again.</summary>
public sealed class LocalMoveCellChangedException(SecretItem item)
    : InvalidOperationException($"{item} changed while the move ran; nothing was migrated.")
{
    public SecretItem Item { get; } = item;
}

/// <summary>The vault changed (re-keyed, switched off) while the move ran; nothing was migrated.</summary>
public sealed class LocalMoveVaultChangedException()
    : InvalidOperationException("The master password of this database changed while the move ran; nothing was migrated.");

/// <summary>The copy of the old values could not be made, so nothing was changed.</summary>
public sealed class LocalMoveBackupException(string message, Exception? inner = null)
    : InvalidOperationException(message, inner);

/// <summary>The database refused the move's transaction as a serialization conflict, too many times.</summary>
public sealed class SecretMoveConflictException(string message, Exception inner)
    : InvalidOperationException(message, inner);

/// <summary>
/// What a survey or a move of a local store found and did, in the shape the result views read
/// (<see cref="ToJson"/>) and the file log says (<see cref="LogLine"/>).
/// </summary>
public sealed class LocalMoveReport
{
    public LocalMoveReport(string database, LocalMoveOutcome outcome, string? detail = null)
    {
        Database = database ?? "";
        Outcome = outcome;
        Detail = detail;
    }

    public string Database { get; }
    public LocalMoveOutcome Outcome { get; internal set; }
    public string? Detail { get; internal set; }
    /// <summary>Where the run stopped: verify, backup, changed, conflict or database.</summary>
    public string? Failure { get; internal set; }
    public string? BackupPath { get; internal set; }
    public int Migrated { get; internal set; }
    public int Plain { get; internal set; }
    public int Own { get; internal set; }
    public int Foreign { get; internal set; }
    public int Bad { get; internal set; }
    public int AlreadyMp { get; internal set; }
    public int Empty { get; internal set; }
    public int OtherKey { get; internal set; }
    /// <summary>Rows a move would seal (a survey only).</summary>
    public IReadOnlyList<LocalMoveRow> ToMove { get; internal set; } = Array.Empty<LocalMoveRow>();
    public IReadOnlyList<LocalMoveRow> NotReadable { get; internal set; } = Array.Empty<LocalMoveRow>();
    /// <summary>False when the rows could not be read again after the commit.</summary>
    public bool CheckedAfterMove { get; internal set; } = true;
    /// <summary>Rows given their old value back after a failed check.</summary>
    public int PutBack { get; internal set; }

    /// <summary>The facts behind the line in the file log.</summary>
    public string LogLine()
        => $"local move {Outcome}: migrated {Migrated}, put back {PutBack}"
           + (CheckedAfterMove ? "" : ", not checked after the move")
           + (BackupPath != null ? ", backup kept" : "")
           + $"; plain {Plain}, this computer's {Own}, already sealed {AlreadyMp}"
           + $"; not readable here: foreign {Foreign}, damaged {Bad}, another vault's {OtherKey}"
           + (string.IsNullOrEmpty(Detail) ? "" : "; " + Detail);

    /// <summary>Counts and row ids for the views, never a value or a key.</summary>
    public JsonObject ToJson()
    {
        static JsonArray Rows(IEnumerable<LocalMoveRow> rows)
            => new JsonArray(rows.Select(r => (JsonNode)new JsonObject
            {
                ["slot"] = r.Slot,
                ["table"] = r.Table,
                ["id"] = r.RowId,
                ["reason"] = r.Reason,
            }).ToArray());

        return new JsonObject
        {
            ["outcome"] = Outcome.ToString(),
            ["detail"] = Detail,
            ["failure"] = Failure,
            ["shared"] = false,
            ["backupKind"] = "file",
            ["backupPath"] = BackupPath,
            ["plain"] = Plain,
            ["own"] = Own,
            ["foreign"] = Foreign,
            ["bad"] = Bad,
            ["alreadyMp"] = AlreadyMp,
            ["empty"] = Empty,
            ["otherKey"] = OtherKey,
            ["migrated"] = Migrated,
            ["putBack"] = PutBack,
            ["checkedAfterMove"] = CheckedAfterMove,
            ["toMove"] = Rows(ToMove),
            ["notReadable"] = Rows(NotReadable),
        };
    }

    public override string ToString() => LogLine();
}
