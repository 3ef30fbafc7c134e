using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.KeePass;
using TerminalManager.Tests.Vault;
using TerminalManager.ViewModels;

namespace TerminalManager.Tests.Import;

/// <summary>Imports and a restored backup written into a store through the main view model.</summary>

[Collection(VaultCollection.Name)]
public sealed class ImportIntoStoreTests : IDisposable
{
    private const string Master = "import master pw 1";
    private readonly string _dir;

    public ImportIntoStoreTests()
    {
        _dir = Path.Combine(TestProfile.Root(), "import-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_dir);
    }

    public void Dispose() => VaultService.Lock();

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

    /// <summary>Writes an import the way the import window hands it to the main view model.</summary>
    private static void Write(DatabaseService db, ImportService.ImportResult import)
    {
        var vm = new MainViewModel(db.GetAllUsers().First(u => u.IsAdmin));
        vm.InitializeAsync(db).GetAwaiter().GetResult();
        vm.ImportData(import);
    }

    [Fact]
    public void KeePass4EntriesBecomeConnectionsAndCredentials()
    {
        var db = NewStore();
        var import = ImportService.ImportKeePass(Env("TM_TEST_KDBX"), Env("TM_TEST_KDBX_PASSWORD"), null, KeePassBareHostRule.Ssh);
        Write(db, import);

        var clients = db.GetAll();
        var one = Assert.Single(clients, c => c.Name == "Server One");
        Assert.Equal(("ssh", "host1.test", 2222), (one.Type, one.Host, one.Port));
        var desk = Assert.Single(clients, c => c.Name == "Desk");
        Assert.Equal(("rdp", "Servers"), (desk.Type, desk.Group));
        var credential = Assert.Single(db.GetAllCredentials(), c => c.Id == desk.CredentialId);
        Assert.Equal(("bob", "desk-pass"), (credential.Username, credential.Password));
    }

    [Fact]
    public void ExportToCsvAndASealedBackupRestoredIntoAnEmptyStore()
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
        Assert.ThrowsAny<InvalidOperationException>(() => DataBackupService.Import(backup, "wrong"));

        var restored = DataBackupService.Import(backup, "backup pw 123");
        VaultService.Lock();
        var target = NewStore();
        Write(target, restored);
        Assert.Equal("web1.test", Assert.Single(target.GetAll()).Host);
        Assert.Equal("p1", Assert.Single(target.GetAllCredentials()).Password);
    }

}
