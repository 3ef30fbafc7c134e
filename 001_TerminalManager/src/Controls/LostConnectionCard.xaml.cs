using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TerminalManager.Localization;

namespace TerminalManager.Controls;

/// <summary>"Connection lost" view for a session tab: a reconnect countdown,
/// a gave-up state and an ended state, each with a primary and a secondary action.</summary>
public partial class LostConnectionCard : System.Windows.Controls.UserControl
{
    /// <summary>Fires on Enter / the primary button: reconnect now / reconnect.</summary>
    public event Action? PrimaryClicked;
    /// <summary>Fires on Escape / the secondary button: cancel / close.</summary>
    public event Action? SecondaryClicked;

    /// <summary>
    /// Starts as Ended so the first ShowCountdown treats itself as coming from another state and
    /// jumps the bar instead of animating from zero.
    /// </summary>
    public LostCardState State { get; private set; } = LostCardState.Ended;

    /// <summary>
    /// Set when the card held keyboard focus as the connecting mark went up, or when FocusPrimary
    /// was asked for during an attempt; read and reset when the card comes back.
    /// </summary>
    private bool _focusBeforeStage;

    // The "connecting" mark shown in place of the card while an attempt runs,
    // so the card's buttons can't be clicked there.
    private readonly StageCard _stage = new() { Text = LocalizationService.T("Connecting...") };

    public LostConnectionCard()
    {
        InitializeComponent();
        // Added after InitializeComponent so the mark sits above the scroller in RootGrid and is
        // drawn over it.
        RootGrid.Children.Add(_stage);
        // Enter = the primary action, Escape = the secondary (close / cancel).
        // Tunnel phase, so the terminal below never sees them; handled ones are
        // skipped, and keys with modifiers are left to the host.
        // Enter on a focused button is that button's own Click, so it is skipped:
        // otherwise the shortcut would handle the key first and the button would
        // fire it a second time.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Handled || Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key == Key.Escape) { e.Handled = true; SecondaryClicked?.Invoke(); }
            else if (e.Key == Key.Enter && e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
            { e.Handled = true; PrimaryClicked?.Invoke(); }
        };
    }

    /// <param name="fraction">Countdown progress 0..1.</param>
    public void ShowCountdown(string connection, int secondsLeft, int attempt, int maxAttempts,
                              string reason, double fraction)
    {
        // Any earlier state, including Attempting, counts as a fresh countdown: the bar is set
        // directly rather than animated back from where it was.
        var wasAttempting = State != LostCardState.Countdown;
        State = LostCardState.Countdown;
        SetStage(false);
        HeadingText.Text = LocalizationService.T("Connection to {0} was lost", connection);
        SetSubtitle(reason);
        CountdownPanel.Visibility = Visibility.Visible;
        CountdownText.Text = LocalizationService.T("Reconnecting in {0} s… (attempt {1} of {2})",
            secondsLeft, attempt, maxAttempts);
        PrimaryButton.Content = LocalizationService.T("Reconnect now");
        SecondaryButton.Content = LocalizationService.T("Cancel");
        HintText.Text = LocalizationService.T("Enter — reconnect now · Esc — cancel");
        // Called while still collapsed or right after a state change, the bar snaps; later ticks
        // of the same countdown animate over one second.
        SetProgress(fraction, jump: wasAttempting);
    }

    /// <summary>All attempts used up.</summary>
    public void ShowGaveUp(string connection, int attempts, string reason)
    {
        State = LostCardState.GaveUp;
        SetStage(false);
        HeadingText.Text = LocalizationService.P(
            "Could not reconnect to {0} after {1} attempt.|Could not reconnect to {0} after {1} attempts.",
            attempts, connection, attempts);
        SetSubtitle(reason);
        ShowReconnectAndClose();
    }

    /// <summary>The session is gone for good.</summary>
    public void ShowEnded(string subtitle)
    {
        State = LostCardState.Ended;
        SetStage(false);
        HeadingText.Text = LocalizationService.T("Session ended");
        SetSubtitle(subtitle);
        ShowReconnectAndClose();
    }

    /// <summary>Focus the primary button. Deferred while an attempt is running:
    /// the buttons are hidden then, and focus moves there once the card returns.</summary>
    public void FocusPrimary()
    {
        // The primary button is collapsed during an attempt, so the request is remembered and
        // honoured by SetStage when the card returns.
        if (State == LostCardState.Attempting) _focusBeforeStage = true;
        else PrimaryButton.Focus();
    }

    /// <summary>Hide the card and show the connecting mark so its buttons can't be
    /// clicked while an attempt runs.</summary>
    public void ShowAttempting()
    {
        // Repeated calls must not overwrite _focusBeforeStage, which by then reflects the hidden
        // card rather than what had focus beforehand.
        if (State == LostCardState.Attempting) return;
        State = LostCardState.Attempting;
        SetStage(true);
    }

    /// <summary>Swap between the card and the connecting mark.</summary>
    private void SetStage(bool attempting)
    {
        if (attempting)
        {
            // Captured before the scroller collapses, because collapsing drops focus out of the
            // card.
            _focusBeforeStage = IsKeyboardFocusWithin;
            CardScroller.Visibility = Visibility.Collapsed;
            _stage.Visibility = Visibility.Visible;
        }
        else if (_stage.Visibility == Visibility.Visible)
        {
            _stage.Visibility = Visibility.Collapsed;
            CardScroller.Visibility = Visibility.Visible;
            // Give focus back to the primary button only if the card had it before
            // and it has not moved elsewhere since.
            var focused = Keyboard.FocusedElement;
            // Focus is taken back only when it fell to nothing, the window, the host or this
            // control; focus the user moved elsewhere is left alone.
            if (_focusBeforeStage && (focused is null or Window || focused == Parent || focused == this))
                PrimaryButton.Focus();
            // Cleared every time the card returns, so a stale request cannot steal focus later.
            _focusBeforeStage = false;
        }
    }

    private void ShowReconnectAndClose()
    {
        CountdownPanel.Visibility = Visibility.Collapsed;
        PrimaryButton.Content = LocalizationService.T("Reconnect");
        SecondaryButton.Content = LocalizationService.T("Close");
        HintText.Text = LocalizationService.T("Enter — reconnect · Esc — close");
    }

    /// <summary>Empty reason: the row collapses and drops its ToolTip.</summary>
    private void SetSubtitle(string text)
    {
        ReasonText.Text = text;
        ReasonText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        ReasonText.Visibility = string.IsNullOrEmpty(text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Animate the countdown bar to the given fraction; jump straight there when
    /// asked to, when the card is not shown, or when animations are turned off.</summary>
    private void SetProgress(double fraction, bool jump)
    {
        // Values outside 0..1 would overdraw the track or flip the bar, so they are clamped.
        fraction = Math.Clamp(fraction, 0, 1);
        if (jump || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            // Clearing the running animation first is needed; otherwise it keeps overriding the
            // local ScaleX value.
            ProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ProgressScale.ScaleX = fraction;
        }
        else
        {
            // The animation starts from the current animated value, so consecutive ticks chain
            // smoothly.
            ProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(fraction, TimeSpan.FromSeconds(1)));
        }
    }

    private void Primary_Click(object sender, RoutedEventArgs e) => PrimaryClicked?.Invoke();
    private void Secondary_Click(object sender, RoutedEventArgs e) => SecondaryClicked?.Invoke();
}
