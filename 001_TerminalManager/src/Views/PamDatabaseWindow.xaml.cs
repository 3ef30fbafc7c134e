/*
 * Issues a temporary database pass through a gateway session, shows its connection fields and one
 * client tab per way to connect, and keeps it on screen until it ends, is revoked, or the window
 * closes. Loaded starts IssueAsync, which stores the answer in _pass and hands it to ShowPass;
 * ShowPass fills the fields, builds tabs and notes, starts the one-second clock and arms the end
 * timer. Tick reads the pass's phase and either updates the countdown, stops the clock, or clears
 * the pass. _busy keeps issuing and revoking from overlapping, and _closed tells late async
 * results that the window is gone, so such a pass is revoked unseen. ClearPass blanks every field
 * and stops the timers, and UpdateButtons derives every enabled state from _pass and _busy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using WpfButton = System.Windows.Controls.Button;

namespace TerminalManager.Views
{
    /// <summary>
    /// A temporary database pass for one account of a gateway resource: the connection
    /// fields, the gateway certificate's fingerprint and a client tab per way to connect.
    /// The pass is held only in this open window; "Get a new pass" issues another one,
    /// "Revoke pass" ends it, and closing the window drops it.
    /// </summary>
    public partial class PamDatabaseWindow : Window
    {
        // Revoking waits at most this long for the gateway's answer.
        private static readonly TimeSpan RevokeBound = TimeSpan.FromSeconds(10);

        private readonly PamGatewaySession _session;
        private readonly PamTreeRow _row;
        private readonly PamCatalogAccount _account;
        /// <summary>
        /// Refreshes the status countdown each second while the pass is in its first-use phase;
        /// Tick stops it once that phase is over.
        /// </summary>
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Fires once just after the pass's end; its handler stops it, runs Tick and re-arms it
        /// while a pass is still held, so a wait cut short by the 20-day cap is resumed.
        /// </summary>
        private readonly DispatcherTimer _endTimer = new();
        /// <summary>
        /// Restores the buttons that show "Copied" 1.5 s after the most recent copy.
        /// </summary>
        private readonly DispatcherTimer _copiedReset = new() { Interval = TimeSpan.FromMilliseconds(1500) };
        /// <summary>
        /// Cancelled when the window closes; linked into the issue call so an answer still in
        /// flight is abandoned.
        /// </summary>
        private readonly CancellationTokenSource _life = new();
        /// <summary>
        /// Each flashed button with the content it had before it showed "Copied", so ResetCopied
        /// can put it back.
        /// </summary>
        private readonly List<(WpfButton Button, object Content)> _flashed = new();
        /// <summary>
        /// Null whenever no pass is shown; button states, Tick, reveal and copy all read it, and
        /// ClearPass is the one place that sets it to null.
        /// </summary>
        private PamDbPass? _pass;
        /// <summary>
        /// True while an issue or a revoke awaits the gateway; it blocks starting a second one of
        /// either.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set when the window has closed; async code checks it after each await because it resumes
        /// after the window is gone.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Whether the ticket is shown as plain text in PassText instead of the masked PassBox.
        /// </summary>
        private bool _revealed;

        public PamDatabaseWindow(PamGatewaySession session, PamTreeRow row, PamCatalogAccount account)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            MonitorWorkAreas.CapHeightToMonitor(this);
            _session = session;
            _row = row;
            _account = account;

            // The header joins resource name, account name and readable protocol name, for example
            // "db1  ·  reader  ·  PostgreSQL".
            HeaderText.Text = $"{row.Name}  ·  {account.Name}  ·  {ProtocolName(row.Protocol)}";
            ShellBox.Items.Add("PowerShell");
            ShellBox.Items.Add("cmd");
            ShellBox.Items.Add("bash / zsh");
            // The index must follow the order of the three items added above and the mapping in
            // SelectedShell; any default other than PowerShell or Cmd selects "bash / zsh".
            ShellBox.SelectedIndex = PamDbConnect.DefaultShell switch
            {
                PamShellKind.PowerShell => 0,
                PamShellKind.Cmd => 1,
                _ => 2,
            };

            _clock.Tick += (_, _) => Tick();
            // DispatcherTimer repeats, so it is stopped first; if Tick cleared an ended pass,
            // _pass is null and no new wait is armed.
            _endTimer.Tick += (_, _) =>
            {
                _endTimer.Stop();
                Tick();
                var p = _pass;
                if (p != null) ArmEnd(p);
            };
            _copiedReset.Tick += (_, _) => ResetCopied();
            // Issuing starts after Loaded, once the controls exist; the task is discarded because
            // IssueAsync catches its own exceptions.
            Loaded += (_, _) => _ = IssueAsync();
            // Cancelling _life ends an issue still waiting, and ClearPass takes the ticket out of
            // the controls.
            Closed += (_, _) =>
            {
                _closed = true;
                _clock.Stop();
                _endTimer.Stop();
                _copiedReset.Stop();
                _life.Cancel();
                ClearPass();
            };
            // With no pass yet, this disables the copy, show, save and revoke buttons until one
            // arrives.
            UpdateButtons();
        }

        /// <summary>
        /// Known protocol ids get display names; any other id is shown unchanged.
        /// </summary>
        private static string ProtocolName(string protocol) => protocol switch
        {
            "postgresql" => "PostgreSQL",
            "mysql" => "MySQL",
            "mssql" => "SQL Server",
            _ => protocol,
        };

        /// <summary>
        /// The inverse of the constructor's index mapping; index 2 and anything else mean Posix.
        /// </summary>
        private PamShellKind SelectedShell() => ShellBox.SelectedIndex switch
        {
            0 => PamShellKind.PowerShell,
            1 => PamShellKind.Cmd,
            _ => PamShellKind.Posix,
        };

        private async Task IssueAsync()
        {
            // A second request while one is pending, or after the window closed, is ignored.
            if (_busy || _closed) return;
            _busy = true;
            // The pass on screen is dropped from the window before asking, so the old ticket is
            // not shown while the new one is on its way.
            ClearPass();
            SetStatus(LocalizationService.T("Asking the gateway for a pass…"), error: false);
            UpdateButtons();
            PamDbPass pass;
            try
            {
                // Either the shared PamCalls token or this window's _life cancels the request.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(PamCalls.Token, _life.Token);
                pass = await _session.OpenDbPassAsync(_row, _account.Id, linked.Token);
            }
            catch (OperationCanceledException)
            {
                _busy = false;
                // Cancellation is not treated as an error: the status is blanked and the buttons
                // are re-enabled unless the window is gone.
                if (!_closed) { SetStatus("", error: false); UpdateButtons(); }
                return;
            }
            catch (PamApiException ex)
            {
                // Only the error code and status are logged, not the message.
                AppLog.Write("pam", $"db pass: {ex.Code} ({ex.Status})");
                Failed(ex.Message);
                return;
            }
            catch (PamCertificateException ex)
            {
                AppLog.Write("pam", "db pass: " + ex.Code);
                Failed(ex.Describe());
                return;
            }
            catch (Exception ex)
            {
                AppLog.Write("pam", "db pass: " + ex.GetType().Name);
                Failed(ex.Message);
                return;
            }

            // The window may have closed during the await without the call being cancelled; that
            // pass is then revoked in the background.
            _busy = false;
            if (_closed)
            {
                EndUnseen(pass);
                return;
            }
            // _pass is set before ShowPass because Tick, ArmEnd's re-arm and UpdateButtons inside
            // it all read _pass.
            _pass = pass;
            try
            {
                ShowPass(pass);
            }
            catch (Exception ex)
            {
                // The issue already succeeded, so a failure to SHOW the pass must not
                // present as "could not issue": we never saw this pass, so it is ended
                // where the session allows — otherwise it would wait out its idle timer
                // with nobody able to use it.
                AppLog.Write("pam", "db pass: showing it failed (" + ex.GetType().Name + ")");
                ClearPass();
                EndUnseen(pass);
                SetStatus(ex.Message, error: true);
                UpdateButtons();
            }
        }

        /// <summary>
        /// Shared end of a failed issue or revoke: it clears _busy, then shows the message unless
        /// the window closed.
        /// </summary>
        private void Failed(string message)
        {
            _busy = false;
            if (_closed) return;
            // When the session itself has ended, the window closes instead of showing the error.
            if (_session.IsEnded) { Close(); return; }
            SetStatus(message, error: true);
            UpdateButtons();
        }

        /// <summary>
        /// A pass that was issued but never shown, because the window closed around the
        /// answer or showing it failed: it is revoked in the background, so it does not
        /// stay open with nobody able to use it.
        /// </summary>
        private void EndUnseen(PamDbPass pass)
        {
            // Session and id are copied to locals so the background task reads no window state.
            var session = _session;
            var id = pass.Id;
            _ = Task.Run(async () =>
            {
                // CancellationToken.None, because _life is already cancelled when the window has
                // closed.
                try { await session.RevokeDbPassAsync(id, CancellationToken.None); }
                catch (Exception ex) { AppLog.Write("pam", "db pass: unseen pass not revoked (" + ex.GetType().Name + ")"); }
            });
        }

        private async void Revoke_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pass = _pass;
                // Nothing to revoke, or an issue or revoke is already pending.
                if (pass == null || _busy) return;
                _busy = true;
                UpdateButtons();
                try
                {
                    // The token cancels after RevokeBound, 10 seconds, turning a silent gateway
                    // into OperationCanceledException.
                    using var bound = new CancellationTokenSource(RevokeBound);
                    await _session.RevokeDbPassAsync(pass.Id, bound.Token);
                }
                catch (OperationCanceledException)
                {
                    // No answer in time is not a confirmed revoke: the pass stays shown
                    // and keeps counting down.
                    AppLog.Write("pam", "db pass revoke: no answer in time");
                    _busy = false;
                    if (!_closed) { SetStatus("", error: false); UpdateButtons(); }
                    return;
                }
                catch (PamApiException ex)
                {
                    AppLog.Write("pam", $"db pass revoke: {ex.Code} ({ex.Status})");
                    Failed(ex.Message);
                    return;
                }
                catch (PamCertificateException ex)
                {
                    AppLog.Write("pam", "db pass revoke: " + ex.Code);
                    Failed(ex.Describe());
                    return;
                }
                // Only a revoke the gateway confirmed clears the pass from the window.
                _busy = false;
                if (_closed) return;
                ClearPass();
                SetStatus(LocalizationService.T("The pass was revoked and its connections were closed."), error: false);
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // An exception escaping an async void handler crashes the host process;
                // a revoke that cannot be told is shown as one instead.
                AppLog.Write("pam", "db pass revoke: " + ex.GetType().Name);
                _busy = false;
                if (!_closed) { SetStatus(ex.Message, error: true); UpdateButtons(); }
            }
        }

        private void NewPass_Click(object sender, RoutedEventArgs e) => _ = IssueAsync();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Fields first, then tabs and notes, then the timers; Tick runs last so the status shows
        /// the countdown at once instead of after one second.
        /// </summary>
        private void ShowPass(PamDbPass pass)
        {
            HostBox.Text = pass.DbHost;
            PortBox.Text = pass.DbPort.ToString(CultureInfo.InvariantCulture);
            UserBox.Text = pass.DbUser;
            DatabaseBox.Text = pass.Database ?? "";
            // The fingerprint is shown in lowercase whatever case the gateway sent.
            SpkiBox.Text = pass.GatewayCertSpkiSha256.ToLowerInvariant();
            PassBox.Password = pass.Ticket;
            if (_revealed) PassText.Text = pass.Ticket;
            BuildTabs(pass);
            BuildNotes(pass);
            NameCopyButtons();
            _clock.Start();
            ArmEnd(pass);
            Tick();
            UpdateButtons();
        }

        /// <summary>
        /// Wakes the window just after the pass's end, so the ended pass is cleared even
        /// when the clock has stopped; the wait is kept between 50 ms and 20 days.
        /// </summary>
        private void ArmEnd(PamDbPass pass)
        {
            // The wait aims 50 ms past ValidUntil: with 10 minutes left it is 10 min 50 ms; a pass
            // already 2 s past its end gives a negative wait, raised to 50 ms; a pass 30 days away
            // waits 20 days, then the handler re-arms it.
            var wait = pass.ValidUntil - TimeProvider.System.GetUtcNow() + TimeSpan.FromMilliseconds(50);
            _endTimer.Interval = wait < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50)
                : wait > TimeSpan.FromDays(20) ? TimeSpan.FromDays(20) : wait;
            _endTimer.Start();
        }

        /// <summary>
        /// Names each copy button for screen readers after the label of its field.
        /// </summary>
        private void NameCopyButtons()
        {
            // Each pair links a copy button to the label of the field it copies; a new field needs
            // a pair here.
            foreach (var (button, label) in new[]
            {
                (CopyHostBtn, HostLabel), (CopyPortBtn, PortLabel), (CopyUserBtn, UserLabel),
                (CopyDatabaseBtn, DatabaseLabel), (CopyPassBtn, PassLabel), (CopySpkiBtn, SpkiLabel),
            })
                AutomationProperties.SetName(button, LocalizationService.T("Copy") + ": " + label.Text);
        }

        /// <summary>
        /// The phase comes from PamDbPassView.ClockAt: first use keeps the per-second countdown,
        /// after first use the clock stops but the end timer still fires, and any other phase
        /// clears the ended pass.
        /// </summary>
        private void Tick()
        {
            var pass = _pass;
            if (pass == null) return;
            var now = TimeProvider.System.GetUtcNow();
            var clock = PamDbPassView.ClockAt(pass, now);
            switch (clock.Phase)
            {
                case PamDbPassPhase.FirstUse:
                    // Countdown refreshes are not announced, or a screen reader would read the
                    // status every second.
                    SetStatus(LocalizationService.T("Use within {0}; then it opens new connections until {1} from this computer.",
                        PamDbPassView.Countdown(clock.Remaining), PamDbPassView.EndText(pass.ValidUntil, now, null)), error: false, announce: false);
                    break;
                case PamDbPassPhase.AfterFirstUse:
                    _clock.Stop();
                    SetStatus(LocalizationService.T("The first-use time is over. If you have not used this pass yet, get a new one. A pass already in use opens new connections until {0} from this computer.",
                        PamDbPassView.EndText(pass.ValidUntil, now, null)), error: false);
                    break;
                default:
                    _clock.Stop();
                    ClearPass();
                    SetStatus(LocalizationService.T("This pass has ended. Get a new one."), error: true);
                    UpdateButtons();
                    break;
            }
        }

        private void BuildTabs(PamDbPass pass)
        {
            // Keep the tab that was selected, found again by its id, else select the first.
            var currentId = (ClientTabs.SelectedItem as TabItem)?.Tag as string;
            ClientTabs.Items.Clear();
            TabItem? selected = null;
            // The tab texts depend on protocol, pass, selected shell and whether the app runs on
            // Windows.
            var tabs = PamDbPassView.Tabs(_row.Protocol, pass, SelectedShell(), OperatingSystem.IsWindows());
            foreach (var tab in tabs)
            {
                var text = new System.Windows.Controls.TextBox
                {
                    Text = tab.Text,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    FontFamily = ThemeResource.MonoFont,
                    FontSize = 12,
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Padding = new Thickness(8, 6, 104, 6),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                };
                ThemeResource.Bind(text, System.Windows.Controls.Control.ForegroundProperty, "Brush.TextPrimary");
                var copy = new WpfButton
                {
                    Content = LocalizationService.T("Copy"),
                    Style = (Style)FindResource("FieldAction"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Height = 26,
                    Margin = new Thickness(0, 4, 6, 0),
                };
                // Each tab's own text is captured here, so its button copies that tab's text and
                // no other.
                var value = tab.Text;
                copy.Click += (_, _) =>
                {
                    ClipboardHelper.SetSecret(value);
                    Flash(copy);
                };
                // Both children share the grid's single cell, so the button sits over the text
                // box.
                var page = new Grid();
                page.Children.Add(text);
                page.Children.Add(copy);
                var item = new TabItem
                {
                    Header = PamDbPassView.TabTitle(tab.Id),
                    Tag = tab.Id,
                    Content = page,
                };
                ClientTabs.Items.Add(item);
                if (tab.Id == currentId) selected = item;
            }
            // Falls back to the first tab when the remembered one no longer exists, or to nothing
            // when there are no tabs.
            ClientTabs.SelectedItem = selected
                ?? (ClientTabs.Items.Count > 0 ? ClientTabs.Items[0] : null);
        }

        private void BuildNotes(PamDbPass pass)
        {
            var lines = new List<string>
            {
                LocalizationService.T("This pass is shown only now. Closing this window drops it."),
            };
            var notice = PamDbPassView.Notice(pass);
            // An empty notice adds no line.
            if (notice.Length > 0) lines.Add(notice);
            // Only SQL Server passes get an encryption line: "mandatory" gives the Encrypt=True
            // text, any other word the strict TDS 8.0 text.
            if (_row.Protocol == "mssql")
                lines.Add(PamDbPassView.TdsWord(pass.TdsEncryption) == "mandatory"
                    ? LocalizationService.T("This gateway asks SQL Server clients for mandatory encryption (Encrypt=True).")
                    : LocalizationService.T("This gateway asks SQL Server clients for strict encryption (TDS 8.0, Encrypt=Strict)."));
            lines.Add(LocalizationService.T("If your administrator installed a certificate issued by a certificate authority, your database client needs that authority's certificate as the root file instead. Ask the administrator for it."));
            NotesText.Text = string.Join("\n", lines);
        }

        private void Shell_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var pass = _pass;
            if (pass != null) BuildTabs(pass); // the CLI tab's command follows the selected shell
        }

        /// <summary>
        /// Blanks every field and stops both timers; the reveal is turned off after _pass is null,
        /// which hides PassText, and "Copied" labels go back to their text.
        /// </summary>
        private void ClearPass()
        {
            _pass = null;
            _clock.Stop();
            _endTimer.Stop();
            PassBox.Clear();
            PassText.Clear();
            HostBox.Clear();
            PortBox.Clear();
            UserBox.Clear();
            DatabaseBox.Clear();
            SpkiBox.Clear();
            NotesText.Text = "";
            ClientTabs.Items.Clear();
            SetRevealed(false);
            ResetCopied();
            UpdateButtons();
        }

        /// <summary>
        /// The foreground is bound again on each call, so the colour follows both the error flag
        /// and the current theme.
        /// </summary>
        private void SetStatus(string text, bool error, bool announce = true)
        {
            StatusText.Text = text;
            ThemeResource.Bind(StatusText, TextBlock.ForegroundProperty,
                error ? "Brush.Danger" : "Brush.TextHint");
            // The clock's refreshes are silent; any other status is announced once to
            // screen readers where its text is set.
            if (!announce || text.Length == 0) return;
            var peer = UIElementAutomationPeer.FromElement(StatusText);
            if (peer == null) return;
            // The live setting is set before the event is raised, so assistive tools treat the
            // status as a polite live region.
            AutomationProperties.SetLiveSetting(StatusText, AutomationLiveSetting.Polite);
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        /// <summary>
        /// Copy, show and save only need a pass, so they stay usable during a revoke; revoking
        /// needs a pass and no pending call, and a new pass needs only no pending call.
        /// </summary>
        private void UpdateButtons()
        {
            var has = _pass != null;
            foreach (var b in new[] { CopyHostBtn, CopyPortBtn, CopyUserBtn, CopyDatabaseBtn,
                CopyPassBtn, ShowPassBtn, CopySpkiBtn, SaveCertBtn })
                b.IsEnabled = has;
            PassBox.IsEnabled = has;
            NewPassBtn.IsEnabled = !_busy;
            RevokeBtn.IsEnabled = has && !_busy;
        }

        private void ShowPass_Click(object sender, RoutedEventArgs e) => SetRevealed(!_revealed);

        private void SetRevealed(bool revealed)
        {
            // Reveal is refused without a pass, so _pass is read below only when one is held.
            _revealed = revealed && _pass != null;
            PassText.Text = _revealed ? _pass!.Ticket : "";
            PassText.Visibility = _revealed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PassBox.Visibility = _revealed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ShowPassBtn.Content = _revealed ? LocalizationService.T("Hide") : LocalizationService.T("Show");
        }

        private void CopyHost_Click(object sender, RoutedEventArgs e) => Copy(CopyHostBtn, HostBox.Text);
        private void CopyPort_Click(object sender, RoutedEventArgs e) => Copy(CopyPortBtn, PortBox.Text);
        private void CopyUser_Click(object sender, RoutedEventArgs e) => Copy(CopyUserBtn, UserBox.Text);
        private void CopyDatabase_Click(object sender, RoutedEventArgs e) => Copy(CopyDatabaseBtn, DatabaseBox.Text);
        private void CopySpki_Click(object sender, RoutedEventArgs e) => Copy(CopySpkiBtn, SpkiBox.Text);

        private void CopyPass_Click(object sender, RoutedEventArgs e)
        {
            var pass = _pass;
            if (pass == null) return;
            // The ticket is copied from _pass, not from PassBox.
            ClipboardHelper.SetSecret(pass.Ticket);
            Flash(CopyPassBtn);
        }

        private void Copy(WpfButton button, string text)
        {
            ClipboardHelper.SetSecret(text);
            Flash(button);
        }

        private void Flash(WpfButton button)
        {
            // The original content is recorded only on the first flash; a second copy before the
            // reset would otherwise record "Copied" as the original.
            if (_flashed.All(f => !ReferenceEquals(f.Button, button)))
                _flashed.Add((button, button.Content!));
            button.Content = LocalizationService.T("Copied");
            // Restarting the timer makes the 1.5 s count from the latest copy, and one reset then
            // restores every button flashed in that time.
            _copiedReset.Stop();
            _copiedReset.Start();
        }

        private void ResetCopied()
        {
            _copiedReset.Stop();
            // Each recorded button gets its original content back, and the list is emptied for the
            // next copy.
            foreach (var (button, content) in _flashed) button.Content = content;
            _flashed.Clear();
        }

        private void SaveCertificate_Click(object sender, RoutedEventArgs e)
        {
            var pass = _pass;
            if (pass == null) return;
            var title = LocalizationService.T("Database connection");
            var der = _session.TrustedCertificateDer;
            // A null certificate from the session means there is nothing to save; the user is
            // warned instead.
            if (der == null)
            {
                AppDialog.Show(
                    LocalizationService.T("The gateway certificate this app trusts is not the one used for database connections, so it was not saved. Ask the administrator."),
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var folderDialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = LocalizationService.T("Save the gateway certificate in this folder"),
            };
            // Cancelling the folder dialog saves nothing.
            if (folderDialog.ShowDialog(this) != true) return;
            try
            {
                // The folder, the certificate bytes and the pass's fingerprint go to
                // WriteGatewayCertificate, which returns the paths of the PEM and CER files it
                // wrote.
                var written = PamDbConnect.WriteGatewayCertificate(folderDialog.FolderName, der, pass.GatewayCertSpkiSha256);
                AppDialog.Show(
                    LocalizationService.T("The certificate was saved:\n{0}\n{1}", written.PemPath, written.CerPath)
                    + "\n\n" + LocalizationService.T("The commands on the tabs name the certificate file without a folder: run them in the folder you saved it in."),
                    title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidDataException ex)
            {
                // InvalidDataException is shown with its own message, without the "Could not save"
                // prefix.
                AppDialog.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only file-system and access errors get this message; other exceptions are not
                // caught here.
                AppDialog.Show(LocalizationService.T("Could not save the certificate:\n{0}", ex.Message),
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
