using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace TerminalManager.Services
{
    /// <summary>
    /// One result row keyed by column name; names match case-insensitively, so "Id" and "id" are
    /// the same key.
    /// </summary>
    internal sealed class SqlRow : Dictionary<string, object?>
    {
        public SqlRow() : base(StringComparer.OrdinalIgnoreCase) { }

        /// <summary>
        /// True for a missing column as well as a NULL value, so callers cannot tell the two apart
        /// here.
        /// </summary>
        public bool IsNull(string name)
            => !TryGetValue(name, out var value) || value == null || value is DBNull;

        /// <summary>
        /// A stored NULL comes back as an empty string rather than null.
        /// </summary>
        public string GetString(string name)
            => Convert.ToString(this[name], CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Throws when the column is absent, and on overflow for values outside the Int32 range.
        /// </summary>
        public int GetInt32(string name)
            => Convert.ToInt32(this[name], CultureInfo.InvariantCulture);

        public long GetInt64(string name)
            => Convert.ToInt64(this[name], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SQLite executor: each call opens and disposes its own connection unless the calling thread
    /// is inside RunInTransaction.
    /// </summary>
    internal sealed class LocalSqlExecutor : ISqlExecutor
    {
        private readonly string _connectionString;
        // Pinned local transaction; Query/Scalar/Execute reuse it.
        private SqliteConnection? _txConn;
        private SqliteTransaction? _tx;
        /// <summary>
        /// Zero means no transaction is pinned; managed thread ids are positive.
        /// </summary>
        private int _txThreadId;
        private readonly object _txLock = new();
        public bool IsCloud => false;
        public SqlDialect Dialect => SqlDialect.SQLite;
        public string DisplayPath { get; }

        public LocalSqlExecutor(string dbPath)
        {
            // The path is made absolute before the guard sees it, so relative and absolute
            // spellings of one file are treated alike.
            var full = RealProfileGuard.Check(Path.GetFullPath(dbPath));
            DisplayPath = full;
            // SQLite creates the file but not missing folders, so the parent directory must exist
            // before the first open.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            _connectionString = new SqliteConnectionStringBuilder { DataSource = full }.ToString();
        }

        public void RunInTransaction(System.Action body)
        {
            // A nested call on the thread that owns the pinned transaction joins the outer one;
            // the outer call alone commits or rolls back.
            if (AmbientTx() != null) { body(); return; }
            // Serialises transactions across threads; a second thread waits here until the first
            // one's finally has cleared the pin.
            lock (_txLock)
            {
                using var conn = OpenConnection();
                using var tx = conn.BeginTransaction();
                _txConn = conn;
                _tx = tx;
                _txThreadId = Environment.CurrentManagedThreadId;
                try
                {
                    body();
                    tx.Commit();
                }
                catch
                {
                    // A rollback failure is swallowed so the original exception from body reaches
                    // the caller.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
                finally
                {
                    // Clearing the pin before the using blocks dispose the connection keeps later
                    // calls from reusing a dead connection.
                    _txConn = null;
                    _tx = null;
                    _txThreadId = 0;
                }
            }
        }

        // A SQLite transaction is one writer by construction, so
        // Serializable holds here no matter what IsolationLevel says.
        public void RunInSerializableTransaction(System.Action body)
        {
            // Same nesting rule as RunInTransaction: an inner call takes the outer transaction's
            // isolation level, whatever it was.
            if (AmbientTx() != null) { body(); return; }
            lock (_txLock)
            {
                using var conn = OpenConnection();
                using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
                _txConn = conn;
                _tx = tx;
                _txThreadId = Environment.CurrentManagedThreadId;
                try
                {
                    body();
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
                finally
                {
                    _txConn = null;
                    _tx = null;
                    _txThreadId = 0;
                }
            }
        }

        /// <summary>
        /// Another thread sees null even while a transaction is pinned, and so takes a fresh
        /// connection outside that transaction.
        /// </summary>
        private SqliteTransaction? AmbientTx()
            => _txConn != null && _txThreadId == Environment.CurrentManagedThreadId
                ? _tx : null;

        public List<SqlRow> Query(string sql, params SqlArg[] args)
        {
            var tx = AmbientTx();
            // Only a connection opened here is disposed in finally; the pinned one belongs to the
            // transaction.
            var conn = tx != null ? _txConn! : OpenConnection();
            try
            {
                using var cmd = CreateCommand(conn, sql, args);
                if (tx != null) cmd.Transaction = tx;
                using var reader = cmd.ExecuteReader();
                var rows = new List<SqlRow>();
                while (reader.Read())
                {
                    var row = new SqlRow();
                    for (var i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
                return rows;
            }
            finally { if (tx == null) conn.Dispose(); }
        }

        public object? Scalar(string sql, params SqlArg[] args)
        {
            var tx = AmbientTx();
            var conn = tx != null ? _txConn! : OpenConnection();
            try
            {
                using var cmd = CreateCommand(conn, sql, args);
                if (tx != null) cmd.Transaction = tx;
                var value = cmd.ExecuteScalar();
                // An empty result and a NULL value both return null.
                return value is DBNull ? null : value;
            }
            finally { if (tx == null) conn.Dispose(); }
        }

        public int Execute(string sql, params SqlArg[] args)
        {
            var tx = AmbientTx();
            var conn = tx != null ? _txConn! : OpenConnection();
            try
            {
                using var cmd = CreateCommand(conn, sql, args);
                if (tx != null) cmd.Transaction = tx;
                return cmd.ExecuteNonQuery();
            }
            finally { if (tx == null) conn.Dispose(); }
        }

        /// <summary>
        /// Consistent copy via SQLite's online-backup API — safe with WAL
        /// and concurrent writers, and the file is whole afterwards (no
        /// "-wal" sidecar needed). Used by the data backup.
        /// </summary>
        public void BackupTo(string destinationPath)
        {
            using var src = OpenConnection();
            // The full path keeps the destination independent of the process working directory.
            var dest = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(destinationPath) }.ToString();
            using var dst = new SqliteConnection(dest);
            dst.Open();
            src.BackupDatabase(dst);
            // TRUNCATE checkpoint before releasing the pooled handle so the
            // backup copy holds fewer WAL pages and any pool survivor has a
            // tiny WAL.
            using (var cmd = dst.CreateCommand())
            {
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                cmd.ExecuteNonQuery();
            }
            // Closing only returns the handle to the pool; ClearPool really releases the file so
            // it can be moved or read whole.
            dst.Close();
            SqliteConnection.ClearPool(dst);
        }

        /// <summary>
        /// Release pooled SQLite handles and checkpoint/truncate the WAL so
        /// the file is quiescent before a move/replace. Call before retargeting
        /// or swapping the DB file to minimize WAL-replay hangs.
        /// </summary>
        public void CheckpointAndReleasePool()
        {
            // Pooled handles are dropped first so idle connections cannot hold the WAL open during
            // the checkpoint.
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection(_connectionString));
            using (var flush = new Microsoft.Data.Sqlite.SqliteConnection(_connectionString))
            {
                flush.Open();
                using var cmd = flush.CreateCommand();
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                cmd.ExecuteNonQuery();
            }
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection(_connectionString));
        }

        /// <summary>
        /// Maintenance: force a truncating WAL checkpoint and VACUUM, with a
        /// busy timeout. Returns false when the last checkpoint reported
        /// busy; true otherwise, also when it reported nothing. Does not
        /// bypass a live writer's lock.
        /// </summary>
        public bool Compact()
        {
            // Only the last checkpoint's result survives, since each checkpoint step overwrites
            // this.
            bool walCommitted = true;
            // The pool is cleared so this connection does not inherit pooled state and idle
            // handles do not block VACUUM.
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection(_connectionString));
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(_connectionString);
            conn.Open();
            var steps = new[]
            {
                "PRAGMA busy_timeout=5000;",
                "PRAGMA wal_checkpoint(TRUNCATE);",
                "VACUUM;",
                // VACUUM writes through the WAL; a second truncating
                // checkpoint moves those frames back and empties it.
                "PRAGMA wal_checkpoint(TRUNCATE);",
            };
            foreach (var sql in steps)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                if (!sql.StartsWith("PRAGMA wal_checkpoint", StringComparison.Ordinal))
                {
                    cmd.ExecuteNonQuery();
                    continue;
                }

                // wal_checkpoint returns (busy, log, checkpointed); a nonzero
                // busy flag means the checkpoint could not finish.
                using var reader = cmd.ExecuteReader();
                // No row or a NULL busy column counts as success; only a nonzero busy value
                // reports failure.
                var committed = !reader.Read() || reader.IsDBNull(0) || reader.GetInt64(0) == 0L;
                walCommitted = committed;
            }
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection(_connectionString));
            return walCommitted;
        }

        private SqliteConnection OpenConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            // WAL lets the UI's polling reads proceed while a write is in
            // flight; busy_timeout makes writers wait instead of failing.
            using var pragma = conn.CreateCommand();
            // Run on every open because busy_timeout is per connection; journal_mode=WAL is stored
            // in the file once set.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
            return conn;
        }

        private static SqliteCommand CreateCommand(SqliteConnection conn, string sql, SqlArg[] args)
        {
            var command = conn.CreateCommand();
            command.CommandText = sql;
            foreach (var a in args)
                command.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value);
            return command;
        }
    }

    /// <summary>
    /// Executor for the read-only PAM viewer: every call refuses with
    /// PamReadOnlyException.
    /// </summary>
    internal sealed class PamRefusingSqlExecutor : ISqlExecutor
    {
        public PamRefusingSqlExecutor(string displayPath) => DisplayPath = displayPath;

        /// <summary>
        /// Reports as cloud, which the local executor never does.
        /// </summary>
        public bool IsCloud => true;
        public SqlDialect Dialect => SqlDialect.SQLite;
        public string DisplayPath { get; }

        public List<SqlRow> Query(string sql, params SqlArg[] args) => throw new PamReadOnlyException();
        public object? Scalar(string sql, params SqlArg[] args) => throw new PamReadOnlyException();
        public int Execute(string sql, params SqlArg[] args) => throw new PamReadOnlyException();
        public void RunInTransaction(System.Action body) => throw new PamReadOnlyException();
        public void RunInSerializableTransaction(System.Action body) => throw new PamReadOnlyException();
    }
}
