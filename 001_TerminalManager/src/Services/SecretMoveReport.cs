using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>
/// One stored secret row: where it sits (Slot, Table, Id), what it is called, its folder,
/// whether it can be edited, whether it still exists and its stamp.
/// </summary>
public sealed record SecretRowInfo(string Slot, string Table, int Id, string Name,
    string Folder, bool CanEdit, bool Exists = true, string Stamp = null);

/// <summary>
/// A left-behind line: Reason is why it was left, Slot/Id name it. PRE: as the move reported
/// them. POST: same values.
/// </summary>
public sealed record SecretMoveRow(string Slot, int Id, string Reason);

/// <summary>
/// What the secrets release SAYS about a move, already read out of the report — so the window
/// can phrase it without ever opening the report's JSON, and a test can read the phrase
/// without a window. PRE: From got the report as the move wrote it. POST: every field is the
/// report's own value, untouched.
/// </summary>
public sealed class SecretMoveView
{
    public string Outcome { get; private set; } = "";
    public bool Cloud { get; private set; }
    public string Detail { get; private set; } // the words under a not-done outcome, null when there are none
    public int Migrated { get; private set; }
    public int PutBack { get; private set; }

    public string BackupKind { get; private set; } = "file"; // a local move backs up the FILE; a cloud one the VALUES

    public string BackupPath { get; private set; } // local: backupPath, cloud: backup, null when not kept

    public string Failure { get; private set; }

    public IReadOnlyList<SecretMoveRow> Unreadable { get; private set; } = System.Array.Empty<SecretMoveRow>();
    public IReadOnlyList<SecretMoveRow> NotCovered { get; private set; } = System.Array.Empty<SecretMoveRow>();

    private SecretMoveView()
    {
    }

    /// <summary>A left-behind secret a DIFFERENT computer wrote, when this was shared — held apart from the rest.</summary>
    public IReadOnlyList<SecretMoveRow> ByAnotherComputer =>
        Shared
            ? Unreadable.Where(r => r.Reason == "foreign").ToList()
            : new List<SecretMoveRow>();

    /// <summary>The left-behind secrets that are not another computer's; all of them when not shared.</summary>
    public IReadOnlyList<SecretMoveRow> Damaged =>
        Shared
            ? Unreadable.Where(r => r.Reason != "foreign").ToList()
            : Unreadable;

    public bool Shared { get; private set; }

    public int ChangedAfterSeal { get; private set; }
    public bool Unchecked { get; private set; } // moved off, never confirmed intact

    // The outcome, already decided out of every field above. A view must map this, not test
    // fields itself.
    public SecretMoveShow Show { get; private set; }

    /// <summary>One string that changes whenever anything that changes the words changes: lets
    /// a repeated look at the same deferred move say it ONCE, without a hidden log or a file.</summary>
    public string Signature =>
        string.Join("|", Outcome, Migrated, PutBack, ChangedAfterSeal,
            Unchecked, Failure, BackupPath, string.Join(",",
                Unreadable.Concat(NotCovered).Select(r => r.Slot + "#" + r.Id + ":" + r.Reason)));

    /// <summary>
    /// A local report is read with the local vocabulary: backupPath, checkedAfterMove, no seal
    /// counts.
    /// </summary>
    public static SecretMoveView From(LocalMoveReport report) => From(report.ToJson(), false);
    /// <summary>
    /// A cloud report is always treated as shared and reads backup, checkedAfterSeal and
    /// changedAfterSeal.
    /// </summary>
    public static SecretMoveView From(CloudSealReport report) => From(report.ToJson(), true);

    /// <summary>
    /// PRE: report is a migrate/putback report; cloud selects the seal vocabulary (checkedAfterSeal instead of checkedAfterMove).
    /// POST: every field a copy out of the report.
    /// </summary>
    public static SecretMoveView From(JsonObject report, bool cloud)
    {
        ArgumentNullException.ThrowIfNull(report);
        var v = new SecretMoveView { Cloud = cloud };
        v.Outcome = Text(report, "outcome") ?? "";
        v.Detail = Text(report, "detail");
        v.Migrated = Count(report, "migrated");
        v.PutBack = Count(report, "putBack");
        // A cloud report calls the kept backup "backup", a local one "backupPath".
        v.BackupPath = Text(report, cloud ? "backup" : "backupPath");
        // Without backupKind in the report, a local move is taken to have backed up the file and a
        // cloud one the values.
        v.BackupKind = Text(report, "backupKind") ?? (cloud ? "values" : "file");
        v.Failure = Text(report, "failure");
        // A cloud move is always shared.
        v.Shared = cloud || Flag(report, "shared");
        // Only a cloud report can carry changedAfterSeal; a local view always shows 0 here.
        v.ChangedAfterSeal = cloud ? Count(report, "changedAfterSeal") : 0;
        // A local report without checkedAfterMove counts as checked; only an explicit false is unchecked.
        v.Unchecked = cloud
            ? Count(report, "sealed") > 0 && !Flag(report, "checkedAfterSeal")
            : Count(report, "migrated") > 0 && report["checkedAfterMove"] is JsonValue cv
              && cv.TryGetValue<bool>(out var c) && !c;
        // Every notReadable row is kept here; ByAnotherComputer and Damaged only split them when
        // Shared.
        v.Unreadable = Rows(report, "notReadable");
        // Uncovered rows with any other reason are dropped, so they never reach NotCovered or
        // Signature.
        v.NotCovered = Rows(report, "uncovered")
            .Where(r => NotCoveredReasons.Contains(r.Reason)).ToList();
        v.Show = Decide(v);
        return v;
    }

    private static SecretMoveShow Decide(SecretMoveView v)
    {
        // Named outcomes decide alone, whatever the counts say: a Failed report with Migrated 5
        // still shows Failed.
        switch (v.Outcome)
        {
            case "Failed":
            case "SealRefused":
                return SecretMoveShow.Failed;
            case "Deferred":
            case "VaultChanged":
                return SecretMoveShow.Notice;
            case "Locked":
            case "NoVault":
                return SecretMoveShow.Nothing;
            default:
                // An unnamed outcome, "" included, is shown only when it has something to say; a
                // cloud report with ChangedAfterSeal 2 and nothing else still shows a Result.
                if (v.Migrated <= 0 && v.PutBack <= 0 && v.Unreadable.Count <= 0 && v.NotCovered.Count <= 0 && v.ChangedAfterSeal <= 0)
                {
                    return SecretMoveShow.Nothing;
                }
                break;
        }
        return SecretMoveShow.Result;
    }

    public static SecretSurveyView Survey(LocalMoveReport survey) => SecretSurveyView.From(survey.ToJson());

    /// <summary>
    /// An empty string reads as absent, so "" for backupPath gives null, the same as a missing key.
    /// </summary>
    internal static string Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s) ? s : null;

    /// <summary>
    /// A missing key, a non-number, or a value that does not fit an int counts as 0.
    /// </summary>
    internal static int Count(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    /// <summary>
    /// Only a literal true is true; "true" as a string or a missing key reads false.
    /// </summary>
    private static bool Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    internal static IReadOnlyList<SecretMoveRow> Rows(JsonObject o, string key)
    {
        var rows = new List<SecretMoveRow>();
        // A missing or non-array key yields an empty list, never null.
        if (o[key] is not JsonArray array)
        {
            return rows;
        }
        foreach (var node in array)
        {
            // Rows without both a slot and a reason are skipped; a missing id becomes 0.
            if (node is JsonObject row)
            {
                var slot = Text(row, "slot");
                var reason = Text(row, "reason");
                if (slot != null && reason != null)
                {
                    rows.Add(new SecretMoveRow(slot, Count(row, "id"), reason));
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// The only uncovered reasons a view keeps; matched exactly, case included.
    /// </summary>
    internal static readonly string[] NotCoveredReasons = ["changed", "forbidden", "not_found"];
}
