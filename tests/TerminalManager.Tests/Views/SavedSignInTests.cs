using Npgsql;
using Stubs.BraromexCloud;
using Stubs.PamGateway;
using TerminalManager.Services;
using TerminalManager.Tests.Vault;

namespace TerminalManager.Tests.Views;

/// <summary>The rules the main window's saved sign-in at start rests on: what counts as a refusal
/// (the saved sign-in is forgotten) and which copy the cloud sign-in opens when the portal is gone.</summary>
[Collection(VaultCollection.Name)]
public class SavedSignInTests
{
    [Fact]
    public async Task AWrongPasswordIsARefusalAndAServerInTroubleIsNot()
    {
        TestProfile.Root();
        var wrongPassword = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TM_TEST_PG"))
            { Password = "not-the-password", Pooling = false }.ConnectionString;
        var refusedByServer = Assert.ThrowsAny<Exception>(() => new DatabaseService(new AppSettings
        {
            DatabaseMode = AppSettings.PostgreSqlDatabaseMode,
            PostgreSqlConnectionString = wrongPassword,
        }));
        Assert.True(SavedSignInRefusal.IsRefusal(refusedByServer));

        await using var portal = new BraromexCloudStandIn();
        portal.AddAccount("ops@example.test", "pw-1");
        var refusedByPortal = await Assert.ThrowsAsync<BraromexCloudApiException>(
            () => new BraromexCloudAccountClient(portal.Url).LoginAsync("ops@example.test", "wrong"));
        Assert.True(SavedSignInRefusal.IsRefusal(refusedByPortal));

        await using var down = new LoopbackHttp(null, (_, _) =>
            Task.FromResult(new LoopbackResponse(503, """{"message":"Down for maintenance."}""")));
        var trouble = await Assert.ThrowsAsync<BraromexCloudApiException>(
            () => new BraromexCloudAccountClient("http://127.0.0.1:" + down.Port, "saved-session").DatabasesAsync());
        Assert.False(SavedSignInRefusal.IsRefusal(trouble));
    }

    [Fact]
    public void ASavedSignInIsNotSplitIntoTheFolderOfALongerName()
    {
        var root = ProfilePaths.Root;
        var temp = Directory.CreateTempSubdirectory("tm-split-").FullName;
        ProfilePaths.Configure(temp);
        try
        {
            File.WriteAllText(Path.Combine(temp, "settings.json"),
                """{"DatabaseMode":"Local","SavedUsername":"ada","SavedPassword":"pw-ada"}""");
            // "ada" has no folder here; the only free one is that of the account "ada-smith".
            var other = Directory.CreateDirectory(Path.Combine(temp, "Users", "ada-smith-0123abcd")).FullName;

            ProfilePaths.SettleWholeRoot();

            Assert.False(File.Exists(Path.Combine(other, "settings.json")));
        }
        finally
        {
            ProfilePaths.Configure(root);
        }
    }

    [Fact]
    public void AnUnreachablePortalOpensTheCopyThisProfileKeptWithItsCachedRights()
    {
        TestProfile.Root();
        var id = Random.Shared.NextInt64(1_000_000, 1_000_000_000);
        var settings = new AppSettings
        {
            DatabaseMode = AppSettings.BraromexCloudDatabaseMode,
            BraromexCloudDatabaseId = id,
            BraromexCloudAccountEmail = "ops@example.test",
            // Nothing listens there.
            BraromexCloudPortalUrl = "http://127.0.0.1:1",
        };
        settings.SetBraromexCloudApiToken("saved-session");
        try
        {
            // Never read here online: there is no copy to fall back on.
            Assert.Null(CloudOfflineCopies.For(settings));

            OfflineCacheStore.For("bursucloud:" + id).SaveCatalog(() => """
                {"access":{"role":"member","is_admin":false,"can_edit":true,"can_reveal_passwords":false},
                 "snippets":[{"id":1,"name":"load","command":"uptime","description":"","group":""}]}
                """, null, null, "ops@example.test");
            var db = CloudOfflineCopies.For(settings);

            Assert.NotNull(db);
            Assert.True(db.Sync!.IsOffline);
            Assert.Equal("uptime", Assert.Single(db.GetAllSnippets()).Command);
            // The rights are the ones cached with the copy, not the defaults of an unknown member.
            Assert.True(CloudSignInUser.Ensure(db, "ops@example.test", null).CanEdit);
        }
        finally
        {
            CloudSignInUser.LeaveNoEngineBehind();
        }
    }
}
