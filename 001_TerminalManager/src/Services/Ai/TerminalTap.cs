using System.Text;
using System.Text.RegularExpressions;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Sits behind a terminal control and lets the AI watch that terminal and use it.
///
/// What is read here is the same stream that is drawn on screen, so what the AI sees is
/// what the user sees. The only addition is an OSC marker around the command the AI runs,
/// which tells it which output belongs to that command and what its exit status was. The
/// marker is stripped out before anything is drawn or recorded.
/// </summary>
public sealed class TerminalTap : ICommandTerminal
{
    public string CompletionNonce { get; }

    private readonly Func<bool> _isConnected;
    private readonly Action<string> _send;
    private readonly Func<DateTime> _utcNow;
    private readonly CommandMarkParser _parser;
    private bool _automationActive;
    private bool _automationDesynchronized;
    private int _userDraftLength;
    private EscState _esc;
    private bool _userCommandInFlight;
    private DateTime _userCommandSentUtc;
    private bool _inFlightUntilPrompt;
    private bool _lineEditorEverActive;
    private bool? _startupMark;
    private bool _markedWhenTyped;
    private bool _learnRowTooLong;
    private int _learnRowsLeft;
    private const int LearnRowsMax = 200;
    private const int LearnRowLengthMax = 4096;
    // A program running full-screen on behalf of the user's command.
    private bool _fullScreenByCommand;
    // Where the prompt is, learned only from the shell's own markers.
    // Null means nothing has been announced yet.
    private bool? _shellAtPrompt;
    private bool _ownFinishMarkStands;
    private bool _lineEditorActive, _alternateScreenUp;
    // The session runs under tmux, which keeps the alternate screen up with the shell inside it.
    private bool _tmuxHoldsScreen;
    private const int ShellTailLength = 24;

    private readonly object _inputGate = new();
    private readonly object _outputGate = new();
    /// <summary>
    /// Output is trimmed to the last 1024 characters once it passes 2048, so prompt checks see only
    /// the recent rows.
    /// </summary>
    private readonly StringBuilder _recentOutput = new();
    private string _startupCommand = "";
    private readonly List<(string Row, bool Marked)> _startupPrompts = new(2);
    private readonly StringBuilder _learnRow = new();
    private string _modeTail = "";
    private string _shellTail = "";

    internal static readonly TimeSpan UnannouncedPromptQuiet = TimeSpan.FromMilliseconds(1500);

    // What marks the screen switching to an alternate (1049/1047/47), or a full reset.
    private static readonly Regex AltScreenMode = new(@"\u001b(?:\[\?(?:1049|1047|47)([hl])|c)", RegexOptions.CultureInvariant);

    // The shell's OSC 133 prompt marks, bracketed paste and the alternate screen modes.
    private static readonly Regex ShellState = new(
        @"\u001b(?:\]133;([ABCD])[;\u0007\u001b]|\[\?(2004|1049|1047|47)([hl])|c)", RegexOptions.CultureInvariant);

    private readonly List<int?> _finishedInBatch = new();

    public TerminalTap(Func<bool> isConnected, Action<string> sendInput, Func<DateTime>? utcNow = null)
    {
        _isConnected = isConnected;
        _send = sendInput;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        LastOutputUtc = _utcNow();
        CompletionNonce = Guid.NewGuid().ToString("N");
        _parser = new CommandMarkParser(CompletionNonce);
        // Only the marker carrying this instance's nonce reaches here, so the finish of the AI's
        // own command also clears a stale user or login in-flight flag, but only when automation
        // is not holding the shell.
        _parser.CommandFinished += c =>
        {
            lock (_inputGate)
            {
                _automationDesynchronized = false;
                if (!_automationActive) { _userCommandInFlight = false; _inFlightUntilPrompt = false; }
                _shellAtPrompt = true;
                _ownFinishMarkStands = true;
            }
            _finishedInBatch.Add(c);
        };
    }

    public bool IsConnected => _isConnected();

    /// <summary>
    /// False until the first marker has been seen; until then, finishing relies on prompt
    /// heuristics and quiet time.
    /// </summary>
    public bool MarksSupported => _parser.MarksSeen > 0;

    public DateTime LastOutputUtc { get; private set; }

    public event Action<string>? OutputReceived;
    public event Action<int?>? CommandFinished;

    public void SendInput(string text) => _send(text);

    public bool UserHasUnsentInput
    {
        get { lock (_inputGate) return _userDraftLength > 0; }
    }

    public bool CommandAfterLoginRunning => System.Threading.Volatile.Read(ref _inFlightUntilPrompt);

    public string AutomationState
    {
        get
        {
            bool idle = IdleAtShellPrompt();
            lock (_inputGate)
            {
                var login = _inFlightUntilPrompt
                    ? "the command after login is still running (Enter or Ctrl+C in the terminal hands it over) "
                    : "";
                return login +
                    $"idlePrompt={idle} active={_automationActive} desync={_automationDesynchronized} " +
                    $"draft={_userDraftLength} inFlight={_userCommandInFlight} fullScreen={_fullScreenByCommand} " +
                    $"marks={MarksSupported} atPrompt={_shellAtPrompt?.ToString() ?? "?"} lineEditor={_lineEditorActive} " +
                    $"altScreen={_alternateScreenUp} sinceOutput={(_utcNow() - LastOutputUtc).TotalMilliseconds:F0}ms";
            }
        }
    }

    private string RawTail()
    {
        lock (_outputGate) return _recentOutput.ToString();
    }

    internal bool IdleAtShellPrompt()
    {
        var row = TerminalOutput.CursorRowLeftOfCursor(RawTail());
        bool? shellAtPrompt;
        bool fullScreen, ownFinish;
        lock (_inputGate) { shellAtPrompt = _shellAtPrompt; fullScreen = _alternateScreenUp; ownFinish = _ownFinishMarkStands; }
        // A screen that has been announced as not at the prompt, or an alternate screen that is
        // up, overrides any prompt-looking text.
        if (fullScreen || shellAtPrompt == false) return false;
        // A row that merely looks like a prompt is refused; only our own finish mark or the
        // stricter idle-line test admits it.
        if (TerminalOutput.LooksLikePrompt(row)) return false;
        return ownFinish || TerminalOutput.LooksLikeIdlePromptLine(row, false);
    }

    // Whether the command typed after login has finished and the shell is back at one of
    // the prompts learned from that command's echo.
    private bool StartupCommandIsOver()
    {
        string end;
        bool? marked;
        bool held = false;
        bool promptAfterTheStartup;
        lock (_outputGate)
        {
            if (_startupPrompts.Count == 0) return false;
            marked = _startupMark;
            promptAfterTheStartup = false;
            end = TerminalOutput.CursorRowLeftOfCursor(_recentOutput.ToString());
            foreach (var (row, p) in _startupPrompts)
                if (TerminalOutput.IsSamePromptAgain(row, end))
                {
                    held = true;
                    promptAfterTheStartup |= p;
                }
        }
        // The prompt must be one learned from the startup echo and must not have followed a
        // command-start mark.
        if (!held || marked == false || !TerminalOutput.LooksLikeIdlePromptLine(end, true))
            return false;
        bool lineEditor, proven, alternate;
        lock (_inputGate)
        {
            lineEditor = _lineEditorActive;
            proven = promptAfterTheStartup || _lineEditorEverActive || MarksSupported;
            alternate = _alternateScreenUp;
        }
        if (alternate) return false;
        if (marked == true || lineEditor) return true;
        // Without any proof that this shell announces its prompts, 1500 ms of silence at a learned
        // prompt counts as settled.
        if (!proven) return _utcNow() - LastOutputUtc >= UnannouncedPromptQuiet;
        return false;
    }

    private void TrackStartupCommand(string clean, List<(int Pos, bool Prompt)>? marks)
    {
        if (_startupCommand.Length == 0) return;
        int mi = 0;
        for (int i = 0; i < clean.Length; i++)
        {
            // Rows are learned only for a bounded count (200, then 1 after the second prompt), and
            // a row over 4096 characters is dropped whole.
            if (_learnRowsLeft > 0)
            {
                if (clean[i] == '\n')
                {
                    if (!_learnRowTooLong) TakeEchoRow(TerminalOutput.CursorRowLeftOfCursor(_learnRow.ToString().TrimEnd('\r')));
                    _learnRow.Clear();
                    _learnRowTooLong = false;
                    _learnRowsLeft--;
                }
                else if (_learnRow.Length < LearnRowLengthMax)
                    _learnRow.Append(clean[i]);
                else
                    _learnRowTooLong = true;
            }
            // _startupMark follows every mark up to this character, so the row learned
            // above reads the most recent mark that preceded it.
            while (marks != null && mi < marks.Count && marks[mi].Pos <= i + 1)
                _startupMark = marks[mi++].Prompt;
        }
    }

    private void TakeEchoRow(string row)
    {
        // A row that ends in the typed command is the prompt's echo of it; what stands
        // before the command is the prompt.
        if (row.Length <= _startupCommand.Length || !row.EndsWith(_startupCommand, StringComparison.Ordinal)) return;
        var prompt = row[..^_startupCommand.Length];
        if (!TerminalOutput.LooksLikeIdlePromptLine(prompt, true)) return;
        // The first prompt also counts as marked when the shell was at a marked prompt when the
        // command was typed.
        _startupPrompts.Add((prompt, _startupMark == true || (_startupPrompts.Count == 0 && _markedWhenTyped)));
        _startupMark = null;
        // After two prompts, one more row is read, which stops learning once that row ends.
        if (_startupPrompts.Count == 2) _learnRowsLeft = 1;
    }

    // Pull the shell's own state markers out of the stream: the prompt's start and its end,
    // and the set-when-entered screen modes. Returns the marks with the position each
    // ended at in this batch's output.
    private List<(int Pos, bool Prompt)>? TrackShellState(string clean)
    {
        if (clean.Length == 0) return null;
        // The tail of earlier output is prepended, so a marker split across two batches is still
        // matched; 24 characters covers the longest marker here.
        var window = _shellTail + clean;
        var trimmed = window.Length - clean.Length;
        _shellTail = window.Length <= ShellTailLength ? window : window[^ShellTailLength..];
        if (!window.Contains('\u001b')) return null;
        List<(int Pos, bool Prompt)>? columns = null;
        foreach (Match m in ShellState.Matches(window))
        {
            // Matches that lie entirely in the carried-over tail were handled with the previous
            // batch.
            if (m.Index + m.Length <= trimmed) continue; // already tracked
            if (m.Groups[1].Success)
                (columns ??= []).Add((m.Index + m.Length - trimmed, m.Groups[1].Value != "C"));
            // All state under one lock: the output thread writes it and these
            // run on other threads.
            lock (_inputGate)
            {
                if (m.Groups[1].Success)
                {
                    _shellAtPrompt = m.Groups[1].Value != "C";
                    if (m.Groups[1].Value == "C") _ownFinishMarkStands = false;
                }
                else if (m.Groups[2].Success)
                {
                    bool set = m.Groups[3].Value == "h";
                    if (m.Groups[2].Value == "2004") { _lineEditorActive = set; _lineEditorEverActive |= set; }
                    else if (!_tmuxHoldsScreen) _alternateScreenUp = set;
                }
                else // ESC c — full reset, back to the primary screen, line editor out
                {
                    _alternateScreenUp = false;
                    _lineEditorActive = false;
                }
            }
        }
        return columns;
    }

    private string RecentTail()
    {
        lock (_outputGate) return TerminalOutput.StripAnsi(_recentOutput.ToString());
    }

    /// <summary>
    /// Claims the shell for automation only if it is genuinely idle right now: no user line
    /// in progress, nothing in flight, and not on a full-screen UI. The check and the claim
    /// happen under one lock, so a user who starts typing a millisecond later is the one who
    /// is refused — not discovered afterwards.
    /// </summary>
    public bool TryBeginAutomation()
    {
        var atShellPrompt = TerminalOutput.LooksLikeShellPrompt(RecentTail());
        // Reading the volatile flag first means the startup prompt check runs only while the login
        // command is still in flight.
        var commandAfterLoginRunning = System.Threading.Volatile.Read(ref _inFlightUntilPrompt) && StartupCommandIsOver();
        lock (_inputGate)
        {
            // A command is in flight, but output has gone quiet and no user input has arrived:
            // a stale flag from a finish mark that never came.
            if (_userCommandInFlight && _userDraftLength == 0 &&
                _utcNow() - _userCommandSentUtc > TimeSpan.FromMilliseconds(750) &&
                _utcNow() - LastOutputUtc > TimeSpan.FromMilliseconds(750) &&
                !_fullScreenByCommand)
            {
                // A login command is released only when it is back at its learned prompt;
                // otherwise release when there are no marks, or when the tail looks like a shell
                // prompt.
                if (_inFlightUntilPrompt ? commandAfterLoginRunning : !MarksSupported || atShellPrompt)
                {
                    _userCommandInFlight = false;
                    _inFlightUntilPrompt = false;
                }
            }
            // Checking and setting under the same lock that user typing takes ensures that only
            // one side can win the shell.
            if (_automationActive || _automationDesynchronized || _userDraftLength > 0 || _userCommandInFlight || _fullScreenByCommand)
                return false;
            _automationActive = true;
            return true;
        }
    }

    /// <summary>
    /// From now on this terminal is running something the user started. Until that something
    /// settles it is the user's command: automation must not reach this terminal. The finish
    /// mark clears the flag and normal automation resumes.
    /// </summary>
    public void HandOverToUser() { lock (_inputGate) { _userCommandInFlight = true; _userCommandSentUtc = _utcNow(); } }

    /// <summary>
    /// Records the command typed after login, so the prompt it was typed at can be learned
    /// from its echo and automation stays out until that command is over.
    /// </summary>
    public void StartupCommandTyped(string line)
    {
        bool markedWhenTyped;
        // Read under the input lock before taking the output lock; the two locks are never held
        // together here.
        lock (_inputGate) markedWhenTyped = _shellAtPrompt == true;
        lock (_outputGate)
        {
            var raw = _recentOutput.ToString();
            var start = raw.LastIndexOf('\n') + 1;
            // Learning starts from the partial current row, so the echo of the command on this row
            // is caught.
            _learnRow.Clear().Append(raw, start, Math.Min(raw.Length - start, LearnRowLengthMax));
            _learnRowTooLong = false;
            _learnRowsLeft = LearnRowsMax;
            _startupCommand = line.Trim();
            _startupPrompts.Clear();
            _markedWhenTyped = markedWhenTyped;
            _startupMark = null;
        }
        lock (_inputGate)
        {
            // The startup command counts as the line in flight — automation stays out until
            // its finish or until it settles on the closing prompt.
            _userCommandInFlight = true;
            _userCommandSentUtc = _utcNow();
            _inFlightUntilPrompt = true;
        }
    }

    /// <summary>
    /// The tmux attach line has been typed. tmux keeps the alternate screen up for as long as it
    /// runs, with the shell inside it, so from here on the alternate screen no longer means that a
    /// full-screen program holds the terminal.
    /// </summary>
    public void TmuxCommandTyped()
    {
        lock (_inputGate) _tmuxHoldsScreen = true;
    }

    /// <summary>
    /// tmux is over (it ended, or the server has none): the plain shell is back, and the alternate
    /// screen again means a full-screen program.
    /// </summary>
    public void TmuxLeft()
    {
        lock (_inputGate) _tmuxHoldsScreen = false;
    }

    public void EndAutomation(bool remoteStopped = true)
    {
        lock (_inputGate)
        {
            _automationActive = false;
            if (!remoteStopped) _automationDesynchronized = true;
        }
    }

    // Types a line once the terminal has gone quiet at an idle shell prompt. A line that
    // could not be typed within the window is given up.
    public async Task<bool> TypeAtIdlePromptAsync(string line, Func<bool> stillWanted, TimeSpan within)
    {
        var until = _utcNow() + within;
        while (_utcNow() < until && stillWanted() && IsConnected)
        {
            await Task.Delay(150).ConfigureAwait(false);
            if (_utcNow() - LastOutputUtc < TimeSpan.FromMilliseconds(300) || !IdleAtShellPrompt()) continue;
            if (TryBeginAutomation())
            {
                // The line is run through draft tracking too, so its newline marks a command in
                // flight and holds off further automation.
                try { lock (_inputGate) TrackUserDraft(line); _send(line); }
                finally { EndAutomation(); }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// What the user typed is the user's — hold off automation. Called from the terminal
    /// control's key handler with exactly what that handler sends.
    /// </summary>
    public void SendUserInput(string text)
    {
        lock (_inputGate) TrackUserDraft(text);
        _send(text);
    }

    // Follows what is typed at the shell: the length of the unsent line, and whether a
    // command has been started. Escape sequences (keys, mouse reports) are skipped.
    private void TrackUserDraft(string text)
    {
        foreach (var c in text)
        {
            if (_esc != EscState.None)
            {
                _esc = _esc switch
                {
                    EscState.AfterEsc => c == ']' ? EscState.Osc : c == '[' ? EscState.Csi : EscState.None,
                    EscState.Csi => c >= '@' && c <= '~' ? EscState.None : EscState.Csi,
                    EscState.Osc => c == '\u001b' ? EscState.OscEsc : c == '\u0007' ? EscState.None : EscState.Osc,
                    _ => EscState.None,
                };
                continue;
            }
            // Enter ends the draft and starts a command; the shell is treated as busy until a
            // prompt mark or finish mark says otherwise.
            if (c is '\n' or '\r')
            {
                _userDraftLength = 0;
                _userCommandInFlight = true;
                _userCommandSentUtc = _utcNow();
                _shellAtPrompt = false;
                _ownFinishMarkStands = false;
                _inFlightUntilPrompt = false;
            }
            else if (c is '\u0003' or '\u0004' or '\u0015') // Ctrl+C, Ctrl+D, Ctrl+U
            {
                _userDraftLength = 0;
                _userCommandInFlight = false;
                _inFlightUntilPrompt = false;
                if (c == '\u0003') _automationDesynchronized = false;
            }
            else if (c is '\b' or '\u007f')
                _userDraftLength = Math.Max(0, _userDraftLength - 1);
            else if (c == '\u001b')
                _esc = EscState.AfterEsc;
            else if (!char.IsControl(c) || c == '\t')
                _userDraftLength++;
        }
    }

    // Takes the raw output of the terminal, strips the command marks from it and returns
    // what is to be drawn.
    public string Feed(string raw)
    {
        LastOutputUtc = _utcNow();
        // The parser removes the nonce markers first, so later tracking and the screen never see
        // them.
        var clean = _parser.Feed(raw);
        TrackFullScreen(clean);
        var marks = TrackShellState(clean);
        if (clean.Length > 0)
        {
            lock (_outputGate)
            {
                _recentOutput.Append(clean);
                TrackStartupCommand(clean, marks);
                // The startup tracking runs before trimming, so rows spanning the trim point are
                // still read.
                if (_recentOutput.Length > 2048) _recentOutput.Remove(0, _recentOutput.Length - 1024);
            }
            OutputReceived?.Invoke(clean);
        }
        // A finish is reported after the output of its batch, so a listener that ends a command on
        // it already holds everything the command printed.
        foreach (var code in _finishedInBatch) CommandFinished?.Invoke(code);
        _finishedInBatch.Clear();
        return clean;
    }

    // A full-screen program the user's command put up holds the terminal until it leaves
    // the alternate screen.
    private void TrackFullScreen(string clean)
    {
        if (clean.Length == 0) return;
        var window = _modeTail + clean;
        // An 8-character tail is enough to join an alternate-screen sequence such as ESC[?1049h
        // split across batches.
        _modeTail = window.Length > 8 ? window[^8..] : window;
        if (!window.Contains('\u001b')) return;
        foreach (Match m in AltScreenMode.Matches(window))
        {
            lock (_inputGate)
            {
                if (_tmuxHoldsScreen) continue;
                if (m.Groups[1].Value != "h") _fullScreenByCommand = false;
                else if (_userCommandInFlight) _fullScreenByCommand = true;
            }
        }
    }

    private enum EscState
    {
        None,
        AfterEsc,
        Csi,
        Osc,
        OscEsc,
    }
}
