using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        #region Connect, hotkeys and Quick Connect

        /// <summary>
        /// Dials one saved connection: the access and routing checks come first, then a credential
        /// prompt if one is needed, then the per-protocol dial. Every early return leaves nothing
        /// dialled and nothing saved. When openSftp is set, an SSH row opens a file-transfer
        /// session instead of a shell.
        /// </summary>
        private void HandleConnect(Client c, bool openSftp = false)
        {
            // A PAM gateway database takes its own connect path; none of the checks or prompts
            // below apply to it.
            if (_vm.Db.IsPamGateway)
            {
                _ = ConnectPamAsync(c);
                return;
            }

            if (_vm.CredentialAccessBlocked(c))
            {
                // While an automatic reconnect is running, no dialog may pop up, so the attempt
                // just stops quietly.
                if (AutoReconnectGate.RefusePrompt())
                {
                    return;
                }
                AppDialog.Show(
                    LocalizationService.T("This connection uses a saved credential you don't have access to.\n\nAsk an administrator to grant you Read access to the required credential folder."),
                    LocalizationService.T("Credential access denied"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // BURSUlink routing: every endpoint must confirm the path it's about to dial,
            // before any credential prompt or dial.
            if (!RoutingConfirmed(c))
            {
                return;
            }

            // A leg routed through an agent must be one the link can carry.
            if (LinkEndpointResolver.AgentOf(c) != null
                && !LinkEndpointResolver.CanGoThroughLink(c))
            {
                if (AutoReconnectGate.RefusePrompt())
                {
                    return;
                }
                AppDialog.Show(
                    BraromexLinkErrors.Describe(
                        new BraromexLinkException(BraromexLinkFailure.NotSupported, c.Type)),
                    LocalizationService.T("BURSUlink"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string manualUsername = null;
            string manualPassword = null;

            // Reading the stored pair before the prompts lets a stored username decide which
            // prompt is shown. A stored password skips prompting altogether.
            var (dbUser, dbPass) = _vm.GetEffectiveCredentials(c);

            // A null type counts as ssh here for the prompt decision, but the dial switch below
            // maps a null type to "" and so to RDP.
            string cType = (c.Type ?? "ssh").ToLowerInvariant();
            // These rows can authenticate without a password, so an empty stored password must not
            // force a prompt for them.
            bool authMayBeKeyOnly = c.UsesKeyAuth || c.UsesAgent
                                    || cType == "serial" || cType == "web";
            bool isVncProtocol = cType == "vnc";
            // A blank host skips the prompt; the dial below still runs with whatever credentials
            // are stored.
            if (string.IsNullOrEmpty(dbPass)
                && !string.IsNullOrWhiteSpace(c.Host)
                && !authMayBeKeyOnly)
            {
                if (AutoReconnectGate.RefusePrompt())
                {
                    return;
                }
                // Read once to decide whether the save option is offered. It is read again before
                // writing, because the row's rights can change while the modal dialog is open.
                bool canSaveBack = _vm.MayRecordOnRow(c);
                if (!string.IsNullOrWhiteSpace(dbUser) || isVncProtocol)
                {
                    // VNC-family rows carry a password and no username -- the prompt
                    // collects just that, with the write-back checkbox the username
                    // prompt below has too.
                    var pwOnly = new ManualPasswordDialog(c.Name, dbUser, canSaveBack, SecretPolicyNow()) { Owner = DialOwner };
                    if (pwOnly.ShowDialog() != true) return;
                    manualPassword = pwOnly.Password;
                    // The checkbox alone is not enough: row rights and the current secret policy
                    // are checked again at write time.
                    if (pwOnly.SaveToDatabase && _vm.MayRecordOnRow(c)
                        && CanSaveSecretNow())
                    {
                        c.Password = pwOnly.Password;
                        SaveKeepingSelection(c);
                    }
                }
                else
                {
                    // Both username and password prompt on one window.
                    var prompt = new Window
                    {
                        Title = LocalizationService.T("Credentials for {0}", c.Name),
                        Width = SessionsMinWidth, MinHeight = 300,
                        SizeToContent = SizeToContent.Height,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = DialOwner, ResizeMode = ResizeMode.NoResize,
                        Background = ThemeResource.Brush("Brush.Bg"),
                        FontFamily = ThemeResource.UiFont, FontSize = 13,
                        Icon = this.Icon
                    };
                    // Inputs match the connection & settings dialogs: a flat
                    // shell whose border is the only frame.
                    var usernameShell = new Border { Style = (Style)Application.Current.FindResource("FieldShell") };
                    // The padding keeps the text clear of the shell's rounded edges, the same as
                    // the password field, which also leaves 40 px on the right for the eye button.
                    var userBox = new TextBox
                    {
                        Style = (Style)Application.Current.FindResource("FieldInput"),
                        Padding = new Thickness(12, 0, 12, 0)
                    };
                    usernameShell.Child = userBox;
                    var passShell = new Border { Style = (Style)Application.Current.FindResource("FieldShell") };
                    var passGrid = new Grid();
                    var passBox = new PasswordBox
                    {
                        Style = (Style)Application.Current.FindResource("FieldInput"),
                        Padding = new Thickness(12, 0, 40, 0)
                    };
                    // The revealed side: the 40 px right inset keeps text clear of the eye.
                    var passPlain = new TextBox
                    {
                        Style = (Style)Application.Current.FindResource("FieldInput"),
                        Padding = new Thickness(12, 0, 40, 0),
                        Visibility = Visibility.Collapsed
                    };
                    var showPassBtn = new System.Windows.Controls.Primitives.ToggleButton
                    {
                        Style = (Style)Application.Current.FindResource("RevealToggle")
                    };
                    // The order sets the z-order: the toggle is added last so it sits on top of
                    // both password views and stays clickable.
                    passGrid.Children.Add(passBox);
                    passGrid.Children.Add(passPlain);
                    passGrid.Children.Add(showPassBtn);
                    passShell.Child = passGrid;
                    // Revealing copies the masked value into the plain box, and hiding copies it
                    // back. Edits made in either view therefore survive a toggle.
                    showPassBtn.Checked += (_, _) => { passPlain.Text = passBox.Password; passPlain.Visibility = Visibility.Visible; passBox.Visibility = Visibility.Collapsed; };
                    showPassBtn.Unchecked += (_, _) => { passBox.Password = passPlain.Text; passBox.Visibility = Visibility.Visible; passPlain.Visibility = Visibility.Collapsed; };
                    // There are eight auto rows: title, two label/field pairs, the save checkbox,
                    // its hint, and the buttons. Rows 5 and 6 stay empty when saving is not
                    // offered.
                    var panel = new Grid { Margin = new Thickness(24) };
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    panel.Children.Add(new TextBlock { Text = LocalizationService.T("Connect to {0}", c.Name), Foreground = ThemeResource.Brush("Brush.TextPrimary"), FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });
                    Grid.SetRow(panel.Children[^1], 0);
                    panel.Children.Add(new TextBlock { Text = LocalizationService.T("Username"), Foreground = ThemeResource.Brush("Brush.TextMuted"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
                    Grid.SetRow(panel.Children[^1], 1);
                    panel.Children.Add(usernameShell);
                    Grid.SetRow(panel.Children[^1], 2);
                    usernameShell.Margin = new Thickness(0, 0, 0, 12);
                    panel.Children.Add(new TextBlock { Text = LocalizationService.T("Password"), Foreground = ThemeResource.Brush("Brush.TextMuted"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
                    Grid.SetRow(panel.Children[^1], 3);
                    panel.Children.Add(passShell);
                    Grid.SetRow(panel.Children[^1], 4);
                    passShell.Margin = new Thickness(0, 0, 0, 12);
                    passShell.VerticalAlignment = VerticalAlignment.Top;

                    // Offer to save only where the row may record credentials.
                    CheckBox saveCheck = null;
                    if (canSaveBack)
                    {
                        saveCheck = new CheckBox
                        {
                            Content = LocalizationService.T("Save these credentials for this connection"),
                            Foreground = ThemeResource.Brush("Brush.TextMuted"), FontSize = 12,
                            Margin = new Thickness(0, 0, 0, 4)
                        };
                        panel.Children.Add(saveCheck);
                        Grid.SetRow(panel.Children[^1], 5);
                        var policy = SecretPolicyNow();
                        // The checkbox is still shown but disabled, so the hint below can explain
                        // why saving is not possible.
                        if (!policy.Allowed)
                        {
                            saveCheck.IsEnabled = false;
                        }
                        panel.Children.Add(new TextBlock
                        {
                            Text = policy.Allowed
                                ? LocalizationService.T("The username and password will be encrypted and stored in the database.\nYou won't need to enter them again on any computer that uses this database.")
                                : LocalizationService.T(policy.Hint),
                            Foreground = ThemeResource.Brush("Brush.TextHint"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 12)
                        });
                        Grid.SetRow(panel.Children[^1], 6);
                    }

                    var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                    var cancelBtn = new Button { Content = LocalizationService.T("Cancel"), Style = (Style)Application.Current.FindResource("SecondaryBtn"), Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
                    var okBtn = new Button { Content = LocalizationService.T("Connect"), Style = (Style)Application.Current.FindResource("PrimaryBtn"), Padding = new Thickness(20, 8, 20, 8), IsDefault = true };
                    btns.Children.Add(cancelBtn); btns.Children.Add(okBtn);
                    panel.Children.Add(btns);
                    Grid.SetRow(panel.Children[^1], 7);

                    // Closing the window with the title-bar X leaves result false, which is
                    // treated the same as Cancel.
                    bool result = false;
                    bool saveCreds = false;
                    cancelBtn.Click += (_, _) => prompt.Close();
                    // This reads whichever password view is showing, so text typed in the plain
                    // box counts even while the reveal toggle is on.
                    okBtn.Click += (_, _) => { manualUsername = userBox.Text; manualPassword = showPassBtn.IsChecked == true ? passPlain.Text : passBox.Password; saveCreds = saveCheck?.IsChecked == true; result = true; prompt.Close(); };
                    // Enter in the username box submits through the same Click handler, so the
                    // values are captured the same way as with the OK button.
                    userBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) okBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
                    prompt.Content = panel;
                    prompt.ShowDialog();
                    if (!result) return;

                    // Both the username and the password are written, because this branch only
                    // runs when no username was stored.
                    if (saveCreds && _vm.MayRecordOnRow(c)
                        && CanSaveSecretNow())
                    {
                        c.Username = manualUsername;
                        c.Password = manualPassword;
                        SaveKeepingSelection(c);
                    }
                }
            }

            // Typed values take precedence; a null means no prompt was shown, so the stored value
            // is used.
            string username = manualUsername ?? dbUser;
            string password = manualPassword ?? dbPass;

            // Quick-connect rows remember the login typed for them.
            if (manualPassword != null && _quickConnectIds.Contains(c.Id))
                _quickConnectLogins[c.Id] = (username ?? "", manualPassword);

            // A remembered startup command may be about to run — the operator
            // may skip it for this one session.
            StartupCommandAnswer? skipChoice = null;
            // The startup-command question only applies to a new SSH shell. It is skipped for SFTP
            // and when a terminal for this row is already open.
            if (!openSftp
                && string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase)
                && !SshTerminalOpen(c))
            {
                skipChoice = AskStartupCommand(c);
                if (skipChoice == StartupCommandAnswer.Cancel)
                    return;
            }

            // A dial shows a placeholder node for its own lifetime.
            var placeholder = BeginConnectingPlaceholder(c);
            // Stays null if the switch throws before a task exists. The finally block and the
            // quick-connect cleanup both handle that null.
            Task pending = null;
            try
            {
                switch ((c.Type ?? "").ToLowerInvariant())
                {
                    case "ssh":
                        if (openSftp)
                            // A file transfer, not a shell, opening this one.
                            pending = ConnectSftpAsync(c, username, password);
                        else
                            pending = ConnectSshAsync(
                                c, username, password,
                                skipStartupCommand: skipChoice == StartupCommandAnswer.Skip);
                        break;
                    case "sftp":   pending = ConnectSftpAsync(c, username, password); break;
                    case "telnet": pending = ConnectTelnetAsync(c, username, password); break;
                    case "serial": pending = ConnectSerialAsync(c); break;
                    case "web": case "http": case "https":
                        pending = ConnectWebAsync(c); break;
                    case "ftp": case "ftps": pending = ConnectFtpAsync(c, username, password); break;
                    case "vnc":    pending = ConnectVncAsync(c, password); break;
                    case "winrm":
                        // Marks which row has a WinRM dial in progress. The continuation clears
                        // the marker only if it still names this row, so a later dial's marker is
                        // not wiped.
                        _winRmDialStartedFor = c.Id;
                        // Drop the marker once this dial settles.
                        pending = ConnectWinRmAsync(c, username, password)
                            .ContinueWith(_ =>
                            {
                                if (_winRmDialStartedFor == c.Id)
                                    _winRmDialStartedFor = null;
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        break;
                    case "ard":    pending = ConnectArdAsync(c, username, password); break;
                    default:       pending = ConnectRdpAsync(c, username, password); break;
                }
            }
            finally
            {
                // Fires when the dial settles, and detaches at once when the
                // method throws synchronously.
                WatchConnectingPlaceholder(placeholder, pending);
            }

            // The session has been handed the password; the remembered
            // quick-connect login is dropped once the dial settles.
            if (_quickConnectLogins.ContainsKey(c.Id))
            {
                // If no task was created, nothing will settle later, so the remembered login is
                // dropped right away.
                if (pending == null)
                    ForgetQuickConnectLogin(c.Id);
                else
                    pending.ContinueWith(
                        _ => ForgetQuickConnectLogin(c.Id),
                        TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Whether a typed secret may be written to the database now: the same rule that
        /// opens or closes the editors' secret fields.
        /// </summary>
        private bool CanSaveSecretNow() => SecretPolicyNow().Allowed;

        /// <summary>
        /// Every endpoint of <paramref name="c"/>'s effective route must confirm its
        /// path before anything dials.
        /// </summary>
        private bool RoutingConfirmed(Client c)
        {
            // Unknown ids are resolved against the visible rows only; a row that is not visible
            // resolves to null.
            var chain = ConnectionRoutingPins.RoutingChain(c, id =>
                _vm.VisibleClients.FirstOrDefault(x => x.Id == id));
            // The target comes first, then its jump hosts, and the first refusal stops the loop.
            // Routes checked before the refusal may already have been pinned.
            for (int i = 0; i < chain.Count; i++)
            {
                if (!ConfirmRouting(chain[i], jumpHost: i > 0))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The stored twin of <paramref name="draft"/>: matched by Id, falling back to
        /// <see cref="Client.CopiedFromId"/>, and confirmed by Uid.
        ///
        /// When the number matches but names a DIFFERENT row, the stored row with the
        /// draft's Uid is returned instead.
        /// </summary>
        internal static Client StoredCounterpart(IEnumerable<Client> visible, Client draft)
        {
            // An unsaved copy has Id 0 and is matched through the row it was copied from.
            int subject = draft.Id != 0 ? draft.Id : draft.CopiedFromId;
            if (subject == 0)
            {
                return null;
            }
            var list = visible as IList<Client> ?? visible.ToList();
            var byId = list.FirstOrDefault(x => x.Id == subject);
            // A draft copy, or one without a Uid, cannot be verified, so the Id match is returned
            // even if it is null.
            if (draft.Id == 0 || string.IsNullOrEmpty(draft.Uid))
            {
                return byId; // no identity to check -- trust the Id
            }
            if (byId != null && string.Equals(byId.Uid, draft.Uid, StringComparison.Ordinal))
            {
                return byId;
            }
            // The Id points at a different row, which can happen after ids are reused; the Uid
            // decides instead. This returns null if no row carries that Uid.
            return list.FirstOrDefault(x => string.Equals(x.Uid, draft.Uid, StringComparison.Ordinal));
        }

        private bool ConfirmRouting(Client c, bool jumpHost)
        {
            if (!RoutingPinApplies(c))
            {
                return true;
            }
            string key = ConnectionRoutingPins.PinKey(c);
            var session = ConnectionRoutingPins.Of(c);
            var pinned = ConnectionRoutingPins.Get(key);
            // There is no earlier route to compare against, so the first connect is accepted
            // silently and becomes the reference.
            if (pinned == null)
            {
                // First connect: pin the route in force.
                ConnectionRoutingPins.Pin(key, session);
                return true;
            }
            var kind = ConnectionRoutingPins.Compare(pinned, session);
            if (kind == RoutingChangeKind.None)
            {
                // An adopted pin re-saves itself at the first matching connect.
                if (ConnectionRoutingPins.NeedsAdoption(pinned))
                {
                    ConnectionRoutingPins.Pin(key, session);
                }
                return true;
            }
            // A changed route needs an explicit human decision, so an automatic reconnect refuses
            // instead of prompting.
            if (AutoReconnectGate.RefusePrompt())
            {
                return false;
            }
            var dlg = new RoutingChangePromptDialog(
                c.Name, pinned, session, kind, jumpHost, AppLinkSession.Value.AgentNameOf)
            {
                Owner = AppDialog.ActiveOwner() ?? this
            };
            dlg.ShowDialog();
            if (!dlg.Accepted)
            {
                return false;
            }
            // Once accepted, the new route becomes the pin, so the same route is not asked about
            // again.
            ConnectionRoutingPins.Pin(key, session);
            return true;
        }

        private bool RoutingPinApplies(Client c)
        {
            // Cloud only -- a local install has no multiple routes to disagree about --
            // and real rows only, so transient draft edits never become pins before Save.
            return _vm.Db.IsBraromexCloud && (c.Id >= 0 || !string.IsNullOrWhiteSpace(c.Uid));
        }

        /// <summary>
        /// Whether <paramref name="element"/> is <paramref name="ancestor"/> or lies
        /// beneath it in the visual or logical tree.
        /// </summary>
        /// <param name="element">The element to check.</param>
        /// <param name="ancestor">The ancestor to test against.</param>
        /// <returns>True when <paramref name="element"/> is <paramref name="ancestor"/> or lies beneath it.</returns>
        private static bool IsInside(DependencyObject element, DependencyObject ancestor)
        {
            var current = element;
            while (current != null)
            {
                if (ReferenceEquals(current, ancestor)) return true;
                // Visual parents are preferred, with a fallback to logical parents, so content
                // elements and popups that are not in the visual tree still find their way to the
                // ancestor.
                current = current is Visual or Visual3D
                    ? (VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
                    : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }

        private void HandleGlobalHotkeys(object sender, KeyEventArgs e)
        {
            // Hotkeys are off while a credential write is held. Settings are read again on every
            // key press, so a change to the toggle takes effect without a restart.
            if (e.Handled || CredentialWrites.Held
                || !SettingsService.Load().HotkeysEnabled)
            {
                return;
            }
            // F5: refresh the catalog, where RefreshesCatalog says the key applies.
            if (e.Key == Key.F5
                && RefreshesCatalog(e.Key, Keyboard.Modifiers, e.IsRepeat,
                    KeyIsInSession(e.OriginalSource as DependencyObject)))
            {
                e.Handled = true;
                // This is fire-and-forget; the key handler does not wait for the refresh.
                RefreshCatalogAsync();
                return;
            }

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Every shortcut below is a Ctrl chord.
            if (!ctrl)
            {
                return;
            }

            // A web page host owns its own Ctrl+F/K/L while it has keyboard focus.
            if (e.Key is Key.F or Key.K or Key.L
                && ActiveTabState?.WebTab is { } webTab
                && (webTab.IsKeyboardFocusWithin
                    || IsInside(e.OriginalSource as DependencyObject, webTab)))
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Tab:
                case Key.PageDown:
                    e.Handled = true;
                    // Ctrl+Shift+Tab goes back, and Ctrl+Tab and Ctrl+PageDown go forward.
                    CycleTab(e.Key == Key.Tab && shift ? -1 : 1);
                    break;
                case Key.PageUp:
                    e.Handled = true;
                    CycleTab(-1);
                    break;
                case Key.T:
                    // PAM ignores New connection (AddClient would
                    // silently do nothing) -- leave the chord
                    // unhandled rather than claim it.
                    if (_vm.Db?.IsPamGateway != true)
                    {
                        e.Handled = true;
                        AddClient_Click(this, e);
                    }
                    break;
                case Key.W:
                    if (ActiveTabState is { } active)
                    {
                        e.Handled = true;
                        CloseTabAsked(active, null);
                    }
                    break;
                case Key.K:
                    // Inside an open session the chord belongs to the session.
                    if (ActiveTabState != null
                        && (ConnectionTabsCtrl.IsKeyboardFocusWithin
                            || IsInside(e.OriginalSource as DependencyObject, ConnectionTabsCtrl)))
                    {
                        break;
                    }
                    e.Handled = true;
                    OpenCommandPalette();
                    break;
                case Key.F:
                    e.Handled = true;
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    break;
                case Key.L:
                    e.Handled = true;
                    LockVaultNow();
                    break;
                // Ctrl+1 to Ctrl+9 map to indexes 0 to 8; a number beyond the open tabs does
                // nothing.
                case >= Key.D1 and <= Key.D9:
                    e.Handled = true;
                    // This relies on D1 to D9 being consecutive values in the Key enum.
                    SelectTabByIndex(e.Key - Key.D1);
                    break;
            }
        }

        /// <summary>
        /// Whether a key press re-reads the connection catalogue: a plain F5, not held down, typed
        /// outside an open session (there the key belongs to the remote side), while the database
        /// has a catalogue to read again — the PAM gateway's or the hosted database's.
        /// </summary>
        private bool RefreshesCatalog(Key key, ModifierKeys modifiers, bool isRepeat, bool inSession) =>
            key == Key.F5 && modifiers == ModifierKeys.None && !isRepeat && !inSession
            && _vm.Db is { } db && (db.PamSession is { IsEnded: false } || db.IsBraromexCloud);

        /// <summary>
        /// Whether a key comes from inside an open session: the tabs area holds the keyboard focus
        /// or the key's source lies beneath it.
        /// </summary>
        private bool KeyIsInSession(DependencyObject source) =>
            ActiveTabState != null
            && (ConnectionTabsCtrl.IsKeyboardFocusWithin || IsInside(source, ConnectionTabsCtrl));

        /// <summary>
        /// Reads the connection catalogue again and rebuilds the list from it. The PAM gateway's
        /// is read through <see cref="ReadPamCatalogNowAsync"/>; the hosted database's cached copy
        /// is dropped and fetched again on a worker thread, then the layout and rows are reloaded.
        /// </summary>
        private async Task RefreshCatalogAsync()
        {
            // One refresh at a time: F5 pressed again while one runs does nothing.
            if (_vm.Db is not { } db || _catalogRefreshing) return;
            _catalogRefreshing = true;
            try
            {
                if (db.PamSession is { IsEnded: false })
                {
                    await ReadPamCatalogNowAsync();
                    return;
                }
                if (!db.IsBraromexCloud) return;
                db.InvalidateCloudCatalog();
                await db.PrewarmCatalogAsync();
                // The window may have closed, or another database opened, during the fetch.
                if (_windowClosed || !ReferenceEquals(_vm.Db, db)) return;
                _vm.ReloadSharedLayout();
                _vm.LoadClients();
            }
            finally
            {
                _catalogRefreshing = false;
            }
        }

        /// <summary>
        /// Cycles the selected tab pane by <paramref name="direction"/> (+1 forward, -1
        /// backward) with wraparound.
        /// </summary>
        /// <param name="direction">+1 to advance to the next pane, -1 for the previous.</param>
        private void CycleTab(int direction)
        {
            int count = ConnectionTabsCtrl.Items.Count;
            if (count == 0) return;
            // Adding count before the second modulo keeps the result non-negative. For example,
            // with count 3 and index 0, going back gives ((0-1)%3+3)%3 = 2. An index of -1,
            // meaning nothing is selected, going forward gives 0.
            int next = ((ConnectionTabsCtrl.SelectedIndex + direction) % count + count) % count;
            ConnectionTabsCtrl.SelectedIndex = next;
        }

        /// <summary>
        /// Selects the pane at zero-based <paramref name="index"/>; out-of-range indexes
        /// are ignored.
        /// </summary>
        /// <param name="index">The zero-based pane index.</param>
        private void SelectTabByIndex(int index)
        {
            if (index >= 0 && index < ConnectionTabsCtrl.Items.Count)
                ConnectionTabsCtrl.SelectedIndex = index;
        }

        /// <summary>
        /// Drops this person's unlocked credential vault and reloads the database so
        /// the lock takes effect at once. Manual trigger only (Ctrl+L). If a credential
        /// write is in flight the lock is held and run after it.
        /// </summary>
        // Locking only makes sense once a vault HAS been unlocked. When a credential
        // write is in flight, this lock intent is carried until it finishes.
        private void LockVaultNow(Window from = null)
        {
            // When Defer takes the lock, it runs later. At that point the window may already be
            // closed and `from` may already be unloaded, so both are checked when it runs.
            if (CredentialWrites.Defer("lock", () =>
                {
                    if (!_windowClosed)
                    {
                        LockVaultNow(from is { IsLoaded: true } ? from : null);
                    }
                }))
            {
                return;
            }

            var outcome = VaultPersonLock.LockNow(
                () => new DatabaseService(SettingsService.Load()));

            if (!outcome.HadVault)
            {
                return; // nothing to lock — say nothing
            }

            try
            {
                // The vault was dropped: reload so the connection catalogues follow.
                _vm.ReloadDatabase(null);
                string notice = VaultPersonLock.NoticeAfter(outcome); // null on success: it worked
                if (notice != null)
                {
                    AppDialog.Show(AppQuestionOwner(from), notice, LocalizationService.T("Security"),
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                }
                PromptForVaultAfterDatabaseChange(from);
            }
            catch
            {
                // A cancelled/failed enrolment dialog, or a DB the operator has since
                // switched away from -- a manual lock isn't itself an error to surface.
            }
        }

        // ---- Quick Connect ----

        private void QuickConnect_Click(object sender, RoutedEventArgs e) => QuickConnectFromSidebar();

        /// <summary>
        /// Dials what the sidebar's Quick Connect box holds with the protocol picked beside it.
        /// An empty box only takes the focus.
        /// </summary>
        private void QuickConnectFromSidebar()
        {
            string text = (QuickConnectHost.Text ?? "").Trim();
            if (text.Length == 0)
            {
                QuickConnectHost.Focus();
                return;
            }
            QuickConnect(text, QuickConnectProtocol());
        }

        /// <summary>
        /// Dials a typed address (<c>user@host:port</c>, or a web address) as a session-only
        /// connection: it gets an ephemeral negative id, is never saved, and is listed among the
        /// quick-connect ids so its tab offers "Save as connection". A scheme typed in the address
        /// picks the protocol; otherwise <paramref name="proto"/> does.
        /// </summary>
        private void QuickConnect(string query, string proto)
        {
            string text = (query ?? "").Trim();
            Client c;
            if (string.Equals(proto, "web", StringComparison.OrdinalIgnoreCase))
            {
                // A web address keeps its path, which the host parser refuses; the web tab reads
                // the whole address from Host.
                if (text.Length == 0) return;
                c = new Client { Id = --_ephemeralId, Uid = "", Name = text, Type = "web", Host = text,
                                 Port = Client.DefaultPort("web") };
            }
            else
            {
                var target = CommandPalette.ParseTarget(text);
                if (target == null)
                {
                    AppDialog.Show(LocalizationService.T("\"{0}\" is not a host address. Type it as user@host:port.", text),
                        LocalizationService.T("Quick Connect"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string type = target.Scheme ?? proto;
                c = new Client { Id = --_ephemeralId, Uid = "", Name = target.Host, Type = type, Host = target.Host,
                                 Port = target.PortFor(type), Username = target.User };
            }
            _quickConnectIds.Add(c.Id);
            HandleConnect(c);
        }

        /// <summary>Drops the login typed for quick-connect row <paramref name="clientId"/>.</summary>
        private void ForgetQuickConnectLogin(int clientId) => _quickConnectLogins.Remove(clientId);

        /// <summary>
        /// A reconnect closes the old tab, and the close forgets the login typed for a
        /// quick-connect row. A login still remembered for the tab's row is put on the row the
        /// reconnect dials, so the new dial uses it without asking again (an automatic reconnect
        /// may not ask at all). The row is session-only, so nothing is saved.
        /// </summary>
        private void PreserveAutoReconnectLogin(Client c, ConnectionTabState state)
        {
            if (!_quickConnectIds.Contains(state.Client.Id)
                || !_quickConnectLogins.TryGetValue(state.Client.Id, out var login))
                return;
            c.Username = login.Item1;
            c.Password = login.Item2;
        }

        /// <summary>
        /// Quick connect's "Save as connection": opens the new-connection editor on a draft of the
        /// tab's session-only row, with the login typed for it. Once saved, the tab no longer
        /// offers it.
        /// </summary>
        private async Task SaveQuickConnectAsConnection(ConnectionTabState state)
        {
            var session = state.Client;
            if (!QuickConnectSaveAs.Offers(session.Id, _quickConnectIds)) return;
            _quickConnectLogins.TryGetValue(session.Id, out var typed);
            var draft = QuickConnectSaveAs.Draft(session, typed.Item1, typed.Item2);
            if (await AddClientAsync(null, draft))
                _quickConnectIds.Remove(session.Id);
        }

        /// <summary>
        /// Wires the Quick Connect host textbox to connect on Enter, matching the
        /// expected quick-connect UX. Other keys bubble normally so autocomplete
        /// popups (if any) keep working.
        /// </summary>
        private void QuickConnectHost_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                QuickConnectFromSidebar();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reads the selected Quick Connect protocol from the sidebar combobox.
        /// Falls back to "ssh" if the selection is missing or unexpected.
        /// </summary>
        private string QuickConnectProtocol()
        {
            if (QuickConnectProto.SelectedItem is not ComboBoxItem item)
                return "ssh";
            // Tag takes precedence over the displayed text, so the protocol key stays the same
            // when the label is localized.
            return item.Tag as string ?? item.Content?.ToString() ?? "ssh";
        }

        /// <summary>
        /// Refreshes the host-box hint whenever the operator picks a different
        /// Quick-Connect protocol.
        /// </summary>
        private void QuickConnectProto_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (QuickConnectHost is null) return; // fires during InitializeComponent before the textbox exists
            QuickConnectHost.Tag = Client.QuickConnectHint(QuickConnectProtocol());
        }

        #endregion
    }
}
