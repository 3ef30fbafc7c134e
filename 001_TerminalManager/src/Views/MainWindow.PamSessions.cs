using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using FluentFTP;
using Renci.SshNet;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using TerminalManager.ViewModels;
namespace TerminalManager.Views;

/// <summary>What connecting a server involves.</summary>
public partial class MainWindow
{
    // ----------------- PAM Gateway ---------------

    /// <summary>
    /// Put up the PAM Gateway's remote-desktop ticket (PAM-PLAN.md - the PamGateway.md document).
    ///
    /// The gateway vouches for the path and the operator; the control is the embedded RenlaNia engine,
    /// in the terminal's chrome.
    /// </summary>
    private async Task ConnectPamRdpAsync(Client c, PamGatewaySession session, PamTreeRow row, PamCatalogAccount account)
    {
        // Nothing is built or connected unless the engine this connecting needs is present.
        if (PamRdpLaunch.EngineRefusal(RenlaNiaControl.IsAvailable) is { } refusal)
        {
            AppLog.Write("pam", "rdp: the RenlaNia engine is not available");
            // When an automatic attempt is running it takes the refusal, and no dialog is shown.
            if (AutomaticAttemptFailed(null, refusal)) return;
            AppDialog.Show(refusal,
                LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RenlaNiaControl? engine;
        try { engine = new RenlaNiaControl(); }
        catch (Exception ex)
        {
            AppLog.Write("pam", "rdp: control: " + ex.GetType().Name);
            var asked = PamRdpLaunch.FailureText(ex.Message);
            if (AutomaticAttemptFailed(null, asked)) return;
            AppDialog.Show(asked, LocalizationService.T("RDP"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The ticket is consumed on first use; a dial that then fails must not end in another dial out
        // of the ticket held in memory.
        engine.SecretIsSingleUse = true;

        // A gateway tab: its ticket cannot be redialled (the tab offers no Duplicate); a new ticket
        // has to be asked for instead.
        var state = CreateConnectionTab(c, engine, terminalTools: false, pamGateway: true);
        IRemoteDisplaySession display = engine;
        state.RdpSession = display;

        // The account line is per ticket (a token may present several), so the pane title is not final
        // until the ticket opens; a waiting decision reads the same until then.
        state.PamAccountId = account.Id;
        state.PamAccountName = account.Name;
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = row.App is { } waiting
                ? PamRdpLaunch.AppToolbarLabel(account.Name, row.Name, waiting.Host)
                : PamToolbarLabel(account.Name, row.Name, null, 0, "rdp");

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();

        // How the dial ends after it ends: with the gateway's own account on it, ask the gateway why
        // (for every end, so the screen never says something the gateway did not say), or else the
        // engine's most specific reason.  Also wired before the ticket is opened.
        Guid? appTicket = null;
        // Unhooked on first delivery, so a single dial reports its end only once; the gateway is
        // asked only when the ticket named an application, and the tab is re-checked after that
        // wait because a sign-out or close may have removed it meanwhile.
        void OnDisconnected(object? _, EventArgs __) => Dispatcher.InvokeAsync(async () =>
        {
            display.Disconnected -= OnDisconnected;
            string? endedByGateway = null;
            // appTicket is set only when the ticket carried an application, so a plain RDP end
            // falls through to the engine's own reason.
            if (appTicket is { } byApp && _tabs.Contains(state))
                endedByGateway = PamErrorText.ForAppEndReason(
                    await session.WaitAppEndReasonAsync(byApp, null, CancellationToken.None));
            // The await above can outlast the tab, so this second check is the one that guards
            // SessionLost and CloseTab.
            if (!_tabs.Contains(state)) return;
            // A gateway-given reason always wins over the engine's clean or unclean flag, and such
            // a loss is never offered for reconnect.
            if (endedByGateway is not null) SessionLost(state, lost: false, reason: endedByGateway);
            else if (display.LastDisconnectWasClean) CloseTab(state);
            else SessionLost(state, ConnectionLoss.RdpLost(display.LastDisconnectWasClean, display.LastDisconnectRetryable),
                display.LastDisconnectReason);
        });
        display.Disconnected += OnDisconnected;

        // A dial that succeeds immediately proves nothing yet; only an established connection counts
        // as a success for the automatic attempts.  CloseTab detaches, so no connection leaks.
        void OnEstablished(object? _, EventArgs __) => Dispatcher.InvokeAsync(() =>
        {
            display.Established -= OnEstablished;
            if (_tabs.Contains(state)) AutomaticAttemptSucceeded(state);
        });
        display.Established += OnEstablished;

        // The tab is already up, so the talk with the gateway runs behind the terminal's activity strip
        // (Waiting - PAM-PLAN.md Phase F) and cancels with the sign-out.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (!_tabs.Contains(state)) return;

        // The ticket first.  The target stays the gateway's answer: the client dials where the gateway
        // says, under the operator's own resize and security choices (RenlaNia/RenlaNia.md).
        PamRdpTarget target;
        // PamCalls.Token is the sign-out token: a cancellation here means the session ended, so
        // the tab closes without a message.
        try { target = await session.OpenRdpTicketAsync(row, account.Id, PamCalls.Token); }
        catch (OperationCanceledException)
        {
            AppLog.Write("pam", "rdp ticket: cancelled by the sign-out");
            if (_tabs.Contains(state)) CloseFailedTab(state);
            return;
        }
        catch (PamApiException ex)
        {
            AppLog.Write("pam", $"rdp ticket: {ex.Code} ({ex.Status})");
            FailPamRdpTicket(state, row, ex);
            return;
        }
        catch (PamCertificateException certificate)
        {
            AppLog.Write("pam", "rdp ticket: " + certificate.Code);
            FailPamTab(state, certificate.Describe(), LocalizationService.T("PAM Gateway"),
                MessageBoxImage.Warning, requestableServer: null);
            return;
        }

        // The ticket's own options (its per-app resize flag) layer over the RDP defaults (RenlaNia.md
        // section 11); an older gateway sends none and the defaults stand whole.
        var options = PamRdpLaunch.Options(
            target,
            SettingsService.Load().RdpDefaults ?? new RdpOptions());

        // For an application ticket the tab title is updated and the toolbar uses the application
        // label; otherwise the toolbar now shows the gateway's host and port.
        if (target.App is { } provisionedApp)
        {
            // The application's own reason is for the operator; the pane title keeps the server's
            // name, so the same application served over several paths is still told apart (Phase G).
            state.PamAppName = provisionedApp.Name;
            appTicket = target.TicketId;
            UpdateTabTitle(state);
            if (state.ToolbarTitle != null)
                state.ToolbarTitle.Text = PamRdpLaunch.AppToolbarLabel(
                    account.Name, provisionedApp.Name ?? "", row.App?.Host);
        }
        else if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, target.Host, target.Port, "rdp");

        // The gateway can say why a connection was still drawn after it ended badly (the gateway's
        // CONNECT/RDPCONNECT.md section "How it ends"); say it once the pane is up.  A connecting that
        // tries targets in turn already said why every target failed, and saying it again after a
        // success would not be a success.
        if (target.Notice.Length > 0 && AutoReconnectGate.Ambient == null)
        {
            string notice = target.Notice;
            // Posted rather than shown inline so the dial below is not held by a modal dialog; the
            // window and tab are re-checked when it runs.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_windowClosed || !_tabs.Contains(state)) return;
                AppDialog.Show(notice, LocalizationService.T("PAM Gateway"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        try
        {
            await display.ConnectAsync(target.Host, target.Port, target.Username, target.Password,
                options, target.ExpectedFingerprint);
        }
        catch (Exception rdpError)
        {
            // A sign-out that ends a pending dial disposes the control and throws; this tab is removed by
            // the sign-out then, so the guard stays.
            if (!_tabs.Contains(state)) return;
            AppLog.Write("pam", "rdp dial: " + rdpError.GetType().Name);
            FailPamTab(state, PamRdpLaunch.FailureText(rdpError.Message),
                LocalizationService.T("Connection Error"), MessageBoxImage.Error);
            return;
        }
        // The dial may return after a sign-out removed the tab, so the status is set only while
        // the tab is still listed.
        if (!_tabs.Contains(state)) return;
        SetTabStatus(state, TabStatus.Connected);
    }

    /// <summary>
    /// Put up the PAM Gateway's VNC ticket (REMOTE-VIEW.md - VncGateway.md).  The gateway vouches for
    /// the path and the operator; the connection is the in-house client's, in the terminal's chrome.
    /// </summary>
    private async Task ConnectPamVncAsync(Client c, PamGatewaySession session, PamTreeRow row,
        PamCatalogAccount account)
    {
        // Unlike RDP, no engine availability check is made before the control is built.
        var vnc = new VncControl();
        var state = CreateConnectionTab(c, vnc, terminalTools: false, pamGateway: true);
        state.VncTab = vnc;

        // The account line is per ticket (a token may present several), so the pane title is not final
        // until the ticket opens.
        state.PamAccountId = account.Id;
        state.PamAccountName = account.Name;
        // Seeded from the catalogue account so the chip is right before the ticket arrives; the
        // ticket's own RemoteInput replaces it below.
        UpdatePamViewOnly(state, account.RemoteInput == false);
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, null, 0, "vnc");

        // Robust signal: any non-connected state drops the pane to Disconnected, so the tab can never
        // read "Connected" under a black pane after the link has ended (REMOTE-VIEW.md section 5.1).
        vnc.StatusChanged += status => Dispatcher.InvokeAsync(() => SetTabStatus(state,
            status == "connecting" ? TabStatus.Connecting
            : status == "connected" ? TabStatus.Connected
            : TabStatus.Disconnected));
        // Backstop the same way as RDP: when the link ends, switch the tab off and keep the tab open, so
        // what the host said is on screen instead of a black pane implying a live connection.  Gated on
        // "connected first": the control announces "closed" from finish() even when the connecting
        // dialog's Cancel just abandoned the dial, and a connection that never came up must not be
        // relabelled as Disconnected (VncViewerGateway.md section 10.2).
        bool vncLinkUp = false;
        // The delay leaves the Disconnected status on screen briefly before SessionLost replaces
        // the pane with the host's reason; the tab is checked again after it because it may have
        // been closed during the wait.
        vnc.Closed += reason => Dispatcher.InvokeAsync(async () =>
        {
            if (!vncLinkUp || !_tabs.Contains(state)) return;
            SetTabStatus(state, TabStatus.Disconnected);
            await Task.Delay(400);
            if (_tabs.Contains(state)) SessionLost(state, ConnectionLoss.DisplayLost(), reason);
        });

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();

        // The tab is on screen, so the first interaction is one click; the wait on the gateway's answer
        // shows "Connecting..." meanwhile, and cancels with the sign-out.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (!_tabs.Contains(state)) return;

        PamVncOpen ticket;
        try
        {
            ticket = await session.OpenVncTicketAsync(row, account.Id, PamCalls.Token);
        }
        catch (OperationCanceledException)
        {
            AppLog.Write("pam", "vnc ticket: cancelled by the sign-out");
            if (_tabs.Contains(state)) CloseFailedTab(state);
            return;
        }
        catch (PamApiException ex)
        {
            AppLog.Write("pam", $"vnc ticket: {ex.Code} ({ex.Status})");
            FailPamRdpTicket(state, row, ex);
            return;
        }
        catch (PamCertificateException certificate)
        {
            AppLog.Write("pam", "vnc ticket: " + certificate.Code);
            FailPamTab(state, certificate.Describe(), LocalizationService.T("PAM Gateway"),
                MessageBoxImage.Warning, requestableServer: null);
            return;
        }
        // A sign-out can remove the tab between the ticket's arrival and this continuation.
        if (!_tabs.Contains(state)) return;

        var settings = SettingsService.Load();
        var options = PamVncRow.Options(ticket, settings);
        // The ticket's RemoteInput decides the view-only chip from here on, even where the
        // catalogue said otherwise.
        UpdatePamViewOnly(state, !ticket.RemoteInput);
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, ticket.Host, ticket.Port, "vnc");

        if (!string.IsNullOrEmpty(ticket.Notice) && AutoReconnectGate.Ambient == null)
        {
            string notice = ticket.Notice;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_windowClosed || !_tabs.Contains(state)) return;
                AppDialog.Show(notice, LocalizationService.T("PAM Gateway"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        try
        {
            await vnc.ConnectAsync(ticket.Host, ticket.Port, password: null, options,
                dialHost: null, dialPort: null, pam: PamVncRow.Credentials(ticket));
        }
        catch (PamGatewayPinRefusedException pr)
        {
            if (!_tabs.Contains(state)) return;
            AppLog.Write("pam", "vnc dial: PamGatewayPinRefusedException");
            FailPamTab(state, pr.Message, LocalizationService.T("PAM Gateway"),
                MessageBoxImage.Warning, requestableServer: null);
            return;
        }
        catch (Exception vncError)
        {
            if (!_tabs.Contains(state)) return;
            AppLog.Write("pam", "vnc dial: " + vncError.GetType().Name);
            FailPamTab(state,
                LocalizationService.T("Could not connect (VNC):\n{0}", vncError.Message),
                LocalizationService.T("Connection Error"), MessageBoxImage.Error);
            return;
        }
        if (!_tabs.Contains(state)) return;
        // Set only after ConnectAsync returns, so a "closed" raised by a cancelled or failed dial
        // is ignored by the Closed handler above.
        vncLinkUp = true;
        SetTabStatus(state, TabStatus.Connected);
        AutomaticAttemptSucceeded(state);
    }

    /// <summary>
    /// Put up the PAM Gateway's web ticket (REMOTE-VIEW.md REMOTE-VIEW-HTTP - Https/HttpsGateway.md).
    ///
    /// The gateway vouches for the path, the operator and the file drop; the rendering is the embedded
    /// <see cref="WebTabControl"/>, and the pane's chrome reads like an SSH tab.
    /// </summary>
    private async Task ConnectPamWebAsync(Client c, PamGatewaySession session, PamTreeRow row,
        PamCatalogAccount account)
    {
        // Read before the awaits so the duplicate-tab check after the gateway answer uses the
        // decision made when the click came in.
        bool openedInPlace = SkipAlreadyOpenCheck(c);
        PamWebTicket ticket;
        try
        {
            ticket = await session.OpenWebTicketAsync(row, account.Id, PamCalls.Token);
        }
        catch (OperationCanceledException)
        {
            AppLog.Write("pam", "web ticket: cancelled by the sign-out");
            // No tab exists yet for the web path, so a cancelled ticket needs only the log line.
            return;
        }
        catch (PamApiException ex)
        {
            AppLog.Write("pam", $"web ticket: {ex.Code} ({ex.Status})");
            SayPamWebRefusal(ex.Message, ex.Code,
                PamRequestTree.OffersRequestAfter(ex, _vm.Db?.PamRequestable, row.ServerId) ? row.ServerId : null);
            return;
        }
        catch (PamCertificateException certificate)
        {
            AppLog.Write("pam", "web ticket: " + certificate.Code);
            SayPamWebRefusal(certificate.Describe(), null);
            return;
        }

        // Opening the browser: the capability check, its own acknowledgement and WebSocket - the part
        // that can fail after a good ticket.
        PamWebSession web;
        try
        {
            web = await PamWebSession.OpenAsync(ticket, SupportReport.AppVersion(),
                LocalizationService.Instance.CurrentLanguage, PamCalls.Token);
        }
        catch (OperationCanceledException)
        {
            AppLog.Write("pam", "web open: cancelled by the sign-out");
            return;
        }
        catch (PamApiException ex)
        {
            AppLog.Write("pam", "web open: " + ex.Code);
            SayPamWebRefusal(ex.Message, ex.Code);
            return;
        }
        catch (PamCertificateException certificate)
        {
            AppLog.Write("pam", "web open: " + certificate.Code);
            SayPamWebRefusal(certificate.Describe(), null);
            return;
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException)
        {
            AppLog.Write("pam", "web open: " + ex.GetType().Name);
            SayPamWebRefusal(PamErrorText.WebSessionLost(), null);
            return;
        }
        // The answer may come in after the window started closing, after the session was signed out,
        // or while a web tab for this client is already open; no tab is created then, and the session
        // the gateway has just opened is closed instead.
        if (_windowClosed ||
            _vm.Db?.PamSession is not { IsEnded: false } ||
            !openedInPlace &&
            _tabs.Any(t => t.Client.Id == c.Id && t.WebTab?.Pam != null && !t.AutoReplacing))
        {
            // DisposeAsync runs even if CloseAsync throws, so the socket is released either way.
            try { await web.CloseAsync(); } finally { await web.DisposeAsync(); }
            return;
        }

        var control = new WebTabControl(web);
        var state = CreateConnectionTab(c, control, terminalTools: false, pamGateway: true);
        state.WebTab = control;

        // The account line is per ticket, so the pane's first title names no endpoint.
        state.PamAccountId = account.Id;
        state.PamAccountName = account.Name;
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, null, 0, "web");
        WireWebTab(state, control);
        control.PamEnded += _ =>
        {
            if (_tabs.Contains(state)) SetTabStatus(state, TabStatus.Disconnected);
        };
        // Connected is set before the tab is added, since the gateway session is already open at
        // this point.
        SetTabStatus(state, TabStatus.Connected);

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        // A click that already named a quadrant decides for this tab, as for every fresh connection.
        if (TakePlacement(c.Id, out var place)) place(state.TabItem);
        UpdatePanels();

        try
        {
            await control.InitializeAsync();
        }
        catch (Exception webError)
        {
            if (!_tabs.Contains(state)) return;
            AppLog.Write("pam", "web tab: " + webError.GetType().Name);
            FailPamTab(state, LocalizationService.T("Could not open the web page:\n{0}", webError.Message),
                LocalizationService.T("PAM Gateway"), MessageBoxImage.Warning);
            return;
        }
        // Success is counted only after the page has initialised, not when the tab appears.
        if (_tabs.Contains(state)) AutomaticAttemptSucceeded(state);
    }

    /// <summary>
    /// A PAM launch that the gateway refused, said where it will be seen - a slow answer that came in
    /// after the window closed is said nowhere, so the app cannot grow a window no one drives.
    /// </summary>
    private void SayPamWebRefusal(string message, string? code, Guid? requestableServer = null)
    {
        // Nothing is shown once the window is closed or the gateway session has ended, so a late
        // answer leaves no dialog behind.
        if (_windowClosed || _vm.Db?.PamSession is { } current && current.IsEnded) return;
        // A final refusal stops the automatic attempts for good; the next line only marks a single
        // failed attempt.
        if (code != null && PamRdpLaunch.IsFinalRefusal(code) && AutomaticAttemptStopped(null, message)) return;
        // During an automatic attempt the message is handed over and no dialog or request offer
        // appears.
        if (AutomaticAttemptFailed(null, message)) return;
        if (requestableServer is { } asked)
        {
            // Only Yes, the "Request access..." button, opens the request; Close or dismissing the
            // dialog does nothing.
            if (AppDialog.ShowChoice(message, LocalizationService.T("PAM Gateway"),
                    MessageBoxImage.Warning, LocalizationService.T("Request access..."), LocalizationService.T("Close"),
                    MessageBoxResult.None) == MessageBoxResult.Yes)
                OpenPamRequestFor(asked);
            return;
        }
        AppDialog.Show(message, LocalizationService.T("PAM Gateway"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static void UpdatePamViewOnly(ConnectionTabState state, bool viewOnly)
    {
        Border? chip = state.PamViewOnlyChip;
        if (chip == null) return;
        string text = LocalizationService.T("View only");
        chip.Visibility = viewOnly ? Visibility.Visible : Visibility.Collapsed;
        if (chip.Child is TextBlock label) label.Text = text;
        AutomationProperties.SetName(chip, text);
    }

    private void FailPamRdpTicket(ConnectionTabState state, PamTreeRow row, PamApiException error)
    {
        // The connecting never wanted this application (it is gone, switched off, or this member may
        // not be given it): the automatic attempts stop for good, with the gateway's sentence and its
        // one offer (PAM-PLAN.md "Automatic attempts and retries").
        if (PamRdpLaunch.IsFinalRefusal(error.Code) && AutomaticAttemptStopped(state, error.Message))
        {
            AppLog.Write("pam", $"rdp ticket: {error.Code} - the automatic attempts stop");
            return;
        }
        FailPamTab(state, error.Message, LocalizationService.T("PAM Gateway"), MessageBoxImage.Warning,
            PamRequestTree.OffersRequestAfter(error, _vm.Db?.PamRequestable, row.ServerId)
                ? row.ServerId : null);
    }

    /// <summary>Open the PAM Gateway's files ticket (Phase D.6).</summary>
    private void OpenPamFilesTab(Client c, PamTreeRow row, PamCatalogAccount account)
    {
        var session = _vm.Db.PamSession;
        var policy = PamTelnetRow.Policy(row, account);
        // The policy is computed before this check, so it is built even when no session exists.
        if (session == null) return;
        // The channel-off sentence takes priority over the file policy's own refusal.
        if (PamConnectRules.ForAccount(account).Outcome == PamConnectOutcome.ShowSentence)
        {
            ShowPamChannelOff();
            return;
        }
        if (!policy.FilesAvailable)
        {
            string why = LocalizationService.T(policy.TerminalOnly
                ? policy.RefusalNote(PamFileAction.List)
                : "The gateway's rules do not allow file transfer to this server.");
            if (AutomaticAttemptFailed(null, why)) return;
            AppDialog.Show(why, LocalizationService.T("PAM Gateway"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A ticket already open on this path switches to it.
        if (!SkipAlreadyOpenCheck(c) &&
            _tabs.FirstOrDefault(t => t.Client.Id == c.Id && t.PamFiles != null &&
                t.PamAccountId == account.Id && !t.AutoReplacing) is { } existing)
        {
            ShowTab(existing);
            return;
        }

        var settings = SettingsService.Load();
        var sftp = new SftpFilePanel();
        sftp.EditorSessionKey = EditorSessionKeyFor("pam-files", c, Convert.ToString(account.Id, CultureInfo.InvariantCulture));
        // The ticket is opened lazily by the panel, with the sign-out token rather than the
        // panel's own token, so a sign-out ends it too.
        sftp.ConfigurePam(ct => session.OpenFilesTicketAsync(
            row, account.Id, settings.SshConnectTimeoutSeconds, settings.SshKeepAliveSeconds,
            PamCalls.Token), policy);

        var state = CreateConnectionTab(c, sftp, terminalTools: false, pamGateway: true);
        state.SftpFileTab = sftp;
        state.PamFiles = policy;
        state.PamAccountId = account.Id;
        state.PamAccountName = account.Name;
        if (state.TitleText != null) state.TitleText.Text = row.Name + "  (SFTP)";
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, null, 0, "ssh");

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();

        // Success is counted at the panel's Connected event, not when the tab is created.
        sftp.Connected += () =>
        {
            if (_tabs.Contains(state)) { SetTabStatus(state, TabStatus.Connected); AutomaticAttemptSucceeded(state); }
        };
        sftp.ConnectFailed += _ =>
        {
            if (_tabs.Contains(state)) SetTabStatus(state, TabStatus.Disconnected);
        };
        // A lost files session is handled like that of the other file tabs (FINAL-REVIEW.md findings 2
        // and 3; PAM-PLAN.md "Session endings, ticket expiry and re-check").
        WireFileTabLoss(state, sftp);
        // Once the gateway session has ended, further connect failures stay quiet.
        sftp.ConnectFailed += _ =>
        {
            if (_vm.Db?.PamSession is { IsEnded: true }) sftp.QuietConnectFailures = true;
        };

        sftp.EnsureStarted();
    }

    /// <summary>Where the old half-connect paths lead now (the server is gone or off, but a saved agreement remains).</summary>
    private void SayPamFilesTabGone()
    {
        string text = LocalizationService.T("This server is no longer in the gateway's catalogue. Refresh the list and try again.");
        if (AutomaticAttemptFailed(null, text)) return;
        AppDialog.Show(text, LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void UpdatePamFilesButton(ConnectionTabState state, PamTreeRow row, PamCatalogAccount account)
    {
        var button = state.PamFilesButton;
        if (button == null) return;
        (button.IsEnabled, button.ToolTip) = PamTelnetRow.FilesButton(row, account);
        AutomationProperties.SetHelpText(button, button.ToolTip as string);
        ToolTipService.SetShowOnDisabled(button, true);
    }

    /// <summary>
    /// Indication that terminal commands are controlled (PAM-PLAN.md "Terminal commands").  SSH tabs have
    /// text access, so this is explicit advisory status rather than implying OS enforcement.
    /// </summary>
    private static void UpdatePamCommandControl(ConnectionTabState state, PamCatalogAccount account)
    {
        Border? chip = state.PamCommandControlChip;
        if (chip == null) return;
        var indication = PamTerminalCommandControl.Indication(account);
        chip.Visibility = indication.On ? Visibility.Visible : Visibility.Collapsed;
        chip.ToolTip = indication.On ? indication.Tooltip : null;
        if (chip.Child is TextBlock label) label.Text = indication.Chip;
        AutomationProperties.SetName(chip, indication.Chip);
        AutomationProperties.SetHelpText(chip, indication.Tooltip);
    }

    private bool PamAccessEndedAtLoss(ConnectionTabState state)
    {
        // False when there is no account, no live gateway session, or an end notice has already
        // been shown, so the access-ended message appears at most once.
        if (state.PamAccountId is not { } account ||
            _vm.Db?.PamSession is not { IsEnded: false } || _pamEndShown) return false;

        var tree = _vm.Db.PamRowFor(state.Client);
        // Measured against the current UTC time, so a grant that lapsed while the tab was open
        // counts as ended.
        return PamGrantWarning.AccessEnded(tree, account, DateTimeOffset.UtcNow);
    }
}
