using Stubs.BraromexCloud;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Data;

/// <summary>
/// A cloud-mode database, opened as the program opens it (new DatabaseService(settings) after the
/// portal sign-in), against the portal's stand-in. The vault key and sync engines are
/// process-wide, so these run in the collection that runs alone.
/// </summary>
[Collection("PostgreSQL server")]
public class CloudStoreTests
{
    private const string Email = "ops@example.test";

    /// <summary>Signs in as the sign-in window does and keeps the session and the one database in settings.</summary>
    private static async Task<AppSettings> SignInAsync(BraromexCloudStandIn portal)
    {
        var account = new BraromexCloudAccountClient(portal.Url);
        var login = await account.LoginAsync(Email, "pw");
        var database = Assert.Single(await account.DatabasesAsync());
        var settings = new AppSettings
        {
            DatabaseMode = AppSettings.BraromexCloudDatabaseMode,
            BraromexCloudPortalUrl = portal.Url,
            BraromexCloudDatabaseId = database.Id,
            BraromexCloudAccountEmail = login.User!.Email,
        };
        settings.SetBraromexCloudApiToken(login.Session!.AccessToken);
        return settings;
    }

    private static BraromexCloudStandIn Portal()
    {
        var portal = new BraromexCloudStandIn();
        portal.AddAccount(Email, "pw");
        portal.AddDatabase(Email, "Operations", "ops", "owner");
        return portal;
    }

    [Fact]
    public async Task AConnectionWithItsCredentialIsReadBackInASecondSession()
    {
        await using var portal = Portal();
        var db = new DatabaseService(await SignInAsync(portal));
        Assert.Empty(db.GetAll());

        var credential = new Credential { Name = "deploy", Username = "deploy", Password = "s3cret-pw", Group = "Prod" };
        db.InsertCredential(credential);
        db.Insert(new Client { Name = "web-1", Host = "web-1.example.test", Port = 2222, Group = "Prod", CredentialId = credential.Id });

        var second = new DatabaseService(await SignInAsync(portal));
        var read = Assert.Single(second.GetAll());
        Assert.Equal(("web-1", "web-1.example.test", 2222, credential.Id), (read.Name, read.Host, read.Port, read.CredentialId));
        // The connection hands on its credential's password.
        Assert.Equal("s3cret-pw", read.Password);
        Assert.Equal("s3cret-pw", Assert.Single(second.GetAllCredentials()).Password);
        Assert.Contains("Prod", second.GetAllFolderPaths());
    }

    [Fact]
    public async Task AnEditOnAStaleBaseIsRefusedAsChangedElsewhere()
    {
        await using var portal = Portal();
        var settings = await SignInAsync(portal);
        var db = new DatabaseService(settings);
        var mine = new Client { Name = "db-1", Host = "db-1.example.test" };
        db.Insert(mine);

        // Another device saves the same connection first.
        var other = new DatabaseService(await SignInAsync(portal));
        var theirs = Assert.Single(other.GetAll());
        theirs.Port = 2200;
        other.Update(theirs);

        mine.Port = 2300;
        var refused = Assert.Throws<InvalidOperationException>(() => db.Update(mine));
        Assert.Contains("changed on another device", refused.Message);
        Assert.Equal(2200, Assert.Single(new DatabaseService(settings).GetAll()).Port);
    }

    [Fact]
    public async Task ACredentialsNewOwnerReachesTheServer()
    {
        await using var portal = Portal();
        var settings = await SignInAsync(portal);
        var db = new DatabaseService(settings);
        var credential = new Credential { Name = "deploy", Username = "deploy", Password = "s3cret-pw" };
        db.InsertCredential(credential);

        credential.CreatedBy = 4242;
        db.UpdateCredential(credential);

        Assert.Equal(4242, Assert.Single(new DatabaseService(settings).GetAllCredentials()).CreatedBy);
    }

    [Fact]
    public async Task TheMemberListShowsAMemberJustAdded()
    {
        await using var portal = Portal();
        var settings = await SignInAsync(portal);
        var db = new DatabaseService(settings);
        Assert.DoesNotContain(db.GetAllUsers(), u => u.IsCloudMember);

        // What the Users window sends for a member given edit rights on the Prod folder.
        await new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, settings.GetBraromexCloudApiToken())
            .UpsertMemberAsync(settings.BraromexCloudDatabaseId, new
            {
                username = "dev@example.test", role = "member", update = true, showPasswords = false, sendSnippets = false,
                enableAi = true, groupIds = Array.Empty<int>(),
                permissions = new[] { new { type = "conn", name = "Prod", wildcard = false, view = true, update = true, connect = true, show = false } },
            });

        var member = Assert.Single(db.GetAllUsers(), u => u.IsCloudMember);
        Assert.Equal("dev@example.test", member.Username);
        Assert.True(member.CanEditConnection("Prod\\web"));
        Assert.False(member.CanViewConnection("Dev"));
    }
}
