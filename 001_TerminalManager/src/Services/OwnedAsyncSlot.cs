using System;
using System.Threading.Tasks;

namespace TerminalManager.Services
{
    /// <summary>
    /// One value that one flow owns, no matter how the work around it is
    /// cancelled or how late it answers.
    /// <para>
    /// One Close here reads the value and clears it as one step, under one
    /// lock, so the value is closed once and is never readable again
    /// afterwards.
    /// </para>
    /// </summary>
    internal sealed class OwnedAsyncSlot<T> where T : class, IAsyncDisposable
    {
        private readonly object _gate = new object();
        private T? _value;
        private bool _closed;

        /// <summary>The value right now, if any.</summary>
        public T? Value { get { lock (_gate) return _value; } }

        /// <summary>Whether Close has already run.</summary>
        public bool IsClosed { get { lock (_gate) return _closed; } }

        /// <summary>
        /// Offer a value.  True when it was kept; false when the flow is
        /// already closed, in which case it was closed here and the caller
        /// treats its work as failed.  A previous value is closed before
        /// this returns.
        /// </summary>
        public async ValueTask<bool> TryPublishAsync(T value)
        {
            ArgumentNullException.ThrowIfNull(value);
            T? replaced;
            bool published;
            lock (_gate)
            {
                if (_closed)
                {
                    replaced = value;
                    published = false;
                }
                else
                {
                    // Publishing the value already held must not close it; only a different
                    // earlier value is handed back to be closed.
                    replaced = ReferenceEquals(_value, value) ? null : _value;
                    _value = value;
                    published = true;
                }
            }

            // Disposal runs outside the lock, so a slow DisposeAsync never holds the gate against
            // Close or another publish.
            if (replaced is not null)
                await replaced.DisposeAsync().ConfigureAwait(false);
            // A Close that ran while the old value was being disposed has taken the new value, so
            // the answer is checked again rather than trusting published.
            lock (_gate)
                return published && !_closed;
        }

        /// <summary>Close once; closes what it just took and keeps nothing.</summary>
        public async ValueTask CloseAsync()
        {
            T? current;
            lock (_gate)
            {
                // Closed is set in the same step that takes the value, so a publish arriving
                // afterwards sees closed and closes its own value instead.
                _closed = true;
                current = _value;
                _value = null;
            }
            if (current is not null)
                await current.DisposeAsync().ConfigureAwait(false);
        }
    }
}
