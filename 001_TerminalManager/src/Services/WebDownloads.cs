using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace TerminalManager.Services;

/// <summary>
/// The files the web browser saves, followed by a shared timer until they finish.
/// </summary>
public static class WebDownloads
{
    private static int _seq;

    /// <summary>One heartbeat over active transfers, started by <see cref="Track"/> and
    /// stopped by the first refresh that finds none (null otherwise).</summary>
    private static DispatcherTimer? _watch;

    internal static Func<string, (long, long)>? DiskSpaceForTests;

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(in Guid rfid, uint flags, nint token, out nint path);

    /// <summary>Raised each time a download is tracked.</summary>
    public static event Action? Started;

    /// <summary>
    /// Tracks one download CoreWebView2's DownloadStarting event hands over, keeping
    /// at most a hundred entries while finished ones can be dropped.
    /// </summary>
    public static void Track(CoreWebView2DownloadOperation op, object owner)
    {
        // Ids start at 1 and only grow while the process runs.
        var d = new WebDownload(++_seq, op, owner);
        Items.Insert(0, d);
        // Only finished entries are dropped, oldest first. With more than a hundred active ones
        // the list grows past a hundred.
        while (Items.Count > 100)
        {
            var finished = Items.LastOrDefault(i => !i.IsActive);
            if (finished is null) break;
            Items.Remove(finished);
        }

        AppLog.Write("web", $"download #{d.Id} started: {d.FilePath}");
        Started?.Invoke();
        WatchActive();
    }

    /// <summary>
    /// Tells the active downloads of a closing <paramref name="owner"/> that it is gone.
    /// </summary>
    public static void OwnerClosed(object owner)
    {
        // The matches are copied first because OwnerClosed may change Items while the loop runs.
        foreach (var d in Items.Where(i => i.IsActive && ReferenceEquals(i.Owner, owner)).ToList())
            d.OwnerClosed();
    }

    /// <summary>Arms the shared heartbeat that drives every active download. The first
    /// refresh that finds none stops it.</summary>
    private static void WatchActive()
    {
        // A timer already running serves every new download; no second timer is made.
        if (_watch is not null) return;
        // DispatcherTimer ticks on the dispatcher of the thread that creates it, so Items is
        // refreshed and trimmed on that thread.
        _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _watch.Tick += (_, _) =>
        {
            RefreshActive();
            if (Items.Any(i => i.IsActive)) return;
            _watch?.Stop();
            // Clearing the field lets the next Track arm a fresh timer.
            _watch = null;
        };
        _watch.Start();
    }

    public static void RefreshActive()
    {
        foreach (var d in Items.Where(i => i.IsActive).ToList())
            d.Refresh();
    }

    /// <summary>
    /// Cancels each transfer in flight and forgets the lot.
    /// </summary>
    public static void Reset()
    {
        foreach (var d in Items.Where(i => i.IsActive).ToList())
            d.Cancel();
        Items.Clear();
    }

    /// <summary>Forgets the transfers that are no longer active, leaving active ones
    /// alone.</summary>
    public static void ClearFinished()
    {
        // The finished entries are copied first because removing from Items while enumerating it
        // would throw.
        foreach (var d in Items.Where(i => !i.IsActive).ToList())
            Items.Remove(d);
    }

    /// <summary>The Downloads folder as Windows names it, else the profile's
    /// Downloads folder, else the profile itself.</summary>
    public static string Folder
    {
        get
        {
            var known = KnownFolderDownloads();
            if (known is not null && Directory.Exists(known)) return known;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var fallback = Path.Combine(profile, "Downloads");
            return Directory.Exists(fallback) ? fallback : profile;
        }
    }

    private static string? KnownFolderDownloads()
    {
        var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        // A nonzero result means failure, and Folder then falls back to the profile.
        if (SHGetKnownFolderPath(in downloads, 0, IntPtr.Zero, out var path) != 0) return null;
        // The shell allocates the returned string; it is freed once copied, even if the copy
        // throws.
        try { return Marshal.PtrToStringUni(path); }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    /// <summary>Opens <see cref="Folder"/> in the shell.</summary>
    public static void OpenFolder()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write("web", "downloads folder failed: " + ex.Message);
        }
    }

    /// <summary>The browser's transfers, newest first.</summary>
    public static ObservableCollection<WebDownload> Items { get; } = new();
}
