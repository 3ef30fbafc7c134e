using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Once per visit, after sign-in: offer the master password when the
        /// database is in a state that calls for it, and say how many secrets are
        /// stored without it.
        /// </summary>
        private async Task OfferMasterPasswordAfterSignInAsync()
        {
            // The flag is set before any await or early return, so a second caller during this
            // visit finds it set and the question is never asked twice, even when nothing ends up
            // shown.
            if (_masterPasswordOffered || _windowClosed) return;
            _masterPasswordOffered = true;
            var db = _vm.Db;
            if (db == null) return;

            var mode = MasterPasswordPrompt.ModeOf(db.IsPamGateway, db.IsBraromexCloud, db.IsCloud);
            var kind = MasterPasswordPrompt.Decide(
                mode,
                MasterPasswordPrompt.VaultOf(() => VaultService.IsEnabledFor(db)),
                MasterPasswordPrompt.IsOwner(mode, AuthService.CurrentUser),
                db.Sync?.IsOffline ?? false,
                MasterPasswordPrompt.AskedBefore(mode, SettingsService.Load()));
            if (kind == MasterPasswordPromptKind.None) return;

            if (kind == MasterPasswordPromptKind.AskOwner)
            {
                try
                {
                    // Only the owner question is marked as asked, and before the dialog opens, so
                    // a crash or close during the dialog still counts as asked. A failed write is
                    // only logged: the question may then come again on a later visit.
                    SettingsService.Update(s => MasterPasswordPrompt.MarkAsked(mode, s));
                }
                catch (Exception ex)
                {
                    AppLog.Write("settings", "the master-password notice could not be marked as shown: " + ex.Message);
                }
            }

            int? unprotected = null;
            // The owner question does not use the count, so the database is not read for it.
            if (kind != MasterPasswordPromptKind.AskOwner)
            {
                // The count is taken off the UI thread; null means it could not be known and is
                // shown that way.
                unprotected = await Task.Run<int?>(() => UnprotectedSecretCount.Of(db));
                // After the await the window may be closed or another database opened; a count for
                // the old database must not be shown against the new one.
                if (_windowClosed || !ReferenceEquals(_vm.Db, db)) return;
            }

            AppLog.Write("vault", $"master-password question after sign-in: {kind}, stored without it: {unprotected?.ToString() ?? "not known"}");
            // Every kind is shown, but only the owner kind leads on to setting the password; a no,
            // or any other kind, ends here.
            if (!MasterPasswordOfferDialog.Ask(this, kind, mode, unprotected) || kind != MasterPasswordPromptKind.Owner) return;
            if (SetUpMasterPasswordFromMain(this))
                AfterMasterPasswordCreated();
        }

        /// <summary>Runs the master-password setup for the open database, owned by <paramref name="owner"/>.</summary>
        private bool SetUpMasterPasswordFromMain(Window owner)
        {
            var db = _vm.Db;
            return db != null && MasterPasswordSetup.Run(owner, db);
        }

        /// <summary>Current boundary for the database editor's secret controls.</summary>
        private SecretEditorPolicy SecretPolicyNow()
        {
            var db = _vm.Db;
            // No database, or a PAM gateway, leaves the secret controls open.
            if (db == null || db.IsPamGateway) return SecretEditorPolicy.Open;
            bool vaultOn;
            try { vaultOn = VaultService.IsEnabledFor(db); }
            catch { vaultOn = true; }
            return SecretEditorPolicy.Decide(
                CryptoService.MasterKeyLoaded, db.IsBraromexCloud, vaultOn,
                IsCloudOwnerNow, AuthService.CurrentUser?.IsAdmin ?? true,
                db.Sync?.IsOffline == true,
                editor =>
                {
                    if (!SetUpMasterPasswordFromMain(editor)) return false;
                    // Only a flag is set here, because the editor holds its own database;
                    // reloading the main one now would run beside the editor's unsaved state.
                    _masterPasswordCreatedInEditor = true;  // the editor flushes it on save
                    return true;
                });
        }

        /// <summary>True when the signed-in account owns the hosted database open right now.</summary>
        private bool IsCloudOwnerNow => _vm.Db?.IsBraromexCloudOwner == true;

        /// <summary>The editor's prompt made a password: record it — the editor holds its own database.</summary>
        private void FlushMasterPasswordCreatedInEditor()
        { if (_masterPasswordCreatedInEditor) AfterMasterPasswordCreated(); }

        /// <summary>May the master password be set right now? Local and hosted: the owner. PAM: the admin.</summary>
        private bool MaySetMasterPasswordNow
        {
            get
            {
                var db = _vm.Db;
                if (db == null) return false;
                // Hosted databases go by ownership, everything else by admin right; with no
                // current user the admin default of true applies.
                return db.IsBraromexCloud ? IsCloudOwnerNow
                                       : (AuthService.CurrentUser?.IsAdmin ?? true);
            }
        }

        /// <summary>Put the rest of this database in step with a newly made password.</summary>
        private void AfterMasterPasswordCreated()
        {
            // The flag is cleared first, so a later flush after a closed window or a failed reload
            // cannot run this a second time.
            _masterPasswordCreatedInEditor = false;
            if (_windowClosed) return;
            // A failed reload is logged, not thrown: the password is already made, and a refresh
            // error must not look like a failed setup.
            try
            {
                _vm.ReloadDatabase();
                RefreshWelcomeStatus();
                UpdateStatusBar();
            }
            catch (Exception ex)
            {
                AppLog.Write("vault", "reload after the master password was set: " + ex.Message);
            }
        }

        /// <summary>
        /// Completes a remembered silent sign-in: checks the saved user, opens the
        /// data, and asks for the master password if the key is still locked.
        /// Returns false when nothing works: the caller then falls back to the
        /// sign-in screen.
        /// </summary>
        private async Task<bool> TryDeferredAutoLoginAsync()
        {
            var settings = SettingsService.Load();
            // PAM and hosted sign-in each have their own path; hosted is chosen only when an API
            // token is saved, otherwise the local/PostgreSQL path below runs.
            if (settings.IsPamGatewayMode)
                return await TryDeferredPamAutoLoginAsync(settings);
            if (settings.IsBraromexCloudMode && !string.IsNullOrWhiteSpace(settings.GetBraromexCloudApiToken()))
                return await TryDeferredCloudAutoLoginAsync(settings);

            // The same order the sign-in screen works in — see
            // LoginWindow.OpenWorkingDatabaseAsync, which holds the reasons.
            ProfileFiles.SwitchTo(settings, settings.SavedUsername);
            // Settings are read again because switching the profile can change which settings file
            // is in use.
            settings = SettingsService.Load();
            Exception? failure = null;
            var (user, needsMasterPassword, warm) = await Task.Run<(AppUser?, bool, DatabaseService?)>(() =>
            {
                string? u = settings.SavedUsername;
                // The saved user and password are checked against the database, which is opened
                // for it, and the remembered vault key is tried (SignInWithSavedLogin).
                var login = SignInWithSavedLogin(settings, out var ex);
                if (ex != null)
                {
                    // A refusal (wrong password, disabled, gone) is not a server
                    // problem: the remembered sign-in is switched off instead.
                    if (SavedSignInRefusal.IsRefusal(ex))
                    {
                        AppLog.Write("auth", "deferred sign-in did not restore the previous login: " + u + " — " + ex.Message);
                        return (null, false, null);
                    }
                    // Any other error is kept as the failure, so StoredSignInFailed keeps the
                    // saved sign-in and shows what went wrong.
                    AppLog.CaptureCrash("stored sign-in could not be checked", ex);
                    failure = ex;
                    return (null, false, null);
                }

                // An unknown user, no saved password or a wrong one returns no user and leaves
                // failure null, so the saved sign-in is forgotten.
                if (login.User == null) return (null, false, null);

                // The remembered key was tried without a window; true means the master password
                // must still be asked on the UI thread.
                bool master = login.VaultLocked;
                // The database opened for the check is the warm one the window starts on.
                return (login.User, master, login.Db);
            });
            // Stored even when null, so a warm database from an earlier try is never reused.
            _warmDb = warm;

            if (user == null)
            {
                StoredSignInFailed(settings, failure);
                return false;
            }

            // Login and profile switch run back on the UI thread, after the background work, so
            // nothing on screen sees a half-signed-in user.
            AuthService.Login(user);
            ProfileFiles.SwitchTo(settings, user.Username);
            if (needsMasterPassword)
            {
                var mp = new MasterPasswordPromptDialog { Owner = AppQuestionOwner() };
                mp.ShowDialog();
                // Cancelling is allowed: sign-in still goes on, with saved secrets locked until
                // the password is given in Settings.
                if (mp.DialogResult != true)
                    AppDialog.Show(LocalizationService.T(
                        "Master password not entered.\n\n" +
                        "Encrypted saved passwords will remain locked. You can connect to any server and enter the password manually when prompted. " +
                        "To unlock saved secrets, go to Settings -> Security and enter the master password."),
                        LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            _vm.SetCurrentUser(user);
            ApplyUserChrome(user);
            return true;
        }

        /// <summary>
        /// The deferred login's BURSUcrm arm — the same engine sign-in: the saved
        /// CRM session is checked, the catalog opens the bank this profile was
        /// saved for, and its password comes from security-key unlock if no
        /// session is left. A network or catalog problem is kept apart from
        /// "nobody is signed in": the saved sign-in stays where it is.
        /// </summary>
        private async Task<bool> TryDeferredCloudAutoLoginAsync(AppSettings settings)
        {
            // The hosted account is known before the catalog is asked, so the
            // profile can be switched to it first.
            if (!string.IsNullOrWhiteSpace(settings.BraromexCloudAccountEmail) && settings.BraromexCloudDatabaseId > 0)
            {
                // Only when both the account email and a positive database id are saved; otherwise
                // the profile is chosen later from the catalog.
                ProfileFiles.SwitchTo(settings, settings.BraromexCloudAccountEmail!);
                settings = SettingsService.Load();
            }

            Exception? failure = null;
            var (user, needsMasterPassword, warmSettings, warm) = await Task.Run<(AppUser?, bool, AppSettings, DatabaseService?)>(async () =>
            {
                string? u = null;
                try
                {
                    // The account the saved portal session belongs to.
                    u = settings.BraromexCloudAccountEmail;
                    if (string.IsNullOrWhiteSpace(u) || string.IsNullOrWhiteSpace(settings.GetBraromexCloudApiToken())) return (null, false, settings, null);
                    // The saved session is put to the portal first: a refused one and a portal
                    // that cannot be reached both throw here, and are told apart below.
                    await new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, settings.GetBraromexCloudApiToken()).DatabasesAsync();
                    // The saved database is opened and the account's rights in it given to the
                    // user; a failure there is kept and shown.
                    var login = await SignInWithSavedCloudLoginAsync(settings, e => failure = e);
                    if (login.User == null) return (null, false, settings, null);

                    var s = SettingsService.Load();
                    // The remembered key was tried without a window; a key still locked is
                    // reported back and asked for on the UI thread.
                    bool master = login.VaultLocked;
                    return (login.User, master, s, login.Db);
                }
                catch (Exception ex)
                {
                    // Any half-started hosted engine is shut down before a fallback opens a
                    // database of its own.
                    CloudSignInUser.LeaveNoEngineBehind();
                    // The bank this profile was saved for, with its access from the
                    // time it was opened, lets a dead connection be answered from
                    // this machine and its copy. A refusal means nobody is signed in.
                    try
                    {
                        var cached = SettingsService.Load();
                        // The offline copy is used only for a known user, an error that is not a
                        // refusal, a saved bank id above zero and access found in the cached
                        // catalog.
                        if (u != null && !SavedSignInRefusal.IsRefusal(ex) &&
                            cached.BraromexCloudDatabaseId > 0 && CloudOfflineCopies.For(cached) is { } db &&
                            OfflineCloudDbInfo(cached, db) is { } info)
                        {
                            AppLog.Write("auth", "deferred sign-in kept: BURSUcrm-a isn't reachable, login stays: " + ex.Message);
                            // The user is rebuilt from the cached role and rights; no master
                            // password is asked offline.
                            return (CloudSignInUser.Ensure(db, u, info), false, cached, db);
                        }
                        // With no saved bank handle, a live catalog holding at least one database
                        // still counts as signed in.
                        if (u != null && !SavedSignInRefusal.IsRefusal(ex) &&
                            cached.BraromexCloudDatabaseHandle == null)
                        {
                            // Two seconds bound this second try, so a dead network does not hold
                            // up start-up much longer.
                            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                            var (catalog, _) = await BraromexCloudApi.TryRestoreSessionAsync(cached, timeout.Token);
                            if (catalog?.Databases.Count > 0)
                            {
                                AppLog.Write("auth", "deferred sign-in kept: signed in as " + u + ", without touching one of the banks: " + ex.Message);
                                // This user is given the Admin role and no database; the user
                                // picks a bank later.
                                return (new AppUser { Username = u, IsAdmin = true }, false, cached, null);
                            }
                        }
                    }
                    catch (Exception fallback)
                    {
                        AppLog.CaptureCrash("BURSUcrm fallback failed", fallback);
                    }
                    // Reached when no fallback applied; the error is kept so StoredSignInFailed
                    // can tell a refusal from an outage.
                    AppLog.CaptureCrash("stored BURSUcrm sign-in could not be checked", ex);
                    failure = ex;
                    return (null, false, settings, null);
                }
            });
            _warmDb = warm;

            if (user == null)
            {
                // Called again on the UI thread, so a failed sign-in leaves no hosted engine
                // running behind the sign-in screen.
                CloudSignInUser.LeaveNoEngineBehind();
                StoredSignInFailed(warmSettings, failure);
                return false;
            }

            AuthService.Login(user);
            // warmSettings is used because the worker may have reloaded the settings after the
            // profile switch.
            ProfileFiles.SwitchTo(warmSettings, user.Username);
            if (needsMasterPassword)
            {
                var mp = new MasterPasswordPromptDialog { Owner = AppQuestionOwner() };
                mp.ShowDialog();
                if (mp.DialogResult != true)
                    AppDialog.Show(LocalizationService.T(
                        "Master password not entered.\n\n" +
                        "Encrypted saved passwords will remain locked. You can connect to any server and enter the password manually when prompted. " +
                        "To unlock saved secrets, go to Settings -> Security and enter the master password."),
                        LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            _vm.SetCurrentUser(user);
            ApplyUserChrome(user);
            return true;
        }

        /// <summary>
        /// The saved bank as the offline copy knows it — its role and its access,
        /// read from the catalog cached on this machine.
        /// </summary>
        internal static BraromexCloudDatabaseInfo? OfflineCloudDbInfo(AppSettings s, DatabaseService db)
        {
            try
            {
                // Any failure here, a missing cache or bad JSON included, yields null, and the
                // caller then uses no offline copy.
                var json = OfflineCacheStore.For(db.OfflineIdentity).GetCatalogJson();
                if (json == null) return null;
                var catalog = System.Text.Json.JsonSerializer.Deserialize<BraromexCloudCatalog>(json);
                // An admin in the cached catalog is given edit and reveal rights whatever the
                // single flags say.
                bool isAdmin = catalog?.Access?.IsAdmin == true;
                return new BraromexCloudDatabaseInfo(
                    s.BraromexCloudDatabaseId, s.BraromexCloudDatabaseLabel ?? "", "", s.BraromexCloudDatabaseHandle, "active", null,
                    catalog?.Access?.Role ?? "member",
                    (catalog?.Access?.CanEdit ?? false) || isAdmin,
                    (catalog?.Access?.CanRevealPasswords ?? false) || isAdmin);
            }
            catch { return null; }
        }

        /// <summary>
        /// A silent sign-in the server said no to (wrong password, disabled, gone)
        /// means remembrance is off. Any other failure forgets nothing: it names
        /// what happened and says that the saved sign-in is still there.
        /// </summary>
        private void StoredSignInFailed(AppSettings settings, Exception? failure)
        {
            // A null failure means a plain no-user result; like a refusal, it clears the
            // remembered sign-in.
            if (failure != null && !SavedSignInRefusal.IsRefusal(failure))
            {
                AppLog.Write("auth", "stored sign-in kept: the start failed with " + failure.GetType().Name);
                AppDialog.Show(LocalizationService.T(
                    "Your remembered sign-in could not be used just now. It has not been erased.\n\n" +
                    "{0}\n\nCheck the connection and start the program again, or sign in with your password.",
                    SavedSignInRefusal.Describe(failure)),
                    LocalizationService.T("Sign In"), MessageBoxButton.OK, MessageBoxImage.Information);
                FallBackToLogin(settings, clearSaved: false);
                return;
            }
            FallBackToLogin(settings, clearSaved: true);
        }

        /// <summary>
        /// Back to the sign-in screen. The window is closed only once no modal
        /// window is open (see LeaveWhenNoModalWindow).
        /// </summary>
        private void FallBackToLogin(AppSettings settings, bool clearSaved)
            => LeaveWhenNoModalWindow(() => FallBackToLoginNow(settings, clearSaved));

        /// <summary>
        /// Gone from the settings: the name, the password and the API session.
        /// </summary>
        internal static void ForgetSavedSignIn(AppSettings settings)
        {
            SettingsWrite.TryUpdate(s =>
            {
                s.SavedUsername = null;
                s.SavedPassword = null;
                s.SetBraromexCloudApiToken(null);
            }, "Sign out");
            // The passed-in copy is cleared as well, so a caller still holding it cannot write the
            // sign-in back.
            settings.SavedUsername = null;
            settings.SavedPassword = null;
            settings.SetBraromexCloudApiToken(null);
        }

        private void FallBackToLoginNow(AppSettings settings, bool clearSaved)
        {
            if (clearSaved) ForgetSavedSignIn(settings);
            var login = new LoginWindow();
            Application.Current.MainWindow = login;
            login.Show();
            // After login.Show(): a closing main window ends the program, and the
            // new window must already be standing.
            _leavingSignedOut = true;
            Close();
        }

        /// <summary>Who may see the users page and the database's users. One decision, shared with the status bar.</summary>
        private static bool CanManageUsers(AppUser? user)
            => CloudAccessRights.CanManageUsers(user, SettingsService.IsBraromexCloudMode);

        // ---- Window frame: minimize, maximize, close -------------------------
        // The frame is drawn here because the title bar is not the system's.

        private void WindowMinimize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void WindowMaximize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;

        private void WindowClose_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            ShowMaximizeMark();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            ShowMaximizeMark();
            // Later than anything else the window does at start-up, so an
            // interrupted save is never reported over a window still loading.
            Dispatcher.BeginInvoke(SettingsUnreadable.WarnOnce, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>The middle button swaps its mark for the state the window is in now.</summary>
        private void ShowMaximizeMark()
        {
            // This can run before the template parts exist, from an early state change.
            if (WindowMaximizeIcon == null) return;
            bool maximized = WindowState == WindowState.Maximized;
            WindowMaximizeIcon.Data = IconOf(maximized ? "win-restore" : "win-max");
            WindowMaximizeBtn.ToolTip = LocalizationService.T(maximized ? "Restore" : "Maximize");
        }

        private static Geometry IconOf(string name) => (Geometry)Application.Current.Resources["Icon." + name];

        /// <summary>One icon, sized and placed the way every piece of chrome uses them.</summary>
        private static Controls.Icon Glyph(string name, double size, string foregroundKey = "Brush.TextPrimary")
            => new Controls.Icon { Data = IconOf(name), Size = size, VerticalAlignment = VerticalAlignment.Center }
                .Bind(Controls.Icon.ForegroundProperty, foregroundKey);

        /// <summary>Put the "add a connection" button onto the tabs row (once the control is laid out), and show it only while that's allowed.</summary>
        private void ApplyNewTabButton(bool canAdd)
        {
            _canAddConnection = canAdd;
            // The template is applied first, since the button lives in it and is not found before.
            ConnectionTabsCtrl.ApplyTemplate();
            var btn = ConnectionTabsCtrl.Template?.FindName("NewTabBtn", ConnectionTabsCtrl) as Button;
            if (btn == null) return;
            // The click is wired only once; this method runs on every user change and would
            // otherwise stack handlers.
            if (!_newTabButtonWired)
            {
                btn.Click += (s, e) => OpenConnectionPicker();
                _newTabButtonWired = true;
            }
            btn.ToolTip = LocalizationService.T("Open connection");
            // The button is always shown; canAdd only decides whether the picker offers adding.
            btn.Visibility = Visibility.Visible;
        }

        /// <summary>The "+" next to the tabs: a search box that lists what's already open to switch to, then what else can be opened.</summary>
        private void OpenConnectionPicker()
        {
            var dlg = new ConnectionPickerDialog(_vm.ConnectionPickerSource(), _vm.CollapsedClientFolders(), _canAddConnection) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Chosen is { } client)
                HandleConnect(client, false);
            else if (dlg.AddRequested)
                AddClient(null);
        }

        private void ApplyUserChrome(AppUser? user)
        {
            UserInfoText.Text = user != null ? $"{user.Username} ({user.RoleDisplay.ToLowerInvariant()})" : "";
            // A null user gets the full chrome; only a known user without credential access hides
            // the Credentials tab.
            bool hasCreds = user == null || user.HasAnyCredentialAccess();
            bool manageUsers = CanManageUsers(user);
            // When the Credentials tab appears or vanishes, re-fit the sidebar
            // tabs once the bar has its real width.
            Visibility beforeCreds = CredTabBtn.Visibility;
            CredTabBtn.Visibility = hasCreds ? Visibility.Visible : Visibility.Collapsed;
            if (beforeCreds != CredTabBtn.Visibility)
                Dispatcher.BeginInvoke(FitSidebarTabs, DispatcherPriority.Loaded);
            // Everybody signed in reaches the users page: an admin manages the
            // users, anyone else their own account.
            UsersNavBtn.Visibility = user != null ? Visibility.Visible : Visibility.Collapsed;
            UsersNavBtn.ToolTip = manageUsers ? LocalizationService.T("Manage users") : LocalizationService.T("My account");
            SidebarTabs.Visibility = hasCreds || user != null ? Visibility.Visible : Visibility.Collapsed;
            // The add-connection bar is only for a person with edit rights.
            AddClientBar.Visibility = user?.EffectiveCanEdit == true && !_sidebarCredentials
                ? Visibility.Visible : Visibility.Collapsed;
            // Export and import are only for an admin.
            HomeImportExportBtn.Visibility = user == null || user.IsAdmin
                ? Visibility.Visible : Visibility.Collapsed;
            ApplyPamChrome();
            UpdateStatusBar();
        }

        private void OnDataLoaded()
        {
            SecretMoveReporter.MainWindowReady(this);
            HookPamSessionEnd();
            HookPamCatalogRefresh();
            WarnUnreadablePasswords();
            // Restore the previous session's connections.
            var restoreSettings = SettingsService.Load();
            if (restoreSettings.RestoreLastSessionOnStartup)
            {
                // PAM always opens the sessions it was asked for.
                if (_vm.Db?.IsPamGateway != true)
                    foreach (var r in ResolveLastSessions(restoreSettings))
                        HandleConnect(r.Client, r.Mode == "sftp");
            }
            if (_homeTab != null)
                RefreshWelcome();
            UpdatePanels(followTreeSelection: false);
            UpdateStatusBar();
            // Start one update check per app session and an hourly check on the main window.
            CheckForUpdatesAsync(manual: false, fromTick: _updateCheckTimer != null);
            // The timer and handlers are made only once, though this runs on every data load.
            if (_updateCheckTimer == null)
            {
                _updateCheckTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromHours(1),
                };
                _updateCheckTimer.Tick += UpdateCheckTimer_Tick;
                _updateCheckTimer.Start();
                Activated += (_, _) => Dispatcher.BeginInvoke(
                    new Action(ShowPendingUpdateIfQuiet), DispatcherPriority.ApplicationIdle);
                // Coming back to the home tab also brings a pending update in.
                // SelectionChanged bubbles up from the sessions' own tab strips too;
                // only the original strip's change counts as switching pages.
                ConnectionTabsCtrl.SelectionChanged += (_, e) =>
                {
                    if (e.OriginalSource == ConnectionTabsCtrl)
                        Dispatcher.BeginInvoke(
                            new Action(ShowPendingUpdateIfQuiet), DispatcherPriority.ApplicationIdle);
                };
            }
        }

        private void UpdateCheckTimer_Tick(object? sender, EventArgs e)
            => CheckForUpdatesAsync(fromTick: true);

        private async Task CheckForUpdatesAsync(bool manual = false, bool fromTick = false)
        {
            try
            {
                var outcome = await Services.UpdateService.CheckDetailedAsync(manual);
                if (_windowClosed) return;
                var info = outcome.Update;
                if (info is null)
                {
                    if (manual && outcome.Failed)
                        AppDialog.Show(LocalizationService.T(
                                           "Could not check for updates. Try again later."),
                                       LocalizationService.T("Updates"),
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Warning);
                    else if (manual)
                        AppDialog.Show(LocalizationService.T("You're on the latest version."),
                            LocalizationService.T("Updates"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    // No new update, but an earlier pending one may now be able to show.
                    ShowPendingUpdateIfQuiet();
                    return;
                }
                // Forget the last answered version only when no Update dialog from
                // a previous check is still open.
                bool updateUiOpen = System.Linq.Enumerable.OfType<UpdateAvailableDialog>(OwnedWindows).Any();
                if (!updateUiOpen)
                    _answeredUpdate = null;
                _pendingUpdate = info;
                ShowHomeVersion();
                // Timer checks never interrupt; they wait for a quiet moment on the home tab.
                if (fromTick)
                {
                    ShowPendingUpdateIfQuiet();
                    return;
                }
                ShowPendingUpdate();
            }
            catch (Exception ex) when (!manual)
            {
                // A background check has no visible surface of its own; leave a
                // trace in the log instead.
                AppLog.Write("settings", "the update notice could not be shown: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal void NoteUpdateAnswered(string version) => _answeredUpdate = version;

        private void ShowPendingUpdateIfQuiet()
        {
            if (_pendingUpdate is null || !IsLoaded || _windowClosed) return;
            if (!PendingUpdateNotice.StillWanted(
                    _pendingUpdate.Version,
                    SettingsService.Load().SkippedUpdateVersion,
                    _answeredUpdate,
                    UpdateService.CurrentVersion()))
            {
                // An update no longer wanted (skipped, answered or already installed) is dropped,
                // and the home version line redrawn.
                _pendingUpdate = null;
                ShowHomeVersion();
                return;
            }
            if (!IsActive) return;
            // Not while any window owned by this one is visible.
            if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
            // Never while a different tab is on screen: coming back to the home
            // tab brings the notice back (SelectionChanged above).
            if (ConnectionTabsCtrl.SelectedItem != null && ConnectionTabsCtrl.SelectedItem != _homeTab) return;
            ShowPendingUpdate();
        }

        /// <summary>
        /// Asks the pending update — once, unless an update dialog is already open.
        /// </summary>
        private void ShowPendingUpdate()
        {
            var info = _pendingUpdate;
            if (info is null || !IsLoaded || _windowClosed) return;
            // A dialog already open, owned by any window, keeps the pending update for later.
            if (Application.Current.Windows.OfType<UpdateAvailableDialog>().Any()) return;
            // Cleared before the modal dialog, so a tick while it is open cannot queue the same
            // update again.
            _pendingUpdate = null;
            new UpdateAvailableDialog(info) { Owner = AppQuestionOwner() }.ShowDialog();
            _answeredUpdate = info.Version;
            ShowHomeVersion();
        }

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(manual: true);

        /// <summary>Footer readout: one compact line of database · user · data · connections.</summary>
        private void UpdateStatusBar()
        {
            if (StatusLeftPanel == null) return;
            StartStatusBarClock();

            // The database label is worked out once per window and kept.
            _statusDbLabel ??= DatabaseStatusLabel(SettingsService.Load());

            var user = AuthService.CurrentUser;
            // Cleared before the rebuild, so no old clock cell is written to after removal.
            _statusClockLabel = null;
            _statusBarShape = StatusBarShape();
            StatusLeftPanel.Children.Clear();
            StatusLeftPanel.Children.Add(StatusCell(_statusDbLabel, mono: false, divider: false, lead: true));
            if (user != null)
                StatusLeftPanel.Children.Add(StatusCell($"{user.Username} ({user.RoleDisplay.ToLowerInvariant()})", mono: false, divider: true, lead: false));
            if (_secretMoveNote != null)
                StatusLeftPanel.Children.Add(StatusCell(_secretMoveNote, mono: false, divider: true));

            AppendSessionCells(StatusLeftPanel);

            int openWindows = _tabs.Count;
            StatusRightPanel.Children.Clear();
            foreach (string label in CountLabels.StatusCells(_vm.TotalClientCount, _vm.OpenableCredentialCount, openWindows))
                StatusRightPanel.Children.Add(StatusCell(label, mono: true, divider: true));

            // After the counts, so the session's own lines are last in the strip.
            AppendSessionMeta(StatusRightPanel);
            RefreshSessionWindowLines();
        }

        /// <summary>
        /// A footer cell: optional leading dot, an optional icon, and the text.
        /// <paramref name="capture"/> receives the TextBlock itself, so a state
        /// that changes can be rewritten in place instead of waiting for the next
        /// redraw.
        /// </summary>
        private static FrameworkElement StatusCell(string text, bool mono, bool divider, bool lead = false,
                                                   string foregroundKey = "Brush.TextMuted",
                                                   string? icon = null, bool dot = false,
                                                   Action<TextBlock>? capture = null)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (dot)
                stack.Children.Add(new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }
                    .Bind(Shape.FillProperty, foregroundKey));
            if (icon != null)
                stack.Children.Add(new Controls.Icon { Data = IconOf(icon), Size = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }
                    .Bind(Controls.Icon.ForegroundProperty, foregroundKey));
            // The lead dot always uses the success colour, not the cell's foreground.
            if (lead)
                stack.Children.Add(new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) }
                    .Bind(Shape.FillProperty, "Brush.Success"));

            var tb = new TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            if (mono) tb.FontFamily = ThemeResource.MonoFont;
            stack.Children.Add(tb.Bind(TextBlock.ForegroundProperty, foregroundKey));

            capture?.Invoke(tb);

            return new Border
            {
                Child = stack,
                Padding = new Thickness(12, 0, 12, 0),
                BorderThickness = new Thickness(divider ? 1 : 0, 0, 0, 0),
            }.Bind(Border.BorderBrushProperty, "Brush.Border");
        }

        private static string DatabaseStatusLabel(AppSettings settings)
        {
            if (settings.IsPamGatewayMode) return LocalizationService.T("PAM Gateway");
            if (settings.IsPostgreSqlMode) return "PostgreSQL";
            if (settings.IsBraromexCloudMode) return "BURSUcloud";
            return "Local";
        }

        private void OnThemeChanged()
        {
            // Colour buttons carry their own theme-specific backgrounds. Refresh
            // their visuals after a theme toggle instead of only updating the grid.
            ApplyFilterButtonVisuals();
            SetSidebarMode(_sidebarCredentials);
            // Reloading clients re-sorts and rebuilds the grid with the new theme's colours.
            _vm.LoadClients(); // re-sort + rebuild the grid
            RebuildFsBar();
        }
    }
}
