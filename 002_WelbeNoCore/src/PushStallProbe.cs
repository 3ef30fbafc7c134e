using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelbeNo.Core;

/// <summary>
/// A one-shot countdown that fires a callback if not disarmed in time.
///
/// Armed on a push that needs watching; any later update response disarms
/// it. Arming again replaces the countdown already running. If the delay
/// elapses first, the callback fires.
/// </summary>
public sealed class PushStallProbe : IDisposable
{
    private readonly Func<CancellationToken, Task> _fire;
    private readonly int _delayMs;
    private readonly object _gate = new();
    private CancellationTokenSource? _pending;

    public PushStallProbe(Func<CancellationToken, Task> fire, int delayMs)
    {
        ArgumentNullException.ThrowIfNull(fire);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(delayMs);
        _fire = fire;
        _delayMs = delayMs;
    }

    /// <summary>
    /// Starts the countdown, replacing any countdown already running.
    /// </summary>
    public void Arm(CancellationToken cancellationToken)
    {
        // Linking to the caller's token lets both disarming and connection cancellation stop the
        // countdown.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationTokenSource? previous;
        lock (_gate)
        {
            // The swap is done under the lock and the cancel outside it, so two racing Arm calls
            // each cancel exactly the source they replaced.
            previous = _pending;
            _pending = source;
        }

        Cancel(previous);
        // Fire-and-forget: RunAsync swallows every exception, so the discarded task never faults
        // unobserved.
        _ = RunAsync(source.Token, cancellationToken);
    }

    /// <summary>
    /// Cancels the countdown, if one is running. Called when any update
    /// response arrives — the push no longer needs watching.
    /// </summary>
    public void Disarm()
    {
        CancellationTokenSource? pending;
        lock (_gate)
        {
            pending = _pending;
            _pending = null;
        }

        Cancel(pending);
    }

    public void Dispose() => Disarm();

    private async Task RunAsync(CancellationToken countdown, CancellationToken send)
    {
        try
        {
            await Task.Delay(_delayMs, countdown).ConfigureAwait(false);
            // The callback receives the caller's token, not the countdown token, so a Disarm
            // arriving mid-send does not cancel the send itself.
            await _fire(send).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Cancellation is the normal outcome (disarmed, superseded, or
            // disposed). A firing that cannot reach the live connection is
            // reported by that connection's own write failure.
        }
    }

    /// <summary>
    /// Cancellation and disposal happen once per source, because each source is removed from
    /// _pending before being passed here.
    /// </summary>
    private static void Cancel(CancellationTokenSource? source)
    {
        if (source is null)
        {
            return;
        }

        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        source.Dispose();
    }
}
