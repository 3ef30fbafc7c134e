using System.Collections.Generic;

namespace TerminalManager.Services;

/// <summary>
/// When the unreadable-passwords warning is allowed to be drawn.
/// </summary>
public static partial class UnreadableWarningGate
{
    /// <summary>
    /// The default wait before the warning is shown anyway.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Runs right after a watcher's first check. Set only by the unit tests.
    /// </summary>
    internal static Action? AfterFirstDecideForTests { get; set; }

    /// <summary>Whether the warning must still wait for a pending report, and when it
    /// need not, how many unreadable passwords there are outside those already reported.</summary>
    public static (bool Wait, int Outside) Decide(
        DatabaseService db, Func<IReadOnlySet<(string Folder, int Item)>?, int> countOutside)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(countOutside);

        // The record is read before anything is counted, and the count is not taken at all
        // while a report is pending: a count taken then could straddle the whole move.
        var reported = VaultService.NamedUnreadable(db);
        // The wait happens only when there is no record and a report is pending; once a record
        // exists, counting proceeds.
        if (reported is null && VaultService.UnreadableReportPending(db))
            return (true, 0);
        return (false, countOutside(reported));
    }
}
