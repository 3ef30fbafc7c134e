using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TerminalManager.Services;

/// <summary>What the Check button says about a survey, without opening a window.</summary>
public sealed class SecretSurveyView
{
    public string BackupKind { get; private set; } = "file"; // what the backup CONTAINS: file | values
    public int Plain { get; private set; }
    public int Own { get; private set; }
    /// <summary>
    /// Adds the survey's foreign and bad counts; neither goes into WillMove.
    /// </summary>
    public int Others { get; private set; } // wrapped by another computer + unreadable ones
    public int Total => Plain + Own + Others;
    /// <summary>
    /// True only when something this computer can read would move; others alone make the survey
    /// Worth showing but move nothing.
    /// </summary>
    public bool WillMove => Plain + Own > 0;
    public bool Worth => Total > 0;

    /// <summary>Every secret a move would move, then every one it would have to leave behind, named.</summary>
    public IReadOnlyList<SecretMoveRow> Rows { get; private set; } = System.Array.Empty<SecretMoveRow>();

    private SecretSurveyView()
    {
    }

    public static SecretSurveyView From(JsonObject survey)
    {
        ArgumentNullException.ThrowIfNull(survey);
        var moved = SecretMoveView.Rows(survey, "toMove");
        // Only foreign and damaged rows are listed as held; notReadable rows with other reasons
        // are left out of Rows, though Others still counts them.
        var held = SecretMoveView.Rows(survey, "notReadable")
            .Where(r => r.Reason is "foreign" or "damaged").ToList();
        return new SecretSurveyView
        {
            BackupKind = SecretMoveView.Text(survey, "backupKind") ?? "file",
            Plain = SecretMoveView.Count(survey, "plain"),
            Own = SecretMoveView.Count(survey, "own"),
            Others = SecretMoveView.Count(survey, "foreign") + SecretMoveView.Count(survey, "bad"),
            Rows = [.. moved, .. held],
        };
    }
}
