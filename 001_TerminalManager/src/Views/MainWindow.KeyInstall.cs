/*
 * Handles a group of main-window features: tag colours and the home tag chips, the credential
 * editor rounds, installing a public key on ssh connections, holding sign-out until modal windows
 * close, the status dots for open sessions, and the command palette. A key install can start from
 * the credential dialog or a saved key's menu, and both go through InstallKeyAsync.
 * InstallKeyAsync turns the key into its installed line, lets the user pick up to 200 ssh targets
 * that have a host, then opens SshKeyInstallWindow. That window gets a delegate that runs
 * InstallKeyOnAsync for one connection, plus the afterRun callback, which here is
 * OfferKeyLinkAsync. Sign-out waiting, palette reuse and tab-mark batching keep their state in the
 * _leaveAfterModals, _palette and _openMarksPending fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Converters;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the new tag-to-colour map and saves it to settings before touching the view
        /// model, so a failed settings write leaves both the map and the painted stripes, chips and
        /// welcome view unchanged.
        /// </summary>
        private void SetTagColor(string tag, string color)
        {
            var next = TagColors.With(_vm.TagColorMap, tag, color);
            if (!SettingsWrite.TryUpdate(s => s.TagColors = next)) return;
            _vm.SetTagColors(next);
            RepaintTabStripes();
            RefreshWelcome();
        }

        /// <summary>
        /// Only tabs that have a label stripe are repainted, each from its own client.
        /// </summary>
        private void RepaintTabStripes()
        {
            foreach (var tab in _tabs)
                if (tab.LabelStripe != null) PaintLabelStripe(tab.LabelStripe, tab.Client);
        }

        private void RefreshHomeTags()
        {
            // Splits each client's Tags on commas, trims the parts and drops empty ones, and
            // removes duplicates within one client, so "Prod, prod" on one client counts once.
            // Tags are then grouped ignoring case, shown in their first-seen spelling, sorted by
            // count and then name, and cut to 24. Example: clients "a,B" and "b" give (B, 2) then
            // (a, 1).
            var counts = _vm.CountedClients
                .SelectMany(c => (c.Tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries
                                                        | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase))
                .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                .Select(g => (tag: g.First(), count: g.Count()))
                .OrderByDescending(t => t.count).ThenBy(t => t.tag, StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList();

            HomeTagsPanel.Children.Clear();
            // The whole tags card is collapsed when no client has a tag.
            HomeTagsCard.Visibility = counts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var (tag, count) in counts)
            {
                var text = new TextBlock();
                // A colour dot is drawn only when the saved colour is one of the palette entries;
                // a tag with no colour or an unknown value shows text only.
                if (_vm.TagColorMap.TryGetValue(TagColors.Key(tag), out var colour)
                    && Array.IndexOf(TagColors.Palette, colour) >= 0)
                {
                    var dot = new System.Windows.Shapes.Ellipse
                    {
                        Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 1)
                    };
                    // A resource reference rather than a fixed brush, so the dot follows a theme
                    // change.
                    dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, TagColors.BrushKey(colour));
                    text.Inlines.Add(new InlineUIContainer(dot) { BaselineAlignment = BaselineAlignment.Center });
                }
                text.Inlines.Add(new Run(tag));
                // The count follows the tag in the mono font and hint colour, two spaces after the
                // name.
                var countRun = new Run("  " + count) { FontFamily = ThemeResource.MonoFont, FontSize = 11 };
                countRun.SetResourceReference(TextElement.ForegroundProperty, "Brush.TextHint");
                text.Inlines.Add(countRun);
                var chip = new Button
                {
                    Content = text,
                    Style = (Style)System.Windows.Application.Current.FindResource("SecondaryBtn"),
                    Padding = new Thickness(10, 3, 10, 3), MinHeight = 26,
                    Margin = new Thickness(0, 0, 6, 6)
                };
                // Clicking a chip calls SetSidebarMode(false), filters by the tag through the
                // search query, and puts the caret at the end of the search box.
                chip.Click += (_, _) =>
                {
                    SetSidebarMode(false);
                    _vm.SearchQuery = tag;
                    SearchBox.Focus();
                    SearchBox.CaretIndex = SearchBox.Text.Length;
                };
                chip.ToolTip = LocalizationService.T("Right-click to choose a colour");
                // The right-click menu from TagColorMenu is where this tag's colour is chosen;
                // SetTagColor then repaints the stripes and chips.
                chip.ContextMenu = TagColorMenu(tag);
                HomeTagsPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Wraps the async version for callers that cannot await it, with no slot to focus.
        /// </summary>
        private async void ShowCredentialDialog(Credential first, bool canReveal)
        {
            await ShowCredentialDialogAsync(first, canReveal, null);
        }

        /// <summary>
        /// EditorRounds runs one dialog per round: a null return ends the rounds, otherwise the
        /// dialog's result is handed back. secretsTyped builds up across rounds, so a save in a
        /// later round still knows that secrets were edited in an earlier one.
        /// </summary>
        private async Task ShowCredentialDialogAsync(Credential first, bool canReveal, string? focusSlot)
        {
            var secretsTyped = false;
            await EditorRounds.RunAsync(first, async shown =>
            {
                var owners = _vm.OwnersFor(true, shown.Group, shown.Id);
                var dlg = new CredentialDialog(shown, _vm.EditableCredentialGroups, canReveal,
                    owners.Ready, owners.Offline, _vm.CredentialFolderPicker(), owners.Load, SecretPolicyNow())
                { Owner = this, FocusSlot = focusSlot };
                // True from the round means cancelled or finished, so the rounds stop here.
                if (await CredentialRoundAsync(dlg, secretsTyped)) return null;
                secretsTyped |= dlg.SecretsEdited;
                return dlg.Result;
            });
            // Runs once, after all rounds have ended.
            FlushMasterPasswordCreatedInEditor();
        }

        /// <summary>
        /// Decides from the gateway flag and the shown credential whether the dialog offers
        /// Generate and Install; InstallKey stays null when Install is not allowed. Returns true on
        /// cancel, otherwise the save's own answer, with secret edits from earlier rounds counted.
        /// </summary>
        private async Task<bool> CredentialRoundAsync(CredentialDialog dlg, bool secretsEditedEarlier = false)
        {
            var commands = KeyInstallLink.CommandsFor(_vm.Db.IsPamGateway, dlg.Shown);
            dlg.ShowGenerate = commands.Generate;
            dlg.InstallKey = commands.Install ? InstallFromCredentialDialogAsync : null;
            if (dlg.ShowDialog() != true) return true;   // cancelled → stop asking
            return await SaveCredentialOrShow(dlg.Result, dlg.SecretsEdited || secretsEditedEarlier);
        }

        /// <summary>
        /// Installs only from a dialog that shows a stored key whose record still exists in the
        /// credentials list; otherwise it returns without doing anything.
        /// </summary>
        private async Task InstallFromCredentialDialogAsync(CredentialDialog dlg, string publicKeyLine)
        {
            Credential stored;
            if (!dlg.ShowsStoredKey
                || (stored = _vm.Credentials.FirstOrDefault(c => c.Id == dlg.Shown.Id)!) is null)
                return;

            // The afterRun callback looks the credential up by id again when it runs, so the link
            // offer uses the latest saved copy and falls back to the one found here.
            await InstallKeyAsync(dlg.RecordName, publicKeyLine, dlg,
                (keyIsOn, ct) => OfferKeyLinkAsync(
                    _vm.Credentials.FirstOrDefault(c => c.Id == stored.Id) ?? stored, keyIsOn, ct));
        }

        // ── credential rows ──────────────────────────────────────────────────────

        private void CredentialMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The credential comes from the Tag of the row the menu opened on. A missing
            // credential or one the user cannot edit counts as locked.
            if (sender is not ContextMenu menu) return;
            var fe = menu.PlacementTarget as FrameworkElement;
            var cred = fe?.Tag as Credential;
            var locked = cred is null || !_vm.CanEditCredential(cred);
            foreach (var item in menu.Items.OfType<FrameworkElement>())
            {
                // The edit, move and delete entries and their separator are matched by Uid and
                // follow RowWrites(locked).
                if (item.Uid is "CredEditItem" or "CredMoveItem"
                             or "CredDeleteSep" or "CredDeleteItem")
                    item.Visibility = RowWrites(locked);
            }
            // The install entry is found by its automation id, and menus without one stop here.
            var installItem = menu.Items.OfType<MenuItem>().FirstOrDefault(
                m => AutomationProperties.GetAutomationId(m) == "InstallKeyMenuItem");
            if (installItem is null)
                return;
            // The install entry's own Tag takes priority over the row's. It is shown only where
            // the commands allow an install, and enabled only when the public key passes
            // CanInstall.
            var target = installItem.Tag as Credential ?? fe?.Tag as Credential;
            var commands = KeyInstallLink.CommandsFor(_vm.Db.IsPamGateway, target);
            installItem.Visibility = commands.Install ? Visibility.Visible : Visibility.Collapsed;
            installItem.IsEnabled = commands.Install
                                    && KeyInstallLink.CanInstall(target?.PublicKey);
        }

        private async void InstallKeyMenu_Click(object sender, RoutedEventArgs e)
        {
            // Rechecks the same rules the menu used, because the handler may be reached with a
            // credential the menu never checked.
            if (sender is not FrameworkElement { Tag: Credential cred }) return;
            if (!KeyInstallLink.CommandsFor(_vm.Db.IsPamGateway, cred).Install
                || !KeyInstallLink.CanInstall(cred.PublicKey)) return;

            try
            {
                await InstallKeyAsync(cred.Name, cred.PublicKey!.Trim(),
                    this, (keyIsOn, ct) => OfferKeyLinkAsync(
                        _vm.Credentials.FirstOrDefault(c => c.Id == cred.Id) ?? cred, keyIsOn, ct));
            }
            catch (Exception ex)
            {
                // Errors are shown as a warning instead of escaping the async void handler onto
                // the dispatcher.
                AppDialog.Show(ex.Message,
                    LocalizationService.T("Install on a server"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>The connections a key can be installed on: ssh rows with a host.</summary>
        private static bool IsKeyInstallTarget(Client c)
            => string.Equals(c.Type ?? "ssh", "ssh", StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(c.Host);

        /// <summary>
        /// The one install the key details, a row's Install and a saved key's menu go through:
        /// pick the targets, then show the progress window while it works through the servers.
        /// <paramref name="afterRun"/> is handed to that window.
        /// </summary>
        private Task InstallKeyAsync(string recordName, string publicKeyLine, Window owner,
            Func<IReadOnlyList<KeyInstallLink.Target>, CancellationToken, Task> afterRun)
        {
            // A key line that LineAsInstalled cannot turn into an installed line ends the install
            // silently.
            var line = KeyInstallLink.LineAsInstalled(publicKeyLine);
            if (line is null) return Task.CompletedTask;

            // Many at once: the ssh targets with a host
            var source = _vm.ConnectionPickerSource();
            // Copies the picker source with only ssh rows that have a host and no folders, and
            // allows at most 200 choices.
            var dlg = ConnectionPickerDialog.ForSeveral(source with
            {
                Clients = source.Clients.Where(IsKeyInstallTarget).ToList(),
                Folders = Array.Empty<string>()
            }, _vm.CollapsedClientFolders(),
                LocalizationService.T("Install on a server"),
                subtitle: SshKeyInstallWindow.Summary(line),
                confirm: LocalizationService.T("Install"), maxChosen: 200);
            dlg.Owner = owner;
            // A cancelled picker, an empty choice or more than 200 chosen ends the install without
            // opening the progress window.
            if (dlg.ShowDialog() != true || dlg.ChosenMany.Count == 0
                || dlg.ChosenMany.Count > 200) return Task.CompletedTask;

            // Declared first so the per-connection lambda can capture the window it runs in; the
            // lambda reads it only when the window calls it, after the assignment.
            SshKeyInstallWindow window = null!;
            window = new SshKeyInstallWindow(recordName, line, dlg.ChosenMany,
                (c, ct) => InstallKeyOnAsync(c, line, window, ct), afterRun)
            { Owner = owner };
            // The progress window is modal and does the work while it is open, so the returned
            // task is already complete when the window closes.
            window.ShowDialog();
            return Task.CompletedTask;
        }

        /// <summary>
        /// One connection's whole routine: its routing questions, the password if it has
        /// none of its own, then <see cref="SshKeyInstaller"/>.
        /// </summary>
        private async Task<KeyInstallOutcome> InstallKeyOnAsync(
            Client c, string publicKeyLine, SshKeyInstallWindow window, CancellationToken ct)
        {
            // Checks for Stop before any prompt for this connection.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(c.Host))
                return KeyInstallOutcome.Failed(LocalizationService.T("Host is not set for this connection."));
            // A connection using a credential the user cannot read fails with a message instead of
            // trying to connect.
            if (_vm.CredentialAccessBlocked(c))
                return KeyInstallOutcome.Failed(LocalizationService.T(
                    "This connection uses a saved credential you don't have access to.\n\n"
                    + "Ask an administrator to grant you Read access to the required credential folder."));
            // Declined routing questions count as skipped, not failed.
            if (!RoutingConfirmed(c)) return KeyInstallOutcome.Skipped();

            // The user name comes from the connection or its credential; without one the
            // connection fails.
            var (user, password) = _vm.GetEffectiveCredentials(c);
            if (string.IsNullOrWhiteSpace(user))
                return KeyInstallOutcome.Failed(LocalizationService.T(
                    "Username is not set for this connection.\nEdit the connection and add a username or assign a credential."));

            // A key installs with the ssh this connection opens with: its own key, an agent,
            // or a stored key. None of these and no password -> one password asked only here.
            if (!c.UsesKeyAuth && !c.UsesAgent
                && !EffectiveSshKey.For(c, _vm.EffectiveCredentialFor(c)).FromStore
                && string.IsNullOrEmpty(password))
            {
                // The password dialog belongs to the progress window so it appears above it. A
                // cancel skips this one connection.
                var ask = new ManualPasswordDialog(c.Name, user) { Owner = window };
                if (ask.ShowDialog() != true) return KeyInstallOutcome.Skipped();
                // A null password from the dialog becomes empty.
                password = ask.Password ?? "";
            }
            ct.ThrowIfCancellationRequested();

            // The link is disposed when the method returns; a null link means routing was not
            // settled, so the connection is skipped.
            using var link = await ResolveLinkAsync(c, null, true);
            if (link is null) return KeyInstallOutcome.Skipped();

            var declined = false;
            SshConnectOptions options;
            try
            {
                // The options stop when the window reports Stopped, and every host-key question in
                // the jump chain is wrapped to note a rejection. A BuildSshOptions
                // InvalidOperationException becomes a failure with its message.
                options = NoteHostKeyDeclines(BuildSshOptions(
                    c, user, password, null, null, link, () => window.Stopped), () => declined = true);
            }
            catch (InvalidOperationException ex)
            {
                return KeyInstallOutcome.Failed(ex.Message);
            }

            try
            {
                // The outcome carries the installer result, how it authenticated, and the user it
                // used.
                var (result, authed) = await SshKeyInstaller.InstallAsync(options, publicKeyLine, ct);
                return new KeyInstallOutcome(result, authed, user);
            }
            catch (Exception ex) when (declined && ex is not OperationCanceledException)
            {
                // Only failures after a rejected host key are treated this way; cancellation and
                // other errors still propagate.
                return KeyInstallOutcome.Skipped();   // said no to its host key: skipped, not failed
            }
        }

        /// <summary>
        /// Wraps the host-key question, down the jump-host chain, so that a declined host key
        /// is noted.
        /// </summary>
        private static SshConnectOptions NoteHostKeyDeclines(SshConnectOptions o, Action declined)
        {
            // Wraps the verifier so the decision passes through unchanged while a Reject also
            // calls declined. A null verifier stays null, and each jump host is wrapped the same
            // way, recursively.
            var ask = o.VerifyHostKey;
            return o with
            {
                VerifyHostKey = ask is null ? null : info =>
                    {
                        var decision = ask(info);
                        if (decision == HostKeyDecision.Reject) declined();
                        return decision;
                    },
                JumpHost = o.JumpHost is null ? null : NoteHostKeyDeclines(o.JumpHost, declined)
            };
        }

        /// <summary>
        /// After a key went to servers, offer through <see cref="KeyInstallLink"/> to link the
        /// record to the connections it now reaches.
        /// </summary>
        private async Task OfferKeyLinkAsync(Credential key, IReadOnlyList<KeyInstallLink.Target> keyIsOn,
                                             CancellationToken ct)
        {
            // KeyInstallLink asks and tells through dialogs, reads clients by id from the view
            // model, tests sign-in with KeyLetsInAsync, and saves through SaveClientOrShow.
            try
            {
                await KeyInstallLink.OfferAsync(key, keyIsOn, _vm.CanEditRow, new KeyInstallLink.LinkSteps(
                Ask: question => AppDialog.Show(question, LocalizationService.T("Install on a server"),
                                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
                Tell: note => AppDialog.Show(note, LocalizationService.T("Install on a server"),
                                             MessageBoxButton.OK, MessageBoxImage.Information),
                Current: id => _vm.Clients.FirstOrDefault(c => c.Id == id),
                SignsInWithKey: (client, token) => KeyLetsInAsync(client, key, token),
                Save: (client, secretsEdited) => SaveClientOrShow(client, secretsEdited, false)), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Cancellation is swallowed only when this token asked for it; any other error is
                // shown as a warning.
                AppDialog.Show(ex.Message, LocalizationService.T("Install on a server"),
                               MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Proves the key lets the linked connection in by signing in with it.
        /// </summary>
        private async Task<bool> KeyLetsInAsync(Client linked, Credential key, CancellationToken ct)
        {
            // Without a user name or a private key the check answers false before any connection.
            var (user, _) = _vm.GetEffectiveCredentials(linked);
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(key.PrivateKey)) return false;

            using var link = await ResolveLinkAsync(linked, null, true);
            if (link is null) return false;
            SshConnectOptions options;
            try
            {
                // The password is empty, so the sign-in depends on the key passed to
                // SignsInWithKeyAsync. A BuildSshOptions failure answers false.
                options = BuildSshOptions(linked, user, "", null, null, link, () => ct.IsCancellationRequested);
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            return await SshKeyInstaller.SignsInWithKeyAsync(
                options, key.PrivateKey, key.KeyPassphrase, ct);
        }

        // ── sign-out ─────────────────────────────────────────────────────────────

        /// <summary>Sign-out waits for any open modal window to close before it leaves.</summary>
        private void LeaveWhenNoModalWindow(Action leave)
        {
            // Nothing happens after the window has closed or while a wait is already pending, so
            // only one LeaveThreadModal handler is ever registered.
            if (_windowClosed || _leaveAfterModals != null) return;
            if (!ComponentDispatcher.IsThreadModal)
            {
                // With no modal window open, sign-out happens at once.
                leave();
                return;
            }
            AppLog.Write("auth", "sign-out: waits for the open windows to close");
            EventHandler? handler = null;
            // The check is posted to the dispatcher so it runs after the modal state has settled.
            // It does nothing if StopWaitingToLeave has replaced or cleared this handler, or if
            // another modal window is still open.
            handler = (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(_leaveAfterModals, handler) || ComponentDispatcher.IsThreadModal) return;
                StopWaitingToLeave();
                // Unsubscribes before leaving, and skips leaving if the main window closed in the
                // meantime.
                if (!_windowClosed) leave();
            }));
            _leaveAfterModals = handler;
            // SignOutWaits stays true for as long as sign-out is held, and is cleared by
            // StopWaitingToLeave.
            DialQuestion.SignOutWaits = true;
            ComponentDispatcher.LeaveThreadModal += handler;
        }

        /// <summary>
        /// True while a sign-out is waiting for modal windows to close.
        /// </summary>
        private bool LeavingAfterModals => _leaveAfterModals != null;

        /// <summary>
        /// Unsubscribes the pending handler, if there is one, and resets both the field and the
        /// flag.
        /// </summary>
        private void StopWaitingToLeave()
        {
            var handler = _leaveAfterModals;
            if (handler != null) ComponentDispatcher.LeaveThreadModal -= handler;
            _leaveAfterModals = null;
            DialQuestion.SignOutWaits = false;
        }

        // ── session dots ─────────────────────────────────────────────────────────

        private static SessionDot DotOf(TabStatus status, Client c)
            => SessionDots.Of(status == TabStatus.Connected, status == TabStatus.Disconnected,
                              c.SshJumpHostId.HasValue, c.HasLinkAgent);

        /// <summary>
        /// A state with no brush key is painted with Brush.SessionWait; the tooltip is the
        /// localised tip for that state.
        /// </summary>
        private static void PaintDot(System.Windows.Shapes.Ellipse dot, SessionDot state)
        {
            dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                SessionDots.BrushKey(state) ?? "Brush.SessionWait");
            dot.ToolTip = LocalizationService.T(SessionDots.Tip(state));
        }

        /// <summary>
        /// Any add, remove or move in the tab items schedules a new set of marks.
        /// </summary>
        private void WireOpenSessionMarks()
        {
            ((INotifyCollectionChanged)ConnectionTabsCtrl.Items).CollectionChanged += (_, _) => ScheduleOpenMarks();
        }

        /// <summary>Several tab changes in one pass are marked once, at background priority.</summary>
        private void ScheduleOpenMarks()
        {
            // The flag batches changes: only the first change in a pass posts work. Clearing it
            // when the work runs lets the next change post again.
            if (_openMarksPending) return;
            _openMarksPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _openMarksPending = false;
                // Each tab adds its client's dot, and a second session on the tab adds its own
                // client's dot too.
                var dots = new Dictionary<int, SessionDot>();
                foreach (var tab in _tabs)
                {
                    AddDot(tab.Client, DotOf(tab.BarStatus, tab.Client), ref dots);
                    var second = tab.Second;
                    if (second != null)
                        AddDot(second.Client, DotOf(second.Status, second.Client), ref dots);
                }
                // The collected dots go to the view model, then the home view is refreshed if it
                // is showing.
                _vm.SetOpenClients(dots);
                RefreshHomeIfShown();
            }));
        }

        // ── command palette ──────────────────────────────────────────────────────

        private void OpenCommandPalette()
        {
            // Does nothing before the window has loaded. An open palette is brought to the front
            // instead of opening a second one.
            if (!IsLoaded) return;
            if (_palette != null)
            {
                _palette.Activate();
                return;
            }
            _palette = new CommandPaletteWindow(PaletteEntries) { Owner = this };
            // Clearing the field when the palette closes lets the next request open a new one.
            _palette.Closed += (_, _) => _palette = null;
            _palette.Show();
        }

        private void PaletteChip_Click(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the click is not processed again further up the tree.
            e.Handled = true;
            OpenCommandPalette();
        }

        /// <summary>
        /// Null when there is no application, no resource with that key, or a resource of another
        /// type.
        /// </summary>
        private static T? PaletteResource<T>(string key) where T : class
            => System.Windows.Application.Current?.TryFindResource(key) as T;

        private static Brush? FamilyBrush(string type)
        {
            // Desk and File families get their own badge colours; every other family uses the
            // terminal colour.
            var key = ProtocolDisplayNameConverter.BadgeFamily(type) switch
            {
                "Desk" => "Brush.BadgeDeskFg",
                "File" => "Brush.BadgeFileFg",
                _ => "Brush.BadgeTermFg"
            };
            return PaletteResource<Brush>(key);
        }

        /// <summary>
        /// The icon key is "Icon." plus the protocol's glyph name, and a missing icon gives null.
        /// </summary>
        private static Geometry? ProtocolGlyph(string type)
            => PaletteResource<Geometry>("Icon." + ProtocolDisplayNameConverter.Glyph(type));
    }
}
