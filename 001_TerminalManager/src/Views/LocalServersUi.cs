using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TerminalManager.Services;
using TerminalManager.Services.LocalServers;

namespace TerminalManager.Views;

/// <summary>
/// The main window's handle on the on-device servers: the one shared <see cref="LocalServerManager"/>
/// (so the manager window and everything else drive the <b>same</b> instances), the manager window
/// itself, the "is it running?" signal, and the exit-time <c>stop everything</c>.
/// </summary>
public static class LocalServersUi
{
    private static LocalServerManager? _manager;
    private static LocalServersWindow? _window;

    /// <summary>True once anything asked for the manager.</summary>
    public static bool IsCreated => _manager != null;

    /// <summary>Fired whenever the manager reports a change.</summary>
    public static event Action? RunningChanged;

    /// <summary>The shared, lazily-created manager (its <c>Changed</c> is bridged to
    /// <see cref="RunningChanged"/> the first time anything asks for it).</summary>
    public static LocalServerManager Manager
    {
        get
        {
            if (_manager != null) return _manager;
            var m = LocalServerManager.Instance;
            // The bridge is attached only on the first call, because later calls return at the
            // check above. The event argument is dropped; subscribers get no payload.
            m.Changed += _ => RunningChanged?.Invoke();
            _manager = m;
            return m;
        }
    }

    /// <summary>
    /// Reports 0 before anything has asked for the manager, and never creates one.
    /// </summary>
    public static int RunningCount => _manager?.RunningCount ?? 0;

    /// <summary>Opens (or focuses) the manager window. Idempotent.</summary>
    public static void ShowWindow(Window? owner)
    {
        if (_window != null)
        {
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
            return;
        }
        var w = new LocalServersWindow(Manager);
        // An owner that is not yet loaded is not assigned, so the window opens unowned instead.
        if (owner is { IsLoaded: true }) w.Owner = owner;
        // The old window clears the field only if it is still the current one, so a late Closed
        // cannot wipe a newer window.
        w.Closed += (_, _) => { if (ReferenceEquals(_window, w)) _window = null; };
        _window = w;
        w.Show();
    }

    /// <summary>PAM gateway mode is on → stop every running local server on a background thread.
    /// No-op if nothing is running, or while PAM gateway mode is off.</summary>
    public static void StopIfPamGateway()
    {
        // Reads the field once, so a concurrent UseForTests cannot change the manager between the
        // checks and the stop.
        var m = _manager;
        if (m == null || m.RunningCount == 0 || !SettingsService.IsPamGatewayMode) return;
        // Whichever caller swaps 0 to 1 owns the chain. The finally below resets it to 0, so a
        // later call can start a fresh stop even after a failure.
        if (Interlocked.Exchange(ref _pamStopInFlight, 1) == 1) return;   // one stop chain at a time
        _ = Task.Run(async () =>
        {
            // pamMode is already known to be true at this point. The overload takes it as a
            // parameter so the chain can be tested without the setting.
            try { await StopIfPamGateway(m, pamMode: true); }
            finally { Interlocked.Exchange(ref _pamStopInFlight, 0); }
        });
    }

    /// <summary>Serialises <see cref="StopIfPamGateway()"/>' background stop chains.</summary>
    private static int _pamStopInFlight;

    /// <summary>The stop chain behind <see cref="StopIfPamGateway()"/>, against a specific manager.</summary>
    internal static async Task StopIfPamGateway(LocalServerManager manager, bool pamMode)
    {
        if (!pamMode || manager == null || manager.RunningCount == 0) return;
        AppLog.Write("LocalServers", $"PAM gateway mode: stopping {manager.RunningCount} running local server(s).");
        try { await manager.StopAllAsync(); }
        catch (Exception ex) { AppLog.Write("LocalServers", $"Stopping the servers for PAM gateway mode failed ({ex.GetType().Name})."); }
    }

    /// <summary>Swaps in a manager built for tests instead of the shared instance.</summary>
    internal static void UseForTests(LocalServerManager manager)
    {
        // Replaces the field directly and skips the RunningChanged bridge that Manager attaches.
        _manager = manager;
    }

    /// <summary>Sign-out → stop every running server on a background thread. No-op when no
    /// manager has been created.</summary>
    public static Task StopForSignOut()
    {
        var m = _manager;
        // When no manager exists, returns a completed task without starting a background task.
        return m == null ? Task.CompletedTask : Task.Run(() => StopForSignOut(m));
    }

    /// <summary>The stop chain behind <see cref="StopForSignOut()"/>, against a specific manager.</summary>
    internal static async Task StopForSignOut(LocalServerManager? manager)
    {
        if (manager == null) return;
        try { await manager.StopAllAsync("signedOut"); }
        catch (Exception ex) { AppLog.Write("LocalServers", $"Stopping the servers at sign-out failed ({ex.GetType().Name})."); }
    }

    /// <summary>Creates the folder if missing (any missing parents) and hands back its absolute path.</summary>
    internal static string PrepareFolder(string folder)
    {
        // A relative folder resolves against the current directory.
        string full = Path.GetFullPath(folder);
        Directory.CreateDirectory(full);
        return full;
    }

    /// <summary>Opens the folder in Explorer, creating it first if it doesn't exist yet.</summary>
    public static void OpenFolder(string folder)
        => Process.Start(new ProcessStartInfo(PrepareFolder(folder)) { UseShellExecute = true });

    /// <summary>App-exit: stop everything we started so nothing outlives the app.
    /// <paramref name="bound"/> caps the wait.</summary>
    public static void StopAllAtExit(TimeSpan bound)
    {
        var m = _manager;
        if (m == null) return;
        try
        {
            // Quit runs on the UI thread: marshal onto the pool so async lock
            // continuations that need thread-affine teardown are not stranded.
            if (!Task.Run(() => m.StopAllAsync()).Wait(bound))
                AppLog.Write("LocalServers", $"Stopping the servers at exit took longer than {bound.TotalSeconds:0} s; exiting anyway.");
        }
        catch (Exception ex) { AppLog.Write("LocalServers", $"Stopping the servers at exit failed ({ex.GetType().Name})."); }
    }
}
