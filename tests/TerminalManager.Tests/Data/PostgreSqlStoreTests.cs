using System.Diagnostics;
using Npgsql;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Data;

[CollectionDefinition("PostgreSQL server", DisableParallelization = true)]
public class PostgreSqlServerCollection;

/// <summary>
/// The PostgreSQL store against the throw-away server tests/services/postgresql.sh starts
/// (TM_TEST_PG), each test on a database of its own, opened as the program opens it from the
/// settings: the server as primary with the local SQLite mirror behind it.
/// </summary>
[Collection("PostgreSQL server")]
public class PostgreSqlStoreTests
{
    private static string Server =>
        Environment.GetEnvironmentVariable("TM_TEST_PG")
        ?? throw new InvalidOperationException("TM_TEST_PG is not set: run the tests through tests/run.sh.");

    /// <summary>Creates an empty database on the test server and returns its connection string.</summary>
    private static string NewDatabase()
    {
        var name = "tm_" + Guid.NewGuid().ToString("N");
        // No pooling: the failover test restarts the server, which ends pooled connections.
        using (var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Pooling = false }.ConnectionString))
        {
            conn.Open();
            using var create = new NpgsqlCommand("CREATE DATABASE " + name, conn);
            create.ExecuteNonQuery();
        }
        return new NpgsqlConnectionStringBuilder(Server) { Database = name, Pooling = false }.ConnectionString;
    }

    private static AppSettings PostgreSqlSettings(string connectionString)
    {
        var settings = new AppSettings { DatabaseMode = AppSettings.PostgreSqlDatabaseMode };
        settings.PostgreSqlConnectionString = connectionString;
        return settings;
    }

    private static void RunServerCommand(string variable)
    {
        var command = Environment.GetEnvironmentVariable(variable)
            ?? throw new InvalidOperationException(variable + " is not set: run the tests through tests/run.sh.");
        using var process = Process.Start(new ProcessStartInfo("bash", ["-c", command]))!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void TwoClientsOfOneServerShareUsersAndSignInWithTheStoredHash()
    {
        var connection = NewDatabase();
        var first = new DatabaseService(PostgreSqlSettings(connection));
        Assert.True(first.IsCloud);
        Assert.False(first.IsBraromexCloud);
        Assert.StartsWith("postgresql://127.0.0.1:", first.DatabasePath);
        Assert.True(DatabaseService.PostgreSqlHoldsCatalogue(PostgreSqlSettings(connection)));

        var salt = AuthService.GenerateSalt();
        first.InsertUser(new AppUser
        {
            Username = "Grace",
            Salt = salt,
            PasswordHash = AuthService.HashPassword(salt, "grace-pw-4567"),
            Permissions = [new AccessPermission { Scope = "connections", Path = "*", CanView = true, CanEdit = true }],
        });

        // A second client (another computer) opens the same server and sees the user.
        var second = new DatabaseService(PostgreSqlSettings(connection));
        var grace = second.GetUserByUsername("grace");
        Assert.NotNull(grace);
        Assert.True(AuthService.ValidatePassword(grace!, "grace-pw-4567"));
        Assert.False(AuthService.ValidatePassword(grace!, "grace-pw-4568"));
        Assert.True(grace!.CanEditConnection("Any\\folder"));
        var admin = second.GetUserByUsername("admin")!;
        Assert.True(admin.MustChangePassword && AuthService.ValidatePassword(admin, "admin"));

        var credential = new Credential { Name = "svc", Username = "svc", Password = "svc-pw" };
        first.InsertCredential(credential);
        Assert.Equal("svc-pw", second.GetAllCredentials().Single(c => c.Id == credential.Id).Password);
    }

    [Fact]
    public void FirstRunOnAnEmptyServerCreatesTheCatalogueWithItsMasterPasswordAndASecondComputerOpensIt()
    {
        var settings = PostgreSqlSettings(NewDatabase());
        const string master = "Correct-Horse-Battery-42";
        try
        {
            string? recoveryKey = null;
            Assert.Null(FirstRunPostgreSqlSetup.Run(settings, master, master, key => recoveryKey = key));
            Assert.False(string.IsNullOrEmpty(recoveryKey));
            Assert.True(DatabaseService.PostgreSqlHoldsCatalogue(settings));
            Assert.True(VaultService.IsEnabledFor(DatabaseService.OpenForSetupDecision(settings)));

            // Another computer: the server holds the vault, so the same password opens it and no
            // new vault (or recovery key) is made.
            VaultService.Lock();
            recoveryKey = null;
            Assert.Null(FirstRunPostgreSqlSetup.Run(settings, master, "", key => recoveryKey = key));
            Assert.Null(recoveryKey);
            Assert.True(VaultService.IsUnlocked);
        }
        finally
        {
            VaultService.Lock();
        }
    }

    [Fact]
    public void AnEmptyServerIsNoCatalogueAndAMissingConnectionStringIsRefused()
    {
        Assert.False(DatabaseService.PostgreSqlHoldsCatalogue(PostgreSqlSettings(NewDatabase())));
        var refused = Assert.Throws<InvalidOperationException>(() =>
            new DatabaseService(new AppSettings { DatabaseMode = AppSettings.PostgreSqlDatabaseMode }));
        Assert.Contains("connection string is required", refused.Message);
    }

    [Fact]
    public void TheSchemaMigrationRunsOnOneConnectionThatHoldsTheCrossClientLock()
    {
        var connection = NewDatabase();
        var executor = new PostgreSqlExecutor(connection);
        const string heldHere = "SELECT count(*) FROM pg_locks WHERE locktype = 'advisory' AND pid = pg_backend_pid() AND granted";

        using var other = new NpgsqlConnection(connection);
        other.Open();
        bool OtherClientGetsTheLock()
        {
            using var probe = new NpgsqlCommand($"SELECT pg_try_advisory_lock({SchemaMigrationLock.LockKey})", other);
            var got = (bool)probe.ExecuteScalar()!;
            if (got)
            {
                using var release = new NpgsqlCommand($"SELECT pg_advisory_unlock({SchemaMigrationLock.LockKey})", other);
                release.ExecuteScalar();
            }
            return got;
        }

        Assert.Equal(0L, Convert.ToInt64(executor.Scalar(heldHere)));
        using (executor.SchemaMigration())
        {
            // Every statement of the migrating thread runs on the connection holding the lock.
            Assert.Equal(1L, Convert.ToInt64(executor.Scalar(heldHere)));
            Assert.False(OtherClientGetsTheLock());
            // A nested request does not end the migration when it is disposed.
            executor.SchemaMigration().Dispose();
            Assert.False(OtherClientGetsTheLock());
        }
        Assert.True(OtherClientGetsTheLock());
        Assert.Equal(0L, Convert.ToInt64(executor.Scalar(heldHere)));
    }

    [Fact]
    public void WhenTheServerStopsReadsComeFromTheMirrorAndUserChangesAreRefused()
    {
        var db = new DatabaseService(PostgreSqlSettings(NewDatabase()));
        var client = new Client { Name = "web1", Host = "192.0.2.10", Port = 22, Username = "deploy" };
        db.Insert(client);
        // Opening brings the engine online and fills the mirror; the write is pulled after it.
        var mirrorFilled = SpinWait.SpinUntil(() =>
        {
            Thread.Sleep(200);
            try { return db.PgMirrorSql(false)?.Query("SELECT id FROM clients WHERE name = 'web1'").Count == 1; }
            catch { return false; }
        }, TimeSpan.FromSeconds(30));
        Assert.True(mirrorFilled, "the mirror was not filled from the server");

        RunServerCommand("TM_TEST_PG_STOP");
        try
        {
            // The read fails over to the mirror and the engine notes the server as gone.
            var rows = db.GetAll();
            Assert.Contains(rows, c => c.Name == "web1" && c.Host == "192.0.2.10");
            Assert.True(db.Sync!.IsOffline);

            var salt = AuthService.GenerateSalt();
            var refused = Assert.Throws<InvalidOperationException>(() => db.InsertUser(
                new AppUser { Username = "late", Salt = salt, PasswordHash = AuthService.HashPassword(salt, "late-pw-1234") }));
            Assert.Contains("reachable", refused.Message);
        }
        finally
        {
            RunServerCommand("TM_TEST_PG_START");
        }
    }

    [Fact]
    public async Task AnotherComputerSeesWhoOpenedAConnectionLast()
    {
        var connection = NewDatabase();
        var db = new DatabaseService(PostgreSqlSettings(connection));
        var client = new Client { Name = "db1", Host = "192.0.2.20", Port = 22, Username = "ops" };
        db.Insert(client);
        AuthService.Login(new AppUser { Username = "grace" });
        try
        {
            var use = await db.MarkConnectedAsync(client.Id);
            Assert.Equal("grace", use?.By);
        }
        finally
        {
            AuthService.Logout();
        }

        // The shared server's row names the account; a second client reads it back with the time.
        var row = new DatabaseService(PostgreSqlSettings(connection)).GetAll().Single(c => c.Id == client.Id);
        Assert.NotNull(row.LastConnectedAt);
        Assert.Equal("grace", row.LastConnectedBy);
    }
}
