using Size = TerminalManager.Services.RdpScale.Size;

namespace TerminalManager.Controls;

/// <summary>
/// Keeps the pane's remote size in step: the sizes asked for, the frames the
/// desktop delivers, and the answers still owed for earlier requests.
/// No WPF and no engine; the control wires it up and feeds it input.
/// </summary>
internal sealed class RdpSizeSync
{
    internal const int MaxOwed = 64;

    private readonly bool _option;
    private bool _multimon;
    private bool _open;
    private Size? _last;
    private (int W, int H)? _owed;
    private (int W, int H)? _frame;
    // A size asked for, paired with the size the desktop delivered for it
    // instead.
    private ((int W, int H), (int W, int H))? _gives;
    private bool _corrected;
    // Sizes sent whose frames have not arrived yet, oldest first, bounded by
    // MaxOwed.
    private readonly List<(int W, int H)> _answers = [];

    public RdpSizeSync(bool multimon)
    {
        // The constructor's choice is kept apart, so Opened can bring back the span after
        // SingleMonitor turned it off.
        _option = _multimon = multimon;
    }

    /// <summary>Whether the span over several displays is in force.</summary>
    public bool Multimon => _multimon;

    /// <summary>The last size the window was told it should be.</summary>
    public Size? Last => _last;

    /// <summary>Whether answers to sent sizes are still in flight.</summary>
    public bool AwaitingAnswer => _answers.Count > 0;

    /// <summary>How many answers to sent sizes are still in flight.</summary>
    public int OwedAnswers => _answers.Count;

    /// <summary>
    /// Turns the span off. The last delivered frame is owed a comparison
    /// against the next wanted size.
    /// </summary>
    /// <returns>Whether the span was still in force. Callers act only once.</returns>
    public bool SingleMonitor()
    {
        if (!_multimon) return false;
        _multimon = false;
        _corrected = false;
        // The last measured frame waits for the next Canvas call, which then settles it against
        // the wanted size.
        if (_frame is { } measured) _owed = measured;
        return true;
    }

    /// <summary>
    /// A size asked for and the different size the desktop delivered for it,
    /// when one has been seen.
    /// </summary>
    public ((int W, int H), (int W, int H))? Gives => _gives;

    /// <summary>A new window has started measuring from zero.</summary>
    /// <param name="want">What the window was handed, when it was still being told.</param>
    public void Opened(Size? want)
    {
        _open = true;
        _multimon = _option;
        _last = want;
        _owed = null;
        _frame = null;
        _answers.Clear();
        _gives = default;
        _corrected = false;
    }

    /// <summary>
    /// What the pane should ask for right now, or null when it asks for nothing.
    /// </summary>
    public Size? Canvas(Size? want)
    {
        if (!_open || want is not { } size)
            return null;

        Track(size);

        // An owed frame is settled before the equality check, so a correction can go out even when
        // the size matches the last one asked for.
        if (_owed is { } owed)
        {
            _owed = null;
            if (Settle(owed.W, owed.H, size) is { } corrected)
                return corrected;
        }
        if (_last == size)
        {
            // Already asked for; nothing new to send.
            return null;
        }

        return Send(size);
    }

    /// <summary>
    /// One frame reading: <paramref name="frameW"/>/<paramref name="frameH"/>
    /// is what the pixel source delivered, <paramref name="want"/> what the
    /// pane wants, or null when nothing was measured. Returns what the pane
    /// should ask for, or null.
    /// </summary>
    public Size? Tick(RdpLegTick tick, int frameW, int frameH, Size? want)
    {
        return tick switch
        {
            RdpLegTick.Leg => Leg(frameW, frameH, want),
            RdpLegTick.Resized => Frame(frameW, frameH, want),
            _ => null
        };
    }

    /// <summary>
    /// A new leg. Answers owed to earlier legs are dropped; outside the span
    /// the leg's size is compared with what the pane wants.
    /// </summary>
    private Size? Leg(int frameW, int frameH, Size? want)
    {
        _frame = (frameW, frameH);
        // Sizes asked for on an earlier leg can no longer be answered, so they are all dropped.
        _answers.Clear();
        if (_multimon)
            return null;
        _corrected = false;

        return Compare(frameW, frameH, want);
    }

    /// <summary>
    /// A leg's frames changed size. While answers are owed, the frame counts
    /// them down; otherwise, outside the span, it is compared with what the
    /// pane wants.
    /// </summary>
    private Size? Frame(int frameW, int frameH, Size? want)
    {
        _frame = (frameW, frameH);
        if (_answers.Count > 0)
        {
            // A frame at an owed size answers it and every size owed before it.
            var match = _answers.IndexOf((frameW, frameH));
            if (match >= 0)
            {
                // Sizes asked for before the matched one were overtaken. For example, owing [A, B,
                // C], a frame at B leaves [C].
                _answers.RemoveRange(0, match + 1);
                if (_gives is { } giv && giv.Item1.W == frameW && giv.Item1.H == frameH)
                    _gives = default;
            }
            else
            {
                // A frame at no owed size answers the oldest; when that was the
                // last one owed, the pair records what the desktop gives instead.
                var owed = _answers[0];
                // A mismatch counts as the desktop's answer only when one size alone was owed;
                // with more owed it could belong to any of them.
                var proven = _answers.Count == 1;
                _answers.RemoveAt(0);
                if (proven)
                    _gives = (owed, (frameW, frameH));
            }

            return null;
        }

        if (_multimon)
            return null;

        return Compare(frameW, frameH, want);
    }

    // Without a wanted size the frame is kept for the next Canvas call;
    // with one, the two are settled now.
    private Size? Compare(int frameW, int frameH, Size? want)
    {
        if (want is not { } w)
        {
            _owed = (frameW, frameH);
            return null;
        }

        _owed = null;
        return Settle(frameW, frameH, w);
    }

    private Size? Settle(int frameW, int frameH, Size want)
    {
        Track(want);
        // The frame equals what was sent, or what the desktop is known to give
        // for it: the wanted size is taken as held.
        var sent = want.W == frameW && want.H == frameH;
        // A frame equal to the size the desktop is known to give in place of this want counts as
        // held, so no correction is sent.
        var backlogged = _gives is { } g && g.Item2.W == frameW && g.Item2.H == frameH;
        if (sent || backlogged)
        {
            if (sent && _gives is not null)
                _gives = default;
            // The scale already recorded is kept in preference to the wanted one.
            _last = new Size(want.W, want.H, _last?.Scale ?? want.Scale);
            return null;
        }

        // One correction per measure, so a desktop that never delivers the
        // corrected size is not asked again and again.
        if (_corrected)
            return null;
        _corrected = true;
        // The pair is recorded only when this size was already asked for and still came back
        // different, as a second miss for the same request.
        if (_last is { W: var mw, H: var mh } && mw == want.W && mh == want.H)
            _gives = ((want.W, want.H), (frameW, frameH));
        return Send(want);
    }

    /// <summary>Forgets the recorded pair once the pane wants a different size.</summary>
    private void Track(Size want)
    {
        if (_gives is { } g && (g.Item1.W != want.W || g.Item1.H != want.H))
            _gives = default;
    }

    private Size Send(Size size)
    {
        _last = size;
        // With nothing owed and a frame already at this size, no answer is
        // expected for it.
        if (_answers.Count > 0 || _frame is not { } f || f.W != size.W || f.H != size.H)
        {
            // The oldest owed answers are dropped first, keeping the list at most MaxOwed long.
            while (_answers.Count >= MaxOwed)
                _answers.RemoveAt(0);
            _answers.Add((size.W, size.H));
        }
        return size;
    }
}
