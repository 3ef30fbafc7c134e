/*
 * Detects a server's operating system over an already connected SSH client by running one command
 * that prints /etc/os-release or falls back to `uname -s`, and decides what may be saved as the
 * connection's marks. ProbeAsync runs the blocking Ask on a pool thread under two staged waits.
 * Ask reads capped output through ReadAnswer, uses a liveness check to tell a silent but living
 * session from an unproven one, and Judge settles the final Detection. ShouldProbe and MayRecord
 * gate probing on settings and the row's current marks. A process-wide key set remembers rows that
 * gave no usable answer, so ShouldProbe refuses them until ForgetNoAnswer clears their key.
 */
using System.Collections.Concurrent;
using TerminalManager.Models;
using Renci.SshNet;

namespace TerminalManager.Services;

public static class ServerOsProbe
{
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan LivenessTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Works as a concurrent set (the byte value is unused) shared by all callers for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Unanswered =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    /// <summary>
    /// The key joins database, invariant-culture id and uid with '|', so one row is tracked
    /// separately per database and a null database simply leaves the first part empty.
    /// </summary>
    private static string UnansweredKey(Client row, string? database) =>
        database + "|" + row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + row.Uid;
    /// <summary>
    /// ProbeAsync's first wait is AnswerTimeout plus this, 3.5 s, so Ask's own 3 s deadline
    /// normally fires first and Ask returns its verdict itself.
    /// </summary>
    private static readonly TimeSpan DeadlineGrace = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// The second wait is LivenessTimeout plus this, 3.5 s more, which covers the liveness check
    /// and the command dispose run by Ask's deadline callback.
    /// </summary>
    private static readonly TimeSpan CloseGrace = TimeSpan.FromMilliseconds(1500);
    public const string NoAnswerSystem = "other";

    public static void NoteNoAnswer(Client row, string? database = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Rows with Id 0 or below are never remembered, matching MayRecord, which refuses them.
        if (row.Id > 0)
        {
            Unanswered.TryAdd(UnansweredKey(row, database), 0);
        }
    }

    public static void ForgetNoAnswer(Client row, string? database = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        _ = Unanswered.TryRemove(UnansweredKey(row, database), out _);
    }

    public static bool ShouldProbe(bool settingOn, bool pamMode, bool gatewaySession, bool online, bool mayEdit, Client row, string? database = null) =>
        MayRecord(settingOn, pamMode, gatewaySession, online, mayEdit, row) && !Unanswered.ContainsKey(UnansweredKey(row, database));

    /// <summary>
    /// Every flag must hold, and the row must have no OS yet, no manual OS and no unknown mark
    /// names.
    /// </summary>
    public static bool MayRecord(bool settingOn, bool pamMode, bool gatewaySession, bool online, bool mayEdit, Client row) =>
        settingOn && !pamMode && !gatewaySession && online && mayEdit
        && row is not null
        && row.Id > 0
        && !row.OsManual
        && row.Os is null
        && !row.MarksHoldUnknownNames;

    public static ConnectionMarkValues? MarksToSave(Client row, string? detected)
    {
        ArgumentNullException.ThrowIfNull(row);
        // windows, network and the no-answer value are refused even if IsOs accepts them, so a
        // probe never stores them.
        if (detected is null || !ConnectionMarks.IsOs(detected)
            || detected == "windows" || detected == "network" || detected == NoAnswerSystem)
        {
            return null;
        }
        if (row.OsManual || row.MarksHoldUnknownNames || string.Equals(row.Os, detected, StringComparison.Ordinal))
        {
            return null;
        }
        // An unrecognised OS, icon or colour already on the row stops the save, so those values
        // are never carried into new marks.
        if (row.Os is { } recorded && !ConnectionMarks.IsOs(recorded))
        {
            return null;
        }
        if (row.Icon is { } icon && !ConnectionMarks.IsIcon(icon))
        {
            return null;
        }
        if (row.IconColor is { } color && !ConnectionMarks.IsColor(color))
        {
            return null;
        }
        return new ConnectionMarkValues(detected, false, row.Icon, row.IconColor);
    }

    public static ConnectionMarkValues? MarksForNoAnswer(Client row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Only a row with no OS at all gets the no-answer mark.
        if (row.Os is not null || row.OsManual || row.MarksHoldUnknownNames)
        {
            return null;
        }
        if (row.Icon is { } icon && !ConnectionMarks.IsIcon(icon))
        {
            return null;
        }
        if (row.IconColor is { } color && !ConnectionMarks.IsColor(color))
        {
            return null;
        }
        return new ConnectionMarkValues(NoAnswerSystem, false, row.Icon, row.IconColor);
    }

    public static async Task<string?> DetectAsync(SshClient client, CancellationToken ct = default) =>
        (await ProbeAsync(client, ct).ConfigureAwait(false)).System;

    public static async Task<Detection> ProbeAsync(SshClient client, CancellationToken ct = default)
    {
        try
        {
            // Returning default yields System null and Verdict Nothing.
            if (client is null || !client.IsConnected)
            {
                return default;
            }

            var progress = new Progress();
            // Ask blocks on SSH reads, so it runs on the pool and is started with
            // CancellationToken.None, leaving cancellation to Ask's own linked deadline.
            var work = Task.Run(() => Ask(client, progress, ct), CancellationToken.None);
            var finished = await WorkOrTimeout(work, AnswerTimeout + DeadlineGrace, ct).ConfigureAwait(false);
            // A second wait is granted only when the command actually began and the caller has not
            // cancelled. Otherwise the first timeout ends the probe.
            if (!ReferenceEquals(finished, work) && progress.Begun && !ct.IsCancellationRequested)
            {
                finished = await WorkOrTimeout(work, LivenessTimeout + CloseGrace, ct).ConfigureAwait(false);
            }

            Detection found;
            if (ReferenceEquals(finished, work))
            {
                found = await work.ConfigureAwait(false);
            }
            else
            {
                // The abandoned work keeps running. This continuation reads any later exception so
                // the fault is observed.
                _ = work.ContinueWith(static t => t.Exception, CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                found = new Detection(null, Verdict.SilentUnproven);
            }

            return Judge(found, ct.IsCancellationRequested, client.IsConnected);
        }
        catch
        {
            return default;
        }
    }

    private static async Task<Task> WorkOrTimeout(Task work, TimeSpan timeout, CancellationToken ct)
    {
        // Linking means that either a caller cancel or the timeout ends the never-completing
        // delay, so WhenAny returns whichever task finished first.
        using var backstop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        backstop.CancelAfter(timeout);
        return await Task.WhenAny(work, Task.Delay(Timeout.InfiniteTimeSpan, backstop.Token)).ConfigureAwait(false);
    }

    internal static Detection Judge(Detection found, bool cancelled, bool connected)
    {
        if (found.System is null)
        {
            // A result without a system survives only when not cancelled, still connected and not
            // marked Detected. For example, SilentAlive after the client drops becomes Nothing.
            return !cancelled && connected && found.Verdict != Verdict.Detected ? found : default;
        }
        return new Detection(found.System, Verdict.Detected);
    }

    private static Detection Ask(SshClient client, Progress progress, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(AnswerTimeout);

        SshCommand? command = null;
        var alive = 0;
        // Runs when the deadline or the caller cancels. If the command started and the caller is
        // still waiting, it checks once whether the session still answers, then disposes the
        // command to unblock the reads in ReadAnswer.
        var backstop = deadline.Token.Register(() =>
        {
            var current = Volatile.Read(ref command);
            if (current is not null && progress.Begun && !ct.IsCancellationRequested)
            {
                try
                {
                    if (SshLivenessProbe.AnswersOnce(current, LivenessTimeout))
                    {
                        Volatile.Write(ref alive, 1);
                    }
                }
                catch
                {
                }
            }

            try
            {
                current?.Dispose();
            }
            catch
            {
            }
        });

        try
        {
            // If the token was already cancelled, the callback ran during Register while command
            // was still null.
            if (deadline.IsCancellationRequested)
            {
                return default;
            }

            // Written with Volatile so the callback thread sees the started command.
            Volatile.Write(ref command, client.CreateCommand(
                "cat /etc/os-release 2>/dev/null || uname -s"));
            Task? finished;
            try
            {
                var started = command.BeginExecute();
                try
                {
                    // Unwrap recovers the Task behind the IAsyncResult. An ArgumentException
                    // leaves finished null, and the code below works without it.
                    finished = TaskToAsyncResult.Unwrap(started);
                }
                catch (ArgumentException)
                {
                    finished = null;
                }
            }
            catch (Exception ex)
            {
                SshCommandFaults.ObserveUnreturnedTask(command);
                if (deadline.IsCancellationRequested)
                {
                    return ct.IsCancellationRequested ? default : new Detection(null, Verdict.SilentUnproven);
                }
                // Only a plain SshException on a still connected client counts as Answered. Other
                // start failures give Nothing.
                return ex.GetType() == typeof(Renci.SshNet.Common.SshException) && client.IsConnected
                    ? new Detection(null, Verdict.Answered) : default;
            }

            // Set only after execution has started, which enables both the liveness check and
            // ProbeAsync's second wait.
            progress.Begun = true;
            var running = command;
            // Given these options, the continuation runs only when execution faults. It observes
            // the exception and disposes the command.
            _ = finished?.ContinueWith(t =>
            {
                _ = t.Exception;
                try
                {
                    running.Dispose();
                }
                catch
                {
                }
            }, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            if (finished is { IsFaulted: true })
            {
                return default;
            }

            var answer = ReadAnswer(command.OutputStream, command.ExtendedOutputStream,
                () => { try { running.Dispose(); } catch { } },
                () => deadline.IsCancellationRequested,
                out var heard, out var capped);

            if (deadline.IsCancellationRequested)
            {
                if (ct.IsCancellationRequested)
                {
                    return default;
                }
                // Disposing the registration waits for a running callback to finish, so the alive
                // flag read next is final.
                backstop.Dispose();
                // SilentAlive needs no bytes heard and a successful liveness check. Anything else
                // past the deadline is SilentUnproven.
                return new Detection(null, !heard && Volatile.Read(ref alive) == 1
                    ? Verdict.SilentAlive : Verdict.SilentUnproven);
            }

            if (answer is not null)
            {
                var system = ServerOsMapping.Map(answer);
                if (system is not null)
                {
                    return new Detection(system, Verdict.Detected);
                }
            }

            // Output the mapper rejects still counts as Answered when the command completed,
            // reported an exit status or signal, or overflowed. For example, `uname -s` printing
            // an unknown name with exit 0 gives Answered.
            return finished is not { IsCompletedSuccessfully: true }
                && !command.ExitStatus.HasValue && command.ExitSignal is null
                && !capped
                    ? default : new Detection(null, Verdict.Answered);
        }
        catch
        {
            return default;
        }
        finally
        {
            // The registration is disposed before the command so the callback cannot run after
            // cleanup.
            backstop.Dispose();
            try
            {
                Volatile.Read(ref command)?.Dispose();
            }
            catch
            {
            }
        }
    }

    public readonly record struct Detection(string? System, Verdict Verdict)
    {
        /// <summary>
        /// StoresNoAnswer covers Answered and SilentAlive. RemembersNoAnswer adds SilentUnproven,
        /// so it is the wider test.
        /// </summary>
        public bool StoresNoAnswer => System is null && (Verdict == Verdict.Answered || Verdict == Verdict.SilentAlive);
        public bool RemembersNoAnswer => System is null
            && (Verdict == Verdict.SilentAlive || Verdict == Verdict.SilentUnproven || Verdict == Verdict.Answered);
    }

    private sealed class Progress
    {
        /// <summary>
        /// Volatile because Ask's thread writes it while ProbeAsync and the deadline callback read
        /// it.
        /// </summary>
        public volatile bool Begun;
    }

    /// <summary>
    /// One byte over 4096, so filling the buffer or passing this combined total shows the output
    /// exceeded 4096 bytes.
    /// </summary>
    private const int Budget = 4096 + 1;

    internal static byte[]? ReadAnswer(Stream stdout, Stream stderr, Action closeChannel,
        Func<bool> givenUp) => ReadAnswer(stdout, stderr, closeChannel, givenUp, out _, out _);

    internal static byte[]? ReadAnswer(Stream stdout, Stream stderr, Action closeChannel,
        Func<bool> givenUp, out bool heard, out bool capped)
    {
        heard = false;
        capped = false;
        long total = 0;
        long noise = 0;

        void Close()
        {
            try { closeChannel(); } catch { }
        }

        try
        {
            // stderr is drained on its own long-running thread so it cannot stall stdout. Its
            // bytes count toward the shared total, and the channel is closed once the total passes
            // Budget.
            _ = Task.Factory.StartNew(() =>
            {
                try
                {
                    var dump = new byte[1024];
                    int got;
                    while ((got = stderr.Read(dump, 0, dump.Length)) > 0)
                    {
                        _ = Interlocked.Add(ref noise, got);
                        if (Interlocked.Add(ref total, got) > Budget)
                        {
                            Close();
                            return;
                        }
                    }
                }
                catch
                {
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        catch
        {
            return null;
        }

        var got_ = 0;
        var buffer = new byte[Budget];
        try
        {
            // Reading stops at end of stdout, when the buffer is full, or when stdout plus stderr
            // passes Budget.
            while (got_ < buffer.Length)
            {
                var step = stdout.Read(buffer, got_, buffer.Length - got_);
                if (step <= 0)
                {
                    break;
                }
                got_ += step;
                if (Interlocked.Add(ref total, step) > Budget)
                {
                    break;
                }
            }
        }
        catch
        {
            // A read failure, such as the channel being disposed at the deadline, returns null but
            // still reports whether anything arrived.
            heard = Interlocked.Read(ref total) > 0;
            capped = Interlocked.Read(ref total) > Budget;
            return null;
        }

        heard = Interlocked.Read(ref total) > 0;
        // For example, 4097 stdout bytes fill the buffer, which sets capped and closes the
        // channel.
        capped = got_ == buffer.Length || Interlocked.Read(ref total) > Budget;
        if (capped)
        {
            Close();
        }

        if (givenUp())
        {
            return null;
        }

        // Only output that overflowed because of stderr is dropped. A buffer filled by stdout
        // alone is still returned.
        if (Interlocked.Read(ref total) > Budget && Interlocked.Read(ref noise) > 0)
        {
            return null;
        }

        return buffer.AsSpan(0, got_).ToArray();
    }

    /// <summary>
    /// Nothing is the default and marks an unusable or cancelled probe. Detected has a system.
    /// Answered means a reply came without a mappable system. SilentAlive means no output but the
    /// session answered the liveness check. SilentUnproven means no answer and no proof of life.
    /// </summary>
    public enum Verdict
    {
        Nothing,
        Detected,
        Answered,
        SilentAlive,
        SilentUnproven,
    }
}
