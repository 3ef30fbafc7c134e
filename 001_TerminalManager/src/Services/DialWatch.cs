using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>
/// Runs the teardown after a dial task ends and observes its fault, so neither goes unseen.
/// </summary>
public static class DialWatch
{
    /// <summary>
    /// Runs <paramref name="ended"/> when <paramref name="dial"/> ends, whether or not it faulted,
    /// and logs a fault rather than rethrowing it.
    /// </summary>
    /// <param name="scheduler">
    /// The scheduler the continuation runs on, usually the caller's synchronization context.
    /// </param>
    /// <param name="log">One line per fault; its own failures are swallowed.</param>
    public static Task After(Task dial, Action ended, TaskScheduler scheduler, Action<Exception> log)
        => dial.ContinueWith(t =>
        {
            // Reading t.Exception marks the fault observed, so it is not raised later as an
            // unobserved task exception. GetBaseException unwraps the AggregateException.
            if (t.Exception is { } ex) Report(log, ex.GetBaseException());
            // Runs even when the dial faulted or was cancelled, and after the fault is logged.
            try { ended(); }
            catch (Exception e) { Report(log, e); }   // a teardown throw is as unobservable as the one above
        }, CancellationToken.None, TaskContinuationOptions.None, scheduler);

    private static void Report(Action<Exception> log, Exception e)
    {
        // A null log drops faults silently.
        try { log?.Invoke(e); }
        catch { /* a failing log hook must not become the dial's unobserved exception */ }
    }
}
