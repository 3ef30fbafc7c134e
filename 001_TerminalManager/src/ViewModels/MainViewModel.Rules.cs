using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels;

public partial class MainViewModel
{
    /// <summary>Keeps a non-empty secret of an incoming row in <paramref name="held"/> and returns
    /// what stays on the row (null once held).</summary>
    private static string? HoldBack(List<HeldSecret> held, object row, string field, string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        held.Add(new HeldSecret(row, field, value));
        return null;
    }

    /// <summary>The users a record in <paramref name="folder"/> may be handed to, and its holder now.</summary>
    private static (IReadOnlyList<(int Id, string Name)> Owners, int? Current) OwnersForSync(
        DatabaseService db, bool forCredential, string folder, CancellationToken ct)
    {
        var (users, current) = db.OwnerCandidates(forCredential, folder, ct);
        return (users, current);
    }

    /// <summary>Whether <paramref name="folder"/> holds objects and none of them may be edited here.</summary>
    private static bool FolderViewOnly(FolderTreeKind tree, string folder, FolderViewOnly.Rights rights)
        => rights.ViewOnly(folder);

    /// <summary>A folder no user can have made (one of its levels breaks the folder name rules,
    /// such as the "*" of a wildcard grant); it is not shown in the tree.</summary>
    private static bool NonUserFolder(string path) => !FolderNameRules.Usable(path);

    /// <summary>Whether the current user may act on <paramref name="entity"/> rows in <paramref name="folder"/>.</summary>
    private bool ActionIsPossible(string entity, string folder)
    {
        var ack = new Ack { entity = entity };
        return CanMoveTarget(folder, ref ack);
    }

    /// <summary>Whether a detected system should be asked for and recorded for <paramref name="row"/>.</summary>
    private bool ShouldRecordServerOs(DatabaseService db, Client row, Func<bool> detectSetting, bool gatewaySession)
        => ServerOsProbe.ShouldProbe(detectSetting(), db.IsPamGateway, gatewaySession, db.OnlineForUnqueuedWrite,
            MayEditServerOs(db, row), row, db.OfflineIdentity);

    /// <summary>Whether the answer of a finished probe may still be recorded on <paramref name="row"/>.</summary>
    private bool StillRecordsServerOs(DatabaseService db, Client row, Func<bool> detectSetting, bool gatewaySession)
        => ServerOsProbe.MayRecord(detectSetting(), db.IsPamGateway, gatewaySession, db.OnlineForUnqueuedWrite,
            MayEditServerOs(db, row), row);

    private bool MayEditServerOs(DatabaseService db, Client row)
        => CanEditConnection(row.Group) && db.ConnectionEditRight(row.Id) != false;

    /// <summary>Writes the marks of a detected system; false when nothing changed.</summary>
    private static bool SaveServerOs(DatabaseService db, Client row, ConnectionMarkValues marks)
        => db.SetConnectionMarks(row, marks);
}
