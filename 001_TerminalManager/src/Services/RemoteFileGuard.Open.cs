using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using TerminalManager.Localization;

namespace TerminalManager.Services;

public static partial class RemoteFileGuard
{
    /// <summary>True (after telling the user) when the file would run as a program if opened, so it is not opened.</summary>
    public static bool RefusesToOpen(string path, Window? owner = null)
    {
        if (!IsExecutable(path)) return false;
        var text = LocalizationService.T("\"{0}\" is a program or script and is not opened from here. Save it and check it first.", Path.GetFileName(path));
        var caption = LocalizationService.T("Open");
        if (owner != null) MessageBox.Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    /// <summary>Marks a local copy as downloaded from the internet (the Zone.Identifier stream Windows reads before opening it).</summary>
    public static void MarkAsFromInternet(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    /// <summary>Opens the file with its associated program; false when none could be started.</summary>
    public static bool TryOpenEditor(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); return true; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException) { return false; }
    }

    /// <summary>Stops, forgets and closes a watcher that no longer has an edited file behind it.</summary>
    public static void DiscardEditWatcher(FileSystemWatcher watcher, List<FileSystemWatcher> watchers)
    {
        watchers.Remove(watcher);
        try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
    }

    /// <summary>
    /// Runs an upload once changes have settled: every trigger restarts the wait, and a trigger during
    /// an upload runs one more after it, so the last version always reaches the server.
    /// </summary>
    public sealed class DebouncedReupload
    {
        private readonly Func<Task> _upload;
        private readonly TimeSpan _delay;
        private readonly object _sync = new();
        private CancellationTokenSource? _wait;
        private bool _running, _again;

        public DebouncedReupload(Func<Task> upload, TimeSpan? delay = null)
        {
            _upload = upload;
            _delay = delay ?? TimeSpan.FromMilliseconds(750);
        }

        /// <summary>Notes a change; the upload runs after the delay with no further change.</summary>
        public void Trigger()
        {
            CancellationTokenSource wait;
            lock (_sync)
            {
                _wait?.Cancel();
                _wait = wait = new CancellationTokenSource();
            }
            _ = RunAfterDelayAsync(wait.Token);
        }

        private async Task RunAfterDelayAsync(CancellationToken token)
        {
            try { await Task.Delay(_delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            lock (_sync)
            {
                if (_running) { _again = true; return; }
                _running = true;
            }
            while (true)
            {
                try { await _upload().ConfigureAwait(false); }
                catch (Exception ex) { AppLog.Write("sftp", $"re-upload failed: {ex.Message}"); }
                lock (_sync)
                {
                    if (!_again) { _running = false; return; }
                    _again = false;
                }
            }
        }
    }
}
