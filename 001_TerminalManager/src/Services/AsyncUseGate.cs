using System;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>
/// Lets operations enter until the gate closes; closing cancels
/// <see cref="Closing"/> and completes once the last lease is disposed.
/// </summary>
internal sealed class AsyncUseGate
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _closing = new();
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _users;
    private bool _closed;

    public CancellationToken Closing => _closing.Token;

    public Lease? TryEnter()
    {
        lock (_gate)
        {
            if (_closed) return null;
            // Counted under the lock with the _closed check, so no lease can start after
            // CloseAsync found zero users.
            _users++;
            return new Lease(this);
        }
    }

    public Task CloseAsync()
    {
        bool drained;
        lock (_gate)
        {
            _closed = true;
            drained = _users == 0;
        }
        // Racing close requests must not throw their cancellation aggregate.
        try { _closing.Cancel(); }
        catch (AggregateException) { }
        // With leases still out, completion waits for the last Exit; repeated CloseAsync calls
        // return the same task.
        if (drained) _drained.TrySetResult();
        return _drained.Task;
    }

    private void Exit()
    {
        bool drained;
        lock (_gate)
        {
            _users--;
            drained = _closed && _users == 0;
        }
        if (drained) _drained.TrySetResult();
    }

    internal sealed class Lease : IDisposable
    {
        private AsyncUseGate? _owner;

        internal Lease(AsyncUseGate owner) => _owner = owner;

        /// <summary>
        /// The exchange makes a second Dispose a no-op, so the user count is decremented only once
        /// per lease.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Exit();
    }
}
