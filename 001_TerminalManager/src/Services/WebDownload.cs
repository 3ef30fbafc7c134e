using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>One file downloaded from a WebView2 tab. Tracks itself (progress,
/// done/cancelled) by hooking the WebView2 DownloadOperation the app already
/// receives; pausing and resuming are native WebView2 operations.</summary>
public sealed class WebDownload : INotifyPropertyChanged
{
    private readonly CoreWebView2DownloadOperation _op;
    private bool _ownerClosed;

    // Disk guard: the free space is looked up once per step of received bytes.
    private long _nextDiskLook;
    private bool _diskLookRunning;

    public override string ToString() => Name;

    public int Id { get; }
    public string FilePath { get; }
    public string Name { get; }

    public WebDownloadState State { get; private set; }
    public long Received { get; private set; }
    /// <summary>0 while unknown (chunked responses with no Content-Length).</summary>
    public long Total { get; private set; }

    public bool IsActive => State is WebDownloadState.InProgress or WebDownloadState.Paused;
    public bool IsCompleted => State == WebDownloadState.Completed;
    /// <summary>Completed, cancelled or failed — nothing left to do with the
    /// row.</summary>
    public bool IsFinished => !IsActive;
    public bool CanPause => State == WebDownloadState.InProgress;
    public bool CanResumeNow => State == WebDownloadState.Paused && SafeCanResume();

    /// <summary>True while a transfer is still counting bytes we can't yet
    /// measure — the progress bar runs indeterminate instead of looking
    /// stuck at 0 percent.</summary>
    public bool IsIndeterminate => IsActive && !(Total > 0);
    /// <summary>
    /// Clamped to 100 because received bytes can exceed a declared total that was too small.
    /// </summary>
    public double Percent => Total > 0 ? Math.Min(100d, Received * 100d / Total) : 0d;

    /// <summary>The row's status column ("1.2 MB of 3.4 MB · Paused").</summary>
    public string Status
    {
        get
        {
            if (StoppedForDisk)
                return LocalizationService.T("Stopped: the disk is almost full");
            return StatusOf(State, Received, Total);
        }
    }

    public static string StatusOf(WebDownloadState state, long received, long total) => state switch
    {
        WebDownloadState.Completed => FormatBytes(total > 0 ? total : received) + " · " + LocalizationService.T("Completed"),
        WebDownloadState.Cancelled => LocalizationService.T("Cancelled"),
        WebDownloadState.Failed => LocalizationService.T("Failed"),
        _ => (total > 0 ? LocalizationService.T("{0} of {1}", FormatBytes(received), FormatBytes(total)) : FormatBytes(received)) + (state == WebDownloadState.Paused ? " · " + LocalizationService.T("Paused") : ""),
    };

    public static string FormatBytes(long n)
    {
        if (n < 0) return "";
        // Steps of 1024: 1536 bytes gives "1.5 KB", 15360 gives "15 KB", and anything past TB
        // stays in TB.
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = n;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        // One decimal only below 10 so the column stays short; rounding away from zero makes 10.5
        // show as "11".
        string s = u == 0 ? v.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : v < 10 ? v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            : Math.Round(v, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return s + " " + units[u];
    }

    /// <summary>Set once the download was cancelled because the disk was
    /// almost full; the partial file stays where it is.</summary>
    public bool StoppedForDisk { get; private set; }
    public long StoppedAt { get; private set; }

    /// <param name="owner">the tab that started the download.</param>
    internal WebDownload(int id, CoreWebView2DownloadOperation op, object? owner = null)
    {
        Id = id;
        _op = op;
        Owner = owner;
        FilePath = op.ResultFilePath ?? "";
        Name = Path.GetFileName(FilePath);
        // Reads the state before any event fires so the first binding shows real numbers, and runs
        // the first disk check at 0 bytes.
        Read();
        GuardDisk();
        op.BytesReceivedChanged += (_, _) => Changed();
        op.StateChanged += (_, _) =>
        {
            Changed();
            if (!IsActive)
                AppLog.Write("web", $"download #{Id} {State}: {FilePath} ({Received} bytes)");
        };
    }

    public static WebDownloadState StateOf(CoreWebView2DownloadState state, CoreWebView2DownloadInterruptReason reason, bool canResume)
    {
        // An in-progress state with an interrupt reason falls through to the checks below, which
        // sort it as cancelled, paused or failed.
        if (state == CoreWebView2DownloadState.InProgress && reason == CoreWebView2DownloadInterruptReason.None) return WebDownloadState.InProgress;
        if (state == CoreWebView2DownloadState.Completed) return WebDownloadState.Completed;
        if (reason == CoreWebView2DownloadInterruptReason.UserCanceled) return WebDownloadState.Cancelled;
        // An interrupted download that WebView2 can still resume counts as paused, not failed.
        if (reason == CoreWebView2DownloadInterruptReason.UserPaused || canResume) return WebDownloadState.Paused;
        return WebDownloadState.Failed;
    }

    private bool SafeCanResume()
    {
        // CanResume throws once the operation is gone; that is read as "cannot resume".
        try { return _op.CanResume; } catch { return false; }
    }

    /// <summary>The tab this download started in.</summary>
    internal object? Owner { get; }

    /// <summary>The tab is closing: the row is marked failed and keeps its
    /// record instead of vanishing.</summary>
    internal void OwnerClosed()
    {
        _ownerClosed = true;
        State = WebDownloadState.Failed;
        Changed();
    }

    private void Read()
    {
        // After the tab closes, the operation is not read again, so the Failed state set by
        // OwnerClosed is not overwritten.
        if (_ownerClosed) return;
        try
        {
            Received = _op.BytesReceived;
            Total = _op.TotalBytesToReceive is { } t ? (long)t : 0;
            // Decided before Total and Received are used by the status text, so all three come
            // from the same read.
            State = StateOf(_op.State, _op.InterruptReason, SafeCanResume());
        }
        catch
        {
            // The operation can be gone already (browser torn down).
            if (IsActive)
                State = WebDownloadState.Failed;
        }
    }

    /// <summary>A transfer state that changed outside the download's own
    /// events.</summary>
    internal void Refresh() => Changed();

    /// <summary>Looks up the free disk space once every 8 MiB received and
    /// cancels the transfer when it must stop; the partial file stays on disk.</summary>
    private void GuardDisk()
    {
        // Only one free-space lookup runs at a time; the next is due 8 MiB past the bytes counted
        // when this one started, so a 20 MiB transfer checks at 0, 8 and 16 MiB.
        if (!IsActive || StoppedForDisk || _diskLookRunning || Received < _nextDiskLook) return;
        _diskLookRunning = true;
        _nextDiskLook = Received + 8L * 1024 * 1024;
        string folder = Path.GetDirectoryName(FilePath) ?? "";
        // Captured here, on the thread that raised the event, so the verdict is posted back to
        // that thread and not to the pool thread.
        var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // GetDiskFreeSpaceEx on a slow or dead network drive can hang for
        // seconds: off the UI thread, never in a BytesReceivedChanged.
        Task.Run(() =>
        {
            (long, long) space = (-1, -1);
            // A failed lookup leaves (-1, -1), and that pair is still handed to the verdict.
            try { space = WebDownloads.DiskSpaceForTests?.Invoke(folder) ?? DownloadSizeCap.SpaceOf(folder); } catch { }
            // Posted asynchronously so the verdict runs on the UI thread; if the dispatcher has
            // shut down the result is dropped.
            try { ui.BeginInvoke(() => DiskLooked(space.Item1, space.Item2)); } catch { }
        });
    }

    /// <summary>The verdict for this step: keep going, or stop the transfer.</summary>
    private void DiskLooked(long free, long total)
    {
        // Cleared first so a later step can start a new lookup even when this verdict returns
        // early.
        _diskLookRunning = false;
        // A transfer that finished, or was paused or cancelled while the lookup ran, is left
        // alone.
        if (!IsActive || !DownloadSizeCap.WebDownloadMustStop(Received, Declared, free, total))
            return;
        StoppedForDisk = true;
        StoppedAt = Received;
        AppLog.Write("web", $"download #{Id} stopped: {free} bytes free of {total}, " +
            $"{Received} of {Declared} received");
        // The cancel raises StateChanged, which reads the state back as cancelled; the explicit
        // Changed below also refreshes the disk flag in the row.
        try { _op.Cancel(); } catch { }
        Changed();
    }

    /// <summary>What the server says this file comes to; 0 while unknown.</summary>
    private long Declared
    {
        get
        {
            try
            {
                // TotalBytesToReceive is unsigned; values above long.MaxValue are clamped rather
                // than wrapped to a negative size.
                return _op.TotalBytesToReceive is { } t ? (t > long.MaxValue ? long.MaxValue : (long)t) : 0;
            }
            catch { return 0; }
        }
    }

    private void Changed()
    {
        Read();
        GuardDisk();
        // Every derived property is raised together because each depends on State, Received or
        // Total.
        foreach (var p in new[] { nameof(State), nameof(Received), nameof(Total), nameof(IsActive), nameof(IsFinished), nameof(IsCompleted), nameof(CanPause), nameof(CanResumeNow), nameof(IsIndeterminate), nameof(Percent), nameof(Status), nameof(StoppedForDisk) })
            OnPropertyChanged(p);
    }

    // -------------------------------------------------------- the row buttons

    public void Pause()
    {
        try { if (CanPause) _op.Pause(); } catch { }
        Changed();
    }

    public void Resume()
    {
        try { if (SafeCanResume()) _op.Resume(); } catch { }
        Changed();
    }

    public void Cancel()
    {
        try { if (IsActive) _op.Cancel(); } catch { }
        Changed();
    }

    /// <summary>Opens the file with its own association — only once it is
    /// whole on disk, never for a partial one.</summary>
    public void Open()
    {
        if (!IsCompleted || !File.Exists(FilePath)) return;
        // Executables are never started from here, even when completed.
        if (RemoteFileGuard.IsExecutable(FilePath))
        {
            // An executable is not run: point at the file instead.
            AppLog.Write("web", $"download #{Id} is executable - shown in its folder");
            ShowInFolder();
            return;
        }
        try { Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Write("web", $"download #{Id} open failed: {ex.Message}"); }
    }

    /// <summary>Reveals the file in Explorer with it selected.</summary>
    public void ShowInFolder()
    {
        bool exists = File.Exists(FilePath);
        AppLog.Write("web", $"download #{Id} show in folder: {FilePath} (exists: {exists})");
        try
        {
            if (exists)
                Process.Start("explorer.exe", "/select,\"" + FilePath + "\"");
            else
                WebDownloads.OpenFolder(); // the file is gone: at least show the folder
        }
        catch (Exception ex) { AppLog.Write("web", $"download #{Id} show failed: {ex.Message}"); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
