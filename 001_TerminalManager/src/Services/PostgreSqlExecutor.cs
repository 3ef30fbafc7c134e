/*
 * Runs SQL against a PostgreSQL server and shapes results into SqlRow lists. Each call picks one
 * of three paths: the pinned transaction when the current thread opened one through
 * RunInTransaction or RunInSerializableTransaction, the schema-migration wire when this thread
 * holds one from SchemaMigration, or otherwise a fresh connection that is disposed afterwards. The
 * connection string is given TLS settings at construction, and named parameters are rewritten into
 * the '@name' form before binding. Transactions on different threads are serialized by one lock,
 * and a thread's pinned state is cleared before its connection is disposed.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Npgsql;

namespace TerminalManager.Services
{
    internal sealed class PostgreSqlExecutor : ISqlExecutor
    {
        private readonly string _connectionString;
        // Pinned transaction; Query/Scalar/Execute reuse the transaction's own
        // connection instead of opening a second one.
        private NpgsqlConnection? _txConn;
        private NpgsqlTransaction? _tx;
        /// <summary>
        /// Zero means no transaction is pinned; otherwise it holds the id of the thread allowed to
        /// reuse _txConn and _tx.
        /// </summary>
        private int _txThreadId;
        private readonly object _txLock = new();
        // Schema migration in progress, bound to the thread that opened it
        // through SchemaMigration().
        private int _migrationThreadId;
        private SchemaMigrationLock.Wire<NpgsqlConnection>? _migration;

        public bool IsCloud => true;
        public SqlDialect Dialect => SqlDialect.PostgreSql;
        public string DisplayPath { get; }
        public string Username { get; }

        public PostgreSqlExecutor(string connectionString)
        {
            // A null string becomes empty and is rejected below.
            _connectionString = (connectionString ?? "").Trim();
            if (string.IsNullOrWhiteSpace(_connectionString))
                throw new InvalidOperationException("PostgreSQL connection string is required.");
            // Hardening runs first, so every connection this executor opens, and the values read
            // below, come from the amended string.
            _connectionString = HardenConnectionString(_connectionString);
            var builder = new NpgsqlConnectionStringBuilder(_connectionString);
            var host = string.IsNullOrWhiteSpace(builder.Host) ? "postgresql" : builder.Host!;
            if (builder.Port != 0 && builder.Port != 5432)
                host += ":" + builder.Port.ToString(CultureInfo.InvariantCulture);
            DisplayPath = "postgresql://" + host + "/" + builder.Database;
            Username = builder.Username ?? "";
        }

        /// <summary>
        /// Without an explicit TLS choice, a connection to a non-loopback
        /// host is upgraded to full certificate verification, or to a
        /// required encrypted connection when the string already trusts
        /// the server certificate.
        /// </summary>
        internal static string HardenConnectionString(string connectionString)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            // A string that names any SSL Mode, even Disable, is returned unchanged; a loopback or
            // empty host is also left alone. A remote host with no mode gets VerifyFull, or
            // Require when Trust Server Certificate is true.
            if (HasExplicitTlsChoice(connectionString) || IsLoopbackHost(builder.Host))
                return connectionString;
            builder.SslMode = TrustsSelfSignedCertificate(connectionString)
                ? SslMode.Require
                : SslMode.VerifyFull;
            return builder.ConnectionString;
        }

        private static bool HasExplicitTlsChoice(string connectionString)
        {
            // The raw keys are read through the generic builder so an SSL Mode that is written out
            // counts even when it equals Npgsql's default; key lookup is case-insensitive.
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            return builder.ContainsKey("SSL Mode") || builder.ContainsKey("SslMode");
        }

        private static bool TrustsSelfSignedCertificate(string connectionString)
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (var key in new[] { "Trust Server Certificate", "TrustServerCertificate" })
            {
                // bool.TryParse accepts only "true" or "false" in any casing, so another value
                // such as "yes" does not count as trusting the certificate.
                if (builder.ContainsKey(key) && bool.TryParse(builder[key]?.ToString()?.Trim(), out var trust) && trust)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A Host list or a Unix socket directory is local only if every
        /// entry is — one remote address is enough to need TLS.
        /// </summary>
        internal static bool IsLoopbackHost(string? hostList)
        {
            // An empty host list counts as local, so HardenConnectionString leaves the string
            // unchanged.
            if (string.IsNullOrWhiteSpace(hostList)) return true;
            foreach (var raw in hostList.Split(','))
            {
                var host = raw.Trim();
                // A bracketed entry such as "[::1]:5432" is cut to "::1" before parsing.
                if (host.StartsWith('['))
                {
                    var end = host.IndexOf(']');
                    if (end > 0) host = host.Substring(1, end - 1);
                }
                else
                {
                    var colon = host.IndexOf(':');
                    // Only a single colon is read as a port separator: "localhost:5433" becomes
                    // "localhost", while a bare "::1" keeps every colon and parses as an IPv6
                    // loopback.
                    if (colon >= 0 && host.IndexOf(':', colon + 1) < 0)
                        host = host.Substring(0, colon);
                }
                // A leading slash marks a Unix socket directory, which is treated as local.
                var local = host.StartsWith('/')
                    || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
                if (!local) return false;
            }
            return true;
        }

        public void RunInTransaction(System.Action body)
        {
            // A nested call on the thread that owns the transaction runs inside it, and commit or
            // rollback is left to the outer call.
            if (AmbientTx() != null) { body(); return; }
            // The lock keeps other threads from starting a second pinned transaction; they wait
            // here, while their plain Query, Scalar and Execute calls do not match the thread id
            // and open their own connections outside the transaction.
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
                    // A failing rollback is swallowed so the exception from body is the one that
                    // reaches the caller.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
                finally
                {
                    // The fields are cleared before the using declarations dispose the transaction
                    // and connection, so no later call can reach disposed objects.
                    _txConn = null;
                    _tx = null;
                    _txThreadId = 0;
                }
            }
        }

        // SERIALIZABLE: of two conflicting concurrent transactions one
        // fails with SqlState 40001 instead of both committing.
        public void RunInSerializableTransaction(System.Action body)
        {
            if (AmbientTx() != null) { body(); return; }
            lock (_txLock)
            {
                using var conn = OpenConnection();
                // PostgreSQL's SERIALIZABLE level is requested only for the outermost call; a
                // nested call keeps the level of the transaction it joins.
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

        private NpgsqlTransaction? AmbientTx()
            => _txConn != null && _txThreadId == Environment.CurrentManagedThreadId
                ? _tx : null;

        internal IDisposable SchemaMigration()
        {
            // When a migration is already active, whether on this thread or another, an inert
            // scope is returned whose Dispose does nothing, so only the scope that started the
            // migration ends it.
            if (_migrationThreadId != 0)
                return new MigrationScope(null);
            // The wire is handed this executor's OpenConnection and a delegate that runs raw text
            // without parameters.
            _migration = new SchemaMigrationLock.Wire<NpgsqlConnection>(
                OpenConnection,
                (conn, text) =>
                {
                    using var command = new NpgsqlCommand(text, conn);
                    command.ExecuteNonQuery();
                });
            _migrationThreadId = Environment.CurrentManagedThreadId;
            return new MigrationScope(this);
        }

        private void EndMigration()
        {
            // The fields are reset before the wire is disposed, so the executor leaves migration
            // mode even if Dispose throws.
            var wire = _migration;
            _migration = null;
            _migrationThreadId = 0;
            wire?.Dispose();
        }

        private SchemaMigrationLock.Wire<NpgsqlConnection>? Migration()
            => _migrationThreadId != 0 && _migrationThreadId == Environment.CurrentManagedThreadId
                ? _migration
                : null;

        private T Migration<T>(
            SchemaMigrationLock.Wire<NpgsqlConnection> migration,
            string sql,
            SqlArg[] args,
            Func<NpgsqlCommand, T> run)
            => migration.Statement(
                sql,
                (conn, text) =>
                {
                    // The command is built on whatever connection and text the wire passes in,
                    // with this call's arguments bound to it.
                    using var command = CreateCommand(conn, text, args);
                    return run(command);
                },
                DisplayPath);

        private static List<SqlRow> ReadRows(NpgsqlCommand cmd)
        {
            using var reader = cmd.ExecuteReader();
            return RowsOf(reader);
        }

        private static List<SqlRow> RowsOf(NpgsqlDataReader reader)
        {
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

        private static object? ScalarOf(NpgsqlCommand cmd)
        {
            var value = cmd.ExecuteScalar();
            return value is DBNull ? null : value;
        }

        private static List<SqlRow> MigrationRows(NpgsqlCommand cmd)
        {
            using var reader = cmd.ExecuteReader();
            // Result sets without columns, such as those from statements ahead of a SELECT in the
            // same text, are skipped; the first set with columns is returned, or an empty list
            // when none has any.
            do
            {
                if (reader.FieldCount > 0) return RowsOf(reader);
            } while (reader.NextResult());
            return new List<SqlRow>();
        }

        private static object? MigrationScalar(NpgsqlCommand cmd)
        {
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    return reader.Read() && !reader.IsDBNull(0) ? reader.GetValue(0) : null;
            } while (reader.NextResult());
            return null;
        }

        public List<SqlRow> Query(string sql, params SqlArg[] args)
        {
            var tx = AmbientTx();
            // A pinned transaction on this thread takes precedence; the migration wire is used
            // only when there is none.
            if (tx == null && Migration() is { } migration)
                return Migration(migration, sql, args, MigrationRows);
            // Only a connection opened here is disposed in the finally below; the pinned
            // connection stays open for its transaction.
            var conn = tx != null ? _txConn! : OpenConnection();
            try
            {
                using var cmd = CreateCommand(conn, sql, args);
                if (tx != null) cmd.Transaction = tx;
                return ReadRows(cmd);
            }
            finally { if (tx == null) conn.Dispose(); }
        }

        public object? Scalar(string sql, params SqlArg[] args)
        {
            var tx = AmbientTx();
            if (tx == null && Migration() is { } migration)
                return Migration(migration, sql, args, MigrationScalar);
            var conn = tx != null ? _txConn! : OpenConnection();
            try
            {
                using var cmd = CreateCommand(conn, sql, args);
                if (tx != null) cmd.Transaction = tx;
                return ScalarOf(cmd);
            }
            finally { if (tx == null) conn.Dispose(); }
        }

        public int Execute(string sql, params SqlArg[] args)
        {
            var tx = AmbientTx();
            if (tx == null && Migration() is { } migration)
                return Migration(migration, sql, args, cmd => cmd.ExecuteNonQuery());
            var conn = tx != null ? _txConn! : OpenConnection();
            try
            {
                using var cmd = CreateCommand(conn, sql, args);
                if (tx != null) cmd.Transaction = tx;
                return cmd.ExecuteNonQuery();
            }
            finally { if (tx == null) conn.Dispose(); }
        }

        private NpgsqlConnection OpenConnection()
        {
            var conn = new NpgsqlConnection(_connectionString);
            try
            {
                conn.Open();
            }
            catch (Exception ex) when (IsTlsTrustFailure(ex))
            {
                conn.Dispose();
                throw TlsTrustFailure(ex, DisplayPath);
            }
            return conn;
        }

        internal static bool IsTlsTrustFailure(Exception ex)
        {
            // The whole InnerException chain is searched, since the authentication error may sit
            // below Npgsql's own exception.
            for (var current = (Exception?)ex; current != null; current = current.InnerException)
                if (current is AuthenticationException) return true;
            return false;
        }

        internal static InvalidOperationException TlsTrustFailure(Exception ex, string target)
        {
            AppLog.Write("sql", "PostgreSQL TLS verification failed for " + target + ": " + ex.Message);
            return new InvalidOperationException(
                "This PostgreSQL server's TLS certificate could not be verified. " +
                "If the server uses a self-signed certificate, choose \"Required, allow a self-signed certificate\" under Encryption.",
                ex);
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection conn, string sql, SqlArg[] args)
        {
            var command = conn.CreateCommand();
            // SQL text and parameter names are rewritten by the same rule so they match: an
            // argument "$id" turns "WHERE id = $id" into "WHERE id = @id" with a parameter named
            // "id".
            command.CommandText = RewriteParameterNames(sql, args);
            foreach (var arg in args)
            {
                var name = ToNpgsqlParameterName(arg.Name);
                command.Parameters.AddWithValue(name, arg.Value ?? DBNull.Value);
            }
            return command;
        }

        private static string RewriteParameterNames(string sql, SqlArg[] args)
        {
            foreach (var arg in args)
            {
                // The lookahead stops "$id" from matching the front of a longer name such as
                // "$idx".
                var pattern = Regex.Escape(arg.Name) + "(?![A-Za-z0-9_])";
                sql = Regex.Replace(sql, pattern, "@" + ToNpgsqlParameterName(arg.Name));
            }
            return sql;
        }

        private static string ToNpgsqlParameterName(string name)
        {
            // Every leading prefix character is removed, so "$$x" becomes "x", and a name made
            // only of prefix characters is rejected.
            var trimmed = name.TrimStart('$', '@', ':');
            if (string.IsNullOrWhiteSpace(trimmed))
                throw new ArgumentException("SQL parameter name cannot be empty.", nameof(name));
            return trimmed;
        }

        private sealed class MigrationScope : IDisposable
        {
            /// <summary>
            /// A null owner makes Dispose a no-op, which is how nested SchemaMigration calls avoid
            /// ending the outer migration.
            /// </summary>
            private PostgreSqlExecutor? owner;

            public MigrationScope(PostgreSqlExecutor? owner) => this.owner = owner;

            public void Dispose() => owner?.EndMigration();
        }
    }

}
