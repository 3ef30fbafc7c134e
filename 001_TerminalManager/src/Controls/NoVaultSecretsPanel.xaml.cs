using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Views;

namespace TerminalManager.Controls;

/// <summary>
/// A secret stored by the profile, as listed by <see cref="NoVaultSecretsPanel"/>.
/// </summary>
public sealed record StoredSecret
{
    /// <summary>The stored secret's id — a key, not something to show.</summary>
    public string Id { get; init; }
    /// <summary>What it is called, as shown to the user.</summary>
    public string Name { get; init; }
    /// <summary>Stored, but this computer cannot read it.</summary>
    public bool Unreadable { get; init; }

    public StoredSecret(string Id, string Name, bool Unreadable)
    {
        this.Id = Id;
        this.Name = Name;
        this.Unreadable = Unreadable;
    }

    public void Deconstruct(out string Id, out string Name, out bool Unreadable)
    {
        Id = this.Id;
        Name = this.Name;
        Unreadable = this.Unreadable;
    }
}

/// <summary>
/// Shown while no vault exists: lists the secrets stored without a master password,
/// lets each be marked for clearing on save, and offers to set a master password.
/// </summary>
public partial class NoVaultSecretsPanel : UserControl
{
    /// <summary>Create a master password (the host raises the Vault dialog).</summary>
    public event EventHandler? SetRequested;
    /// <summary>A secret was marked to be cleared, or unmarked.</summary>
    public event EventHandler? StateChanged;

    // Secret id -> marked for clearing. Absent or false means kept.
    private readonly Dictionary<string, bool> _cleared = new(StringComparer.Ordinal);
    private readonly List<(StoredSecret Secret, TextBlock Text, Button Clear)> _rows = [];

    public NoVaultSecretsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Ids never marked, or marked and then kept again, both read as not cleared.
    /// </summary>
    public bool IsCleared(string id) => _cleared.TryGetValue(id, out var c) && c;

    /// <summary>Whether any secret has been marked.</summary>
    public bool AnyCleared => _cleared.Values.Any(c => c);

    /// <summary>Every stored secret paired with its kept/cleared choice, in display order.</summary>
    public IReadOnlyList<(StoredSecret Secret, bool Cleared)> Secrets =>
        _rows.Select(r => (r.Secret, IsCleared(r.Secret.Id))).ToList();

    /// <summary>
    /// Show the given secrets, each with its stored state, and the remedies. Rebuilds
    /// the rows and drops any earlier marks.
    /// </summary>
    public void Configure(SecretEditorPolicy policy, IEnumerable<StoredSecret> stored)
    {
        // Marks from a previous Configure are dropped even for secrets listed again.
        _cleared.Clear();
        _rows.Clear();
        Rows.Children.Clear();
        HintText.Text = LocalizationService.T(policy.Hint);
        SetBtn.Content = LocalizationService.T("Set Master Password");
        SetBtn.Visibility = policy.OffersSetup ? Visibility.Visible : Visibility.Collapsed;

        foreach (var secret in stored)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A resource reference, so the muted brush follows theme changes.
            text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");

            var clear = new Button
            {
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(10, 0, 0, 0),
                Style = (Style)Application.Current.FindResource("SecondaryBtn"),
                Tag = secret.Id,
            };
            // The id is put into the automation id, so ids are expected to be unique within one
            // list.
            AutomationProperties.SetAutomationId(clear, "NoVaultClear_" + secret.Id);
            // Each handler captures its own secret, so toggling the row acts on the right entry.
            clear.Click += (_, _) => Toggle(secret);

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(clear, Dock.Right);
            row.Children.Add(clear);
            row.Children.Add(text);

            Rows.Children.Add(row);
            _rows.Add((secret, text, clear));
            // Called after the row is added, because Refresh looks the row up in _rows.
            Refresh(secret);
        }
        // An empty list hides the rows container; the hint and button stay.
        Rows.Visibility = _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Hide the panel and clear any marks.</summary>
    public void Retire()
    {
        // Rows stay built; only the marks go, so Secrets then reports every secret as kept.
        _cleared.Clear();
        Visibility = Visibility.Collapsed;
        // Raised so the host sees the dropped marks.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What the secret's stored-state line reads as.</summary>
    internal static string RowText(StoredSecret secret, bool cleared)
    {
        // A marked secret is described the same way whether or not it was readable.
        if (cleared) return LocalizationService.T("{0}: it will be cleared when you save.",
            secret.Name);
        return secret.Unreadable
            ? LocalizationService.T("{0}: stored, but this computer cannot read it. It is kept as it is.",
                secret.Name)
            : LocalizationService.T("{0}: stored without a master password. It is kept as it is.",
                secret.Name);
    }

    /// <summary>The confirmation asked before a secret is marked — it is removed on the next
    /// save and cannot be undone.</summary>
    internal static string ClearQuestion(StoredSecret secret) =>
        LocalizationService.T("Clear the stored {0}? It is removed when you save, and this cannot be undone.",
            secret.Name);

    private void Toggle(StoredSecret secret)
    {
        if (!IsCleared(secret.Id))
        {
            // Clearing cannot be undone, so ask first; No is the default.
            if (AppDialog.ShowChoice(Window.GetWindow(this), ClearQuestion(secret),
                    secret.Name, MessageBoxImage.Warning,
                    LocalizationService.T("Clear"),
                    LocalizationService.T("Cancel"), MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // Stored only after the user confirms; Cancel or closing the dialog leaves the mark
            // unchanged.
            _cleared[secret.Id] = true;
        }
        else _cleared[secret.Id] = false;
        Refresh(secret);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Refresh(StoredSecret secret)
    {
        // Matches by id and takes the first; First throws if no row has that id.
        var r = _rows.First(x => x.Secret.Id == secret.Id);
        r.Text.Text = RowText(secret, IsCleared(secret.Id));
        // The button label reflects the action it will perform next: Keep when marked, Clear
        // otherwise.
        r.Clear.Content = LocalizationService.T(IsCleared(secret.Id) ? "Keep" : "Clear");
    }

    private void Set_Click(object sender, RoutedEventArgs e) =>
        SetRequested?.Invoke(this, EventArgs.Empty);
}
