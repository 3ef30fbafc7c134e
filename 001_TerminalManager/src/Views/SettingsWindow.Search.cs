using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views;

public partial class SettingsWindow : Window
{
    /// <summary>The setting control that owns <paramref name="from"/>: the proxy a search hit
    /// stands for, the nearest combo box, else the nearest text, password or check box.</summary>
    private Control? SettingControlOf(DependencyObject? from)
    {
        // A text, password or check box is only a candidate: the walk keeps climbing, so a proxy
        // or combo box further up wins and the innermost such box is returned only when none is
        // found.
        Control? readout = null;
        for (var node = from; node != null && !ReferenceEquals(node, SettingsTabs); node = SearchParent(node))
        {
            // A proxy is checked before the node's own type so a search hit stands for the setting
            // it points at, not the hit element itself.
            if (SettingsNav.GetProxy(node) is { } proxy) return proxy; // search hit
            switch (node)
            {
                case ComboBox combo:
                    return combo;
                // The unlock password box and the portal URL box are never tracked, so typing in
                // them never marks a page as unsaved.
                case PasswordBox password when !ReferenceEquals(password, UnlockPasswordBox):
                case TextBox tb when !ReferenceEquals(tb, BraromexCloudPortalUrlBox):
                case CheckBox:
                    readout ??= (Control)node;
                    break;
                case ListBox: return null; // the wrapping-panel setting: clicking a row must not count
            }
        }
        return readout;
    }

    /// <summary>
    /// A password is compared by hash so the baseline map never keeps the plain text; an editable
    /// combo compares the typed text as well as the index, so typing without choosing an item still
    /// counts as a change.
    /// </summary>
    private static object? ValueOf(Control control) => control switch
    {
        ToggleButton t => t.IsChecked,
        ComboBox c => (c.SelectedIndex, c.IsEditable ? c.Text : null),
        TextBox t => t.Text,
        PasswordBox p => p.Password.GetHashCode(),
        _ => null,
    };

    /// <summary>Entering a control remembers what counts as "as loaded" for it. A control that
    /// was never entered is not tracked.</summary>
    private void SettingFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        // TryAdd keeps the first value seen, so re-entering a control after editing it does not
        // move its baseline; the page stays marked until the value returns to what it was on first
        // entry.
        if (SettingControlOf(e.NewFocus as DependencyObject) is { } control) _settingBaseline.TryAdd(control, ValueOf(control));
    }

    private void SettingChanged(object sender, RoutedEventArgs e)
    {
        // Selecting a tab raises the same routed event from the tab control itself, which would
        // otherwise re-run the scan for nothing.
        if (ReferenceEquals(e.OriginalSource, SettingsTabs)) return; // a Tab's content becoming visible moves no value
        if (SettingControlOf(e.OriginalSource as DependencyObject) is not { } control) return;
        // Only controls that were entered are tracked.
        if (!_settingBaseline.ContainsKey(control)) return;
        RefreshUnsavedMarks();
    }

    /// <summary>Marks every page that holds changes not yet committed to disk, in the navigation
    /// and in the page title, and lists them in the footer. Walks the baseline map (typically a
    /// handful of controls that were actually entered) instead of the whole visual tree.</summary>
    private void RefreshUnsavedMarks()
    {
        // Reference equality keeps two tabs that compare equal in some other way from collapsing
        // into one mark.
        var dirty = new HashSet<TabItem>(ReferenceEqualityComparer.Instance);
        foreach (var (control, loaded) in _settingBaseline)
            if (!Equals(ValueOf(control), loaded) && TabOf(control) is { } tab) dirty.Add(tab);

        // Every navigation entry is written, clean ones too, so a page whose value was set back
        // loses its mark.
        foreach (var (tab, entry) in _navEntries) SettingsNav.SetIsDirty(entry, dirty.Contains(tab));

        // Names follow the tab order, not the order in which the baseline map was filled.
        var names = SettingsTabs.Items.OfType<TabItem>().Where(dirty.Contains)
            .Select(t => t.Header as string ?? "").ToList();
        UnsavedChangesText.Text = names.Count == 0
            ? LocalizationService.T("No unsaved changes")
            : LocalizationService.T("Unsaved changes: {0}", string.Join(", ", names));
        UnsavedChangesDot.Visibility = names.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static TabItem? TabOf(DependencyObject node)
    {
        while (node != null && node is not TabItem) node = LogicalTreeHelper.GetParent(node) ?? (node is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(node) : null);
        return node as TabItem;
    }

    /// <summary>While the field holds a query, jump straight into the find: the page list and
    /// the open page make way for the match list, which reads on its own. Clearing back to
    /// empty restores the page exactly as it was.</summary>
    private void SettingsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SettingsSearchBox.Text;
        // A query of only spaces counts as empty for showing results, but the placeholder and
        // clear button go by raw length, so "  " hides the placeholder while the pages stay shown.
        var empty = string.IsNullOrWhiteSpace(query);
        SettingsSearchPlaceholder.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SettingsSearchClear.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (empty)
        {
            SearchResultsPanel.Visibility = Visibility.Collapsed;
            SettingsTabs.Visibility = Visibility.Visible;
            return;
        }

        var hits = SettingsSearch.Find(SearchEntries(), query);
        SearchResultsTitle.Text = LocalizationService.T("Search");
        SearchResultsEmpty.Text = hits.Count == 0
            ? LocalizationService.T("No settings match \"{0}\".", query.Trim())
            : LocalizationService.T("Found: {0}", hits.Count);
        // This line is always shown: it reads either the no-match message or the hit count.
        SearchResultsEmpty.Visibility = Visibility.Visible;

        // Results are rebuilt on every keystroke, so each Click handler belongs to a button that
        // is thrown away with the list.
        SearchResultsList.Children.Clear();
        foreach (var hit in hits)
        {
            var page = new TextBlock { Text = hit.Section.Length == 0 ? hit.Page : hit.Page + "  ›  " + hit.Section, Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextHint"), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
            var text = new TextBlock { Text = hit.Text, Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextPrimary"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            var row = new Button { Style = (Style)FindResource("SetResult"), Tag = hit, Content = new StackPanel { Children = { page, text } } };
            row.Click += SearchResult_Click;
            SearchResultsList.Children.Add(row);
        }
        SettingsTabs.Visibility = Visibility.Collapsed;   // the find is where the panel stood: same place
        SearchResultsPanel.Visibility = Visibility.Visible;
    }

    // Escape clears the find, Enter opens the first match, Down moves into the results.
    private void SettingsSearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape is left unhandled when the field is already empty, so it can still reach the
        // window.
        if (e.Key == System.Windows.Input.Key.Escape && SettingsSearchBox.Text.Length > 0)
        {
            SettingsSearchBox.Clear();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter && SearchResultsList.Children.OfType<Button>().FirstOrDefault() is { } first)
        {
            // Enter and Down act on the first result button, which exists only while a query is
            // active.
            OpenSearchResult((SettingsSearchEntry)first.Tag);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Down && SearchResultsList.Children.OfType<Button>().FirstOrDefault() is { } top)
        {
            top.Focus();
            e.Handled = true;
        }
    }

    private void SettingsSearchClear_Click(object sender, RoutedEventArgs e)
    {
        SettingsSearchBox.Clear();
        SettingsSearchBox.Focus();
    }

    private void SearchResult_Click(object sender, RoutedEventArgs e) => OpenSearchResult((SettingsSearchEntry)((Button)sender).Tag);

    /// <summary>Leaves the find, switches to the page the match lives on and flashes the exact
    /// place: a hit in the middle of a long page would otherwise read as "opens at the wrong
    /// place".</summary>
    private void OpenSearchResult(SettingsSearchEntry hit)
    {
        var anchor = (FrameworkElement)hit.Anchor;
        // A hit whose anchor sits on no tab is ignored, and the search stays open.
        if (TabOf(anchor) is not { } page) return;
        // Clearing comes first: it raises TextChanged, which shows the tabs again before the page
        // is switched.
        SettingsSearchBox.Clear();
        SettingsTabs.SelectedItem = page;
        // At Loaded priority the newly selected page has been laid out, so BringIntoView and Focus
        // reach real elements.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            anchor.BringIntoView();
            if (anchor is Border or HeaderedContentControl or StackPanel)
            {
                // A containing group: flash its background.
                var flash = new System.Windows.Media.SolidColorBrush(((System.Windows.Media.SolidColorBrush)FindResource("Brush.PrimaryTint")).Color);
                var target = anchor as Border ?? (anchor is Control c ? c : (DependencyObject)anchor);
                // Border, Control and Panel each own a separate Background property, so the one
                // matching the anchor's type must be set.
                var property = anchor is Border ? Border.BackgroundProperty : anchor is Control ? Control.BackgroundProperty : Panel.BackgroundProperty;
                target.SetValue(property, flash);
                var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(1400)) { BeginTime = TimeSpan.FromMilliseconds(500) };
                // Clearing the local value, rather than setting null, lets the style's own
                // background come back.
                fade.Completed += (_, _) => target.ClearValue(property);
                flash.BeginAnimation(System.Windows.Media.SolidColorBrush.OpacityProperty, fade);
            }
            FirstFocusable(anchor)?.Focus();
        });
    }

    /// <summary>The first focusable control at or under <paramref name="root"/> — the anchor
    /// itself first, then its controls in layout order.</summary>
    private static Control? FirstFocusable(DependencyObject root)
    {
        // Headered groups are skipped because they can take focus themselves; the walk goes on to
        // the first real setting inside them.
        if (root is Control c && c.Focusable && c.IsEnabled && c.IsVisible && c is not HeaderedContentControl) return c;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            if (FirstFocusable(child) is { } found) return found;
        return null;
    }

    /// <summary>Everything that can be found on the visible pages.</summary>
    private List<SettingsSearchEntry> SearchEntries()
    {
        var entries = new List<SettingsSearchEntry>();
        foreach (var page in SettingsTabs.Items.OfType<TabItem>())
            if (page.Visibility == Visibility.Visible && page.Content is DependencyObject content)
            {
                var section = "";
                IndexNode(content, null, entries, page.Header as string ?? "", ref section);
            }
        return entries;
    }

    public bool SignOutRequested { get; private set; }

    /// <summary>Set when the user confirmed forgetting the gateway's certificate and signing out.</summary>
    public bool SignOutConfirmed { get; private set; }

    private void InitSettingsRows()
    {
        // Segmented cards and their combo boxes follow each other.
        foreach (var segment in ThemeSegments.Children.OfType<RadioButton>())
            segment.Checked += (_, _) => SelectComboByTag(ThemeBox, (string?)segment.Tag);
        // Combo and cards update each other; CheckByTag only sets a card that is not already
        // checked, so the two handlers do not keep triggering each other.
        ThemeBox.SelectionChanged += (_, _) => CheckByTag(ThemeSegments, TagOfCombo(ThemeBox));

        foreach (var card in DatabaseModeCards.Children.OfType<RadioButton>())
            card.Checked += (_, _) => SelectComboByTag(DatabaseModeBox, (string?)card.Tag);
        DatabaseModeBox.SelectionChanged += (_, _) => CheckByTag(DatabaseModeCards, TagOfCombo(DatabaseModeBox));

        TermSchemeBox.SelectionChanged += (_, _) => DrawTerminalPreview();
        TermFontBox.SelectionChanged += (_, _) => DrawTerminalPreview();
        TermFontSizeBox.SelectionChanged += (_, _) => DrawTerminalPreview();

        HotkeysToggleBtn.Content = LocalizationService.T("Show list...");

        Loaded += (_, _) =>
        {
            // Only the modes the combo offers get a card.
            foreach (var card in DatabaseModeCards.Children.OfType<RadioButton>()) card.Visibility = DatabaseModeBox.Items.OfType<ComboBoxItem>().Any(i => Equals(i.Tag, card.Tag)) ? Visibility.Visible : Visibility.Collapsed;
            // One column per visible card, so hiding a mode leaves no empty slot.
            DatabaseModeCards.Columns = DatabaseModeCards.Children.OfType<RadioButton>().Count(c => c.Visibility == Visibility.Visible);
            // The cards are synced on Loaded because the combo's items and selection are only
            // known by then.
            CheckByTag(DatabaseModeCards, TagOfCombo(DatabaseModeBox));
            CheckByTag(ThemeSegments, TagOfCombo(ThemeBox));

            DrawTerminalPreview();
            RefreshTrustedCounts();
            RefreshVersionLine();
        };
    }

    private static void CheckByTag(Panel panel, string? tag)
    {
        foreach (var card in panel.Children.OfType<RadioButton>())
            if (Equals(card.Tag, tag) && card.IsChecked != true) card.IsChecked = true;
    }

    /// <summary>Draws the preview's prompt behind the current choices: scheme, face and size.</summary>
    private void DrawTerminalPreview()
    {
        var scheme = TagOfCombo(TermSchemeBox);
        // An unknown or empty scheme tag falls back to "classic", so the indexer below always
        // finds its key.
        var key = scheme is { Length: > 0 } && TerminalPreviewPalettes.ContainsKey(scheme) ? scheme : "classic";
        var palette = TerminalPreviewPalettes[key];

        TermPreview.Background = BrushFromHex(palette.Color);
        // Only the light scheme gets a border, since its background would otherwise merge into a
        // light window.
        TermPreview.BorderThickness = new Thickness(key == "light" ? 1 : 0);
        TermPreview.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");

        var face = TermFontBox.SelectedItem as string;
        TermPreviewText.FontFamily = string.IsNullOrEmpty(face) || face == DefaultFontLabel ? (System.Windows.Media.FontFamily)FindResource("Font.Mono") : new System.Windows.Media.FontFamily(face);
        // A size tag that does not parse or is not positive falls back to 14.
        TermPreviewText.FontSize = int.TryParse(TagOfCombo(TermFontSizeBox), out var px) && px > 0 ? px : 14;
        TermPreviewText.Foreground = BrushFromHex(palette.Text);
        List<Inline[]> lines =
        [
            [ColoredRun("user@server", palette.Prompt), ColoredRun(":", null), ColoredRun("~", palette.Directory), ColoredRun("$ systemctl status nginx", null)],
            [ColoredRun("● ", palette.Prompt), ColoredRun("nginx.service - A high performance web server", null)],
            [ColoredRun("     Active: ", null), ColoredRun("active (running)", palette.Prompt), ColoredRun(" since Mon 2026-10-19 09:12:04", null)],
            [ColoredRun("warning", palette.Warning), ColoredRun(": 2 config files changed on disk", null)],
            [ColoredRun("error", palette.Error), ColoredRun(": upstream timed out (110: Connection timed out)", null)],
            [ColoredRun("user@server", palette.Prompt), ColoredRun(":", null), ColoredRun("~", palette.Directory), ColoredRun("$ █", null)],
        ];
        TermPreviewText.Inlines.Clear();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0) TermPreviewText.Inlines.Add(new LineBreak());
            TermPreviewText.Inlines.AddRange(lines[i]);
        }
    }

    /// <summary>Shows or hides the key list.</summary>
    private void HotkeysToggle_Click(object sender, RoutedEventArgs e)
    {
        var open = HotkeysLegendRow.Visibility != Visibility.Visible;
        HotkeysLegendRow.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        HotkeysToggleBtn.Content = open ? LocalizationService.T("Hide list") : LocalizationService.T("Show list...");
    }

    private void RefreshTrustedCounts()
    {
        SshTrustedCount.Text = RememberedCountText(KnownHostsService.PinKind.Ssh);
        RdpTrustedCount.Text = RememberedCountText(KnownHostsService.PinKind.Rdp);
        VncTrustedCount.Text = RememberedCountText(KnownHostsService.PinKind.Vnc);
        WinRmTrustedCount.Text = RememberedCountText(KnownHostsService.PinKind.WinRm);
        ArdTrustedCount.Text = RememberedCountText(KnownHostsService.PinKind.Ard);
        FtpsTrustedCount.Text = RememberedCountText(KnownHostsService.PinKind.Ftps);
    }

    /// <summary>The About card's version line: the running build, and when updates were last
    /// checked.</summary>
    private void RefreshVersionLine()
    {
        // "?" stands in when no version can be read.
        var version = UpdateService.CurrentVersion()?.ToString() ?? "?";
        // The stamp is marked UTC before converting, since a stamp of Unspecified kind would
        // otherwise be converted as if it were local time.
        var last = SettingsService.Load().LastUpdateCheckUtc is { } stamp
            ? LocalizationService.T("Last checked: {0}", System.DateTime.SpecifyKind(stamp, System.DateTimeKind.Utc).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))
            : LocalizationService.T("Not checked yet");
        InstalledVersionText.Text = LocalizationService.T("Installed version: {0}", version) + "  ·  " + last;
    }

    private static string ProviderName(string provider) => provider switch
    {
        "google" => "Google", "microsoft" => "Microsoft", "apple" => "Apple", "github" => "GitHub", _ => "BURSUcloud",
    };

    /// <summary>Shows the provider and two-factor state of the current sign-in; leaves the
    /// detail line untouched while no provider is known.</summary>
    private void RefreshAccountDetail()
    {
        if (_cloudProviderName.Length == 0) return;
        var line = LocalizationService.T("Signed in with {0}", _cloudProviderName);
        // The two-factor part is added only when its state is known; null adds nothing.
        if (_cloudTwoFactor is { } twoFactor)
            line += "  ·  " + LocalizationService.T(twoFactor ? "Two-factor authentication is on" : "Two-factor authentication is off");
        BraromexCloudAccountDetail.Text = line;
    }

    private void BraromexCloudSignOut_Click(object sender, RoutedEventArgs e)
    {
        SignOutRequested = true;
        RevertPreview();
        DialogResult = false;
        Close();
    }

    private void PamSignOut_Click(object sender, RoutedEventArgs e)
    {
        SignOutRequested = true;
        RevertPreview();
        DialogResult = false;
        Close();
    }

    private async void PamForgetCertificate_Click(object sender, RoutedEventArgs e)
    {
        // The flag blocks a second run while the first is still awaiting, and nothing happens when
        // there is no gateway session.
        if (_pamForgetting || PamGatewaySession.Current is not { } pamSession) return;
        var openSessions = _openSessionCount?.Invoke() ?? 0;
        // The session warning appears only when sessions are open; saying No to either prompt
        // leaves everything as it was.
        if (openSessions > 0 && AppDialog.Show(
                LocalizationService.N("Sign out of the gateway? It ends the {0} session opened with this sign-in.|Sign out of the gateway? It ends the {0} sessions opened with this sign-in.", openSessions),
                LocalizationService.T("Sign out"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (AppDialog.Show(
                LocalizationService.T("Forget the gateway's certificate? You will be signed out; the next sign-in shows the certificate the gateway presents now — compare it with the gateway's console before you trust it."),
                LocalizationService.T("Forget the gateway's certificate"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _pamForgetting = true;
        try
        {
            // Calls are cancelled before the certificate is forgotten, so none can still be
            // running against the gateway's old trust.
            PamCalls.CancelAll();                                 // no call may outlive the gateway
            await PamGatewaySession.ForgetCertificateAsync(PamCertificatePins.Default, pamSession.Address);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Signing out regardless beats leaving the user signed in because this file would not write.
            AppLog.Write("pam", "forget certificate: " + ex.GetType().Name);
            AppDialog.Show(LocalizationService.T("Could not save: {0}", ex.Message), LocalizationService.T("Forget the gateway's certificate"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Sign-out happens even after a failed write; only the three caught exception types get
        // here, and any other error skips sign-out.
        SignOutConfirmed = true;
        PamSignOut_Click(sender, e);
    }

    /// <summary>Edit from a key row: selects the row's key and opens the same editor as the
    /// Edit button.</summary>
    private void AiKeyRow_Edit(object sender, RoutedEventArgs e)
    {
        // Rows bound to anything but an AiKey are ignored.
        if ((sender as FrameworkElement)?.DataContext is not Models.AiKey key) return;
        // The row is selected first because the Edit handler works on the list's selection.
        AiKeysList.SelectedItem = key;
        AiKeyEdit_Click(sender, e);
    }
}
