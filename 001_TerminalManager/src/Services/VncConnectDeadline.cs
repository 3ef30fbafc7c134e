using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>How long a connect may run before the deadline stands down.</summary>
/// <remarks>
/// A question somebody is answering extends the wait, but only up to a grace period — stacked
/// prompts or a stuck window must still be able to end the attempt.
/// </remarks>
public sealed class VncConnectDeadline
{
    const int PersonGraceSeconds = 300;

    // Continuations run asynchronously, so completing a source never runs a waiter inline.
    static System.Threading.Tasks.TaskCompletionSource<T> New<T>()
        => new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Runs a question and announces it to the waiting deadline before it starts; the
    /// announced source completes once the question has been answered.
    /// </summary>
    public T Asking<T>(System.Func<T> question)
    {
        var asked = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Tells the current waiter a question is starting. A waiter that has not yet swapped in a
        // fresh source is still listening on this one.
        System.Threading.Volatile.Read(in _asked).TrySetResult(asked);
        try { return question(); }
        finally { asked.TrySetResult(); }
    }

    System.Threading.Tasks.TaskCompletionSource<System.Threading.Tasks.TaskCompletionSource> _asked = New<System.Threading.Tasks.TaskCompletionSource>();

    public async System.Threading.Tasks.Task<bool> WaitAsync(System.Threading.Tasks.Task connect, System.TimeSpan timeout,
        System.Threading.Tasks.Task? openedPrompt = null)
    {
        // The grace period is at least 300 seconds. A 600-second timeout gives 600, a 30-second
        // one gives 300.
        var grace = System.TimeSpan.FromSeconds(System.Math.Max(timeout.TotalSeconds, PersonGraceSeconds));
        // Without an openedPrompt this task never completes, so that branch of WhenAny cannot
        // fire.
        var noPrompt = openedPrompt ?? new System.Threading.Tasks.TaskCompletionSource().Task;

        // Loop while questions keep getting answered: each answered question restarts the
        // ordinary deadline.
        while (true)
        {
            var asked = System.Threading.Volatile.Read(in _asked);
            var clock = System.Threading.Tasks.Task.Delay(timeout);
            var first = await System.Threading.Tasks.Task.WhenAny(connect, clock, asked.Task, noPrompt)
                .ConfigureAwait(false);

            if (ReferenceEquals(first, connect)) return true;        // connected
            if (ReferenceEquals(first, clock)) return false;         // genuinely nothing: quit for real
            // A prompt opened elsewhere gets one grace period and no restarts.
            if (ReferenceEquals(first, noPrompt)) return await System.Threading.Tasks.Task.WhenAny(
                connect, System.Threading.Tasks.Task.Delay(grace)).ConfigureAwait(false) == connect;

            // A fresh source is swapped in before waiting, so the next question is announced to
            // the next loop turn.
            System.Threading.Volatile.Write(ref _asked,
                New<System.Threading.Tasks.TaskCompletionSource>());
            // The announcement carries the question's own completion source, so this wait cannot
            // hang.
            var answered = await asked.Task.ConfigureAwait(false);

            var second = await System.Threading.Tasks.Task.WhenAny(connect, System.Threading.Tasks.Task.Delay(grace), answered.Task)
                .ConfigureAwait(false);
            if (ReferenceEquals(second, connect)) return true;
            // The question was answered in time, so the loop restarts the ordinary timeout.
            if (!ReferenceEquals(second, answered.Task)) return false; // the grace period ran out
        }
    }
}
