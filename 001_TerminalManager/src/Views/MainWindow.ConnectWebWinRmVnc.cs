/*
 * Opens connection tabs for web pages, WinRM terminals and VNC displays, and also reads a MAC
 * address over SSH and wakes a sleeping ARD machine before connecting. Each Connect method runs in
 * the same order: show an existing tab for the client unless the in-place check skips it, require
 * a host, resolve a link endpoint, then recheck that the database and the tab set did not change
 * during the awaits. Only after that does it create the tab state, add it to the tab control and
 * _tabs, and start the control's own connection. A failure goes first to AutomaticAttemptFailed,
 * so a running automatic reconnect can take it; otherwise CloseFailedTabThenSay closes the tab and
 * reports. state.Link holds what Detach returns before the finally disposes the pending link.
 */
using System.Net.Security;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Services.WinRm;
using TerminalManager.Services.WinRm.Psrp;

namespace TerminalManager.Views;

public partial class MainWindow
{
    /// <summary>
    /// Opens a web tab for the client, or shows the one already open. A relay link is resolved only
    /// when AgentOf names an agent; otherwise link stays null and the page is loaded directly from
    /// c.Host.
    /// </summary>
    private async Task ConnectWebAsync(Client c)
    {
        // When SkipAlreadyOpenCheck is true, no existing tab is looked up. Tabs marked
        // AutoReplacing never count as existing, so a tab being replaced by a reconnect does not
        // block its replacement.
        var openedInPlace = SkipAlreadyOpenCheck(c);
        var existing = openedInPlace ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
        if (existing != null) { ShowTab(existing); return; }
        if (string.IsNullOrWhiteSpace(c.Host))
        {
            // The placement kept for this client is dropped on every early return, so a later tab
            // does not pick it up.
            DropPlacement(c.Id);
            AppDialog.Show(LocalizationService.T("URL is not set for this connection."), LocalizationService.T("Connection Error"), icon: MessageBoxImage.Warning); return;
        }

        // Through BURSUlink when the host sits where this machine cannot reach, directly otherwise.
        // Done before the tab exists: the tab's contents start working the moment it is added and
        // keep trying until someone decides otherwise, so there has to be nothing to decide yet.
        LinkEndpoint? link = null;
        if (LinkEndpointResolver.AgentOf(c) is not null)
        {
            // Captured before the await so a database switch made while the link dialog was open
            // can be detected afterwards.
            var startedIn = _vm.Db?.DatabasePath;
            link = await ResolveLinkAsync(c);
            if (link is null)
            {
                DropPlacement(c.Id);
                return;
            }
            // Waiting on the dialog is where the user takes their time; that is where two
            // connections to the same address stop being one decision.
            if (_vm.Db?.DatabasePath != startedIn || TabOpenedMeanwhile(c, openedInPlace))
            {
                // No tab exists yet to own the link, so it is disposed here on the abandon path.
                link.Dispose();
                DropPlacement(c.Id);
                return;
            }
        }

        var (webUser, webPass) = _vm.GetEffectiveCredentials(c);
        // The tab takes the link along for its whole life.
        var tab = NewWebTab(c, c.Host, c.Protocol.Web.IgnoreCertErrors, webUser, webPass, link);
        var state = CreateConnectionTab(c, tab, null);
        // The popup handler reads state.Link when a popup opens, not when it is wired, so popups
        // use whatever link the tab holds at that time.
        state.Link = link;
        tab.NewWindowRequested += (url, openerTrusted) => OpenWebPopupTabAsync(c, url, openerTrusted, state.Link);
        tab.TabsRefused += WebTabsRefused;
        WireWebTab(state, tab);
        // A page that finishes loading after its tab was closed no longer marks the client
        // connected.
        tab.PageLoaded += () => { if (_tabs.Contains(state)) _vm.MarkConnected(c); };
        state.WebTab = tab;
        // Connected is set before initialization because the page itself, through PageLoaded, is
        // what marks the client as connected.
        SetTabStatus(state, TabStatus.Connected);
        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        // TakePlacement hands back an action that positions the tab item, so it runs only after
        // the item is in the tab control.
        if (TakePlacement(c.Id, out var placeWeb)) placeWeb(state.TabItem);
        UpdatePanels();

        try { await tab.InitializeAsync(); }
        catch (Exception ex)
        {
            // The user may have closed the tab while initialization was awaited; then nothing is
            // reported.
            if (!_tabs.Contains(state)) return;
            if (AutomaticAttemptFailed(state, ex.Message)) return;
            CloseFailedTabThenSay(state,
                LocalizationService.T("Could not open the web page:\n{0}", ex.Message),
                close: s => CloseTab(s));
        }
    }

    /// <summary>
    /// A manual username or password, when given, overrides the saved credentials as worked out
    /// below.
    /// </summary>
    private async Task ConnectWinRmAsync(Client c, string? manualUsername = null, string? manualPassword = null)
    {
        var startedIn = _vm.Db?.DatabasePath;
        var openedInPlace = SkipAlreadyOpenCheck(c);
        var existing = SkipAlreadyOpenCheck(c) ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
        if (existing != null) { ShowTab(existing); return; }
        if (string.IsNullOrWhiteSpace(c.Host))
        {
            AppDialog.Show(LocalizationService.T("Host is not set for this connection."), LocalizationService.T("Connection Error"), icon: MessageBoxImage.Warning); return;
        }

        var settings = SettingsService.Load();
        var wo = c.Protocol?.WinRm ?? new WinRmOptions();
        // The port falls back to the WinRM defaults: Port 0 with UseTls true gives 5986, Port 0
        // with UseTls false gives 5985. UsesTls then decides TLS from the flag and the final port
        // together.
        var port = c.Port > 0 ? c.Port : (wo.UseTls ? 5986 : 5985);
        var useTls = WinRmOptions.UsesTls(wo.UseTls, port);
        // Precedence: a manual username comes with the manual password, or an empty one if none
        // was given. A manual password alone pairs with c.Username. With neither, the effective
        // credentials of the client are used.
        var (username, password) = manualUsername is not null
            ? (manualUsername, manualPassword ?? "")
            : manualPassword is not null ? (c.Username, manualPassword) : _vm.GetEffectiveCredentials(c);
        if (string.IsNullOrWhiteSpace(username))
        {
            AppDialog.Show(LocalizationService.T("This connection has no username."), LocalizationService.T("Connection Error"), icon: MessageBoxImage.Warning);
            return;
        }

        // WinRM goes over HTTP(S): through BURSUlink when the host sits where this machine cannot reach,
        // straight to it otherwise.
        var pendingLink = await ResolveLinkAsync(c);
        try
        {
        // Null means no usable link came out of resolving. This and each later return passes
        // through the finally, which disposes the pending link.
        if (pendingLink is null) return;
        if (TabOpenedMeanwhile(c, openedInPlace)) return;
        // Trust is settled before any tab exists. It uses the identity host, so certificate checks
        // and prompts name the real machine even when traffic goes through a relay.
        var (trustProceed, validation) = await DecideWinRmTrustAsync(LinkEndpointResolver.IdentityHost(c), port, useTls, wo.IgnoreCertErrors, ThisDialOver(c), pendingLink);
        if (ConnectingPlaceholderClosed(c)) return;
        if (!trustProceed) return;
        // The database may have changed while the trust dialog waited; a tab opened now would
        // belong to the wrong one.
        if (_vm.Db?.DatabasePath != startedIn) return;

        var terminal = new TerminalControl();
        var state = CreateConnectionTab(c, terminal);
        // The tab keeps what Detach returns, and the finally then disposes pendingLink.
        state.Link = pendingLink.Detach();
        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();

        // If the terminal cannot start, the tab is closed before any session is created.
        try { await terminal.InitializeAsync(); }
        catch (Exception ex)
        {
            if (!_tabs.Contains(state)) return;
            if (AutomaticAttemptFailed(state, ex.Message)) return;
            CloseFailedTabThenSay(state,
                LocalizationService.T("Could not open the terminal:\n{0}", ex.Message));
            return;
        }
        terminal.FocusTerminal();
        await terminal.SetRightClickModeAsync(c.TerminalRightClickMode);

        // The connection's own shell wins; an empty one falls back to the application default, and
        // the shell picks both the session type and the line editor mode.
        var shell     = string.IsNullOrWhiteSpace(wo.Shell) ? settings.WinRmDefaultShell : wo.Shell;
        var usesPsrp  = WinRmProtocolChoice.UsesPowerShellRemoting(shell);
        // Both session types sit behind IWinRmTerminalSession, so the handlers below do not depend
        // on which one was chosen.
        IWinRmTerminalSession rmSession = usesPsrp ? new PsrpSession() : new WinRmSession();
        state.WinRmSession = rmSession;

        // Line editing for the classic shell, which has none of its own; PowerShell remoting brings its own.
        var lineEditor = new WinRmLineEditor(shell, !usesPsrp);
        // The command endpoint the assistant reads from and runs through, kept with the tab.
        var aiTerminal = new WinRmCommandTerminal(rmSession, shell) { Editor = lineEditor };
        // Echo is claimed and written on the UI thread; ClaimEcho returns only the part not yet
        // shown, and an empty result writes nothing.
        aiTerminal.EchoRequested += line =>
            Dispatcher.InvokeAsync(() =>
            {
                terminal.FocusTerminal();
                // What was typed, as it was typed: a keystroke that already arrived is not kept twice.
                var shown = aiTerminal.ClaimEcho(line);
                if (shown.Length > 0) _ = terminal.WriteDataAsync(shown);
            });
        state.AiTerminal = aiTerminal;
        // Output passes the line editor, which takes out the server's echo of lines typed here.
        rmSession.DataReceived  += text =>
        { OnWinRmOutput(state, lineEditor, aiTerminal, terminal, text); Dispatcher.InvokeAsync(terminal.FocusTerminal); };
        
        // Echo-Unterdrückung ein/aus je nach Shell-Modus (PSRP-Methoden auf der konkreten Klasse).
        if (rmSession is PsrpSession psrpForEcho)
        {
            // A secret prompt switches the line editor to passphrase mode, so typed input is not
            // echoed; an ordinary answer prompt switches it back. While a question waits, the
            // answer line is edited here.
            psrpForEcho.SecretExpected += prompt =>
            {
                // A secret prompt turns on both passphrase mode and answer editing.
                ExpectWinRmSecret(lineEditor, true);
                ExpectWinRmAnswer(lineEditor, true);
                Dispatcher.InvokeAsync(terminal.FocusTerminal);
            };
            psrpForEcho.AnswerExpected += prompt =>
            {
                ExpectWinRmSecret(lineEditor, false);
                // After an ordinary answer, answer editing stays on only while the session is
                // still waiting for a continuation line.
                ExpectWinRmAnswer(lineEditor, psrpForEcho.AwaitingContinuation);
                Dispatcher.InvokeAsync(terminal.FocusTerminal);
            };
        }

        // Passphrase mode is always ended first, so a lost session does not leave the terminal
        // hiding input. The flag is true when the remote side went away (IWinRmTerminalSession);
        // a shell ended by `exit` is clean and starts no countdown, as in the split pane.
        rmSession.Disconnected  += lost => Dispatcher.InvokeAsync(() =>
        { ExpectWinRmSecret(lineEditor, false); ExpectWinRmAnswer(lineEditor, false);
          // Loss is handled only while the tab is still listed, so closing the tab yourself
          // produces no session-lost handling.
          if (_tabs.Contains(state))
              SessionLost(state, ConnectionLoss.WinRmLost(!lost), null); });

        // Input is dropped once the tab is gone or the session is not connected.
        state.WinRmInput = text =>
        {
            if (_tabs.Contains(state) && rmSession.IsConnected) rmSession.SendInput(text);
        };
        // Typed keys go through the line editor, which echoes and sends whole lines for the classic shell.
        state.InputHandler  = data => SendWinRmTabInput(state, lineEditor, aiTerminal, terminal, data);
        // Resize requests are forwarded on the same two conditions as input.
        state.ResizeHandler = (col, row) =>
        { if (_tabs.Contains(state) && rmSession.IsConnected)
              rmSession.Resize(col, row); };
        // Handlers are attached before ConnectAsync, so keys and size changes made during the
        // connect reach the guarded handlers instead of being lost.
        terminal.InputReceived  += state.InputHandler;
        terminal.ResizeReceived += state.ResizeHandler;

        // state.Link is passed on, so a relayed link replaces the host and port the session dials.
        var opts = BuildWinRmOptions(c, wo, port, useTls, shell, username, password, validation, settings, state.Link);
        try { await rmSession.ConnectAsync(opts); }
        catch (Exception ex)
        {
            if (!_tabs.Contains(state)) return;
            if (AutomaticAttemptFailed(state, ex.Message)) return;
            // The link is handed along with the failure so the report can take it into account.
            CloseFailedTabThenSay(state, LocalizationService.T("WinRM connection failed:\n{0}", ex.Message),
                link: state.Link);
            return;
        }
        // The user may have closed the tab while ConnectAsync ran; then it is not marked
        // connected.
        if (!_tabs.Contains(state)) return;
        SetTabStatus(state, TabStatus.Connected);
        // A panel opened before the session existed (pinned open) gets its assistant now.
        if (state.AiButton?.IsChecked == true) EnsureAiAgent(state);
        await terminal.FitAsync();
        _vm.MarkConnected(c);
        // Reported only after the session is up and the client marked, which ends any automatic
        // attempt as a success.
        AutomaticAttemptSucceeded(state);
        }
        finally
        {
            pendingLink?.Dispose();
        }
    }

    // Plain HTTP needs the user's consent; over TLS the certificate is checked (and, if new, confirmed)
    // before anything is sent, and the approved fingerprint is pinned for the session.
    private async Task<(bool Proceed, RemoteCertificateValidationCallback? Validation)> DecideWinRmTrustAsync(
        string host, int port, bool useTls, bool ignoreCertErrors, Func<bool> dialOver, LinkEndpoint? link = null)
    {
        // Without TLS there is no certificate, so the only question is the user's consent to plain
        // HTTP, and no validation callback is returned.
        if (!useTls)
            return (WinRmCertVerifier.ConfirmPlainHttp(host, port, DialOwner, dialOver), null);

        // When relayed, the probe goes to the relay's host and port while host stays the identity
        // used for the certificate and for prompts.
        var relayed = link?.IsRelayed ?? false;
        Func<string>? noCertificateReason = relayed ? () => BraromexLinkErrors.NoCertificateReason(link!.Tunnel) : null;
        var result = await WinRmCertVerifier.VerifyAsync(host, port, DialOwner, ignoreCertErrors,
            relayed ? link!.Host : null,
            relayed ? link!.Port : null,
            noCertificateReason,
            dialOver);
        // If the attempt was abandoned while the check ran, nothing proceeds, even if the
        // certificate was accepted.
        if (dialOver()) return (false, null);

        if (!result.Allowed)
        {
            // An unreachable host during an automatic attempt is handed to AutomaticAttemptFailed
            // with no tab state; when it takes it, no dialog follows.
            if (result.Unreachable
                && AutomaticAttemptFailed(null, result.ProbeError ?? LocalizationService.T("The host did not answer.")))
                return (false, null);

            // A rejected certificate during an automatic attempt that has not succeeded and has
            // not yet asked for the user is reported as a failed attempt instead of a dialog.
            var attempt = AutoReconnectGate.Ambient;
            if (attempt != null && !attempt.Succeeded && !attempt.NeedsUserRaised
                && AutomaticAttemptFailed(null, LocalizationService.T("The server's certificate was not accepted.")))
                return (false, null);
            // With any automatic attempt in progress, no dialog is shown at all.
            if (AutoReconnectGate.Ambient != null) return (false, null);

            if ((link?.IsRelayed ?? false) && result.Unreachable)
            {
                // The relayed link is invalidated before the cannot-reach message, which names the
                // host from the identity when one can be read from it.
                link!.Invalidate();
                ShowCannotReach(LocalizationService.T("Cannot reach {0}:{1}.\n\n{2}",
                    LinkEndpointResolver.HostOfIdentity(host) ?? host, port,
                    result.ProbeError ?? LocalizationService.T("The host did not answer.")), link);
                return (false, null);
            }

            AppDialog.Show(LocalizationService.T("The server's certificate was not accepted."), LocalizationService.T("Connection Error"), icon: MessageBoxImage.Warning);
            return (false, null);
        }

        // The approved fingerprint becomes the validation callback used by the session.
        return (true, WinRmCertVerifier.Pin(result.ApprovedFingerprint, ignoreCertErrors));
    }

    // The connection's own settings win; zero or empty falls back to the application-wide defaults.
    private static WinRmConnectOptions BuildWinRmOptions(Client c, WinRmOptions wo, int port, bool useTls, string shell,
        string username, string? password, RemoteCertificateValidationCallback? validation, AppSettings settings,
        LinkEndpoint? link = null)
    {
        // A relayed link replaces host and port. Numeric settings fall back when zero or less:
        // Codepage 0 takes settings.WinRmCodepage, while NoProfile is on if either side sets it.
        return new WinRmConnectOptions
        {
            Host = link?.IsRelayed == true ? link.Host : c.Host,
            Port = link?.IsRelayed == true ? link.Port : port,
            Username = username,
            Password = password ?? "",
            UseTls = useTls,
            Shell = shell,
            NoProfile = wo.NoProfile || settings.WinRmNoProfile,
            Codepage = wo.Codepage > 0 ? wo.Codepage : settings.WinRmCodepage,
            OperationTimeoutSeconds = wo.OperationTimeoutSeconds > 0 ? wo.OperationTimeoutSeconds : settings.WinRmOperationTimeoutSeconds,
            MaxEnvelopeSizeKb = wo.MaxEnvelopeSizeKb > 0 ? wo.MaxEnvelopeSizeKb : settings.WinRmMaxEnvelopeSizeKb,
            WorkingDirectory = string.IsNullOrWhiteSpace(wo.WorkingDirectory) ? null : wo.WorkingDirectory,
            CertificateValidation = validation,
        };
    }

    /// <summary>
    /// Follows the WinRM order without a trust step; the VNC control is handed the identity host
    /// and, when relayed, the relay address.
    /// </summary>
    private async Task ConnectVncAsync(Client c, string? manualPassword)
    {
        var startedIn = _vm.Db?.DatabasePath;
        var openedInPlace = SkipAlreadyOpenCheck(c);
        var existing = SkipAlreadyOpenCheck(c) ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
        if (existing != null) { ShowTab(existing); return; }
        if (string.IsNullOrWhiteSpace(c.Host))
        {
            AppDialog.Show(LocalizationService.T("Host is not set for this connection."), LocalizationService.T("Connection Error"), icon: MessageBoxImage.Warning); return;
        }

        var (_, savedPassword) = _vm.GetEffectiveCredentials(c);
        // An empty manual password also falls back to the saved one, because IsNullOrEmpty is
        // used, not a null check.
        var password = !string.IsNullOrEmpty(manualPassword) ? manualPassword : savedPassword;

        var pendingLink = await ResolveLinkAsync(c);
        try
        {
            if (pendingLink is null) return;
            if (_vm.Db?.DatabasePath != startedIn) return;
            if (TabOpenedMeanwhile(c, openedInPlace)) return;

            var vnc = new VncControl();
            var state = CreateConnectionTab(c, vnc, null);
            state.VncTab = vnc;
            state.Link = pendingLink.Detach();
            var link = state.Link;
            // Only "connecting" and "connected" map to their own status; any other string,
            // including an unknown one, shows Disconnected.
            vnc.StatusChanged += s => Dispatcher.InvokeAsync(() => SetTabStatus(state, s switch
            {
                "connecting" => TabStatus.Connecting,
                "connected"  => TabStatus.Connected,
                _            => TabStatus.Disconnected,
            }));
            // The tab shows Disconnected at once; after 400 ms the loss is reported only if the
            // tab still exists, so a tab closed in that time is left alone.
            vnc.Closed += reason => Dispatcher.InvokeAsync(async () =>
            {
                if (!_tabs.Contains(state)) return;
                SetTabStatus(state, TabStatus.Disconnected);
                await Task.Delay(400);
                if (_tabs.Contains(state))
                    SessionLost(state, ConnectionLoss.DisplayLost(), reason);
            });
            ConnectionTabsCtrl.Items.Add(state.TabItem);
            _tabs.Add(state);
            ConnectionTabsCtrl.SelectedItem = state.TabItem;
            UpdatePanels();

            try
            {
                // c.Port is passed as stored, with no default applied here.
                await vnc.ConnectAsync(LinkEndpointResolver.IdentityHost(c), c.Port, password, c.Protocol.Vnc,
                    link.IsRelayed ? link.Host : null,
                    link.IsRelayed ? link.Port : null,
                    null);
                // A tab closed during the connect is not marked connected.
                if (!_tabs.Contains(state)) return;
                _vm.MarkConnected(c);
                AutomaticAttemptSucceeded(state);
            }
            catch (Exception ex)
            {
                if (!_tabs.Contains(state)) return;
                if (AutomaticAttemptFailed(state, ex.Message)) return;
                CloseFailedTabThenSay(state, LocalizationService.T("Could not connect (VNC):\n{0}", ex.Message), link,
                    close: s =>
                    {
                        // The link is invalidated before the tab is closed, and closing is skipped
                        // if the tab is already gone.
                        link.Invalidate();
                        if (_tabs.Contains(s)) CloseTab(s);
                    });
            }
        }
        finally
        {
            pendingLink?.Dispose();
        }
    }

    // Reads the MAC address by logging in to the machine over SSH. Every refusal has already been
    // explained to the user when MacReadExplainedException is thrown.
    private async Task<string> ReadMacOverSshAsync(Client draft, CancellationToken ct)
    {
        // Every refusal below is shown to the user first and then thrown as
        // MacReadExplainedException.
        ct.ThrowIfCancellationRequested();
        if (_vm.CredentialAccessBlocked(draft))
        {
            AppDialog.Show(LocalizationService.T("This connection uses a saved credential you don't have access to.\n\nAsk an administrator to grant you Read access to the required credential folder."),
                LocalizationService.T("Credential access denied"), icon: MessageBoxImage.Warning);
            throw new MacReadExplainedException();
        }

        // An unsaved draft copied from a saved connection is checked against the connection it was
        // copied from.
        var savedId = draft.Id != 0 ? draft.Id : draft.CopiedFromId;
        var stored = StoredCounterpart(_vm.VisibleClients, draft);
        // A draft tied to a saved connection that is no longer visible cannot be checked against
        // its recorded routing, so the read stops when a routing pin applies.
        if (stored == null && savedId != 0 && RoutingPinApplies(draft))
        {
            AppDialog.Show(draft.Id == 0
                    ? LocalizationService.T("The saved connection behind this window is no longer available to you, so where it points cannot be checked against what was recorded for it. Save this as a connection of its own first, then read the MAC address.")
                    : LocalizationService.T("The connection this window was opened from is no longer available to you — it was deleted, or moved where you cannot see it — so where it points cannot be checked against what was recorded for it. Close this window and open the connection again."),
                LocalizationService.T("Get MAC"), icon: MessageBoxImage.Warning);
            throw new MacReadExplainedException();
        }
        if (LinkEndpointResolver.AgentNotSaved(draft, stored))
        {
            AppDialog.Show(LocalizationService.T("Save this connection first. The MAC address is read through the BURSUlink agent of the saved connection, and the agent chosen here is not saved yet."),
                LocalizationService.T("Get MAC"), icon: MessageBoxImage.Information);
            throw new MacReadExplainedException();
        }
        // The stored connection is confirmed with false, unlike the chain entries below.
        if (stored != null && !ConfirmRouting(stored, false))
            throw new MacReadExplainedException();

        var chain = ConnectionRoutingPins.RoutingChain(draft, id => _vm.VisibleClients.FirstOrDefault(x => x.Id == id));
        // Starts at index 1, so the first chain entry is not confirmed here; each later entry is
        // confirmed with true, and any refusal stops the read.
        for (var i = 1; i < chain.Count; i++)
        {
            if (!ConfirmRouting(chain[i], true))
                throw new MacReadExplainedException();
        }

        var (effectiveUser, effectivePassword) = _vm.GetEffectiveCredentials(draft);
        // The draft's own username and password win over the effective credentials; an empty draft
        // password falls back too.
        var username = !string.IsNullOrWhiteSpace(draft.Username) ? draft.Username : effectiveUser;
        var password = !string.IsNullOrEmpty(draft.Password) ? draft.Password : effectivePassword;
        if (string.IsNullOrWhiteSpace(username))
        {
            AppDialog.Show(LocalizationService.T("Enter the username first — the MAC address is read by logging in to the machine."),
                LocalizationService.T("Get MAC"), icon: MessageBoxImage.Information);
            throw new MacReadExplainedException();
        }

        var link = await ResolveLinkAsync(draft, null, true);
        try
        {
            // A null link ends the read as already explained, and the finally still runs.
            if (link is null)
                throw new MacReadExplainedException();

            var options = BuildSshOptions(draft, username ?? "", password ?? "", null, null, link, null, null);
            // Key login without an agent and with neither key text nor key path cannot log in, so
            // the read stops before dialing.
            if (options.UseKeyAuth && !options.UseAgent
                && string.IsNullOrWhiteSpace(options.PrivateKey) && string.IsNullOrWhiteSpace(options.PrivateKeyPath))
            {
                AppDialog.Show(LocalizationService.T("Save this connection first. The MAC address is read by logging in to the machine, and that login uses the key stored with the connection — a key typed here is not stored until you save."),
                    LocalizationService.T("Get MAC"), icon: MessageBoxImage.Information);
                throw new MacReadExplainedException();
            }

            var declined = false;
            // WatchForDecline sets declined when the user refuses a prompt during the login.
            options = WatchForDecline(options, () => declined = true);
            try
            {
                return await SshMacReader.ReadAsync(options, ct);
            }
            catch (SshAuthCancelledException)
            {
                throw new MacReadExplainedException();
            }
            catch (Exception ex) when (declined && ex is not OperationCanceledException)
            {
                throw new MacReadExplainedException();
            }
        }
        finally
        {
            link?.Dispose();
        }
    }

    // Null when there is nothing to wake (no address, no MAC, or the machine already answers);
    // otherwise whether it answered after being woken.
    private async Task<bool?> WakeArdIfAsleepAsync(Client c, ConnectionTabState state, ArdControl ard)
    {
        var mac = c.Protocol?.MacAddress;
        // Nothing is woken without a host or with a MAC that does not parse.
        if (string.IsNullOrWhiteSpace(c.Host) || WakeOnLanService.ParseMac(mac) == null) return null;

        // Port 0 or less falls back to 5900.
        var port = c.Port <= 0 ? 5900 : c.Port;
        SetTabStatus(state, TabStatus.Connecting);
        // A machine that answers within 2 seconds is not woken.
        if (await WakeBeforeConnect.IsReachableAsync(c.Host, port, TimeSpan.FromSeconds(2), ard.Lifetime)) return null;

        ard.ShowStage(LocalizationService.T("Waking the Mac and waiting for it to answer…"));
        // Waits up to WaitSeconds, logging each line under "ard", and stops when the control's
        // lifetime ends.
        return await WakeBeforeConnect.WakeAndWaitAsync(c.Host, port, mac, TimeSpan.FromSeconds(WakeBeforeConnect.WaitSeconds),
            line => AppLog.Write("ard", line), ard.Lifetime, true);
    }

    /// <summary>
    /// Scheme, browser host and port must all match, case-insensitively for scheme and host; an
    /// address that does not parse is never the same origin. http and https on the same host are
    /// different origins.
    /// </summary>
    private static bool SameOrigin(string connectionHost, string popupUrl)
    {
        var connection = ParseWebAddress(connectionHost);
        var popup = ParseWebAddress(popupUrl);
        if (connection is null || popup is null) return false;
        return string.Equals(connection.Scheme, popup.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(WebTabRules.BrowserHost(connection), WebTabRules.BrowserHost(popup), StringComparison.OrdinalIgnoreCase)
            && connection.Port == popup.Port;
    }

    // Said at most once a minute, however often a page keeps trying.
    private void WebTabsRefused()
    {
        // Example: refused at 10:00:00 shows the dialog; another refusal at 10:00:40 is silent;
        // one at 10:01:05 shows it again and restarts the minute.
        if (DateTime.UtcNow - _webTabsRefusedAt < TimeSpan.FromMinutes(1)) return;
        _webTabsRefusedAt = DateTime.UtcNow;
        AppDialog.Show(LocalizationService.T("A web page tried to open too many tabs; some were not opened."),
            LocalizationService.T("Web browser"), icon: MessageBoxImage.Information);
    }
}
