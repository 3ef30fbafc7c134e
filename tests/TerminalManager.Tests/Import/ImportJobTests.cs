using Npgsql;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.KeePass;
using TerminalManager.Tests.Vault;

namespace TerminalManager.Tests.Import;

/// <summary>
/// Runs in the vault collection because the vault's lock state is process-wide.
/// </summary>
[Collection(VaultCollection.Name)]
public sealed class ImportJobTests : IDisposable
{
    private const string Master = "import master pw 1";
    private readonly string _dir;

    public ImportJobTests()
    {
        // The first 8 hex digits of a GUID keep each test's folder apart under the test profile.
        _dir = Path.Combine(TestProfile.Root(), "import-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// Locks the vault that NewStore unlocked, so the next test starts locked.
    /// </summary>
    public void Dispose() => VaultService.Lock();

    /// <summary>
    /// An empty value is treated like an unset one.
    /// </summary>
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
            : throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh.");

    /// <summary>A local store with a master password, unlocked.</summary>
    private DatabaseService NewStore()
    {
        var db = new DatabaseService(TestProfile.NewDbPath("import"));
        VaultService.Enable(Master, db);
        return db;
    }

    [Fact]
    public void KeePass4EntriesBecomeConnectionsWithTheirCredentials()
    {
        var import = ImportService.ImportKeePass(Env("TM_TEST_KDBX"), Env("TM_TEST_KDBX_PASSWORD"), null, KeePassBareHostRule.Ssh);

        var one = Assert.Single(import.Clients, c => c.Client.Name == "Server One").Client;
        Assert.Equal(("ssh", "host1.test", 2222), (one.Type, one.Host, one.Port));
        var desk = Assert.Single(import.Clients, c => c.Client.Name == "Desk");
        Assert.Equal(("rdp", "Servers"), (desk.Client.Type, desk.Client.Group));
        var credential = Assert.Single(import.Credentials, c => c.Key == desk.CredentialKey).Credential;
        Assert.Equal(("bob", "desk-pass"), (credential.Username, credential.Password));
    }

    [Fact]
    public void BitwardenAndKeePassCsvExportsAreRead()
    {
        var json = Path.Combine(_dir, "bw.json");
        File.WriteAllText(json, """
            {"encrypted":false,"folders":[{"id":"f1","name":"Lab"}],"items":[
             {"type":1,"name":"box","folderId":"f1","login":{"username":"root","password":"pw","uris":[{"uri":"ssh://box.test"}]}},
             {"type":3,"name":"a card"}]}
            """);
        var bw = ImportService.ImportBitwarden(json, null, KeePassBareHostRule.CredentialOnly);
        // The login item becomes one client and one credential; the item with no login counts as a
        // skipped row.
        Assert.Equal((1, 1, 1), (bw.ClientCount, bw.CredentialCount, bw.SkippedRows));
        Assert.Equal(("box.test", "Lab"), (bw.Clients[0].Client.Host, bw.Clients[0].Client.Group));

        var csv = Path.Combine(_dir, "kp.csv");
        File.WriteAllText(csv, "\"Group\",\"Title\",\"Username\",\"Password\",\"URL\",\"Notes\"\n\"Root/Ops\",\"db\",\"dba\",\"x\",\"10.0.0.9\",\"\"\n");
        Assert.Equal(KeePassFormat.CsvXc, KeePassImport.Detect(csv));
        var rdp = ImportService.ImportKeePass(csv, null, null, KeePassBareHostRule.Rdp);
        // With the Rdp rule a host given with no scheme becomes an RDP connection on port 3389,
        // and "Root/Ops" reads as group "Ops".
        Assert.Equal(("rdp", "10.0.0.9", 3389, "Ops"), (rdp.Clients[0].Client.Type, rdp.Clients[0].Client.Host, rdp.Clients[0].Client.Port, rdp.Clients[0].Client.Group));
    }

    [Fact]
    public void RoyalTsRemoteDesktopConnectionsImportAsRdp()
    {
        var json = Path.Combine(_dir, "royal.json");
        File.WriteAllText(json, """
            {"Objects":[
             {"ObjectType":"RoyalFolder","Name":"Office"},
             {"ObjectType":"RoyalRDSConnection","Name":"desk","URI":"desk.test","Port":3390,"CredentialUsername":"ann","Path":"Office/Desks"},
             {"ObjectType":"RoyalSSHConnection","Name":"box","URI":"box.test","Path":"Office"}]}
            """);
        var royal = ImportService.ImportFile(json);
        // The folder object is neither a client nor a skipped row: two connections, nothing
        // skipped.
        Assert.Equal((2, 0), (royal.ClientCount, royal.SkippedRows));
        var desk = Assert.Single(royal.Clients, c => c.Client.Name == "desk").Client;
        // The path's forward slashes become backslashes in the group.
        Assert.Equal(("rdp", "desk.test", 3390, "ann", @"Office\Desks"), (desk.Type, desk.Host, desk.Port, desk.Username, desk.Group));
    }

    [Fact]
    public void ExportToCsvAndASealedBackupReadBack()
    {
        var source = NewStore();
        source.InsertCredential(new Credential { Name = "cred", Username = "u", Password = "p1" });
        source.Insert(new Client { Name = "web1", Type = "ssh", Host = "web1.test", Port = 22, Group = "Prod" });

        var csv = Path.Combine(_dir, "out.csv");
        ExportService.ExportCsv(source.GetAll(), csv);
        Assert.Contains("web1.test", File.ReadAllText(csv));

        var backup = Path.Combine(_dir, "out.bcmbackup");
        DataBackupService.Export(source, backup, "backup pw 123");
        Assert.True(DataBackupService.IsEncrypted(backup));
        // A wrong backup password surfaces as InvalidOperationException, not as a raw
        // cryptographic exception.
        Assert.ThrowsAny<InvalidOperationException>(() => DataBackupService.Import(backup, "wrong"));

        var restored = DataBackupService.Import(backup, "backup pw 123");
        // A new store holds sample connections beside the ones written here.
        Assert.Equal("web1.test", Assert.Single(restored.Clients, c => c.Client.Name == "web1").Client.Host);
        Assert.Equal("p1", Assert.Single(restored.Credentials, c => c.Credential.Name == "cred").Credential.Password);
    }

    [Fact]
    public void SnapshotRoundTripPutsTheStoreBack()
    {
        var db = NewStore();
        db.Insert(new Client { Name = "kept", Type = "ssh", Host = "kept.test", Port = 22 });
        var snapshot = Path.Combine(_dir, "s" + DatabaseSnapshotBackupService.Extension);
        DatabaseSnapshotBackupService.Export(db, snapshot, Master);

        db.Insert(new Client { Name = "later", Type = "ssh", Host = "later.test", Port = 22 });
        // Import returns the path of a safety copy it writes before replacing the store's
        // contents.
        var safety = DatabaseSnapshotBackupService.Import(db, snapshot, Master);

        var names = db.GetAll().Select(c => c.Name).ToList();
        Assert.Contains("kept", names);
        Assert.DoesNotContain("later", names);
        Assert.True(File.Exists(safety));
    }

    [Fact]
    public void ALocalStoreMovesToPostgreSql()
    {
        var source = NewStore();
        source.Insert(new Client { Name = "moved", Type = "ssh", Host = "moved.test", Port = 22 });
        var admin = source.GetAllUsers().First(u => u.IsAdmin);

        // Lower-case hex after the prefix lets the name go unquoted into CREATE DATABASE.
        var name = "vault_move_" + Guid.NewGuid().ToString("N")[..8];
        using (var pg = new NpgsqlConnection(Env("TM_TEST_PG")))
        {
            pg.Open();
            using var cmd = new NpgsqlCommand($"CREATE DATABASE {name}", pg);
            cmd.ExecuteNonQuery();
        }
        var target = new AppSettings
        {
            DatabaseMode = AppSettings.PostgreSqlDatabaseMode,
            PostgreSqlConnectionString = new NpgsqlConnectionStringBuilder(Env("TM_TEST_PG")) { Database = name }.ConnectionString,
        };
        // The predicate answers true to whatever it is asked.
        var result = DatabaseMigrationTarget.Run(source, target, _ => true, admin);
        // The count is the whole source store, sample connections included, not only the one
        // inserted here.
        Assert.Equal(source.GetAll().Count, result!.Clients);
        Assert.Contains("moved", new DatabaseService(target).GetAll().Select(c => c.Name));
    }
}
