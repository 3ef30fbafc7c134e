using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Data;

/// <summary>The local SQLite store, opened as the program opens it: new DatabaseService(settings).</summary>
public class LocalStoreTests
{
    [Fact]
    public void ANewStoreSignsInTheDefaultAdminWithItsStoredHashAndForcesANewPassword()
    {
        var db = new DatabaseService(DataRoot.LocalStore());

        // Usernames match without regard to case.
        var admin = db.GetUserByUsername("ADMIN");
        Assert.NotNull(admin);
        Assert.True(admin!.IsAdmin);
        Assert.True(admin.MustChangePassword);
        Assert.True(AuthService.ValidatePassword(admin, "admin"));
        Assert.False(AuthService.ValidatePassword(admin, "Admin"));
        Assert.False(AuthService.NeedsRehash(admin));

        // The forced change as the sign-in window makes it: a new salt and hash, flag cleared.
        admin.Salt = AuthService.GenerateSalt();
        admin.PasswordHash = AuthService.HashPassword(admin.Salt, "N3w-and-long-enough");
        admin.MustChangePassword = false;
        db.UpdateUser(admin);

        var reread = new DatabaseService(new AppSettings { DatabasePath = db.DatabasePath }).GetUserByUsername("admin")!;
        Assert.False(reread.MustChangePassword);
        Assert.True(AuthService.ValidatePassword(reread, "N3w-and-long-enough"));
        Assert.False(AuthService.ValidatePassword(reread, "admin"));
    }

    [Fact]
    public void GroupGrantsAddToTheUsersOwnFolderRights()
    {
        var db = new DatabaseService(DataRoot.LocalStore());
        var salt = AuthService.GenerateSalt();
        var user = new AppUser
        {
            Username = "ada",
            Salt = salt,
            PasswordHash = AuthService.HashPassword(salt, "pw-of-ada-123"),
            Permissions = [new AccessPermission { Scope = "connections", Path = "Prod", CanView = true }],
        };
        db.InsertUser(user);
        Assert.True(user.Id > 0);

        var group = new UserGroup
        {
            Name = "Operators",
            UserIds = [user.Id],
            Permissions = [new AccessPermission { Scope = "credentials", Path = "Ops", CanEdit = true }],
        };
        db.SaveUserGroup(group);
        Assert.True(group.Id > 0);

        var ada = db.GetAllUsers().Single(u => u.Username == "ada");
        Assert.Contains(group.Id, ada.GroupIds);
        // Own grant: view below Prod, no edit.
        Assert.True(ada.CanViewConnection("Prod\\db1"));
        Assert.False(ada.CanEditConnection("Prod"));
        Assert.False(ada.CanViewConnection("Dev"));
        // Group grant: edit in Ops implies view; nothing outside it.
        Assert.True(ada.CanEditCredential("Ops"));
        Assert.True(ada.CanViewCredential("Ops\\keys"));
        Assert.False(ada.CanViewCredential("Finance"));

        // A second save of the group with the version it was read at replaces its grants.
        var stored = db.GetAllUserGroups().Single(g => g.Id == group.Id);
        stored.Permissions = [];
        db.SaveUserGroup(stored);
        Assert.False(db.GetAllUsers().Single(u => u.Username == "ada").CanViewCredential("Ops"));
    }

    [Fact]
    public void CredentialSecretsAreSealedAtRestAndDeletingOneUnlinksItsConnections()
    {
        var db = new DatabaseService(DataRoot.LocalStore());
        var credential = new Credential { Name = "root on prod", Username = "root", Password = "s3cret-pw", Group = "Prod" };
        db.InsertCredential(credential);
        Assert.True(credential.Id > 0);
        Assert.False(string.IsNullOrEmpty(credential.Uid));

        // The stored column holds no plain text; reading it back opens it again.
        var blob = db.GetAllSecrets().Single(s => s.Slot == "credentials" && s.Id == credential.Id).Blob;
        Assert.True(CryptoService.IsProtected(blob));
        Assert.DoesNotContain("s3cret-pw", blob);
        var read = db.GetAllCredentials().Single(c => c.Id == credential.Id);
        Assert.Equal("s3cret-pw", read.Password);
        Assert.False(read.PasswordUnavailable);

        read.Username = "admin";
        db.UpdateCredential(read, secretsEdited: false);
        Assert.Equal("admin", db.GetAllCredentials().Single(c => c.Id == credential.Id).Username);
        Assert.Equal("s3cret-pw", db.GetAllCredentials().Single(c => c.Id == credential.Id).Password);

        var client = new Client { Name = "db1", Host = "10.0.0.5", Port = 22, Username = "", CredentialId = credential.Id };
        db.Insert(client);
        db.SetFolderCredential("Prod", credential.Id);
        Assert.Equal(credential.Id, db.GetFolderCredentials()["Prod"]);

        db.DeleteCredential(credential.Id);
        Assert.DoesNotContain(db.GetAllCredentials(), c => c.Id == credential.Id);
        Assert.Null(db.GetAll().Single(c => c.Id == client.Id).CredentialId);
        Assert.False(db.GetFolderCredentials().ContainsKey("Prod"));
    }

    [Fact]
    public void NoMarkChosenForAConnectionIsKeptBySavingIt()
    {
        var db = new DatabaseService(DataRoot.LocalStore());
        var client = new Client { Name = "web1", Host = "127.0.0.1" };
        db.Insert(client);

        // The mark window's cleared choice: no icon instead of the automatic one.
        Assert.True(db.SetConnectionMarks(client, new ConnectionMarkValues(null, false, ConnectionMarks.IconNone, null)));
        Assert.Equal(ConnectionMarks.IconNone, db.GetAll().Single(c => c.Id == client.Id).Icon);
    }

    [Fact]
    public void AStorePathInsideTheRealProfileIsRefusedDuringATestRun()
    {
        var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneNex", "data.db");
        Assert.Throws<RealProfileAccessException>(() => new DatabaseService(new AppSettings { DatabasePath = real }));
    }

    [Fact]
    public void SettingsAreSavedIntoAndLoadedFromTheSignedInProfile()
    {
        var settings = SettingsService.Load();
        var store = DataRoot.LocalStore();
        settings.DatabaseMode = AppSettings.PostgreSqlDatabaseMode;
        settings.SetPostgreSqlConnectionString("Host=127.0.0.1;Port=5;Username=x;Database=y");
        SettingsService.Save(settings);
        Assert.True(SettingsService.IsConfigured);

        var loaded = SettingsService.Load();
        Assert.True(loaded.IsPostgreSqlMode);
        Assert.Equal("Host=127.0.0.1;Port=5;Username=x;Database=y", loaded.GetPostgreSqlConnectionString());
        // The connection string is not kept in plain text in the file.
        Assert.NotEqual("Host=127.0.0.1;Port=5;Username=x;Database=y", loaded.PostgreSqlConnectionString);

        loaded.DatabaseMode = AppSettings.LocalDatabaseMode;
        loaded.DatabasePath = store.DatabasePath;
        SettingsService.Save(loaded);
        Assert.Equal(store.DatabasePath, SettingsService.Load().DatabasePath);
    }
}
