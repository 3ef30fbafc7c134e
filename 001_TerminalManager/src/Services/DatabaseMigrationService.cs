/*
 * Copies one database into another by a single replace, refusing before anything is written when
 * both locations name the same database or when the source holds secrets without a master
 * password. Migrate checks the paths, then the secrets, then hands the source's snapshot to the
 * target's ReplaceWithSnapshot and reports per-table counts. PostgreSQL locations and file paths
 * are compared by different rules.
 */
using System;

namespace TerminalManager.Services;

internal sealed record DatabaseMigrationResult(int Clients, int Credentials, int Users, int Permissions, int Folders);

internal static class DatabaseMigrationService
{
    internal const string NeedsMasterPasswordText =
        "This database has no master password, so its passwords can't be moved to another database. "
        + "Set one first in Settings, Security: the copy takes it along.";

    public static DatabaseMigrationResult Migrate(DatabaseService source, DatabaseService target)
    {
        if (IsSameDatabasePath(source.DatabasePath, target.DatabasePath))
            throw new InvalidOperationException("The selected target database is the current database.");

        AssertSecretsMovable(source);

        var snapshot = source.ExportSnapshot();
        target.ReplaceWithSnapshot(snapshot);
        // The counts come from the snapshot that was sent, not from reading the target back.
        return new DatabaseMigrationResult(
            snapshot.Clients.Count,
            snapshot.Credentials.Count,
            snapshot.Users.Count,
            snapshot.Permissions.Count,
            snapshot.Folders.Count);
    }

    /// <summary>
    /// A source holding secrets without a master password can't hand them over; refuse before anything is copied.
    /// </summary>
    internal static void AssertSecretsMovable(DatabaseService source)
    {
        if (source.HasSecretsWithoutMasterPassword()) throw new InvalidOperationException(NeedsMasterPasswordText);
    }

    /// <summary>
    /// On Windows and macOS, file paths that differ only in letter case count as the same database.
    /// </summary>
    internal static bool FileNamesIgnoreCase => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    internal static bool IsSameDatabasePath(string current, string target) => IsSameDatabasePath(current, target, FileNamesIgnoreCase);

    internal static bool IsSameDatabasePath(string current, string target, bool fileNamesIgnoreCase)
    {
        var currentPg = current.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase);
        var targetPg = target.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase);
        // A PostgreSQL location never matches a file path; two PostgreSQL locations match when
        // their keys are equal.
        if (currentPg || targetPg) return currentPg && targetPg
            && string.Equals(PostgreSqlLocationKey(current), PostgreSqlLocationKey(target), StringComparison.Ordinal);
        return string.Equals(current, target, fileNamesIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static string PostgreSqlLocationKey(string location)
    {
        var rest = location["postgresql://".Length..];
        var slash = rest.IndexOf('/');
        var authority = slash < 0 ? rest : rest[..slash];
        var path = slash < 0 ? "" : rest[slash..];
        return authority.ToLowerInvariant() + path;
    }
}
