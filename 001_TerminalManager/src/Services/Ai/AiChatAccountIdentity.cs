using Npgsql;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Names the store the current connections come from, so chats kept for one database or account
/// are never shown for another. The text is hashed into the chat-store key and never written out.
/// </summary>
public static class AiChatAccountIdentity
{
    public static string Current(AppSettings settings)
    {
        if (settings.IsBraromexCloudMode)
            return "cloud:" + (settings.BraromexCloudPortalUrl ?? "").Trim().TrimEnd('/').ToLowerInvariant()
                   + "|" + settings.BraromexCloudDatabaseId;
        if (settings.IsPostgreSqlMode)
        {
            // Host, port, database and user name it; the password and options do not.
            var builder = TryParse(settings.GetPostgreSqlConnectionString());
            if (builder != null)
                return "postgres:" + (builder.Host ?? "").Trim().ToLowerInvariant() + ":" + builder.Port
                       + "/" + builder.Database + "|" + builder.Username;
            return "postgres:";
        }
        return "sqlite:" + FullPath(settings.DatabasePath);
    }

    /// <summary>
    /// The identity PostgreSQL chats were kept under before: the connection string without its
    /// password.
    /// </summary>
    public static string LegacyPostgres(AppSettings settings)
    {
        var builder = TryParse(settings.GetPostgreSqlConnectionString());
        if (builder == null) return "postgres:";
        builder.Password = null;
        return "postgres:" + builder.ConnectionString;
    }

    private static NpgsqlConnectionStringBuilder? TryParse(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return null;
        try { return new NpgsqlConnectionStringBuilder(connectionString); }
        catch (ArgumentException) { return null; }
    }

    private static string FullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}
