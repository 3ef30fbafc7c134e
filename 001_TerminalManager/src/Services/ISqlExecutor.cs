namespace TerminalManager.Services
{
    /// <summary>
    /// Runs SQL against one store (the local SQLite file, a PostgreSQL server, or the failover pair
    /// of both). Parameters are named in the SQL text ("$id") and passed as SqlArg values.
    /// </summary>
    internal interface ISqlExecutor
    {
        /// <summary>True when the store is not the local file (a server, or a store that stands in for one).</summary>
        bool IsCloud { get; }

        /// <summary>The SQL dialect the next statement on this thread will be written for.</summary>
        SqlDialect Dialect { get; }

        /// <summary>The file path or server address shown to the user and used in log lines.</summary>
        string? DisplayPath { get; }

        List<SqlRow> Query(string sql, params SqlArg[] args);

        /// <summary>First column of the first row, or null when there is no row or the value is NULL.</summary>
        object? Scalar(string sql, params SqlArg[] args);

        /// <summary>Number of rows the statement changed.</summary>
        int Execute(string sql, params SqlArg[] args);

        /// <summary>
        /// Runs the body in one transaction: every statement of this thread inside it joins the
        /// transaction; it commits when the body returns and rolls back when it throws.
        /// </summary>
        void RunInTransaction(System.Action body);

        /// <summary>Like RunInTransaction, at the serializable isolation level.</summary>
        void RunInSerializableTransaction(System.Action body);
    }
}
