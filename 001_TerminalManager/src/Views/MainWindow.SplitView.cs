using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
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
    // ── Broadcast ──────────────────────────────────────────────────────────

    private void UpdateBroadcastBanner()
    {
        if (BroadcastBanner == null) return;
        if (_broadcastInput)
        {
            BroadcastBannerText.Text = LocalizationService.N(
                "Broadcasting input to {0} session — every keystroke goes to it|Broadcasting input to {0} sessions — every keystroke goes to all",
                LiveSessionCount());
            BroadcastBanner.Visibility = Visibility.Visible;
        }
        else
        {
            BroadcastBanner.Visibility = Visibility.Collapsed;
        }
        // Mirror onto each detached session window too.
        ShowBroadcastInSessionWindows(_broadcastInput ? BroadcastBannerText.Text : null);
    }

    private void StopBroadcast_Click(object sender, RoutedEventArgs e) => ToggleBroadcast(false);

    // ── Split-screen ───────────────────────────────────────────────────────

    private void UpdateTabTitle(ConnectionTabState state)
    {
        if (state.TitleText == null) return;
        var title = (state.PamAppName ?? state.Client.Name)
                    + RdpEngineSuffix(state.Client) + ForwardsSuffix(state.Client)
                    + (state.TmuxActive ? " (tmux)" : "");
        // With a split open, the title reads as primary and second joined by a bar, for example
        // "web1  |  db1".
        if (state.Second != null) title += "  |  " + state.Second.Client.Name;
        state.TitleText.Text = title;
    }

    void ApplySplitLayout(ConnectionTabState state, bool horizontal)
    {
        // Does nothing unless a second pane, split host and primary body all exist.
        var pane = state.Second;
        if (pane == null || state.SplitHost == null || state.Body == null) return;

        pane.Horizontal = horizontal;
        var grid = state.SplitHost;
        // Row and column definitions are rebuilt from scratch. Every child is first reset to cell
        // 0, so no index is left pointing at a definition that no longer exists.
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();

        // Restore the primary pane to its own cell before re-adding the splitter/second.
        Grid.SetColumn(state.Body, 0); Grid.SetRow(state.Body, 0);
        if (pane.Splitter != null) { Grid.SetColumn(pane.Splitter, 0); Grid.SetRow(pane.Splitter, 0); }
        if (pane.Container != null) { Grid.SetColumn(pane.Container, 0); Grid.SetRow(pane.Container, 0); }

        var star = new GridLength(1, GridUnitType.Star);
        // The layout has three tracks: star, auto for the 4-pixel splitter, then star. The two
        // panes start with equal size.
        if (horizontal) // stacked (top/bottom)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = star });
            if (pane.Splitter != null)
            {
                // NaN clears the fixed size left over from the other orientation, so the splitter
                // stretches across the cross axis.
                pane.Splitter.Height = 4; pane.Splitter.Width = double.NaN;
                pane.Splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                pane.Splitter.VerticalAlignment = VerticalAlignment.Center;
                pane.Splitter.ResizeDirection = GridResizeDirection.Rows;
                Grid.SetRow(pane.Splitter, 1);
            }
            if (pane.Container != null) Grid.SetRow(pane.Container, 2);
        }
        else // side by side (left/right)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
            if (pane.Splitter != null)
            {
                pane.Splitter.Width = 4; pane.Splitter.Height = double.NaN;
                pane.Splitter.VerticalAlignment = VerticalAlignment.Stretch;
                pane.Splitter.HorizontalAlignment = HorizontalAlignment.Center;
                pane.Splitter.ResizeDirection = GridResizeDirection.Columns;
                Grid.SetColumn(pane.Splitter, 1);
            }
            if (pane.Container != null) Grid.SetColumn(pane.Container, 2);
        }
    }

    /// <summary>Open a second terminal session beside the current one in this tab.</summary>
    private async Task OpenInSplitAsync(Client c2, ConnectionTabState into = null, bool horizontal = false)
    {
        var state = into ?? ActiveTabState;
        if (state?.SplitHost == null || state.Terminal == null)
        {
            AppDialog.Show(
                LocalizationService.T("Open a terminal connection first, then open another one beside it."),
                LocalizationService.T("Split view"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var isWinRm = string.Equals(c2.Type, "winrm", StringComparison.OrdinalIgnoreCase);
        var isSsh = string.Equals(c2.Type, "ssh", StringComparison.OrdinalIgnoreCase);
        if (!isWinRm && !isSsh)
        {
            AppDialog.Show(LocalizationService.T("Only SSH and WinRM connections can be opened in a split pane."),
                LocalizationService.T("Split view"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // When the primary pane is detached, seed the dial host with its window so
        // prompts and dial errors land next to the tab the split attaches to.
        if (state.IsDetached) DialWindow.Value = state.Window;

        // Opening another one replaces whatever pane was there.
        if (state.Second != null) CloseSecondPane(state, PaneReplacedByItsAttempt(state.Second), false);

        // Build the pane UI.
        var terminal = new TerminalControl();
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Fill = new SolidColorBrush(Color.FromRgb(0xF6, 0xB7, 0x3C))
        };
        var paneTitle = ThemeResource.Bind(new TextBlock
        {
            Text = c2.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        }, TextBlock.ForegroundProperty, "Brush.TextPrimary");
        var close = new Button
        {
            Content = Glyph("close", 10, "Brush.TextMuted"),
            Foreground = ThemeResource.Brush("Brush.TextMuted"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 6, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = LocalizationService.T("Close this pane")
        };
        var flip = new Button
        {
            Content = Glyph("split", 12, "Brush.TextMuted"),
            Foreground = ThemeResource.Brush("Brush.TextMuted"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 0, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = LocalizationService.T("Toggle split orientation (side-by-side / stacked)")
        };
        close.SetResourceReference(Control.ForegroundProperty, "Brush.TextMuted");
        flip.SetResourceReference(Control.ForegroundProperty, "Brush.TextMuted");

        var header = new DockPanel { Margin = new Thickness(8, 4, 6, 4) };
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(flip, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(flip);
        header.Children.Add(dot);
        header.Children.Add(paneTitle);

        var headerBar = ThemeResource.Bind(
            new Border { Child = header }, Border.BackgroundProperty, "Brush.SecondaryBg");

        var innerGrid = new Grid();
        innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        innerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(headerBar, 0);
        Grid.SetRow(terminal, 1);
        innerGrid.Children.Add(headerBar);
        innerGrid.Children.Add(terminal);

        var card = new LostConnectionCard();
        var lostOverlay = BuildLostOverlay(card);
        Grid.SetRow(lostOverlay, 1);
        // The overlay shares the terminal's row and sits above it in z-order, covering only the
        // terminal and not the header.
        Panel.SetZIndex(lostOverlay, 1);
        innerGrid.Children.Add(lostOverlay);

        var container = new Border { Child = innerGrid };

        var host = state.SplitHost;
        var splitter = ThemeResource.Bind(new GridSplitter(), Panel.BackgroundProperty, "Brush.Border");
        host.Children.Add(splitter);
        host.Children.Add(container);

        MainWindow.SecondPane pane = new()
        {
            Client = c2,
            Terminal = terminal,
            StatusDot = dot,
            Splitter = splitter,
            Container = container,
            LostOverlay = lostOverlay,
            LostCard = card,
        };
        state.Second = pane;

        ScheduleOpenMarks();
        // This must run after state.Second is set, so the attempt can find the pane in the tab.
        AdoptPaneIntoAutomaticAttempt(state, pane);

        close.Click += (_, _) => CloseSecondPane(state);
        // The card's buttons act on the countdown first, if there is one. Otherwise Primary
        // reopens the pane and Secondary closes it.
        card.PrimaryClicked += () => { if (!ReconnectFromCard(pane.AutoReconnect)) ReopenDeadPane(state, pane); };
        card.SecondaryClicked += () => { if (!CancelCountdown(pane.AutoReconnect)) CloseDeadPane(state, pane); };
        flip.Click += (_, _) => ApplySplitLayout(state, !pane.Horizontal);

        ApplySplitLayout(state, horizontal);
        UpdateTabTitle(state);

        // The layout and title are already in place before this await, so the pane is visible
        // while it dials.
        if (isWinRm) await ConnectSecondPaneWinRmAsync(state, pane);
        else await ConnectSecondPaneAsync(state, pane);
    }

    /// <summary>If this pane's saved credential isn't readable by the current user,
    /// report it (on the pane's attempt, or in a dialog). Returns true when nothing
    /// was dialled.</summary>
    private bool SecondPaneCredentialBlocked(Client c2, MainWindow.SecondPane pane)
    {
        // Returns false when access is allowed, and nothing is reported then.
        if (!_vm.CredentialAccessBlocked(c2)) return false;
        if (PaneAttemptFailed(pane, LocalizationService.T("Credential access denied"))) return true;

        AppDialog.Show(
            LocalizationService.T("This connection uses a saved credential you don't have access to.\n\nAsk an administrator to grant you Read access to the required credential folder."),
            LocalizationService.T("Credential access denied"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    private async Task ConnectSecondPaneWinRmAsync(ConnectionTabState state, MainWindow.SecondPane pane)
    {
        var c2 = pane.Client;

        // Each early stop ends the pane through EndPaneOrClose, which leaves the choice between
        // keeping and closing it to that helper.
        if (SecondPaneCredentialBlocked(c2, pane)) { EndPaneOrClose(state, pane); return; }

        if (!RoutingConfirmed(c2)) { EndPaneOrClose(state, pane); return; }

        var (username, password) = _vm.GetEffectiveCredentials(c2);
        if (string.IsNullOrWhiteSpace(c2.Host) || string.IsNullOrWhiteSpace(username))
        {
            // A failure recorded on the pane's attempt keeps the pane for the retry UI. Only a
            // user-started dial shows a dialog and closes it.
            if (PaneAttemptFailed(pane, LocalizationService.T("Host or username is not set for this connection."))) return;
            AppDialog.Show(LocalizationService.T("Host or username is not set for this connection."),
                LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
            CloseSecondPane(state);
            return;
        }

        var settings = SettingsService.Load();
        var wo = c2.Protocol?.WinRm ?? new WinRmOptions();
        // An explicit port wins. Otherwise 5986 is used with TLS and 5985 without. UsesTls then
        // gets the final say from the flag and the port, so port 5986 with UseTls false may still
        // use TLS.
        var port = c2.Port > 0 ? c2.Port : (wo.UseTls ? 5986 : 5985);
        var useTls = WinRmOptions.UsesTls(wo.UseTls, port);

        // Resolve the routing BEFORE the terminal is up, so an unreachable endpoint
        // neither flashes the terminal nor raises a WinRM trust prompt.
        var link = await ResolveLinkAsync(c2, pane);

        // The user may have switched to the pane or closed it during either dialog.
        if (PaneDialOver(state, pane)) { link?.Dispose(); return; }
        if (link == null) { EndPaneOrClose(state, pane); return; }
        pane.Link = link;

        var (proceed, validation) = await DecideWinRmTrustAsync(
            LinkEndpointResolver.IdentityHost(c2), port, useTls,
            wo.IgnoreCertErrors, () => pane.AutoReconnect == null, link);
        // The trust decision can show a prompt, so the pane is checked again. The link now belongs
        // to pane.Link, so it is not disposed here.
        if (PaneDialOver(state, pane)) return;
        if (!proceed) { EndPaneOrClose(state, pane); return; }

        try
        {
            await pane.Terminal.InitializeAsync();
        }
        catch (Exception ex)
        {
            if (PaneDialOver(state, pane)) return;
            if (PaneAttemptFailed(pane, ex.Message)) return;
            AppDialog.Show(
                LocalizationService.T("Could not open the terminal:\n{0}", ex.Message),
                LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            CloseSecondPane(state);
            return;
        }

        // The terminal initialisation awaited, so the pane may have been closed meanwhile. It is
        // checked again before it is focused or used.
        if (PaneDialOver(state, pane)) return;

        // Focus is only taken when no automatic attempt owns this pane, so a background reconnect
        // does not steal the keyboard.
        if (!PaneAttemptInFlight(pane)) pane.Terminal.FocusTerminal();
        await pane.Terminal.SetRightClickModeAsync(c2.TerminalRightClickMode);

        if (PaneDialOver(state, pane)) return;

        var shell = string.IsNullOrWhiteSpace(wo.Shell) ? settings.WinRmDefaultShell : wo.Shell;
        var psrpShell = WinRmProtocolChoice.UsesPowerShellRemoting(shell);
        // The shell name decides the transport. PowerShell remoting shells get a PSRP session, and
        // others get plain WinRM. The line editor handles local echo only for the non-PSRP case.
        var session = psrpShell ? new PsrpSession() : (IWinRmTerminalSession)new WinRmSession();
        pane.WinRm = session;
        var lineEditor = new WinRmLineEditor(shell, !psrpShell);
        pane.LineEditor = lineEditor;
        // DataReceived fires off the UI thread; the write is marshalled through the Dispatcher.
        session.DataReceived += data => WriteWinRmPaneOutput(pane, lineEditor, data);

        // Wire PSRP interaction prompts (`Read-Host`, credential dialogs): while a question waits,
        // the answer line is edited here, and a secret is not echoed.
        if (session is PsrpSession psrp)
        {
            psrp.SecretExpected += secret =>
            {
                ExpectWinRmSecret(lineEditor, true);
                ExpectWinRmAnswer(lineEditor, true);
            };
            psrp.AnswerExpected += secret =>
            {
                ExpectWinRmSecret(lineEditor, false);
                ExpectWinRmAnswer(lineEditor, psrp.AwaitingContinuation);
                if (psrp.AwaitingContinuation)
                    Dispatcher.InvokeAsync(() =>
                        pane.Terminal.SetGhostText(LocalizationService.T("One line is the whole answer.")));
            };
        }

        // The session reports whether it stopped on its own (lost) rather than cleanly.
        session.Disconnected += lost => OnWinRmPaneClosed(state, pane, session, !lost);

        // Interception: the panel's input/resize events route through these handlers,
        // which forward to whichever transport the pane's current session is. Retarget
        // .Session on each — never re-add — see RetargetInput.
        pane.WinRmInput = data => session.SendInput(data);
        pane.InputHandler = data => RetargetInput(pane, data);
        pane.ResizeHandler = (cols, rows) => RetargetResize(pane, cols, rows);
        pane.Terminal.InputReceived += pane.InputHandler;
        pane.Terminal.ResizeReceived += pane.ResizeHandler;

        var connectOpts = BuildWinRmOptions(c2, wo, port, useTls, shell,
            username, password, validation, settings, link);

        try
        {
            MarkPaneDialing(pane);
            await session.ConnectAsync(connectOpts);
            if (PaneDialOver(state, pane)) return;
            SetPaneStatus(pane, TabStatus.Connected);
            // Connected → this pane's route and login both worked.
            PaneAttemptSucceeded(pane);
            // The client is marked connected only while this pane is still the tab's second pane
            // and the tab is still open.
            if (ReferenceEquals(state.Second, pane) && _tabs.Contains(state)) _vm.MarkConnected(c2);
            // The banner shows the live session count, which has just grown by one.
            if (_broadcastInput) UpdateBroadcastBanner();
            await pane.Terminal.FitAsync();
        }
        catch (Exception ex)
        {
            if (PaneDialOver(state, pane)) return;
            // When an automatic attempt owns the pane, it reports the failure and keeps the pane.
            // Otherwise an error dialog is shown and the pane is closed.
            if (PaneAttemptFailed(pane, ex.Message)) return;
            ShowWithLink(LocalizationService.T("WinRM connection failed:\n{0}", ex.Message), link,
                LocalizationService.T("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            CloseSecondPane(state);
        }
    }

    /// <summary>
    /// A key typed in a WinRM pane: sent to the pane's session as it is at the time of the key,
    /// through the pane's line editor (or to every session while broadcast is on).
    /// </summary>
    private void RetargetInput(SecondPane pane, string data)
    {
        if (pane.WinRm is not { } session || pane.LineEditor is not { } lineEditor) return;
        OnWinRmPaneInput(pane, lineEditor, session, data);
    }

    /// <summary>A WinRM pane's new size, for the pane's session as it is at the time.</summary>
    private static void RetargetResize(SecondPane pane, uint cols, uint rows) =>
        pane.WinRm?.Resize(cols, rows);

    // ── Split pane: SSH ────────────────────────────────────────────────────

    /// <summary>An already-connected SSH session to this client in any tab — dialling a
    /// second one just opens a duplicate of a session that is already on screen.</summary>
    private bool SshTerminalOpen(Client c) =>
        !SkipAlreadyOpenCheck(c) &&
        _tabs.Any(t => t.Client.Id == c.Id && t.Terminal != null && !t.AutoReplacing);

    /// <summary>
    /// Returns null when no question is needed. Otherwise it returns Skip, Cancel or the dialog's
    /// answer. dialOver lets the unattended check see whether the dial has already ended; a dial
    /// that has no tab yet (the main connect) passes none.
    /// </summary>
    private StartupCommandAnswer? AskStartupCommand(Client c, Func<bool>? dialOver = null)
    {
        var startup = c.Protocol?.SshStartupCommand;
        var pinKey = ConnectionRoutingPins.PinKey(c);
        var question = SshStartupConsent.Question(startup, c.Protocol?.SshTmux ?? false,
            ConnectionRoutingPins.GetStartupCommandPin(pinKey));
        // Null means there is nothing to ask about: no startup command needs consent, or an
        // existing pin already covers it. The caller then treats this as no answer rather than as
        // Skip.
        if (question == null) return null;

        // An automatic retry that hasn't connected yet doesn't ask again — skip the command.
        if (AutoReconnectGate.Ambient is { Succeeded: false }) return StartupCommandAnswer.Skip;

        var hash = SshStartupCommand.Hash(question);

        // A recorded skip can only be recalled once, and only for the very same command.
        if (_startupSkips.Remove(c.Id, out var recorded) && recorded == hash) return StartupCommandAnswer.Skip;

        // Unattended logins have nobody to ask — cancel instead of starting a session
        // the user never approved.
        if (DialQuestion.NobodyToAsk(this, dialOver)) return StartupCommandAnswer.Cancel;

        var dlg = new StartupCommandPromptDialog(question, new[] { c.Name })
        {
            Owner = SessionQuestionOwner(DialWindow.Value),
        };
        dlg.ShowDialog();
        // Only an Always answer is stored as a pin. PinForAnswer may still decline to produce one,
        // and then nothing is saved. Once or Skip never persist.
        if (dlg.Answer == StartupCommandAnswer.Always &&
            SshStartupConsent.PinForAnswer(startup, hash) is { } pin)
            ConnectionRoutingPins.SetStartupCommandPin(pinKey, pin);
        return dlg.Answer;
    }

    /// <summary>
    /// skip is passed through to ForLogin together with the saved pin, which decides what command
    /// is sent at login.
    /// </summary>
    private static string StartupCommandForLogin(Client c, bool skip) =>
        SshStartupConsent.ForLogin(c.Protocol?.SshStartupCommand,
            ConnectionRoutingPins.GetStartupCommandPin(ConnectionRoutingPins.PinKey(c)), skip);
}
