using Stubs.BraromexCloud;
using TerminalManager.Services;

namespace TerminalManager.Tests.Settings;

/// <summary>The update check against the version.json the download feed's stand-in serves.</summary>
public class UpdateCheckTests
{
    [Fact]
    public async Task OffersOnlyAReleaseNewerThanTheRunningOne()
    {
        await using var cloud = new BraromexCloudStandIn();
        cloud.PublishRelease("5.7", "First release");
        cloud.PublishRelease("5.8.0", "Faster tabs", "Paste keeps line ends");
        // The check's own seam for where the feed lives; the client is the program's feed client.
        var env = new UpdateService.CheckEnvironment(
            UpdateService.NewFeedClient(CloudCertPinning.CreateHandler()),
            new Uri(cloud.Url + "/downloads/version.json"),
            () => new System.Version(5, 7),
            () => DateTime.UtcNow,
            TimeZoneInfo.Utc);

        var newer = await UpdateService.CheckDetailedAsync(manual: true, env);
        Assert.False(newer.Failed);
        Assert.Equal("5.8.0", newer.Update?.Version);
        Assert.Equal(new[] { "Faster tabs", "Paste keeps line ends" }, newer.Update!.Changes);

        // 5.8 is the release 5.8.0 names, though System.Version alone ranks 5.8.0 above it.
        var same = await UpdateService.CheckDetailedAsync(manual: true, env with { Running = () => new System.Version(5, 8) });
        Assert.False(same.Failed);
        Assert.Null(same.Update);
    }
}
