/*
 * Collects helpers for the main window: small predicates for lookups, handlers that route
 * session-window events to the matching tab state, sign-in with a saved local or cloud login, the
 * home-tab pin, and the password show/hide toggle. The session-window handlers look up the tab
 * state for the window through StateOfWindow. Most of them act only when that state exists and is
 * detached. The pin helpers share the _homePinned flag. The sign-in methods return a tuple with a
 * null user when sign-in fails, instead of throwing.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Matches the install-key menu entry by its automation id, so the match does not depend on
        /// the item's header text.
        /// </summary>
        private static bool IsInstallKeyMenuItem(MenuItem m)
            => AutomationProperties.GetAutomationId(m) == "InstallKeyMenuItem";

        private static bool HasTerminal(ConnectionTabState t) => t.Terminal != null;

        // The line written into the terminal when tmux is missing on the server or has been left.
        private static string? TmuxNotice(TmuxState state) => state switch
        {
            TmuxState.Missing => "\u001B[33m" + LocalizationService.T("[tmux is not installed on this server — plain shell]") + "\u001B[0m\r\n",
            TmuxState.Ended => "\u001B[2m" + LocalizationService.T("[Left tmux — a detached session keeps running on the server]") + "\u001B[0m\r\n",
            _ => null,
        };

        private static bool DetectServerOsEnabled() => SettingsService.Load().DetectServerOs;

        private static void SetArdDiagnosticsOverlay(AppSettings s, bool on) => s.ArdDiagnosticsOverlay = on;

        /// <summary>
        /// The button is added to the panel first and then given its keep value as an attached
        /// property. Icon data is set only when an icon name is given, so a null icon leaves the
        /// button without icon data.
        /// </summary>
        private static void AddToolbarButton(OverflowToolbarPanel panel, FrameworkElement button, int keep, string? icon)
        {
            panel.Children.Add(button);
            OverflowToolbarPanel.SetKeep(button, keep);
            if (icon != null)
                TerminalManager.Controls.Icon.SetData(button, IconOf(icon));
        }

        #region Session windows

        /// <summary>
        /// A window with no matching tab state is ignored; otherwise its tab is handed back through
        /// ReturnTab.
        /// </summary>
        private void ReturnWindowTab(SessionWindow window)
        {
            var state = StateOfWindow(window);
            if (state != null)
                ReturnTab(state, null, null, true);
        }

        /// <summary>
        /// The real close is passed to CloseAskingEditors as a callback, so CloseSessionWindowNow
        /// runs only if that method invokes it.
        /// </summary>
        private void CloseSessionWindow(SessionWindow window)
            => CloseAskingEditors(window, () => CloseSessionWindowNow(window));

        /// <summary>
        /// Checks cases in order: a detached tab is closed, otherwise a window still listed in
        /// _waitingWindows is released, and any other window only gets a log entry.
        /// </summary>
        private void CloseSessionWindowNow(SessionWindow window)
        {
            var state = StateOfWindow(window);
            if (state != null && state.IsDetached)
            {
                CloseTab(state, false);
                return;
            }
            if (_waitingWindows.ContainsKey(window))
            {
                ReleaseWaitingWindow(window, true);
                return;
            }
            AppLog.Write("detach", "a session window without a session was asked to close");
        }

        private void SessionWindowReleaseInput(object? sender, EventArgs e)
        {
            // Native input capture is kept only while a tab drag is active and the tab control
            // holds the mouse; in every other case it is released.
            if (!_tabDragActive || !ConnectionTabsCtrl.IsMouseCaptured)
                ReleaseNativeInputCapture();
            UpdateViewedTab();
        }

        private void RefreshWindowDisplay(SessionWindow window)
            => StateOfWindow(window)?.RdpSession?.RefreshDisplay();

        private void SessionWindowMovedOrShown(SessionWindow window)
        {
            RefreshWindowDisplay(window);
            UpdateViewedTab();
        }

        private void SessionWindowFullScreenChanged(SessionWindow window)
        {
            // The display refresh is queued on the dispatcher at Render priority rather than run
            // inline, so it runs after this handler returns.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => RefreshWindowDisplay(window)));
            // Entering full screen stops here. Leaving it also drops the window from
            // _pageFullScreenWindows and ends any page-level full screen in its web tab.
            if (window.IsFullScreen)
                return;
            _pageFullScreenWindows.Remove(window);
            StateOfWindow(window)?.WebTab?.ExitPageFullScreen();
        }

        /// <summary>
        /// Keys are forwarded only for a detached tab; a window whose state is missing or docked
        /// ignores them, and the hotkey handler below follows the same rule.
        /// </summary>
        private void DetachedOverlayKey(SessionWindow window, KeyEventArgs e)
        {
            var state = StateOfWindow(window);
            if (state != null && state.IsDetached)
                OverlayKey(state, e, window);
        }

        private void DetachedHotkeys(SessionWindow window, KeyEventArgs e)
        {
            var state = StateOfWindow(window);
            if (state != null && state.IsDetached)
                SessionWindowHotkeys(state, e);
        }

        /// <summary>
        /// Focus moves to the session only for a detached tab, while UpdateViewedTab runs in every
        /// case.
        /// </summary>
        private void DetachedWindowActivated(SessionWindow window)
        {
            var state = StateOfWindow(window);
            if (state != null && state.IsDetached)
                FocusMovedSession(state, true);
            UpdateViewedTab();
        }

        #endregion

        /// <summary>
        /// Both the close and the after callback happen only while the state is still in _tabs, so
        /// a tab that was already closed triggers neither.
        /// </summary>
        private void CloseTabIfOpen(ConnectionTabState state, Action? after)
        {
            if (!_tabs.Contains(state))
                return;
            CloseTab(state, false);
            after?.Invoke();
        }

        /// <summary>
        /// Builds one checkable entry of a tag's colour menu. It is checked when its colour equals
        /// the current one, so the null-colour entry is checked for a tag with no colour. For
        /// example, current "blue" with color "blue" gives a checked item with a swatch.
        /// </summary>
        private MenuItem TagColorMenuItem(string tag, string? current, string? color, string label)
        {
            var item = new MenuItem
            {
                Header = LocalizationService.T(label),
                IsCheckable = true,
                IsChecked = current == color,
            };
            if (color != null)
            {
                var swatch = new Ellipse { Width = 10, Height = 10 };
                // The swatch fill is a resource reference keyed by the colour, so it follows later
                // changes to that resource instead of holding a fixed brush.
                swatch.SetResourceReference(Shape.FillProperty, TagColors.BrushKey(color));
                item.Icon = swatch;
            }
            item.Click += (_, _) => SetTagColor(tag, color);
            return item;
        }

        // Reports a declined host key to the caller while passing the decision on unchanged.
        private static Func<HostKeyPromptInfo, HostKeyDecision> ReportingDecline(
            Func<HostKeyPromptInfo, HostKeyDecision> ask, Action declined)
            => info =>
            {
                // ask is called once for each prompt, and declined runs only when its answer
                // equals the decision type's default value.
                var decision = ask(info);
                if (decision == default)
                    declined();
                return decision;
            };

        /// <summary>
        /// A server matches only when it has no PAM mark and its Uid equals the link's server id
        /// formatted with "N". The string comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool IsPamLinkServer(Client k, PamOpenLink link)
            => k.PamMark == default && k.Uid == link.ServerId.ToString("N");

        private static bool IsPamLinkAccount(PamCatalogAccount a, PamOpenLink link) => a.Id == link.AccountId;

        /// <summary>
        /// Both values pass through FolderTree.Normalize and are then compared ignoring case, so
        /// names that differ only in case count as the same folder.
        /// </summary>
        private static bool SameFolder(string? group, string folder)
            => string.Equals(FolderTree.Normalize(group), FolderTree.Normalize(folder), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A clash needs a different item id, the same folder and a name equal ignoring case, so
        /// the source row never blocks its own name. The Client overload below applies the same
        /// rule.
        /// </summary>
        private static bool IsNameTakenInFolder(Credential c, SidebarRow source, string folder)
            => c.Id != source.ItemId && SameFolder(c.Group, folder) &&
               string.Equals(c.Name, source.Label, StringComparison.OrdinalIgnoreCase);

        private static bool IsNameTakenInFolder(Client c, SidebarRow source, string folder)
            => c.Id != source.ItemId && SameFolder(c.Group, folder) &&
               string.Equals(c.Name, source.Label, StringComparison.OrdinalIgnoreCase);

        #region Remembered sign-in

        /// <summary>
        /// Returns the empty result when the user is not found, the saved password cannot be
        /// unprotected, or validation fails. Any exception returns the same empty result, with the
        /// exception placed in failure.
        /// </summary>
        private static (AppUser? User, bool VaultLocked, DatabaseService? Db) SignInWithSavedLogin(
            AppSettings settings, out Exception? failure)
        {
            failure = null;
            try
            {
                var db = new DatabaseService(settings);
                var user = db.GetUserByUsername(settings.SavedUsername);
                string? password = CryptoService.UnprotectLocal(settings.SavedPassword);
                if (user == null || password == null || !AuthService.ValidatePassword(user, password))
                    return (null, false, null);
                VaultService.HonourSetupRememberIntent(db, user.Username);
                // The vault counts as locked only if it is enabled for this database, is not
                // already unlocked, and the remembered key fails to unlock it.
                bool vaultLocked = VaultService.IsEnabledFor(db) && !VaultService.IsUnlocked &&
                                   !VaultPersonLock.TryUnlockWithRememberedKey();
                return (user, vaultLocked, db);
            }
            catch (Exception ex)
            {
                failure = ex;
                return (null, false, null);
            }
        }

        private static async Task<(AppUser? User, bool VaultLocked, AppSettings Settings, DatabaseService? Db)>
            SignInWithSavedCloudLoginAsync(AppSettings settings, Action<Exception>? onFailure)
        {
            try
            {
                string token = settings.GetBraromexCloudApiToken();
                // A blank token or email, or a database id that is not positive, ends sign-in
                // before any database or network object is created.
                if (string.IsNullOrWhiteSpace(token) || settings.BraromexCloudDatabaseId <= 0L ||
                    string.IsNullOrWhiteSpace(settings.BraromexCloudAccountEmail))
                    return (null, false, settings, null);

                OfflineCacheStore.ClaimCacheOwnerIfAbsent(settings.BraromexCloudAccountEmail);
                var db = new DatabaseService(settings);
                var account = new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, token);
                // Both tasks start before either is awaited, so the catalog prewarm runs alongside
                // the network call for the database list.
                var databasesTask = account.DatabasesAsync();
                var prewarm = db.PrewarmCatalogAsync();
                BraromexCloudDatabaseInfo? cloudDb = null;

                try
                {
                    var databases = await databasesTask;
                    try
                    {
                        // The list is cached per account email; any error while writing it is
                        // ignored, so sign-in goes on.
                        OfflineCacheStore.SaveDatabasesList(settings.BraromexCloudAccountEmail, JsonSerializer.Serialize(databases));
                    }
                    catch
                    {
                    }
                    await OfflineCacheStore.ForgetProgramUserVerifierIfTwoFactorAsync(settings.BraromexCloudAccountEmail, account.AccountTwoFactor);
                    cloudDb = databases.FirstOrDefault(d => d.Id == settings.BraromexCloudDatabaseId);
                }
                catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
                {
                    // A network error marks sync as offline and falls back to OfflineCloudDbInfo.
                    // Any other failure leaves cloudDb null, and sign-in continues with that.
                    db.Sync?.NoteOffline();
                    cloudDb = OfflineCloudDbInfo(settings, db);
                }
                catch
                {
                }

                try
                {
                    // prewarm is awaited even when listing failed, so its task is observed, and
                    // any exception it throws is ignored.
                    await prewarm;
                }
                catch
                {
                }

                // Label and handle are written to memory and to saved settings only when the
                // portal gives a non-blank handle that differs, ignoring case, from the saved one.
                // For example, saved "prod" and portal "PROD" cause no write.
                if (cloudDb != null && !string.IsNullOrWhiteSpace(cloudDb.LoginHandle) &&
                    !string.Equals(settings.BraromexCloudDatabaseHandle, cloudDb.LoginHandle, StringComparison.OrdinalIgnoreCase))
                {
                    settings.BraromexCloudDatabaseLabel = cloudDb.Label;
                    settings.BraromexCloudDatabaseHandle = cloudDb.LoginHandle;
                    SettingsWriteFailures.TryUpdateQuiet(s =>
                    {
                        s.BraromexCloudDatabaseLabel = cloudDb.Label;
                        s.BraromexCloudDatabaseHandle = cloudDb.LoginHandle;
                    }, "the portal's label of the database");
                }

                // cloudDb may be null here after a failed listing, and Ensure receives it as it
                // is.
                var user = CloudSignInUser.Ensure(db, settings.BraromexCloudAccountEmail, cloudDb);
                VaultService.HonourSetupRememberIntent(null, settings.BraromexCloudAccountEmail);
                bool vaultLocked = VaultService.IsEnabledFor(db) && !VaultService.IsUnlocked &&
                                   !VaultPersonLock.TryUnlockWithRememberedKey();
                return (user, vaultLocked, settings, db);
            }
            catch (Exception ex)
            {
                // Any exception yields no user but still returns the settings, and it is passed to
                // onFailure when one is given.
                onFailure?.Invoke(ex);
                return (null, false, settings, null);
            }
        }

        #endregion

        #region Home tab pin

        private void UpdateHomePinButton(Button pinBtn, Button closeBtn)
        {
            // Pinned shows the unpin glyph in the primary brush and hides the close button.
            // Unpinned clears the local visibility value, so the button's styled or default
            // visibility applies again.
            pinBtn.Content = Glyph(_homePinned ? "unpin" : "pin", 11d, _homePinned ? "Brush.Primary" : "Brush.TextMuted");
            pinBtn.SetResourceReference(Control.ForegroundProperty, _homePinned ? "Brush.Primary" : "Brush.TextMuted");
            pinBtn.ToolTip = _homePinned ? LocalizationService.T("Unpin") : LocalizationService.T("Pin");
            if (_homePinned)
            {
                closeBtn.Visibility = Visibility.Collapsed;
                return;
            }
            closeBtn.ClearValue(UIElement.VisibilityProperty);
        }

        private void ToggleHomePinned(Button pinBtn, Button closeBtn)
        {
            _homePinned = !_homePinned;
            // The flag flips before the write, and a callback that flips it back is passed along.
            // The button is redrawn afterwards with whatever value the flag then holds.
            SettingsWrite.TryUpdate(s => s.HomeTabPinned = _homePinned, "Settings", () => _homePinned = !_homePinned);
            UpdateHomePinButton(pinBtn, closeBtn);
        }

        private void CloseHomeTabForSession()
        {
            // The flag is set before closing so the rest of the window can tell the home tab was
            // closed during this session.
            _homeClosedThisSession = true;
            CloseHomeTab();
            UpdatePanels(false);
        }

        private void CloseHomeTabUnlessPinned()
        {
            // A pinned home tab stays open.
            if (_homePinned)
                return;
            CloseHomeTabForSession();
        }

        #endregion

        private static void ShowPasswordText(PasswordBox passBox, TextBox passText)
        {
            // Copies the password into the plain text box, swaps which box is visible, and puts
            // the caret at the end so typing continues after the existing text.
            passText.Text = passBox.Password;
            passBox.Visibility = Visibility.Collapsed;
            passText.Visibility = Visibility.Visible;
            passText.Focus();
            passText.CaretIndex = passText.Text.Length;
        }

        private static void HidePasswordText(PasswordBox passBox, TextBox passText)
        {
            // The text is written back into the PasswordBox first, so edits made while the
            // password was visible are kept.
            passBox.Password = passText.Text;
            passText.Visibility = Visibility.Collapsed;
            passBox.Visibility = Visibility.Visible;
            passBox.Focus();
        }
    }
}
