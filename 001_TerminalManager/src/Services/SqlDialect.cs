namespace TerminalManager.Services
{
    /// <summary>The SQL dialect a statement must be written in.</summary>
    internal enum SqlDialect
    {
        SQLite,
        PostgreSql,
    }
}
