using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// A counted hold. While at least one lease is active, named work can be
/// deferred and keys can be absorbed; the setter is told when the first lease
/// is taken and when the last one is returned.
/// </summary>
/// <remarks>
/// <para>Contract:</para>
/// <list type="bullet">
///   <item><b>Edges, not states.</b> The setter fires with <c>true</c> only on
///     the zero→one transition and with <c>false</c> only on the one→zero
///     transition.</item>
///   <item><b>A failed entry is not counted.</b> If the setter throws while a
///     hold is being entered, the lease is taken back before the exception
///     leaves <see cref="Enter"/>.</item>
///   <item><b>Deferred work always runs.</b> When the last lease is returned,
///     the deferred queue is run even if the setter threw; the first exception
///     thrown by deferred work is rethrown once all of it has run.</item>
/// </list>
/// </remarks>
public sealed class InFlightHold
{
    private readonly Action<bool> _apply;
    private int _count;
    private readonly List<(string Name, Action Work)> _deferred = new();

    /// <param name="apply">
    /// Called with <c>true</c> on each hold-count zero→one transition
    /// and <c>false</c> on each one→zero transition.
    /// </param>
    public InFlightHold(Action<bool> apply) => _apply = apply;

    /// <summary>True while at least one lease is active.</summary>
    public bool Held => _count > 0;

    /// <summary>
    /// Parks one named piece of work until the outermost hold is released.
    /// Work deferred earlier under the same name is replaced.
    /// <para>Returns <c>false</c> when nothing is held, so the caller
    /// falls through to running <paramref name="work"/> itself.</para>
    /// </summary>
    public bool Defer(string name, Action work)
    {
        if (!Held)
            return false;

        // Later work under the same name wins, and it moves to the end of the queue, so run order
        // follows the most recent Defer call per name.
        _deferred.RemoveAll(d => d.Name == name);
        _deferred.Add((name, work));
        return true;
    }

    /// <summary>
    /// Acquires one lease. Disposing the returned object releases it.
    /// </summary>
    /// <remarks>
    /// On the zero→one edge the setter is called with <c>true</c> before this
    /// returns. If it throws, the lease is taken back and the exception is
    /// rethrown.
    /// </remarks>
    public IDisposable Enter()
    {
        _count++;
        if (_count == 1)
        {
            // One layer committed (was everything idle). Raise exactly once.
            try
            {
                _apply(true);
            }
            catch
            {
                // Undo the count so Held goes back to false and the next Enter retries the setter
                // with true. Without this, the count would stay at one with nothing able to
                // release it.
                _count--;
                throw;
            }
        }
        return new Lease(this);
    }

    /// <summary>
    /// Marks a key as handled while a hold is active, except for
    /// <see cref="System.Windows.Input.Key.System"/> keys, which are let
    /// through.
    /// </summary>
    /// <param name="e">Preview-tunnel key args.</param>
    public void AbsorbKey(System.Windows.Input.KeyEventArgs e)
    {
        if (!Held) return;
        // WPF reports Alt-modified keys as Key.System. Those pass through while everything else is
        // swallowed during a hold.
        if (e.Key != System.Windows.Input.Key.System)
            e.Handled = true;
    }

    private void Leave()
    {
        // Only Lease.Dispose reaches here, and only once per lease, so the count tracks the number
        // of live leases exactly.
        _count--;
        if (_count != 0)
            return;

        // The last lease left => turn the suppressed mode back off.
        try
        {
            // The setter runs before deferred work, so that work sees the suppressed mode already
            // switched off.
            _apply(false);
        }
        finally
        {
            // Take the queue before running it, then run every deferred
            // command in order. One failing command does not stop the
            // others; the first failure is rethrown at the end.
            (string Name, Action Work)[] snapshot = _deferred.ToArray();
            _deferred.Clear();
            ExceptionDispatchInfo? first = null;
            foreach ((string _, Action work) in snapshot)
            {
                try { work(); }
                catch (Exception ex) { first ??= ExceptionDispatchInfo.Capture(ex); }
            }
            // ExceptionDispatchInfo rethrows with the original stack trace. Later failures are
            // dropped after their work has run.
            if (first is not null) first.Throw();
        }
    }

    /// <summary>Releases the lease once: on the outermost hold's release the
    /// setter is called with <c>false</c> and deferred work runs.</summary>
    private sealed class Lease : IDisposable
    {
        private InFlightHold? _hold;
        public Lease(InFlightHold hold) => _hold = hold;

        public void Dispose()
        {
            // Clearing the field makes a second Dispose a no-op, so disposing twice cannot drive
            // the count below zero or fire the setter twice.
            if (_hold is { } h)
            { _hold = null; h.Leave(); }
        }
    }
}

/// <summary>
/// One prompt of a keyboard-interactive sign-in challenge. RFC 4256 lets a
/// challenge carry server-chosen text and any number of prompts, each
/// maskable independently.
/// </summary>
/// <param name="Text">The server's prompt, already reduced to renderable text
/// by <see cref="KeyboardInteractiveResponder"/> (bounded, control and format
/// characters removed).</param>
/// <param name="Echo">True when the answer may be shown as it is typed;
/// false for a secret, which the view must mask.</param>
public sealed record SshAuthPrompt(string Text, bool Echo);

/// <summary>
/// One sign-in challenge, as offered to the human.
/// </summary>
/// <param name="Host">The host being signed in to.</param>
/// <param name="Port">The port the connection is using.</param>
/// <param name="Username">The user the session will be logged in as.</param>
/// <param name="Instruction">Server-provided guidance, bounded and reduced to
/// renderable text — <b>never markup</b>: the view inserts this as plain text.
/// Empty when the server offered none.</param>
/// <param name="Prompts">The questions, in server order, one answer each.
/// Never empty: a challenge with nothing to ask is answered without asking.</param>
public sealed record SshAuthChallenge(string Host, int Port, string Username,
    string? Instruction, IReadOnlyList<SshAuthPrompt> Prompts);

/// <summary>Thrown when the sign-in was dismissed. A cancellation, not an
/// authentication failure.</summary>
/// <remarks>
/// Deriving from <see cref="OperationCanceledException"/> is deliberate — callers
/// that already handle cancellation abort silently without special-casing the
/// dismissal.
/// </remarks>
public sealed class SshAuthCancelledException : OperationCanceledException
{
    public SshAuthCancelledException() : base(
        TerminalManager.Localization.LocalizationService.T("Sign-in cancelled.")) { }
}

/// <summary>
/// Answers ONE keyboard-interactive challenge — the pure half of the SSH sign-in
/// bridge, with no UI and no SSH state of its own.
/// </summary>
/// <remarks>
/// <para>Instruction text and prompt names are <b>server data</b>: untrusted
/// and unbounded. <b>They are never rendered as markup.</b> Host and user names
/// are run through <see cref="ConnectionRoutingPins.SafeForDisplay"/>, and
/// server text is bounded and stripped of control and format characters
/// before it reaches a view.</para>
/// <para>One responder serves exactly one login. Its state — which challenge is
/// on, and whether the saved password has already been offered this round — lives
/// behind a lock because the library calls back on its own thread.</para>
/// </remarks>
public sealed class KeyboardInteractiveResponder
{
    /// <summary>A server asking more questions than this in one challenge is
    /// refused.</summary>
    public const int MaxPrompts = 8;

    /// <summary>Per-field cap, applied before a prompt is ever shown.</summary>
    public const int MaxTextLength = 512;

    /// <summary>Instruction lines displayed. A server may send much more; the
    /// modal shows a bounded head.</summary>
    public const int MaxInstructionLines = 12;

    private const char Ellipsis = '…';

    private readonly string _host;
    private readonly int _port;
    private readonly string _username;
    private readonly string? _savedPassword;
    private readonly Func<SshAuthChallenge, CancellationToken, string[]>? _ask;
    /// <summary>
    /// This is the default token until BeginLogin runs, and the default never reports cancellation.
    /// </summary>
    private CancellationToken _dismiss;
    private bool _savedRefused;
    private bool _passwordOffered;
    /// <summary>
    /// Counts the challenges in the current attempt. Only the one seen at zero may receive the
    /// saved password.
    /// </summary>
    private int _challenges;
    private readonly object _gate = new();

    /// <param name="host">Display name for the prompt's title line.</param>
    /// <param name="port">Port for the prompt's title line.</param>
    /// <param name="username">User for the prompt's title line.</param>
    /// <param name="savedPassword">The host's saved password, or <c>null</c>.
    /// Offered only to the first challenge of an attempt, and only when it is a
    /// single masked prompt (<see cref="Answer"/>).</param>
    /// <param name="ask">Render one challenge and return the human's answers, in
    /// order. <c>null</c> answers every challenge that cannot be auto-filled with
    /// a cancellation; the first is still auto-filled when a saved password
    /// exists.</param>
    public KeyboardInteractiveResponder(string host, int port, string username,
        string? savedPassword, Func<SshAuthChallenge, CancellationToken, string[]>? ask)
    {
        _host = ConnectionRoutingPins.SafeForDisplay(host);
        _port = port;
        _username = ConnectionRoutingPins.SafeForDisplay(username);
        _savedPassword = savedPassword;
        _ask = ask;
    }

    /// <summary>True when a human can be asked. False is not an error: a login
    /// nobody can answer either fills the saved password itself or is refused.</summary>
    public bool CanAsk => _ask is not null;

    /// <summary>Starts a login: stores the dismissal token, forgets any earlier
    /// refusal of the saved password and starts a fresh attempt.</summary>
    public void BeginLogin(CancellationToken dismiss)
    {
        lock (_gate)
        {
            _dismiss = dismiss;
            _savedRefused = false;
            ResetAttempt();
        }
    }

    /// <summary>Starts a fresh authentication round while retaining the login's
    /// dismissal token and whether the saved password has already been refused.</summary>
    public void BeginAttempt()
    {
        lock (_gate)
            ResetAttempt();
    }

    /// <summary>
    /// Marks the saved password as refused, but only when the current attempt
    /// actually offered it.
    /// </summary>
    public void AttemptRefused()
    {
        lock (_gate)
        {
            // A failed round where the human typed the answer says nothing about the saved
            // password, so it stays eligible.
            if (_passwordOffered)
                _savedRefused = true;
        }
    }

    /// <summary>
    /// Marks the saved password as refused for the rest of this login, so it is
    /// never offered again.
    /// </summary>
    public void SavedPasswordRefused()
    {
        lock (_gate)
            _savedRefused = true;
    }

    // Each immediate attempt starts a fresh credential round, so it gets the
    // whole challenge budget again.
    private void ResetAttempt()
    {
        _passwordOffered = false;
        _challenges = 0;
    }

    /// <summary>
    /// Answers one challenge, either with the saved password or by asking.
    /// </summary>
    /// <param name="instruction">Server-provided guidance, or <c>null</c>/empty.</param>
    /// <param name="prompts">The prompts in server order, each paired with its
    /// echo flag — one answer is returned per entry, in the same order.</param>
    /// <exception cref="SshAuthCancelledException">The sign-in was dismissed.</exception>
    /// <exception cref="InvalidOperationException">The challenge exceeds
    /// <see cref="MaxPrompts"/>.</exception>
    public string[] Answer(string? instruction, IReadOnlyList<(string Text, bool Echo)> prompts)
    {
        ArgumentNullException.ThrowIfNull(prompts);
        // A challenge with nothing to ask is answered with nothing.
        if (prompts.Count == 0) return Array.Empty<string>();
        if (prompts.Count > MaxPrompts)
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.T("The server asked too many sign-in questions at once, so the sign-in was refused."));

        // One authoritative snapshot, so the rendered copy and the offered copy
        // can never disagree about which prompt was masked.
        var rendered = new SshAuthPrompt[prompts.Count];
        // The server text is cleaned outside the lock, and the one-time-code check below uses this
        // cleaned text, so it matches what the human would see.
        for (int i = 0; i < rendered.Length; i++)
            rendered[i] = new SshAuthPrompt(ServerText(prompts[i].Text, multiline: false), prompts[i].Echo);

        CancellationToken dismiss;
        lock (_gate)
        {
            // The token is copied under the lock so that a concurrent BeginLogin cannot swap it
            // between the checks below and the call to _ask.
            dismiss = _dismiss;
            // The saved password is offered only to the first challenge of an
            // attempt, and only when:
            //   * it has not been refused during this login;
            //   * the challenge is a single masked prompt;
            //   * a saved password exists; and
            //   * the prompt does not name a one-time second factor.
            if (_challenges++ == 0 && !_savedRefused
                && prompts.Count == 1 && !prompts[0].Echo
                && !string.IsNullOrEmpty(_savedPassword)
                && !NamesOneTimeCode(rendered[0].Text))
            {
                // Recording the offer lets AttemptRefused blame this round's failure on the saved
                // password.
                _passwordOffered = true;
                return new[] { _savedPassword! };
            }
        }

        // This comes after the auto-fill, so a responder with no ask callback can still answer the
        // first masked prompt from the saved password.
        if (_ask is null || dismiss.IsCancellationRequested)
            throw new SshAuthCancelledException();

        string[]? answers;
        try
        {
            answers = _ask(new SshAuthChallenge(_host, _port, _username,
                ServerText(instruction, multiline: true), rendered), dismiss);
        }
        catch (OperationCanceledException ex) when (ex is not SshAuthCancelledException)
        {
            // Other cancellations are turned into the dismissal type so callers deal with one
            // exception for every way the sign-in is abandoned. An existing
            // SshAuthCancelledException passes through unchanged.
            throw new SshAuthCancelledException();
        }

        // A wrong answer count would silently desynchronise the library's own
        // bookkeeping; a short answer set under a cancelled token is the normal
        // shape of a dismissal.
        if (answers is null || answers.Length != prompts.Count || dismiss.IsCancellationRequested)
            throw new SshAuthCancelledException();

        // The answers are copied so that later changes to the caller's array cannot reach the
        // library, and null entries become empty strings.
        var result = new string[answers.Length];
        for (int i = 0; i < result.Length; i++)
            result[i] = answers[i] ?? "";
        return result;
    }

    /// <summary>True when a prompt names a one-time second factor ("code",
    /// "token", "OTP", …), in which case the saved password is not offered.</summary>
    internal static bool NamesOneTimeCode(string? prompt)
    {
        // Matching is by substring, ignoring case. For example, "PIN:" and "Verification code"
        // both match, and so does any longer word that contains a listed word.
        string folded = UnicodeNameFold.Normalize(prompt, NormalizationForm.FormC);
        foreach (string word in OneTimeCodeWords)
        {
            if (folded.Contains(word, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static readonly string[] OneTimeCodeWords =
    [
        "code", "token", "otp", "passcode", "verification", "one-time", "2fa", "duo",
        "pin", "yubikey", "код", "código", "codigo", "კოდ",
    ];

    /// <summary>
    /// Reduces server-provided display text to something safe to render.
    /// </summary>
    /// <remarks>
    /// Line breaks (<c>\n</c>, <c>\r</c>, <c>\r\n</c>, U+2028, U+2029) become a
    /// space in single-line text; in multiline text, trailing spaces before a
    /// break are trimmed, at most one blank line is kept and at most
    /// <see cref="MaxInstructionLines"/> lines are shown. Tabs become spaces.
    /// Control and format characters, including format characters outside the
    /// BMP, and unpaired surrogates are dropped. Text longer than
    /// <see cref="MaxTextLength"/>, or cut at the line cap, ends with an ellipsis.
    /// </remarks>
    private static string ServerText(string? value, bool multiline)
    {
        if (string.IsNullOrEmpty(value)) return "";

        // The capacity leaves room for the one character past the cap that signals truncation,
        // plus a surrogate's second half.
        var sb = new StringBuilder(Math.Min(value.Length, MaxTextLength + 2));
        int lines = 1;
        bool linesCapped = false;
        bool truncated = false;
        // The loop stops once the builder holds one character more than MaxTextLength. That extra
        // character is how overCap is detected without reading the rest of a huge string.
        for (int i = 0; i < value.Length && sb.Length <= MaxTextLength; i++)
        {
            char c = value[i];

            bool lineBreak = c == '\n' || c == '\u2028' || c == '\u2029';
            // A lone \r also counts as a break, so old-style line endings split lines too.
            if (c == '\r')
            {
                // `\r\n` is a single separator.
                if (i + 1 < value.Length && value[i + 1] == '\n')
                    i++;
                lineBreak = true;
            }

            if (lineBreak)
            {
                if (!multiline)
                {
                    sb.Append(' ');
                    continue;
                }

                while (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
                // Keeps at most two breaks in a row, which is one blank line. For example,
                // "a\n\n\n\nb" becomes "a\n\nb". Leading breaks are skipped because the builder is
                // empty.
                if (sb.Length != 0 && (sb.Length < 2 || sb[^1] != '\n' || sb[^2] != '\n'))
                {
                    // Once the line cap is reached, further breaks are not written. They only set
                    // the flag that makes the next visible character end the text.
                    if (lines == MaxInstructionLines) linesCapped = true;
                    else { sb.Append('\n'); lines++; }
                }
                continue;
            }

            char output;
            char? lowSurrogate = null;
            if (c == '\t')
            {
                output = ' ';
            }
            else if (char.IsHighSurrogate(c))
            {
                // A valid surrogate pair decides as one scalar value; a lone
                // high surrogate is dropped.
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                    continue;
                // The string overload reads the pair as one scalar value, so format characters
                // above U+FFFF are detected and not only judged by the high surrogate.
                bool format = CharUnicodeInfo.GetUnicodeCategory(value, i) == UnicodeCategory.Format;
                i++;
                if (format)
                    continue;
                output = c;
                lowSurrogate = value[i];
            }
            else
            {
                // A low surrogate reaching this branch has no high surrogate before it, because
                // valid pairs are consumed above.
                if (char.IsLowSurrogate(c))
                    continue;
                if (CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.Control
                    or UnicodeCategory.Format)
                    continue;
                output = c;
            }

            // Past the line cap only whitespace may follow; anything visible
            // means the text was cut.
            if (linesCapped)
            {
                if (output == ' ')
                    continue;
                truncated = true;
                break;
            }

            sb.Append(output);
            if (lowSurrogate.HasValue)
                sb.Append(lowSurrogate.Value);
        }
        // Measured before the trailing trim, so a cut made by the length cap still gets an
        // ellipsis even if trimming shortens the text.
        bool overCap = sb.Length > MaxTextLength;
        if (multiline)
        {
            // Multiline text loses trailing breaks and spaces. Single-line text keeps them, so a
            // prompt such as "Password: " keeps its final space.
            while (sb.Length > 0 && sb[^1] is '\n' or ' ')
                sb.Length--;
        }
        if (!overCap && !truncated)
            return sb.ToString();

        // Leaves room for the ellipsis so the result never exceeds MaxTextLength. For example, 513
        // collected characters become 511 plus the ellipsis, which is 512.
        int keep = Math.Min(sb.Length, MaxTextLength - 1);
        // Steps back one more character rather than split a surrogate pair, which would leave an
        // unpaired high surrogate before the ellipsis.
        if (keep > 0 && keep < sb.Length && char.IsHighSurrogate(sb[keep - 1]))
            keep--;
        return sb.ToString(0, keep) + Ellipsis;
    }
}
