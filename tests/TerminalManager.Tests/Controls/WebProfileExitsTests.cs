using TerminalManager.Controls;

namespace TerminalManager.Tests.Controls;

public class WebProfileExitsTests
{
    [Fact]
    public async Task AVisitWaitsForTheLastWindowOnItsProfileToExit()
    {
        var folder = "profile-" + Guid.NewGuid().ToString("N");
        var exited = new TaskCompletionSource();
        WebProfileExits.Opened(folder);
        WebProfileExits.Opened(folder);
        WebProfileExits.Closing(folder, exited.Task, "--proxy=a");
        // One window is still open on the folder: nothing to wait for.
        Assert.True(WebProfileExits.WaitAsync(folder, TimeSpan.FromSeconds(5)).IsCompleted);

        WebProfileExits.Closing(folder, exited.Task, "--proxy=a");
        var waiting = WebProfileExits.WaitAsync(folder, TimeSpan.FromSeconds(5), "--proxy=b");
        Assert.False(waiting.IsCompleted);
        // The same arguments as the closing window need not wait.
        Assert.True(WebProfileExits.WaitAsync(folder, TimeSpan.FromSeconds(5), "--proxy=a").IsCompleted);
        exited.SetResult();
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));

        // A browser that never exits holds the next visit only for the longest wait, and again after it.
        var stuck = "profile-" + Guid.NewGuid().ToString("N");
        WebProfileExits.Closing(stuck, new TaskCompletionSource().Task);
        await WebProfileExits.WaitAsync(stuck, TimeSpan.FromMilliseconds(50)).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(WebProfileExits.WaitAsync(stuck, TimeSpan.FromSeconds(5)).IsCompleted);

        Assert.Equal(WebProfileExits.AlternateFolder("WebView2-link-x", "--a"), WebProfileExits.AlternateFolder("WebView2-link-x", "--a"));
        Assert.Matches("^WebView2-link-x-[0-9a-f]{8}$", WebProfileExits.AlternateFolder("WebView2-link-x", "--a"));
        Assert.True(WebProfileExits.IsArgumentsConflict(new System.Runtime.InteropServices.COMException("x", unchecked((int)0x8007139F))));
    }
}
