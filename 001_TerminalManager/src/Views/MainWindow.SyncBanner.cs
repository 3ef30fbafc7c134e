using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.ViewModels;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    private void OnSyncStatus(SyncStatus st)
    {
        // Changing the database **discards this agent**: its terminal events may still reach the window, and a stale
        // notice returning Offline would paint the banner saying "No connection…" of the database you no longer connect to.
        if (_vm.Db is { } db && !db.OwnsSyncStatus(st))
            return;

        // True whenever this notice is Online and the previous one was anything but Disabled, so
        // an Online notice after Syncing also counts; it drives both the green banner and the tree
        // reload below.
        bool wasOffline = _lastSyncState != SyncState.Disabled && st.State == SyncState.Online;
        // Record the state before any early return so the next notice compares against this one,
        // even when a storage problem takes over the banner.
        _lastSyncState = st.State;

        // Any new notice cancels a pending auto-hide; only the green branch restarts it, so an
        // older timer can never collapse a newer warning.
        _syncedHideTimer?.Stop();

        // A storage problem outranks every sync state, so it is checked first and returns before
        // the Offline, Syncing or conflict branches can repaint the banner.
        if (st.StorageProblem is not null)
        {
            // A local write refused: offline work WILL be lost (the change was discarded in memory and the tree reverted).
            // This has to shout — the master password only lasts until the app closes.
            PaintSyncBanner(Color.FromRgb(0xC6, 0x28, 0x28), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            SyncBannerText.Text = Localization.LocalizationService.T(st.StorageProblem);
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
            // Returning here skips the tree reload at the end, even when this notice is the switch
            // to Online.
            return;
        }

        if (st.State == SyncState.Offline)
        {
            // RED tone: offline access is a real drawback of this build — maximum visual priority
            PaintSyncBanner(Color.FromRgb(0xC6, 0x28, 0x28), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            // With an expired session, the offline reason and pending count are left out; the only
            // useful action is signing in again.
            SyncBannerText.Text = st.AuthRequired
                ? Localization.LocalizationService.T("Session expired — sign in again to sync your offline changes.")
                : Localization.LocalizationService.T("No connection — working from the local copy. Changes will be synchronized automatically.")
                  + (st.OfflineReason is not null ? "  " + Localization.LocalizationService.T(st.OfflineReason) : "")
                  + "  " + Localization.LocalizationService.T("Offline changes:") + " " + st.Pending;
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (st.State == SyncState.Syncing)
        {
            // AMBER tone so the transition is visible at a glance (amber = transient/in-progress), but NOT
            // red: the connection is already restored, this isn't operational alarm — it's a neutral notice.
            PaintSyncBanner(Color.FromRgb(0xF9, 0xA8, 0x25), true);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.refresh");
            SyncBannerText.Text = Localization.LocalizationService.T("Connection restored — synchronizing…")
                                  + (st.Pending > 0 ? "  " + Localization.LocalizationService.T("Offline changes:") + " " + st.Pending : "");
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (st.SecretsHeldWithoutVault)
        {
            // The database allows offline and HAS a master password, but this device doesn't have it: the secrets
            // typed offline are HELD at the head of the queue until the vault is unlocked. NOT grey — a sensitive
            // data issue warrants visual priority (amber, non-red: something to do, without alarm).
            PaintSyncBanner(Color.FromRgb(0xB4, 0x53, 0x09), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            SyncBannerText.Text = Localization.LocalizationService.T(
                "Saved passwords in these changes can't be sent: they are encrypted with this database's master password, which was turned off on another device. Enter these passwords again.")
                + "  " + Localization.LocalizationService.T("Offline changes:") + " " + st.Pending;
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (st.WaitingForVault)
        {
            // The database has a master password: not grey — a sensitive data issue warrants visual priority (amber, non-red).
            PaintSyncBanner(Color.FromRgb(0xB4, 0x53, 0x09), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            SyncBannerText.Text = Localization.LocalizationService.T(
                "Changes made offline are waiting for the master password. Unlock the vault to send them.")
                + "  " + Localization.LocalizationService.T("Offline changes:") + " " + st.Pending;
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (st.SecretsDroppedWithoutVault)
        {
            // Still legible, but it gives notice that part of the edit was not saved — don't carry "everything is fine".
            PaintSyncBanner(Color.FromRgb(0xB4, 0x53, 0x09), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            SyncBannerText.Text = Localization.LocalizationService.T(
                "The password was not saved: this database has no master password. The other changes were saved.");
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (st.LayoutRefused)
        {
            PaintSyncBanner(Color.FromRgb(0xB4, 0x53, 0x09), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            SyncBannerText.Text = Localization.LocalizationService.T(
                "The server did not accept the folder layout (which folders are folded and the order of items): it was not saved and goes back to the saved one at the next synchronization.");
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (st.Conflicts > 0)
        {
            // Neutral notice: does NOT use the Offline red (there is a connection)
            PaintSyncBanner(Color.FromRgb(0xB4, 0x53, 0x09), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.warning");
            SyncBannerText.Text = Localization.LocalizationService.T("Some changes conflict with the server.");
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
        }
        else if (wasOffline && st.Pending == 0)
        {
            // Green: synchronization completed — stays ~3 s and fades on its own
            PaintSyncBanner(Color.FromRgb(0x2E, 0x7D, 0x32), false);
            SyncBannerIcon.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon.check");
            SyncBannerText.Text = Localization.LocalizationService.T("Synchronized");
            ApplySyncStripeButtons(st);
            SyncBanner.Visibility = Visibility.Visible;
            // The timer is created once and reused. Removing the handler before adding it keeps a
            // single subscription however many times this branch runs.
            _syncedHideTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _syncedHideTimer.Tick -= SyncedHideTimer_Tick;
            _syncedHideTimer.Tick += SyncedHideTimer_Tick;
            // Stopping before starting resets the 3 s countdown, so repeated "Synchronized"
            // notices each get the full interval.
            _syncedHideTimer.Stop();
            _syncedHideTimer.Start();
        }
        else
            SyncBanner.Visibility = Visibility.Collapsed;

        // After a transition Offline→Online, the tree may be showing the local copy; refresh
        // it from the freshly downloaded base (without losing the current searches).
        if (wasOffline)
        {
            // Both loads run only after the banner is painted, so a failure here leaves the banner
            // as it is.
            try { _vm.LoadClients(); _vm.LoadCredentials(); } catch { /* active synchronization: it will be refreshed at the end of Sync */ }
        }
    }

    /// <summary>
    /// darkInk chooses dark text for the light amber background and white for the darker colours.
    /// </summary>
    private void PaintSyncBanner(Color background, bool darkInk)
    {
        SyncBanner.Background = new SolidColorBrush(background);
        var ink = darkInk ? new SolidColorBrush(Color.FromRgb(0x17, 0x20, 0x33)) : Brushes.White;
        SyncBannerText.Foreground = ink;
        SyncBannerIcon.Foreground = ink;
    }

    private void SyncedHideTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped so it fires once per start instead of repeating every 3 s.
        _syncedHideTimer?.Stop();
        SyncBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>✕ on the notice: dismiss the warning (passwords were really lost — the user is the one who decides to move on).</summary>
    private void SyncBannerClose_Click(object sender, RoutedEventArgs e)
    {
        // Without an open database or a sync agent there is no notice to dismiss.
        if (_vm.Db?.Sync is not { } s) return;
        s.DismissSecretsDroppedNotice();
        // Repaint from the agent's current status, so the next applicable state, or a collapsed
        // banner, shows once the dropped-secrets notice is gone.
        OnSyncStatus(s.Status);
    }

    /// <summary>Notice action (not the ✕): it depends on what's on offer. With pending conflicts and the connection UP,
    /// it opens the workspace to resolve them; in ANY other case it's the "retry" — it does a real check
    /// of the server: if the connection already exists, the queue is drained without waiting for a timer.</summary>
    private void SyncBannerAction_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Db?.Sync is not { } s) return;
        // The conflicts workspace opens only while online. Offline, the same button probes the
        // server, even with conflicts pending.
        if (s.Status.Conflicts > 0 && !s.IsOffline)
        {
            var win = new SyncConflictsWindow(
                _vm.Db,
                _vm.CanViewConflict,
                _vm.CanResolveConflict)
            { Owner = this };
            // Checked before ShowDialog, so a window with nothing visible is never shown.
            if (!win.HasVisibleConflicts)
            {
                // Conflicts under folders this user doesn't reach (direct or inherited): the queue holds them anyway
                // — the message says why, instead of the workspace opening empty and "ignoring the order".
                MessageBox.Show(this,
                    Localization.LocalizationService.T("The pending conflicts are in folders you do not have access to. Ask an administrator to resolve them."),
                    Localization.LocalizationService.T("Sync conflicts"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Modal: the reload and repaint below run only after the user closes the workspace.
            win.ShowDialog();
            // Reflect in the tree the resolution (without losing the searches active).
            try { _vm.LoadClients(); _vm.LoadCredentials(); } catch { /* active synchronization: it will be refreshed at the end of the Sync */ }
            // Resolving conflicts can lower the count, so the banner is repainted from the agent's
            // status rather than left as it was.
            OnSyncStatus(s.Status);
        }
        else
            s.ForceProbeAsync();
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>Help → "Report a problem…": opens the manual notification dialog, with no technical attachment.</summary>
    private void ReportProblem_Click(object sender, RoutedEventArgs e)
        => ReportProblemDialog.ShowFor(this, SupportReport.Kind.Manual, null, null, null);

    /// <summary>The item exists always in the menu (other menus of the product end with that entry); it only
    /// appears when the build has the support channel configured — otherwise opening it would be to show
    /// "contact support" with nowhere to do so from.</summary>
    private void HelpMenu_Opened(object sender, RoutedEventArgs e)
        => ReportProblemMenuItem.Visibility = SupportReport.OffersEnabled ? Visibility.Visible : Visibility.Collapsed;

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void LocalServers_Click(object sender, RoutedEventArgs e)
    {
        // The click comes from the Tools toggle button: close its popup before showing the window.
        ToolsMenuButton.IsChecked = false;
        // The indicator is refreshed after ShowWindow returns, in case servers were started or
        // stopped from that window.
        LocalServersUi.ShowWindow(this);
        RefreshLocalServersIndicator();
    }

    private void AttachLocalServersIndicator()
    {
        // Unsubscribing first makes this method safe to call more than once without doubling the
        // handlers.
        LocalServersUi.RunningChanged -= OnLocalServersRunningChanged;
        LocalServersUi.RunningChanged += OnLocalServersRunningChanged;
        Localization.LocalizationService.Instance.LanguageChanged -= OnLocalServersLanguageChanged;
        Localization.LocalizationService.Instance.LanguageChanged += OnLocalServersLanguageChanged;
        // The first paint happens now instead of waiting for the first RunningChanged or
        // LanguageChanged event.
        RefreshLocalServersIndicator();
    }

    /// <summary>
    /// RunningChanged may be raised off the UI thread; the refresh is posted to the dispatcher
    /// because it touches controls.
    /// </summary>
    private void OnLocalServersRunningChanged()
        => Dispatcher.InvokeAsync(RefreshLocalServersIndicator);

    /// <summary>
    /// The tooltip text is localized, so it has to be rebuilt when the language changes.
    /// </summary>
    private void OnLocalServersLanguageChanged(object? sender, EventArgs e)
        => Dispatcher.InvokeAsync(RefreshLocalServersIndicator);

    /// <summary>
    /// The Tools button and the running-servers chip are local-only surfaces — both hidden while the app is on a PAM Gateway station.
    /// If the database was opened BEFORE that station assignment arrived, the now-stale local servers are stopped here.
    /// </summary>
    private void RefreshLocalServersIndicator()
    {
        bool gateway = SettingsService.IsPamGatewayMode;
        ToolsMenuButton.Visibility = gateway ? Visibility.Collapsed : Visibility.Visible;
        // Running this on every refresh stops local servers as soon as gateway mode is seen, even
        // if it was turned on after the database opened.
        if (gateway)
            LocalServersUi.StopIfPamGateway();

        // In gateway mode the count is forced to 0, so the chip stays hidden whatever RunningCount
        // reports.
        int n = gateway ? 0 : LocalServersUi.RunningCount;
        // The chip is hidden at 0, but the text and tooltip are still updated, so they are current
        // when it shows again.
        LocalServersIndicator.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        LocalServersIndicatorCount.Text = n.ToString();
        LocalServersIndicator.ToolTip = Localization.LocalizationService.T("Local servers: {0} running", n);
    }
}
