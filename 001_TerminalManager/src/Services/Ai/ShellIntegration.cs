using System.Text;

namespace TerminalManager.Services.Ai;

/// <summary>
/// OSC 7 (the cwd) and OSC 133 (one mark per finished command), asked of the shell itself
/// through PROMPT_COMMAND, so the terminal knows what it is looking at without support from
/// whatever runs on the other side.
/// </summary>
public static class ShellIntegration
{
    /// <summary>
    /// Leads the injected line, so that the shell's echo of it can be recognised and removed.
    /// </summary>
    public const string EchoMarker = ": __FENNENEX_SHELL_INTEGRATION__;";

    public const string MarkPrefix = "\x1b]133;D;";

    /// <summary>
    /// `completionNonce` binds a D marker to this injection. Terminal input is visible to the
    /// running process, so neither the empty-code form nor the plain "133;D" substring proves
    /// origin.
    /// </summary>
    public static string BuildInjection(bool cwdFollow, bool commandMarks, string? completionNonce = null)
    {
        // With both features off there is nothing to install, and callers get an empty string
        // rather than a bare stty line.
        if (!cwdFollow && !commandMarks) return "";
        // Only 32 hex digits are accepted because the nonce is pasted into a printf format and a
        // single-quoted PROMPT_COMMAND; a quote or a % in it would change what the shell runs.
        if (completionNonce is not null &&
            (completionNonce.Length != 32 || completionNonce.Any(ch => !Uri.IsHexDigit(ch))))
            throw new ArgumentException("The completion nonce must be 32 hexadecimal characters.", nameof(completionNonce));

        var payload = new StringBuilder();
        var args = new StringBuilder();
        if (commandMarks)
        {
            // `%s` carries the command's exit code.
            payload.Append(completionNonce is null ? @"\033]133;D;%s\007" : $@"\033]133;D;{completionNonce};%s\007");
            args.Append(" \"$__b\"");
        }
        if (cwdFollow)
        {
            payload.Append(@"\033]7;%s\007");
            args.Append(" \"$PWD\"");
        }

        // The exit code of the command the user typed. Captured first, because anything run
        // before printf would replace $?.
        var capture = @"__b=$?;";

        // The first injection saves the user's PROMPT_COMMAND and every run of ours evaluates it,
        // with $? restored to the command's exit code, so the user's own hook still sees it.
        var restore = "if [ -n \"$__fennenex_pc_saved\" ];then (exit \"$__b\");eval \"$__fennenex_pc_saved\";fi;";

        // tmux's passthrough: DCS, every ESC inside it doubled, ST (ESC backslash) at the end.
        var passthrough = @"\033Ptmux;" + payload.ToString().Replace(@"\033", @"\033\033") + @"\033\134";

        // Both branches print the same arguments; only the format string differs. Under tmux the
        // marks are wrapped so tmux forwards them to the outer terminal instead of consuming them
        // itself.
        var hook = $"if [ -n \"$TMUX\" ];then printf \"{passthrough}\"{args};else printf \"{payload}\"{args};fi";

        // Echo is suppressed while the line is read; the trailing printf moves up two lines and
        // clears what is left of the injection on the screen.
        return $"{EchoMarker}stty -echo\n" +
               "stty echo;" +
               "if [ -z \"${__fennenex_pc_saved+x}\" ];then __fennenex_pc_saved=${PROMPT_COMMAND-};fi;" +
               $"PROMPT_COMMAND='{capture}{restore}{hook}';" +
               "printf '\\033[2A\\033[J\\r'\n";
    }
}

/// <summary>
/// Removes the shell's echo of lines this program wrote itself, and nothing else. Two sources
/// are watched:
///  - the tmux probe line starting `true __FENNENEX_TMUX__;`, and
///  - the bootstrap line starting with <see cref="ShellIntegration.EchoMarker"/>.
///
/// A line is suppressed only while it is expected; <see cref="Flush"/> clears every expectation
/// and the probe.
/// </summary>
public sealed class ShellIntegrationEchoFilter
{
    private readonly object _gate = new();
    private readonly StringBuilder _probe = new();
    private int _bootstrapEchoes;
    /// <summary>
    /// Set from Expect, cleared when the tmux reply arrives or on Flush. It gates both the probe
    /// echo and the reply prefix.
    /// </summary>
    private bool _tmuxLinePending;
    private bool _suppressing;

    /// <summary>
    /// Register the echo the next write is about to produce.
    /// </summary>
    public void Expect(string marker)
    {
        lock (_gate)
        {
            if (marker == "true __FENNENEX_TMUX__;")
                _tmuxLinePending = true;
            else if (marker == ShellIntegration.EchoMarker)
                _bootstrapEchoes = Math.Min(4, _bootstrapEchoes + 1);
        }
    }

    /// <summary>The bytes that are the session's own; a possible marker prefix is held until the next call decides it.</summary>
    public string Feed(string chunk)
    {
        lock (_gate)
        {
            var output = new StringBuilder(chunk.Length);
            foreach (var ch in chunk)
            {
                if (_suppressing)
                {
                    // Everything up to the end of the echoed line goes; the newline leaves as
                    // \r\n so the next output starts on a fresh line.
                    if (ch == '\n')
                    {
                        output.Append("\r\n");
                        _suppressing = false;
                    }
                    continue;
                }

                _probe.Append(ch);
                // Bytes are released from the front one at a time until the remainder could still
                // start a watched line. For "x: __R", the "x" goes out and ": __R" stays held.
                while (_probe.Length > 0 && !IsWatchedPrefix(_probe.ToString()))
                {
                    output.Append(_probe[0]);
                    _probe.Remove(0, 1);
                }

                var probe = _probe.ToString();
                // A full marker with no expectation left is passed through, so a user who types
                // the same text still sees it.
                if (probe == ShellIntegration.EchoMarker)
                {
                    _probe.Clear();
                    if (_bootstrapEchoes > 0)
                    {
                        _bootstrapEchoes--;
                        _suppressing = true;
                    }
                    else
                    {
                        output.Append(probe);
                    }
                }
                else if (probe == "true __FENNENEX_TMUX__;")
                {
                    _probe.Clear();
                    if (_tmuxLinePending)
                        _suppressing = true;
                    else
                        output.Append(probe);
                }
                else if (probe == "\x1b]7770;tmux=")
                {
                    _probe.Clear();
                    _tmuxLinePending = false;
                    output.Append(probe);
                }
                // A possible prefix stays buffered, and the next bytes decide it.
            }

            return output.ToString();
        }
    }

    /// <summary>
    /// Call when the tracker is forgetting all expectations; returns whatever was held back.
    /// </summary>
    public string Flush()
    {
        lock (_gate)
        {
            // Only a partial prefix can be held here. Giving it back keeps those bytes from being
            // lost when expectations are dropped.
            var held = _probe.ToString();
            _probe.Clear();
            _suppressing = false;
            _bootstrapEchoes = 0;
            _tmuxLinePending = false;
            return held;
        }
    }

    /// <summary>
    /// Whether the probe is the start of something we are waiting for: a bootstrap line while
    /// one is expected, or the tmux line (or its reply) while that is expected.
    /// </summary>
    private bool IsWatchedPrefix(string probe)
    {
        // A prefix counts only while its line is expected. Otherwise ordinary output that happens
        // to begin like a marker would be delayed for nothing.
        if (_bootstrapEchoes > 0 && ShellIntegration.EchoMarker.StartsWith(probe, StringComparison.Ordinal))
            return true;
        if (_tmuxLinePending && ("true __FENNENEX_TMUX__;".StartsWith(probe, StringComparison.Ordinal) ||
                                 "\x1b]7770;tmux=".StartsWith(probe, StringComparison.Ordinal)))
            return true;
        return false;
    }
}

/// <summary>
/// Finds OSC 133 D marks in the stream the terminal already reads, and removes them from that
/// same read. A mark split across chunks is still recognised once.
/// </summary>
public sealed class CommandMarkParser
{
    private enum State { Text, Prefix, Payload, AfterEsc }
    /// <summary>
    /// A nonce of 32 hex digits plus ';' plus an exit code is longer than this, but the nonce sits
    /// inside the prefix, so only the code is counted here.
    /// </summary>
    private const int MaxPayload = 32; // the longest payload we will ever wait for

    private const char Esc = '\x1b';
    private const char Bel = '\u0007';

    private readonly string _markPrefix;
    private State _state = State.Text;
    private readonly StringBuilder _pending = new();

    /// <summary>Fired once per mark, with the command's exit code; `null` if it carried none.</summary>
    public event Action<int?>? CommandFinished;

    /// <summary>How many marks have been recognised.</summary>
    public int MarksSeen { get; private set; }

    public CommandMarkParser(string? completionNonce = null)
    {
        // With a nonce, only marks that carry this exact nonce match. A plain "133;D;" that some
        // process prints is passed through as ordinary text.
        _markPrefix = completionNonce is null ? ShellIntegration.MarkPrefix : $"{ShellIntegration.MarkPrefix}{completionNonce};";
    }

    /// <summary>The stream minus every mark.</summary>
    public string Feed(string chunk)
    {
        var sb = new StringBuilder(chunk.Length);
        foreach (var c in chunk)
        {
            if (_state == State.AfterEsc)
            {
                _state = State.Text;
                if (c == '\\') continue; // this was the sequence's terminator, not the screen's
            }
            if (_state == State.Payload)
            {
                if (c == Bel || c == Esc)
                {
                    // An empty or non-numeric payload still counts as a mark, and reports a null
                    // exit code.
                    int? code = int.TryParse(_pending.ToString(), out var n) ? n : null;
                    _pending.Clear();
                    // ESC can start the ST terminator (ESC backslash), so the next byte is checked
                    // and swallowed if it is '\'.
                    _state = c == Esc ? State.AfterEsc : State.Text;
                    MarksSeen++;
                    CommandFinished?.Invoke(code);
                }
                else
                {
                    _pending.Append(c);
                    // A mark that never ends is not one. Give the bytes back rather than holding
                    // a command's output hostage to a sequence the shell half-wrote.
                    if (_pending.Length > MaxPayload)
                    {
                        // Both the prefix and the payload are given back, so the stream loses
                        // nothing it held.
                        sb.Append(_markPrefix).Append(_pending);
                        _pending.Clear();
                        _state = State.Text;
                    }
                }
                continue;
            }

            // Prefix and Text share this path. The pending buffer is what carries a partial prefix
            // across chunks.
            _pending.Append(c);
            if (_markPrefix.StartsWith(_pending.ToString(), StringComparison.Ordinal))
            {
                if (_pending.Length == _markPrefix.Length)
                {
                    _pending.Clear();
                    _state = State.Payload;
                }
                else
                {
                    _state = State.Prefix;
                }
            }
            else if (c == Esc)
            {
                // Not our mark after all, but this ESC might be the first byte of one — so the
                // prefix already read is given back and the ESC is kept as the only byte still
                // pending.
                sb.Append(_pending, 0, _pending.Length - 1);
                _pending.Clear();
                _pending.Append(Esc);
                _state = State.Prefix;
            }
            else
            {
                sb.Append(_pending);
                _pending.Clear();
                _state = State.Text;
            }
        }
        return sb.ToString();
    }
}

/// <summary>
/// The streaming tail of one answer: what has been said since it was last shown, split into its
/// two voices (answer and thinking), in arrival order.
/// </summary>
public sealed class StreamedTextBuffer
{
    public const string Answer = "answer";
    public const string Thinking = "thinking";

    private readonly object _gate = new();

    // Each run is a voice and everything that voice has said since it last showed, so a consumer
    // can put every voice in its own lane without losing the order they arrived in. Adjacent
    // pushes of one voice add to the same run.
    private readonly List<(string Kind, StringBuilder Text)> _pending = new();

    /// <summary>
    /// `true` means this call is the one that ended an idle period, i.e. there is now something
    /// to show where there was nothing.
    /// </summary>
    public bool Push(string kind, string text)
    {
        lock (_gate)
        {
            var wasEmpty = _pending.Count == 0;
            // The order of runs is kept: "answer","thinking","answer" stays three runs and never
            // merges the two answer parts.
            if (_pending.Count > 0 && _pending[^1].Kind == kind)
                _pending[^1].Text.Append(text);
            else
                _pending.Add((kind, new StringBuilder(text)));
            // Only the push that found the buffer empty returns true, so a consumer can schedule
            // one display per idle-to-busy change.
            return wasEmpty;
        }
    }

    /// <summary>
    /// Everything received and not yet shown, in the order it arrived, each run as one string.
    /// Empty when nothing new has come.
    /// </summary>
    public IReadOnlyList<(string Kind, string Text)> Take()
    {
        lock (_gate)
        {
            // The shared empty array is returned, which avoids allocating on polls where nothing
            // new has arrived.
            if (_pending.Count == 0) return Array.Empty<(string, string)>();
            var drained = new (string Kind, string Text)[_pending.Count];
            for (var i = 0; i < _pending.Count; i++)
                drained[i] = (_pending[i].Kind, _pending[i].Text.ToString());
            _pending.Clear();
            return drained;
        }
    }
}

public sealed record CommandResult(
    string? Command,
    CommandOutcome Outcome,
    int? ExitCode,
    string Output)
{
    public string ForModel()
    {
        var tag = Outcome switch
        {
            CommandOutcome.Completed =>
                $"exit code: {ExitCode}",
            CommandOutcome.Idle =>
                "UNVERIFIED: output became idle, but this shell did not provide an exit code. Do not report success.",
            CommandOutcome.WaitingForInput =>
                "STOPPED: the command is waiting for the user to type something (a password or a confirmation). Do not try to answer it yourself; tell the user to type it in the terminal.",
            CommandOutcome.UserInputPending =>
                "STOPPED: nothing was typed, because the terminal is not at a free prompt. The detail below says which case it is. Do not guess that the user typed something — read it.",
            CommandOutcome.TimedOut =>
                "TIMEOUT: the command did not finish within the time limit. Ctrl+C was sent; verify that the shell prompt returned before continuing.",
            CommandOutcome.HandedOver =>
                "STARTED: this program took the terminal over and is running now. It was NOT waited for and it has no exit code. The user drives it and leaves it themselves (q, or Ctrl+C). Tell them it is running and what to look at. Do NOT carry this into later turns: you cannot see whether they have left it, and usually they have. FenneNex decides whether the terminal is free, not your memory — when the next request comes, run the command; if the program is still up you will get a STOPPED result saying so. read_screen shows what is on the terminal right now. The screen as it stood at hand-over follows.",
            CommandOutcome.Disconnected =>
                "ERROR: the SSH session is not connected.",
            _ => ""
        };

        // Output is separated from the tag by a "---" line. With no output, only the tag is
        // returned.
        return Output.Length == 0 ? tag : tag + "\n---\n" + Output;
    }
}
