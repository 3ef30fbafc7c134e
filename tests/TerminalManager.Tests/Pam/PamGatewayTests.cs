/*
 * Drives the PAM gateway client against PamGatewayStandIn over TLS. Each test starts a gateway
 * with one user who has a password and a second-factor code, parses its loopback https address,
 * and gives the client a PamCertificatePins store backed by a temporary JSON file. Sign-in runs
 * through PamGatewaySession.SignInAsync and then SubmitCodeAsync, and it succeeds only after
 * TrustGateway has pinned the gateway's certificate. The signed-in session loads the catalogue
 * tree, keeps folds and favourites at the gateway, and opens web and RDP tickets. DisposeAsync
 * clears any current session, stops the gateway and deletes the pin file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Stubs.PamGateway;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Tests.Pam;

/// <summary>
/// The gateway jobs against the gateway stand-in over TLS, the client pinning the stand-in's
/// throw-away certificate.
/// </summary>
public sealed partial class PamGatewayTests : IAsyncLifetime
{
    /// <summary>
    /// InitializeAsync registers this login, password and second-factor code with the gateway; Code
    /// is what SubmitCodeAsync takes.
    /// </summary>
    private const string Login = "alice";
    private const string Password = "correct horse";
    private const string Code = "314159";

    /// <summary>
    /// A Guid in the name gives each test instance its own pin file, so pins from one test are not
    /// seen by another.
    /// </summary>
    private readonly string _pinFile = Path.Combine(Path.GetTempPath(), "tm-pam-pins-" + Guid.NewGuid().ToString("N") + ".json");
    private PamGatewayStandIn _gateway = null!;
    private PamGatewayAddress _address = null!;
    private PamCertificatePins _pins = null!;

    /// <summary>
    /// xUnit calls this before each test, so the fields marked null! are set before any test
    /// touches them.
    /// </summary>
    public Task InitializeAsync()
    {
        _gateway = PamGatewayStandIn.Start();
        _gateway.AddUser(Login, Password, Code);
        // TryParse must succeed for the gateway's https URL, which makes the out address safe to
        // use as non-null.
        Assert.True(PamGatewayAddress.TryParse("https://127.0.0.1:" + _gateway.Port, out var address, out _));
        _address = address!;
        _pins = new PamCertificatePins(_pinFile);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // PamGatewaySession.Current is static, so a session that a test left current is cleared
        // here.
        if (PamGatewaySession.Current is not null) PamGatewaySession.SetCurrent(null);
        await _gateway.DisposeAsync();
        File.Delete(_pinFile);
    }

    /// <summary>
    /// Pins the SHA-256 of the gateway certificate under the address's PinKey, for this run only.
    /// </summary>
    private void TrustGateway() => _pins.TrustForThisRun(_address.PinKey, PamTls.Sha256Hex(_gateway.Certificate));

    /// <summary>
    /// Does the full two-step sign-in for tests that need a session but do not test sign-in itself.
    /// </summary>
    private async Task<PamGatewaySession> SignInAsync()
    {
        TrustGateway();
        var signIn = await PamGatewaySession.SignInAsync(new PamGatewayClient(_address, _pins, "en"), Login, Password);
        return await signIn.SubmitCodeAsync(Code);
    }

    [Fact]
    public async Task SignInTakesThePasswordThenTheSecondFactorOverThePinnedCertificate()
    {
        TrustGateway();
        var client = new PamGatewayClient(_address, _pins, "en");

        var signIn = await PamGatewaySession.SignInAsync(client, Login, Password);
        Assert.True(signIn.NeedsCode);
        Assert.Null(signIn.Session);
        // The code is padded with spaces and still accepted, so the input is trimmed before it is
        // checked.
        var session = await signIn.SubmitCodeAsync(" " + Code + " ");

        Assert.False(signIn.NeedsCode);
        // After sign-in, another SubmitCodeAsync returns the same session even with a wrong code.
        Assert.Same(session, await signIn.SubmitCodeAsync("000000"));
        Assert.Equal(Login, session.Login);
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal(_gateway.Certificate.RawData, session.TrustedCertificateDer);
        await session.RefreshCatalogAsync();
        await session.LogoutAsync();
        Assert.True(session.IsEnded);
    }

    [Fact]
    public async Task AnUnknownOrChangedCertificateIsRefusedWithTheOneSeen()
    {
        var presented = PamTls.Sha256Hex(_gateway.Certificate);

        // With no pin for this address the refusal is tls.unknown, with the presented fingerprint
        // in Seen and nothing in Pinned.
        var unknown = await Assert.ThrowsAsync<PamCertificateException>(() =>
            PamGatewaySession.SignInAsync(new PamGatewayClient(_address, _pins, "en"), Login, Password));
        Assert.Equal("tls.unknown", unknown.Code);
        Assert.Equal(presented, unknown.Seen!.Sha256Hex);
        Assert.Null(unknown.Pinned);

        // Formats an unrelated SHA-256 digest as uppercase hex pairs joined by colons, so this pin
        // cannot match the gateway's certificate.
        var other = string.Join(':', Convert.ToHexString(SHA256.HashData([1, 2, 3])).Chunk(2).Select(c => new string(c)));
        _pins.TrustForThisRun(_address.PinKey, other);
        var changed = await Assert.ThrowsAsync<PamCertificateException>(() =>
            PamGatewaySession.SignInAsync(new PamGatewayClient(_address, _pins, "en"), Login, Password));
        // A pin that differs from the presented certificate gives tls.changed, and Pinned reports
        // the pin that was held.
        Assert.Equal("tls.changed", changed.Code);
        Assert.Equal(other, changed.Pinned);
    }

    [Fact]
    public void ARunPinOutlivesATrustWhoseStoreCannotBeWritten()
    {
        var presented = PamTls.Sha256Hex(_gateway.Certificate);
        TrustGateway();
        // A folder where the store's temp file goes makes the write fail.
        Directory.CreateDirectory(_pinFile + ".tmp");
        try
        {
            Assert.Throws<UnauthorizedAccessException>(() => _pins.Trust(_address.PinKey, presented));

            // The run pin made by TrustGateway is still returned after the failed write.
            Assert.Equal(presented, _pins.Get(_address.PinKey));
        }
        finally
        {
            // Runs in finally so the directory is removed even when an assertion fails.
            Directory.Delete(_pinFile + ".tmp");
        }
    }

    [Fact]
    public async Task TheCatalogueBecomesATreeWithFoldsAndFavouritesKeptAtTheGateway()
    {
        // Web is nested under Prod; AddServer returns the server id and its account id.
        var prod = _gateway.AddFolder("Prod");
        var web = _gateway.AddFolder("Web", prod);
        var (server, account) = _gateway.AddServer("web-01", web, "ssh", "deploy");
        _gateway.AddServer("db-01", prod, "postgresql", "dba");
        var session = await SignInAsync();

        await session.RefreshCatalogAsync();

        Assert.True(session.TreeLoadedAt > DateTimeOffset.UtcNow.AddMinutes(-1));
        var row = Assert.Single(session.Tree.Rows, r => r.ServerId == server);
        Assert.Equal("web-01", row.Name);
        // The path joins nested folder names with a backslash.
        Assert.Equal("Prod\\Web", row.FolderPath);
        Assert.Equal(account, Assert.Single(row.Accounts).Id);
        Assert.Contains("Prod\\Web", session.Tree.FolderPaths);
        Assert.Empty(session.ClosedFolders);

        // The folds go as DatabaseService hands on a layout blob: in the order Changes gives them.
        var (folds, unfolds) = PamTreeState.Changes("""{"ConnCollapsed":["Prod\\Web"]}""", session.Tree, session.ClosedFolders);
        // Changes compares ConnCollapsed with the tree and the current closed folders; Prod\Web
        // goes from open to closed, so web becomes the only closed folder id.
        await session.SetFoldsAsync(folds, unfolds);
        Assert.Equal([web], session.ClosedFolders);
        await session.SetFavouriteAsync(row, true);
        // A second sign-in starts a fresh session, so the folds and favourite it sees after
        // refreshing come from the gateway.
        var again = await SignInAsync();
        await again.RefreshCatalogAsync();

        Assert.Equal([web], again.ClosedFolders);
        Assert.Contains((server, account), again.Favourites);
        Assert.True(PamFavourites.IsStarred(again.Tree.Rows.Single(r => r.ServerId == server), again.Favourites));
    }

    [Fact]
    public async Task AWebTicketOpensARelaySessionThatAttachesPingsAndRevealsACredential()
    {
        // The target's own web server answers with what it was asked.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 and stopping at once yields a free port for HttpListener, whose prefix
        // needs a fixed port.
        probe.Start();
        var sitePort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var site = new HttpListener();
        site.Prefixes.Add($"http://127.0.0.1:{sitePort}/");
        site.Start();
        // Answers a single request, echoing its method, path and query, so the test can see what
        // the relay forwarded.
        _ = Task.Run(async () =>
        {
            var call = await site.GetContextAsync();
            var text = Encoding.UTF8.GetBytes("site saw " + call.Request.HttpMethod + " " + call.Request.Url!.PathAndQuery);
            call.Response.ContentLength64 = text.Length;
            call.Response.OutputStream.Write(text);
            call.Response.Close();
        });
        // The non-ASCII character checks that the revealed secret survives encoding.
        await using var relay = new PamRelayStandIn(new Dictionary<string, string> { ["webadmin"] = "s3cret-Ä" });
        _gateway.Relay = relay;
        var startUrl = $"http://127.0.0.1:{sitePort}/portal/";
        var (server, account) = _gateway.AddServer("intranet", null, "web", "webadmin", startUrl: startUrl);
        var session = await SignInAsync();
        await session.RefreshCatalogAsync();
        var ticket = await session.OpenWebTicketAsync(session.Tree.Rows.Single(r => r.ServerId == server), account);
        // A 200 ms interval lets pings show up well within the five-second poll below.
        var timings = PamWebTimings.Default with { PingInterval = TimeSpan.FromMilliseconds(200) };

        await using var web = await PamWebSession.OpenAsync(ticket, "1.0.0", "en", timings, CancellationToken.None);

        Assert.Equal("webadmin", web.Username);
        Assert.Equal(startUrl, web.StartUrl);
        Assert.Equal(relay.Ca.RawData, web.CaDer);
        using (var browser = new TcpClient())
        {
            await browser.ConnectAsync(web.RelayEndPoint);
            var stream = browser.GetStream();
            // Basic proxy auth: UTF-8 of ProxyUserName:ProxyPassword, base64-encoded.
            var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(PamWebSession.ProxyUserName + ":" + web.ProxyPassword()));
            // Sends an absolute-URI request, as a proxy client does; Connection: close lets
            // ReadToEndAsync finish.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"GET {startUrl}?q=1 HTTP/1.1\r\nHost: 127.0.0.1:{sitePort}\r\nProxy-Authorization: Basic {auth}\r\nConnection: close\r\n\r\n"));
            var page = await new StreamReader(stream).ReadToEndAsync();
            Assert.StartsWith("HTTP/1.1 200", page);
            Assert.EndsWith("site saw GET /portal/?q=1", page);
        }
        // The reveal of the password returns the relay's stored secret and is recorded as
        // reveal/password.
        using var answer = await web.RequestCredentialAsync("reveal", "password", CancellationToken.None);
        Assert.False(answer.Refused);
        Assert.Equal("s3cret-Ä", answer.TakeText());
        Assert.Equal(["reveal/password"], relay.CredentialRequests);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Volatile.Read(ref relay.Pings) == 0 && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(relay.Pings > 0);
        Assert.False(web.HasEnded);

        await web.CloseAsync();
        // Closing from this side ends the session with reason EndClosed.
        Assert.Equal(PamWebSession.EndClosed, (await web.Completion).Reason);
    }

    [Fact]
    public async Task AnRdpTicketLeadsToTheRdpLegAndTellsWhyTheGatewayEndedIt()
    {
        var fingerprint = PamTls.Sha256Hex(_gateway.Certificate);
        _gateway.RdpLeg = new PamGatewayStandIn.Leg("127.0.0.1", 3390, fingerprint);
        var (server, account) = _gateway.AddServer("desk-01", null, "rdp", "operator");
        var session = await SignInAsync();
        await session.RefreshCatalogAsync();

        var target = await session.OpenRdpTicketAsync(session.Tree.Rows.Single(r => r.ServerId == server), account);

        // The target points at the leg and logs in as the ticket user, using the ticket id in D
        // format as its password.
        Assert.Equal(("127.0.0.1", 3390, PamGatewayStandIn.TicketUser), (target.Host, target.Port, target.Username));
        Assert.Equal(fingerprint, target.ExpectedFingerprint);
        var ticket = target.TicketId!.Value;
        Assert.Equal(ticket.ToString("D"), target.Password);
        // With a zero wait and no end reported yet, the result is null.
        Assert.Null(await session.WaitAppEndReasonAsync(ticket, TimeSpan.Zero));
        _gateway.End(ticket, "app_launch_failed");
        // Once the gateway ends the ticket, its reason arrives within the five-second wait.
        Assert.Equal("app_launch_failed", await session.WaitAppEndReasonAsync(ticket, TimeSpan.FromSeconds(5)));
    }
}
