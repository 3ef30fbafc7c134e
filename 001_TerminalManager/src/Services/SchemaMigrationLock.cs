namespace TerminalManager.Services
{
    /// <summary>
    /// Keeps two clients from migrating one PostgreSQL schema at the same time. The migrating
    /// thread holds a session-level advisory lock on one dedicated connection and runs every
    /// statement of the migration on that connection, so the lock lives exactly as long as the
    /// migration does.
    /// </summary>
    internal static class SchemaMigrationLock
    {
        /// <summary>
        /// Advisory lock key shared by every client of the program; advisory locks are scoped to
        /// the database, so clients of other databases on the same server do not wait.
        /// </summary>
        internal const long LockKey = 0x544D_5343_4845_4D41; // "TMSCHEMA"

        internal static string AcquireSql => "SELECT pg_advisory_lock(" + LockKey + ")";

        internal static string ReleaseSql => "SELECT pg_advisory_unlock(" + LockKey + ")";

        /// <summary>
        /// One open connection holding the lock. Built on the migrating thread; waits while another
        /// client holds the lock (up to the command timeout of the connection).
        /// </summary>
        internal sealed class Wire<TConn> : IDisposable where TConn : class, IDisposable
        {
            private readonly Action<TConn, string> _execute;
            private TConn? _conn;

            public Wire(Func<TConn> open, Action<TConn, string> execute)
            {
                _execute = execute;
                var conn = open();
                try
                {
                    execute(conn, AcquireSql);
                }
                catch
                {
                    conn.Dispose();
                    throw;
                }
                _conn = conn;
            }

            /// <summary>Runs one statement of the migration on the connection that holds the lock.</summary>
            public T Statement<T>(string sql, Func<TConn, string, T> run, string displayPath)
            {
                var conn = _conn ?? throw new ObjectDisposedException(nameof(SchemaMigrationLock),
                    "The schema migration of " + displayPath + " has already ended.");
                try
                {
                    return run(conn, sql);
                }
                catch (Exception ex)
                {
                    AppLog.Write("sql", "Schema migration statement failed on " + displayPath + ": " + ex.Message);
                    throw;
                }
            }

            /// <summary>Releases the lock and closes the connection; closing alone would release it too.</summary>
            public void Dispose()
            {
                var conn = _conn;
                _conn = null;
                if (conn == null) return;
                try { _execute(conn, ReleaseSql); }
                catch (Exception ex) { AppLog.Write("sql", "Schema migration lock release failed: " + ex.Message); }
                finally { conn.Dispose(); }
            }
        }
    }
}
