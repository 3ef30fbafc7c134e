/*
 * Builds the command palette's entry list from the typed query, and connects a PAM gateway
 * catalogue entry. PaletteEntries gathers quick-connect guesses, ranked saved connections,
 * matching open tabs and actions; each entry's Run closure first leaves any detail page and then
 * starts a connect or shows a tab. ConnectPamAsync wraps ConnectPamCoreAsync, which resolves the
 * catalogue row and connect rule, settles on an account, then routes to a database window, the
 * RDP, VNC or web connectors, a files tab, or a new SSH terminal tab driven by OpenPamTabAsync.
 * Failures are first offered to AutomaticAttemptFailed or AutomaticAttemptStopped, so an automatic
 * reconnect can absorb them before any dialog appears. The _tabs list is the shared record of open
 * tabs, rechecked after every await because a tab can close meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Tasks;
using TerminalManager.ViewModels;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using TerminalManager.Converters;
using TerminalManager.Controls;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    // ── 命令调色板 (Ctrl+K) ──────────────────────────────────
    private IReadOnlyList<CommandPaletteWindow.Entry> PaletteEntries(string query)
    {
        // The trimmed query is reused for matching, for group names and as the quick-connect text;
        // an empty result switches the palette to its "Recent" mode below.
        string q = query.Trim();
        var list = new List<CommandPaletteWindow.Entry>();
        // True only when Db is non-null and reports a PAM gateway; a null Db counts as not PAM. In
        // PAM mode quick connect, file mode, editing and the create actions are left out.
        bool pam = _vm.Db?.IsPamGateway == true;
        // 快速连接: 输入看起来像主机名/IP的内容(username@host:port)
        var quick = new List<CommandPaletteWindow.Entry>();
        // Quick connect is offered only outside PAM and only for address-like text; ParseTarget
        // can still return null, and then no quick rows are added.
        if (!pam && CommandPalette.LooksLikeAddress(q))
        {
            var target = CommandPalette.ParseTarget(q);
            if (target != null)
            {
                // A scheme typed in the text yields a single row; otherwise there is one row per
                // protocol in QuickProtocols, each showing the port PortFor gives that protocol.
                string[] protos = target.Scheme != null
                    ? new[] { target.Scheme } : CommandPalette.QuickProtocols;
                foreach (string proto in protos)
                {
                    quick.Add(new CommandPaletteWindow.Entry
                    {
                        Group = LocalizationService.T("Quick Connect"),
                        Title = (target.User.Length > 0 ? target.User + "@" : "")
                                + target.Host + ":" + target.PortFor(proto),
                        Detail = ProtocolDisplayNameConverter.Display(proto) + " · "
                                 + LocalizationService.T("not saved"),
                        Glyph = ProtocolGlyph(proto),
                        GlyphBrush = FamilyBrush(proto),
                        Run = () =>
                        {
                            // Run passes the original query text, not the parsed target, so
                            // QuickConnect receives the same string the user typed.
                            LeaveDetailPage();
                            QuickConnect(q, proto);
                        }
                    });
                }
            }
        }

        // 连接(连接视图的已加载集合,已排序/筛选/计数)
        var visibleClients = pam ? _vm.CountedClients
            : _vm.CountedClients.Where(c => c.Type != "pam-db");
        // With nothing typed, only recent connections are candidates, so the palette opens on a
        // short recent list.
        if (q.Length == 0)
            visibleClients = visibleClients.Where(MainViewModel.IsRecent);
        // At most 6 rows for the recent list and 8 when searching.
        var ranked = CommandPalette.Rank(visibleClients, q, q.Length == 0 ? 6 : 8);
        var clientItems = new List<CommandPaletteWindow.Entry>();
        foreach (var client in ranked)
        {
            var row = client; // 闭包捕获
            clientItems.Add(new CommandPaletteWindow.Entry
            {
                Group = q.Length == 0 ? LocalizationService.T("Recent")
                                      : LocalizationService.T("Connections"),
                Title = row.Name,
                Detail = row.HostDisplay + row.DisplayPort,
                Glyph = ProtocolGlyph(row.GlyphType),
                GlyphFilled = TerminalManager.Converters.ProtocolDisplayNameConverter
                                             .GlyphIsFilled(row.GlyphType),
                GlyphBrush = FamilyBrush(row.GlyphType),
                MarkProtocol = row.GlyphType,
                MarkOs = row.Os,
                // 不认识的系统仍然给出一个图标,所以单独告诉调色板那是占位图标。
                MarkOsUnreadable = row.OsUnreadable,
                MarkIcon = row.Icon,
                MarkIconUnreadable = row.IconUnreadable,
                MarkIconColor = row.IconColor,
                Open = _vm.OpenDotOf(row),
                Label = _vm.LabelColorOf(row),
                Closed = PamClosedWay.IsClosed(row),
                Tip = PamClosedWay.TipOf(row),
                Run = () =>
                {
                    LeaveDetailPage();
                    // false asks for the normal session; RunFiles below passes true for the file
                    // view and is only set for SSH rows outside PAM.
                    HandleConnect(row, false);
                },
                RunFiles = (row.Type == "ssh" && !pam)
                    ? () => { LeaveDetailPage(); HandleConnect(row, true); }
                    : null,
                Edit = pam ? null : _vm.CanEditRow(row)
                    ? () => { _vm.SelectedClient = row; Edit_Click(this, new RoutedEventArgs()); }
                    : null
            });
        }

        // 输入文本时已保存的连接可能优先于快速连接;空查询时快速连接在前
        bool savedFirst = CommandPalette.SavedFirst(q, ranked.Select(c => c.Name));
        // SavedFirst decides, from the query and the ranked names, whether saved matches or
        // quick-connect rows lead the list; the later groups (tabs, actions) always follow.
        list.AddRange(savedFirst ? clientItems.Concat(quick) : quick.Concat(clientItems));

        // 当前打开的标签页
        foreach (var tab in _tabs)
        {
            var state = tab; // 闭包捕获
            // Falls back to the client name when the tab has no title text block.
            var title = state.TitleText?.Text ?? state.Client.Name;
            // A negative score means the tab matches neither its title nor its host, so it is
            // skipped.
            if (CommandPalette.Score(q, title, state.Client.HostDisplay) < 0)
                continue;
            list.Add(new CommandPaletteWindow.Entry
            {
                Group = LocalizationService.T("Open tabs"),
                Title = title,
                Detail = state.Client.HostDisplay,
                Glyph = ProtocolGlyph(state.Client.GlyphType),
                GlyphFilled = TerminalManager.Converters.ProtocolDisplayNameConverter
                                             .GlyphIsFilled(state.Client.GlyphType),
                GlyphBrush = FamilyBrush(state.Client.GlyphType),
                MarkProtocol = state.Client.GlyphType,
                MarkOs = state.Client.Os,
                // 不认识的系统仍然给出一个图标,所以单独告诉调色板那是占位图标。
                MarkOsUnreadable = state.Client.OsUnreadable,
                MarkIcon = state.Client.Icon,
                MarkIconUnreadable = state.Client.IconUnreadable,
                MarkIconColor = state.Client.IconColor,
                // 开放点按标签页的状态条算
                Open = DotOf(state.BarStatus, state.Client),
                Label = _vm.LabelColorOf(state.Client),
                Run = () =>
                {
                    // The palette may run this after the tab has closed, so a tab no longer in
                    // _tabs is ignored.
                    if (!_tabs.Contains(state)) return;
                    if (!state.IsDetached) LeaveDetailPage();
                    ShowTab(state); // 放到前面 + 聚焦
                }
            });
        }

        // 操作
        foreach (var action in PaletteActions(pam))
        {
            // Actions are matched on their title alone and kept when the score is non-negative.
            if (CommandPalette.Score(q, action.Title) >= 0)
                list.Add(action);
        }
        return list;
    }

    /// 把正在显示的详情/凭证编辑页收起来 —— 调色板会取代内容区,
    /// 那个页面的工具条没有对应的上下文。等价于点一次「返回」。
    private void LeaveDetailPage()
    {
        // Only acts when one of the two pages is showing; otherwise the content area is left as
        // is.
        if (DetailPanel.Visibility == Visibility.Visible ||
            CredentialDetailPanel.Visibility == Visibility.Visible)
            BackToSessions_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// An iterator: nothing here runs until the caller enumerates it, so edit rights and vault
    /// state are read at enumeration time.
    /// </summary>
    private IEnumerable<CommandPaletteWindow.Entry> PaletteActions(bool pam)
    {
        string g = LocalizationService.T("Actions");
        var glyphBrush = PaletteResource<Brush>("Brush.TextMuted");
        // With no signed-in user the create actions are offered.
        bool canEdit = AuthService.CurrentUser?.EffectiveCanEdit ?? true;

        // PAM 目录里没有可建的条目 —— 连接和文件夹都不能新建。
        if (!pam)
        {
            if (canEdit)
            {
                yield return new()
                {
                    Group = g, Title = LocalizationService.T("New connection"), Shortcut = "Ctrl+T",
                    Glyph = IconGeometry("plus"), GlyphBrush = glyphBrush,
                    Run = () => AddClient(null)
                };
                // New folder checks EnsureCanEditConnection again when run, not just when listed.
                yield return new()
                {
                    Group = g, Title = LocalizationService.T("New folder"),
                    Glyph = IconGeometry("folder-plus"), GlyphBrush = glyphBrush,
                    Run = () => { if (EnsureCanEditConnection(null)) CreateFolder(null); }
                };
            }
        }

        // Home and Settings are yielded in every mode, including PAM.
        yield return new()
        {
            Group = g, Title = LocalizationService.T("Home"),
            Glyph = IconGeometry("home"), GlyphBrush = glyphBrush,
            Run = () => HomeNav_Click(this, new RoutedEventArgs())
        };

        yield return new()
        {
            Group = g, Title = LocalizationService.T("Settings"),
            Glyph = IconGeometry("gear"), GlyphBrush = glyphBrush,
            Run = () => OpenSettings()
        };

        // 密码库当前开着才给这一条(没加密或没解锁时 Ctrl+L 本来就是空操作)
        if (TerminalManager.Services.VaultService.IsEnabledFor(_vm.Db)
            && TerminalManager.Services.VaultService.IsUnlocked)
        {
            // Offered only when the vault is enabled for this database and currently unlocked.
            yield return new()
            {
                Group = g, Title = LocalizationService.T("Lock the vault"),
                Shortcut = "Ctrl+L", Glyph = IconGeometry("lock"), GlyphBrush = glyphBrush,
                Run = () => LockVaultNow()
            };
        }
    }

    /// <summary>
    /// Top-level guard for the PAM connect path: any exception is logged by type name only, dropped
    /// if the window has closed, handed to an automatic attempt if one is running, and otherwise
    /// shown as an error dialog.
    /// </summary>
    private async Task ConnectPamAsync(Client c)
    {
        try
        {
            await ConnectPamCoreAsync(c);
        }
        catch (Exception ex)
        {
            AppLog.Write("pam", "connect: " + ex.GetType().Name);
            if (_windowClosed) return;
            if (AutomaticAttemptFailed(null, ex.Message)) return;
            AppDialog.Show(
                TerminalManager.Localization.LocalizationService.T("SSH connection failed:\n{0}", ex.Message),
                LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // catalogue entry — 凭据从网关枚出
    private async Task ConnectPamCoreAsync(Client c)
    {
        // A server carrying a request id opens the access-request dialog instead of connecting.
        if (c.PamRequestServerId.HasValue) { OpenPamRequestDialog(c); return; }

        // Takes and forgets any account remembered for this client's reconnect; when none is
        // stored the out value is Guid.Empty, which is passed on as no remembered account.
        _pamAccountForReconnect.Remove(c.Id, out Guid rememberedAccount);
        var session = _vm.Db.PamSession;
        PamTreeRow? row = _vm.Db.PamRowFor(c);
        // Either there is no gateway session or the catalogue has no row for this client any more.
        if (session == null || row == null)
        {
            string missing = LocalizationService.T("This server is no longer in the gateway's catalogue. Refresh the list and try again.");
            if (AutomaticAttemptFailed(null, missing)) return;
            AppDialog.Show(missing,
                LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 原地重连中的尝试不做「已打开」检查
        bool openedInPlace = SkipAlreadyOpenCheck(c);

        bool isRdp = PamCatalogMapper.OpensRdpTab(row.Protocol);
        bool isVnc = row.Protocol == "vnc";
        bool isWeb = PamCatalogMapper.OpensWebTab(row.Protocol);
        // A match needs the same client id, the same kind of tab as the row's protocol and no
        // automatic replacement in progress; for example an RDP row only matches a tab with an RDP
        // session.
        var existing = openedInPlace ? null : _tabs.FirstOrDefault(t => t.Client.Id == c.Id &&
            (isRdp ? t.RdpSession != null : isVnc ? t.VncTab != null : isWeb ? t.WebTab?.Pam != null : t.Terminal != null)
            && !t.AutoReplacing);
        if (existing != null) { ShowTab(existing); return; }

        var rule = PamConnectRules.ForConnect(row, rememberedAccount == Guid.Empty ? null : rememberedAccount);
        // Outside an automatic attempt, a ShowSentence outcome first re-reads the catalogue and
        // recomputes the rule from the fresh row, in case the answer was stale.
        if (rule.Outcome == PamConnectOutcome.ShowSentence && AutoReconnectGate.Ambient == null)
        {
            await ReadPamCatalogNowAsync();
            if (_windowClosed) return;
            // Stops silently when the session is gone or ended after the refresh.
            if (_vm.Db?.PamSession is not { IsEnded: false } fresh) return;
            session = fresh;
            row = _vm.Db.PamRowFor(c);
            // The fresh lookup can return null; the next check reports that as a missing server.
            rule = PamConnectRules.ForConnect(row, rememberedAccount == Guid.Empty ? null : rememberedAccount);
        }
        if (rule.Outcome == PamConnectOutcome.Unavailable || row == null)
        {
            string missing = LocalizationService.T("This server is no longer in the gateway's catalogue. Refresh the list and try again.");
            if (AutomaticAttemptFailed(null, missing)) return;
            AppDialog.Show(missing,
                LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Still ShowSentence after the refresh, or during an automatic attempt, so the channel-off
        // sentence is shown.
        if (rule.Outcome == PamConnectOutcome.ShowSentence) { ShowPamChannelOff(); return; }
        if (rule.Outcome == PamConnectOutcome.NoAccount)
        {
            string none = LocalizationService.T("The gateway lists no account you may use on this server.");
            if (AutomaticAttemptFailed(null, none)) return;
            AppDialog.Show(none, LocalizationService.T("PAM Gateway"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // For the remaining outcomes the rule already carries the account; AskAccount replaces it
        // with the user's choice.
        var account = rule.Account;
        if (rule.Outcome == PamConnectOutcome.AskAccount)
        {
            // An automatic attempt cannot show a chooser, so it ends here and waits for the user.
            if (AutoReconnectGate.RefusePrompt())
            {
                AppLog.Write("pam", "connect: the account must be chosen, the attempt waits for the user");
                return;
            }
            var dlg = new PamAccountDialog(row.Name, row.Accounts) { Owner = DialOwner };
            // A cancelled dialog or no selection ends the connect without a message.
            if (dlg.ShowDialog() != true || dlg.Chosen == null) return;
            account = dlg.Chosen;
            // The chosen account is checked on its own, since it may be one whose channel is off.
            if (PamConnectRules.ForAccount(account).Outcome == PamConnectOutcome.ShowSentence)
            {
                ShowPamChannelOff(); return;
            }
        }
        // Any path that leaves no account stops here.
        if (account == null) return;

        // Database protocols open a modal window and no tab.
        if (PamCatalogMapper.IsDatabase(row.Protocol))
        {
            OpenPamDatabaseWindow(session, row, account);
            return;
        }
        // Graphical and web protocols each go to their own connector, which takes the same
        // session, row and account.
        if (isRdp) { await ConnectPamRdpAsync(c, session, row, account); return; }
        if (isVnc) { await ConnectPamVncAsync(c, session, row, account); return; }
        if (isWeb) { await ConnectPamWebAsync(c, session, row, account); return; }

        // Without terminal rights the server may still offer files; otherwise the gateway's
        // refusal is reported.
        if (account.Terminal == false)
        {
            // The policy is asked with Terminal forced to false so it judges file access on its
            // own.
            if (PamTelnetRow.Policy(row, account with { Terminal = false }).FilesAvailable)
            {
                OpenPamFilesTab(c, row, account);
            }
            else if (!AutomaticAttemptFailed(null,
                TerminalManager.Localization.LocalizationService.T("The gateway's rules do not allow a terminal on this server.")))
            {
                AppDialog.Show(
                    TerminalManager.Localization.LocalizationService.T("The gateway's rules do not allow a terminal on this server."),
                    LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // Re-checks for a terminal tab that opened for this client during the awaits above.
        if (TabOpenedMeanwhile(c, openedInPlace, t => t.Terminal != null)) return;
        var terminal = new TerminalControl();
        // The tab is created, added to the control and to _tabs, and selected before the ticket
        // and dial, so the user watches it connect and every later step can test whether it is
        // still open.
        var state = CreateConnectionTab(c, terminal, pamGateway: true);
        state.PamAccountId = account.Id;
        state.PamAccountName = account.Name;
        UpdatePamFilesButton(state, row, account);
        state.CommandControl = PamCatalogMapper.CommandControlApplies(account);
        UpdatePamCommandControl(state, account);
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, null, 0, "ssh");
        ConnectionTabsCtrl.Items.Add(state.TabItem);
        _tabs.Add(state);
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
        UpdatePanels();
        // Any error escaping OpenPamTabAsync closes or reports this tab through FailPamTab.
        try { await OpenPamTabAsync(c, state, terminal, session, row, account); }
        catch (Exception ex)
        {
            AppLog.Write("pam", "connect: " + ex.GetType().Name);
            FailPamTab(state,
                TerminalManager.Localization.LocalizationService.T("SSH connection failed:\n{0}", ex.Message),
                LocalizationService.T("Connection Error"),
                MessageBoxImage.Error);
        }
    }

    private void ShowPamChannelOff()
    {
        // Uses AutomaticAttemptStopped, not AutomaticAttemptFailed, so a running automatic attempt
        // treats channel-off as a stop and not a failure.
        string sentence = PamErrorText.ChannelOffSentence();
        if (AutomaticAttemptStopped(null, sentence)) return;
        AppDialog.Show(sentence, LocalizationService.T("PAM Gateway"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenPamDatabaseWindow(
        PamGatewaySession session,
        PamTreeRow row,
        PamCatalogAccount account)
    {
        // Modal, so the connect call does not return until this window closes.
        new PamDatabaseWindow(session, row, account) { Owner = this }.ShowDialog();
    }

    private async Task OpenPamTabAsync(
        Client c,
        ConnectionTabState state,
        TerminalControl terminal,
        PamGatewaySession session,
        PamTreeRow row,
        PamCatalogAccount account)
    {
        try
        {
            // If the terminal cannot start, the tab is failed and no SSH service is created.
            await terminal.InitializeAsync();
        }
        catch (Exception ex)
        {
            FailPamTab(state,
                LocalizationService.T("Could not open the terminal:\n{0}", ex.Message),
                LocalizationService.T("Connection Error"),
                MessageBoxImage.Error);
            return;
        }

        terminal.FocusTerminal();
        await terminal.SetRightClickModeAsync(c.TerminalRightClickMode);

        // One SSH service per tab, stored on the state so the input and resize handlers below
        // reach it.
        var ssh = new SshTerminalService();
        state.SshSession = ssh;

        // Runs on the dispatcher. A clean end waits 700 ms and then promotes a live second pane or
        // closes the tab; an unclean end waits 400 ms and then promotes a live second pane or
        // reports the lost session with its reason. Both first check the tab is still open.
        ssh.Disconnected += clean =>
        {
            Dispatcher.InvokeAsync(async () =>
            {
                SetTabStatus(state, TabStatus.Disconnected);
                if (clean)
                {
                    await Task.Delay(700);
                    if (!_tabs.Contains(state)) return;
                    if (PaneIsLive(state.Second)) PromoteSecondPane(state);
                    else CloseTab(state, false);
                }
                else
                {
                    await Task.Delay(400);
                    if (!_tabs.Contains(state)) return;
                    if (PaneIsLive(state.Second)) { PromoteSecondPane(state); return; }
                    SessionLost(state, true, ssh.LostReason);
                }
            });
        };

        // 只记接收时刻,写入终端交给 Dispatcher。
        ssh.DataReceived += data =>
        {
            // Stamped on the receiving thread, so the time reflects arrival, not when the write
            // reaches the terminal.
            state.LastOutputUtc = DateTime.UtcNow;
            Dispatcher.InvokeAsync(() => terminal.WriteDataAsync(data));
        };
        // Both handlers read state.SshSession when they fire, so they do nothing once the session
        // on the state is null.
        state.InputHandler = data => SendTerminalInput(data, () => state.SshSession?.SendInput(data));
        state.ResizeHandler = (width, height) => state.SshSession?.Resize(width, height);

        terminal.InputReceived += state.InputHandler;
        terminal.ResizeReceived += state.ResizeHandler;

        // Yielding at Loaded priority lets pending layout finish, so the fit below measures the
        // laid-out terminal.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        var (cols, rows) = await terminal.FitAndGetSizeAsync();
        // fit can take a moment, so the tab may have closed underneath it
        if (!_tabs.Contains(state)) return;

        SshConnectOptions opt;
        try
        {
            // OpenTicket does network I/O; awaiting it keeps the dispatcher free.
            var settings = SettingsService.Load();
            // Timeout, keep-alive and terminal type come from settings; PamCalls.Token lets a
            // sign-out cancel the ticket request.
            opt = await session.OpenTicketAsync(
                row, account.Id,
                settings.SshConnectTimeoutSeconds,
                settings.SshKeepAliveSeconds,
                settings.SshTerminalType,
                PamCalls.Token);
        }
        catch (OperationCanceledException)
        {
            // The sign-out (or a fresh login) ended the gateway under us and
            // cancelled the catalogue's traffic — not a dial failure to report.
            AppLog.Write("pam", "ticket: cancelled by the sign-out");
            // A cancelled ticket closes the tab with no dialog.
            if (_tabs.Contains(state)) CloseFailedTab(state);
            return;
        }
        catch (PamApiException ex)
        {
            AppLog.Write("pam", $"ticket: {ex.Code} ({ex.Status})");
            // A channel-off code during an automatic attempt stops it quietly; anything else fails
            // the tab, offering an access request when OffersRequestAfter allows it for this
            // server.
            if (PamRdpLaunch.IsChannelOff(ex.Code) && AutomaticAttemptStopped(state, ex.Message)) return;
            FailPamTab(state, ex.Message,
                LocalizationService.T("PAM Gateway"),
                MessageBoxImage.Warning,
                requestableServer: PamRequestTree.OffersRequestAfter(ex, _vm.Db?.PamRequestable, row.ServerId)
                    ? row.ServerId : null);
            return;
        }
        catch (PamCertificateException ex)
        {
            AppLog.Write("pam", $"ticket: {ex.Code}");
            // Certificate failures are shown through Describe rather than the raw message.
            FailPamTab(state, ex.Describe(),
                LocalizationService.T("PAM Gateway"),
                MessageBoxImage.Warning);
            return;
        }

        // Enforce the gateway's SSH-terminal command-control policy.
        opt = PamTerminalCommandControl.Apply(opt, account);

        // Now shows the host and port the ticket options carry.
        if (state.ToolbarTitle != null)
            state.ToolbarTitle.Text = PamToolbarLabel(account.Name, row.Name, opt.Host, opt.Port, "ssh");

        try
        {
            // Native SSH dial + auth can take seconds. Do it off the WPF
            // dispatcher so the window keeps pumping messages.
            await Task.Run(() => ssh.Connect(opt, cols, rows));
        }
        catch (Exception ex)
        {
            AppLog.Write("pam", "dial: " + ex.GetType().Name);
            // A host-key pin mismatch keeps its own message; other dial errors are wrapped in the
            // generic SSH failure text.
            string message = ex is HostKeyPinMismatchException
                ? ex.Message
                : LocalizationService.T("SSH connection failed:\n{0}", ex.Message);
            FailPamTab(state, message, LocalizationService.T("Connection Error"), MessageBoxImage.Error);
            return;
        }

        // the tab may have closed during the dial — only touch it while it is still open
        if (!_tabs.Contains(state)) return;
        // Marked connected, and the automatic attempt told it succeeded, only while the tab still
        // exists.
        SetTabStatus(state, TabStatus.Connected);
        AutomaticAttemptSucceeded(state);
        // Refreshes the broadcast banner when input broadcast is on, so the new tab is counted.
        if (_broadcastInput)
            UpdateBroadcastBanner();
    }

    private void FailPamTab(
        ConnectionTabState state,
        string message,
        string caption,
        MessageBoxImage image,
        Guid? requestableServer = null)
    {
        // Order matters: a closed tab is ignored; an ended gateway session closes the tab
        // silently; an automatic attempt may take the failure and leave the tab open; only then is
        // the tab closed and the message shown.
        if (!_tabs.Contains(state)) return;
        // 网关会话已结束(登出)时只关掉标签页,不再报错
        if (_vm.Db?.PamSession is { IsEnded: true })
        {
            CloseFailedTab(state);
            return;
        }
        if (AutomaticAttemptFailed(state, message)) return;
        CloseFailedTab(state);
        if (requestableServer is Guid serverId)
        {
            // Yes from the choice dialog opens the access request for that server; Close does
            // nothing more.
            if (AppDialog.ShowChoice(message, caption, image,
                    LocalizationService.T("Request access..."),
                    LocalizationService.T("Close"),
                    MessageBoxResult.None) == MessageBoxResult.Yes)
                OpenPamRequestFor(serverId);
            return;
        }
        AppDialog.Show(message, caption, MessageBoxButton.OK, image);
    }
}
