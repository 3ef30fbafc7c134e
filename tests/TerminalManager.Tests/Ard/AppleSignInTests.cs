using System.Security.Cryptography;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

/// <summary>The Mac sign-in, session select and records against the screen-sharing stand-in on 127.0.0.1.</summary>
public class AppleSignInTests
{
    private static ConnectionOptions Options(ScreenShareHost.ScreenShareHost host, string password = "right-pw")
        => ConnectionOptions.Create("127.0.0.1", host.Port, "alice", password);

    [Fact]
    public async Task SignInStartsEncryptedRecords()
    {
        await using var host = new ScreenShareHost.ScreenShareHost("alice", "right-pw") { Display = (1512, 982) };
        var client = new AppleScreenShareClient();
        var discovery = await client.DiscoverRsaKeyAsync(Options(host));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(host.PublicKey)),
            discovery.ServerKey.Sha256Fingerprint.Replace(":", ""));

        var options = Options(host) with { ExpectedServerFingerprint = discovery.ServerKey.Sha256Fingerprint };
        await using var session = await client.ConnectAsync(options);
        Assert.Equal("Stand-in", session.Info.DesktopName);
        Assert.Equal((1512, 982), ((int)session.Info.Width, (int)session.Info.Height));
        Assert.True(session.Info.Capabilities!.ControlPrivilege);

        await session.StartSecureTransportAsync(false);
        byte[] body = [4, 1, 0, 0, 0, 0, 0, 0x61];
        await session.SendRecordAsync(body);
        Assert.Equal(body, await session.ReadRecordAsync());
    }

    [Fact]
    public async Task WrongPasswordEndsAtTheSecurityResult()
    {
        await using var host = new ScreenShareHost.ScreenShareHost("alice", "right-pw");
        var error = await Assert.ThrowsAsync<AppleAuthenticationException>(
            () => new AppleScreenShareClient().ConnectAsync(Options(host, "wrong-pw")));
        Assert.Equal("SecurityResult", error.Stage);
        Assert.IsType<UnauthorizedAccessException>(error.InnerException);
    }

    [Fact]
    public async Task AnotherKeyThanThePinnedOneGetsNoIdentity()
    {
        await using var host = new ScreenShareHost.ScreenShareHost("alice", "right-pw");
        var options = Options(host) with { ExpectedServerFingerprint = "00:11" };
        await Assert.ThrowsAsync<AppleHostKeyMismatchException>(() => new AppleScreenShareClient().ConnectAsync(options));
    }

    [Fact]
    public async Task SessionSelectAnswersWithTheChosenSessionAndReportsARefusal()
    {
        await using var host = new ScreenShareHost.ScreenShareHost("alice", "right-pw") { CapabilityFlags = 1u << 2 };
        SessionSelectPrompt? asked = null;
        var options = Options(host) with
        {
            SessionSelect = (prompt, _) => { asked = prompt; return Task.FromResult(SessionSelectChoice.SeparateSession); },
        };
        await using (var session = await new AppleScreenShareClient().ConnectAsync(options))
        {
            Assert.True(session.SeparateSession);
            Assert.False(session.SharedByConsoleUser);
        }
        Assert.Equal("console", asked!.ConsoleUser);
        Assert.True(asked.Allows(SessionSelectChoice.AskToShare));
        Assert.False(asked.Allows(SessionSelectChoice.Cancel));
        Assert.Equal((byte)2, host.SessionSelectAnswer);

        host.SessionSelectStatus = 2;
        var error = await Assert.ThrowsAsync<AppleAuthenticationException>(
            () => new AppleScreenShareClient().ConnectAsync(options));
        Assert.Equal("SessionSelect", error.Stage);
        Assert.True(Assert.IsType<SessionSelectRefusedException>(error.InnerException).NobodyAnswered);

        // A separate session takes at most 64 bytes of password, checked before anything is sent.
        var longPassword = new string('p', 65);
        await using var strict = new ScreenShareHost.ScreenShareHost("alice", longPassword) { CapabilityFlags = 1u << 2 };
        error = await Assert.ThrowsAsync<AppleAuthenticationException>(
            () => new AppleScreenShareClient().ConnectAsync(Options(strict, longPassword) with { SessionSelect = options.SessionSelect }));
        Assert.IsType<ArgumentException>(error.InnerException);
        Assert.Null(strict.SessionSelectAnswer);
    }

    [Fact]
    public async Task KeysGoOutAsRecordsAndTheMacsClipboardReachesTheObserver()
    {
        // The host sends clipboard records back as they came, and keeps everything else.
        await using var host = new ScreenShareHost.ScreenShareHost("alice", "right-pw") { OnRecord = body => body[0] == 31 ? body : null };
        await using var session = await new AppleScreenShareClient().ConnectAsync(Options(host));
        await session.StartSecureTransportAsync(false);
        var clipboard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var loop = session.RunAdaptiveControlLoopAsync(null, text => clipboard.TrySetResult(text), stop.Token);

        await session.SendKeyAsync(0x61, true);
        await session.SendClipboardTextAsync("one\ntwo é");
        Assert.Equal("one\ntwo é", (await clipboard.Task.WaitAsync(stop.Token)).Replace('\r', '\n'));
        lock (host.Records)
            Assert.Contains(host.Records, body => body.SequenceEqual(new byte[] { 4, 1, 0, 0, 0, 0, 0, 0x61 }));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }

    [Fact]
    public async Task HighPerformanceNegotiatesItsCanvasAndSendsAnIntelMacsSeparateSessionToTheStandardRoute()
    {
        await using var host = new ScreenShareHost.ScreenShareHost("alice", "right-pw")
        {
            HighPerformance = true, Display = (1470, 956), MacModel = "Mac15,6",
        };
        var options = Options(host) with { AdvertiseWidth = 1280, AdvertiseHeight = 800 };
        var client = new AppleScreenShareClient();
        await using (var connection = await client.ConnectAdaptiveAsync(options, 1, null, null))
        {
            // The answer names no canvas, so the layout the Mac reported gives it.
            Assert.Equal(new AdaptiveCanvasInfo(1470, 956, 4), connection.Negotiation.Canvas);
            Assert.True(connection.Control.VirtualDisplay);
            Assert.Equal("Mac15,6", connection.Media.MacModel);
            lock (host.Records) Assert.Contains(host.Records, body => body[0] == 28);
        }

        // An Intel Mac serves a separate session only on the standard route.
        host.MacModel = "MacBookPro16,2";
        host.CapabilityFlags = 1u << 2;
        var separate = options with { SessionSelect = (_, _) => Task.FromResult(SessionSelectChoice.SeparateSession) };
        await Assert.ThrowsAsync<SeparateSessionNeedsStandardRouteException>(() => client.ConnectAdaptiveAsync(separate, 1, null, null));
    }
}
