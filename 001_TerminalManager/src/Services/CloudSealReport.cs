using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>
/// What one run of the cloud seal did, in a shape the webview can show and the
/// file log can say. <see cref="Outcome"/> is the thing the computer acted on;
/// the counts are what the operator acted on; <see cref="SealedByEnable"/> is
/// kept apart from <see cref="Sent"/> and <see cref="Sealed"/> because it left
/// the computer before this operation existed and says nothing about the wire
/// or about what the server wrote.
/// </summary>
public sealed class CloudSealReport
{
    public CloudSealReport(string database, CloudSealOutcome outcome, string? detail = null)
    {
        // A null alias becomes empty so the log line and the JSON never carry a null database
        // name.
        this.Database = database ?? "";
        this.Outcome = outcome;
        this.Detail = detail;
    }

    /// <remarks>The alias the operator chose, never the address or the path.</remarks>
    public string Database { get; }

    /// <summary>
    /// Set by the run after construction: the constructor's outcome is only the starting state, and
    /// a later step may overwrite it more than once.
    /// </summary>
    public CloudSealOutcome Outcome { get; internal set; }
    public string? Detail { get; internal set; }

    /// <remarks>An answer the server could not be asked about is not an all clear.</remarks>
    public IReadOnlyList<CloudSealRow> Uncovered { get; internal set; } = Array.Empty<CloudSealRow>();

    /// <remarks>Rows this computer saw but will not seal: foreign, damaged, another vault's, or not served.</remarks>
    public IReadOnlyList<CloudSealRow> NotReadable { get; internal set; } = Array.Empty<CloudSealRow>();

    /// <remarks>The writes the server answered for, compared again after the seal.</remarks>
    internal IReadOnlyList<SecretWrite> Delivered { get; set; } = Array.Empty<SecretWrite>();

    /// <remarks>Set once the values the server holds after the write have been compared.</remarks>
    public bool CheckedAfterSeal { get; internal set; }

    /// <summary>
    /// Counts only the refused rows; the not readable rows carry their own reasons and are counted
    /// apart.
    /// </summary>
    private int Count(string reason)
        => Uncovered.Count(r => r.Reason == reason);

    /// <summary>
    /// These six counts come from the inventory before any step is set aside, so they describe what
    /// was seen, not what was sent.
    /// </summary>
    public int Plain { get; internal set; }
    public int Own { get; internal set; }
    public int Foreign { get; internal set; }
    public int Bad { get; internal set; }
    public int AlreadyMp { get; internal set; }
    public int OtherKey { get; internal set; }

    /// <remarks>Of the not readable rows: those whose value the server did not serve.</remarks>
    public int NotServed => NotReadable.Count(r => r.Reason == CloudSecretSeal.NotServedReason);
    public int SealedByEnable { get; internal set; }

    /// <summary>
    /// Sent counts rows put into a request, even a request that then failed, so Sent can exceed
    /// Sealed plus the refused rows.
    /// </summary>
    public int Sent { get; internal set; }
    public int Sealed { get; internal set; }
    /// <remarks>Changed between the read and the write: replace only sends still-plaintext rows.</remarks>
    public int Changed => Count(CloudSecretSeal.ChangedReason);
    public int Forbidden => Count(CloudSecretSeal.ForbiddenReason);
    public int NotFound => Count(CloudSecretSeal.NotFoundReason);
    public int AlreadySealed => Count(CloudSecretSeal.AlreadySealedReason);

    /// <summary>
    /// A refusal for a changed row, a deferred run and a failed run all leave plaintext that a
    /// later run can still take; forbidden or not found rows do not ask for a retry.
    /// </summary>
    public bool RetryLater
        => Changed > 0 || Outcome == CloudSealOutcome.Deferred || Outcome == CloudSealOutcome.Failed;

    /// <remarks>Where the run stopped: <c>verify</c>, <c>backup</c> or <c>server</c>.</remarks>
    public string? Failure { get; internal set; }

    /// <remarks>Where the backup of the replaced values was kept; null when none was made.</remarks>
    public string? BackupPath { get; internal set; }

    /// <remarks>Always <c>values</c>: the plaintext rows this run was about to replace.</remarks>
    public string BackupKind => "values";

    /// <remarks>Always: the seal covers the one shared vault of this computer, not this database.</remarks>
    public bool Shared => true;

    /// <summary>Of the values sent, how many the server does not hold as sent afterwards. That is an incomplete write, not a successful seal.</summary>
    public int ChangedAfterSeal => Count(CloudSecretSeal.ChangedAfterSealReason);

    /// <summary>
    /// Everything that is <c>mp:</c> on the server now: taken this run, or already
    /// there through the old per-key toggle.
    /// </summary>
    public int Migrated => SealedByEnable + Sealed;

    /// <summary>The facts behind the line in the file log.</summary>
    public string LogLine()
        => $"cloud seal {Outcome}: migrated {Migrated} (by enable {SealedByEnable}, by seal {Sealed} of {Sent} sent)"
           + $", changed {Changed}, forbidden {Forbidden}, not found {NotFound}, already sealed {AlreadySealed}"
           + (this.CheckedAfterSeal ? $", changed after seal {this.ChangedAfterSeal}" : "")
           + (this.BackupPath != null ? ", backup kept" : "")
           + $"; not readable here: foreign {Foreign}, damaged {Bad}, another vault's {OtherKey}, not served {NotServed}"
           + (string.IsNullOrEmpty(Detail) ? "" : "; " + Detail);

    /// <remarks>
    /// The shape the webview reads: counts and row ids, never a value, a key,
    /// the master password or a database file location.
    /// </remarks>
    public JsonObject ToJson()
    {
        // Each row carries only its slot, list, id and reason, so no stored value reaches the
        // webview through this array.
        static JsonArray Rows(IEnumerable<CloudSealRow> rows)
            => new JsonArray(rows.Select(r => (JsonNode)new JsonObject
            {
                ["slot"] = r.Slot,
                ["list"] = r.List,
                ["id"] = r.RowId,
                ["reason"] = r.Reason,
            }).ToArray());

        // Keys here are what the webview reads; renaming one silently drops that figure from the
        // display.
        return new JsonObject
        {
            ["outcome"] = Outcome.ToString(),
            ["detail"] = Detail,
            ["failure"] = Failure,
            ["shared"] = Shared,
            ["backupKind"] = BackupKind,
            ["plain"] = Plain,
            ["own"] = Own,
            ["foreign"] = Foreign,
            ["bad"] = Bad,
            ["alreadyMp"] = AlreadyMp,
            ["otherKey"] = OtherKey,
            ["notServed"] = NotServed,
            ["sealedByEnable"] = SealedByEnable,
            ["sent"] = Sent,
            ["sealed"] = Sealed,
            ["migrated"] = Migrated,
            ["changed"] = Changed,
            ["forbidden"] = Forbidden,
            ["notFound"] = NotFound,
            ["alreadySealed"] = AlreadySealed,
            ["retryLater"] = RetryLater,
            ["checkedAfterSeal"] = CheckedAfterSeal,
            ["changedAfterSeal"] = ChangedAfterSeal,
            ["backup"] = BackupPath,
            ["uncovered"] = Rows(Uncovered),
            ["notReadable"] = Rows(NotReadable),
        };
    }

    /// <summary>
    /// Same text as the file log so a debugger view and the log agree.
    /// </summary>
    public override string ToString() => LogLine();
}
