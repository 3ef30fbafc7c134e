using Stubs.BraromexCloud;
using TerminalManager.Services;

namespace TerminalManager.Tests.Pam;

public class CloudAccountTests
{
    [Fact]
    public async Task SignInAsksForTheSecondFactorThenListsTheDatabases()
    {
        await using var portal = new BraromexCloudStandIn();
        portal.AddAccount("ops@example.test", "pw-1", twoFactorCode: "246810");
        portal.AddDatabase("ops@example.test", "Operations", " ops ", "admin");
        var client = new BraromexCloudAccountClient(portal.Url);

        // A sign-in without a code on a two-factor account fails, asking for the second factor.
        var asked = await Assert.ThrowsAsync<BraromexCloudApiException>(() => client.LoginAsync("ops@example.test", "pw-1"));
        Assert.True(BraromexCloudAccountClient.IsTwoFactorRequired(asked));
        var wrong = await Assert.ThrowsAsync<BraromexCloudApiException>(() => client.LoginAsync("ops@example.test", "pw-1", "111111"));
        Assert.True(BraromexCloudAccountClient.IsInvalidTwoFactorCode(wrong));
        // A wrong code is reported as invalid, not as a fresh request for a code.
        Assert.False(BraromexCloudAccountClient.IsTwoFactorRequired(wrong));

        // Spaces around the code are trimmed, as are those around the handle " ops ", which reads
        // back as "ops".
        var login = await client.LoginAsync("ops@example.test", "pw-1", " 246810 ");
        Assert.Equal("ops@example.test", login.User!.Email);
        var databases = await client.DatabasesAsync();

        var db = Assert.Single(databases);
        Assert.Equal("ops", db.LoginHandle);
        Assert.True(db.CanRevealPasswords);
        Assert.True(client.AccountTwoFactor);
        Assert.Equal("password", await client.GetAuthProviderAsync());
    }

    [Fact]
    public void OnlyAThrottleWhoseBodyNamesTheWaitCountsAsSayingIt()
    {
        // A 429 whose wait is given only in the header counts as rate limited but not as naming
        // the wait; only a body with retry_after does.
        var headerOnly = BraromexCloudApiException.From("", System.Net.HttpStatusCode.TooManyRequests, retryAfterHeader: 30);
        var told = BraromexCloudApiException.From("""{"message":"Wait 30 seconds.","retry_after":30}""",
            System.Net.HttpStatusCode.TooManyRequests);

        Assert.True(BraromexCloudAccountClient.IsRateLimited(headerOnly));
        Assert.False(BraromexCloudAccountClient.IsRateLimitedWithRetryAfter(headerOnly));
        Assert.True(BraromexCloudAccountClient.IsRateLimitedWithRetryAfter(told));
    }

    [Fact]
    public async Task ARedirectIsForgottenOnceThePortalAnswersAgain()
    {
        var captive = true;
        // The flag switches the loopback between a 302 and a 200; the Location points at port 1,
        // where nothing answers.
        await using var portal = new Stubs.PamGateway.LoopbackHttp(null, (_, _) => Task.FromResult(captive
            ? new Stubs.PamGateway.LoopbackResponse(302, null, new Dictionary<string, string> { ["Location"] = "http://127.0.0.1:1/login" })
            : new Stubs.PamGateway.LoopbackResponse(200, """{"databases":[]}""")));
        var client = new BraromexCloudAccountClient("http://127.0.0.1:" + portal.Port, "token");

        var redirected = await Assert.ThrowsAsync<BraromexCloudApiException>(() => client.DatabasesAsync());
        Assert.Equal(302, redirected.StatusCode);
        captive = false;
        // Once the portal answers again the remembered redirect is cleared.
        Assert.Empty(await client.DatabasesAsync());

        // Offline later for another reason, the sync status must not blame a redirect.
        Assert.False(BraromexCloudAccountClient.RedirectSeen);
    }

    [Fact]
    public async Task CallsWithoutASessionAndRevokedTokensAreRefused()
    {
        await using var portal = new BraromexCloudStandIn();
        portal.AddAccount("a@example.test", "pw");
        var unsigned = new BraromexCloudAccountClient(portal.Url);
        var local = await Assert.ThrowsAsync<BraromexCloudApiException>(() => unsigned.DatabasesAsync());
        // A client holding no token is refused with sign_in_required.
        Assert.Equal("sign_in_required", local.ErrorCode);

        var login = await new BraromexCloudAccountClient(portal.Url).LoginAsync("a@example.test", "pw");
        var token = login.Session!.AccessToken;
        // After revocation the portal no longer knows the token, and a call with it gets 401.
        await BraromexCloudAccountClient.TryRevokeTokenAsync(portal.Url, token);
        Assert.False(portal.IsLive(token));
        var revoked = await Assert.ThrowsAsync<BraromexCloudApiException>(() => new BraromexCloudAccountClient(portal.Url, token).DatabasesAsync());
        Assert.Equal(401, revoked.StatusCode);
    }

    [Fact]
    public async Task MembersAndLinkPassesGoToTheDatabaseTheyName()
    {
        await using var portal = new BraromexCloudStandIn();
        portal.AddAccount("ops@example.test", "pw");
        var agent = new string('a', 64);
        var db = portal.AddDatabase("ops@example.test", "Operations", "ops", "admin", new BraromexCloudStandIn.LinkAgent(agent, "rack", "tcp", "online"));
        var client = new BraromexCloudAccountClient(portal.Url);
        await client.LoginAsync("ops@example.test", "pw");

        await client.UpsertMemberAsync(db, new { username = "dev@example.test", role = "member" });
        await client.SetDatabaseHandleAsync(db, "ops2");

        Assert.Equal("dev@example.test", Assert.Single(await client.MembersAsync(db)).Email);
        Assert.Equal("ops2", Assert.Single(await client.DatabasesAsync()).LoginHandle);
        var brief = await client.GetAgentsBriefAsync(db);
        Assert.True(Assert.Single(brief.Agents).IsOnline);
        var unregistered = await Assert.ThrowsAsync<BraromexCloudApiException>(() => client.GetLinkPassAsync(db, agent, 7, "node-1"));
        // A link pass is refused with 403 until the node is registered.
        Assert.Equal(403, unregistered.StatusCode);
        await client.RegisterLinkNodeAsync("node-1", "laptop");
        var pass = await client.GetLinkPassAsync(db, agent, 7, "node-1");
        Assert.Equal(agent, pass.AgentId);
        Assert.False(string.IsNullOrEmpty(pass.Pass));
        // The pass must not appear in the object's ToString, which may reach logs.
        Assert.DoesNotContain(pass.Pass!, pass.ToString());
    }
}
