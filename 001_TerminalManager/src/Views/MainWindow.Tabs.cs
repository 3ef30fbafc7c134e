/*
 * Builds the WPF tab that hosts one connection's session. The tab has a header, a toolbar whose
 * buttons fold into an overflow menu by keep value, an optional files side panel, an optional AI
 * chat column, a lost-connection overlay and a header context menu. CreateConnectionTab wires
 * every click handler as a closure over a tabState variable that is assigned only after all
 * controls exist, so several handlers guard against null. Once the state is filled in, the method
 * hooks terminal resizes into the status bar and wires the reconnect card and context menu. It
 * then hands the state to the waiting dial window, the automatic attempt and any awaiting panes,
 * in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using Path = System.IO.Path;

namespace TerminalManager.Views;

public partial class MainWindow
{
    // --- Tabs --------------------------------------------------------------

    /// <summary>
    /// Builds the tab for a connection: a header with status dot, pin and label stripe, a toolbar
    /// whose actions fold into an overflow menu, the optional files side panel and AI assistant
    /// columns, the lost-connection overlay and the tab's context menu.
    /// </summary>
    private ConnectionTabState CreateConnectionTab(Client c, FrameworkElement content,
        FrameworkElement? sidePanel = null, bool openSidePanel = false, bool terminalTools = true,
        bool pamGateway = false)
    {
        // Clear any in-place reconnect spinner before the real terminal goes in.
        TakeConnectingPlaceholder(c);
        // Read before anything is built. If it is not null, it goes to ClaimWaitingWindow at the
        // very end, once a finished tab state exists to adopt it.
        var existing = DialWindow.Value;
        // Declared up front so every lambda below captures the same variable. It is assigned from
        // the object initializer near the end, and handlers that can fire earlier either check it
        // for null or don't touch it.
        ConnectionTabState tabState = null!;
        // Set only when an AI chat column is actually built, in either layout branch. Otherwise
        // both stay null and are stored on the tab state that way.
        ColumnDefinition aiColumn = null!;
        GridSplitter aiColumnSplitter = null!;
        // One key serves three lookups: the pinned-connection check that decides auto-open, and
        // the load and save of the AI panel's width.
        string aiPanelKey = AiPanelConnectionKey(c);

        // Tab header: close X, label stripe, pin, status dot, type badge, name with mark.
        bool aiEnabled = SettingsService.Load().AiAssistantEnabled;
        // Becomes true only when the assistant is on, the current user has an active AI key and
        // this connection's key is pinned. The flag is applied after tabState exists, so the
        // Checked handler can start the agent.
        bool autoOpenAi = false;
        // The text is the name plus the two suffixes, fixed at creation. Ellipsis trimming cuts it
        // when the header is narrow.
        var title = new TextBlock { Text = c.Name + RdpEngineSuffix(c) + ForwardsSuffix(c), FontSize = 12,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis }.Bind(TextBlock.ForegroundProperty, "Brush.TextPrimary");
        // The tooltip binds to the block's own Text, so the full title stays readable when
        // trimming cuts it, and it follows any later change to Text.
        title.SetBinding(ToolTipProperty, new Binding("Text") { RelativeSource = RelativeSource.Self });
        var typeBadge = TypeBadge(c.GlyphType, new Thickness(0, 0, 6, 0));
        var closeBtn = new Button { Style = (Style)Application.Current.FindResource("TabCloseBtn") };
        var pinIcon = Glyph("pin", 11, "Brush.Primary");
        pinIcon.Margin = new Thickness(0, 0, 5, 0);
        pinIcon.Visibility = Visibility.Collapsed;
        var statusDot = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Fill = new SolidColorBrush(Color.FromRgb(0xF6, 0xB7, 0x3C)), // amber until the session is live
            ToolTip = LocalizationService.T("Connecting...") };
        // With LastChildFill, the last child added, nameWithMark, takes whatever width the docked
        // items leave over.
        var header = new DockPanel { LastChildFill = true };
        // With the close button docked to the right explicitly, its position no longer depends
        // on where it's added below.
        DockPanel.SetDock(closeBtn, Dock.Right);
        // Added first and docked right, so the remaining children stack from the left.
        header.Children.Add(closeBtn);
        // The env-stripe sits in the same stack slot whether or not this tab has a stripe, so the
        // type/marks/name items after it keep identical offsets on every tab either way.
        var labelStripe = new Rectangle { Width = 3, Height = 16, RadiusX = 1, RadiusY = 1,
            Margin = new Thickness(-9, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false };
        PaintLabelStripe(labelStripe, c);
        header.Children.Add(labelStripe);
        header.Children.Add(pinIcon);
        header.Children.Add(statusDot);
        header.Children.Add(typeBadge);
        // The mark is built at size 14. It sits after the title inside nameWithMark and is kept on
        // the tab state as TitleMark.
        var mark = ConnectionMark.For(c, 14);
        var nameWithMark = new NameWithMark { Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center };
        nameWithMark.Children.Add(title);
        nameWithMark.Children.Add(mark);
        header.Children.Add(nameWithMark);

        // The caption reflects _isFullscreen at the moment the tab is created.
        var fullscreenBtn = new Button { Content = _isFullscreen ? LocalizationService.T("Exit Full Window") : LocalizationService.T("Full Window"),
            Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0) };
        var extraFullscreenBtn = new Button { Content = LocalizationService.T("Full Screen"),
            Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0),
            ToolTip = LocalizationService.T("True full screen — press F11 to exit") };
        var toolbarDisconnectBtn = new Button { Content = LocalizationService.T("Disconnect"),
            Style = (Style)Application.Current.FindResource("TerminalDisconnectBtn") };
        // Minimize: park the session's window in the taskbar.
        var toolbarTitle = SessionToolbarCaption(c);
        // Visible only if the window is already in full-window mode when the tab is created.
        var minimizeBtn = new Button { Content = Glyph("win-min", 10, "Brush.TextPrimary"),
            Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(8, 0, 0, 0),
            Visibility = _isFullscreen ? Visibility.Visible : Visibility.Collapsed,
            ToolTip = LocalizationService.T("Minimize") };
        minimizeBtn.Click += (_, _) =>
        {
            // Minimizes whichever window currently hosts the tab, which can be a detached window
            // rather than the main one.
            if (tabState != null)
                WindowOf(tabState).WindowState = WindowState.Minimized;
        };
        // Buttons fold into the More menu as the toolbar narrows.
        var actions = new OverflowToolbarPanel();
        // The overflow "More" button gets the toolbar's style, a tooltip and an automation name,
        // so screen readers can announce it.
        actions.MoreButton.Style = (Style)Application.Current.FindResource("TerminalDarkBtn");
        actions.MoreButton.ToolTip = LocalizationService.T("More options");
        AutomationProperties.SetName(actions.MoreButton, LocalizationService.T("More options"));

        // Reconnect lives in the toolbar, so it is available while the session is live —
        // the normal "refresh it in place" case — and not only once it has already dropped.
        var reconnectBtn = new Button { Content = LocalizationService.T("Reconnect"),
            Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0),
            ToolTip = LocalizationService.T("Reconnect this session") };
        // Does nothing until tabState is assigned. After that it asks ReconnectTab to reconnect
        // this tab.
        reconnectBtn.Click += (_, _) =>
        {
            if (tabState != null) ReconnectTab(tabState, false, true);
        };
        actions.Children.Add(reconnectBtn);
        // The keep values set across the toolbar are: reconnect 10, AI 9, files and gateway files
        // 8, ARD debug 7, full window 6, full screen 5, SFTP 4, split 3, broadcast 2, snippets 1,
        // and int.MaxValue for Disconnect and Minimize.
        OverflowToolbarPanel.SetKeep(reconnectBtn, 10);
        TerminalManager.Controls.Icon.SetData(reconnectBtn, IconOf("refresh"));

        // Both stay null unless a side panel was passed. The side-panel layout further down relies
        // on filesBtn being non-null exactly when sidePanel is.
        Button? sftpMoreBtn = null;
        ToggleButton? filesBtn = null;
        if (sidePanel != null)
        {
            sftpMoreBtn = new Button { Content = LocalizationService.T("SFTP Browser"),
                Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Open the full SFTP browser in a new tab") };
            sftpMoreBtn.Click += (_, _) =>
            {
                // Uses the tab state's client once it exists, otherwise the one passed in. The
                // browser opens as a new tab, so a click from a detached tab also brings the main
                // window up.
                OpenSftpBrowser(CurrentClient(tabState?.Client ?? c));
                if (tabState?.IsDetached == true) ShowMainWindow();
            };
            filesBtn = new ToggleButton { Content = LocalizationService.T("Files"),
                Style = (Style)Application.Current.FindResource("TerminalToggleBtn"), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Show or hide the files side panel") };
        }
        ToggleButton? aiBtn = null;
        AiChatPanel? aiPanel = null;
        // The terminal AI assistant toggle, for SSH sessions with the files panel and for WinRM
        // sessions; it is shown only while the assistant is switched on in the settings.
        bool aiTerminalTab = (sidePanel != null || string.Equals(c.Type, "winrm", StringComparison.OrdinalIgnoreCase)) && terminalTools
            && (string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Type, "winrm", StringComparison.OrdinalIgnoreCase));
        // Gateway sessions never get the terminal assistant. The user must also be allowed AI
        // through the database before the toggle and panel are created.
        if (aiTerminalTab && !pamGateway && _vm.Db.AiEnabledForCurrentUser())
        {
            aiBtn = new ToggleButton { Content = LocalizationService.T("AI assistant"),
                Style = (Style)Application.Current.FindResource("TerminalToggleBtn"), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Show or hide the AI assistant"),
                Visibility = aiEnabled ? Visibility.Visible : Visibility.Collapsed };
            actions.Children.Add(aiBtn);
            OverflowToolbarPanel.SetKeep(aiBtn, 9);
            TerminalManager.Controls.Icon.SetData(aiBtn, IconOf("spark"));
            aiPanel = new AiChatPanel();
            // With no signed-in user, the key check runs with user id 0.
            autoOpenAi = aiEnabled && _vm.Db.HasActiveAiKey(AuthService.CurrentUser?.Id ?? 0)
                && SettingsService.Load().AiPinnedConnectionUids.Contains(aiPanelKey);
        }
        // The RDP visual AI assistant, for remote-display sessions that support it.
        else if (terminalTools && !pamGateway && content is IAiRemoteDesktopSession
            && _vm.Db.AiEnabledForCurrentUser())
        {
            aiBtn = new ToggleButton { Content = LocalizationService.T("AI assistant"),
                Style = (Style)Application.Current.FindResource("TerminalToggleBtn"), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Show or hide the RDP visual AI assistant"),
                Visibility = aiEnabled ? Visibility.Visible : Visibility.Collapsed };
            actions.Children.Add(aiBtn);
            OverflowToolbarPanel.SetKeep(aiBtn, 9);
            TerminalManager.Controls.Icon.SetData(aiBtn, IconOf("spark"));
            aiPanel = new AiChatPanel();
            autoOpenAi = aiEnabled && _vm.Db.HasActiveAiKey(AuthService.CurrentUser?.Id ?? 0)
                && SettingsService.Load().AiPinnedConnectionUids.Contains(aiPanelKey);
        }
        // Added after the AI toggle. Before the ARD insert, the children go in this order:
        // reconnect, AI, files, SFTP, gateway files, split, broadcast, snippets, full window, full
        // screen, disconnect, minimize.
        if (filesBtn != null)
        {
            actions.Children.Add(filesBtn);
            OverflowToolbarPanel.SetKeep(filesBtn, 8);
            TerminalManager.Controls.Icon.SetData(filesBtn, IconOf("folder"));
        }
        if (sftpMoreBtn != null)
        {
            actions.Children.Add(sftpMoreBtn);
            OverflowToolbarPanel.SetKeep(sftpMoreBtn, 4);
            TerminalManager.Controls.Icon.SetData(sftpMoreBtn, IconOf("sftp"));
        }
        Button? pamFilesBtn = null;
        // Only gateway sessions with terminal tools get this button. It starts disabled, and
        // ShowOnDisabled still lets its tooltip explain why.
        if (pamGateway && terminalTools)
        {
            // Opens this session's own gateway account in a file browser.
            pamFilesBtn = new Button { Content = LocalizationService.T("Files"),
                Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = false,
                ToolTip = LocalizationService.T("The gateway's rules do not allow file transfer to this server.") };
            ToolTipService.SetShowOnDisabled(pamFilesBtn, true);
            pamFilesBtn.Click += (_, _) =>
            {
                // Leaves at once when the tab state is missing or has no gateway account id.
                // Otherwise the id is bound to accountId.
                if (tabState?.PamAccountId is not { } accountId) return;
                var pamClient = CurrentClient(tabState.Client);
                // Looks up the gateway row for the current client and the account with that id. If
                // either one is gone, the user is told the files tab cannot open.
                var row = _vm.Db.PamRowFor(pamClient);
                var account = row?.Accounts.FirstOrDefault(d => d.Id == accountId);
                if (row != null && account != null) OpenPamFilesTab(pamClient, row, account);
                else SayPamFilesTabGone();
                if (tabState.IsDetached) ShowMainWindow();
            };
            actions.Children.Add(pamFilesBtn);
            OverflowToolbarPanel.SetKeep(pamFilesBtn, 8);
            TerminalManager.Controls.Icon.SetData(pamFilesBtn, IconOf("folder"));
        }

        // Opens the same connection in a second pane beside this one.
        Button? splitBtn = null;
        // Offered only for ssh and winrm with terminal tools, and never for gateway sessions.
        if (terminalTools && !pamGateway
            && (string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Type, "winrm", StringComparison.OrdinalIgnoreCase)))
        {
            splitBtn = new Button { Content = LocalizationService.T("Duplicate in split"),
                Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Open this same connection in a second pane beside it") };
            splitBtn.Click += async (_, _) =>
            {
                // tabState may still be null here. It is passed as is, together with the current
                // client.
                await OpenInSplitAsync(CurrentClient(tabState?.Client ?? c), tabState, false);
            };
            actions.Children.Add(splitBtn);
            OverflowToolbarPanel.SetKeep(splitBtn, 3);
            TerminalManager.Controls.Icon.SetData(splitBtn, IconOf("split"));
        }

        ToggleButton? broadcastBtn = null;
        // Broadcast applies to the terminal session types: ssh, telnet, serial and winrm.
        bool broadcastableType = terminalTools
            && c.Type is "ssh" or "telnet" or "serial" or "winrm";
        if (broadcastableType)
        {
            broadcastBtn = new ToggleButton { Content = LocalizationService.T("Broadcast"),
                Style = (Style)Application.Current.FindResource("TerminalToggleBtn"), Margin = new Thickness(0, 0, 8, 0),
                IsChecked = _broadcastInput,
                ToolTip = LocalizationService.T("Type once, send to every open session") };
            broadcastBtn.Checked += (_, _) => ToggleBroadcast(true);
            broadcastBtn.Unchecked += (_, _) => ToggleBroadcast(false);
            // Registered in the window's shared _broadcastButtons list next to the other tabs'
            // broadcast toggles.
            _broadcastButtons.Add(broadcastBtn);
            actions.Children.Add(broadcastBtn);
            OverflowToolbarPanel.SetKeep(broadcastBtn, 2);
            TerminalManager.Controls.Icon.SetData(broadcastBtn, IconOf("broadcast"));

            // Snippets send a saved command to the terminal; not offered for gateway or WinRM sessions.
            if (!pamGateway && !string.Equals(c.Type, "winrm", StringComparison.OrdinalIgnoreCase))
            {
                var snippetsBtn = new Button { Content = LocalizationService.T("Snippets"),
                    Style = (Style)Application.Current.FindResource("TerminalDarkBtn"), Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = LocalizationService.T("Send a saved command to this terminal") };
                snippetsBtn.Click += (_, _) =>
                {
                    // Does nothing until tabState exists. The snippets menu is shown at the button
                    // itself.
                    if (tabState != null) ShowSnippetsMenu(snippetsBtn, tabState);
                };
                actions.Children.Add(snippetsBtn);
                OverflowToolbarPanel.SetKeep(snippetsBtn, 1);
                TerminalManager.Controls.Icon.SetData(snippetsBtn, IconOf("code"));
            }
        }
        // These four are added to every tab, whatever its type. Disconnect and Minimize get the
        // largest keep value.
        actions.Children.Add(fullscreenBtn);
        actions.Children.Add(extraFullscreenBtn);
        actions.Children.Add(toolbarDisconnectBtn);
        actions.Children.Add(minimizeBtn);
        OverflowToolbarPanel.SetKeep(fullscreenBtn, 6);
        TerminalManager.Controls.Icon.SetData(fullscreenBtn, IconOf("full-window"));
        OverflowToolbarPanel.SetKeep(extraFullscreenBtn, 5);
        TerminalManager.Controls.Icon.SetData(extraFullscreenBtn, IconOf("full-screen"));
        OverflowToolbarPanel.SetKeep(toolbarDisconnectBtn, int.MaxValue);
        OverflowToolbarPanel.SetKeep(minimizeBtn, int.MaxValue);

        // Column 0 is auto-sized for the caption and column 1 takes the remaining width for the
        // action buttons.
        var toolbarContent = new Grid();
        toolbarContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbarContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(actions, 1);
        toolbarContent.Children.Add(actions);

        // Only ARD tabs get the diagnostics overlay toggle, first among the actions.
        ToggleButton? ardDebugBtn = null;
        // Inserted at index 0, so it comes before reconnect. Its initial check state comes from
        // the saved diagnostics-overlay setting.
        if (string.Equals(c.Type, "ard", StringComparison.OrdinalIgnoreCase))
        {
            ardDebugBtn = new ToggleButton { Content = LocalizationService.T("Debug"),
                Style = (Style)Application.Current.FindResource("TerminalToggleBtn"), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Show the live session diagnostics over the picture"),
                IsChecked = SettingsService.Load().ArdDiagnosticsOverlay };
            actions.Children.Insert(0, ardDebugBtn);
            OverflowToolbarPanel.SetKeep(ardDebugBtn, 7);
            TerminalManager.Controls.Icon.SetData(ardDebugBtn, IconOf("debug"));
        }

        // Gateway indicator chips beside the caption, both collapsed at first: command control
        // for terminal sessions, view only for VNC sessions.
        Border? pamCommandControlChip = null, pamViewOnlyChip = null;
        // Stays the plain caption unless a gateway chip is built. In that case the caption and the
        // chip share a horizontal stack.
        FrameworkElement captionHost = toolbarTitle;
        if (pamGateway && terminalTools)
        {
            var pamChipLabel = new TextBlock { Text = LocalizationService.T("Command control is on"),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center }.Bind(
                TextBlock.ForegroundProperty, "Brush.PrimaryText");
            pamCommandControlChip = new Border { Child = pamChipLabel,
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed }.Bind(
                Border.BackgroundProperty, "Brush.PrimaryTint");
            captionHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Children = { toolbarTitle, pamCommandControlChip } };
        }
        else if (pamGateway && content is VncControl)
        {
            var chipLabel = new TextBlock { Text = LocalizationService.T("View only"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center }.Bind(
                TextBlock.ForegroundProperty, "Brush.PrimaryText");
            pamViewOnlyChip = new Border { Child = chipLabel,
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed }.Bind(
                Border.BackgroundProperty, "Brush.PrimaryTint");
            captionHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Children = { toolbarTitle, pamViewOnlyChip } };
        }
        // No column is set, so the caption host lands in column 0, the auto-sized one.
        toolbarContent.Children.Add(captionHost);

        // The toolbar grid is wrapped by SessionToolbarFrame. The result sits in row 0 of the tab
        // and is stored as Toolbar.
        var toolbar = SessionToolbarFrame(toolbarContent);

        // Stretched so the session fills whichever grid cell it ends up in.
        content.HorizontalAlignment = HorizontalAlignment.Stretch;
        content.VerticalAlignment = VerticalAlignment.Stretch;
        FrameworkElement body = content;

        // The files side panel sits to the right of the session, separated by a
        // draggable splitter. SftpPanel.EnsureStarted runs on the first toggle, so the
        // panel only connects once it is opened.
        if (sidePanel != null && filesBtn != null)
        {
            var sideGrid = new Grid();
            sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinition sideCol;
            // The panel column starts at width 0. The content column is star-sized and the
            // splitter column auto-sized, so a closed panel takes no space.
            sideGrid.ColumnDefinitions.Add(sideCol = new ColumnDefinition { Width = new GridLength(0) });
            var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch, Visibility = Visibility.Collapsed }
                .Bind(Panel.BackgroundProperty, "Brush.Border");
            sidePanel.Visibility = Visibility.Collapsed;
            Grid.SetColumn(content, 0);
            Grid.SetColumn(splitter, 1);
            Grid.SetColumn(sidePanel, 2);
            sideGrid.Children.Add(content);
            sideGrid.Children.Add(splitter);
            sideGrid.Children.Add(sidePanel);

            // Each open resets the column to SidebarDefaultWidth, so a width dragged earlier is
            // not kept across toggles. The cast means EnsureStarted is called only when the panel
            // is an SftpPanel.
            filesBtn.Checked += (_, _) => { sideCol.Width = new GridLength(SidebarDefaultWidth); splitter.Visibility = Visibility.Visible; sidePanel.Visibility = Visibility.Visible; (sidePanel as TerminalManager.Controls.SftpPanel)?.EnsureStarted(); };
            // Closing zeroes the column and collapses the splitter and the panel.
            filesBtn.Unchecked += (_, _) => { sideCol.Width = new GridLength(0); splitter.Visibility = Visibility.Collapsed; sidePanel.Visibility = Visibility.Collapsed; };

            FrameworkElement withSide = sideGrid;
            // The AI column wraps the whole session-plus-files grid, so the two panels resize
            // independently.
            if (aiBtn != null && aiPanel != null)
            {
                // Three columns: session with side panel, splitter, AI chat — own splitter and own
                // column width, independent of the side panel.
                var outerGrid = new Grid();
                // MinWidth 200 keeps the session column at least 200 pixels wide while the AI
                // splitter is dragged.
                outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
                outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var aiSplitterLocal = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch, Visibility = Visibility.Collapsed,
                    ResizeDirection = GridResizeDirection.Columns,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ShowsPreview = true }.Bind(Panel.BackgroundProperty, "Brush.Border");
                var aiCol = new ColumnDefinition { Width = new GridLength(0) };
                outerGrid.ColumnDefinitions.Add(aiCol);

                // Kept for the tab state.
                aiColumn = aiCol;
                aiColumnSplitter = aiSplitterLocal;

                aiPanel.Visibility = Visibility.Collapsed;

                Grid.SetColumn(sideGrid, 0);
                Grid.SetColumn(aiSplitterLocal, 1);
                Grid.SetColumn(aiPanel, 2);
                outerGrid.Children.Add(sideGrid);
                outerGrid.Children.Add(aiSplitterLocal);
                outerGrid.Children.Add(aiPanel);
                withSide = outerGrid;

                var panelLocal = aiPanel;
                // If EnsureAiKeyConfigured returns false, the handler stops before widening the
                // column, so the panel stays hidden.
                aiBtn.Checked += (_, _) =>
                {
                    if (!EnsureAiKeyConfigured(aiBtn)) return;
                    // The 280-pixel minimum is set only while the panel is open. The width is then
                    // restored from the value saved under aiPanelKey.
                    aiCol.MinWidth = 280;
                    aiCol.Width = new GridLength(LoadAiPanelWidth(aiPanelKey));
                    aiSplitterLocal.Visibility = Visibility.Visible;
                    panelLocal.Visibility = Visibility.Visible;
                    // tabState is non-null by the time auto-open fires, because IsChecked is set
                    // only after it is assigned.
                    if (tabState != null) EnsureAiAgent(tabState);
                    panelLocal.FocusInput();
                };
                aiBtn.Unchecked += (_, _) =>
                {
                    // The width is saved before the column is zeroed, so the stored value is the
                    // one the user last saw.
                    PersistAiPanelWidth(aiPanelKey, aiCol.ActualWidth);
                    // MinWidth is cleared first. Otherwise WPF would clamp the column to 280 even
                    // with Width set to 0.
                    aiCol.MinWidth = 0;
                    aiCol.Width = new GridLength(0);
                    aiSplitterLocal.Visibility = Visibility.Collapsed;
                    panelLocal.Visibility = Visibility.Collapsed;
                };
                // Also saves the width at the end of each drag, so a resize survives even if the
                // panel is never toggled off.
                aiSplitterLocal.DragCompleted += (_, _) => PersistAiPanelWidth(aiPanelKey, aiCol.ActualWidth);
            }

            // Fires the Checked handler above before tabState exists. That handler never touches
            // tabState.
            if (openSidePanel) filesBtn.IsChecked = true; // SftpPanel.EnsureStarted runs via Checked
            body = withSide;
        }

        // Without a side panel, the AI chat gets its own column beside the session — a WinRM
        // terminal or a remote display.
        bool winRmTab = string.Equals(c.Type, "winrm", StringComparison.OrdinalIgnoreCase);
        // Covers a WinRM terminal without a files panel, or a remote-display session that supports
        // the assistant.
        if (sidePanel == null && aiBtn != null && aiPanel != null)
        {
            var sideGrid = new Grid();
            sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
            sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var aiSplitterLocal = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch, Visibility = Visibility.Collapsed,
                ResizeDirection = GridResizeDirection.Columns,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                ShowsPreview = true }.Bind(Panel.BackgroundProperty, "Brush.Border");
            var aiCol = new ColumnDefinition { Width = new GridLength(0) };
            sideGrid.ColumnDefinitions.Add(aiCol);
            aiColumn = aiCol;
            aiColumnSplitter = aiSplitterLocal;

            aiPanel.Visibility = Visibility.Collapsed;
            Grid.SetColumn(content, 0);
            Grid.SetColumn(aiSplitterLocal, 1);
            Grid.SetColumn(aiPanel, 2);
            sideGrid.Children.Add(content);
            sideGrid.Children.Add(aiSplitterLocal);
            sideGrid.Children.Add(aiPanel);
            body = sideGrid;

            var panelLocal = aiPanel;
            aiBtn.Checked += (_, _) =>
            {
                if (!EnsureAiKeyConfigured(aiBtn)) return;
                aiCol.MinWidth = 280;
                aiCol.Width = new GridLength(LoadAiPanelWidth(aiPanelKey));
                aiSplitterLocal.Visibility = Visibility.Visible;
                panelLocal.Visibility = Visibility.Visible;
                if (tabState != null)
                {
                    // WinRM tabs get the terminal agent; any other tab reaching this branch came
                    // through the remote-display branch and gets the RDP agent.
                    if (winRmTab) EnsureAiAgent(tabState);
                    else EnsureRdpAiAgent(tabState);
                }
                panelLocal.FocusInput();
            };
            aiBtn.Unchecked += (_, _) =>
            {
                PersistAiPanelWidth(aiPanelKey, aiCol.ActualWidth);
                aiCol.MinWidth = 0;
                aiCol.Width = new GridLength(0);
                aiSplitterLocal.Visibility = Visibility.Collapsed;
                panelLocal.Visibility = Visibility.Collapsed;
            };
            aiSplitterLocal.DragCompleted += (_, _) => PersistAiPanelWidth(aiPanelKey, aiCol.ActualWidth);
        }

        // Row 0 is auto-sized for the toolbar; row 1 takes the rest for the session area.
        var hostHeaderRow = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(0) };
        hostHeaderRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        hostHeaderRow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(toolbar, 0);

        // Holds the body and, on top of it, the lost-connection overlay. It is stored on the tab
        // state as SplitHost.
        var splitHost = new Grid();
        splitHost.Children.Add(body);
        Grid.SetRow(splitHost, 1);

        hostHeaderRow.Children.Add(toolbar);
        hostHeaderRow.Children.Add(splitHost);
        var lostCard = new LostConnectionCard();
        var lostOverlay = BuildLostOverlay(lostCard);
        // ZIndex 1 draws the overlay above the body, which shares the same grid cell.
        Panel.SetZIndex(lostOverlay, 1);
        splitHost.Children.Add(lostOverlay);

        var tabStyle = (Style)Application.Current.FindResource("TerminalTabItem");
        var tabItem = new TabItem { Header = header, Content = hostHeaderRow, Style = tabStyle,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch };
        // Keeps the tab item's automation name in step with the title text.
        TabAutomationName.FollowTitle(tabItem, title);
        // Filled in here so the handlers wired up above can reach the tab state.
        tabState = new ConnectionTabState
        {
            Client = c,
            Terminal = content as TerminalControl,
            RdpSession = content as IRemoteDisplaySession,
            TabItem = tabItem, FullscreenButton = fullscreenBtn, ExtraFullscreenButton = extraFullscreenBtn, MinimizeButton = minimizeBtn,
            Toolbar = toolbar, ToolbarTitle = toolbarTitle, TitleIcon = typeBadge, TitleMark = mark,
            VaultEnabled = VaultEnabledForCurrentDb(),
            FilesButton = filesBtn, BroadcastButton = broadcastBtn, AiButton = aiBtn, AiPanel = aiPanel,
            AiColumn = aiColumn, AiColumnSplitter = aiColumnSplitter,
            ArdDebugButton = ardDebugBtn,
            PamFilesButton = pamFilesBtn,
            PamCommandControlChip = pamCommandControlChip, PamViewOnlyChip = pamViewOnlyChip,
        };
        // Auto-open is applied only here, after tabState is set, so the Checked handler can start
        // the agent.
        if (autoOpenAi && aiBtn != null) aiBtn.IsChecked = true;
        // One local function serves the close X, the toolbar Disconnect, middle-click and the
        // Close menu item.
        void CloseThisTab() => CloseTabAsked(tabState, null);
        closeBtn.Click += (_, _) => CloseThisTab();
        toolbarDisconnectBtn.Click += (_, _) => CloseThisTab();
        OnMiddleClick(tabItem, CloseThisTab);
        // Ignored while the tab is detached. Full screen in that case goes through the other
        // button's handler below.
        fullscreenBtn.Click += (s, e) => { if (!tabState.IsDetached) Fullscreen_Click(s, e); };

        // A detached tab toggles full screen on its own window.
        extraFullscreenBtn.Click += (s, e) =>
        {
            // A detached tab is expected to have a Window here; the null-forgiving operator
            // assumes it.
            if (tabState.IsDetached) tabState.Window!.ToggleFullScreen();
            else ExtraFullscreen_Click(s, e);
        };

        tabState.PinIcon = pinIcon;
        tabState.StatusDot = statusDot;
        tabState.LabelStripe = labelStripe;
        tabState.TitleText = title;
        tabState.ReconnectOverlay = lostOverlay;
        tabState.Body = body;
        // Gets the split host, the raw content and the composed body, so the connecting card can
        // be placed over them.
        AddConnectingCard(tabState, splitHost, content, body);

        // Track the terminal's size for the status bar.
        if (content is TerminalControl terminal)
        {
            // Dispatcher.InvokeAsync runs the update on the window's thread. The columns and rows
            // are cast to int before being stored and shown in the status bar.
            terminal.ResizeReceived += (columns, rows) => Dispatcher.InvokeAsync(() =>
            {
                tabState.Columns = (int)columns;
                tabState.Rows = (int)rows;
                UpdateStatusBar();
            });
        }

        // Refreshes the status bar once the new tab's state is in place.
        UpdateStatusBar();
        tabState.SplitHost = splitHost;
        tabState.LostCard = lostCard;
        // ReconnectFromCard returns false when no countdown is running. The button then falls back
        // to a normal reconnect.
        lostCard.PrimaryClicked += () =>
        {
            // While a countdown runs, the primary button reconnects at once.
            if (!ReconnectFromCard(tabState.AutoReconnect))
                ReconnectTab(tabState, false, true);
        };
        lostCard.SecondaryClicked += () =>
        {
            // While a countdown runs, the secondary button stops retrying; otherwise it
            // closes the tab.
            if (!CancelCountdown(tabState.AutoReconnect)) CloseDeadTab(tabState);
        };

        // Tab context menu.
        var duplicateItem = new MenuItem { Header = LocalizationService.T("Duplicate") };
        // The "Duplicate with cwd" item is shown only for ssh tabs. Both duplicate items are
        // hidden for gateway sessions.
        duplicateItem.Click += async (_, _) => await DuplicateTab(tabState, false);
        var duplicatePreservingItem = new MenuItem { Header = LocalizationService.T("Duplicate with cwd") };
        duplicatePreservingItem.Click += async (_, _) => await DuplicateTab(tabState, true);
        duplicatePreservingItem.Visibility = string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        if (pamGateway) // a PAM session has one already on screen; re-dialling it would only check the account out again
        {
            duplicateItem.Visibility = Visibility.Collapsed;
            duplicatePreservingItem.Visibility = Visibility.Collapsed;
        }
        var saveAsItem = new MenuItem { Header = LocalizationService.T("Save as connection") };
        saveAsItem.Click += async (_, _) => await SaveQuickConnectAsConnection(tabState);
        // Visibility is set now from the original client's id, and it is recomputed from
        // tabState.Client each time the menu opens.
        saveAsItem.Visibility = QuickConnectSaveAs.Offers(c.Id, _quickConnectIds)
            ? Visibility.Visible : Visibility.Collapsed;
        var resetItem = new MenuItem { Header = LocalizationService.T("Reset"),
            ToolTip = LocalizationService.T("Reconnect this session") };
        resetItem.Click += (_, _) => ReconnectTab(tabState, false, true);
        // The header stays empty until the menu opens. It is then set to Pin or Unpin from
        // IsPinned.
        var pinItem = new MenuItem();
        pinItem.Click += (_, _) => TogglePinTab(tabState);
        var closeItem = new MenuItem { Header = LocalizationService.T("Close") };
        closeItem.Click += (_, _) => CloseThisTab();
        var menu = new ContextMenu();
        menu.Items.Add(duplicateItem);
        menu.Items.Add(duplicatePreservingItem);
        menu.Items.Add(saveAsItem);
        menu.Items.Add(resetItem);
        menu.Items.Add(pinItem);
        // The detach item sits after Pin and before the separator and Close.
        AddDetachMenuItem(menu, tabState);
        menu.Items.Add(new Separator());
        menu.Items.Add(closeItem);
        menu.Opened += (_, _) =>
        {
            pinItem.Header = tabState.IsPinned
                ? LocalizationService.T("Unpin")
                : LocalizationService.T("Pin");
            saveAsItem.Visibility = QuickConnectSaveAs.Offers(tabState.Client.Id, _quickConnectIds)
                ? Visibility.Visible : Visibility.Collapsed;
        };
        header.ContextMenu = menu;
        tabState.PinMenuItem = pinItem;

        // A transparent hit background makes the whole tab header right-clickable
        // (WPF never hit-tests pixels with no paint).
        header.Background = Brushes.Transparent;

        // Right-clicks on the tab outside the header open the header's menu too.
        tabItem.MouseRightButtonUp += (_, e) =>
        {
            // Skips events that are already handled, sources that are not visuals, and clicks
            // inside the header, which opens its own ContextMenu. Other right-clicks show the menu
            // anchored to the header.
            if (e.Handled || e.OriginalSource is not System.Windows.Media.Visual v
                || v.IsDescendantOf(header)) return;
            e.Handled = true;
            menu.PlacementTarget = header;
            menu.IsOpen = true;
        };

        // Rearrange the tab strip by dragging with the left mouse button.
        tabItem.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Records the pressed tab and its start position in the window's shared drag fields.
            // _tabDragActive is cleared so each press starts as a fresh drag candidate.
            _tabDragItem = tabItem;
            _tabDragStart = TabDragScreen.PositionIn(e, ConnectionTabsCtrl);
            _tabDragActive = false;
        };

        // Adopt the dial window that was waiting for this connection.
        if (existing != null)
            ClaimWaitingWindow(tabState, existing);
        // Runs after the dial window is claimed. The tab is adopted into the automatic attempt
        // first and then handed to the awaiting panes.
        AdoptIntoAutomaticAttempt(tabState);
        GiveAwaitingPanes(tabState);
        return tabState;
    }
}
