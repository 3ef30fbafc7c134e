/*
 * Code-behind for an access-request dialog. Form controls are copied into a PamRequestForm draft,
 * which is validated, then sent through PamRequestFlow. After that the window switches to a status
 * view. That view is refreshed by the flow's Changed event and by a one-shot timer set for the
 * next phase change. The _loading, _attempted and _sending flags gate which handlers react, and
 * _closing cancels pending work when the window closes. Emergency access opens a separate dialog,
 * and only when the API also implements IPamBreakGlassApi.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using Loc = TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Views;

/// <summary>
/// Asks for access to one account on a server, then follows the request
/// on a status view until it is answered. Emergency access is offered
/// from here when the API behind the window supports it.
/// </summary>
public partial class PamRequestAccessWindow
{
    /// <summary>Raised with the server and account ids when the user chooses to connect.</summary>
    public event Action<Guid, Guid>? ConnectNow;

    readonly PamRequestForm _form;
    readonly PamRequestFlow _flow;
    /// <summary>
    /// Null when the API lacks the break-glass interface; EmergencyAccount then never offers an
    /// account.
    /// </summary>
    readonly IPamBreakGlassApi? _emergencyApi;
    /// <summary>
    /// Non-null means an extension: emergency access and the computed "another account" server are
    /// both suppressed.
    /// </summary>
    readonly Guid? _extends;
    readonly PamRequestableServer _server;
    readonly PamRequestableServer? _another;
    /// <summary>
    /// True when opened on an existing request; ApplyView then uses the passed-in other server
    /// instead of computing one.
    /// </summary>
    readonly bool _watching;
    /// <summary>
    /// Cancelled on Closed, so awaited sends and watches end with OperationCanceledException, which
    /// WatchAsync swallows.
    /// </summary>
    readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// One-shot timer: its Tick stops it and reapplies the current view, so phase changes show
    /// without a server event.
    /// </summary>
    readonly DispatcherTimer _tick = new();
    /// <summary>
    /// Starts true so selection and text events raised while the constructor fills controls don't
    /// reach Field_Changed.
    /// </summary>
    bool _loading = true;
    bool _attempted;
    bool _sending;

    /// <summary>A request or an extension is waiting for, or has, an answer on <see cref="ServerId"/>'s server.</summary>
    public bool Filed { get; private set; }

    /// <summary>"Request another account" was pressed on the waiting view.</summary>
    public bool AnotherAccountRequested { get; private set; }

    /// <summary>
    /// The searched-for server when <see cref="AnotherAccountRequested"/>.
    /// </summary>
    public PamRequestableServer? AnotherAccountServer { get; private set; }

    /// <param name="watch">
    /// A request already in flight to pick up: the window opens on the
    /// waiting view for it instead of on an empty form.
    /// </param>
    public PamRequestAccessWindow(IPamRequestApi api, PamRequestableServer server,
        Guid? accountId = null, Guid? extends = null, Guid? watch = null,
        PamRequestableServer? another = null)
    {
        InitializeComponent();
        MonitorWorkAreas.CapHeightToMonitor(this);
        Icon = AppIcon.Default;
        _form = new PamRequestForm(server, accountId, extends);
        _flow = new PamRequestFlow(api);
        _emergencyApi = api as IPamBreakGlassApi;
        _extends = extends;
        _server = server;
        _another = another;
        _watching = watch is not null;
        // Changed may fire off the UI thread, so each view is marshalled through the Dispatcher
        // before it touches controls.
        _flow.Changed += view => _ = Dispatcher.InvokeAsync(() => ApplyView(view));
        _tick.Tick += (_, _) =>
        {
            _tick.Stop();
            if (_flow.View is { } view) ApplyView(view);
        };

        if (extends is not null) TitleText.Text = Loc.T("Extend access");
        ServerBox.Text = server.Name;
        AccountList.ItemsSource = _form.Accounts;
        AccountList.SelectedItem = _form.Account;
        AccountList.Visibility = _form.AccountChoiceShown ? Visibility.Visible : Visibility.Collapsed;
        AccountBox.Visibility = _form.AccountChoiceShown ? Visibility.Collapsed : Visibility.Visible;

        StartLabel.Visibility = StartPanel.Visibility = _form.StartShown ? Visibility.Visible : Visibility.Collapsed;
        // Filled while _loading is still true; Recompute runs once afterwards with every control
        // set.
        LoadAccount();
        _loading = false;
        Recompute();
        UpdateEmergency();

        Closed += (_, _) => { _closing.Cancel(); _tick.Stop(); };
        Loaded += async (_, _) =>
        {
            if (watch is { } id)
            {
                // Switches to the status panel before the first view arrives, so the empty form
                // never shows for a watched request.
                ShowStatus();
                await WatchAsync(() => _flow.WatchAsync(id, _closing.Token));
            }
            else
            {
                ReasonBox.Focus();
            }
        };
    }

    /// <summary>Fills the fields that depend on the chosen account.</summary>
    void LoadAccount()
    {
        var account = _form.Account;
        AccountBox.Text = account.Name;
        SubtitleText.Text = ApprovalLine(account);

        var items = _form.DurationChoices
            .Select(m => new DurationItem(m, PamRequestText.Duration(m))).ToList();
        items.Add(new DurationItem(null, Loc.T("Custom...")));
        DurationBox.ItemsSource = items;
        // Prefers the account's default duration; items[0] always exists because the Custom entry
        // was appended.
        DurationBox.SelectedItem = items.FirstOrDefault(i => i.Minutes == _form.DefaultMinutes) ?? items[0];
        CustomHint.Text = Loc.T("minutes, 1 to {0}", _form.MaxMinutes);
        // Cleared because the allowed maximum can differ from one account to another.
        CustomMinutesBox.Text = "";

        TicketPanel.Visibility = _form.TicketShown ? Visibility.Visible : Visibility.Collapsed;
        TicketLabel.Text = _form.TicketRequired ? Loc.T("Ticket") : Loc.T("Ticket (optional)");
        TicketHintText.Text = _form.TicketHint is null ? "" : Loc.T("Format: {0}", _form.TicketHint);
        TicketHintText.Visibility = TicketHintText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    static string ApprovalLine(PamRequestableAccount account)
    {
        // "automatic" is matched case-insensitively; otherwise a missing quorum is shown as 1.
        var line = string.Equals(account.Approval, "automatic", StringComparison.OrdinalIgnoreCase)
            ? Loc.T("Approved automatically; the request is recorded.")
            : Loc.T("Approvals needed: {0}. People who can approve: {1}.",
                account.Quorum ?? 1, account.EligibleApprovers);
        return string.IsNullOrWhiteSpace(account.Template) ? line : line + " " + Loc.T("Rule: {0}.", account.Template);
    }

    void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // On an account change, the dependent fields reload under _loading. The emergency buttons
        // are refreshed because the offered account may change.
        if (sender == AccountList && AccountList.SelectedItem is PamRequestableAccount chosen)
        {
            _loading = true;
            _form.SelectAccount(chosen.Id);
            LoadAccount();
            _loading = false;
            UpdateEmergency();
        }
        if (sender == DurationBox || sender == StartAtRadio || sender == StartNowRadio) UpdateVisibility();
        Recompute();
    }

    void UpdateVisibility()
    {
        CustomPanel.Visibility = DurationBox.SelectedItem is DurationItem { Minutes: null }
            ? Visibility.Visible : Visibility.Collapsed;
        StartAtPanel.Visibility = StartAtRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    void Recompute()
    {
        _form.Reason = ReasonBox.Text;
        _form.Ticket = TicketBox.Text;
        _form.StartMode = StartAtRadio.IsChecked == true ? PamStartMode.At : PamStartMode.Now;
        _form.StartAt = ParseStart();
        // A preset uses its minutes. Custom parses digits only, with no sign or separators, so
        // "90" gives 90 while "-5", "1,5" or an overflow give 0. No selection gives null.
        _form.DurationMinutes = DurationBox.SelectedItem is DurationItem item
            ? item.Minutes ?? (int.TryParse(CustomMinutesBox.Text.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var custom)
                ? custom
                : 0)
            : null;

        ReasonCounter.Text = _form.ReasonCounter;
        UpdateVisibility();
        // Problems only show after a first Send attempt, and not while sending, so validation text
        // can't overwrite the send outcome.
        if (_attempted && !_sending) ShowProblem();
    }

    /// <summary>The start-at boxes read in local time; the draft wants the offset.</summary>
    DateTimeOffset? ParseStart()
    {
        if (StartAtRadio.IsChecked != true) return null;
        // Date and time are joined with a space; "H:mm" accepts both "9:05" and "14:30". Anything
        // unparsable yields null.
        if (!DateTime.TryParseExact(
            StartDateBox.Text.Trim() + " " + StartTimeBox.Text.Trim(),
            "yyyy-MM-dd H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) return null;
        // Unspecified kind lets the constructor take any offset. The offset is the local zone's at
        // that moment, so daylight-saving changes are respected.
        return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified),
            TimeZoneInfo.Local.GetUtcOffset(local));
    }

    bool ShowProblem()
    {
        // Validated against the current UTC time. It returns true when a problem exists, so
        // Send_Click can stop before sending.
        var problem = _form.Problem(DateTimeOffset.UtcNow);
        ProblemText.Text = problem == PamDraftProblem.None
            ? "" : PamRequestText.Problem(problem, _form.Account);
        return problem != PamDraftProblem.None;
    }

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        _attempted = true;
        Recompute();
        if (ShowProblem()) return;

        // Keeps Recompute from redrawing the problem text during the send.
        _sending = true;
        SendButton.IsEnabled = false;
        ProblemText.Text = "";
        try
        {
            await WatchAsync(async () =>
            {
            var result = await _flow.SendAsync(_form.Draft(), _closing.Token);
            // Refused puts the server's message on the form and re-enables Send. Any other outcome
            // marks Filed; the status view itself arrives via the flow's Changed event.
            if (result.Kind == PamRequestSendOutcome.Refused)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ProblemText.Text = result.Message ?? "";
                    SendButton.IsEnabled = true;
                });
            }
            else
            {
                Filed = true;
            }
            });
        }
        finally
        {
            _sending = false;
            // After a failure or refusal the button comes back; after a successful filing it stays
            // disabled.
            if (!Filed) SendButton.IsEnabled = true;
        }
    }

    async Task WatchAsync(Func<Task> run)
    {
        // Cancellation from the window closing is expected and ignored; other failures are logged
        // by type name only and shown on the form or the status note, whichever shows, if the
        // window is still loaded.
        try { await run(); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            AppLog.Write("pam", "request window: " + ex.GetType().Name);
            if (IsLoaded)
            {
                var text = Loc.T("Something went wrong. Open My access requests to see the request.");
                if (FormPanel.Visibility == Visibility.Visible) ProblemText.Text = text;
                else StatusNote.Text = text;
            }
        }
    }

    void ShowStatus()
    {
        FormPanel.Visibility = FormFooter.Visibility = Visibility.Collapsed;
        StatusPanel.Visibility = StatusFooter.Visibility = Visibility.Visible;
    }

    void ApplyView(PamRequestView view)
    {
        // Views arriving after the window is gone are dropped.
        if (!IsLoaded && !IsVisible) return;
        ShowStatus();
        // Any view means a request exists, so the caller sees Filed even if nothing was sent from
        // this window.
        Filed = true;
        var now = DateTimeOffset.UtcNow;
        var phase = view.PhaseAt(now);
        var info = view.Info;

        TitleText.Text = Loc.T("Access request");
        SubtitleText.Text = "";
        StatusText.Text = PamRequestText.Status(view, now);
        // An empty server name blanks the line. Otherwise it shows "account @ server" followed by
        // the grant window, or by the requested duration when there is no grant yet.
        StatusWhat.Text = info.ServerName.Length == 0 ? ""
            : info.AccountName + " @ " + info.ServerName + (info.Grant is not null
                ? "\n" + PamRequestText.Window(info, now)
                : "\n" + Loc.T("{0} requested", PamRequestText.Duration(info.Minutes)));
        StatusAnswers.Text = AnswersLines(info);

        CancelRequestButton.Visibility = view.CanCancel(now) ? Visibility.Visible : Visibility.Collapsed;
        // Connect is shown for both Active and Scheduled, but only enabled when CanConnectNow
        // holds.
        var startsLater = phase is PamRequestPhase.Active or PamRequestPhase.Scheduled;
        ConnectNowButton.Visibility = startsLater ? Visibility.Visible : Visibility.Collapsed;
        ConnectNowButton.IsEnabled = view.CanConnectNow(now);
        // Extensions never offer another account. A watched request uses the server it was given;
        // a fresh filing derives one from this server and the requested account.
        var another = _extends is not null ? null
            : _watching ? _another : PamRequestTree.AnotherAfterFiling(_server, info.AccountId);
        AnotherAccountServer = another;
        AnotherAccountButton.Visibility = PamRequestTree.AnotherShown(phase, another)
            ? Visibility.Visible : Visibility.Collapsed;
        if (startsLater && !ConnectNowButton.IsEnabled)
            ConnectNowButton.ToolTip = Loc.T("Access starts at the time shown above.");
        ArmClock(info, phase, now);
        UpdateEmergency();
    }

    /// <summary>
    /// A decision of "approve" or "approved", in any case, reads as approved; every other value
    /// reads as denied. A non-blank comment is appended after " - ".
    /// </summary>
    static string AnswersLines(PamRequestInfo info) => info.Reviews is { Count: > 0 } reviews
        ? string.Join("\n", reviews.Select(r => r.Reviewer + ": "
            + (string.Equals(r.Decision, "approve", StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.Decision, "approved", StringComparison.OrdinalIgnoreCase)
                ? Loc.T("approved") : Loc.T("denied"))
            + (string.IsNullOrWhiteSpace(r.Comment) ? "" : " - " + r.Comment)))
        : "";

    void ArmClock(PamRequestInfo info, PamRequestPhase phase, DateTimeOffset now)
    {
        // Each phase has its next boundary: pending expiry, scheduled start or active end. Other
        // phases arm no timer.
        DateTimeOffset? due = phase switch
        {
            PamRequestPhase.Pending => info.ExpiresAt,
            PamRequestPhase.Scheduled => info.Grant?.StartsAt,
            PamRequestPhase.Active => info.Grant?.EndsAt,
            _ => null,
        };
        _tick.Stop();
        if (due is not { } at) return;
        // Fires half a second after the boundary, clamped to between 0.5 s and 1 h. Due in 10 s
        // gives 10.5 s; already past gives 0.5 s; due in 3 h gives 1 h, after which the tick
        // rearms.
        _tick.Interval = TimeSpan.FromTicks(Math.Clamp(
            (at - now).Ticks + TimeSpan.FromMilliseconds(500).Ticks,
            TimeSpan.FromMilliseconds(500).Ticks, TimeSpan.FromHours(1).Ticks));
        _tick.Start();
    }

    async void CancelRequest_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the call so it can't be sent twice, then always re-enabled. A failure
        // message goes to the status note.
        CancelRequestButton.IsEnabled = false;
        try
        {
            var result = await _flow.CancelAsync();
            if (!result.Done) StatusNote.Text = result.Message ?? "";
        }
        finally
        {
            CancelRequestButton.IsEnabled = true;
        }
    }

    /// <summary>Closes with <c>DialogResult == false</c> and <see cref="AnotherAccountRequested"/> set.</summary>
    void AnotherAccount_Click(object sender, RoutedEventArgs e)
    {
        AnotherAccountRequested = true;
        // Setting DialogResult closes the modal window; the caller reads AnotherAccountRequested
        // and AnotherAccountServer.
        DialogResult = false;
    }

    void ConnectNow_Click(object sender, RoutedEventArgs e)
    {
        if (_flow.View is not { } view) return;
        ConnectNow?.Invoke(view.Info.ServerId, view.Info.AccountId);
        // Subscribers run before the dialog closes with true.
        DialogResult = true;
    }

    /// <summary>
    /// The account emergency access goes with, when it is offered: the
    /// chosen one while the form shows, or the one the request is on while
    /// it is still pending. Never offered for an extension or when the API
    /// behind this window can't break the glass.
    /// </summary>
    PamRequestableAccount? EmergencyAccount()
    {
        if (_emergencyApi is null || _extends is not null) return null;
        if (FormPanel.Visibility == Visibility.Visible)
            return PamBreakGlass.Offered(_form.Account) ? _form.Account : null;
        if (_flow.View is not { } view
            || view.PhaseAt(DateTimeOffset.UtcNow) != PamRequestPhase.Pending) return null;
        // The pending request's account is looked up by id among the form's accounts; if it isn't
        // there, nothing is offered.
        var account = _form.Accounts.FirstOrDefault(a => a.Id == view.Info.AccountId);
        return account is not null && PamBreakGlass.Offered(account) ? account : null;
    }

    void UpdateEmergency()
    {
        var shown = EmergencyAccount() is not null ? Visibility.Visible : Visibility.Collapsed;
        // At most one of the two buttons is visible, always the one on the panel currently shown.
        FormEmergencyButton.Visibility = FormPanel.Visibility == Visibility.Visible ? shown : Visibility.Collapsed;
        StatusEmergencyButton.Visibility = FormPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : shown;
    }

    void Emergency_Click(object sender, RoutedEventArgs e)
    {
        if (EmergencyAccount() is not { } account || _emergencyApi is null) return;
        var dialog = new PamEmergencyWindow(_emergencyApi, _form.Server, account) { Owner = this };
        // The child dialog's connect request is forwarded to this window's subscribers.
        dialog.ConnectNow += (server, id) => ConnectNow?.Invoke(server, id);
        dialog.ShowDialog();
        // No grant and no uncertainty means nothing happened. An uncertain result marks Filed but
        // leaves the window open; a grant closes it with true.
        if (dialog.Granted is null && !dialog.Uncertain) return;
        Filed = true;
        if (dialog.Granted is not null) DialogResult = true;
    }

    /// <summary>
    /// ToString returns Label so the combo box shows it; null Minutes marks the Custom entry.
    /// </summary>
    sealed record DurationItem(int? Minutes, string Label)
    {
        public override string ToString() => Label;
    }
}
