using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>
/// Writes values in order on one background worker.
///
/// While a value is still waiting, a new value with the same key replaces it
/// in place, so the newest one is written. A value given to
/// <see cref="WriteNow"/> goes ahead of the ordinary ones and its caller
/// waits until it has been written.
/// </summary>
public sealed class CoalescingWriter<T> : IDisposable
{
    /// <summary>
    /// Shared key used when no coalesceBy is given, so every value replaces the last waiting one
    /// and at most one is queued.
    /// </summary>
    private static readonly object OneState = new();
    private readonly Action<T> _write;
    private readonly Action<Exception>? _onError;
    private readonly Func<T, object>? _coalesceBy;

    private readonly object _gate = new();
    private readonly ManualResetEventSlim _idle = new(initialState: true);
    private readonly List<Entry> _pending = new();
    private bool _running;

    private sealed class Entry
    {
        public required object Key { get; init; }
        public required T Value { get; set; }
        public List<TaskCompletionSource<bool>>? Waiters { get; set; }
    }

    /// <summary><paramref name="write"/> is called for each value, in order,
    /// one at a time. <paramref name="onError"/> is told about a failed write
    /// of a posted value; the writes behind it go on. Without
    /// <paramref name="coalesceBy"/> all values share one key.</summary>
    public CoalescingWriter(Action<T> write, Action<Exception>? onError = null,
        Func<T, object>? coalesceBy = null)
    {
        _write = write;
        _onError = onError;
        _coalesceBy = coalesceBy;
    }

    /// <summary>Fire and forget.</summary>
    public void Post(T value) => Enqueue(value, null);

    /// <summary>Queues <paramref name="value"/> ahead of every ordinary value
    /// and blocks until it has been written; a failed write is rethrown.</summary>
    public void WriteNow(T value)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(value, done);
        done.Task.GetAwaiter().GetResult();
    }

    private void Enqueue(T value, TaskCompletionSource<bool>? waiter)
    {
        // A null key from coalesceBy also falls back to the shared key.
        var key = _coalesceBy?.Invoke(value) ?? OneState;
        lock (_gate)
        {
            // Keys compare with object.Equals, so a key type needs value equality for coalescing
            // to work.
            var unwritten = _pending.FindIndex(p => Equals(p.Key, key));
            if (unwritten >= 0)
            {
                var entry = _pending[unwritten];
                // The replaced entry keeps its queue position, so a newer value may be written
                // before values posted after the older one.
                entry.Value = value;
                // A waiter joining a value that had none moves it ahead of
                // the ordinary values.
                if (waiter != null && entry.Waiters == null)
                {
                    _pending.RemoveAt(unwritten);
                    entry.Waiters = new List<TaskCompletionSource<bool>> { waiter };
                    // Inserted at the end of the waited-for entries, so synchronous writes stay
                    // first-come among themselves.
                    _pending.Insert(FirstOrdinaryValue(), entry);
                }
                else if (waiter != null)
                    entry.Waiters!.Add(waiter);
            }
            else if (waiter != null)
                _pending.Insert(FirstOrdinaryValue(),
                    new Entry { Key = key, Value = value, Waiters = new() { waiter } });
            else
                _pending.Add(new Entry { Key = key, Value = value });
            // Reset inside the lock so WaitIdle cannot see idle between enqueueing and the worker
            // starting.
            _idle.Reset();
            // Only one worker thread exists at a time; _running is cleared under the same lock
            // when the queue empties.
            if (_running) return;
            _running = true;
        }
        // If no thread can be started, fail what is queued rather than leave
        // it with nobody to drain it.
        try
        {
            new Thread(Drain) { IsBackground = true, Name = "CoalescingWriter" }.Start();
        }
        catch (Exception ex)
        {
            FailEverything(ex);
        }
    }

    /// <summary>The index of the first entry nobody waits for; waited-for
    /// entries keep their order among themselves ahead of it.</summary>
    private int FirstOrdinaryValue()
    {
        var i = 0;
        while (i < _pending.Count && _pending[i].Waiters != null) i++;
        return i;
    }

    /// <summary>
    /// Each entry is removed under the lock but written outside it, so Post and WriteNow never wait
    /// on a slow write.
    /// </summary>
    private void Drain()
    {
        Entry? current = null;
        try
        {
            while (true)
            {
                lock (_gate)
                {
                    if (_pending.Count == 0)
                    {
                        _running = false;
                        _idle.Set();
                        return;
                    }
                    current = _pending[0];
                    _pending.RemoveAt(0);
                }
                Exception? writeFailure = null;
                // A failing write is caught so the entries behind it are still written.
                try { _write(current.Value); }
                catch (Exception ex) { writeFailure = ex; }
                if (current.Waiters != null)
                {
                    foreach (var waiter in current.Waiters)
                    {
                        // A waited-for value's failure goes only to its waiters, not to onError.
                        if (writeFailure != null) waiter.TrySetException(writeFailure);
                        else waiter.TrySetResult(true);
                    }
                }
                else if (writeFailure != null)
                {
                    try { _onError?.Invoke(writeFailure); } catch { /* a reporter must not kill the worker */ }
                }
                current = null;
            }
        }
        catch (Exception ex)
        {
            // The worker itself failed: fail the entry in hand and
            // everything still queued.
            FailEverything(ex, current);
        }
    }

    /// <summary>Takes everything queued, plus <paramref name="current"/> if
    /// given, fails their waiters with <paramref name="ex"/>, marks the
    /// writer idle if nothing new arrived, and reports the failure.</summary>
    private void FailEverything(Exception ex, Entry? current = null)
    {
        List<Entry> unwritten;
        lock (_gate)
        {
            unwritten = new List<Entry>(_pending);
            _pending.Clear();
            _running = false;
        }
        // The entry in hand goes first so its waiters also fail.
        if (current != null) unwritten.Insert(0, current);

        foreach (var entry in unwritten)
        {
            if (entry.Waiters != null)
                foreach (var waiter in entry.Waiters) waiter.TrySetException(ex);
        }
        lock (_gate)
        {
            // Another Enqueue may have started a new worker after the first lock; then the writer
            // is not idle.
            if (_pending.Count == 0 && !_running)
            {
                try { _idle.Set(); } catch { /* already disposed */ }
            }
        }
        try { _onError?.Invoke(ex); } catch { /* a reporter must not throw from here */ }
    }

    /// <summary>Waits until the worker is idle.</summary>
    public bool WaitIdle(TimeSpan timeout) => _idle.Wait(timeout);

    /// <summary>Queued but not yet written.</summary>
    public int PendingCount
    {
        get
        {
            lock (_gate) return _pending.Count;
        }
    }

    /// <summary>Queued values that a caller is waiting for.</summary>
    public int PendingSynchronousCount
    {
        get
        {
            lock (_gate) return _pending.Count(p => p.Waiters != null);
        }
    }

    /// <summary>
    /// Values still queued are not drained or failed here.
    /// </summary>
    public void Dispose() => _idle.Dispose();
}
