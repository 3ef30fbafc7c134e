using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services
{
    /// <summary>
    /// Where an Owner choice comes from: a list already in hand, the way to
    /// ask the gateway for one, and whether the window is offline.
    /// </summary>
    public sealed record OwnerListSource(
        (IReadOnlyList<(int Id, string Name)> Owners, int? Current)? Ready,
        OwnerListFetch Load,
        bool Offline);

    /// <summary>
    /// The asking and the answering: a failed asking comes back as the
    /// empty list, and nothing is delivered once the load is closed.
    /// </summary>
    public sealed class OwnerListLoad
    {
        private static readonly (IReadOnlyList<(int Id, string Name)> Owners, int? Current) None =
            (System.Array.Empty<(int, string)>(), null);

        private readonly OwnerListFetch _fetch;
        private readonly CancellationTokenSource _cts = new();

        // Volatile: the background task polls this as its guard while the
        // foreground thread may set it at any time.
        private volatile bool _closed;

        public OwnerListLoad(OwnerListFetch fetch) => _fetch = fetch;

        /// <summary>
        /// Ask on a background thread and hand the answer back through
        /// <paramref name="post"/> -- the window's dispatcher -- where
        /// <paramref name="deliver"/> still runs only while the load is
        /// open.  A failed asking comes back as the empty answer.
        /// </summary>
        public Task Start(System.Action<System.Action> post,
                          System.Action<(IReadOnlyList<(int Id, string Name)> Owners, int? Current)> deliver)
        {
            return Task.Run(() =>
            {
                (IReadOnlyList<(int Id, string Name)> Owners, int? Current) list;
                // Any failure, including the cancellation from Close, becomes the empty list
                // instead of a faulted task.
                try { list = _fetch(_cts.Token); }
                catch (System.Exception) { list = None; }
                // Checked twice: here to skip posting after Close, and again inside the posted
                // action because Close may run between the post and its execution.
                if (_closed) return;
                try
                {
                    post(() => { if (!_closed) deliver(list); });
                }
                catch (System.Exception)
                {
                    // The window may already be gone.
                }
            });
        }

        /// <summary>Stop for good: the window does not wait for what comes back.</summary>
        public void Close()
        {
            _closed = true;
            // Cancel runs on a pool thread so that callbacks registered on the token never run on
            // the closing window's thread.
            Task.Run(() =>
            {
                try { _cts.Cancel(); } catch (System.Exception) { }
            });
        }
    }
}
