using System.IO;

namespace TerminalManager.Services;

/// <summary>
/// Before a snapshot replaces a database, the database as it stands is saved as a snapshot
/// of its own, sealed with the same master password, so the restore can be undone.
/// </summary>
public static class RestoreSafetyCopy
{
    private const string FolderName = "restore-safety";

    /// <summary>Writes the copy into the profile's safety folder and returns its path.</summary>
    public static string Save(DatabaseService db, string masterPassword)
    {
        var folder = ProfilePaths.In(FolderName);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder,
            "before-restore-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture)
            + DatabaseSnapshotBackupService.Extension);
        DatabaseSnapshotBackupService.Export(db, path, masterPassword);
        return path;
    }
}
