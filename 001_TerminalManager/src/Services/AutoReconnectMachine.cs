namespace TerminalManager.Services;

/// <summary>
/// Auto-reconnect state machine. PURE LOGIC — no timers, no socket I/O, no UI. The owner of
/// one tab drives it through its transitions and acts on the returned effects; the
/// transitions are plain methods so the reconnect decision (count down, retry a bounded number of
/// times, give up and put the tab on the offline screen, stop retrying once the user has been
/// asked, and never double-reconnect) is fully unit-testable.
///
/// Two windows observe the machine:
///   • the live <b>countdown</b> ("Reconnecting in 30s / Reconnect now") — only while the user is
///     watching the tab; and
///   • the tab's <b>offline screen</b> — shown when reconnecting has given up.
///
/// Phases: Idle → Counting → Attempting, with GaveUp reached when the last allowed attempt fails.</summary>
public sealed class AutoReconnectMachine
{
    public const int CountdownSeconds = 30;
    public const int DefaultMaxAttempts = 3;

    /// <summary>First drop of an Ard session gets a much shorter wait than CountdownSeconds: Ard
    /// has no server-side session to be unavailable, so waiting the full default before even the
    /// first retry only delays an instant reconnect. Only applied after a minimum-uptime check —
    /// see <see cref="FirstCountdownFor"/> and <see cref="QuickFirstMinimumUptime"/>. Subsequent
    /// attempts after a genuine failure still use CountdownSeconds (see AttemptFailed).</summary>
    public const int QuickFirstCountdownSeconds = 3;

    /// <summary>How long a session must have been up before a drop counts as "quick" for Ard.
    /// A session that dies within seconds of connecting is treated as a failing/flaky reconnect
    /// and gets the full CountdownSeconds back.</summary>
    public static readonly TimeSpan QuickFirstMinimumUptime = TimeSpan.FromSeconds(30);

    public AutoReconnectMachine(int maxAttempts = DefaultMaxAttempts)
    {
        // At least one attempt is always allowed, so zero or a negative value behaves as 1.
        MaxAttempts = Math.Max(1, maxAttempts);
    }

    public AutoReconnectPhase Phase { get; private set; } = AutoReconnectPhase.Idle;

    /// <summary>Seconds left on the current countdown (0 outside <see cref="AutoReconnectPhase.Counting"/>).</summary>
    public int SecondsLeft { get; private set; }

    /// <summary>The countdown's full length, in seconds, as set by the last entry into
    /// <see cref="AutoReconnectPhase.Counting"/> — the initial <see cref="Lost"/> call (30 by
    /// default, 3 for a quick-first Ard drop) or a later retry or resume (always 30).</summary>
    public int CountdownLength { get; private set; } = CountdownSeconds;

    /// <summary>1-based index of the reconnect attempt currently in flight, or the last one tried.</summary>
    public int Attempt { get; private set; }

    /// <summary>Reconnecting gives up once <see cref="Attempt"/> would exceed this: a tab makes at
    /// most this many consecutive attempts before putting up the offline screen.</summary>
    public int MaxAttempts { get; }

    /// <summary>Why the connection was lost; <c>null</c> before any drop and after a
    /// successful reconnect.</summary>
    public string? Reason { get; private set; }

    /// <summary>Whether the user is currently watching the tab. A drop that happens in the
    /// background never shows a countdown.</summary>
    public bool Viewed { get; private set; }

    /// <summary>Fraction of the current countdown still remaining, 1 → 0, for the progress bar.</summary>
    public double CountdownFraction => Phase == AutoReconnectPhase.Counting
        ? Math.Clamp(SecondsLeft / (double)Math.Max(1, CountdownLength), 0, 1)
        : 0;

    /// <summary>True while a reconnect is scheduled or in progress — i.e. the tab is NOT down for
    /// good. A tab that has given up or been stopped is not active.</summary>
    public bool Active => Phase is AutoReconnectPhase.Counting or AutoReconnectPhase.Attempting;

    /// <summary>What to show on the tab. None while the tab is not watched, and in every phase
    /// other than Counting and GaveUp.</summary>
    public AutoReconnectWindow Window => !Viewed
        ? AutoReconnectWindow.None
        : Phase switch
        {
            AutoReconnectPhase.Counting => AutoReconnectWindow.Countdown,
            AutoReconnectPhase.GaveUp => AutoReconnectWindow.GaveUp,
            _ => AutoReconnectWindow.None,
        };

    // ----- Transitions -----

    /// <summary>The channel died. Starts a fresh cycle: attempt 1, full countdown — unless a
    /// reconnect is already scheduled or in progress (every reconnect can have more than one
    /// death path; only the first may restart it). A drop during an attempt counts as that
    /// attempt's failure.</summary>
    /// <param name="firstCountdownSeconds">Optional override of the first countdown's length — see
    /// <see cref="FirstCountdownFor"/> and <see cref="QuickFirstCountdownSeconds"/>. Clamped to
    /// [1, <see cref="CountdownSeconds"/>] — a quick-first override can only shorten the wait,
    /// never lengthen it.</param>
    public void Lost(string reason, int firstCountdownSeconds = CountdownSeconds)
    {
        switch (Phase)
        {
            case AutoReconnectPhase.Idle:
            case AutoReconnectPhase.Stopped:
                // A fresh drop clears any earlier park, so a stale Resume cannot revive an old
                // cycle.
                _parked = false;
                Reason = reason;
                Attempt = 1;
                // Clamped so that only a shorter wait is possible: passing 0 gives 1 s, and
                // passing 60 gives 30 s.
                CountdownLength = Math.Clamp(firstCountdownSeconds, 1, CountdownSeconds);
                SecondsLeft = CountdownLength;
                Phase = AutoReconnectPhase.Counting;
                break;
            // A drop while counting, given up or prompting never restarts the cycle.
            case AutoReconnectPhase.Attempting:
                // Routed through AttemptFailed so the attempt count and the give-up rule apply the
                // same way as for a reported failure.
                AttemptFailed(reason);
                break;
        }
    }

    /// <summary>One second of the visible countdown passed. Frozen outside
    /// <see cref="AutoReconnectPhase.Counting"/>. Returns
    /// <see cref="AutoReconnectEffect.StartAttempt"/> on the tick that reaches zero.</summary>
    public AutoReconnectEffect Tick()
    {
        if (Phase != AutoReconnectPhase.Counting)
            return AutoReconnectEffect.None;

        // The tick that moves from 1 to 0 starts the attempt. With a 3 s countdown the third tick
        // returns StartAttempt.
        SecondsLeft = Math.Max(0, SecondsLeft - 1);
        if (SecondsLeft > 0)
            return AutoReconnectEffect.None;

        Phase = AutoReconnectPhase.Attempting;
        return AutoReconnectEffect.StartAttempt;
    }

    /// <summary>The user hit "Reconnect now" — on the countdown, or on the offline screen.
    /// Starts the retry immediately; from GaveUp this also resets the attempt count.</summary>
    public AutoReconnectEffect ReconnectNow()
    {
        switch (Phase)
        {
            case AutoReconnectPhase.Counting:
                SecondsLeft = 0;
                Phase = AutoReconnectPhase.Attempting;
                return AutoReconnectEffect.StartAttempt;
            case AutoReconnectPhase.GaveUp:
                // Attempt resets only from GaveUp. "Reconnect now" during a countdown keeps the
                // current count.
                Attempt = 1; // a user-started retry gets a fresh count
                SecondsLeft = 0;
                Phase = AutoReconnectPhase.Attempting;
                return AutoReconnectEffect.StartAttempt;
            default:
                // Already attempting or stopped — nothing to start.
                return AutoReconnectEffect.None;
        }
    }

    /// <summary>The attempt did not restore the connection. Schedules the next one, or puts the tab
    /// on the offline screen once the last attempt has failed — after at most MaxAttempts runs.</summary>
    public void AttemptFailed(string reason)
    {
        // Ignored outside Attempting, so a late or duplicate failure report cannot advance the
        // count twice.
        if (Phase != AutoReconnectPhase.Attempting)
            return;

        Reason = reason;
        // With MaxAttempts 3, attempts 1, 2 and 3 each run, and the failure of attempt 3 goes to
        // GaveUp.
        if (Attempt >= MaxAttempts)
        {
            Phase = AutoReconnectPhase.GaveUp;
            SecondsLeft = 0;
        }
        else
        {
            Attempt++;
            // Only the first countdown of a cycle can be shortened.
            CountdownLength = CountdownSeconds; // retries after a genuine failure keep the full 30 s window
            SecondsLeft = CountdownSeconds;
            Phase = AutoReconnectPhase.Counting;
        }
    }

    /// <summary>The attempt restored the connection. Back to Idle — a later drop restarts the
    /// cycle at attempt 1. No-op once the user (or a tab close) has stopped the machine.</summary>
    public void AttemptSucceeded()
    {
        // Stopped is final for the machine here, so a reconnect finishing after a close or cancel
        // does not revive it.
        if (Phase == AutoReconnectPhase.Stopped)
            return;

        Phase = AutoReconnectPhase.Idle;
        Attempt = 0;
        SecondsLeft = 0;
        Reason = null;
    }

    /// <summary>The drop turned out to need credentials the session cannot supply. Retrying
    /// cannot succeed, so the machine stops and the tab asks the user to sign in. If the tab is
    /// being watched the ask happens at once (the returned effect); otherwise it waits in
    /// <see cref="AutoReconnectPhase.Prompting"/> until the user opens the tab — a drop in the
    /// background never steals focus, and never spends a single attempt.</summary>
    public AutoReconnectEffect NeedsUser()
    {
        // Only a drop in progress can be handed to the user. An idle, given-up or stopped machine
        // is left alone.
        if (Phase != AutoReconnectPhase.Counting && Phase != AutoReconnectPhase.Attempting)
            return AutoReconnectEffect.None;

        SecondsLeft = 0;
        if (Viewed)
        {
            Phase = AutoReconnectPhase.Stopped;
            return AutoReconnectEffect.AskUser;
        }

        // Prompting waits for SetViewed(true) to ask, so no attempt and no focus change happens
        // meanwhile.
        Phase = AutoReconnectPhase.Prompting;
        return AutoReconnectEffect.None;
    }

    /// <summary>The user dismissed the attempts — "Stay disconnected" on the countdown, or an
    /// interrupted reconnect screen. Unlike <see cref="Park"/>, nothing resumes it.</summary>
    public void Cancel()
    {
        // Idle has nothing to stop. Staying Idle lets the next Lost start a normal cycle.
        if (Phase == AutoReconnectPhase.Idle)
            return;

        _parked = false;
        Phase = AutoReconnectPhase.Stopped;
        SecondsLeft = 0;
    }

    // Set while the machine is parked for a manual sign-in, waiting to be restored by Resume().
    private bool _parked;
    /// <summary>
    /// This is read only when _parked is set, to tell a resume to go back to the offline screen
    /// instead of counting down.
    /// </summary>
    private bool _parkedGaveUp;

    /// <summary>The user is now typing credentials into the tab themselves. Automatic
    /// reconnecting must never fight that for the keyboard, so the machine stops. Unlike
    /// <see cref="Cancel"/>, the stop is remembered so that <see cref="Resume"/> can carry on
    /// from the same place.</summary>
    public void Park()
    {
        if (Phase == AutoReconnectPhase.Idle)
            return;

        // Park from Prompting records false for given-up, so Resume restarts a countdown rather
        // than re-asking.
        _parkedGaveUp = Phase == AutoReconnectPhase.GaveUp;
        _parked = true;
        Phase = AutoReconnectPhase.Stopped;
        SecondsLeft = 0;
    }

    /// <summary>Undoes <see cref="Park"/>: a parked GaveUp returns to GaveUp; anything else
    /// restarts the full countdown with its attempt count kept within [1, MaxAttempts].
    /// No-op when not parked or no longer stopped.</summary>
    public void Resume()
    {
        if (!_parked || Phase != AutoReconnectPhase.Stopped)
            return;

        _parked = false;
        SecondsLeft = 0;
        if (_parkedGaveUp)
        {
            Phase = AutoReconnectPhase.GaveUp;
            return;
        }

        // Clamping keeps Attempt at least 1 even if the machine was parked with Attempt 0.
        Attempt = Math.Clamp(Attempt, 1, MaxAttempts);
        CountdownLength = CountdownSeconds;
        SecondsLeft = CountdownSeconds;
        Phase = AutoReconnectPhase.Counting;
    }

    /// <summary>The tab closed: the machine stops for good, so no tick or parked resume can
    /// start a reconnect on a tab that no longer exists.</summary>
    public void TabClosed()
    {
        _parked = false;
        Phase = AutoReconnectPhase.Stopped;
        SecondsLeft = 0;
        // Viewed is also cleared so that Window reports None from now on.
        Viewed = false;
    }

    /// <summary>Records whether the user is watching the tab. Returns
    /// <see cref="AutoReconnectEffect.AskUser"/> when a pending <see cref="AutoReconnectPhase.Prompting"/>
    /// handoff is finally due: the user has just opened the tab, so the password ask is fair now.</summary>
    public AutoReconnectEffect SetViewed(bool viewed)
    {
        // Viewed is always recorded, even when no ask is due, so that a later NeedsUser knows
        // whether to ask at once.
        Viewed = viewed;
        if (viewed && Phase == AutoReconnectPhase.Prompting)
        {
            Phase = AutoReconnectPhase.Stopped;
            return AutoReconnectEffect.AskUser;
        }
        return AutoReconnectEffect.None;
    }

    /// <summary>
    /// "Quick first" applies only to an Ard session that has been up for at least
    /// QuickFirstMinimumUptime. A session that connects and then dies within seconds is a
    /// failed reconnect, so it keeps the full CountdownSeconds window. Any other connection
    /// type — SSH, or an unknown one — always gets the full CountdownSeconds window regardless
    /// of uptime.
    /// </summary>
    public static int FirstCountdownFor(string? connectionType, TimeSpan? upFor)
    {
        bool isArd = string.Equals(connectionType, "ard", StringComparison.OrdinalIgnoreCase);
        // A null uptime never qualifies, so an unknown uptime gets the full window.
        bool wasUpLongEnough = upFor is { } up && up >= QuickFirstMinimumUptime;
        return isArd && wasUpLongEnough ? QuickFirstCountdownSeconds : CountdownSeconds;
    }
}
