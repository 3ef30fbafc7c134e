using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using TerminalManager.Services;

namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// The dedicated STA thread that owns the Windows clipboard for the RDP file transfer.
/// OLE finishes a deferred <c>IDataObject.GetData</c> call on the thread that OWNS the clipboard
/// object, which must therefore be alive for the whole time the Windows client may read the data: the
/// caller's own STA thread runs a WPF dispatcher, so a paste blocks on it and cannot be received, while a
/// thread that returns right after <c>OleSetClipboard</c> lets RPC_E_DISCONNECTED tear the clipboard down
/// before the paste arrives.
/// </summary>
/// <remarks>
/// The thread's life is not timed to the paste: a clipboard owner must stay alive until the clipboard
/// changes (Microsoft). Its message loop (<c>GetMessage</c>/<c>TranslateMessage</c>/<c>DispatchMessage</c>)
/// is what OLE drives the normal gets through; the only overlap is the in-flight <c>IStream::Read</c> an
/// in-flight paste is parked on, and that one is released from outside the OLE call by
/// <see cref="RdpFileDataObject.Kill"/>, which does not depend on any pump message.
/// </remarks>
public sealed class ClipboardOwnerThread
{
    // Bounded clipboard work: these never make the app's stop/teardown path wait for clipboard data
    // (a read parked in the remote is woken by the session's dispose, which runs after these).
    private static readonly TimeSpan StopJoinTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds how long EnsureStarted, while still holding the start lock, waits for the new thread
    /// to signal Ready; past it the start throws TimeoutException.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(5);

    // Start and Stop are driven by the session's single owner — SessionContainer's WPF thread — so the
    // lock only keeps the start decision consistent with a concurrent read of the pump.
    private readonly object _startLock = new();

    /// <summary>
    /// Null until the first Publish, and again after Stop or a failed start; read and replaced only
    /// under the start lock, so another reader never sees a pump that has not yet signalled Ready.
    /// </summary>
    private Pump? _pump;

    #region Pump

    /// <summary>
    /// Published is touched only on the owner thread (inside queued jobs and after the loop ends),
    /// so it needs no lock.
    /// </summary>
    private sealed class Pump
    {
        public Thread? Thread;
        /// <summary>
        /// Written by the owner thread before Ready is set; callers get the pump only after Ready,
        /// so a message is never posted to thread id 0.
        /// </summary>
        public uint ThreadId;
        public readonly ConcurrentQueue<Action> Work = new();
        public readonly ManualResetEventSlim Ready = new(false);
        public RdpFileDataObject? Published;
    }

    /// <summary>WM_APP: work the owner thread runs inside its own message loop, so the OLE clipboard
    /// calls happen on the one STA thread that owns the clipboard object.</summary>
    private const uint WM_APP_WORK = 0x8000;
    private const uint WM_QUIT = 0x0012;
    private const uint PM_NOREMOVE = 0;

    #endregion

    #region Native interop

    /// <summary>
    /// Field order and widths have to match the Win32 MSG structure, because GetMessage and
    /// PeekMessage write into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nuint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x; public int y; }

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hWnd, uint msgFilterMin, uint msgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG msg, nint hWnd, uint msgFilterMin, uint msgFilterMax, uint removeMsg);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG msg);

    /// <summary>Wakes the owner thread's loop for a queued job and tells it to leave the loop; the thread id
    /// identifies it without a window/message-queue handle.</summary>
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nuint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(nint pvReserved);

    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();

    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard(IDataObject? dataObject);

    [DllImport("ole32.dll")]
    private static extern int OleIsCurrentClipboard(IDataObject dataObject);

    #endregion
    public void Publish(RdpFileDataObject dataObject)
    {
        ArgumentNullException.ThrowIfNull(dataObject);
        // Throws TimeoutException if the owner thread does not come up; nothing is queued in that
        // case.
        var pump = EnsureStarted();
        // OLE forbids setting the clipboard to a data object that is already set, so the superseded
        // one is killed before its replacement is offered — and the supersede happens on the owner
        // thread, as every clipboard call does.
        Post(pump, () =>
        {
            pump.Published?.Kill();
            pump.Published = dataObject;
            OleSetClipboard(dataObject);
        });
    }

    /// <summary>
    /// Gives up this session's hold on the clipboard if it still has it: releases the deferred read
    /// and clears the clipboard only when it still holds this data, so a successor clipboard that
    /// already replaced it is never cleared out from under it. The caller runs this before
    /// <see cref="Stop"/> — <see cref="Stop"/> deliberately does NOT join for an in-flight paste, so
    /// the kill has to land before the loop does.
    /// </summary>
    /// <remarks>
    /// Teardown needs this SYNCHRONOUSLY: a clipboard owner must stay alive until the clipboard is
    /// overwritten (Microsoft), so an asynchronous release that lost to the end of the process would
    /// leave a stale deferred clipboard naming this host — the next paste would then reconnect to a
    /// host that is gone and hang on the dead server. The round trip is bounded: the
    /// only thing it waits behind is the OLE call itself, and the held <see cref="IDataObject"/>'s
    /// kill already released any deferred read it was serving.
    /// </remarks>
    public void ClearIfOurs()
    {
        Pump? pump;
        lock (_startLock)
        {
            pump = _pump;
        }

        // No pump means no owner thread is running for this instance, so nothing is held that
        // could be released.
        if (pump is null) return;
        try
        {
            RunSync(pump, () =>
            {
                var published = pump.Published;
                // OleIsCurrentClipboard returns S_OK (0) only while this object is still the
                // clipboard; any other result means another copy replaced it, and that clipboard
                // is left alone.
                if (published is not null && OleIsCurrentClipboard(published) == 0)
                {
                    OleSetClipboard(null);
                }
                // Killed even when it is no longer current, so any deferred read it is still
                // serving is released either way.
                pump.Published?.Kill();
                pump.Published = null;
            });
        }
        catch (Exception ex)
        {
            // Bounded and best effort: Stop below still ends the thread.
            AppLog.Write("rdp", $"clipboard: could not clear the clipboard before teardown — {ex.Message}");
        }
    }

    #region Lifecycle

    /// <summary>
    /// Starts the thread on first use, lazily: a session that never copies never creates one. The pump is
    /// returned only once ready, so a caller never acts on a half-initialised one.
    /// </summary>
    private Pump EnsureStarted()
    {
        lock (_startLock)
        {
            var existing = _pump;
            if (existing is not null) return existing;

            var pump = new Pump();
            // Background, so a thread that outlives Stop's bound does not keep the process alive;
            // the STA apartment has to be set before Start.
            var thread = new Thread(() => Run(pump)) { IsBackground = true, Name = "RDP clipboard owner" };
            thread.SetApartmentState(ApartmentState.STA);
            pump.Thread = thread;
            _pump = pump;
            thread.Start();

            // The lock stays held during this wait, so a concurrent ClearIfOurs or Stop blocks for
            // up to StartTimeout rather than seeing an unready pump.
            if (!pump.Ready.Wait(StartTimeout))
            {
                // A thread that never came up (broken OLE on this box) must not leave the wrapper
                // half-built — the next Publish retries from scratch.
                if (ReferenceEquals(_pump, pump)) _pump = null;
                throw new TimeoutException("the RDP clipboard owner thread did not start");
            }
            return pump;
        }
    }

    /// <summary>Enqueues work for the owner thread and wakes its loop with a posted message.</summary>
    private static void Post(Pump pump, Action action)
    {
        pump.Work.Enqueue(action);
        // The loop drains the whole queue on each wake, so a single wake may run jobs queued by
        // several Posts, in enqueue order.
        PostThreadMessage(pump.ThreadId, WM_APP_WORK, 0, 0);
    }

    /// <summary>
    /// Runs <paramref name="action"/> ON the owner thread and waits for it — the synchronous twin of
    /// <see cref="Post"/>. Called FROM the owner thread it runs inline: a wait there would never be
    /// satisfied, because the thread waiting is the one that must run the job.
    /// </summary>
    private static void RunSync(Pump pump, Action action)
    {
        // Inline when a queued job calls back into this class on the owner thread itself.
        if (Environment.CurrentManagedThreadId == pump.Thread?.ManagedThreadId)
        {
            action();
            return;
        }

        using var done = new ManualResetEventSlim(false);
        Exception? error = null;

        Post(pump, () =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });

        // Bounded like every clipboard call here (StopJoinTimeout): a wedged COM call must not hang
        // the thread that asked (a clipboard owner must not delay teardown).
        if (!done.Wait(StopJoinTimeout))
        {
            throw new TimeoutException("the RDP clipboard owner thread did not respond");
        }
        // A job's exception is caught on the owner thread and rethrown here on the caller, so the
        // loop survives it.
        if (error is not null) throw error;
    }

    /// <summary>
    /// Asks the thread to stop (posts WM_QUIT, which <c>GetMessage</c> turns into a 0 return and so an
    /// exit from the loop) and waits for it, within a bound.
    /// </summary>
    /// <returns>True if the thread ended within the bound.</returns>
    public bool Stop()
    {
        Pump? pump;
        lock (_startLock)
        {
            pump = _pump;
            if (pump?.Thread is null) return true; // never started
            // Cleared under the lock so a later Publish starts a fresh thread instead of posting
            // to the one being stopped.
            _pump = null;
            PostThreadMessage(pump.ThreadId, WM_QUIT, 0, 0);
        }
        // A false result leaves the thread running; as a background thread it does not block
        // process exit.
        return pump.Thread.Join(StopJoinTimeout);
    }

    /// <summary>
    /// Everything the owner thread does. It owns the clipboard until the loop ends, and releases it
    /// before the thread dies: a clipboard owner must stay alive until the clipboard is overwritten
    /// (Microsoft), and a dead owner's entry is a stale clipboard naming a host that is gone.
    /// </summary>
    private static void Run(Pump pump)
    {
        // Has to come before Ready.Set, because callers post to this id as soon as they observe
        // Ready.
        pump.ThreadId = GetCurrentThreadId();
        // The OLE clipboard calls on this thread need OLE initialised here; it is paired with
        // OleUninitialize after the loop.
        OleInitialize(0);
        // A message queue lives per-thread: this forces it to exist so WM_QUIT and every posted job
        // are guaranteed to be queued before the thread signals it is ready.
        PeekMessage(out _, 0, 0, 0, PM_NOREMOVE);
        pump.Ready.Set();

        while (true)
        {
            var result = GetMessage(out var msg, 0, 0, 0);
            if (result <= 0) break; // 0 = WM_QUIT, -1 = error: either way the thread is done

            // Thread messages carry no window, so hwnd 0 separates the posted jobs from window
            // messages, which fall through to dispatch.
            if (msg.hwnd == 0 && msg.message == WM_APP_WORK)
            {
                while (pump.Work.TryDequeue(out var action))
                {
                    // One bad job must not kill the loop: every other job — and the clipboard itself —
                    // lives on this thread.
                    try { action(); } catch { }
                }
                continue;
            }

            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }

        // Reached both on WM_QUIT and on a GetMessage error, so the published set is killed before
        // OLE shuts down on this thread.
        pump.Published?.Kill();
        pump.Published = null;
        OleUninitialize();
    }

    #endregion
}
