using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;
using TerminalManager.Services.PamWeb;

namespace TerminalManager.Controls;

/// <summary>
/// The top bar of a PAM web tab: which server and account this tab is on, the
/// elapsed clock, who recorded the session, and the account button.
/// </summary>
public partial class PamWebTopBar : UserControl
{
    private readonly Func<TimeSpan> _elapsed;
    private readonly TimeSpan? _maxLength;
    private readonly DispatcherTimer _clock;
    private readonly string _server;
    private readonly string _account;
    private readonly string _files;
    private readonly string _clipboard;
    private readonly string? _notice;
    private readonly PamWebLimitNotices? _limits;

    /// <summary>Fired when the user opens or closes the account panel.</summary>
    public event Action? AccountToggled;

    public PamWebTopBar(string server, string account, string? notice,
        string filesHint, string clipboardHint,
        Func<TimeSpan> elapsed, TimeSpan? maxLength,
        PamWebLimitNotices? limits = null)
    {
        _server = server ?? "";
        _account = account ?? "";
        _notice = notice;
        // Null hints fall back to "none" so HintsLine always gets a value.
        _files = filesHint ?? "none";
        _clipboard = clipboardHint ?? "none";
        // The clock calls this every second, so it is required up front.
        _elapsed = elapsed ?? throw new ArgumentNullException(nameof(elapsed));
        _maxLength = maxLength;
        InitializeComponent();
        // Background priority keeps the one-second tick behind input and rendering, so it can fall
        // a little behind.
        _clock = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clock.Tick += (_, _) => Tick();
        // The clock runs only while the bar is loaded.
        Loaded += (_, _) =>
        {
            ApplyTexts();
            _clock.Start();
        };
        // Stopping on unload keeps the timer from holding the bar alive while it is closed; the
        // clock starts again when the bar is loaded.
        Unloaded += (_, _) => _clock.Stop();
        // The limit line follows the gateway's notices; the tab's own notice
        // stays as it is.
        _limits = limits;
        if (_limits is not null)
            _limits.Changed += () => Dispatcher.BeginInvoke(ApplyLimits);
        // Filled in once at construction as well as on Loaded, so the text is there before the
        // first layout.
        ApplyTexts();
    }

    public string HintsText => HintsTextBlock.Text;

    internal void ApplyTexts()
    {
        RecordedText.Text = LocalizationService.T("Recorded by the gateway");
        // "server · account" when both are known. Either half can be empty.
        TitleText.Text = _account.Length > 0 && _server.Length > 0
            ? _server + " · " + _account
            : _server + _account;
        TitleText.ToolTip = TitleText.Text;
        AccountBtnText.Text = LocalizationService.T("Account");
        AccountBtn.ToolTip = LocalizationService.T(
            "Show or hide the account's username and password");
        NoticeText.Text = _notice ?? "";
        NoticeText.Visibility = string.IsNullOrEmpty(_notice) ? Visibility.Collapsed : Visibility.Visible;
        string hints = PamWebTabRules.HintsLine(_files, _clipboard);
        HintsTextBlock.Text = hints;
        HintsTextBlock.Visibility = hints.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ApplyLimits();
        // Drawn at once, so the clock does not stay blank until the first tick a second later.
        Tick();
    }

    private void ApplyLimits()
    {
        string text = _limits?.Text ?? "";
        LimitText.Text = text;
        LimitText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Tick()
    {
        var elapsed = _elapsed();
        if (_maxLength is { } max)
        {
            var left = max - elapsed;
            // Past the limit the countdown holds at 0:00:00 instead of going negative.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            ClockText.Text = LocalizationService.T("{0} left", Format(left));
            ClockText.ToolTip = LocalizationService.T("Session time") + ": " + Format(elapsed);
        }
        else
        {
            ClockText.Text = Format(elapsed);
            ClockText.ToolTip = LocalizationService.T("Session time");
        }
    }

    /// <summary>
    /// Hours are not wrapped at 24. For example, 25 h 3 min 7 s gives "25:03:07". Invariant culture
    /// keeps the digits the same in every locale.
    /// </summary>
    private static string Format(TimeSpan t)
        => ((int)t.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ":" + t.Minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
            + ":" + t.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Called by the host when the tab closes.</summary>
    public void Stop() => _clock.Stop();

    private void Account_Click(object sender, RoutedEventArgs e) => AccountToggled?.Invoke();
}
