/*
 * Opens connection tabs in the main window: web popups raised by another page, FTP and SFTP file
 * panels, and RDP sessions. Each path first reuses a tab or refuses: there may already be a tab
 * for the client, the host may be missing, or the page-tab limit may be reached. It then works out
 * credentials and an optional relay endpoint and builds the control. The new ConnectionTabState
 * goes into both ConnectionTabsCtrl.Items and _tabs, is selected, and UpdatePanels runs. Later
 * handlers first check that _tabs still holds the state, because a tab can be closed before its
 * connect finishes. Relay endpoints end up in state.Link, and a path that stops after obtaining
 * one disposes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using static TerminalManager.Services.WebTabRules;

namespace TerminalManager.Views;

public partial class MainWindow
{
    /// <summary>
    /// Opens a page's new-window request as another tab of the same client. parentLink is the
    /// opener tab's relay, so a popup of a popup keeps that relay by passing its own state.Link on.
    /// </summary>
    private async Task OpenWebPopupTabAsync(TerminalManager.Models.Client c, string url, bool openerTrusted,
        LinkEndpoint? parentLink = null)
    {
        // A blank URL opens nothing and shows nothing.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Only tabs marked FromPage are counted, so tabs the user opened directly never use up
        // this limit; a refusal is reported through WebTabsRefused before any relay is shared.
        if (!WebTabRules.PageTabAllowed(_tabs.Count(t => t.FromPage)))
        {
            WebTabsRefused();
            return;
        }

        //BraromexLink: share the opener's link when one opens the popup.
        LinkEndpoint? popupLink = null;
        if (parentLink?.Tunnel != null)
        {
            // Share gives the popup its own handle on the opener's relay. If that handle has no
            // tunnel or a closed one, it is disposed and no popup is opened.
            popupLink = parentLink.Share();
            if (popupLink.Tunnel == null || popupLink.Tunnel.IsClosed)
            {
                popupLink.Dispose();
                return;
            }
        }

        //Only an own-origin destination runs trusted and only parent-typed credentials travel.
        bool sameOrigin = SameOrigin(c.Host, url);
        // Example: a trusted opener asks for a page on the client's own origin, and the popup gets
        // the effective credentials. A page on another origin, or any page from an untrusted
        // opener, gets empty strings.
        string username, password;
        if (sameOrigin && openerTrusted)
        {
            (username, password) = _vm.GetEffectiveCredentials(c);
        }
        else
        {
            username = "";
            password = "";
        }

        // The ignore-certificate-errors argument is true only when the client allows it and the
        // popup stays on the client's origin; any other origin passes false.
        var web = NewWebTab(
            c, url,
            sameOrigin && c.Protocol.Web.IgnoreCertErrors,
            username, password,
            popupLink);
        var state = CreateConnectionTab(c, web, null, false, terminalTools: true);
        // FromPage makes later popups count this tab against the page-tab limit.
        state.FromPage = true;
        state.Link = popupLink;
        // Popups of this popup come back here carrying this tab's relay; the returned task is not
        // awaited by the handler.
        web.NewWindowRequested += (u, h) => OpenWebPopupTabAsync(c, u, h, state.Link);
        web.TabsRefused += WebTabsRefused;

        WireWebTab(state, web);
        state.WebTab = web;
        // The tab shows Connected before the page has loaded; a failed load is handled in the
        // catch below.
        SetTabStatus(state, TabStatus.Connected);
        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();

        try
        {
            await web.InitializeAsync();
        }
        catch (Exception ex)
        {
            // The tab may have been closed while the page was initialising, in which case the
            // error is dropped.
            if (!_tabs.Contains(state))
            {
                return;
            }
            // When AutomaticAttemptFailed returns true the failure is left to it; otherwise the
            // tab is closed and the error is shown.
            if (AutomaticAttemptFailed(state, ex.Message))
            {
                return;
            }
            CloseFailedTabThenSay(state,
                LocalizationService.T("Could not open the web page:\n{0}", ex.Message),
                null, MessageBoxImage.Error, s => CloseTab(s));
        }
    }

    /// <summary>
    /// Connects a web control's title and page full-screen events to its tab state. Both handlers
    /// capture state, so they act on that tab wherever it is shown.
    /// </summary>
    private void WireWebTab(ConnectionTabState state, WebTabControl web)
    {
        //Also the hover text of a tab cut off by the grouping.
        web.TitleChanged += title =>
        {
            if (state.TitleText != null)
            {
                // A blank title clears the tooltip instead of leaving an empty one.
                state.TitleText.ToolTip = string.IsNullOrWhiteSpace(title) ? null : title;
            }
        };
        // The page's on/off flag maps to Enter or Leave; Close never comes from this handler.
        web.FullScreenChanged += on =>
            WebFullScreenEvent(on ? WebFsEvent.Enter : WebFsEvent.Leave, state);
    }

    /// <summary>
    /// Applies a page's full-screen request. A detached tab acts on its own window. Otherwise
    /// WebTabRules.WebFullScreenStep derives the next hold and the actions to take from the current
    /// hold, the event, whether this tab is active, and the two window full-screen flags.
    /// </summary>
    private void WebFullScreenEvent(WebFsEvent ev, ConnectionTabState state)
    {
        //A detached web page fills its own window.
        if (state.IsDetached && ev != WebFsEvent.Close)
        {
            var sw = state.Window!;
            if (ev == WebFsEvent.Enter)
            {
                // _pageFullScreenWindows records the windows a page put into full screen. A window
                // that is already full screen is not recorded, so a later Leave will not undo full
                // screen it had before. Add returning false also keeps a repeated Enter from
                // acting twice.
                if (!sw.IsFullScreen && _pageFullScreenWindows.Add(sw))
                {
                    state.Window!.EnterFullScreen();
                }
            }
            else if (_pageFullScreenWindows.Remove(sw))
            {
                // Reached only when Remove found the window, meaning a page had put it into full
                // screen.
                state.Window!.ExitFullScreen();
            }

            return;
        }

        var step = WebTabRules.WebFullScreenStep(
            _webFullScreenHold, ev, state,
            active: ReferenceEquals(ActiveTabState, state),
            extraFullscreen: _isExtraFullscreen, fullWindow: _isFullscreen);
        // The hold is stored before acting, because the next event starts from it.
        _webFullScreenHold = step.Hold;
        (step.ExitPageOf as ConnectionTabState)?.WebTab?.ExitPageFullScreen();
        if (step.Take)
        {
            EnterExtraFullscreen();
        }
        if (step.GiveBack)
        {
            ExitExtraFullscreen();
        }
        // Full-window mode is restored only if the window is not already in it, and the buttons
        // are refreshed to match the flag.
        if (step.BackToFullWindow && !_isFullscreen)
        {
            _isFullscreen = true;
            EnterFullscreen();
            UpdateFullscreenButtons();
        }
    }

    /// <summary>
    /// Opens an FTP or FTPS file tab. An open tab for the client is shown instead, unless the
    /// client is being reopened in place. A missing host or username ends with a warning, and
    /// DropPlacement discards any placement pending for this client id.
    /// </summary>
    private async Task ConnectFtpAsync(Client c, string? manualUsername = null, string? manualPassword = null)
    {
        var openedInPlace = SkipAlreadyOpenCheck(c);

        // Here any tab of the same client counts as open, whatever its kind, unless it is marked
        // AutoReplacing.
        var existing = openedInPlace ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
        if (existing != null)
        {
            ShowTab(existing);
            return;
        }
        if (string.IsNullOrWhiteSpace(c.Host))
        {
            DropPlacement(c.Id);
            AppDialog.Show(LocalizationService.T("Host is not set for this connection."), LocalizationService.T("Connection Error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string ftpUser, ftpPass;
        // Manual values apply when at least one is given. A missing username then falls back to
        // c.Username and a missing password to an empty string. Example: a null username with
        // password "x" gives c.Username and "x".
        if (manualUsername == null && manualPassword == null)
        {
            (ftpUser, ftpPass) = _vm.GetEffectiveCredentials(c);
        }
        else
        {
            ftpUser = manualUsername ?? c.Username;
            ftpPass = manualPassword ?? "";
        }
        // The check runs after the fallback, so a blank stored username stops the connect as well.
        if (string.IsNullOrWhiteSpace(ftpUser))
        {
            DropPlacement(c.Id);
            AppDialog.Show(LocalizationService.T("Username is not set for this connection.\nEdit the connection and add a username or assign a credential."),
                LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        LinkEndpoint? link = null;
        // A relay is resolved only when the client has an agent. Resolving awaits, so the open
        // database and the tab list are checked again afterwards.
        if (LinkEndpointResolver.AgentOf(c) != null)
        {
            var startedIn = _vm.Db?.DatabasePath;
            link = await ResolveLinkAsync(c);
            // A null link means no relay could be made, and the tab is not opened without it.
            if (link == null)
            {
                DropPlacement(c.Id);
                return;
            }
            // If the database changed or a tab for this client appeared during the await, the
            // fresh link is disposed and the attempt ends.
            if (_vm.Db?.DatabasePath != startedIn || TabOpenedMeanwhile(c, openedInPlace))
            {
                link.Dispose();
                DropPlacement(c.Id);
                return;
            }
        }

        var panel = new SftpFilePanel { EditorSessionKey = EditorSessionKeyFor("ftp", c, ftpUser) };

        // The effective TLS mode, derived from the stored mode, the port and the client type, is
        // set on the clone that the panel receives.
        var ftpOptions = c.Protocol.Ftp.Clone();
        ftpOptions.TlsMode = FtpOptions.EffectiveTlsMode(c.Protocol.Ftp.TlsMode, c.Port, c.Type);

        // With a tunnel the panel is given the link's port; IdentityHost is passed alongside
        // c.Host.
        panel.ConfigureFtp(c.Host, c.Port, ftpUser, ftpPass, ftpOptions, link?.Tunnel != null ? link.Port : null,
            LinkEndpointResolver.IdentityHost(c));
        var state = CreateConnectionTab(c, panel);
        state.Link = link;
        state.SftpFileTab = panel;
        if (state.TitleText != null)
        {
            // Explicit and implicit TLS show as FTPS in the title; every other mode shows FTP.
            state.TitleText.Text = c.Name + (ftpOptions.TlsMode == "explicit" || ftpOptions.TlsMode == "implicit" ? "  (FTPS)" : "  (FTP)");
        }

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        // A placement still pending for this client, if any, is completed with the new tab item.
        if (TakePlacement(c.Id, out var placementDone))
        {
            placementDone(state.TabItem);
        }
        UpdatePanels();

        // Both handlers check _tabs first because the panel can report after its tab was closed.
        panel.Connected += () =>
        {
            if (_tabs.Contains(state))
            {
                SetTabStatus(state, TabStatus.Connected);
                _vm.MarkConnected(c);
                AutomaticAttemptSucceeded(state);
            }
        };
        // A failed connect only marks the tab Disconnected; the tab stays open.
        panel.ConnectFailed += _ =>
        {
            if (_tabs.Contains(state))
            {
                SetTabStatus(state, TabStatus.Disconnected);
            }
        };
        WireFileTabLoss(state, panel);

        // Handlers are attached before the panel starts, so events raised once it runs reach them.
        panel.EnsureStarted();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Opens an SFTP file tab and runs synchronously. When a relay is needed but none was given, it
    /// returns the task that builds the relay off the UI, which then calls this method again with
    /// the endpoint and the in-place decision.
    /// </summary>
    private Task ConnectSftpAsync(Client c, string? manualUsername = null, string? manualPassword = null, LinkEndpoint? link = null, bool? reopenedInPlace = null)
    {
        // The using disposes the passed link on every return: the early ones, the hand-off while
        // link is still null, and the end.
        using (link)
        {
        // Within this method reopenedInPlace is passed only by the re-entry after relay
        // resolution, so the decision from the first call carries over.
        var inPlace = OpenCheckSkipped(reopenedInPlace, SkipAlreadyOpenCheck(c));
        // Unlike FTP, only a tab with a file panel counts, so another tab of the same client does
        // not block a new SFTP tab.
        var existing = inPlace ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && t.SftpFileTab != null && !t.AutoReplacing);
        if (existing != null)
        {
            ShowTab(existing);
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(c.Host))
        {
            AppDialog.Show(LocalizationService.T("Host is not set for this connection."), LocalizationService.T("Connection Error"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return Task.CompletedTask;
        }

        //No relay yet, but this client could be: build one off the UI and come back,
        //so a slow relay never freezes the window.
        if (link == null && LinkEndpointResolver.AgentOf(c) != null)
        {
            return ResolveLinkThenAsync(c, ep => ConnectSftpAsync(c, manualUsername, manualPassword, ep, inPlace));
        }

        string username, password;
        if (manualUsername == null && manualPassword == null)
        {
            (username, password) = _vm.GetEffectiveCredentials(c);
        }
        else
        {
            username = manualUsername ?? c.Username;
            password = manualPassword ?? "";
        }

        var sftpPanel = new SftpFilePanel { EditorSessionKey = EditorSessionKeyFor("sftp", c, username) };
        try
        {
            // Configuration errors are reported before any tab exists, which is why
            // AutomaticAttemptFailed receives no state.
            sftpPanel.Configure(BuildSshOptions(c, username, password, link: link));
        }
        catch (Exception ex)
        {
            if (AutomaticAttemptFailed(null, ex.Message))
            {
                return Task.CompletedTask;
            }
            AppDialog.Show(LocalizationService.T("SSH connection failed:\n{0}", ex.Message), LocalizationService.T("Connection Error"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return Task.CompletedTask;
        }

        var state = CreateConnectionTab(c, sftpPanel);
        state.SftpFileTab = sftpPanel;
        // The tab keeps the endpoint that Detach returns, while the using block still disposes
        // link itself on exit.
        state.Link = link?.Detach();
        if (state.TitleText != null)
        {
            state.TitleText.Text = c.Name + "  (SFTP)";
        }

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();

        // Same guard as the FTP path: a panel reporting after its tab closed changes nothing.
        sftpPanel.Connected += () =>
        {
            if (_tabs.Contains(state))
            {
                SetTabStatus(state, TabStatus.Connected);
                _vm.MarkConnected(c);
                AutomaticAttemptSucceeded(state);
            }
        };
        sftpPanel.ConnectFailed += _ =>
        {
            if (_tabs.Contains(state))
            {
                SetTabStatus(state, TabStatus.Disconnected);
            }
        };

        WireFileTabLoss(state, sftpPanel);

        sftpPanel.EnsureStarted();

        return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Opens an RDP tab in stages: resolve an endpoint, choose the engine, verify the server and
    /// gateway certificates, then build the control and connect. After each await it checks again
    /// that the connecting placeholder is open and the database is unchanged, calling DropPlacement
    /// when it gives up. The finally disposes pendingLink after the tab has taken what Detach
    /// returns.
    /// </summary>
    private async Task ConnectRdpAsync(Client c, string? manualUsername = null, string? manualPassword = null)
    {
        // The path of the database open at the start, compared again once the engine picker and
        // the certificate checks have run.
        var startedIn = _vm.Db?.DatabasePath;
        var openedInPlace = SkipAlreadyOpenCheck(c);
        var existing = SkipAlreadyOpenCheck(c) ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
        if (existing != null)
        {
            ShowTab(existing);
            return;
        }

        // Unlike FTP, an endpoint is resolved whether or not a relay is used, and the session
        // connects to its Host and Port.
        var pendingLink = await ResolveLinkAsync(c);
        try
        {
        // A null endpoint ends the attempt; the finally has nothing to dispose.
        if (pendingLink == null)
        {
            DropPlacement(c.Id);
            return;
        }
        // Another tab for this client may have opened while the endpoint was resolving.
        if (TabOpenedMeanwhile(c, openedInPlace))
        {
            DropPlacement(c.Id);
            return;
        }
        var link = pendingLink;

        string username, password;
        if (manualUsername == null && manualPassword == null)
        {
            (username, password) = _vm.GetEffectiveCredentials(c);
        }
        else
        {
            username = manualUsername ?? c.Username;
            password = manualPassword ?? "";
        }

        //The connection's own choice runs as-is.
        var effectiveEngine = c.Rdp.Engine;
        //Through the relay only an engine that can use it is taken; the chooser does not run here.
        if (link.IsRelayed)
        {
            // RdpEngineFor receives the relayed flag, the stored engine and whether the
            // non-ActiveX engine is available. A null result means no engine can use the relay,
            // which ends the attempt with a warning unless an automatic attempt takes the failure.
            var viaRenlania = LinkEndpointResolver.RdpEngineFor(true, effectiveEngine, RenlaNiaControl.IsAvailable);
            if (viaRenlania == null)
            {
                DropPlacement(c.Id);
                var why = LocalizationService.T("Through BURSUlink, RDP needs the RenlaNia engine, which is not available on this computer.");
                if (AutomaticAttemptFailed(null, why))
                {
                    return;
                }
                AppDialog.Show(why, LocalizationService.T("RDP"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            effectiveEngine = viaRenlania;
        }
        else
        {
        // A failure while loading settings or running the picker falls back to the stored engine
        // in the catch below.
        try
        {
            //Re-read the stored settings before choosing.
            SettingsService.Load();
            // Without the RenlaNia engine only the ActiveX control can run, so no picker is shown.
            if (!RenlaNiaControl.IsAvailable)
            {
                // Example: a stored engine of "renlania" on a computer where that engine is
                // unavailable becomes "activex" without asking.
                effectiveEngine = "activex";
            }
            else if (!c.Rdp.EngineChoiceMade)
            {
                // When RefusePrompt returns true, the attempt ends without showing the picker.
                if (AutoReconnectGate.RefusePrompt())
                {
                    DropPlacement(c.Id);
                    return;
                }
                //Holds the connecting placeholder while the picker is up.
                using var busy = HoldConnectingPlaceholder();
                // The picker starts on the stored engine, and its result is used for this connect
                // whether or not it is remembered.
                var picker = new RdpEngineChoiceDialog(c.Rdp.Engine) { Owner = DialOwner };
                picker.ShowDialog();
                effectiveEngine = picker.SelectedEngine;
                if (picker.RememberChoice)
                {
                    // Kept so the stored engine can be put back when the choice may not be
                    // recorded.
                    var previousEngine = c.Rdp.Engine;
                    c.Rdp.Engine = effectiveEngine;
                    c.Rdp.EngineChoiceMade = true;
                    // With an Id of zero or less, neither branch runs: the choice stays on the
                    // in-memory client and nothing is saved.
                    if (c.Id > 0 && !_vm.MayRecordOnRow(c))
                    {
                        //No edit access to the connection's folder: the choice applies to this session only
                        //and is asked again on the next connect.
                        c.Rdp.Engine = previousEngine;
                        c.Rdp.EngineChoiceMade = false;
                        AppLog.Write("rdp", $"engine choice: {effectiveEngine} not saved onto connection {c.Id} " +
                                   "(no edit access to its folder) — this session only");
                        AppDialog.Show(LocalizationService.T("You do not have permission to change this connection, so the engine applies to this session only."),
                            LocalizationService.T("RDP"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (c.Id > 0)
                    {
                        //Only a saved connection can remember it; a failed save still leaves the chosen engine
                        //in force for this session.
                        try
                        {
                            _vm.Save(c);
                        }
                        catch (Exception ex)
                        {
                            AppLog.Write("rdp", $"engine choice: {effectiveEngine} could not be saved onto connection {c.Id} " +
                                       $"({ex.Message}) — it keeps {previousEngine} and will ask again");
                        }
                    }
                }
                else
                {
                    // Not remembered: the engine applies to this connect only and c is left
                    // unchanged.
                    AppLog.Write("rdp", $"engine choice: {effectiveEngine} for this session only " +
                               $"(connection {c.Id} keeps {c.Rdp.Engine})");
                }
            }
        }
        catch (Exception ex)
        {
            //A picker that cannot appear must not block the connection — the stored engine still applies.
            AppLog.Write("rdp", $"Engine picker failed: {ex}");
            AppDialog.Show(LocalizationService.T("RDP engine picker failed:\n{0}", ex.Message), LocalizationService.T("RDP"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            // The stored engine may be one that is unavailable; useRenlaNia below still requires
            // availability.
            effectiveEngine = c.Rdp.Engine;
        }
        }

        // The engine name is matched without regard to case, and RenlaNia is used only when it is
        // actually available.
        var useRenlaNia = RenlaNiaControl.IsAvailable &&
                          string.Equals(effectiveEngine, "renlania", StringComparison.OrdinalIgnoreCase);
        var rdpLog = "rdp";
        AppLog.Write(rdpLog, $"engine decision: connection={c.Rdp.Engine} effective={effectiveEngine} " +
                         $"available={RenlaNiaControl.IsAvailable} dll={RenlaNiaControl.DllPathForDiagnostics} " +
                         $"-> {(useRenlaNia ? "RenlaNia" : "Microsoft ActiveX")}");
        // NLA is expected when GetEffectiveCredentials gives this client a non-blank username; a
        // blank one gives false.
        var rdpEffectiveUser = _vm.GetEffectiveCredentials(c).Username;
        bool nlaExpected = !string.IsNullOrWhiteSpace(rdpEffectiveUser);
        // The gateway path is checked only with RenlaNia; with ActiveX the gateway host is left to
        // the control.
        bool behindGateway = useRenlaNia && !string.IsNullOrWhiteSpace(c.Rdp.GatewayHost);
        // With a gateway the server is not probed here, and BehindGateway builds the result.
        // Otherwise VerifyAsync probes the server, through the relay's host and port when relayed,
        // with a callback that explains a missing certificate.
        var certResult = behindGateway
            ? RdpCertVerifier.BehindGateway(LinkEndpointResolver.IdentityHost(c), c.Port, nlaExpected)
            : await RdpCertVerifier.VerifyAsync(LinkEndpointResolver.IdentityHost(c), c.Port, DialOwner, nlaExpected,
                link.IsRelayed ? link.Host : null, link.IsRelayed ? link.Port : null,
                link.IsRelayed ? () => BraromexLinkErrors.NoCertificateReason(link.Tunnel) : null,
                useRenlaNia, ThisDialOver(c));

        // The user may have closed the connecting placeholder while verification was awaiting.
        if (ConnectingPlaceholderClosed(c))
        {
            DropPlacement(c.Id);
            return;
        }
        // A refusal with a code is described and shown unless an automatic attempt takes it.
        // Without a code, only a failed automatic attempt that does not need the user is reported;
        // any other refusal ends silently.
        if (!certResult.Allowed)
        {
            EndConnectingPlaceholderOfThisDial();
            DropPlacement(c.Id);
            if (certResult.RefusedCode is int refused)
            {
                var text = RdpCertVerifier.DescribeRefusal(c.Host, c.Port, refused);
                if (!AutomaticAttemptFailed(null, text))
                {
                    AppDialog.Show(text, LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (AutoReconnectGate.Ambient is { Succeeded: false, NeedsUserRaised: false })
            {
                AutomaticAttemptFailed(null, LocalizationService.T("The server's certificate was not accepted."));
            }
            return;
        }
        // An unreachable result ends the attempt only when no gateway is set. A relayed link is
        // invalidated before the failure is reported.
        if (certResult.Unreachable && string.IsNullOrWhiteSpace(c.Rdp.GatewayHost))
        {
            DropPlacement(c.Id);
            if (link.IsRelayed)
            {
                link.Invalidate();
            }
            if (!AutomaticAttemptFailed(null, certResult.ProbeError ?? LocalizationService.T("The host did not answer.")))
            {
                ShowCannotReach(LocalizationService.T("Cannot reach {0}:{1}.\n\n{2}",
                    c.Host, c.Port, certResult.ProbeError ?? LocalizationService.T("The host did not answer.")), link);
            }
            return;
        }

        //Fingerprint the gateway actually served.
        string? gatewayFingerprint = null;
        // The gateway's certificate is verified on its own, and its fingerprint is passed to
        // ConnectAsync below.
        if (behindGateway)
        {
            var gw = await RdpCertVerifier.VerifyGatewayAsync(c.Rdp.GatewayHost.Trim(), DialOwner, ThisDialOver(c));
            if (ConnectingPlaceholderClosed(c))
            {
                DropPlacement(c.Id);
                return;
            }
            if (!gw.Allowed)
            {
                DropPlacement(c.Id);
                if (AutoReconnectGate.Ambient is { Succeeded: false, NeedsUserRaised: false })
                {
                    AutomaticAttemptFailed(null, LocalizationService.T("The server's certificate was not accepted."));
                }
                return;
            }
            gatewayFingerprint = gw.FingerprintHex;
        }

        //The picker above is modal and pumps; a database switch during it would place this tab into the wrong one.
        if (_vm.Db?.DatabasePath != startedIn)
        {
            DropPlacement(c.Id);
            return;
        }

        FrameworkElement rdpControl;
        try
        {
            // The control is built only after every check has passed; if it cannot be created, the
            // attempt ends with an error.
            rdpControl = useRenlaNia ? new RenlaNiaControl() : new RdpControl();
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("The Windows Remote Desktop control is unavailable:\n{0}", ex.Message),
                LocalizationService.T("RDP"), MessageBoxButton.OK, MessageBoxImage.Error);
            DropPlacement(c.Id);
            return;
        }

        var state = CreateConnectionTab(c, rdpControl, null, false, terminalTools: true);
        var rdpSession = (IRemoteDisplaySession)rdpControl;
        state.RdpSession = rdpSession;
        // Only behind a gateway can the control ask about a refused certificate mid-session. The
        // cast holds because behindGateway requires useRenlaNia.
        if (behindGateway)
        {
            ((RenlaNiaControl)rdpControl).CertificateRefused = refused => RdpCertVerifier.AskAboutRefused(
                LinkEndpointResolver.IdentityHost(c), c.Port, refused, DialOwner, nlaExpected,
                //Stops asking once the window or the tab is gone.
                () => _windowClosed || !_tabs.Contains(state));
        }
        // The tab keeps the endpoint that Detach returns; the finally below still disposes
        // pendingLink.
        state.Link = pendingLink.Detach();

        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        if (TakePlacement(c.Id, out var taken))
        {
            taken(state.TabItem);
        }
        UpdatePanels();

        //A clean end closes the tab; any other is reported as a lost session.
        void onDisconnected(object? _, EventArgs __)
        {
            // Handling is posted to the Dispatcher, and the handler unsubscribes first so the
            // session's end is handled once.
            Dispatcher.InvokeAsync(() =>
            {
                rdpSession.Disconnected -= onDisconnected;
                if (rdpSession.LastDisconnectWasClean)
                {
                    if (_tabs.Contains(state))
                    {
                        CloseTab(state);
                    }
                }
                else
                {
                    // In this branch the clean flag passed to RdpLost is always false.
                    SessionLost(state, ConnectionLoss.RdpLost(
                            rdpSession.LastDisconnectWasClean, rdpSession.LastDisconnectRetryable),
                        rdpSession.LastDisconnectReason);
                }
            });
        }
        rdpSession.Disconnected += onDisconnected;

        void onEstablished(object? _, EventArgs __)
        {
            // Only the first Established marks the client connected and reports success; the tab
            // status itself is set after ConnectAsync returns.
            Dispatcher.InvokeAsync(() =>
            {
                rdpSession.Established -= onEstablished;
                if (_tabs.Contains(state))
                {
                    _vm.MarkConnected(c);
                    AutomaticAttemptSucceeded(state);
                }
            });
        }
        rdpSession.Established += onEstablished;

        try
        {
            //Trust was verified above; the expected fingerprints are handed to the session.
            await rdpSession.ConnectAsync(link.Host, link.Port, username, password,
                c.Rdp, certResult.ExpectedFingerprintHex,
                certResult.SecretsAllowed, certResult.UnverifiedApproved,
                gatewayFingerprint);
        }
        catch (RdpCertVerifier.CertificateRejectedException)
        {
            //The user refused the certificate; a failed automatic attempt keeps its tab.
            if (_tabs.Contains(state) && AutoReconnectGate.Ambient is not { Succeeded: false })
            {
                CloseTab(state);
            }
            return;
        }
        catch (Exception ex)
        {
            if (!_tabs.Contains(state))
            {
                return;
            }
            if (AutomaticAttemptFailed(state, ex.Message))
            {
                return;
            }
            // Auth level 0 is passed when an unverified certificate was approved. The last flag
            // marks a gateway connection with no expected fingerprint. Closing invalidates the
            // tab's link before the tab closes.
            CloseFailedTabThenSay(state,
                RdpFailureText.For(ex.Message,
                    certResult.UnverifiedApproved ? 0 : c.Rdp.AuthLevel,
                    behindGateway && certResult.ExpectedFingerprintHex == null), state.Link, MessageBoxImage.Error,
                s => { s.Link?.Invalidate(); CloseTab(s); });
            return;
        }

        // A tab closed while connecting gets no status change.
        if (!_tabs.Contains(state))
        {
            return;
        }
        SetTabStatus(state, TabStatus.Connected);
        }
        finally
        {
            // Runs on every exit once an endpoint was requested, including the early returns and
            // the failures above.
            pendingLink?.Dispose();
        }
    }

    /// <summary>
    /// Passes the kind, the open database's path (null when there is none), the client's identity
    /// and the user to EditorHandOver.SessionKey.
    /// </summary>
    private string EditorSessionKeyFor(string kind, Models.Client c, string user) =>
        Services.EditorHandOver.SessionKey(kind, _vm.Db?.DatabasePath, c.Id, c.Uid, c.Host, c.Port, user);
}
