using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set for the whole of any gateway sign-in or certificate forgetting. While it is true, a
    /// second sign-in is ignored and OnClosing keeps the window open, so every path that ends in
    /// Close clears it first.
    /// </summary>
    bool _pamInFlight;
    bool _pamKerberosTriedAtStart;
    PamGatewayAddress? _pamRefusedAt;
    LoginResult? _cloudLogin;
    bool _cloudPasswordInFlight;
    string? _pendingCloudPassword;
    bool _cloudAccountTwoFactor;
    bool _cloudLoginInFlight;
    bool _localLoginInFlight;

    void ShowPamPanel()
    {
        LocalLoginPanel.Visibility = Visibility.Collapsed;
        CloudLoginPanel.Visibility = Visibility.Collapsed;
        PamLoginPanel.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        ShowPamActions(null, Console: false, ForgetCertificate: false);

        AppSettings settings = SettingsService.Load();
        // Only an empty box is filled, so text typed before switching panels is kept.
        if (PamAddressBox.Text.Length == 0)
            PamAddressBox.Text = settings.PamGatewayUrl ?? "";
        if (PamLoginBox.Text.Length == 0)
            PamLoginBox.Text = settings.PamGatewayLogin ?? "";
        PamSwitchLinks.Visibility = settings.IsPamGatewayMode
            ? Visibility.Collapsed
            : Visibility.Visible;
        PamKerberosBtn.Visibility = PamKerberos.IsSupported
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The silent Kerberos try runs only in gateway mode, and only when TryAtStart agrees,
        // given the signed-out flag and whether a stored token is still unexpired. It runs at most
        // once per window, however often the panel is shown again.
        if (settings.IsPamGatewayMode &&
            PamKerberos.TryAtStart(settings.PamGatewaySignedOut,
                settings.GetPamGatewayToken() != null && settings.PamGatewayTokenExpiresUtc > DateTimeOffset.UtcNow) &&
            !_pamKerberosTriedAtStart)
        {
            // To the window once it is loaded, so that an answer that takes a
            // moment does not speak over the form.
            _pamKerberosTriedAtStart = true;
            if (IsLoaded) Dispatcher.BeginInvoke(
                () => PamKerberosSignInAsync(silent: true),
                System.Windows.Threading.DispatcherPriority.Input);
            else Loaded += async (_, _) => await PamKerberosSignInAsync(silent: true);
        }

        // The first empty field gets the caret. With the address filled in and no login, that is
        // the login box; with both filled in, the password box.
        UIElement first = PamAddressBox.Text.Length == 0 ? PamAddressBox
            : PamLoginBox.Text.Length == 0 ? PamLoginBox
            : PamPasswordBox;
        // Focus waits for Input priority so it lands after the panel's visibility change. Before
        // the window has loaded, it waits for Loaded instead.
        if (IsLoaded) Dispatcher.BeginInvoke(() => first.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
        else Loaded += (_, _) => first.Focus();
    }

    void SwitchToPam_Click(object sender, RoutedEventArgs e) => ShowPamPanel();

    void PamField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Handled is set before the repeat check, so a held Enter is swallowed as well.
        e.Handled = true;
        if (e.IsRepeat) return;   // Enter held down does not press Sign in by itself
        PamSignIn_Click(sender, e);
    }

    /// <summary>
    /// The password as the field holds it, read from whichever box is shown.
    /// </summary>
    string PamPassword => PamShowPasswordBtn.IsChecked == true
        ? PamPasswordText.Text : PamPasswordBox.Password;

    void ClearPamPassword()
    {
        PamPasswordBox.Clear();
        PamPasswordText.Clear();
    }

    void ShowPamPassword_Checked(object sender, RoutedEventArgs e)
    {
        PamPasswordText.Text = PamPasswordBox.Password;
        PamPasswordBox.Visibility = Visibility.Collapsed;
        PamPasswordText.Visibility = Visibility.Visible;
        PamPasswordText.Focus();
        PamPasswordText.CaretIndex = PamPasswordText.Text.Length;
    }

    void ShowPamPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        PamPasswordBox.Password = PamPasswordText.Text;
        // The plain-text copy is cleared once it is moved back, so it does not linger in a hidden
        // box.
        PamPasswordText.Clear();
        PamPasswordText.Visibility = Visibility.Collapsed;
        PamPasswordBox.Visibility = Visibility.Visible;
        PamPasswordBox.Focus();
    }

    async void PamSignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_pamInFlight || _cloudLoginInFlight) return;
        _pamInFlight = true;
        ErrorBox.Visibility = Visibility.Collapsed;
        PamKerberosNotice.Visibility = Visibility.Collapsed;
        ShowPamActions(null, Console: false, ForgetCertificate: false);

        PamGatewayClient? client = null;
        PamGatewaySession? session = null;
        PamGatewayAddress? address = null;
        try
        {
            if (!PamGatewayAddress.TryParse(PamAddressBox.Text, out address, out string refusal))
            { ShowError(refusal); return; }
            string login = PamLoginBox.Text.Trim();
            string password = PamPassword;
            // The login is trimmed, but the password is used as typed.
            if (login.Length == 0 || password.Length == 0)
            { ShowError("Enter username and password."); return; }

            // The same pins object goes to the client and, on a first visit, to AskToTrust, which
            // records the answer on it before the retry.
            PamCertificatePins pins = PamCertificatePins.Default;
            client = PamCalls.NewClient(address, pins);

            PamSignIn? signIn;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                signIn = await SignInTrustingOnFirstUseAsync(
                    client, pins, address, login, password);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // A second factor may pause here for as long as the person needs.
                password = "";
                // Cleared on every outcome, including a refusal, so the password is always typed
                // again after a try.
                ClearPamPassword();
            }
            if (signIn == null) return;   // the certificate was not trusted

            session = signIn.Session ??
                await TwoFactorCodeWindow.ContinuePamSignInAsync(this, signIn, address);
            if (session == null) return;   // the second step was cancelled
            // From here the session is what the finally disposes. With client cleared, nothing
            // disposes the client after the session is handed on below and set to null.
            client = null;

            Mouse.OverrideCursor = Cursors.Wait;
            await PamCalls.FirstCatalogAsync(session);
            Mouse.OverrideCursor = null;

            CompletePamSignIn(session, address, login);
            session = null;   // owned by the current gateway session now
        }
        catch (PamCertificateException pinned)
        {
            // A certificate refusal offers forgetting the certificate for this address.
            ShowError(pinned.Describe());
            ShowPamActions(address, Console: false, ForgetCertificate: true);
        }
        catch (PamApiException refused)
        {
            ShowError(refused.Message);
            // The console button appears only when the refusal offers it.
            ShowPamActions(address, refused.OffersConsole, ForgetCertificate: false);
        }
        catch (Exception ex)
        {
            // Only the exception's type name goes to the log; the message is shown on the form.
            AppLog.Write("pam", "sign-in: " + ex.GetType().Name);
            ShowError(LocalizationService.T(
                "Sign-in to the gateway failed: {0}", ex.Message));
        }
        finally
        {
            Mouse.OverrideCursor = null;
            // Exactly one of the two is disposed: the session while it is still held here,
            // otherwise the client.
            if (session != null) session.Dispose();
            else client?.Dispose();
            _pamInFlight = false;
        }
    }

    /// <summary>
    /// The first visit to a gateway: its certificate is not pinned yet, so the form
    /// shows it rather than trusting it, and the person answers. Trusted, the same
    /// sign-in is tried once more.
    /// </summary>
    async System.Threading.Tasks.Task<PamSignIn?> SignInTrustingOnFirstUseAsync(
        PamGatewayClient client, PamCertificatePins pins, PamGatewayAddress address,
        string login, string password)
    {
        try
        {
            return await PamGatewaySession.SignInAsync(client, login, password);
        }
        catch (PamCertificateException lost) when (lost.Code == "tls.unknown")
        {
            Mouse.OverrideCursor = null;
            // The cursor is reset so the dialog shows the arrow. A refusal returns null, and no
            // second sign-in is made.
            if (!AskToTrust(address, lost.Seen!, pins)) return null;   // not trusted - no call was made
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                return await PamGatewaySession.SignInAsync(client, login, password);
            }
            catch (PamCertificateException again) when (again.Code == "tls.unknown")
            {
                // The gateway now presented a certificate other than the one
                // the person just trusted; the refusal names the trusted one.
                throw PamCalls.RefusalAfterTrust(again, lost.Seen!.Sha256Hex);
            }
        }
    }

    bool AskToTrust(PamGatewayAddress address, PamSeenCertificate seen, PamCertificatePins pins)
    {
        var dialog = new HostKeyPromptDialog(
            new HostKeyPromptInfo(address.Host, address.Port, seen.Sha256Hex, seen.Subject, 0, null),
            tlsCertificate: true, false, false, null, seen.Sha256Hex)
        { Owner = this };
        dialog.ShowDialog();

        // Only the recording of the answer is guarded. A failed store returns false, so the
        // sign-in is not retried; only the store exception also offers the forget button.
        try
        {
            switch (dialog.Decision)
            {
                case HostKeyDecision.TrustOnce:
                    pins.TrustForThisRun(address.PinKey, seen.Sha256Hex);
                    return true;
                case HostKeyDecision.TrustAndRemember:
                    pins.Trust(address.PinKey, seen.Sha256Hex);
                    return true;
                // Any other decision, including closing the dialog, counts as not trusted.
                default:
                    return false;
            }
        }
        catch (PamCertificateStoreException ex)
        {
            // The pin could not be stored; the gateway was never called.
            AppLog.Write("pam", "certificate not pinned: the store does not read");
            ShowError(ex.Message);
            ShowPamActions(address, Console: false, ForgetCertificate: true);
            return false;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            AppLog.Write("pam", "certificate not pinned: " + ex.GetType().Name);
            ShowError(LocalizationService.T("Could not save: {0}", ex.Message));
            return false;
        }
    }

    // --- Windows login (Kerberos) ---

    async void PamKerberos_Click(object sender, RoutedEventArgs e)
        => await PamKerberosSignInAsync(silent: false);

    /// <summary>
    /// The sign-in without a password, for a person the domain has already
    /// signed in. The window at start passes silent: a refusal because the
    /// method is switched off is then not shown, and a certificate not yet
    /// trusted is not asked about.
    /// </summary>
    async System.Threading.Tasks.Task PamKerberosSignInAsync(bool silent)
    {
        // Checked before the flag is taken, so a bad address leaves nothing to reset. When silent,
        // the refusal is not shown.
        if (_pamInFlight || _cloudLoginInFlight) return;
        if (!PamGatewayAddress.TryParse(PamAddressBox.Text,
                out PamGatewayAddress address, out string refusal))
        { if (!silent) ShowError(refusal); return; }

        _pamInFlight = true;
        ErrorBox.Visibility = Visibility.Collapsed;
        PamKerberosNotice.Visibility = Visibility.Collapsed;
        ShowPamActions(null, Console: false, ForgetCertificate: false);

        PamGatewayClient? client = null;
        PamGatewaySession? session = null;
        try
        {
            PamCertificatePins pins = PamCertificatePins.Default;
            client = PamCalls.NewClient(address, pins);

            Mouse.OverrideCursor = Cursors.Wait;
            PamSignIn signIn;
            try
            {
                signIn = await PamGatewaySession.SignInWithKerberosAsync(
                    client, PamSettingsTokenStore.Instance);
            }
            catch (PamCertificateException pinned)
                when (pinned.Code == "tls.unknown" && !silent)
            {
                Mouse.OverrideCursor = null;
                // Not trusting ends quietly; the finally still clears the flag and disposes the
                // client.
                if (!AskToTrust(address, pinned.Seen!, pins)) return;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    signIn = await PamGatewaySession.SignInWithKerberosAsync(
                        client, PamSettingsTokenStore.Instance);
                }
                catch (PamCertificateException again)
                    when (again.Code == "tls.unknown")
                {
                    // It differs from what the person was shown - the
                    // certificate named to them, not the one attempted here.
                    throw PamCalls.RefusalAfterTrust(again, pinned.Seen!.Sha256Hex);
                }
            }
            Mouse.OverrideCursor = null;

            session = signIn.Session ??
                await TwoFactorCodeWindow.ContinuePamSignInAsync(this, signIn, address);
            if (session == null) return;
            client = null;

            Mouse.OverrideCursor = Cursors.Wait;
            await PamCalls.FirstCatalogAsync(session);
            Mouse.OverrideCursor = null;

            // The login comes from the sign-in result, since nothing was typed for it.
            CompletePamSignIn(session, address, signIn.Login);
            session = null;
        }
        catch (PamApiException refused) when (refused.Code == "auth.kerberos")
        {
            AppLog.Write("pam", "kerberos: " + refused.Reason);
            if (!silent || refused.Reason != "off")
                ShowPamKerberosNotice(refused.Message);
        }
        catch (PamCertificateException pinned)
        {
            if (!silent)
            {
                ShowError(pinned.Describe());
                ShowPamActions(address, Console: false, ForgetCertificate: true);
            }
        }
        catch (PamApiException refused)
        {
            // The gateway is there and spoke; what it said is what happened.
            if (!silent)
            {
                ShowError(refused.Message);
                ShowPamActions(address, refused.OffersConsole, ForgetCertificate: false);
            }
            else ShowPamKerberosNotice(refused.Message);
        }
        catch (Exception ex)
        {
            AppLog.Write("pam", "kerberos sign-in: " + ex.GetType().Name);
            ShowPamKerberosNotice(PamErrorText.ForKerberos("token"));
        }
        finally
        {
            Mouse.OverrideCursor = null;
            if (session != null) session.Dispose();
            else client?.Dispose();
            _pamInFlight = false;
        }
    }

    /// <summary>
    /// One line where the Kerberos button is, for when a password is needed after
    /// all: the person signs in with their own account right there.
    /// </summary>
    void ShowPamKerberosNotice(string line)
    {
        PamKerberosNotice.Text = line;
        PamKerberosNotice.Visibility = Visibility.Visible;
        // There is nothing else to type: the login is filled in and the
        // person types their password and presses Sign in.
        AppSettings settings = SettingsService.Load();
        if (PamLoginBox.Text.Length == 0) PamLoginBox.Text = settings.PamGatewayLogin ?? "";
        if (PamShowPasswordBtn.IsChecked == true) PamPasswordText.Focus();
        else PamPasswordBox.Focus();
    }

    /// <summary>
    /// The two follow-up buttons, both collapsed until they have an address to
    /// act on.
    /// </summary>
    void ShowPamActions(PamGatewayAddress? address, bool Console, bool ForgetCertificate)
    {
        // Remembered for the console and forget buttons; null collapses both.
        _pamRefusedAt = address;
        PamOpenConsoleBtn.Visibility = Console && address != null
            ? Visibility.Visible : Visibility.Collapsed;
        PamForgetCertificateBtn.Visibility = ForgetCertificate && address != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void PamOpenConsole_Click(object sender, RoutedEventArgs e)
    {
        if (_pamRefusedAt is { } address) PamConsole.Open(address);
    }

    async void PamForgetCertificate_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a gateway call runs, or when no refusal has left an address.
        if (_pamInFlight || _pamRefusedAt is not { } address) return;

        string question = LocalizationService.T(
            "Forget the certificate trusted for {0}? The next sign-in shows the certificate the gateway presents now; compare it with the gateway's console before you trust it.",
            address.ToString());
        if (AppDialog.Show(question,
                LocalizationService.T("Forget the gateway's certificate"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Held while forgetting, so a sign-in is ignored and the window stays open until this is
        // done.
        _pamInFlight = true;
        try
        {
            await PamGatewaySession.ForgetCertificateAsync(
                PamCertificatePins.Default, address, PamSettingsTokenStore.Instance);
            // On success, both follow-up buttons and the error disappear.
            ShowPamActions(null, Console: false, ForgetCertificate: false);
            ErrorBox.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or CryptographicException)
        {
            AppLog.Write("pam", "certificate not forgotten: " + ex.GetType().Name);
            ShowError(LocalizationService.T("Could not save: {0}", ex.Message));
        }
        finally { _pamInFlight = false; }
    }

    /// <summary>
    /// The sign-in ended: the settings switch to the gateway, the login is
    /// remembered, and the main window opens on the gateway's catalogue.
    /// </summary>
    void CompletePamSignIn(PamGatewaySession session, PamGatewayAddress address, string login)
    {
        // This copy is changed only to tell ProfileFiles.SwitchTo the mode and address. The stored
        // settings are written by Update, after the switch.
        AppSettings settings = SettingsService.Load();
        settings.DatabaseMode = "PamGateway";
        settings.PamGatewayUrl = address.ToString();
        ProfileFiles.SwitchTo(settings, login);

        SettingsService.Update(s =>
        {
            s.DatabaseMode = "PamGateway";
            s.PamGatewayUrl = address.ToString();
            s.PamGatewayLogin = login;
            s.PamGatewaySignedOut = false;
            // Local credentials saved on this machine are dropped, so the local form offers none
            // after the switch.
            s.SavedUsername = null;
            s.SavedPassword = null;
            s.RememberedVaultKey = null;   // key cache; gateway has no connection secrets
        });

        VaultService.Lock();
        LocalServersUi.StopIfPamGateway();
        // The token store is attached before the session becomes current and the user is logged
        // in, and all of it happens before the main window opens.
        session.KeepTokenIn(PamSettingsTokenStore.Instance);
        PamGatewaySession.SetCurrent(session);
        AuthService.Login(PamDesktopUser.For(login));

        OpenMainWindow();
        _pamInFlight = false;   // nothing else left to cancel
        Close();
    }

    static void OpenMainWindow()
    {
        var main = new MainWindow(deferredAutoLogin: false);
        // The new window becomes the application's main window before this one closes.
        if (Application.Current != null) Application.Current.MainWindow = main;
        main.Show();
    }
    private string _cloudAuthProvider = "";
    public LoginWindow()
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // The warning waits for the first render and then for idle priority, so it appears over a
        // window already drawn.
        ContentRendered += (_, _) =>
            Dispatcher.BeginInvoke(SettingsUnreadable.WarnOnce,
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        MonitorWorkAreas.CapHeightToMonitor(this);

        AppSettings settings = SettingsService.Load();
        if (!string.IsNullOrEmpty(settings.SavedUsername))
        {
            UsernameBox.Text = settings.SavedUsername;
            CloudEmailBox.Text = settings.BraromexCloudAccountEmail;
            RememberCheck.IsChecked = true;
            // In gateway mode, ShowPamPanel sets the focus itself, so these handlers are not
            // added.
            if (!settings.IsPamGatewayMode)
                Loaded += (_, _) => PasswordBox.Focus();
        }
        else
        {
            CloudEmailBox.Text = settings.BraromexCloudAccountEmail;
            if (!settings.IsPamGatewayMode)
                Loaded += (_, _) => UsernameBox.Focus();
        }

        // The switch to the gateway form is shown only where the feature is enabled.
        if (!PamFeature.Enabled)
        {
            LocalToPamLink.Visibility = Visibility.Collapsed;
            CloudToPamLink.Visibility = Visibility.Collapsed;
        }

        // Open the form for the configured database mode.
        if (settings.IsPamGatewayMode)
            ShowPamPanel();
        else
            SelectLoginMode(settings.IsBraromexCloudMode);

        if (!settings.IsBraromexCloudMode && !settings.IsPamGatewayMode)
        {
            // Runs only for local and database modes. The hint shows when "admin" exists, must
            // still change its password and still accepts "admin"; any failure keeps the hint
            // hidden.
            Loaded += async (_, _) =>
            {
                try
                {
                    bool hasDefaultAdmin = await Task.Run(() =>
                    {
                        var db = new DatabaseService(SettingsService.Load());
                        var admin = db.GetUserByUsername("admin");
                        return admin is not null
                            && admin.MustChangePassword
                            && AuthService.ValidatePassword(admin, "admin");
                    });
                    if (hasDefaultAdmin)
                        DefaultCredsHint.Visibility = Visibility.Visible;
                }
                catch { }
            };
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    async void Login_Click(object sender, RoutedEventArgs e)
    {
        // A second click or Enter while the first sign-in still waits is ignored.
        if (_localLoginInFlight) return;
        _localLoginInFlight = true;
        try
        {
            await LoginCore();
        }
        finally
        {
            _localLoginInFlight = false;
        }
    }

    async Task LoginCore()
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        string username = UsernameBox.Text.Trim();
        string password = ShowPasswordBtn.IsChecked == true
            ? PasswordText.Text : PasswordBox.Password;
        // Empty fields are refused; a password made of spaces is passed on as typed.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        { ShowError("Enter username and password."); return; }

        DatabaseService db;
        AppUser? user;
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            (db, user) = await Task.Run(() =>
            {
                var service = new DatabaseService(SettingsService.Load());
                return (service, service.GetUserByUsername(username));
            });
        }
        catch (Exception ex)
        {
            ShowError(LocalizationService.T("Database connection failed: {0}", ex.Message));
            return;
        }
        finally { Mouse.OverrideCursor = null; }
        // An unknown user and a wrong password give the same message.
        if (user == null || !AuthService.ValidatePassword(user, password))
        { ShowError("Invalid username or password."); return; }

        // An outdated hash is upgraded now that the password is known.
        if (AuthService.NeedsRehash(user))
        {
            user.Salt = AuthService.GenerateSalt();
            user.PasswordHash = AuthService.HashPassword(user.Salt, password);
            try { db.UpdateUser(user); } catch { /* keep verified; retry next login */ }
        }

        // Built-in "admin" ships with MustChangePassword set, so the very
        // first sign-in on every fresh install runs this dialog: the
        // documented default credentials cannot sit on the account.
        if (user.MustChangePassword)
        {
            var forced = new ChangePasswordDialog(
                LocalizationService.T("Your account uses a default password. Choose a new one to continue."))
            { Owner = this };
            if (forced.ShowDialog() != true)
            { ShowError("Password change is required to sign in."); return; }

            // Each new hash gets a fresh salt.
            user.Salt = AuthService.GenerateSalt();
            user.PasswordHash = AuthService.HashPassword(user.Salt, forced.NewPassword);
            user.MustChangePassword = false;
            try { db.UpdateUser(user); }
            catch (Exception ex)
            { ShowError(LocalizationService.T("Could not save the new password: {0}", ex.Message)); return; }
            // The password remembered below is then the new one, not the default.
            password = forced.NewPassword;
        }

        AuthService.Login(user);
        ProfileFiles.SwitchTo(SettingsService.Load(), user.Username);

        SettingsWrite.TryUpdate(s =>
        {
            // With the box unchecked, any username and password saved earlier are cleared.
            if (RememberCheck.IsChecked == true)
            {
                s.SavedUsername = username;
                s.SavedPassword = CryptoService.ProtectForCurrentWindowsUser(password);
            }
            else
            {
                s.SavedUsername = null;
                s.SavedPassword = null;
            }
        }, "Settings");

        AppSettings settings = SettingsService.Load();
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // Opened again from the settings loaded after the profile switch.
            db = await Task.Run(() => new DatabaseService(settings));
        }
        finally { Mouse.OverrideCursor = null; }

        VaultService.HonourSetupRememberIntent(db, user.Username);
        // The master password is asked for only when the vault is enabled, locked and no
        // remembered key opens it. Declining still opens the main window.
        if (VaultService.IsEnabledFor(db) && !VaultService.IsUnlocked &&
            !VaultPersonLock.TryUnlockWithRememberedKey())
        {
            var masterDlg = new MasterPasswordPromptDialog(db) { Owner = this };
            masterDlg.ShowDialog();
            if (masterDlg.DialogResult != true)
            {
                AppDialog.Show(LocalizationService.T("Master password not entered.\n\nEncrypted saved passwords will remain locked. You can connect to any server and enter the password manually when prompted. To unlock saved secrets, go to Settings -> Security and enter the master password."), LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        OpenMainWindow();
        Close();
    }

    // --- Login mode switch & cloud login ---

    void SelectLoginMode(bool cloud)
    {
        // If called from InitializeComponent (before LocalLoginPanel is assigned), return early;
        // the constructor will call SelectLoginMode again after components are initialized.
        if (LocalLoginPanel is null || CloudLoginPanel is null)
            return;

        if (PamLoginPanel is not null) PamLoginPanel.Visibility = Visibility.Collapsed;
        ShowPamActions(null, Console: false, ForgetCertificate: false);
        LocalLoginPanel.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        CloudLoginPanel.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;
        // A database step already showing stays; otherwise the account step is shown.
        if (cloud && CloudDatabaseStep.Visibility != Visibility.Visible)
            ShowCloudStep(1);
    }

    void ShowCloudStep(int step)
    {
        // Any step other than 1 shows the database step.
        bool first = step == 1;
        CloudAccountStep.Visibility = first ? Visibility.Visible : Visibility.Collapsed;
        CloudDatabaseStep.Visibility = first ? Visibility.Collapsed : Visibility.Visible;

        Brush active = (Brush)FindResource("Brush.PrimaryFill");
        Brush inactive = (Brush)FindResource("Brush.SecondaryBg");
        Brush primaryText = (Brush)FindResource("Brush.TextPrimary");
        Brush mutedText = (Brush)FindResource("Brush.TextMuted");
        var white = Brushes.White;
        Step1Dot.Background = first ? active : inactive;
        Step1DotText.Foreground = first ? white : mutedText;
        Step1DotCheck.Foreground = first ? white : mutedText;
        Step1DotText.Visibility = first ? Visibility.Visible : Visibility.Collapsed;
        Step1DotCheck.Visibility = first ? Visibility.Collapsed : Visibility.Visible;
        Step1Label.Foreground = first ? primaryText : mutedText;
        Step2Dot.Background = first ? inactive : active;
        Step2DotText.Foreground = first ? mutedText : white;
        Step2Label.Foreground = first ? mutedText : primaryText;
    }

    void CloudBackToAccount_Click(object sender, RoutedEventArgs e)
    {
        // With the sign-in cleared, a later database choice throws until the person signs in
        // again.
        _cloudLogin = null;
        _pendingCloudPassword = null;
        _cloudAccountTwoFactor = false;
        ErrorBox.Visibility = Visibility.Collapsed;
        ShowCloudStep(1);
        CloudPasswordBox.Clear();
        CloudPasswordText.Clear();
        CloudEmailBox.Focus();
    }

    void CloudDatabaseList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (CloudDatabaseList.SelectedItem is BraromexCloudDatabaseInfo)
            CloudUseSelected_Click(sender, e);
    }

    void SwitchToCloud_Click(object sender, RoutedEventArgs e) => SelectLoginMode(true);
    void SwitchToLocal_Click(object sender, RoutedEventArgs e) => SelectLoginMode(false);

    /// <summary>
    /// A cloud identity provider was chosen: the portal's own sign-in page runs
    /// the browser flow and hands back the same session a password sign-in
    /// produces. The portal address is the one already configured on this machine.
    /// </summary>
    async void CloudProvider_Click(object sender, RoutedEventArgs e)
    {
        // The provider name comes from the button's Tag; a button without one does nothing.
        if (sender is not FrameworkElement { Tag: string provider } || string.IsNullOrEmpty(provider))
            return;
        // A provider sign-in never leaves a typed password behind.
        _pendingCloudPassword = null;
        ErrorBox.Visibility = Visibility.Collapsed;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var client = new BraromexCloudAccountClient(SettingsService.Load().BraromexCloudPortalUrl);
            // The browser flow is given three minutes.
            LoginResult login = await client.LoginWithProviderAsync(provider, TimeSpan.FromMinutes(3));
            await FinishCloudPortalLoginAsync(login, provider);
        }
        catch (Exception ex)
        {
            ShowError(LocalizationService.T("BURSUcloud sign-in failed: {0}", ex.Message));
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    void CloudField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;  // keep the default button from taking the press too
        if (e.IsRepeat) return;  // Enter held down does not press Sign in by itself
        CloudPassword_Click(sender, e);
    }

    async void CloudPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudPasswordInFlight || _cloudLoginInFlight) return;
        _cloudPasswordInFlight = true;
        _pendingCloudPassword = null;
        try
        {
        ErrorBox.Visibility = Visibility.Collapsed;
        string email = CloudEmailBox.Text.Trim();
        string password = CloudShowPasswordBtn.IsChecked == true
            ? CloudPasswordText.Text
            : CloudPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Enter email and password.");
            return;
        }

        bool twoFactorRequired = false;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var client = new BraromexCloudAccountClient(SettingsService.Load().BraromexCloudPortalUrl);
            LoginResult login = await client.LoginAsync(email, password);
            // Kept only once the portal has accepted it, for the offline verifier written after a
            // database is chosen.
            _pendingCloudPassword = password;
            await FinishCloudPortalLoginAsync(login, "password");
        }
        catch (Exception ex) when (BraromexCloudAccountClient.IsTwoFactorRequired(ex))
        {
            twoFactorRequired = true;
        }
        catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
        {
            // When the portal cannot be reached, the offline copy is tried with the same password.
            // The network refusal is shown only when there is nothing to fall back on.
            if (!await TryOfflineCloudPasswordLogin(email, password))
                ShowError(CloudSignInRefusal.Text(ex, "BURSUcloud sign-in failed: {0}"));
        }
        catch (Exception ex)
        {
            ShowError(CloudSignInRefusal.Text(ex, "BURSUcloud sign-in failed: {0}"));
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        if (twoFactorRequired)
        {
            // An account that asked for a second factor leaves no password to remember. Clearing
            // it here means the offline verifier is not written for it.
            _pendingCloudPassword = null;
            LoginResult? login = await TwoFactorCodeWindow.ContinueSignInAsync(this, email, password);
            if (login == null)
            {
                CloudPasswordBox.Clear();
                CloudPasswordText.Clear();
                return;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await FinishCloudPortalLoginAsync(login, authProvider: "password");
            }
            catch (Exception ex)
            {
                ShowError(LocalizationService.T("BURSUcloud sign-in failed: {0}", ex.Message));
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        }
        finally
        {
            _cloudPasswordInFlight = false;
        }
    }

    /// <summary>
    /// After a portal sign-in - password or identity provider - find the
    /// account's databases and either enter directly or ask which one to open.
    /// </summary>
    /// <param name="authProvider">How this sign-in happened; only a password
    /// sign-in leaves a password to remember on the machine.</param>
    async Task FinishCloudPortalLoginAsync(LoginResult login, string authProvider)
    {
        _cloudLogin = login;
        _cloudAuthProvider = authProvider;
        // The box shows the email the portal returned for this sign-in.
        CloudEmailBox.Text = login.User.Email;

        AppSettings settings = SettingsService.Load();
        var client = new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, login.Session.AccessToken);
        List<BraromexCloudDatabaseInfo> databases = await client.DatabasesAsync();
        // An unknown answer counts as no second factor here.
        _cloudAccountTwoFactor = client.AccountTwoFactor == true;

        // What was remembered for an offline program sign-in is forgotten when
        // the portal says the account has a second factor.
        await OfflineCacheStore.ForgetProgramUserVerifierIfTwoFactorAsync(
            login.User.Email, client.AccountTwoFactor);

        CloudAccountText.Text = login.User.Email;
        CloudDatabaseList.Items.Clear();
        foreach (BraromexCloudDatabaseInfo db in databases)
            CloudDatabaseList.Items.Add(db);

        // Exactly one database opens directly. Its failure is shown here, so the caller sees none.
        if (databases.Count == 1)
        {
            // One database - no point asking which one.
            try
            {
                await CompleteCloudDatabaseLogin(databases[0]);
            }
            catch (Exception ex)
            {
                ShowError(LocalizationService.T("Could not open BURSUcloud database: {0}", ex.Message));
            }
            return;
        }

        ShowCloudStep(2);
        // With no databases, the list and Continue are hidden, so the only way on is back.
        if (databases.Count == 0)
        {
            CloudStatusText.Text = LocalizationService.T(
                "No databases yet. Create one at portal.example, then sign in again.");
            CloudDatabaseList.Visibility = Visibility.Collapsed;
            CloudContinueButton.Visibility = Visibility.Collapsed;
            return;
        }

        CloudStatusText.Text = LocalizationService.T(
            "Select the database to open, then press Continue.");
        CloudDatabaseList.Visibility = Visibility.Visible;
        CloudContinueButton.Visibility = Visibility.Visible;
        // The first database is preselected, so Continue works at once.
        CloudDatabaseList.SelectedIndex = 0;
        CloudDatabaseList.Focus();
    }

    async void CloudUseSelected_Click(object sender, RoutedEventArgs e)
    {
        if (CloudDatabaseList.SelectedItem is not BraromexCloudDatabaseInfo cloudDb)
        {
            ShowError("Select a database first.");
            return;
        }
        try
        {
            // Disabled while opening, so a second press cannot start another.
            CloudContinueButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            await CompleteCloudDatabaseLogin(cloudDb);
        }
        catch (Exception ex)
        {
            ShowError(LocalizationService.T("Could not open BURSUcloud database: {0}", ex.Message));
        }
        finally
        {
            Mouse.OverrideCursor = null;
            CloudContinueButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The portal could not be reached: sign in against the offline copy this
    /// machine keeps for the account, with the verifier remembered there. True
    /// when the person got in; false when there is nothing to fall back on, so
    /// the caller shows its own refusal.
    /// </summary>
    async Task<bool> TryOfflineCloudPasswordLogin(string login, string password)
    {
        if (_cloudLoginInFlight) return false;
        _cloudLoginInFlight = true;
        try
        {
        AppSettings settings = SettingsService.Load();
        ProfilePaths.Marker? previous = ProfilePaths.ReadMarker();
        string? identityKey = ProfileFiles.FindOfflineIdentity(settings, login);
        // No offline identity for this login: nothing has been switched yet, so false is returned
        // with nothing to undo.
        if (identityKey is null) return false;
        // Switched before the offline copy is opened, so the settings and the database are those
        // of the identity found for this login.
        ProfilePaths.SwitchTo(identityKey, login, ProfileFiles.LegacyEntries);
        // The settings are read again from the identity just switched to.
        settings = SettingsService.Load();
        var adopted = false;
        try
        {
            var opened = await Task.Run(() =>
                CloudSignInUser.OpenOffline(settings, login, password));
            if (opened is not { } found) return false;
            (DatabaseService db, AppUser user) = found;
            string identity = db.OfflineIdentity;
            AuthService.Login(user);
            VaultService.HonourSetupRememberIntent(null, login);
            adopted = true;
            AppLog.Write("sync", "password sign-in OFFLINE via cached verifier: " + identity);
            // This form's own finisher never runs (OpenMainWindow stands in),
            // so the guard it owns is released here.
            _cloudLoginInFlight = false;
            OpenMainWindow();
            Close();
            return true;
        }
        finally
        {
            if (!adopted)
            {
                // The attempt gave up, so the switch it took is undone: back to
                // the identity that was named before it, or forgotten when
                // nothing was.
                if (previous is not null && !string.Equals(previous.Identity, identityKey, StringComparison.Ordinal))
                    ProfilePaths.SwitchTo(previous.Identity, previous.Username, ProfileFiles.LegacyEntries);
                else if (previous is null) ProfilePaths.Forget();
            }
        }
        }
        catch (Exception ex)
        {
            // A missing or unreadable offline copy is the ordinary way this fails; log
            // the reason so a recurrence is diagnosable rather than inferred from the
            // resulting login error.
            AppLog.Write("auth", CloudSignInUser.OfflineSignInFailureLine(ex));
            return false;
        }
        finally
        {
            _cloudLoginInFlight = false;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A sign-in in progress keeps the window open until it finishes.
        if (_cloudLoginInFlight || _pamInFlight)
        {
            e.Cancel = true;
            ShowError(LocalizationService.T("Signing in — please wait."));
            return;
        }
        base.OnClosing(e);
    }

    async System.Threading.Tasks.Task CompleteCloudDatabaseLogin(BraromexCloudDatabaseInfo cloudDb)
    {
        // A second call while one is running returns without doing anything.
        if (_cloudLoginInFlight) return;
        _cloudLoginInFlight = true;
        try
        {
            await CompleteCloudDatabaseLoginCore(cloudDb);
        }
        finally
        {
            _cloudLoginInFlight = false;
        }
    }

    async System.Threading.Tasks.Task CompleteCloudDatabaseLoginCore(BraromexCloudDatabaseInfo cloudDb)
    {
        // A database can be opened only after a portal sign-in.
        if (_cloudLogin == null)
            throw new InvalidOperationException("Sign in to BURSUcloud first.");

        AppSettings settings = SettingsService.Load();
        settings.DatabaseMode = "BURSUcloud";
        settings.BraromexCloudDatabaseId = cloudDb.Id;
        // As in the gateway sign-in, the loaded copy only tells SwitchTo the mode and database;
        // Update writes the stored settings.
        ProfileFiles.SwitchTo(settings, _cloudLogin.User.Email);
        // A fresh sign-in discards any prior account's cache for this machine
        // before the new account's cache is written.
        OfflineCacheStore.PurgeIfAccountChanged(_cloudLogin.User.Email);

        AppSettings saved = SettingsService.Update(s =>
        {
            s.DatabaseMode = "BURSUcloud";
            s.BraromexCloudAccountEmail = _cloudLogin.User.Email;
            // An empty provider leaves the stored value as it was.
            if (_cloudAuthProvider.Length > 0)
                s.BraromexCloudAuthProvider = _cloudAuthProvider;
            s.BraromexCloudDatabaseId = cloudDb.Id;
            s.BraromexCloudDatabaseLabel = cloudDb.Label;
            s.BraromexCloudDatabaseHandle = cloudDb.LoginHandle;
            s.SetBraromexCloudApiToken(_cloudLogin.Session.AccessToken);
            // Local credentials saved on this machine are dropped for the cloud mode.
            s.SavedUsername = null;
            s.SavedPassword = null;
            s.RememberedVaultKey = null; // key cache; cloud holds connection metadata only
        });
        VaultService.Lock();

        string accountEmail = _cloudLogin.User.Email;
        // Only a password sign-in carries a password onward; an identity-provider sign-in gives
        // null here even if a password is still pending.
        string? pendingPassword = _cloudAuthProvider == "password" ? _pendingCloudPassword : null;
        // Decided by what the portal said during this sign-in.
        bool accountTwoFactor = _cloudAccountTwoFactor;
        // Opened from the settings that Update returned, that is, the ones just written.
        DatabaseService db = await Task.Run(() => new DatabaseService(saved));
        AppUser user = await Task.Run(() => CloudSignInUser.Ensure(db, accountEmail, cloudDb));
        AuthService.Login(user);
        VaultService.HonourSetupRememberIntent(null, accountEmail);

        // The password BURSUcloud just accepted is remembered on the machine
        // for an offline sign-in, but only when the account has no second
        // factor. An identity-provider sign-in has no secret to remember.
        if (pendingPassword != null && !accountTwoFactor)
        {
            // Copied into locals for the background task.
            string email = accountEmail, password = pendingPassword, dbPath = db.OfflineIdentity;
            try
            {
                await Task.Run(() =>
                    OfflineCacheStore.For(dbPath).SaveProgramUserVerifier(email, password, "{}"));
            }
            catch { /* a sign-in that cannot be remembered does not block the onward step */ }
            // Forgotten after the attempt, whether the verifier was saved or not.
            _pendingCloudPassword = null;
        }
        else if (_cloudAuthProvider != "password")
        {
            // An identity-provider sign-in forgets a password remembered by an
            // earlier password sign-in, which may no longer be current.
            await Task.Run(() => OfflineCacheStore.ForgetProgramUserVerifier(accountEmail));
        }

        // The sync engine is told that the account has just signed in again.
        SyncEngine.TryGet(db.OfflineIdentity)?.NoteReauthenticated();

        if (VaultService.IsEnabledFor(db) && !VaultService.IsUnlocked)
        {
            // Only administrators and people allowed to reveal need the vault
            // at sign-in.
            if (user.IsAdmin || user.EffectiveCanReveal)
            {
                Mouse.OverrideCursor = null; // keep the arrow visible while the dialog takes a decision
                var masterDlg = new MasterPasswordPromptDialog(db) { Owner = this };
                masterDlg.ShowDialog();
                if (masterDlg.DialogResult != true)
                {
                    AppDialog.Show(LocalizationService.T("Master password not entered.\n\nEncrypted saved passwords will remain locked. You can connect to any server and enter the password manually when prompted. To unlock saved secrets, go to Settings -> Security and enter the master password."), LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        OpenMainWindow();
        // OnClosing cancels the close while this flag is set, so it is cleared before Close. The
        // finally in CompleteCloudDatabaseLogin clears it again afterwards.
        _cloudLoginInFlight = false;
        Close();
    }

    void ShowError(string msg)
    {
        // The text is passed through T, so callers may give the English key.
        ErrorText.Text = LocalizationService.T(msg);
        ErrorBox.Visibility = Visibility.Visible;
    }

    void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        if (AppDialog.Show(LocalizationService.T("This will forget the currently configured database and any saved sign-in. The app will restart and ask you to set up Local, PostgreSQL or BURSUcloud again.\n\nContinue?"),
            LocalizationService.T("Clear cache for new setup"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        SettingsService.ClearAll();

        // The app starts a fresh copy of itself before shutting down; without a process path, it
        // only shuts down.
        string? exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        PasswordText.Text = PasswordBox.Password;
        PasswordBox.Visibility = Visibility.Collapsed;
        PasswordText.Visibility = Visibility.Visible;
        PasswordText.Focus();
        PasswordText.CaretIndex = PasswordText.Text.Length;
    }

    void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        PasswordBox.Password = PasswordText.Text;
        PasswordText.Visibility = Visibility.Collapsed;
        PasswordBox.Visibility = Visibility.Visible;
        PasswordBox.Focus();
    }

    void ShowCloudPassword_Checked(object sender, RoutedEventArgs e)
    {
        CloudPasswordText.Text = CloudPasswordBox.Password;
        CloudPasswordBox.Visibility = Visibility.Collapsed;
        CloudPasswordText.Visibility = Visibility.Visible;
        CloudPasswordText.Focus();
        CloudPasswordText.CaretIndex = CloudPasswordText.Text.Length;
    }

    void ShowCloudPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        CloudPasswordBox.Password = CloudPasswordText.Text;
        CloudPasswordText.Visibility = Visibility.Collapsed;
        CloudPasswordBox.Visibility = Visibility.Visible;
        CloudPasswordBox.Focus();
    }
}
