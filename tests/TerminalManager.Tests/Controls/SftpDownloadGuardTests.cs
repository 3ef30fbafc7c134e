using TerminalManager.Services;

namespace TerminalManager.Tests.Controls;

public class SftpDownloadGuardTests
{
    [Fact]
    public void CapLetsTheReportedSizeThroughAndStopsAWriterThatGrowsPastIt()
    {
        using var target = new MemoryStream();
        using var capped = new DownloadSizeCap(target, 10, "log.txt", target);
        capped.Write(new byte[6]);
        capped.Write(new byte[4]);
        Assert.Equal(10, capped.Written);
        // The message goes through LocalizationService, which can't load without WPF here: any exception stops it.
        Assert.ThrowsAny<Exception>(() => capped.Write(new byte[1]));
        Assert.Equal(10, target.Length);
        Assert.Equal(10, capped.Written);
    }

    [Fact]
    public async Task ReuploadRunsOnceAfterABurstOfChangesAndAgainForAChangeDuringTheUpload()
    {
        int runs = 0;
        var inUpload = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var reupload = new RemoteFileGuard.DebouncedReupload(async () =>
        {
            if (Interlocked.Increment(ref runs) == 1) { inUpload.SetResult(); await release.Task; }
        }, TimeSpan.FromMilliseconds(50));

        for (int i = 0; i < 5; i++) reupload.Trigger();
        await inUpload.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, runs);

        reupload.Trigger();
        await Task.Delay(300);
        Assert.Equal(1, runs);
        release.SetResult();
        for (int i = 0; i < 50 && Volatile.Read(ref runs) < 2; i++) await Task.Delay(50);
        await Task.Delay(200);
        Assert.Equal(2, runs);
    }
}
