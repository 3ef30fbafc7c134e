using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Models;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Services.BraromexLink;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        #region AI panel

        /// <summary>Deletes the selected saved chat for good, after the user confirms; it
        /// cannot be recovered.</summary>
        private void DeleteAiChat(ConnectionTabState state)
        {
            // Nothing is deleted while the agent is busy, so a running reply never loses the chat
            // it writes into.
            if (state.AiChats == null || state.AiAgent?.IsBusy == true) return;
            var chat = state.AiChats.Chats.FirstOrDefault(c => c.Id == state.AiChatId);
            if (chat == null) return;
            if (AppDialog.Show(
                LocalizationService.T("Delete chat \"{0}\" permanently?", chat.DisplayTitle),
                LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;

            AiChatStore.DeleteChat(state.AiChats, chat);
            // Open something after it rather than an empty panel; a fresh chat only when every
            // saved chat is gone.
            var next = state.AiChats.Chats.Where(c => !c.IsArchived)
                       .OrderByDescending(c => c.UpdatedUtc).FirstOrDefault();
            // Archived chats are skipped, so when only archived ones are left a new chat is
            // created and added, and the panel never points at an archived or missing chat.
            if (next == null) { next = AiChatStore.NewChat(null); state.AiChats.Chats.Add(next); }
            // The tab and the saved collection must name the same active chat before saving, or
            // the next load would reopen the deleted one.
            state.AiChatId = state.AiChats.ActiveChatId = next.Id;
            AiChatStore.SaveCollection(
                state.AiChatAccountKey, state.AiChatConnectionUid, state.AiChats);
            // The agent is rebuilt last, after the collection is saved, so it starts on the chat
            // that is now active; the old agent's transcript is not saved into that chat.
            RebuildAiAgent(state, saveCurrent: false);
        }

        /// <summary>Turns provider-hosted conversation storage on or off.
        /// Undone on screen when the setting will not be saved - the control shows the setting.</summary>
        private void SetProviderChatStorage(ConnectionTabState state, bool enabled)
        {
            if (SettingsService.Load().AiStoreOpenAiResponses == enabled) return;
            // Only a real change is written; the toggle firing with the value already stored does
            // nothing, so no rebuild and no settings write happens.
            StoreProviderChatStorage(state, enabled);
        }

        private void StoreProviderChatStorage(ConnectionTabState state, bool enabled)
        {
            // When the write fails, the callback puts the control back to the old value, and the
            // idle panels are not rebuilt, so they stay on the stored setting.
            if (!SettingsWrite.TryUpdate(
                    s => s.AiStoreOpenAiResponses = enabled, "Settings",
                    () => state.AiPanel?.ShowProviderStore(!enabled))) return;
            // Every idle panel, not just the one toggled, so none keeps using the old setting.
            RebuildAllIdleAiAgents();
        }

        /// <summary>The pinning setting's key for a connection: its UID when it has
        /// one, else the numeric id.</summary>
        private static string AiPanelConnectionKey(Client client) =>
            string.IsNullOrWhiteSpace(client.Uid) ? "id:" + client.Id : client.Uid;

        /// <summary>A width the user dragged to earlier, kept within bounds, or the default.</summary>
        private static double LoadAiPanelWidth(string key)
        {
            // A stored width outside 280 to 1200 is clamped rather than dropped; a saved 1500
            // opens at 1200 and a saved 100 at 280.
            return SettingsService.Load().AiPanelWidths.TryGetValue(key, out var width)
                ? Math.Clamp(width, 280d, 1200d) : DefaultAiPanelWidth;
        }

        /// <summary>Remembers how wide to open this connection's assistant panel next time,
        /// across restarts, per connection.</summary>
        private static void PersistAiPanelWidth(string key, double width)
        {
            // Widths under 280, which can come from collapsing the column, are not saved, so they
            // never replace a usable width; NaN and infinity are ignored too.
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(width) || width < 280d) return;
            SettingsWriteFailures.TryUpdateQuiet(s =>
                s.AiPanelWidths[key] = Math.Clamp(width, 280d, 1200d),
                "the AI panel's width");
        }

        /// <summary>Pins or unpins the panel for this connection alone; a saved width stays.</summary>
        private static void SetAiPanelPinned(ConnectionTabState state, bool pinned)
        {
            var key = AiPanelConnectionKey(state.Client);
            SettingsWrite.TryUpdate(s =>
            {
                // The set is keyed the same way as the width map, so a connection without a UID is
                // pinned under "id:" plus its number, for example "id:42".
                if (pinned) s.AiPinnedConnectionUids.Add(key);
                else s.AiPinnedConnectionUids.Remove(key);
            }, "Settings", () => state.AiPanel?.ShowPinned(!pinned));
        }

        /// <summary>Forget the saved width for this connection so it reopens at the default.</summary>
        private static void ResetAiPanelWidth(ConnectionTabState state)
        {
            var key = AiPanelConnectionKey(state.Client);
            // The open column is left alone when the setting could not be removed, so what is
            // shown still matches what is stored.
            if (!SettingsWrite.TryUpdate(s => s.AiPanelWidths.Remove(key), "Settings")) return;
            // Only an open panel is resized; a closed one picks up the default the next time it
            // opens.
            if (state.AiColumn != null && state.AiButton?.IsChecked == true)
            {
                // The minimum is set back to 280 before the width, so the default width fits
                // within the column's bounds.
                state.AiColumn.MinWidth = 280d;
                state.AiColumn.Width = new GridLength(DefaultAiPanelWidth);
            }
        }

        /// <summary>Makes another key in the pool the active one and rebuilds the assistant on
        /// it, keeping the transcript.</summary>
        private void SwitchAiKey(ConnectionTabState state, int keyId)
        {
            // With nobody signed in, user id 0 is passed on.
            var userId = AuthService.CurrentUser?.Id ?? 0;
            try { _vm.Db.SetActiveAiKey(userId, keyId); }
            catch (Exception ex) { AppDialog.Show(ex.Message, LocalizationService.T("AI assistant"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            RebuildAiAgent(state, saveCurrent: true);
        }

        #endregion

        #region SSH

        /// <summary>
        /// Before stored credentials are read, makes sure the master-password vault is unlocked:
        /// a remembered key is tried first, and the password is asked for only when the vault is
        /// enabled for this database. A cancelled or failed prompt leaves the vault locked.
        /// </summary>
        private void EnsureVaultUnlockedInteractive(ConnectionTabState state)
        {
            try
            {
                // The remembered key is tried before the enabled check, so a vault that can be
                // unlocked silently never shows a prompt.
                if (VaultService.IsUnlocked || VaultPersonLock.TryUnlockWithRememberedKey()) return;
                if (!VaultService.IsEnabledFor(_vm.Db)) return;
                new MasterPasswordPromptDialog(_vm.Db) { Owner = WindowOf(state) }.ShowDialog();
            }
            catch
            {
            }
        }

        /// <summary>Asks on the UI thread whether to trust a host key. Null when nobody is left
        /// to ask or the answer came after the dial was over.</summary>
        private HostKeyDecision? AskHostKey(HostKeyPromptInfo info,
            Func<bool> dialOver, SessionWindow dialWindow)
        {
            // Invoke blocks the calling SSH thread until the question is answered, which the
            // shared gate relies on to keep one prompt on screen at a time.
            return Dispatcher.Invoke<HostKeyDecision?>(() =>
            {
                // Null here becomes a rejection for this channel only; it is never cached.
                if (DialQuestion.NobodyToAsk(this, dialOver) || LeavingAfterModals) return null;
                var dlg = new HostKeyPromptDialog(info)
                    { Owner = SessionQuestionOwner(dialWindow) };
                dlg.ShowDialog();
                // An answer given after the dial ended is thrown away, so it never reaches a
                // session that no longer exists.
                return DialQuestion.AnsweredTooLate(this, dialOver) ? null : dlg.Decision;
            });
        }

        private SshConnectOptions BuildSshOptions(Client c, string username, string password,
            Dictionary<string, HostKeyDecision>? hostKeyDecisions = null, object? hostKeyLock = null,
            LinkEndpoint? link = null, Func<bool>? dialOver = null, string? startupCommand = null)
        {
            // Checked before anything else is built, so a missing username never reaches the jump
            // chain or the host-key prompts.
            if (string.IsNullOrWhiteSpace(username))
                throw new InvalidOperationException(LocalizationService.T("Username is not set for this connection.\nEdit the connection and add a username or assign a credential."));

            var settings = SettingsService.Load();

            // The host-key decisions and the gate guarding them come from the caller when it
            // shares them, so one answer covers every channel of the dial.
            var decisions = hostKeyDecisions ?? new Dictionary<string, HostKeyDecision>();
            var gate = hostKeyLock ?? new object();
            // The window this dial belongs to, so questions are shown over it.
            var dialWindow = DialWindow.Value;
            // A new visited set for each dial; the recursion adds each hop's id to it to catch
            // loops.
            var chain = BuildJumpChain(c, settings, decisions, gate, new HashSet<int>(), dialOver);

            // The key may come from the connection's linked credential as well as from a file.
            var usableKey = EffectiveSshKey.For(c, _vm.EffectiveCredentialFor(c));

            var options = new SshConnectOptions
            {
                Host = c.Host, Port = c.Port <= 0 ? 22 : c.Port,
                Username = username, Password = password,
                UseKeyAuth = c.UsesKeyAuth || usableKey.FromStore,
                UseAgent = c.UsesAgent,
                PrivateKeyPath = c.SshPrivateKeyPath,
                PrivateKey = usableKey.PrivateKey,
                PrivateKeyPassphrase = usableKey.Passphrase,
                JumpHost = chain,
                Forwards = c.Protocol?.SshForwards ?? new(),
                Tmux = c.Protocol?.SshTmux ?? false,
                TmuxSession = c.Protocol?.SshTmuxSession,
                StartupCommand = startupCommand,
                ConnectTimeoutSeconds = c.SshConnectTimeoutSeconds ?? settings.SshConnectTimeoutSeconds,
                KeepAliveSeconds = c.SshKeepAliveSeconds ?? settings.SshKeepAliveSeconds,
                TerminalType = settings.SshTerminalType,
                HostKeyPolicy = settings.SshHostKeyPolicy,
                VerifyHostKey = info =>
                {
                    // Shared with every other channel of this dial, so one answer given for a host
                    // applies to them too rather than prompting again per channel, and no two
                    // prompts ever overlap on screen.
                    var key = $"{info.Host}:{info.Port}|{info.FingerprintSha256}";
                    // The prompt is shown while the lock is held; other channels wait here, then
                    // find the cached answer rather than asking again.
                    lock (gate)
                    {
                        if (decisions.TryGetValue(key, out var cached)) return cached;
                        var askedOf = AskHostKey(info, dialOver, dialWindow);
                        // An abandoned question refuses the key for this channel only and is not
                        // cached, so the next dial to the host asks again.
                        if (askedOf is not { } decision) return HostKeyDecision.Reject;
                        decisions[key] = decision;
                        return decision;
                    }
                },
                // Keyboard-interactive questions share the same gate; the destination needs no
                // hop label.
                AnswerAuthPrompts = (challenge, dismiss)
                    => AskSshAuth(challenge, dismiss, gate, null, dialOver, dialWindow)
            };

            // Routed through the link's agent when the connection has one.
            return link is null ? options : LinkEndpointResolver.Route(options, link);
        }

        /// <summary>
        /// Builds the jump-host chain for a given connection by walking
        /// <see cref="Client.SshJumpHostId"/> through <see cref="MainViewModel.VisibleClients"/>.
        /// Returns null when this connection does not go through a jump host. The jump host
        /// machine is itself a regular SSH connection, so it gets its own credentials, port
        /// and (recursively) its own jump host.
        ///
        /// This never falls back to dialling the destination directly when the configured jump
        /// host cannot actually be used: a configured jump host that is gone, not an SSH
        /// connection, or would loop back on itself is a hard error, so a session someone set
        /// up to hop through a bastion can never silently become a direct connection.
        /// </summary>
        private SshConnectOptions? BuildJumpChain(Client c, AppSettings s,
            Dictionary<string, HostKeyDecision> decisions, object gate, HashSet<int> visited,
            Func<bool>? dialOver = null)
        {
            var jumpId = c.SshJumpHostId;
            // Both null and 0 mean there is no jump host.
            if (jumpId is null or 0) return null;

            // A chain that reaches itself is refused rather than walked forever.
            if (jumpId == c.Id)
                throw new InvalidOperationException(
                    LocalizationService.T("This connection is configured to go through itself as a jump host. Refusing to connect."));
            // The id is added after the self-check, and the lookup below uses the jump id, so
            // A→B→A fails when the walk returns to A.
            if (!visited.Add(c.Id))
                throw new InvalidOperationException(
                    LocalizationService.T("The jump host chain for this connection loops back on itself. Refusing to connect."));

            // Only connections visible to this user count, so a hidden jump host is treated as
            // missing instead of being dialled.
            var jumpClient = _vm.VisibleClients.FirstOrDefault(x => x.Id == jumpId);
            if (jumpClient is null)
                throw new InvalidOperationException(
                    LocalizationService.T("This connection is configured to go through a jump host that is not available (it may have been deleted, or you may not have access to it). Refusing to connect directly."));
            if (!string.Equals(jumpClient.Type, "ssh", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    LocalizationService.T("The jump host \"{0}\" is not an SSH connection, so it cannot carry this session. Refusing to connect directly.", jumpClient.Name));

            // A jump host is always dialled directly, so one reached through an agent is refused.
            if (LinkEndpointResolver.AgentOf(jumpClient) is not null)
                throw new InvalidOperationException(LocalizationService.T(
                    "The jump host \"{0}\" goes through a BURSUlink agent, and a jump host is dialled directly. Refusing to connect through it.", ClientDialog.JumpHostLabel(jumpClient)));

            // The jump host's route is pinned on first use; once pinned, a changed route is
            // refused until it is confirmed by connecting to the jump host directly.
            if (RoutingPinApplies(jumpClient))
            {
                var pinKey = ConnectionRoutingPins.PinKey(jumpClient);
                var current = ConnectionRoutingPins.Of(jumpClient);
                var pinned = ConnectionRoutingPins.Get(pinKey);
                // On first use the current route is saved and accepted; from then on any
                // difference makes the dial fail.
                if (pinned == null) ConnectionRoutingPins.Pin(pinKey, current);
                else if (ConnectionRoutingPins.Compare(pinned, current) != default)
                    throw new InvalidOperationException(LocalizationService.T(
                        "The jump host \"{0}\" is routed differently than the last time it was used — its address, its linked credential or its own jump host changed. Refusing to connect through it.\n\nTo continue, connect to \"{0}\" directly from the connection list: you will be shown exactly what changed and can confirm it there. This connection will work again afterwards.", jumpClient.Name));
            }
            var (username, password) = _vm.GetEffectiveCredentials(jumpClient);
            var dialWindow = DialWindow.Value;
            var jumpUsableKey = EffectiveSshKey.For(jumpClient, _vm.EffectiveCredentialFor(jumpClient));
            var link = new SshConnectOptions
            {
                Host = jumpClient.Host, Port = jumpClient.Port <= 0 ? 22 : jumpClient.Port,
                Username = username, Password = password,
                UseKeyAuth = jumpClient.UsesKeyAuth || jumpUsableKey.FromStore,
                UseAgent = jumpClient.UsesAgent,
                PrivateKeyPath = jumpClient.SshPrivateKeyPath,
                PrivateKey = jumpUsableKey.PrivateKey,
                PrivateKeyPassphrase = jumpUsableKey.Passphrase,
                JumpHost = BuildJumpChain(jumpClient, s, decisions, gate, visited, dialOver),
                ConnectTimeoutSeconds = jumpClient.SshConnectTimeoutSeconds ?? s.SshConnectTimeoutSeconds,
                KeepAliveSeconds = jumpClient.SshKeepAliveSeconds ?? s.SshKeepAliveSeconds,
                TerminalType = s.SshTerminalType,
                HostKeyPolicy = s.SshHostKeyPolicy,
                VerifyHostKey = info =>
                {
                    // Same shared gate and decision map as the top-level connection above, so
                    // the same prompt for the same host is only ever asked once per connect
                    // attempt no matter how many different channels reach that host.
                    var key = $"{info.Host}:{info.Port}|{info.FingerprintSha256}";
                    lock (gate)
                    {
                        if (decisions.TryGetValue(key, out var cached)) return cached;
                        var askedOf = AskHostKey(info, dialOver, dialWindow);
                        if (askedOf is not { } decision) return HostKeyDecision.Reject;
                        decisions[key] = decision;
                        return decision;
                    }
                },
                // As on the destination, but the question names the jump host.
                AnswerAuthPrompts = (challenge, dismiss)
                    => AskSshAuth(challenge, dismiss, gate,
                        ClientDialog.JumpHostLabel(jumpClient), dialOver, dialWindow)
            };

            return link;
        }

        #endregion

        #region Telnet and serial

        /// <summary>
        /// Opens a Telnet session in a new tab, with the given credentials or else the
        /// connection's own. An already open tab for the connection is shown instead.
        /// </summary>
        private async Task ConnectTelnetAsync(Client c, string? manualUsername = null, string? manualPassword = null)
        {
            // When the tab is opened in place, the already-open check is skipped.
            var openedInPlace = SkipAlreadyOpenCheck(c);
            // What the connection is read from at dial start, to notice a database switch.
            var startedIn = _vm.Db?.DatabasePath;
            // An existing tab for this connection is shown rather than dialled a second time.
            var existing = openedInPlace
                ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
            if (existing != null) { ShowTab(existing); return; }
            if (string.IsNullOrWhiteSpace(c.Host))
            {
                AppDialog.Show(LocalizationService.T("Host is not set for this connection."), LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A null result ends the dial before a tab is made; the finally block further down
            // disposes the link on every later return.
            var pendingLink = await ResolveLinkAsync(c);
            try
            {
            if (pendingLink is null) return;
            // The database was switched while the link resolved; this dial belonged to the other one.
            if (_vm.Db?.DatabasePath != startedIn) return;
            // Another dial opened this connection while the link resolved.
            if (TabOpenedMeanwhile(c, openedInPlace)) return;
            var terminal = new TerminalControl();
            var tab = CreateConnectionTab(c, terminal, null, false);
            // The tab takes the link over; disposing pendingLink below must not close it.
            tab.Link = pendingLink.Detach();
            var link = tab.Link;
            ConnectionTabsCtrl.Items.Add(tab.TabItem);
            _tabs.Add(tab);
            ConnectionTabsCtrl.SelectedItem = tab.TabItem;
            UpdatePanels();

            try
            {
                await terminal.InitializeAsync();
            }
            catch (Exception ex)
            {
                // The tab may have been closed while this awaited; a closed tab is neither
                // reported nor closed a second time.
                if (!_tabs.Contains(tab)) return;
                // An automatic attempt that fails is handled by its own retry logic instead of a
                // dialog.
                if (AutomaticAttemptFailed(tab, ex.Message)) return;
                CloseFailedTabThenSay(tab, LocalizationService.T("Could not open the terminal:\n{0}", ex.Message), null);
                return;
            }

            // Typing goes to the terminal straight away.
            terminal.FocusTerminal();

            // How a right-click behaves here, from what the user chose when the connection was
            // made — see Client.TerminalRightClickMode.
            await terminal.SetRightClickModeAsync(c.TerminalRightClickMode);

            var telnet = new TerminalManager.Services.TelnetTerminalService();
            tab.TelnetSession = telnet;

            telnet.DataReceived += data => _ = Dispatcher.InvokeAsync(async () =>
            {
                await terminal.WriteDataAsync(data);
            });

            telnet.Disconnected += clean => _ = Dispatcher.InvokeAsync(async () =>
            {
                SetTabStatus(tab, TabStatus.Disconnected);
                // The Disconnected status stays on screen briefly before loss handling runs.
                await Task.Delay(400);
                SessionLost(tab, ConnectionLoss.TelnetLost(clean));
            });

            tab.InputHandler    = data => SendTerminalInput(data, () => tab.TelnetSession?.SendInput(data));
            tab.ResizeHandler   = (cols, rows) => tab.TelnetSession?.Resize(cols, rows);
            terminal.InputReceived  += tab.InputHandler;
            terminal.ResizeReceived += tab.ResizeHandler;

            // A manual username takes a missing password as empty; a password given alone pairs
            // with the connection's stored username; otherwise the effective credentials are used.
            var (username, password) = manualUsername != null
                ? (manualUsername, manualPassword ?? "")
                : manualPassword != null
                    ? (c.Username, manualPassword)
                    : _vm.GetEffectiveCredentials(c);

            try
            {
                // The address comes from the resolved link, not straight from the connection, so a
                // routed dial reaches the link's endpoint.
                await Task.Run(() => telnet.Connect(link!.Host, link.Port, username, password));
            }
            catch (Exception ex)
            {
                if (!_tabs.Contains(tab)) return;
                if (AutomaticAttemptFailed(tab, ex.Message)) return;
                CloseFailedTabThenSay(tab, LocalizationService.T("Telnet connection failed:\n{0}", ex.Message), link);
                return;
            }

            // The tab may have closed while connecting; a closed tab is not marked connected.
            if (!_tabs.Contains(tab)) return;
            SetTabStatus(tab, TabStatus.Connected);
            // Fitted to the pane once connected.
            await terminal.FitAsync();
            _vm.MarkConnected(c);
            AutomaticAttemptSucceeded(tab);
            }
            finally { pendingLink?.Dispose(); }
        }

        /// <summary>
        /// Opens a serial-port session in a new tab. The port is the connection's host, and its
        /// line settings come from the connection's protocol settings.
        /// </summary>
        private async Task ConnectSerialAsync(Client c)
        {
            var existing = SkipAlreadyOpenCheck(c) ? null
                : _tabs.FirstOrDefault(t => t.Client.Id == c.Id && !t.AutoReplacing);
            if (existing != null) { ShowTab(existing); return; }
            if (string.IsNullOrWhiteSpace(c.Host))
            {
                AppDialog.Show(LocalizationService.T("Serial port is not set for this connection."), LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var terminal = new TerminalControl();
            var tab = CreateConnectionTab(c, terminal, null, false);
            ConnectionTabsCtrl.Items.Add(tab.TabItem);
            _tabs.Add(tab);
            ConnectionTabsCtrl.SelectedItem = tab.TabItem;
            UpdatePanels();

            try
            {
                await terminal.InitializeAsync();
            }
            catch (Exception ex)
            {
                if (!_tabs.Contains(tab)) return;
                if (AutomaticAttemptFailed(tab, ex.Message)) return;
                CloseFailedTabThenSay(tab, LocalizationService.T("Could not open the terminal:\n{0}", ex.Message), null);
                return;
            }

            terminal.FocusTerminal();
            await terminal.SetRightClickModeAsync(c.TerminalRightClickMode);

            var serial = new TerminalManager.Services.SerialTerminalService();
            tab.SerialSession = serial;

            serial.DataReceived += data => _ = Dispatcher.InvokeAsync(async () =>
            {
                await terminal.WriteDataAsync(data);
            });

            serial.Disconnected += () => _ = Dispatcher.InvokeAsync(async () =>
            {
                SetTabStatus(tab, TabStatus.Disconnected);
                await Task.Delay(400);
                SessionLost(tab, ConnectionLoss.SerialLost());
            });

            tab.InputHandler    = data => SendTerminalInput(data, () => tab.SerialSession?.SendInput(data));
            tab.ResizeHandler   = (cols, rows) => tab.SerialSession?.Resize(cols, rows);
            terminal.InputReceived  += tab.InputHandler;
            terminal.ResizeReceived += tab.ResizeHandler;

            try
            {
                // The serial port name is kept in Host; c.Port is passed through as well.
                await Task.Run(() => serial.Connect(c.Host, c.Port, c.Protocol.Serial));
            }
            catch (Exception ex)
            {
                if (!_tabs.Contains(tab)) return;
                if (AutomaticAttemptFailed(tab, ex.Message)) return;
                CloseFailedTabThenSay(tab, LocalizationService.T("Serial connection failed:\n{0}", ex.Message), null);
                return;
            }

            if (!_tabs.Contains(tab)) return;
            SetTabStatus(tab, TabStatus.Connected);
            await terminal.FitAsync();
            _vm.MarkConnected(c);
            AutomaticAttemptSucceeded(tab);
        }

        #endregion
    }
}
