/*
 * Runs the first-run storage chooser. The user picks a UI language and a storage mode: local file,
 * PostgreSQL server, cloud account or PAM gateway. The dialog then fills and validates the
 * matching panel and persists the choice through TryFinishAsync, which the Continue button and
 * StorageOptionWindow both call. UpdateMode keeps radios, card borders, option-button tags and
 * panel enablement in step. Cloud sign-in stores the login result, provider name, typed password
 * and two-factor flag in fields that TryBuildBraromexCloudAccountSettings consumes later.
 * _braromexCloudChoiceInFlight blocks exit, closing, option windows and re-entry while the cloud
 * choice is being saved.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

public partial class DatabaseSetupDialog : Window
{
    /// <summary>
    /// Set by FinishBraromexCloudLoginAsync. While it is null, the token and email fall back to the
    /// values already stored in settings.
    /// </summary>
    private LoginResult? _braromexCloudLogin;
    /// <summary>
    /// Holds "password" for a password sign-in or the provider tag of the clicked button. It
    /// decides whether an offline verifier is saved or forgotten.
    /// </summary>
    private string _braromexCloudAuthProvider = "";
    /// <summary>
    /// Holds the typed password only after LoginAsync succeeded. It is cleared at the start of
    /// every sign-in attempt, once TryBuildBraromexCloudAccountSettings has read it, and in
    /// OnClosed.
    /// </summary>
    private string? _braromexCloudPassword;
    /// <summary>
    /// Set only when the account reports two-factor as exactly true. When it is true, no offline
    /// verifier is saved.
    /// </summary>
    private bool _braromexCloudAccountTwoFactor;
    /// <summary>
    /// True while TryFinishAsync saves the cloud choice. It blocks TryFinishAsync itself,
    /// ShowStorageOption, Exit_Click and OnClosing.
    /// </summary>
    private bool _braromexCloudChoiceInFlight;
    /// <summary>
    /// Wraps the six PostgreSQL inputs so the whole form can be written from, or read into, a
    /// PostgreSqlConnectionForm object.
    /// </summary>
    private readonly PostgreSqlFormControls _pgForm;

    public DatabaseSetupDialog()
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _pgForm = new PostgreSqlFormControls(PgHostBox, PgPortBox, PgDatabaseBox,
            PgUsernameBox, PgPasswordBox, PgEncryptionBox);
        // Fills the PostgreSQL inputs from a newly constructed form, so they start from that
        // object's defaults.
        _pgForm.Write(new PostgreSqlConnectionForm());
        MonitorWorkAreas.CapHeightToMonitor(this);
        LocalPathText.Text = SettingsService.DefaultDbPath;
        // Prefills the sign-in box with the account email remembered from an earlier session.
        BraromexCloudLoginBox.Text = SettingsService.Load().BraromexCloudAccountEmail;
        // With the PAM feature off, only the option button is collapsed; the PAM radio and card
        // are untouched here.
        if (!PamFeature.Enabled)
            PamOptionBtn.Visibility = Visibility.Collapsed;
        // The language is applied before UpdateMode. UpdateMode runs last, once every named
        // control is assigned, so the cards reflect the initial radio state.
        InitLanguagePicker();
        UpdateMode();
    }

    private void InitLanguagePicker()
    {
        // An existing configuration wins. On a first run the language comes from the current UI
        // culture.
        var current = SettingsService.IsConfigured
            ? SettingsService.Load().LanguageCode
            : SystemLanguage();
        foreach (var lang in LocalizationService.Instance.Languages)
        {
            var item = new ComboBoxItem { Content = lang.DisplayName, Tag = lang.Code };
            LanguageBox.Items.Add(item);
            // Codes are matched case-insensitively. If nothing matches, the first language in the
            // list is selected below.
            if (string.Equals(lang.Code, current, StringComparison.OrdinalIgnoreCase))
                LanguageBox.SelectedItem = item;
        }
        if (LanguageBox.SelectedItem == null)
            LanguageBox.SelectedIndex = 0;
        // Applied here directly because LanguageBox_SelectionChanged ignores changes made before
        // the window is loaded. The second argument is false here and true in that handler.
        LocalizationService.Instance.SetLanguage(SelectedLanguage(), false);
    }

    private static string SystemLanguage()
        => UiLanguages.FromCulture(System.Globalization.CultureInfo.CurrentUICulture);

    /// <summary>
    /// Falls back to "en" when nothing is selected or the item's Tag is not a string.
    /// </summary>
    private string SelectedLanguage()
        => (LanguageBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "en";

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is set during construction, before IsLoaded turns true. This guard keeps
        // that from applying the language a second time.
        if (!IsLoaded) return;
        LocalizationService.Instance.SetLanguage(SelectedLanguage(), true);
    }

    /// <summary>
    /// A click anywhere on a card only checks its radio. The visual update follows from the radio's
    /// state through UpdateMode.
    /// </summary>
    private void LocalCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => LocalRadio.IsChecked = true;

    private void PostgreSqlCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => PostgreSqlRadio.IsChecked = true;

    private void BraromexCloudCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => BraromexCloudRadio.IsChecked = true;

    private void PamCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => PamRadio.IsChecked = true;

    private void Mode_Changed(object sender, RoutedEventArgs e) => UpdateMode();

    private void UpdateMode()
    {
        // InitializeComponent spousti handler uz behem nacitani, kdy pozdejsi
        // prvky jeste nejsou prirazene.
        if (LocalCard == null || PostgreSqlCard == null || PostgreSqlFields == null ||
            BraromexCloudCard == null || BraromexCloudFields == null ||
            PamCard == null || PamFields == null) return;

        // The mode is derived from the radios on each call, not stored in a field.
        var pg = PostgreSqlRadio.IsChecked == true;
        var ac = BraromexCloudRadio.IsChecked == true;
        var pam = PamRadio.IsChecked == true;
        // Local is the fallback mode: it counts as selected whenever none of the other three
        // radios is checked.
        var lc = !pg && !ac && !pam;

        // Only the active panel accepts input. The inactive ones are dimmed to 40% opacity below
        // rather than hidden.
        PostgreSqlFields.IsEnabled = pg;
        BraromexCloudFields.IsEnabled = ac;
        PamFields.IsEnabled = pam;
        BraromexCloudFields.Opacity = ac ? 1 : 0.4;
        PostgreSqlFields.Opacity = pg ? 1 : 0.4;
        PamFields.Opacity = pam ? 1 : 0.4;

        // Selected cards get the primary brush at 2px, the others the plain border brush at 1px.
        Highlight(LocalCard, lc);
        Highlight(PostgreSqlCard, pg);
        Highlight(BraromexCloudCard, ac);
        Highlight(PamCard, pam);

        // Only these three option buttons get the "on" tag. The cloud option has no tag set here.
        LocalOptionBtn.Tag = lc ? "on" : null;
        PgOptionBtn.Tag = pg ? "on" : null;
        PamOptionBtn.Tag = pam ? "on" : null;
    }

    private bool TryBuildPostgreSqlSettings(out AppSettings settings, out string profileDir)
    {
        // Settings and the profile directory are loaded before validation. On failure the caller
        // gets them loaded but without the PostgreSQL changes.
        settings = SettingsService.Load(out profileDir);
        if (!TryPostgreSqlConnection(out var connection))
            return false;
        settings.DatabaseMode = "PostgreSQL";
        settings.SetPostgreSqlConnectionString(connection);
        return true;
    }

    private void ImportConnectionFile_Click(object? sender, RoutedEventArgs e)
    {
        // The file picker is owned by the sender's window, which may be StorageOptionWindow. It
        // falls back to this dialog when the sender has no window.
        var form = ConnectionFileFlow.Import(Window.GetWindow(sender as DependencyObject) ?? this);
        if (form is null)
            return; // výběr souboru zrušen, formulář zůstává beze změny
        // A loaded file overwrites all six PostgreSQL inputs at once.
        _pgForm.Write(form);
        PgStatusText.Text = LocalizationService.T("Connection file loaded. Test the connection, then click Continue.");
        // Uses a resource reference, not a fixed brush, so the status colour follows theme
        // resource changes.
        PgStatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
    }

    private bool TryPostgreSqlConnection(out string connection)
    {
        var form = _pgForm.Read(null);
        // Validate returns null on success, otherwise a message key. The key is passed through
        // LocalizationService.T before display.
        var validation = form.Validate();
        if (validation != null)
        {
            AppDialog.Show(
                LocalizationService.T(validation),
                LocalizationService.T("PostgreSQL"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // The out value must be assigned even on failure; callers return before using it.
            connection = "";
            return false;
        }
        connection = form.Build();
        return true;
    }

    /// <summary>
    /// async void because it is an event handler. The probe writes its result into PgStatusText and
    /// is given the test button.
    /// </summary>
    private async void TestPostgreSql_Click(object sender, RoutedEventArgs e)
    {
        if (!TryPostgreSqlConnection(out var connection))
            return;
        // Only a form that passed validation reaches the probe, so it never tests a partly filled
        // connection string.
        await PostgreSqlConnectionProbe.RunAsync(connection, PgStatusText, PostgreSqlTestButton);
    }

    private static void Highlight(Border card, bool selected)
    {
        // Brushes are looked up on each call from application resources, not cached.
        var primary = (Brush)System.Windows.Application.Current.Resources["Brush.Primary"];
        var border = (Brush)System.Windows.Application.Current.Resources["Brush.Border"];
        card.BorderBrush = selected ? primary : border;
        card.BorderThickness = new Thickness(selected ? 2 : 1);
    }

    private bool TryBuildBraromexCloudSettings(out AppSettings settings, out string profileDir)
    {
        // Checks freshly loaded settings, so only a token and database id that were already saved
        // count. An id of 0 or less is treated as no selection.
        settings = SettingsService.Load(out profileDir);
        if (string.IsNullOrWhiteSpace(settings.GetBraromexCloudApiToken()) || settings.BraromexCloudDatabaseId <= 0)
        {
            AppDialog.Show(
                LocalizationService.T("Sign in to BURSUcloud and select a database first."),
                LocalizationService.T("BURSUcloud"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        settings.DatabaseMode = "BURSUcloud";
        return true;
    }

    /// <summary>
    /// Each call builds a new client for the portal URL stored in settings. Sign-in calls pass no
    /// token; database listing passes the session token.
    /// </summary>
    private BraromexCloudAccountClient BraromexClient(string? token = null)
        => new(SettingsService.Load().BraromexCloudPortalUrl, token);

    private async void BraromexCloudProvider_Click(object sender, RoutedEventArgs e)
    {
        // The provider name comes from the clicked element's Tag. A missing or empty tag does
        // nothing.
        if (sender is not FrameworkElement { Tag: string provider } || string.IsNullOrEmpty(provider)) return;
        // Cleared so a provider sign-in never leaves an earlier password behind for verifier
        // saving.
        _braromexCloudPassword = null;
        BraromexCloudRadio.IsChecked = true;
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // Waits up to three minutes for the provider sign-in. Errors from the following
            // database load land in the same catch.
            var login = await BraromexClient().LoginWithProviderAsync(provider, TimeSpan.FromMinutes(3));
            await FinishBraromexCloudLoginAsync(login, provider);
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                LocalizationService.T("BURSUcloud sign-in failed:\n{0}", ex.Message),
                LocalizationService.T("BURSUcloud"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    // Enter v kterémkoli z obou polí spustí Sign in stejně, jako klik na tlačítko.
    private void BraromexCloudField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter is handled. Marking it handled before the repeat check also swallows
        // auto-repeated Enter presses.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        // A held Enter key triggers one sign-in, not one per repeat.
        if (e.IsRepeat) return;
        BraromexCloudPassword_Click(sender, e);
    }

    private bool _braromexCloudPasswordInFlight;

    private async void BraromexCloudPassword_Click(object sender, RoutedEventArgs e)
    {
        // Guards against overlapping sign-ins when Enter and the button both fire.
        if (_braromexCloudPasswordInFlight) return;
        _braromexCloudPasswordInFlight = true;
        // Cleared so a failed attempt leaves no password from an earlier try.
        _braromexCloudPassword = null;
        try
        {
        BraromexCloudRadio.IsChecked = true;
        var login = BraromexCloudLoginBox.Text.Trim();
        var password = BraromexCloudPasswordBox.Password;
        // The login is trimmed but the password is not. Whitespace-only input in either field is
        // rejected.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            AppDialog.Show(
                LocalizationService.T("Enter login and password."),
                LocalizationService.T("BURSUcloud"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        bool twoFactorRequired = false;
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            var loginResult = await BraromexClient().LoginAsync(login, password, null);
            // Stored only after LoginAsync succeeds, so a two-factor or failed attempt leaves the
            // field null.
            _braromexCloudPassword = password;
            await FinishBraromexCloudLoginAsync(loginResult, "password");
        }
        catch (Exception ex) when (BraromexCloudAccountClient.IsTwoFactorRequired(ex))
        {
            twoFactorRequired = true;
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                CloudSignInRefusal.Text(ex, "BURSUcloud sign-in failed:\n{0}"),
                LocalizationService.T("BURSUcloud"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }

        if (twoFactorRequired)
        {
            // A null result means the user cancelled the code window. The password box is then
            // cleared and nothing else changes.
            var twoFactorLogin = await TwoFactorCodeWindow.ContinueSignInAsync(this, login, password);
            if (twoFactorLogin is null)
            {
                BraromexCloudPasswordBox.Clear();
                return; // uživatel ruší stejně, jako když zavře dialog
            }
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The provider is recorded as "password", but _braromexCloudPassword is still null
                // on this path. TryBuildBraromexCloudAccountSettings therefore neither saves nor
                // forgets a verifier.
                await FinishBraromexCloudLoginAsync(twoFactorLogin, "password");
            }
            catch (Exception ex)
            {
                AppDialog.Show(
                    LocalizationService.T("BURSUcloud sign-in failed:\n{0}", ex.Message),
                    LocalizationService.T("BURSUcloud"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { Mouse.OverrideCursor = null; }
        }
        }
        finally { _braromexCloudPasswordInFlight = false; }
    }

    private async void BraromexCloudRefresh_Click(object sender, RoutedEventArgs e)
    {
        var settings = SettingsService.Load();
        // Prefers the token from a sign-in made in this dialog, otherwise the stored one. Either
        // way the list is reloaded through LoadBraromexCloudDatabasesAsync.
        var token = _braromexCloudLogin?.Session.AccessToken ?? settings.GetBraromexCloudApiToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            AppDialog.Show(
                LocalizationService.T("Sign in to BURSUcloud first."),
                LocalizationService.T("BURSUcloud"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            await LoadBraromexCloudDatabasesAsync(token);
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                LocalizationService.T("Could not load BURSUcloud databases:\n{0}", ex.Message),
                LocalizationService.T("BURSUcloud"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    // --- Možnosti úložiště v samostatném okně ---

    private void LocalOption_Click(object sender, RoutedEventArgs e)
        => ShowStorageOption(LocalCard, LocalRadio, LocalizationService.T("Local database"), null);

    /// <summary>
    /// Opens the PostgreSQL card in its own window and puts focus on the host box.
    /// </summary>
    private void PgOption_Click(object sender, RoutedEventArgs e)
        => ShowStorageOption(PostgreSqlCard, PostgreSqlRadio,
            LocalizationService.T("PostgreSQL"), PgHostBox);

    /// <summary>
    /// Opens the PAM card in its own window with focus on the address box.
    /// </summary>
    private void PamOption_Click(object sender, RoutedEventArgs e)
    {
        // Stará chyba se skryje, aby se v novém okně neukázala.
        PamSetupError.Visibility = Visibility.Collapsed;
        ShowStorageOption(PamCard, PamRadio,
            LocalizationService.T("PAM Gateway"), PamSetupAddressBox);
    }

    private void ShowStorageOption(Border card, RadioButton radio, string title,
        System.Windows.UIElement? focus)
    {
        // No option window may open while the cloud choice is being saved.
        if (_braromexCloudChoiceInFlight) return;
        // Karta se přesune do okna a po jeho zavření se vrátí na původní místo.
        if (card.Parent is not Panel column) return;
        // The radio is checked first so UpdateMode enables that card's panel before the window
        // shows it.
        radio.IsChecked = true;
        // The index is recorded so the card goes back into the same position in its panel.
        var at = column.Children.IndexOf(card);
        var savedBorder = card.BorderThickness;
        var savedPadding = card.Padding;
        var savedMargin = card.Margin;
        var savedVisibility = card.Visibility;
        // The PostgreSQL panel margin is saved and changed whichever card is shown, and it is
        // restored in the finally block.
        var savedGap = PostgreSqlFields.Margin;
        // Removed from the panel before being handed to the window, because a WPF element can have
        // only one logical parent.
        column.Children.Remove(card);
        card.BorderThickness = new Thickness(0);
        card.Padding = new Thickness(0);
        card.Margin = new Thickness(0);
        card.Visibility = Visibility.Visible;
        card.Cursor = null;
        radio.Visibility = Visibility.Collapsed;
        PostgreSqlFields.Margin = new Thickness(0, 12, 0, 0);

        // The window receives TryFinishAsync, so confirming there runs the same validation and
        // save as Continue. ShowDialog returns true only after that succeeded.
        var dialog = new StorageOptionWindow(title, card, TryFinishAsync) { Owner = this };
        if (focus != null)
            dialog.Loaded += (_, _) => focus.Focus();
        bool done;
        // The finally block puts the card back even if ShowDialog throws.
        try { done = dialog.ShowDialog() == true; }
        finally
        {
            // The window's content is detached first. Otherwise Insert would fail because the card
            // still has a parent.
            dialog.Body.Content = null;
            card.BorderThickness = savedBorder;
            card.Padding = savedPadding;
            card.Margin = savedMargin;
            card.Visibility = savedVisibility;
            // The cursor is reset to Hand, not to a saved value.
            card.Cursor = System.Windows.Input.Cursors.Hand;
            radio.Visibility = Visibility.Visible;
            PostgreSqlFields.Margin = savedGap;
            column.Children.Insert(at, card);
        }

        // A successful save in the option window also closes this dialog with a true result.
        if (done)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            // When the option window is dismissed without saving, the cloud radio becomes the
            // selected mode.
            BraromexCloudRadio.IsChecked = true;
        }
    }

    /// <summary>
    /// Records the login and provider, switches from the sign-in panel to the signed-in panel, then
    /// loads the databases. Exceptions from loading reach the caller's catch.
    /// </summary>
    private async System.Threading.Tasks.Task FinishBraromexCloudLoginAsync(LoginResult login, string authProvider)
    {
        _braromexCloudLogin = login;
        _braromexCloudAuthProvider = authProvider;
        // Reset before loading, so a load that throws leaves the two-factor flag false.
        _braromexCloudAccountTwoFactor = false; // nastaví LoadBraromexCloudDatabasesAsync níže
        BraromexCloudLoginBox.Text = login.User.Email;
        BraromexCloudSignInPanel.Visibility = Visibility.Collapsed;
        BraromexCloudSignedInPanel.Visibility = Visibility.Visible;
        BraromexCloudSignedInText.Text = LocalizationService.T("Signed in as {0}", login.User.Email);
        await LoadBraromexCloudDatabasesAsync(login.Session.AccessToken);
    }

    private async System.Threading.Tasks.Task LoadBraromexCloudDatabasesAsync(string token)
    {
        // Cleared first, so a failed request leaves an empty list rather than stale entries.
        BraromexCloudDatabaseBox.Items.Clear();
        var client = BraromexClient(token);
        var databases = await client.DatabasesAsync();
        foreach (var database in databases)
            BraromexCloudDatabaseBox.Items.Add(database);
        var email = _braromexCloudLogin?.User.Email ?? SettingsService.Load().BraromexCloudAccountEmail;
        // AccountTwoFactor can be null. Only true sets the flag, while the raw value goes to the
        // forget call below.
        _braromexCloudAccountTwoFactor = client.AccountTwoFactor == true;
        await OfflineCacheStore.ForgetProgramUserVerifierIfTwoFactorAsync(email, client.AccountTwoFactor);
        // The first database is selected automatically. With exactly one, the status says it is
        // ready; with several, it asks the user to choose.
        if (BraromexCloudDatabaseBox.Items.Count > 0)
        {
            BraromexCloudDatabaseBox.SelectedIndex = 0;
            BraromexCloudStatusText.Text = BraromexCloudDatabaseBox.Items.Count == 1
                ? LocalizationService.T("One BURSUcloud database is ready. Click Continue.")
                : LocalizationService.T("Choose a BURSUcloud database and click Continue.");
        }
        else
        {
            BraromexCloudStatusText.Text = LocalizationService.T("No BURSUcloud databases were found for this login.");
        }
    }

    private async Task<bool> TryBuildBraromexCloudAccountSettings()
    {
        // Returns false with no side effects when no database is selected or no token exists.
        if (BraromexCloudDatabaseBox.SelectedItem is not BraromexCloudDatabaseInfo cloudDb)
            return false;
        var currentSettings = SettingsService.Load();
        var apiToken = _braromexCloudLogin?.Session.AccessToken ?? currentSettings.GetBraromexCloudApiToken();
        if (string.IsNullOrWhiteSpace(apiToken))
            return false;
        var email = _braromexCloudLogin?.User.Email ?? currentSettings.BraromexCloudAccountEmail;
        var settings = SettingsService.Load();
        settings.DatabaseMode = "BURSUcloud";
        settings.BraromexCloudDatabaseId = cloudDb.Id;
        // The profile switch runs before SettingsService.Update. It is given a separately loaded
        // settings object carrying the cloud mode and database id.
        ProfileFiles.SwitchTo(settings, email);
        SettingsService.Update(s =>
        {
            s.DatabaseMode = "BURSUcloud";
            s.BraromexCloudAccountEmail = email;
            s.BraromexCloudDatabaseId = cloudDb.Id;
            s.BraromexCloudDatabaseLabel = cloudDb.Label;
            s.BraromexCloudDatabaseHandle = cloudDb.LoginHandle;
            s.SetBraromexCloudApiToken(apiToken);
            s.LanguageCode = SelectedLanguage();
        });
        // Provider-only sign-in clears the verifier; a stored token with no sign-in here gives
        // provider "" and touches neither. For example, a password sign-in to database 42 on an
        // account without two-factor saves a verifier under "bursucloud:42".
        var provider = _braromexCloudLogin != null ? _braromexCloudAuthProvider : "";
        var password = provider == "password" ? _braromexCloudPassword : null;
        bool twoFactor = _braromexCloudAccountTwoFactor;
        // Cleared before the first await, so the password no longer sits in the field while the
        // verifier is being saved.
        _braromexCloudPassword = null;
        var identity = $"bursucloud:{cloudDb.Id}";
        if (password != null && !twoFactor)
        {
            try
            {
                // Runs off the UI thread. A failure is only logged and does not stop setup.
                await Task.Run(() => OfflineCacheStore.For(identity)
                    .SaveProgramUserVerifier(email, password, "{}"));
            }
            catch (Exception ex)
            {
                AppLog.Write("sync", "setup: the offline verifier could not be saved: " + ex.Message);
            }
        }
        else if (provider.Length > 0 && provider != "password")
            await Task.Run(() => OfflineCacheStore.ForgetProgramUserVerifier(email));
        return true;
    }

    // --- Hlavní heslo: zadání a potvrzení ---

    private string TypedMaster()
        => PgMasterShowBtn.IsChecked == true ? PgMasterText.Text : PgMasterBox.Password;

    /// <summary>
    /// Whichever control is visible holds the current text. The show toggle copies the values
    /// between the paired controls.
    /// </summary>
    private string TypedMasterConfirm()
        => PgMasterShowBtn.IsChecked == true ? PgMasterConfirmText.Text : PgMasterConfirmBox.Password;

    /// <summary>
    /// Both values are copied before visibility is swapped, so nothing typed is lost. The caret is
    /// moved to the end of the text.
    /// </summary>
    private void PgMasterShow_Checked(object sender, RoutedEventArgs e)
    {
        PgMasterText.Text = PgMasterBox.Password;
        PgMasterBox.Visibility = Visibility.Collapsed;
        PgMasterText.Visibility = Visibility.Visible;
        PgMasterConfirmText.Text = PgMasterConfirmBox.Password;
        PgMasterConfirmBox.Visibility = Visibility.Collapsed;
        PgMasterConfirmText.Visibility = Visibility.Visible;
        PgMasterText.Focus();
        PgMasterText.CaretIndex = PgMasterText.Text.Length;
    }

    private void PgMasterShow_Unchecked(object sender, RoutedEventArgs e)
    {
        // Copies the plain text back into the password boxes before hiding the text fields.
        PgMasterBox.Password = PgMasterText.Text;
        PgMasterText.Visibility = Visibility.Collapsed;
        PgMasterBox.Visibility = Visibility.Visible;
        PgMasterConfirmBox.Password = PgMasterConfirmText.Text;
        PgMasterConfirmText.Visibility = Visibility.Collapsed;
        PgMasterConfirmBox.Visibility = Visibility.Visible;
        PgMasterBox.Focus();
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes only when TryFinishAsync reports the settings were saved.
        if (await TryFinishAsync())
        {
            DialogResult = true;
            Close();
        }
    }

    private async Task<bool> TryFinishAsync()
    {
        // Returns false while a cloud save is running, so a second Continue or option-window
        // confirm cannot start another.
        if (_braromexCloudChoiceInFlight) return false;

        AppSettings settings;
        string dir;
        if (PostgreSqlRadio.IsChecked == true)
        {
            if (!TryBuildPostgreSqlSettings(out settings, out dir)) return false;

            string? recoveryKey = null;
            FirstRunPostgreSqlSetup.Refusal? refusal;
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // Run gets both master entries and a callback that captures the recovery key. A
                // null refusal means success; otherwise the severity picks the error or warning
                // icon.
                refusal = FirstRunPostgreSqlSetup.Run(settings, TypedMaster(), TypedMasterConfirm(),
                    key => recoveryKey = key);
            }
            finally { Mouse.OverrideCursor = null; }
            if (refusal != null)
            {
                AppDialog.Show(refusal.Message, LocalizationService.T("PostgreSQL"),
                    MessageBoxButton.OK,
                    refusal.Severity == FirstRunPostgreSqlSetup.Severity.Error
                        ? MessageBoxImage.Error : MessageBoxImage.Warning);
                return false;
            }
            // recoveryKey stays null if Run never invoked the callback, and is passed on as is.
            RecoveryKeyDialog.ShowFor(this, recoveryKey, null);
        }
        else if (PamRadio.IsChecked == true)
        {
            // An invalid address shows an inline error in the PAM panel and focuses the address
            // box.
            if (!PamGatewayAddress.TryParse(PamSetupAddressBox.Text, out var gateway, out var gwError))
            {
                PamSetupError.Text = gwError;
                PamSetupError.Visibility = Visibility.Visible;
                PamSetupAddressBox.Focus();
                return false;
            }
            // The PAM branch saves through SettingsWrite.TryUpdate and returns that result
            // directly. It skips the language, vault and save steps at the end of this method, and
            // sets the language itself.
            return SettingsWrite.TryUpdate(
                s =>
                {
                    s.DatabaseMode = "PamGateway";
                    s.PamGatewayUrl = gateway.ToString();
                    s.LanguageCode = SelectedLanguage();
                },
                "Settings", null);
        }
        else if (BraromexCloudRadio.IsChecked == true)
        {
            // The flag and the disabled window block input and closing during the cloud save.
            _braromexCloudChoiceInFlight = true;
            IsEnabled = false;
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // A false result here, for example with no database selected or no token, falls
                // through to TryBuildBraromexCloudSettings, which then shows the sign-in warning.
                if (await TryBuildBraromexCloudAccountSettings())
                {
                    // Success returns here. The finally block runs as well and repeats the resets.
                    _braromexCloudChoiceInFlight = false;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Everything is restored before the error dialog so the window is usable again
                // once it is dismissed.
                Mouse.OverrideCursor = null;
                _braromexCloudChoiceInFlight = false;
                IsEnabled = true;
                AppDialog.Show(
                    LocalizationService.T("Could not configure BURSUcloud:\n{0}", ex.Message),
                    LocalizationService.T("BURSUcloud"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _braromexCloudChoiceInFlight = false;
                IsEnabled = true;
            }

            // This reloads the settings just written by TryBuildBraromexCloudAccountSettings and
            // requires both a token and a database id greater than zero before the connection is
            // tried.
            if (!TryBuildBraromexCloudSettings(out settings, out dir)) return false;
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                var database = new DatabaseService(settings);
                // Reading the user count forces a real query against the cloud database. Any
                // exception is reported as a connection failure.
                _ = database.GetAllUsers().Count;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                AppDialog.Show(
                    LocalizationService.T("Could not connect to BURSUcloud:\n{0}", ex.Message),
                    LocalizationService.T("BURSUcloud"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally { Mouse.OverrideCursor = null; }
        }
        else
        {
            // The local mode always uses the default database path.
            settings = SettingsService.Load(out dir);
            settings.DatabaseMode = "Local";
            settings.DatabasePath = SettingsService.DefaultDbPath;
        }

        settings.LanguageCode = SelectedLanguage();
        // Remembering the master password applies only to PostgreSQL with the box checked.
        // Otherwise no display path is passed.
        var rememberMaster = PostgreSqlRadio.IsChecked == true && PgRememberMasterCheck.IsChecked == true;
        VaultService.RecordSetupRememberWish(
            settings, rememberMaster, null,
            rememberMaster ? DatabaseMigrationTarget.DisplayPath(settings) : null);
        // Saves to the profile directory loaded by the chosen branch. The result is what
        // TryFinishAsync returns.
        return SettingsWriteFailures.TrySave(settings, dir, "Settings", null);
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Probíhající nastavení BURSUcloud nelze přerušit.
        if (_braromexCloudChoiceInFlight) return;
        // Reports cancellation to whoever opened the dialog.
        DialogResult = false;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Also cancels the window's own close button and Alt+F4 while the cloud save runs.
        if (_braromexCloudChoiceInFlight)
        {
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Heslo nesmí zůstat v paměti po zavření okna.
        _braromexCloudPassword = null;
        // The password field is cleared before the base handler runs.
        base.OnClosed(e);
    }
}
