namespace WelbeNo.Core;

/// <summary>The High Performance line's watch over the Mac's display stack.</summary>
/// <remarks>It is given the wall clock, so it holds no thread and no platform type.</remarks>
internal sealed class HighPerformanceDisplayWatch
{
    internal const int ReturnMaxTries = 3;
    internal const int MiscStatusSessionChanged = 17;

    /// <summary>How often the line re-reads the picture while showing it.</summary>
    internal static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>The lull before a MESSAGE1's answer is reacted to.</summary>
    internal static readonly TimeSpan Message1Settle = TimeSpan.FromMilliseconds(300);

    /// <summary>How long a geometry change is given before the restart follows it; the fallback for when no MESSAGE1 comes.</summary>
    internal static readonly TimeSpan GeometryFallback = TimeSpan.FromSeconds(1);

    /// <summary>How recent a read of the picture must be for the stream to count as streaming.</summary>
    internal static readonly TimeSpan StreamingRecent = TimeSpan.FromMilliseconds(250);

    /// <summary>Longest a restart's answer is believed to be on its way.</summary>
    internal static readonly TimeSpan OfferAnswerWait = TimeSpan.FromSeconds(3);

    /// <summary>Shortest time between requests to put the sender back on the virtual display.</summary>
    internal static readonly TimeSpan ReturnCooldown = TimeSpan.FromSeconds(15);

    /// <summary>How long the virtual display may stay away, measured from when it left, before its loss is judged permanent.</summary>
    internal static readonly TimeSpan VirtualDisplayDeadline = TimeSpan.FromSeconds(45);

    /// <summary>How long after a session change the stream is held back while it settles onto the desktop it reconnected to.</summary>
    internal static readonly TimeSpan SessionChangeHold = TimeSpan.FromSeconds(5);

    private long? _offerDue;
    private bool _offerUnlessStreaming;
    private long? _offerOutstandingSince;
    private bool? _onVirtual;
    private bool _awaitingVirtual;
    private bool _offerWhenVirtual;
    private int _returnTries;
    private long? _lastReturnMs;
    private long _awaitingSinceMs;
    private bool _ended;
    private bool _endSaid;
    private long? _sessionChangedMs;

    /// <summary>How many restarts the line has offered.</summary>
    public int OffersAsked { get; private set; }

    /// <summary>Whether the desktop the stream is cut from is the virtual display, or <see langword="null"/> when nothing has read it yet.</summary>
    public bool? OnVirtualDisplay => _onVirtual;

    /// <summary>A MESSAGE1 arrived: a restart is scheduled after its settle, unless the stream is being read.</summary>
    public void Message1(long nowMs)
    {
        // While waiting for the virtual display, offers are decided by the return path instead.
        if (_awaitingVirtual) return;
        Schedule(nowMs + (long)Message1Settle.TotalMilliseconds, replace: true, unlessStreaming: true);
    }

    /// <summary>The attached media's geometry changed: the fallback restart is scheduled unless one is already due.</summary>
    public void GeometryChanged(long nowMs)
    {
        if (_awaitingVirtual) return;
        // replace false keeps an earlier due time, so a MESSAGE1 that arrived first is not pushed
        // later.
        Schedule(nowMs + (long)GeometryFallback.TotalMilliseconds, replace: false, unlessStreaming: false);
    }

    /// <summary>The restart's answer arrived.</summary>
    public void Answered()
    {
        _offerOutstandingSince = null;
    }

    /// <summary>Claims a restart offer when nothing is held, due or outstanding.</summary>
    public bool TryClaimRestartOffer(long nowMs)
    {
        if (Hold(nowMs) != MediaStreamHold.None) return false;
        if (_offerDue is not null || OfferOutstanding(nowMs)) return false;
        _offerOutstandingSince = nowMs;
        return true;
    }

    /// <summary>The picture's form was just read; returns false while the stream must wait for the virtual display to return.</summary>
    public bool Layout(bool? onVirtual, long nowMs, bool returnsToVirtual)
    {
        // A null reading changes nothing and never holds the stream.
        if (onVirtual is not bool now) return true;
        // A fresh reading of the desktop ends any session-change hold.
        _sessionChangedMs = null;
        var previous = _onVirtual;
        _onVirtual = now;
        // The first reading only records the state; a move can only be judged against a known
        // previous one.
        if (!returnsToVirtual || previous is null) return true;
        // Leaving the virtual display starts a return episode: tries and the 45 s deadline both
        // count from here.
        if (previous.Value && !now)
        {
            _offerDue = null;      // the virtual display is already on its way out of the stack
            _awaitingVirtual = true;
            _offerWhenVirtual = true;
            _returnTries = 0;
            _awaitingSinceMs = nowMs;
            _ended = _endSaid = false;
            return false;
        }

        if (!_awaitingVirtual) return true;
        // Still off the virtual display while waiting: keep holding.
        if (!now) return false;
        _awaitingVirtual = false;
        _returnTries = 0;
        _ended = _endSaid = false;
        if (_offerWhenVirtual)
        {
            _offerWhenVirtual = false;
            // The restart owed from when the display left is scheduled after the usual settle,
            // even if the stream is being read.
            Schedule(nowMs + (long)Message1Settle.TotalMilliseconds, replace: true, unlessStreaming: false);
        }

        return true;
    }

    /// <summary>A desktop session change on this machine; the stream is held while it settles.</summary>
    public void SessionChanged(long nowMs, bool returnsToVirtual)
    {
        // A hold is started only while on the virtual display and not already waiting for it.
        if (!returnsToVirtual || _onVirtual != true || _awaitingVirtual) return;
        _sessionChangedMs = nowMs;
    }

    /// <summary>What must be withheld from the sender at this instant.</summary>
    public MediaStreamHold Hold(long nowMs)
    {
        // A permanent loss outranks any temporary hold.
        if (_ended) return MediaStreamHold.End;
        if (_awaitingVirtual || SessionChanging(nowMs)) return MediaStreamHold.Hold;
        return MediaStreamHold.None;
    }

    public DisplayWatchAction Tick(long nowMs, bool streamingRecently)
    {
        if (_awaitingVirtual) return ReturnTick(nowMs);

        if (SessionChanging(nowMs)) return DisplayWatchAction.None;
        // Nothing is due, or not yet.
        if (_offerDue is not { } due || nowMs < due) return DisplayWatchAction.None;
        if (OfferOutstanding(nowMs)) return DisplayWatchAction.None;    // an answer is coming; so is its settle
        // The due offer is consumed here, so a skipped offer for a streaming picture is dropped,
        // not retried.
        _offerDue = null;
        if (_offerUnlessStreaming && streamingRecently) return DisplayWatchAction.None;
        _offerOutstandingSince = nowMs;
        OffersAsked++;
        return DisplayWatchAction.Offer;
    }

    private DisplayWatchAction ReturnTick(long nowMs)
    {
        if (_ended)
        {
            if (_endSaid) return DisplayWatchAction.None;
            _endSaid = true;
            return DisplayWatchAction.GaveUp;
        }

        // At most 3 return requests, each at least 15 s after the previous; the last-request time
        // is never cleared, so the cooldown spans episodes.
        if (_returnTries < ReturnMaxTries
            && (_lastReturnMs is not { } lastReturn || nowMs - lastReturn >= (long)ReturnCooldown.TotalMilliseconds))
        {
            _returnTries++;
            _lastReturnMs = nowMs;
            return DisplayWatchAction.DisplayRequest;
        }

        // After 45 s from leaving, e.g. left at 0 ms and checked at 45000 ms, the loss is judged
        // permanent once.
        if (nowMs - _awaitingSinceMs >= (long)VirtualDisplayDeadline.TotalMilliseconds)
        {
            _ended = _endSaid = true;
            return DisplayWatchAction.GaveUp;
        }

        return DisplayWatchAction.None;
    }

    /// <summary>
    /// unchecked subtraction keeps a clock that goes backwards from throwing.
    /// </summary>
    private bool SessionChanging(long nowMs)
        => _sessionChangedMs is { } at && unchecked(nowMs - at) < (long)SessionChangeHold.TotalMilliseconds;

    /// <summary>
    /// An offer with no answer counts as outstanding for 3 s, then a new one may go out.
    /// </summary>
    private bool OfferOutstanding(long nowMs)
        => _offerOutstandingSince is { } sent && unchecked(nowMs - sent) < (long)OfferAnswerWait.TotalMilliseconds;

    private void Schedule(long due, bool replace, bool unlessStreaming)
    {
        if (_offerDue is not null && !replace) return;
        _offerDue = due;
        _offerUnlessStreaming = unlessStreaming;
    }
}
