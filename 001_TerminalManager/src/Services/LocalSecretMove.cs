using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;

using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// Carries the stored passwords of a database under the master password in one transaction:
/// every value that is still open text, or sealed for this computer only, is sealed with the
/// master-password key, read back and checked before the transaction commits.
/// </summary>
public static class LocalSecretMove
{
    /// <summary>A ciphertext a different account or computer sealed.</summary>
    public const string ForeignReason = "foreign";

    /// <summary>A row nobody can open.</summary>
    public const string DamagedReason = "damaged";

    /// <summary>A master-password ciphertext that does not open with the given key.</summary>
    public const string OtherKeyReason = "other_key";

    /// <summary>A ciphertext sealed for this computer and account.</summary>
    public const string OwnReason = "own";

    /// <summary>An open-text password.</summary>
    public const string PlainReason = "plain";

    /// <summary>The profile folder holding the backup of a cloud database's changed rows.</summary>
    internal const string BackupFolder = "SafetyCopies";

    /// <summary>File-name prefix of a cloud vault's backup inside <see cref="BackupFolder"/>.</summary>
    internal const string BackupPrefix = "before-master-password-";

    /// <summary>
    /// What a local database's backup copy's name says, between the database's own name and
    /// the moment: <c>fennenex.db.pre-mp-yyyyMMdd-HHmmss</c>.
    /// </summary>
    internal const string LocalBackupInfix = ".pre-mp-";

    /// <summary>The <c>format</c> value inside every backup file this build writes.</summary>
    internal const string BackupFormat = "fennenex-before-master-password";

    /// <summary>
    /// Attempts <see cref="Carry"/> makes when a row changed between planning and writing,
    /// not counting the attempts spent on serialization conflicts.
    /// </summary>
    internal const int Attempts = 2;

    /// <summary>
    /// Attempts <see cref="Carry"/> makes in all when the database refuses the transaction
    /// because another session changed the same data at the same moment.
    /// </summary>
    internal const int ConflictAttempts = 4;

    /// <summary>
    /// How long to wait before attempt <paramref name="retry"/>, with a few milliseconds of
    /// jitter so concurrent writers do not retry in lockstep.
    /// </summary>
    internal static TimeSpan ConflictPause(int retry) =>
        TimeSpan.FromMilliseconds(40 * Math.Max(1, retry) + Random.Shared.Next(0, 60));

    /// <summary>
    /// The driver's SQLSTATE anywhere in the exception chain; <c>null</c> when no exception
    /// in it carries one.
    /// </summary>
    internal static string? SqlStateOf(Exception ex)
    {
        // The chain is walked outermost first, so an outer exception's state wins over an inner
        // one; an empty state counts as none.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is DbException db
                && db.SqlState is { Length: > 0 } state) return state;

        return null;
    }

    /// <summary>Whether the failure is a serialization failure (<c>40001</c>) or a deadlock (<c>40P01</c>).</summary>
    internal static bool IsSerializationConflict(Exception ex)
    {
        var code = SqlStateOf(ex);
        // Both codes mean the transaction was rolled back as a whole, so a fresh attempt can start
        // from scratch.
        return code == "40001"
               || code == "40P01";
    }

    /// <summary>
    /// The table part of a slot: <c>hosts</c> for <c>hosts#42</c>, the slot itself when it
    /// has no row part.
    /// </summary>
    public static string TableOf(string slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        // Only the first '#' splits, so "hosts#4#2" gives "hosts".
        var at = slot.IndexOf('#', StringComparison.Ordinal);
        return at < 0 ? slot : slot[..at];
    }

    /// <summary>Reads every stored secret of the database.</summary>
    internal static List<SecretItem> ReadCells(DatabaseService db) =>
        db.GetAllSecrets().Select(s => new SecretItem(s.Slot, s.Id, s.Uid, s.Blob)).ToList();

    /// <summary>
    /// What the database holds, judged for this computer: the counts, the rows that cannot be
    /// read and the rows a move would carry, with nothing written.
    /// </summary>
    public static LocalMoveReport Survey(DatabaseService db, byte[]? key) =>
        Survey(db, key, SecretMigration.ThisMachine);

    /// <summary>The same survey, with the rows opened by <paramref name="opener"/>.</summary>
    internal static LocalMoveReport Survey(DatabaseService db, byte[]? key, SecretMigration.LocalOpener opener)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Own and Plain are the rows a move would seal; anything else is only reported.
        var inventory = SecretMigration.Inventory(ReadCells(db), opener);
        var report = new LocalMoveReport(db.DatabasePath,
            inventory.Own + inventory.Plain > 0
                ? LocalMoveOutcome.NeedsMasterPassword
                : LocalMoveOutcome.NoChangeNeeded);
        Describe(report, inventory, key);
        report.ToMove = inventory.Items
            .Where(i => i.Class is SecretClass.Plain or SecretClass.Own)
            .Select(i => new LocalMoveRow(i.Item.Slot, TableOf(i.Item.Slot), i.Item.RowId,
                i.Class == SecretClass.Own ? OwnReason : PlainReason))
            .ToList();
        return report;
    }

    /// <summary>Fills in the row lists from the inventory and, when <paramref name="key"/> is given, from reading them with it.</summary>
    internal static void Describe(LocalMoveReport report, SecretInventory inventory, byte[]? key)
    {
        report.Plain = inventory.Plain;
        report.Own = inventory.Own;
        report.Foreign = inventory.Foreign;
        report.Bad = inventory.Bad;
        report.AlreadyMp = inventory.Mp;
        report.Empty = inventory.Empty;

        var notReadable = new List<LocalMoveRow>();
        var otherKey = 0;
        foreach (var it in inventory.Items)
        {
            // A master-password row counts as unreadable only when a key was given and it fails to
            // open with that key; without a key it is passed over.
            var reason = it.Class switch
            {
                SecretClass.Foreign => ForeignReason,
                SecretClass.Bad => DamagedReason,
                SecretClass.Mp when key != null
                                    && !CryptoService.TryUnprotectWith(key, it.Item.Raw!,
                                        it.Item.Ref, out _) => OtherKeyReason,
                _ => null,
            };
            if (reason == null) continue;
            // OtherKey is counted apart so the report can tell rows sealed under a different
            // master password from foreign or damaged ones.
            if (reason == OtherKeyReason) otherKey++;
            notReadable.Add(new LocalMoveRow(it.Item.Slot, TableOf(it.Item.Slot), it.Item.RowId, reason));
        }
        report.OtherKey = otherKey;
        report.NotReadable = notReadable;
    }

    // ===== the work =====

    /// <summary>
    /// Backs up and carries the database's values under the master password inside one
    /// serializable transaction, retrying when a row changed between planning and writing
    /// or when the database refuses the transaction as a serialization conflict.
    /// </summary>
    internal static LocalMoveCarried Carry(DatabaseService db, byte[] key,
                                           SecretMigration.LocalOpener opener, Action? alsoInTransaction,
                                           LocalMoveFaults? faults, DateTime? now = null,
                                           Func<bool>? vaultStillThis = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(opener);

        // Every statement of this operation runs on the primary connection.
        using var failoverBracket = FailoverSqlExecutor.PrimaryOnly();

        // Kept between attempts; Backup reuses a copy already made for the same rows.
        string? backup = null;
        // Conflict retries are counted apart from the write attempts.
        var conflicts = 0;
        // The loop ends only by returning or by an exception no catch accepts; each catch filter
        // caps how often it lets the loop go on.
        for (var attempt = 1; ; attempt++)
        {
            // The plan is made before the transaction; when there is nothing to move and
            // nothing else to do, no copy is taken and no transaction is opened.
            var plan = SecretMigration.Plan(ReadCells(db), opener);
            // With no steps but a callback to run, the transaction is still opened so the callback
            // runs inside it.
            if (plan.Steps.Count == 0 && alsoInTransaction == null)
                return new LocalMoveCarried(plan, SecretMigration.Execute(plan, key), backup);
            // The backup is taken before the transaction so a failure to write it stops the move
            // before any row changes.
            if (plan.Steps.Count > 0)
                backup = Backup(db, plan, now);
            faults?.AfterBackup?.Invoke(db, attempt);

            // The values the plan was built on; inside the transaction a row that no longer
            // holds one of them refuses the attempt before anything is written.
            var expected = new HashSet<(string Slot, int RowId, string Raw)>(
                plan.Steps.Select(s => (s.Item.Slot, s.Item.RowId, s.Item.Raw ?? "")));
            LocalMoveCarried? carried = null;
            try
            {
                db.RunInSerializableTransaction(() =>
                {
                    // The lambda may run more than once if the transaction helper retries, so the
                    // result is cleared at the start of each run.
                    carried = null;
                    // The vault this move was started for must still be the current one;
                    // otherwise nothing is written.
                    if (vaultStillThis != null && !vaultStillThis())
                        throw new LocalMoveVaultChangedException();
                    // The plan is made again inside the transaction; the outer plan only decided
                    // what to back up and what to expect.
                    var (sealedPlan, result) = SealInside(db, key, opener, expected, faults);
                    // The callback runs after the rows are sealed and checked, so it commits or
                    // rolls back together with them.
                    alsoInTransaction?.Invoke();
                    carried = new LocalMoveCarried(sealedPlan, result, backup);
                });
                // Carried is non-null here because the lambda either sets it or throws.
                return carried;
            }
            catch (LocalMoveCellChangedException) when (attempt - conflicts < Attempts)
            {
                // A row changed between planning and writing; the next pass plans again.
            }
            catch (Exception ex) when (IsSerializationConflict(ex)
                                       && ++conflicts < ConflictAttempts)
            {
                // Another session changed the same data and the transaction was rolled back;
                // a fresh attempt plans against the database as it is now.
                AppLog.Write("vault", $"the move under the master password met SQLSTATE {SqlStateOf(ex)} (another client changed the same data at the same moment); attempt {conflicts + 1} of {ConflictAttempts}");
                // The pause grows with the conflict count: about 40–99 ms after the first, 80–139
                // ms after the second, 120–179 ms after the third.
                Thread.Sleep(ConflictPause(conflicts));
            }
        }
    }

    /// <summary>
    /// The plan, re-read inside the transaction, checked against the values the caller built
    /// its plan on, carried out and read back under <paramref name="key"/>.
    /// <para>
    /// A row that is not one of <paramref name="expected"/>, or that no longer holds its old
    /// value when it is written, refuses the attempt with
    /// <see cref="LocalMoveCellChangedException"/>.
    /// </para>
    /// </summary>
    private static (MigrationPlan Plan, MigrationResult Result) SealInside(
        DatabaseService db, byte[] key, SecretMigration.LocalOpener opener,
        HashSet<(string Slot, int RowId, string Raw)> expected, LocalMoveFaults? faults)
    {
        // A row planned here but absent from the expected set was not covered by the backup, so
        // the attempt is refused rather than sealed uncopied.
        var plan = SecretMigration.Plan(ReadCells(db), opener);
        foreach (var step in plan.Steps)
            if (!expected.Contains((step.Item.Slot, step.Item.RowId, step.Item.Raw ?? "")))
                throw new LocalMoveCellChangedException(step.Item);
        var result = faults?.Seal is { } seal
            ? SecretMigration.Execute(plan, seal,
                (string blob, SecretRef target, out string? plain)
                    => CryptoService.TryUnprotectWith(key, blob, target, out plain))
            : SecretMigration.Execute(plan, key);
        for (var i = 0; i < result.Writes.Count; i++)
        {
            faults?.BeforeWrite?.Invoke(db, i);
            var write = result.Writes[i];
            // The write lands only if the row still holds the old raw value; otherwise another
            // writer got there first.
            if (!db.SetSecretIfUnchanged(write.Slot, write.RowId, write.OldRaw, write.NewBlob))
                throw new LocalMoveCellChangedException(write.Item);
        }

        if (result.Writes.Count > 0)
        {
            // Read back inside the transaction, so a mismatch throws and rolls back every write of
            // this attempt.
            var stored = ReadCells(db).ToDictionary(c => (c.Slot, c.RowId), c => c.Raw);
            for (var i = 0; i < result.Writes.Count; i++)
            {
                var write = result.Writes[i];
                // Deliberately not a `LocalMoveCellChangedException`: `Carry` answers that one
                // with another attempt, and another attempt would write the same row again.
                if (!ReadsBack(stored, write, plan.Steps[i], key))
                    throw new SecretMigrationException(
                        $"{write.Item} does not read back as written; nothing was migrated.",
                        write.Item);
            }
        }

        return (plan, result);
    }

    /// <summary>
    /// Whether the row holds exactly the blob that was written, and that blob decodes under
    /// <paramref name="key"/> to the plain value <paramref name="step"/> carried.
    /// </summary>
    private static bool ReadsBack(Dictionary<(string Slot, int RowId), string?> stored,
                                  SecretWrite write, MigrationStep step, byte[] key) =>
        stored.TryGetValue((write.Slot, write.RowId), out var blob)
        && string.Equals(blob, write.NewBlob, StringComparison.Ordinal)
        && CryptoService.TryUnprotectWith(key, blob, write.Item.Ref, out var plain)
        && string.Equals(plain, step.Plain, StringComparison.Ordinal);

    /// <summary>
    /// The check after the commit: reads the rows again, compacts the file when they read
    /// back as written, and otherwise puts the old values back.
    /// </summary>
    internal static LocalMoveReport Finish(DatabaseService db, string database, byte[] key,
                                           LocalMoveCarried carried, LocalMoveFaults? faults)
    {
        // Every statement of this finishing step runs on the primary connection.
        using var failoverBracket = FailoverSqlExecutor.PrimaryOnly();

        // Writes and Plan.Steps are paired by index, which both read-back checks rely on.
        var writes = carried.Result.Writes;
        var report = new LocalMoveReport(database, writes.Count > 0
            ? LocalMoveOutcome.MigratedToMasterPassword
            : LocalMoveOutcome.NoChangeNeeded)
        {
            BackupPath = carried.BackupPath,
            Migrated = writes.Count,
        };
        Describe(report, carried.Plan.Inventory, key);
        // With nothing written there is nothing to verify, compact or put back.
        if (writes.Count == 0) return report;

        // A read that fails is reported as a read that failed: the rows are committed, so
        // nothing is put back.
        Dictionary<(string Slot, int RowId), string?> stored;
        try
        {
            faults?.ReadAfterCommit?.Invoke();
            stored = ReadCells(db).ToDictionary(c => (c.Slot, c.RowId), c => c.Raw);
        }
        catch (Exception ex)
        {
            report.CheckedAfterMove = false;
            report.Detail = "the check after the commit could not read the database: " + Explain(ex)
                            + "; nothing was put back";
            return report;
        }

        string? misread = null;
        // The loop stops at the first row that does not read back; one is enough to put every row
        // back.
        for (var i = 0; i < writes.Count && misread == null; i++)
        {
            if (faults?.MisreadAfterCommit?.Invoke(i) == true
                || !ReadsBack(stored, writes[i], carried.Plan.Steps[i], key))
                misread = writes[i] + " does not read back after the commit";
        }

        if (misread == null)
        {
            CompactAfterMove(db, faults);
            return report;
        }

        report.Outcome = LocalMoveOutcome.Failed;
        report.Failure = "verify";
        try
        {
            var putBack = 0;
            db.RunInSerializableTransaction(() =>
            {
                // Reset because the transaction body may run again.
                putBack = 0;
                foreach (var write in writes)
                    if (db.SetSecretIfUnchanged(write.Slot, write.RowId, write.NewBlob, write.OldRaw))
                        putBack++;
            });
            report.PutBack = putBack;
            // Rows that could not be put back stay sealed and are still counted as migrated.
            report.Migrated = writes.Count - putBack;
            report.Detail = misread + "; old values put back: " + putBack;
        }
        catch (Exception ex)
        {
            report.Detail = misread + "; putting the old values back failed: " + Explain(ex)
                            + "; the copy keeps them";
        }
        return report;
    }

    /// <summary>The local file, once the sealed rows have landed, compacted so none of the old values stays in its free pages.</summary>
    private static void CompactAfterMove(DatabaseService db, LocalMoveFaults? faults)
    {
        // Only a local file is compacted; a cloud database has no file here to compact.
        if (db.IsCloud || faults?.SkipCompact == true) return;
        try
        {
            faults?.BeforeCompact?.Invoke();
            if (!db.CompactAfterSecretMove())
                AppLog.Write("vault", "the database file was compacted after the move, but another connection still read its write-ahead log; the values it replaced may stay in its write-ahead log until the next checkpoint");
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the database file could not be compacted after the move ("
                                  + ex.GetType().Name + "); the values it replaced may stay in its free pages until the next compaction");
        }
    }

    // ===== the backup =====

    /// <summary>
    /// Makes a backup before anything is changed; a copy this process already made for the
    /// same rows and still finds on disk is reused rather than repeated.
    /// </summary>
    internal static string Backup(DatabaseService db, MigrationPlan plan, DateTime? now = null)
        => ReuseCopy(db.DatabasePath,
            plan.Steps.Select(s => (s.Item.Slot, s.Item.RowId, s.Item.Raw)),
            () => MakeBackup(db, plan, now));

    /// <summary>
    /// Writes the copy without deciding whether a previous one can stand in for it: a copy
    /// of the whole file beside a local database, a JSON file of the changed rows in the
    /// profile folder for a cloud database.
    /// </summary>
    private static string MakeBackup(DatabaseService db, MigrationPlan plan, DateTime? now)
    {
        var at = now ?? DateTime.Now;
        // Second precision, so two backups in one second share a stem and Unique adds -2, -3, …
        var when = at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        try
        {
            if (!db.IsCloud)
            {
                // A local copy is e.g. "x.db.pre-mp-20240101-120000.bak", or with "-2" before
                // ".bak" if that is taken.
                var target = Unique(db.DatabasePath + LocalBackupInfix + when, ".bak");
                db.BackupDatabaseTo(target);
                return target;
            }

            var folder = ProfilePaths.In(BackupFolder);
            Directory.CreateDirectory(folder);
            var path = Unique(Path.Combine(folder, BackupPrefix + when), ".json");
            ExportFileWriter.WriteAllText(path, BackupJson(db, plan, at), true);
            return path;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new InvalidOperationException(
                LocalizationService.T("Could not save a copy of the stored passwords before moving them under the master password, so nothing was changed.\n{0}", ex.Message),
                ex);
        }
    }

    /// <summary>
    /// The copy made for the change named by <paramref name="cells"/> (a slot, its row and its
    /// original text), if there is one this process made and still finds on disk for this
    /// database; <paramref name="make"/> makes a new one otherwise.
    /// </summary>
    /// <remarks>
    /// The registry is keyed by the content of the change, ordered by slot and row, so one
    /// file name cannot hand back a copy taken of a different change.
    /// </remarks>
    internal static string ReuseCopy(string database, IEnumerable<(string Slot, int RowId, string? Raw)> cells,
                                     Func<string> make)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(make);

        var text = new System.Text.StringBuilder(database);
        var inventory = cells
            .OrderBy(c => c.Slot, StringComparer.Ordinal)
            .ThenBy(c => c.RowId);
        foreach (var (slot, rowId, raw) in inventory)
            text.Append('\n').Append(slot).Append('\u0001')
                .Append(rowId.ToString(CultureInfo.InvariantCulture)).Append('\u0001')
                .Append(raw ?? "\u0002");
        // The key is a keyed hash under a per-process random key, so the registry's keys hold no
        // row text and do not carry over between runs.
        var key = Convert.ToHexString(HMACSHA256.HashData(CopiesKey,
            System.Text.Encoding.UTF8.GetBytes(text.ToString())));

        lock (CopiesGate)
            if (Copies.TryGetValue(key, out var existing) && File.Exists(existing)) return existing;

        // make runs outside the lock, so two threads with the same rows can both make a copy; the
        // later one is recorded.
        var fresh = make();
        lock (CopiesGate) Copies[key] = fresh;
        return fresh;
    }

    /// <summary>Keys the copy registry by content, never by path, so one file name cannot hand back a copy taken of a different change.</summary>
    private static readonly object CopiesGate = new();
    private static readonly Dictionary<string, string> Copies = new(StringComparer.Ordinal);
    /// <summary>
    /// New on every start, so reuse works only within one process.
    /// </summary>
    private static readonly byte[] CopiesKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The first of <paramref name="stem"/>, <paramref name="stem"/>-2, -3, … that is free,
    /// with the extension put back. Never overwrites: a file already there is someone's, and
    /// two changes in one second must not be able to lose each other's copy.
    /// </summary>
    private static string Unique(string stem, string extension)
    {
        var candidate = stem + extension;
        // Exists and the later write are separate steps, so a file created in between is not
        // detected here.
        for (var n = 2; File.Exists(candidate); n++)
            candidate = stem + "-" + n.ToString(CultureInfo.InvariantCulture) + extension;
        return candidate;
    }

    /// <summary>
    /// What the cloud vault's backup file says: the original value of every row the change
    /// touched, sealed for this computer and account (an open-text value is sealed first),
    /// which database it came from and when it was written.
    /// </summary>
    private static string BackupJson(DatabaseService db, MigrationPlan plan, DateTime at)
    {
        var cells = new System.Text.Json.Nodes.JsonArray();
        foreach (var step in plan.Steps)
        {
            var value = step.From == SecretClass.Own
                ? step.Item.Raw!
                : CryptoService.ProtectForCurrentWindowsUser(step.Plain);
            cells.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["slot"] = step.Item.Slot,
                ["table"] = TableOf(step.Item.Slot),
                ["id"] = step.Item.RowId,
                ["uid"] = step.Item.Uid,
                ["was"] = step.From == SecretClass.Own ? "this_computer" : "open_text",
                ["value"] = value,
            });
        }
        return new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = BackupFormat,
            ["version"] = 1,
            ["database"] = db.DatabasePath,
            ["createdUtc"] = at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["note"] = "The values these cells held before they moved under the master password, each sealed for this computer and this account.",
            ["cells"] = cells,
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    // ===== support for the offered actions =====

    /// <summary>What went wrong, named in words that never expose an internal type.</summary>
    internal static string FailureOf(Exception ex) => ex switch
    {
        SecretMoveConflictException => "conflict",
        LocalMoveBackupException => "backup",
        LocalMoveCellChangedException => "changed",
        SecretMigrationException => "verify",
        _ when IsSerializationConflict(ex) => "conflict",
        _ => "database",
    };

    /// <summary>
    /// One line for a notice: the message of the program's own exceptions, the type name of
    /// any other, with the SQLSTATE when there is one.
    /// </summary>
    internal static string Explain(Exception ex)
    {
        // Only these types' messages are shown; any other exception gives just its type name.
        var name = ex is SecretMigrationException or LocalMoveCellChangedException
                   or LocalMoveVaultChangedException or InvalidOperationException
            ? ex.Message : ex.GetType().Name;
        return SqlStateOf(ex) is { } state ? name + " (SQLSTATE " + state + ")" : name;
    }
}
