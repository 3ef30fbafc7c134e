using Npgsql;
using TerminalManager.Services;
using TerminalManager.Tests.Sessions;
using TerminalManager.Views;

namespace TerminalManager.Tests.Settings;

/// <summary>
/// A PostgreSQL connection handed on as a connection file and taken in again: the text the
/// settings window's export writes and its import reads.
/// </summary>
public class ConnectionFileTests
{
    [Fact]
    public void ASealedFileBringsBackAConnectionThatWorks()
    {
        var pg = new NpgsqlConnectionStringBuilder(TestServers.Env("TM_TEST_PG"));
        var form = new PostgreSqlConnectionForm
        {
            Host = pg.Host!,
            Port = pg.Port.ToString(),
            Database = pg.Database!,
            Username = pg.Username!,
            Password = pg.Password!,
            Encryption = PostgreSqlEncryption.Off,
        };

        string file = ConnectionFileFlow.ToFileText(form, "file-pw");
        Assert.True(DatabaseConfigFile.NeedsPassphrase(file));
        Assert.DoesNotContain(pg.Password!, file);
        Assert.Throws<ConnectionFileException>(() => ConnectionFileFlow.FromFileText(file, "other-pw"));

        var taken = ConnectionFileFlow.FromFileText(file, "file-pw");
        using var connection = new NpgsqlConnection(taken.Build());
        connection.Open();
        using var query = new NpgsqlCommand("select current_user", connection);
        Assert.Equal(pg.Username, query.ExecuteScalar());
    }
}
