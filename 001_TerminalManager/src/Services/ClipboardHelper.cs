using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TerminalManager.Services;

public static class ClipboardHelper
{
    // SECRET clipboard lifecycle. Secrets are marked with the Windows clipboard formats
    // ExcludeClipboardContentFromMonitorProcessing, CanIncludeInClipboardHistory=0 and
    // CanUploadToCloudClipboard=0, and are cleared after the configured number of seconds if still ours.
    private static readonly object _clearLock = new();
    /// <summary>
    /// The timer and pending secret are read and written under _clearLock; the timer itself only
    /// runs on the application dispatcher.
    /// </summary>
    private static DispatcherTimer? _clearTimer;
    private static string? _pendingSecret;
    private static string? _lastSecret;

    /// <summary>Copies to the clipboard, trying both a deferred and a persisted set.
    ///
    /// Succeeds when either call succeeded. When both fail and <paramref name="allowRetry"/> is set, the deferred
    /// set is retried a few times with a short pause in between.</summary>
    public static bool SetText(string text, bool allowRetry = true)
    {
        if (text is null) text = string.Empty;
        // The deferred set goes first so that a failing persisted set can still report success.
        var deferred = TrySet(text, persistAfterExit: false);
        if (TrySet(text, persistAfterExit: true)) return true;
        // Already on the clipboard through the deferred set.
        if (deferred) return true;
        // Callers with a background poller pass allowRetry=false so their tick does not sleep.
        if (!allowRetry) return false;
        for (var i = 0; i < 3; i++)
        {
            // The retry sleeps the calling thread, up to about 180 ms in all.
            Thread.Sleep(60); // something holds the clipboard for an instant, then lets go
            if (TrySet(text, persistAfterExit: false)) return true;
        }
        return false;
    }

    private static bool TrySet(string text, bool persistAfterExit)
    {
        try { Clipboard.SetDataObject(text, persistAfterExit); return true; }
        catch { return false; }
    }

    public static bool SetSecret(string text)
    {
        if (text is null) text = string.Empty;
        // An empty secret is never remembered, so empty clipboard text is never treated as a
        // secret.
        lock (_clearLock) _lastSecret = text.Length == 0 ? null : text;
        var ok = TrySetSecret(text);
        // If the marked copy fails the text still goes on the clipboard, only without the history
        // and cloud markers.
        if (!ok) ok = SetText(text);
        // Clearing is scheduled even when both copies fail; ClearIfStillOurs then finds no match
        // and does nothing.
        ScheduleClear(text);
        return ok;
    }

    /// <summary>True iff the clipboard currently holds something we put there as a secret — either the live
    /// marker formats or the exact text we last copied. Lets paste flows leave a still-pending credential
    /// alone instead of fetching it a second time.</summary>
    public static bool HoldsSecret()
    {
        try { return HoldsSecret(Clipboard.GetDataObject()); } catch { return false; }
    }
    internal static bool HoldsSecret(System.Windows.IDataObject? data)
    {
        if (data is null) return false;
        // Presence of any marker format counts as a secret, whatever its contents.
        if (data.GetDataPresent("ExcludeClipboardContentFromMonitorProcessing")
            || data.GetDataPresent("CanIncludeInClipboardHistory")
            || data.GetDataPresent("CanUploadToCloudClipboard")) return true;
        string? last;
        lock (_clearLock) last = _lastSecret;
        return last is not null && data.GetDataPresent(DataFormats.UnicodeText)
               && data.GetData(DataFormats.UnicodeText) as string == last;
    }

    /// <summary>The clipboard text that may be put on a remote console; null for secrets or non-text.</summary>
    public static string? ForwardableText() => ForwardableClip().Text;

    /// <summary>One snapshot AND the clipboard sequence number it was read at, taken together.
    ///
    /// The number is read before the snapshot and again right after, and a change in between discards the
    /// snapshot, so the text and the number always belong to the same clipboard generation.</summary>
    public static (string? Text, uint Generation) ForwardableClip()
        => ForwardableClip(GetClipboardSequenceNumber, Clipboard.GetDataObject);

    internal static string? ForwardableText(Func<uint> sequenceNumber, Func<IDataObject> snapshot)
        => ForwardableClip(sequenceNumber, snapshot).Text;

    internal static (string? Text, uint Generation) ForwardableClip(Func<uint> sequenceNumber, Func<IDataObject> snapshot)
    {
        try
        {
            var before = sequenceNumber();
            // A clipboard with no number has nothing to key a snapshot against.
            if (before == 0) return (null, 0);
            var text = ForwardableText(snapshot());
            // A change between the two reads means the snapshot may mix generations, so it is
            // dropped.
            return sequenceNumber() == before ? (text, before) : ((string?)null, 0u);
        }
        catch { return (null, 0); }
    }

    /// <summary>The current clipboard sequence number, 0 if it cannot be read.</summary>
    public static uint SequenceNumber()
    {
        try { return GetClipboardSequenceNumber(); }
        catch { return 0; }
    }

    // Resolved from System32 only, so the DLL search order cannot pick up another user32.dll.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.System32)]
    private static extern uint GetClipboardSequenceNumber();

    internal static string? ForwardableText(System.Windows.IDataObject? data)
    {
        try
        {
            if (data is null || HoldsSecret(data)) return null;
            return data.GetDataPresent(DataFormats.UnicodeText) ? data.GetData(DataFormats.UnicodeText) as string : null;
        }
        catch { return null; }
    }

    private static bool TrySetSecret(string text)
    {
        try
        {
            var data = new DataObject();
            data.SetText(text);
            // ExcludeClipboardContentFromMonitorProcessing only needs to be present; the other two
            // take a zero DWORD value.
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[1]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4])); // DWORD 0
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));    // DWORD 0
            Clipboard.SetDataObject(data, false);
            return true;
        }
        catch { return false; }
    }

    private static void ScheduleClear(string secret)
    {
        var seconds = 0;
        try { seconds = SettingsService.Load().ClipboardClearSeconds; } catch { }
        // A zero or negative setting, or an empty secret, cancels any pending clear rather than
        // leaving an older one running.
        if (seconds <= 0 || secret.Length == 0)
        {
            lock (_clearLock) { _clearTimer?.Stop(); _pendingSecret = null; }
            return;
        }
        var app = Application.Current;
        if (app is null) return;
        // DispatcherTimer must be created and started on the UI dispatcher; Invoke blocks until
        // that is done.
        app.Dispatcher.Invoke(new Action(() =>
        {
            lock (_clearLock)
            {
                // A newer secret replaces the pending one and restarts the full interval.
                _pendingSecret = secret;
                if (_clearTimer is null) _clearTimer = CreateTimer(app.Dispatcher);
                _clearTimer.Stop();
                _clearTimer.Interval = TimeSpan.FromSeconds(seconds);
                _clearTimer.Start();
            }
        }));
    }

    private static DispatcherTimer CreateTimer(Dispatcher dispatcher)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
        timer.Tick += (_, _) =>
        {
            string? secret;
            // The timer is one-shot: stop it and take the pending secret under the lock before
            // touching the clipboard.
            lock (_clearLock) { _clearTimer?.Stop(); secret = _pendingSecret; _pendingSecret = null; }
            if (secret is not null) ClearIfStillOurs(secret);
        };
        return timer;
    }

    private static void ClearIfStillOurs(string secret)
    {
        try
        {
            if (!Clipboard.ContainsText()) return;
            // Ordinal match only, so a user's later copy is never cleared.
            if (!string.Equals(Clipboard.GetText(), secret, StringComparison.Ordinal)) return;
            Clipboard.Clear();
            // _lastSecret is forgotten only if no newer secret replaced it meanwhile.
            lock (_clearLock) { if (_lastSecret == secret) _lastSecret = null; }
        }
        catch { }
    }
}
