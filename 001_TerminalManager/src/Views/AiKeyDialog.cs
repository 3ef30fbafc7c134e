/*
 * Implements a WPF dialog for adding or editing a stored AI provider key. The constructor fills
 * the provider list and any existing values. Provider changes reset the key, the model and the
 * visible panels. The Check and Load models buttons build temporary requests from the current form
 * through Current(). Save validates the form and fills Result and PlainKey before closing with
 * DialogResult true.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.AI;
using TerminalManager.Services;
using TerminalManager.Services.Ai;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Views;

public partial class AiKeyDialog : Window
{
    /// <summary>
    /// Holds the saved key's metadata without the secret; it is set only by a successful Save.
    /// </summary>
    public AiKey? Result { get; private set; }
    /// <summary>
    /// Holds the secret to store: null means keep the existing secret, an empty string means no
    /// key, and any other value replaces it.
    /// </summary>
    public string? PlainKey { get; private set; }

    private readonly AiKey? _existing;
    private bool _keyVisible;

    /// <summary>
    /// Pass null to add a key; a non-null value switches the title to editing and prefills the
    /// form.
    /// </summary>
    public AiKeyDialog(AiKey? existing)
    {
        _existing = existing;
        InitializeComponent();

        Title = LocalizationService.T("AI key");
        TitleText.Text = existing == null
            ? LocalizationService.T("Add AI key")
            : LocalizationService.T("Edit AI key");
        foreach (string provider in AiProviders.Ordered)
        {
            ProviderBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            { Content = AiProviders.DisplayName(provider), Tag = provider });
        }
        // The provider is selected before the other fields are filled. Provider_Changed returns
        // early until the window is loaded, so this selection does not clear the key or reset the
        // model.
        SelectProvider(existing?.Provider ?? "openai");

        if (existing != null)
        {
            LabelBox.Text = existing.Label;
            // NormalizeModel may rewrite the stored model. For DeepSeek, a case-insensitive
            // mismatch with the stored value triggers the notice below.
            ModelBox.Text = AiProviders.NormalizeModel(existing.Provider, existing.Model);
            BaseUrlBox.Text = existing.BaseUrl ?? "";
            KeyHint.Text = existing.KeyUnavailable
                ? LocalizationService.T("The stored key can't be read here (vault locked). Enter it again to replace it, or leave empty to keep it.")
                : LocalizationService.T("Leave empty to keep the current key.");
            if (existing.Provider == "deepseek" &&
                !string.Equals(existing.Model, ModelBox.Text, StringComparison.OrdinalIgnoreCase))
                SetStatus(LocalizationService.T("The discontinued DeepSeek model was updated to {0}.", ModelBox.Text), success: true);
        }
        ApplyProviderVisibility();
        // After ApplyTo localizes the window, the title texts are set again so the add or edit
        // wording is the one shown.
        Loaded += (_, _) =>
        {
            LocalizationService.Instance.ApplyTo(this);
            Title = LocalizationService.T("AI key");
            TitleText.Text = _existing == null
                ? LocalizationService.T("Add AI key")
                : LocalizationService.T("Edit AI key");
            ApplyProviderVisibility();
            ProviderBox.Focus();
        };
    }

    /// <summary>
    /// Falls back to the first item when no item's Tag matches, for example with an unknown stored
    /// provider id.
    /// </summary>
    private void SelectProvider(string providerId)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in ProviderBox.Items)
        {
            if (item.Tag as string == providerId)
            {
                ProviderBox.SelectedItem = item;
                return;
            }
        }
        ProviderBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns "openai" when no item is selected or the selected item has no string Tag.
    /// </summary>
    private string CurrentProvider() =>
        (ProviderBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "openai";

    private void Provider_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Clears both key boxes so a key typed for one provider is not carried over to another.
        KeyBox.Clear();
        VisibleKeyBox.Clear();
        SetKeyVisible(false, focus: false);
        ModelBox.Text = AiProviders.DefaultModel(CurrentProvider());
        // Drops models loaded for the previous provider; the model text has already been reset to
        // the new provider's default.
        ModelBox.Items.Clear();
        SetStatus("");
        ApplyProviderVisibility();
    }

    private void ApplyProviderVisibility()
    {
        AiProviderInfo provider = AiProviders.Info(CurrentProvider());
        BaseUrlPanel.Visibility = provider.BaseUrlEditable ? Visibility.Visible : Visibility.Collapsed;
        // Fills the base URL only when the box is empty, so an address the user typed survives a
        // provider switch.
        if (provider.BaseUrlEditable && string.IsNullOrWhiteSpace(BaseUrlBox.Text))
            BaseUrlBox.Text = provider.BaseUrl ?? "";
        KeyPanel.Visibility = provider.IsLocal ? Visibility.Collapsed : Visibility.Visible;
        LocalProviderNotice.Visibility = provider.IsLocal ? Visibility.Visible : Visibility.Collapsed;
        if (provider.IsLocal)
        {
            KeyBox.Clear();
            VisibleKeyBox.Clear();
        }

        ProviderHint.Text = provider.IsLocal
            ? LocalizationService.T("Local provider — requests stay on this computer.")
            : provider.BaseUrlEditable
                ? LocalizationService.T("OpenAI-compatible provider with a custom API address.")
            : LocalizationService.T("Cloud provider — prompts and relevant session output are sent to {0}.", provider.DisplayName);
        ConnectionHint.Text = provider.IsLocal
            ? LocalizationService.T("No authentication is required. Make sure the local model service is running.")
            : provider.RequiresKey
            ? LocalizationService.T("Enter the API key issued by {0}. It will be encrypted before it is saved.", provider.DisplayName)
            : LocalizationService.T("An API key is optional for this provider.");
        ModelHint.Text = string.IsNullOrWhiteSpace(provider.DefaultModel)
            ? LocalizationService.T("Choose a model manually or load the models available to this account.")
            : LocalizationService.T("Default model: {0}. You can type another model or load the available list.", provider.DefaultModel);
    }

    /// <summary>
    /// Reads whichever box is showing, because only one of the password box and the plain text box
    /// is visible at a time.
    /// </summary>
    private string EnteredKey() => _keyVisible ? VisibleKeyBox.Text : KeyBox.Password;

    /// <summary>
    /// Providers with a fixed address always match. For an editable address, the stored key belongs
    /// to this form only if the saved base URL matches the one now entered.
    /// </summary>
    private bool StoredKeyFitsThisAddress()
    {
        if (!AiProviders.Info(CurrentProvider()).BaseUrlEditable)
            return true;
        return AiKeyDestinations.SameBaseUrl(_existing?.BaseUrl, BaseUrlBox.Text);
    }

    private void ShowKey_Click(object sender, RoutedEventArgs e)
    {
        if (_keyVisible)
        {
            SetKeyVisible(false, focus: true);
            return;
        }

        // When nothing is typed, the stored key is loaded into the password box before revealing
        // it. This only happens for the same provider and a matching address, so a key is never
        // shown against a different destination.
        if (string.IsNullOrEmpty(KeyBox.Password) &&
            string.IsNullOrEmpty(VisibleKeyBox.Text) &&
            _existing != null &&
            string.Equals(_existing.Provider, CurrentProvider(), StringComparison.OrdinalIgnoreCase) &&
            StoredKeyFitsThisAddress())
        {
            if (_existing.KeyUnavailable)
            {
                SetStatus(LocalizationService.T("Unlock the vault to view this AI key."), error: true);
                return;
            }

            KeyBox.Password = _existing.Key ?? "";
        }

        SetKeyVisible(true, focus: true);
    }

    /// <summary>
    /// Copies the text from the box being hidden into the box being shown, which keeps the two
    /// boxes holding the same key.
    /// </summary>
    private void SetKeyVisible(bool visible, bool focus)
    {
        // Returns early if either box has not been created yet.
        if (VisibleKeyBox == null || KeyBox == null) return;

        if (visible)
        {
            VisibleKeyBox.Text = KeyBox.Password;
            KeyBox.Visibility = Visibility.Collapsed;
            VisibleKeyBox.Visibility = Visibility.Visible;
            if (focus)
            {
                VisibleKeyBox.Focus();
                VisibleKeyBox.CaretIndex = VisibleKeyBox.Text.Length;
            }
        }
        else
        {
            KeyBox.Password = VisibleKeyBox.Text;
            VisibleKeyBox.Visibility = Visibility.Collapsed;
            KeyBox.Visibility = Visibility.Visible;
            if (focus) KeyBox.Focus();
        }

        _keyVisible = visible;
        ShowKeyBtn.Content = LocalizationService.T(visible ? "Hide key" : "Show key");
    }

    private void SetStatus(string text, bool error = false, bool success = false)
    {
        // Empty or whitespace text hides the panel. The icon uses error before success, so passing
        // both flags shows "!".
        StatusPanel.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = text;
        StatusIcon.Text = error ? "!" : success ? "✓" : "•";
        StatusIcon.Foreground = (Brush)FindResource(error ? "Brush.DangerBg" : "Brush.Primary");
    }

    private void SetBusy(bool busy)
    {
        // Disables every input while a check or model load runs; both callers re-enable them in a
        // finally block.
        ProviderBox.IsEnabled = LabelBox.IsEnabled = BaseUrlBox.IsEnabled = KeyBox.IsEnabled = VisibleKeyBox.IsEnabled = ShowKeyBtn.IsEnabled = ModelBox.IsEnabled = !busy;
        CheckBtn.IsEnabled = LoadModelsBtn.IsEnabled = SaveBtn.IsEnabled = !busy;
    }

    /// <summary>
    /// Builds the values used by Check and Load models. An empty key falls back to the stored key
    /// under the same provider and address conditions as ShowKey_Click, and an empty model falls
    /// back to the provider default.
    /// </summary>
    private (string Provider, string Key, string Model, string BaseUrl) Current()
    {
        string provider = CurrentProvider();
        AiProviderInfo info = AiProviders.Info(provider);
        string key = EnteredKey();
        if (string.IsNullOrEmpty(key) && _existing?.Key != null &&
            string.Equals(_existing.Provider, provider, StringComparison.OrdinalIgnoreCase) &&
            (!info.BaseUrlEditable || AiKeyDestinations.SameBaseUrl(_existing.BaseUrl, BaseUrlBox.Text)))
            key = _existing.Key;
        // Providers with a fixed address always use their built-in base URL, whatever text remains
        // in the hidden box.
        string baseUrl = info.BaseUrlEditable ? BaseUrlBox.Text.Trim() : info.BaseUrl;
        string model = ModelBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(model))
            model = info.DefaultModel;
        return (provider, key, model, baseUrl);
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        var (provider, key, model, baseUrl) = Current();
        SetStatus(LocalizationService.T("Checking…"));
        SetBusy(true);
        try
        {
            using var client = AiProviders.Create(provider, key, model, baseUrl, SettingsService.Load().AiDeepSeekReasoningEffort);
            // A single 30-second token covers both the test chat request and the DeepSeek balance
            // request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Sends a tiny prompt capped at 16 output tokens; any response without an exception
            // counts as a working connection.
            var response = await client.GetResponseAsync(new[]
            {
                new ChatMessage(ChatRole.User, "Reply with the single word OK.")
            }, new ChatOptions { MaxOutputTokens = 16 }, cts.Token);
            string? balanceText = null;
            if (provider == "deepseek")
            {
                // A balance failure is caught here so that it only changes balanceText. The
                // connection test still counts as passed.
                try
                {
                    var balance = await DeepSeekChatClient.GetBalanceAsync(key, cts.Token);
                    string amounts = string.Join("; ", balance.Items.Select(x =>
                        $"{x.Currency}: " + LocalizationService.T("total {0}, topped up {1}, granted {2}", x.Total, x.ToppedUp, x.Granted)));
                    // Produces text like "Balance available · USD: total …", and leaves out the
                    // separator when there are no balance items.
                    balanceText = LocalizationService.T(balance.IsAvailable ? "Balance available" : "Balance unavailable") +
                                  (amounts.Length > 0 ? " · " + amounts : "");
                }
                catch
                {
                    balanceText = LocalizationService.T("Connection works, but the balance could not be loaded.");
                }
            }

            SetStatus("");
            ShowConnectionResult(AiConnectionTestResult.Passed(
                AiProviders.DisplayName(provider),
                AiProviders.NormalizeModel(provider, model),
                response.Text.Trim(),
                balanceText));
        }
        catch (Exception ex)
        {
            SetStatus("");
            // The failure path reports the model as entered, without NormalizeModel, unlike the
            // success path.
            ShowConnectionResult(AiConnectionTestResult.Failed(
                AiProviders.DisplayName(provider),
                model,
                ex));
        }
        finally { SetBusy(false); }
    }

    private void ShowConnectionResult(AiConnectionTestResult result)
    {
        // The dialog may have been closed while the check was still running.
        if (PresentationSource.FromVisual(this) == null) return;
        // Opens as a modal child owned by this dialog.
        var dialog = new AiConnectionResultDialog(result) { Owner = this };
        dialog.ShowDialog();
    }

    internal static string LoadModelsError(Exception ex)
        => LocalizationService.T("Could not load models: {0}", AiSecretRedactor.Redact(ex.Message).Text);

    private async void LoadModels_Click(object sender, RoutedEventArgs e)
    {
        var (provider, key, _, baseUrl) = Current();
        SetStatus(LocalizationService.T("Loading models…"));
        SetBusy(true);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var models = await AiProviders.ListModelsAsync(provider, key, cts.Token, baseUrl);
            // The typed model text is saved before the items are cleared and restored afterwards,
            // so loading the list does not replace the user's choice.
            string current = ModelBox.Text;
            ModelBox.Items.Clear();
            foreach (var model in models) ModelBox.Items.Add(model);
            ModelBox.Text = current;
            // Selects the first loaded model only when the model text was empty.
            if (string.IsNullOrWhiteSpace(current) && models.Count > 0) ModelBox.SelectedIndex = 0;
            // N picks the singular or plural form from the pipe-separated text according to
            // models.Count.
            SetStatus(LocalizationService.N("{0} model loaded. Choose it from the model list.|{0} models loaded. Choose one from the model list.",
                models.Count), success: true);
        }
        catch (Exception ex) { SetStatus(LoadModelsError(ex), error: true); }
        finally { SetBusy(false); }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string provider = CurrentProvider();
        AiProviderInfo info = AiProviders.Info(provider);
        if (info.BaseUrlEditable && string.IsNullOrWhiteSpace(BaseUrlBox.Text))
        {
            SetStatus(LocalizationService.T("Enter a Base URL for this provider."), error: true);
            return;
        }

        // The validated address returned by ValidateCustomBaseUrl is written back into the box,
        // and this is what Result.BaseUrl later reads. A validation exception's message is
        // localized and shown, and saving stops.
        if (info.BaseUrlEditable)
        {
            try { BaseUrlBox.Text = AiProviders.ValidateCustomBaseUrl(BaseUrlBox.Text); }
            catch (Exception ex)
            {
                SetStatus(LocalizationService.T(ex.Message), error: true);
                return;
            }
        }

        string model = ModelBox.Text.Trim();
        // An empty model is rejected only when the provider has no default. Unlike Current(), an
        // empty model is stored here as an empty string.
        if (string.IsNullOrWhiteSpace(model) && string.IsNullOrWhiteSpace(info.DefaultModel))
        {
            SetStatus(LocalizationService.T("Choose a model or use “Load models”."), error: true);
            return;
        }

        string? key;
        // Local providers that need no key always store an empty key, even if text was typed
        // earlier.
        if (!info.RequiresKey && info.IsLocal)
        {
            key = "";
        }
        else
        {
            string entered = EnteredKey();
            if (!string.IsNullOrEmpty(entered))
            {
                key = entered;
            }
            else if (_existing != null &&
                     string.Equals(_existing.Provider, provider, StringComparison.OrdinalIgnoreCase) &&
                     StoredKeyFitsThisAddress())
            {
                key = null; // keep the existing secret
            }
            else if (!info.RequiresKey)
            {
                key = "";
            }
            else
            {
                SetStatus(LocalizationService.T("Enter the API key."), error: true);
                return;
            }
        }

        // New keys get Id 0 and an empty Uid. Edits keep the existing identity. BaseUrl is null
        // for providers with a fixed address.
        Result = new AiKey
        {
            Id = _existing?.Id ?? 0,
            Uid = _existing?.Uid ?? "",
            Provider = provider,
            Label = LabelBox.Text.Trim(),
            BaseUrl = info.BaseUrlEditable ? BaseUrlBox.Text.Trim() : null,
            Model = model
        };
        PlainKey = key;
        DialogResult = true;
    }

    /// <summary>
    /// Closes the dialog with DialogResult false, leaving Result and PlainKey null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
