using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Runs one command in a terminal and brings back what it printed and how it ended — which is what
/// the harness gives a model use of a terminal by.
///
/// End of output is decided by activity, not by time. A command is still in progress while it is
/// producing output, and the moment output stops the question of what it is doing becomes whether
/// what stopped is a prompt it is waiting on. Where the terminal reports where commands end, that
/// report ends the command. Where it does not, the remaining signal is reading the tail of the
/// output, and that decides whether the command is waiting for input or has gone idle.
/// </summary>
public sealed class TerminalCommandRunner
{
    private readonly ICommandTerminal _t;
    private readonly TimeSpan _idle;
    private readonly TimeSpan _timeout;
    private int _busy;

    private const string AlternateScreenEnter = "[?1049h";
    private const string AlternateScreenEnterLegacy = "[?47h";

    // How long a full-screen or interactive program must have run, and then been quiet, before
    // the terminal is handed over to the user.
    private static readonly TimeSpan HandOverQuiet = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan HandOverFloor = TimeSpan.FromMilliseconds(900);

    /// <summary>Raised with true when the command is waiting on the user, and with false when it no longer is.</summary>
    public event Action<bool>? WaitingForUser;

    public TerminalCommandRunner(ICommandTerminal terminal, TimeSpan? idle = null, TimeSpan? timeout = null)
    {
        _t = terminal;
        _idle = idle ?? TimeSpan.FromMilliseconds(1500);
        _timeout = timeout ?? TimeSpan.FromSeconds(60);
    }

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public void SendInterrupt() => _t.SendInput("\x03");

    public async Task<CommandResult> RunAsync(string command, CancellationToken ct,
        bool interactive = false)
    {
        ct.ThrowIfCancellationRequested();
        // Only one command at a time; a second caller fails at once rather than queueing.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            throw new InvalidOperationException("A command is already running.");
        try
        {
            if (!_t.IsConnected)
                return new CommandResult(command, CommandOutcome.Disconnected, null, "");

            // Someone typed something by hand. Interleaving a command with half a line of a
            // stranger's input would mean both get mangled and the model gets neither.
            if (!_t.TryBeginAutomation())
            {
                // Picks a message for the model that names why the terminal could not be taken.
                var why = _t.UserHasUnsentInput
                    ? "The user has typed something into the terminal and has not sent it. Ask them to press Enter or Ctrl+C."
                    : _t.CommandAfterLoginRunning
                        ? "The command this connection runs after login is still running in the terminal, or is waiting for an answer there. " +
                          "Nobody typed it by hand and nothing can be typed until it is over. Tell the user: when they press Enter or Ctrl+C in the terminal, it is handed over."
                        : "A command the user started is still producing output. Wait for it, or ask the user about it.";
                return new CommandResult(command, CommandOutcome.UserInputPending, null, why);
            }
            var heldThroughout = true;

            try
            {
                var buf = new BoundedTextBuffer();
                var gate = new object();
                var done = new TaskCompletionSource<(CommandOutcome Outcome, int? Code)>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var remoteStopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var marksSupported = _t.MarksSupported;
                var ownsScreen = false;
                var carry = "";
                var started = default(DateTime);

                // Keeps the output, and notices a program switching to the alternate screen even
                // when the sequence is split across two chunks.
                void OnOutput(string s)
                {
                    lock (gate)
                    {
                        buf.Append(s);
                        if (ownsScreen)
                            return;
                        var joined = carry + s;
                        ownsScreen = joined.Contains(AlternateScreenEnter, StringComparison.Ordinal)
                            || joined.Contains(AlternateScreenEnterLegacy, StringComparison.Ordinal);
                        // Keeps only the last 8 characters so an escape sequence split across
                        // chunks is still found next time; 8 covers the longer marker with one
                        // character to spare, since "[?1049h" is 7 characters.
                        carry = joined.Length <= 8 ? joined : joined.Substring(joined.Length - 8);
                    }
                }

                bool TailLooksLikePrompt()
                {
                    string tail;
                    lock (gate)
                        tail = buf.TailText;
                    return tail.Length > 0 && TerminalOutput.LooksLikePrompt(TerminalOutput.StripAnsi(tail));
                }

                void OnCommandFinished(int? code)
                {
                    // A finish reported before the command was typed belongs to whatever ran
                    // earlier, so it must not end this one.
                    if (started == default)
                        return;
                    // Sets the remote-stop signal before the outcome so that a timed-out or
                    // cancelled run waiting on it sees the command actually stopped.
                    remoteStopped.TrySetResult();
                    done.TrySetResult((CommandOutcome.Completed, code));
                }

                void OnCancelled()
                {
                    TrySendInterrupt();
                    done.TrySetCanceled(ct);
                }

                _t.OutputReceived += OnOutput;
                _t.CommandFinished += OnCommandFinished;
                try
                {
                    // A little quiet before typing anything, so the command does not land in the
                    // middle of output that is still arriving.
                    for (var quiet = 0; quiet < 10 &&
                         DateTime.UtcNow - _t.LastOutputUtc < TimeSpan.FromMilliseconds(200); quiet++)
                        await Task.Delay(50, ct);

                    // Typing now would put the command's text into the middle of the answer
                    // already being typed.
                    if (_t.UserHasUnsentInput)
                        return new CommandResult(command, CommandOutcome.UserInputPending, null,
                            "The user has typed something into the terminal and has not sent it. Ask them to press Enter or Ctrl+C.");

                    ct.ThrowIfCancellationRequested();
                    started = DateTime.UtcNow;
                    _t.SendInput(command + "\n");
                    // Registered only after typing so that cancellation before this point throws
                    // without sending Ctrl+C.
                    using var registration = ct.Register(OnCancelled);

                    var waiting = false;
                    var waitingSince = DateTime.MinValue;
                    while (!done.Task.IsCompleted)
                    {
                        // Polls every 100 ms; each check below decides in order, so timeout wins
                        // over disconnect, and both over hand-over and idle.
                        await Task.WhenAny(done.Task, Task.Delay(100));
                        if (done.Task.IsCompleted)
                            break;

                        var now = DateTime.UtcNow;
                        // Output that arrives after the prompt was seen means the user answered,
                        // so the waiting state is cleared and raised again only if another prompt
                        // appears.
                        if (waiting && _t.LastOutputUtc > waitingSince)
                        {
                            waiting = false;
                            WaitingForUser?.Invoke(false);
                        }

                        // Silence is measured from the command's own start, not from output that
                        // preceded it.
                        var lastActivity = _t.LastOutputUtc > started ? _t.LastOutputUtc : started;
                        // A prompt on the tail means the command is waiting rather than stuck, so
                        // it is never timed out; once waiting is flagged the timeout is suspended
                        // until output resumes.
                        if (!waiting && now - lastActivity > _timeout && !TailLooksLikePrompt())
                        {
                            TrySendInterrupt();
                            done.TrySetResult((CommandOutcome.TimedOut, null));
                            break;
                        }

                        if (!_t.IsConnected)
                        {
                            done.TrySetResult((CommandOutcome.Disconnected, null));
                            break;
                        }

                        bool handOver;
                        // Read under the lock because OnOutput sets it from the terminal's output
                        // thread.
                        lock (gate)
                            handOver = interactive | ownsScreen;
                        // The floor keeps a program that only briefly touches the alternate
                        // screen, or prints quickly and exits, from being handed over; both the
                        // floor and the quiet period must have passed.
                        if (handOver && now - started >= HandOverFloor && now - _t.LastOutputUtc >= HandOverQuiet)
                        {
                            done.TrySetResult((CommandOutcome.HandedOver, null));
                            break;
                        }

                        // Shorter silences are treated as the command still working.
                        if (now - _t.LastOutputUtc < _idle)
                            continue;

                        string tail;
                        lock (gate)
                            tail = buf.TailText;
                        if (tail.Length == 0)
                            continue;

                        if (TerminalOutput.LooksLikePrompt(TerminalOutput.StripAnsi(tail)))
                        {
                            // Without marks a prompt is the end of what can be learned; with them
                            // the command is still running and is waiting on the user.
                            if (!marksSupported)
                            {
                                // Without marks nothing will report the command's end, so a prompt
                                // ends the run as waiting for input.
                                done.TrySetResult((CommandOutcome.WaitingForInput, null));
                                break;
                            }
                            if (!waiting)
                            {
                                waiting = true;
                                waitingSince = _t.LastOutputUtc;
                                WaitingForUser?.Invoke(true);
                            }
                        }
                        else
                        {
                            if (!marksSupported)
                            {
                                done.TrySetResult((CommandOutcome.Idle, null));
                                break;
                            }
                            // With marks, a non-prompt tail normally waits for the finish mark;
                            // only a recognisable shell prompt ends it early as idle.
                            if (TerminalOutput.LooksLikeShellPrompt(TerminalOutput.StripAnsi(tail)))
                            {
                                done.TrySetResult((CommandOutcome.Idle, null));
                                break;
                            }
                        }
                    }

                    // Listeners that were told the command was waiting always hear that it no
                    // longer is, whatever ended the loop.
                    if (waiting)
                        WaitingForUser?.Invoke(false);

                    (CommandOutcome Outcome, int? Code) finished;
                    try
                    {
                        finished = await done.Task;
                    }
                    catch (OperationCanceledException)
                    {
                        // After cancelling, whether the terminal counts as held throughout depends
                        // on the remote confirming the interrupted command stopped within a
                        // second.
                        heldThroughout = await WaitForRemoteStopAsync(remoteStopped.Task);
                        throw;
                    }

                    var (outcome, code) = finished;
                    // A timeout sent Ctrl+C, so this likewise waits for the remote to confirm the
                    // stop before releasing automation.
                    if (outcome == CommandOutcome.TimedOut)
                        heldThroughout = await WaitForRemoteStopAsync(remoteStopped.Task);

                    if (outcome == CommandOutcome.HandedOver)
                        _t.HandOverToUser();

                    string raw;
                    lock (gate)
                        raw = buf.ToString();
                    var text = TerminalOutput.StripEcho(TerminalOutput.StripAnsi(raw), command);

                    // An idle end is a shell prompt on the last line; it is not the command's output.
                    if (outcome == CommandOutcome.Idle)
                    {
                        // Drops a trailing partial line, which is the prompt; with no newline at
                        // all the whole text is the prompt and nothing is kept.
                        var lastNewline = text.LastIndexOf('\n');
                        if (lastNewline >= 0 && lastNewline < text.Length - 1)
                            text = text.Substring(0, lastNewline + 1);
                        else if (lastNewline < 0)
                            text = "";
                    }

                    // Output returned to the model is cut to 12288 characters, keeping 4096 of
                    // them from one end as decided by Truncate.
                    return new CommandResult(command, outcome, code, TerminalOutput.Truncate(text, 12288, 4096));
                }
                finally
                {
                    _t.OutputReceived -= OnOutput;
                    _t.CommandFinished -= OnCommandFinished;
                }
            }
            finally
            {
                // Always runs once automation has begun, even on early returns and cancellation,
                // so the terminal is never left locked to automation.
                _t.EndAutomation(heldThroughout);
            }
        }
        finally
        {
            // Cleared last so a second call cannot start while the first still holds the terminal
            // or its event handlers.
            Volatile.Write(ref _busy, 0);
        }
    }

    // Gives the remote up to a second to report that the interrupted command has stopped.
    private async Task<bool> WaitForRemoteStopAsync(Task signal)
    {
        if (!_t.IsConnected)
            return true;
        if (signal.IsCompleted)
            return true;
        // A dropped connection also counts as stopped, since nothing more can run there.
        return await Task.WhenAny(signal, Task.Delay(TimeSpan.FromSeconds(1))) == signal || !_t.IsConnected;
    }

    private void TrySendInterrupt()
    {
        try
        {
            if (_t.IsConnected)
                _t.SendInput("\x03");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps the first and the last 64K characters of a command's output and counts what was
    /// dropped between them.
    /// </summary>
    private sealed class BoundedTextBuffer
    {
        private const int HeadLimit = 65536;
        private const int TailLimit = 65536;

        private readonly StringBuilder _head = new StringBuilder(HeadLimit);
        private readonly StringBuilder _tail = new StringBuilder(TailLimit);
        private long _omitted;

        /// <summary>
        /// While everything still fits in the head, the head is the tail; prompt detection reads
        /// whichever holds the most recent text.
        /// </summary>
        public string TailText => _tail.Length != 0 ? _tail.ToString() : _head.ToString();

        public void Append(string value)
        {
            var taken = 0;
            if (_head.Length < HeadLimit)
            {
                var count = Math.Min(HeadLimit - _head.Length, value.Length);
                // Stops the head one character short rather than end it on a high surrogate whose
                // low half would start the tail.
                if (count > 0 && count < value.Length && char.IsHighSurrogate(value[count - 1]) && char.IsLowSurrogate(value[count]))
                    count--;
                _head.Append(value, 0, count);
                taken = count;
            }
            if (taken >= value.Length)
                return;

            _tail.Append(value, taken, value.Length - taken);
            if (_tail.Length <= TailLimit)
                return;

            var excess = _tail.Length - TailLimit;
            // Never cuts between a high and a low surrogate: if the cut would leave a lone low
            // surrogate at the front, one more character goes with it, so the tail can end up a
            // character under the limit.
            if (excess > 0 && excess < _tail.Length && char.IsHighSurrogate(_tail[excess - 1]) && char.IsLowSurrogate(_tail[excess]))
                excess++;
            _tail.Remove(0, excess);
            _omitted += excess;
        }

        public override string ToString()
        {
            if (_omitted != 0)
                return _head + $"\n… [{_omitted} characters omitted while streaming] …\n" + _tail;
            return _head.ToString() + _tail;
        }
    }
}
