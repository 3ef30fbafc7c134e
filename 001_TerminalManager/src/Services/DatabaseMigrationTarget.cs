using TerminalManager.Models;
using System;
using System.IO;
using TerminalManager.Localization;
using LocalizationService = TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Services;

/// <summary>
/// A database import or export to a chosen target. Run returns null when the user declines the
/// replace, which is not a failure. Failures propagate as exceptions whose message is ready to show:
/// the caller catches and reports.
/// </summary>
internal static class DatabaseMigrationTarget
{
    internal static string DisplayPath(AppSettings target)
    {
        if (!target.IsPostgreSqlMode) return Path.GetFullPath(target.DatabasePath);
        try
        {
            return new PostgreSqlExecutor(target.GetPostgreSqlConnectionString() ?? "").DisplayPath;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(LocalizationService.T("Could not connect to PostgreSQL:\n{0}", LocalizationService.T(ex.Message)), ex);
        }
    }

    /// <summary>
    /// True when the exception is one DisplayPath wrapped as a failed PostgreSQL connection.
    /// </summary>
    internal static bool IsConnectionRefusal(Exception ex) =>
        ex.Message.StartsWith(
            LocalizationService.T("Could not connect to PostgreSQL:\n{0}", ""),
            StringComparison.Ordinal);

    /// <summary>The message for a failed migration; a connection failure is already worded.</summary>
    internal static string FailureText(Exception ex) =>
        IsConnectionRefusal(ex)
            ? ex.Message
            : LocalizationService.T("Could not migrate database:\n{0}", LocalizationService.T(ex.Message));

    internal static DatabaseMigrationResult? Run(DatabaseService source, AppSettings target, Func<string, bool> confirmReplace, AppUser? caller)
    {
        RequireAdministratorNow(source, caller);
        // The same-database check uses the resolved display path, so a relative file path compares
        // as its full path.
        var displayPath = DisplayPath(target);
        if (DatabaseMigrationService.IsSameDatabasePath(source.DatabasePath, displayPath))
            throw new InvalidOperationException(LocalizationService.T("The selected target database is the current database."));
        DatabaseMigrationService.AssertSecretsMovable(source);

        // The target is probed before the confirmation, so an unreachable target fails before the
        // user is asked.
        DatabaseService.ProbeMigrationTarget(target);

        if (!confirmReplace(displayPath)) return null;

        // The confirmation can take a while, so the rule is checked again right before the copy writes.
        RequireAdministratorNow(source, caller);

        // The target is opened only after the administrator recheck.
        var targetDb = DatabaseService.OpenMigrationTarget(target);
        var result = DatabaseMigrationService.Migrate(source, targetDb);

        // The copy lands in the target's WAL; fold it into the file. A failure here is only logged.
        try { FoldWal(targetDb); }
        catch (Exception ex) { AppLog.Write("db", "migration copied everything, but folding the target's WAL into its file failed: " + ex.Message); }

        return result;
    }

    /// <summary>The WAL fold, swappable.</summary>
    internal static Action<DatabaseService> FoldWal = db => db.CheckpointAndReleaseWal();

    internal static void RequireAdministratorNow(DatabaseService source, AppUser? caller)
    {
        // On a cloud database the caller's own Admin flag decides; the database is not asked.
        if (source.IsBraromexCloud)
        {
            // A null caller is refused too.
            if (caller?.IsAdmin != true) throw new InvalidOperationException(NotAnAdministrator);
            return;
        }

        if (caller == null) throw new InvalidOperationException(NotAnAdministrator);
        // The account may have been demoted or deleted since sign-in, so the database is asked for its
        // current copy. A failed read is reported as such, not as a missing right.
        AppUser? fresh;
        try { fresh = source.GetUserByUsername(caller.Username); }
        catch (Exception ex) { throw new InvalidOperationException(LocalizationService.T("Your permissions could not be checked just now. Try again."), ex); }
        // A deleted account reads back as null and is refused like a non-admin.
        if (fresh?.IsAdmin != true) throw new InvalidOperationException(NotAnAdministrator);
    }

    private static string NotAnAdministrator => LocalizationService.T("Only an administrator can manage database import/export and master passwords.");
}
