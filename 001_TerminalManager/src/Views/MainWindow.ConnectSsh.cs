/*
 * Opens SSH connection tabs and acts on queued PAM gateway links for the main window.
 * ConnectSshAsync gets an endpoint from ResolveLinkAsync, builds a tab holding a terminal and an
 * SFTP panel, wires the shell session's events into that tab's state, and only then connects.
 * After each await it checks again that the window, the database and the tab are still the ones it
 * started with. OpenPendingPamLinkAsync handles one queued link at a time, asks the user to
 * confirm, passes it to ConnectPamAsync, and queues itself again while links remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Services.PamGateway;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns without connecting if the endpoint can't be resolved, the database changes, or a
        /// matching tab already exists or appears while awaiting; failures after the tab is created
        /// close it again.
        /// </summary>
        private async Task ConnectSshAsync(Client c, string manualUsername, string manualPassword, bool skipStartupCommand)
        {
            // The pending directory is removed first, so this attempt consumes it even if it
            // returns early.
            _pendingCwd.Remove(c.Id, out var pendingCwd);
            var databasePath = _vm.Db?.DatabasePath;
            var skipOpenCheck = SkipAlreadyOpenCheck(c);
            var existing = SkipAlreadyOpenCheck(c) ? null : _tabs.FirstOrDefault(t => t.Client?.Id == c.Id);
            if (existing != null)
            {
                ShowTab(existing);
                return;
            }

            // The using disposes the endpoint on each early return that happens before it is
            // stored on the tab state through Detach.
            using var link = await ResolveLinkAsync(c, null, false);
            if (link == null)
                return;
            // The open database may have been switched during the await, and then this connection
            // no longer belongs to it.
            if (_vm.Db?.DatabasePath != databasePath)
                return;
            if (TabOpenedMeanwhile(c, skipOpenCheck, t => t.Terminal != null))
                return;

            var terminal = new TerminalControl();
            // Example: manualUsername "root" with no password gives ("root", ""), and a manual
            // password alone gives (c.Username, password). If neither is given, the view model's
            // effective credentials are used.
            var (username, password) = manualUsername != null
                ? (manualUsername, manualPassword ?? "")
                : manualPassword != null
                    ? (c.Username, manualPassword)
                    : _vm.GetEffectiveCredentials(c);

            // Both BuildSshOptions calls receive these, so the SFTP panel and the shell share one
            // set of host-key decisions guarded by one lock.
            var hostKeyDecisions = new Dictionary<string, HostKeyDecision>();
            var hostKeyLock = new object();
            var sftp = new SftpPanel();
            sftp.EditorSessionKey = EditorSessionKeyFor("ssh-files", c, username);
            try
            {
                // Configuring fails before any tab exists, so there is nothing to close here.
                sftp.Configure(BuildSshOptions(c, username, password, hostKeyDecisions, hostKeyLock, link, null, null));
            }
            catch (Exception ex)
            {
                if (AutomaticAttemptFailed(null, ex.Message))
                    return;
                AppDialog.Show(LocalizationService.T("SSH connection failed:\n{0}", ex.Message),
                    LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var sftpAutoOpen = SettingsService.Load().SftpAutoOpen;
            // Registering the state in _tabs is what the later _tabs.Contains checks use to see
            // whether the user has closed the tab.
            var state = CreateConnectionTab(c, terminal, sftp, sftpAutoOpen, true, false);
            state.SftpPanel = sftp;
            state.Link = link.Detach();
            ConnectionTabsCtrl.Items.Add(state.TabItem);
            _tabs.Add(state);
            ConnectionTabsCtrl.SelectedItem = state.TabItem;
            UpdatePanels(false);

            try
            {
                await terminal.InitializeAsync();
            }
            catch (Exception ex)
            {
                // If the tab was closed during initialization, the failure is dropped without a
                // message.
                if (!_tabs.Contains(state))
                    return;
                if (AutomaticAttemptFailed(state, ex.Message))
                    return;
                CloseFailedTabThenSay(state, LocalizationService.T("Could not open the terminal:\n{0}", ex.Message), null, MessageBoxImage.Error, null);
                return;
            }

            terminal.FocusTerminal();
            await terminal.SetRightClickModeAsync(c.TerminalRightClickMode);

            var ssh = new SshTerminalService();
            state.SshSession = ssh;
            ssh.Disconnected += clean => OnShellSessionEnded(state, ssh, clean);
            if (SettingsService.Load().LogSessionOutput && (c.Protocol?.LogSession ?? false))
                state.SessionLog = new SessionLogService(c.Name);

            var cwdParser = new CwdOscParser();
            // The tap writes to the session only while ssh.IsConnected is true.
            var tap = new TerminalTap(() => ssh.IsConnected, ssh.SendInput, null);
            var shellIntegrationEcho = new ShellIntegrationEchoFilter();
            state.EchoFilter = shellIntegrationEcho;
            ssh.TmuxLineTyped += () => tap.TmuxCommandTyped();
            ssh.TmuxLineTyped += () => ExpectTmuxMarkEcho(shellIntegrationEcho);
            ssh.StartupLineTyped += tap.StartupCommandTyped;

            // The nonce comes from this session, so the detector matches only the marks this
            // session's tmux command emits.
            var tmuxMarks = new TmuxMarkDetector { Nonce = ssh.TmuxNonce };
            // A missing tmux is announced in yellow and leaving tmux in dim text. Other states get
            // no replacement text.
            tmuxMarks.Replacement = st => st switch
            {
                TmuxState.Missing => "\u001b[33m" + LocalizationService.T("[tmux is not installed on this server — plain shell]") + "\u001b[0m\r\n",
                TmuxState.Ended => "\u001b[2m" + LocalizationService.T("[Left tmux — a detached session keeps running on the server]") + "\u001b[0m\r\n",
                _ => null,
            };
            tmuxMarks.StateChanged += st =>
            {
                if (st is TmuxState.Ended or TmuxState.Missing) tap.TmuxLeft();
                OnShellTmuxStateChanged(state, st);
            };
            state.Tap = tap;
            state.AiTerminal = tap;

            ssh.DataReceived += data =>
                OnShellDataReceived(state, ssh, shellIntegrationEcho, tmuxMarks, tap, terminal, cwdParser, sftp, data);
            // The handlers are kept on the state as well as subscribed, so the tab holds
            // references to them.
            state.InputHandler = input => SendShellTabInput(state, input);
            state.ResizeHandler = (columns, lines) => ResizeShellTab(state, columns, lines);
            terminal.InputReceived += state.InputHandler;
            terminal.ResizeReceived += state.ResizeHandler;

            var (loginUser, loginPassword) = manualUsername != null
                ? (manualUsername, manualPassword ?? "")
                : manualPassword != null
                    ? (c.Username, manualPassword)
                    : _vm.GetEffectiveCredentials(c);

            // These checks run after the tab exists, so CloseFailedTabThenSay removes the tab and
            // then shows the warning.
            if (string.IsNullOrWhiteSpace(c.Host))
            {
                CloseFailedTabThenSay(state, LocalizationService.T("Host is not set for this connection."), null, MessageBoxImage.Warning, null);
                return;
            }
            if (string.IsNullOrWhiteSpace(loginUser))
            {
                CloseFailedTabThenSay(state, LocalizationService.T("Username is not set for this connection.\nEdit the connection and add a username or assign a credential."), null, MessageBoxImage.Warning, null);
                return;
            }

            // Yielding at Loaded priority lets the new tab finish layout before the terminal
            // measures its columns and rows.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            var (cols, rows) = await terminal.FitAndGetSizeAsync();

            try
            {
                var opt = BuildSshOptions(c, loginUser, loginPassword, hostKeyDecisions, hostKeyLock, state.Link,
                    () => _tabs.Contains(state), StartupCommandForLogin(c, skipStartupCommand));
                // Connect runs on the thread pool so it doesn't block the UI thread.
                await Task.Run(() => ssh.Connect(opt, cols, rows));
            }
            catch (Exception ex)
            {
                // A cancelled sign-in is first offered to AutomaticAttemptStopped. After that a
                // closed tab ends quietly, the automatic handler may take the failure, a
                // cancellation closes the tab with no message, and anything else is shown as an
                // error.
                if (SignInCancelled(ex) && _tabs.Contains(state) && AutomaticAttemptStopped(state, ex.Message))
                    return;
                if (!_tabs.Contains(state))
                    return;
                if (AutomaticAttemptFailed(state, ex.Message))
                    return;
                if (SignInCancelled(ex))
                {
                    CloseFailedTab(state);
                    return;
                }
                CloseFailedTabThenSay(state, LocalizationService.T("SSH connection failed:\n{0}", ex.Message), state.Link, MessageBoxImage.Error, null);
                return;
            }

            // The user may have closed the tab while the connection was being made.
            if (!_tabs.Contains(state))
                return;
            SetTabStatus(state, TabStatus.Connected);

            // The handler covers later checks, and the IsChecked test covers a button that is
            // already checked.
            if (state.FilesButton != null)
                state.FilesButton.Checked += (_, _) => EnsureShellIntegration(state, true, false);
            if (state.FilesButton?.IsChecked == true)
                EnsureShellIntegration(state, true, false);

            if (state.AiButton != null)
                state.AiButton.Checked += (_, _) =>
                {
                    EnsureAiAgent(state);
                    EnsureShellIntegration(state, false, true);
                };
            if (state.AiButton?.IsChecked == true)
            {
                EnsureAiAgent(state);
                EnsureShellIntegration(state, false, true);
            }

            // A directory containing any control character is never typed into the shell.
            if (pendingCwd != null && !pendingCwd.Any(char.IsControl))
            {
                var dupTap = state.Tap;
                if (dupTap != null)
                {
                    // A tmux duplicate attaches to the source tab's session, which already sits in
                    // that directory.
                    if (ssh.UsesTmux)
                    {
                        AppLog.Write("ssh", "Duplicate with cwd: no cd, the duplicate shares the source tab's tmux session");
                    }
                    else
                    {
                        // Single-quote escaping for POSIX shells: /tmp/it's becomes
                        // '/tmp/it'\''s'.
                        var quoted = "'" + pendingCwd.Replace("'", "'\\''") + "'";
                        _ = Task.Run(() => TypeDuplicateCwdAsync(dupTap, ssh, quoted));
                    }
                }
            }

            _vm.MarkConnected(c);
            AutomaticAttemptSucceeded(state);
            // The detection setting is passed as a lambda, so it is read when the probe runs. The
            // flag is true for PAM accounts or command-control tabs.
            _ = _vm.RecordServerOsAsync(c, () => SettingsService.Load().DetectServerOs,
                state.PamAccountId.HasValue || state.CommandControl, ssh.ProbeServerOsAsync);
            if (_broadcastInput)
                UpdateBroadcastBanner();
        }

        /// <summary>
        /// Handles at most one link from PamLinkInbox per run, and only while a gateway session is
        /// open and no other link is being handled.
        /// </summary>
        private async Task OpenPendingPamLinkAsync()
        {
            if (_windowClosed || _pamLinkOpening)
                return;
            var db = _vm.Db;
            if (db == null || !db.IsPamGateway)
                return;
            var session = db.PamSession;
            if (session == null || session.IsEnded)
                return;
            // When Defer accepts the callback, this run stops, and the callback starts the method
            // again later.
            if (CredentialWrites.Defer("pam-link", () => _ = OpenPendingPamLinkAsync()))
                return;
            var link = PamLinkInbox.Take();
            if (link == null)
                return;

            _pamLinkOpening = true;
            try
            {
                // A link that names a different gateway is refused, and the user is shown which
                // gateway it points to.
                if (!link.Names(session.Address))
                {
                    AppDialog.Show(PamOpenLink.OtherGateway(link, session.Address.PinKey),
                        LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The catalog refresh is awaited, so the window and the session are checked again
                // after it.
                await RefreshPamCatalogAsync(true);
                if (_windowClosed)
                    return;
                var current = _vm.Db?.PamSession;
                if (current == null || current.IsEnded)
                    return;

                // Server, row and account are looked up in turn, and if any of them is missing one
                // informational dialog covers all three cases.
                var client = _vm.Clients.FirstOrDefault(x => x.PamServerId == link.ServerId);
                var row = client == null ? null : _vm.Db.PamRowFor(client);
                var account = row != null ? row.Accounts.FirstOrDefault(a => a.Id == link.AccountId) : null;
                BringToFront();
                if (client == null || row == null || account == null)
                {
                    AppDialog.Show(LocalizationService.T("The server or the account of this link is not in your list on this gateway."),
                        LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The dialog's default button is No, so the connection starts only after an
                // explicit Yes.
                if (AppDialog.Show(LocalizationService.T("Connect to {0} as {1} through {2}?", row.Name, account.Name, session.Address.ToString()),
                        LocalizationService.T("PAM Gateway"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                if (_windowClosed)
                    return;

                // Recording the account lets a later reconnect reuse the same PAM account for this
                // client.
                _pamAccountForReconnect[client.Id] = link.AccountId;
                _vm.SelectedClient = client;
                await ConnectPamAsync(client);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged.
                AppLog.Write("pam", "link: " + ex.GetType().Name);
            }
            finally
            {
                _pamLinkOpening = false;
                // Queuing the method again drains the inbox one link per run.
                if (PamLinkInbox.HasPending && !_windowClosed)
                    _ = Dispatcher.InvokeAsync(() => OpenPendingPamLinkAsync());
            }
        }

        /// <summary>
        /// Returns null whenever the caller should stop. This covers a window or connecting
        /// placeholder closed during resolution, and a failure that has already been reported or
        /// taken over.
        /// </summary>
        private async Task<LinkEndpoint> ResolveLinkAsync(Client c, SecondPane pane = null, bool insideModal = false)
        {
            // Without an agent there is no tunnel, and the client's own host and port are used.
            if (LinkEndpointResolver.AgentOf(c) == null)
                return new LinkEndpoint(c.Host, c.Port, null);

            try
            {
                var endpoint = await LinkResolver.ResolveAsync(c, CancellationToken.None);
                // The endpoint is disposed here because no caller will receive it.
                if (_windowClosed || (pane == null && ConnectingPlaceholderClosed(c)))
                {
                    endpoint?.Dispose();
                    return null;
                }
                return endpoint;
            }
            catch (Exception ex)
            {
                if (_windowClosed || (pane == null && ConnectingPlaceholderClosed(c)))
                    return null;

                var message = BraromexLinkErrors.Describe(ex);
                // A BraromexLinkException gives its Failure value; other exceptions give their
                // cleaned message.
                var reason = (ex as BraromexLinkException)?.Failure.ToString() ?? BraromexLinkText.Clean(ex.Message);
                AppLog.Write("bursulink", $"connection {c.Id}: no tunnel ({ex.GetType().Name}: {reason})");
                // A second pane reports through PaneAttemptFailed and a main tab through
                // AutomaticAttemptFailed. If either one takes the error, no dialog is shown.
                if (pane != null ? PaneAttemptFailed(pane, message) : AutomaticAttemptFailed(null, message))
                    return null;
                if (pane == null)
                    EndConnectingPlaceholderOfThisDial();
                // Two-factor errors offer a new sign-in, and all other errors show a warning.
                if (BraromexLinkErrors.IsTwoFactor(ex))
                    OfferSignInAgain(message, insideModal);
                else
                    AppDialog.Show(message, LocalizationService.T("BURSUlink"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }
    }
}
