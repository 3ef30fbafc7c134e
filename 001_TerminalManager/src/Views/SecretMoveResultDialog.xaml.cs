/*
 * Shows the outcome of moving stored passwords under the master password: a headline, an optional
 * line about what changed, an optional backup row, and up to three lists of values left behind.
 * The constructor fills each list through BuildRow. BuildRow records every row's state text and
 * buttons in _rows. Its buttons call the delegates supplied in SecretMoveActions. After a
 * successful action, Settle disables the buttons of every row for that value. Rows are matched to
 * catalogue details by slot and id, with a placeholder used when no match exists.
 */
using System.IO;
using System.Windows;
using TerminalManager.Services;
using Loc = TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Views;

/// <summary>
/// What the move found and left behind, with a way to deal with what it left behind.
/// </summary>
public partial class SecretMoveResultDialog : Window
{
    /// <summary>
    /// Supplied delegates, any of which may be null; a null EnterAgain or Clear means that button
    /// is never created, and a null ShowInFolder makes the backup button open Explorer itself.
    /// </summary>
    private readonly SecretMoveActions _actions;

    public SecretMoveResultDialog(
        SecretMoveView view, IReadOnlyList<SecretRowInfo> rows, SecretMoveActions actions)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _actions = actions;
        Title = Loc.T("Passwords under the master password");

        HeadText.Text = SecretMoveText.Headline(view);
        // When not one value was migrated, the headline box uses the warning brushes; any migrated
        // value switches it to the success brushes.
        bool standingBy = view.Migrated == 0;
        HeadIconBox.Background = (System.Windows.Media.Brush)FindResource(
            standingBy ? "Brush.WarningTonalBg" : "Brush.SuccessTonalBg");
        HeadIcon.Foreground = (System.Windows.Media.Brush)FindResource(
            standingBy ? "Brush.WarningTonalFg" : "Brush.Success");

        // A null result leaves ChangedText with the visibility it has in the XAML.
        string? changed = SecretMoveText.AfterSealLine(view);
        if (changed is not null)
        {
            ChangedText.Text = changed;
            ChangedText.Visibility = Visibility.Visible;
        }

        if (!string.IsNullOrWhiteSpace(view.BackupPath))
        {
            BackupText.Text = SecretMoveText.BackupText(view.BackupKind, view.BackupPath);
            Localization.LocalizationService.SetSkip(BackupText, true);
            ShowBackupBtn.Content = Loc.T("Show in folder");
            // Stored for ShowBackup_Click; when the view has no path this stays unset and the
            // click handler returns at once.
            BackupPath = view.BackupPath;
            BackupRow.Visibility = Visibility.Visible;
        }

        // Keyed by (Slot, Id); ToDictionary throws if two rows share the same pair.
        var info = rows.ToDictionary(r => (r.Slot, r.Id));

        if (view.Damaged.Count > 0)
        {
            UnreadableBox.Visibility = Visibility.Visible;
            UnreadableHeading.Text = Loc.T("Cannot be read on this computer: {0}", view.Damaged.Count);
            UnreadableHint.Text = Loc.T("They were saved by another computer or user, or are damaged. "
                + "Enter each password again here, or clear it. Nothing is cleared unless you choose it.");
            // Unreadable values get both buttons, with Clear in the default style.
            foreach (var r in view.Damaged)
                UnreadableRows.Children.Add(BuildRow(Lookup(info, r), r.Reason, actionable: true));
        }

        if (view.ByAnotherComputer.Count > 0)
        {
            ForeignBox.Visibility = Visibility.Visible;
            ForeignHeading.Text = Loc.T("Cannot be read on this computer yet: {0}",
                view.ByAnotherComputer.Count);
            ForeignHint.Text = Loc.T("Saved by another computer: it moves them under the master "
                + "password when it is next unlocked. Clear only if that computer is gone.");
            // clearIsSecondary gives Clear the secondary style here, since the other computer can
            // still move these values itself.
            foreach (var r in view.ByAnotherComputer)
                ForeignRows.Children.Add(BuildRow(Lookup(info, r), r.Reason, actionable: true,
                    clearIsSecondary: true));
        }

        if (view.NotCovered.Count > 0)
        {
            NotCoveredBox.Visibility = Visibility.Visible;
            NotCoveredHeading.Text = Loc.T("Not moved yet: {0}", view.NotCovered.Count);
            // Listed for information only: actionable is false, so these rows get no buttons at
            // all.
            foreach (var r in view.NotCovered)
                NotCoveredRows.Children.Add(BuildRow(Lookup(info, r), r.Reason, actionable: false));
        }

        CloseBtn.Content = Loc.T("Close");
        Loaded += (_, _) => CloseBtn.Focus();
    }

    /// <summary>
    /// State is the row's reason TextBlock, which the click handlers overwrite with results. Enter
    /// and Clear are null when that button was not created.
    /// </summary>
    internal sealed record RowControls(
        SecretRowInfo Info, System.Windows.Controls.TextBlock State,
        System.Windows.Controls.Button? Enter, System.Windows.Controls.Button? Clear);

    internal IReadOnlyList<RowControls> Rows => _rows;

    private readonly List<RowControls> _rows = [];

    private string BackupPath { get; }

    /// <summary>
    /// Builds a two-column grid with the wrapped name and reason on the left (star width) and, for
    /// actionable rows, a button panel on the right (auto width).
    /// </summary>
    private UIElement BuildRow(SecretRowInfo info, string reason, bool actionable,
        bool clearIsSecondary = false)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        { Width = System.Windows.GridLength.Auto });

        var text = new System.Windows.Controls.StackPanel();
        var head = new System.Windows.Controls.TextBlock
        {
            Text = SecretMoveText.RowText(info), FontSize = 12, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextPrimary"),
        };
        Localization.LocalizationService.SetSkip(head, true);
        var why = new System.Windows.Controls.TextBlock
        {
            Text = SecretMoveText.Reason(reason), FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
        };
        text.Children.Add(head);
        text.Children.Add(why);
        grid.Children.Add(text);

        System.Windows.Controls.Button? enter = null;
        System.Windows.Controls.Button? clear = null;
        if (actionable)
        {
            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            // A row the user may not edit gets no buttons, only a note appended to its reason; the
            // empty button panel is still placed in column 1.
            if (!info.CanEdit)
            {
                why.Text += " - " + Loc.T("You may not edit this row.");
            }
            else
            {
                // Rows from the "ai_keys" table are never offered Enter again, even when the
                // delegate exists; they can only be cleared.
                if (_actions.EnterAgain != null && info.Table != "ai_keys")
                {
                    enter = new System.Windows.Controls.Button
                        { Content = Loc.T("Enter again"), Style = (Style)FindResource("DefaultBtn"),
                          Margin = new Thickness(0, 0, 8, 0) };
                    enter.Click += async (_, _) => await EnterAgain_Click(info, why);
                    buttons.Children.Add(enter);
                }
                if (_actions.Clear != null)
                {
                    clear = new System.Windows.Controls.Button
                        { Content = Loc.T("Clear"),
                          Style = (Style)FindResource(clearIsSecondary ? "SecondaryBtn" : "DefaultBtn") };
                    clear.Click += (_, _) => Clear_Click(info, why);
                    buttons.Children.Add(clear);
                }
            }
            System.Windows.Controls.Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
        }

        // Every row is recorded, even one without buttons, so Settle can reach all rows that show
        // the same value.
        _rows.Add(new RowControls(info, why, enter, clear));
        return grid;
    }

    /// <summary>
    /// Writes the result only to the row that was clicked. It disables the buttons of every
    /// recorded row whose Info equals info, so a value listed in more than one section cannot be
    /// acted on twice.
    /// </summary>
    private void Settle(SecretRowInfo info, System.Windows.Controls.TextBlock state, string text)
    {
        state.Text = text;
        foreach (var r in _rows.Where(r => r.Info == info))
        {
            if (r.Enter is not null) r.Enter.IsEnabled = false;
            if (r.Clear is not null) r.Clear.IsEnabled = false;
        }
    }

    private async Task EnterAgain_Click(SecretRowInfo info,
        System.Windows.Controls.TextBlock state)
    {
        // The finally block brings this window back to the front after the delegate returns or
        // throws, as long as it is still shown.
        bool entered;
        try { entered = await _actions.EnterAgain!(info); }
        finally { if (IsVisible) Activate(); }
        // A cancelled entry changes nothing and leaves the buttons enabled.
        if (!entered)
            return;
        // Entered but still unreadable: the same remedies as before, with no claim of a result.
        if (_actions.StillUnreadable != null && !_actions.StillUnreadable(info))
            Settle(info, state, Loc.T("Entered again"));
    }

    private void Clear_Click(SecretRowInfo info, System.Windows.Controls.TextBlock state)
    {
        // The confirmation defaults to No, and any answer but Yes aborts. An empty name is shown
        // as the not-in-catalogue text.
        if (AppDialog.ShowChoice(this, Loc.T(
                "Clear the {0} of \"{1}\"? It cannot be read on this computer. It will be emptied for "
                + "everyone who uses this database, and this cannot be undone.",
                SecretMoveText.Kind(info.Slot),
                info.Name.Length == 0 ? Loc.T("(not in the catalogue)") : info.Name),
            Loc.T("Clear"), MessageBoxImage.Warning, Loc.T("Clear"), Loc.T("Cancel"),
            MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Cleared and NoLongerUnreadable settle the row and disable its buttons. NotAllowed,
        // WindowOutOfDate and any other outcome only rewrite the row's text and leave its buttons
        // enabled.
        switch (_actions.Clear!(info))
        {
            case SecretClearOutcome.Cleared:
                Settle(info, state, Loc.T("Cleared"));
                break;
            case SecretClearOutcome.NotAllowed:
                state.Text = Loc.T("You may not edit this row.");
                break;
            case SecretClearOutcome.NoLongerUnreadable:
                Settle(info, state, Loc.T("This value can be read now; nothing was cleared."));
                break;
            case SecretClearOutcome.WindowOutOfDate:
                state.Text = Loc.T("This window is out of date: open it again.");
                break;
            default:
                state.Text = Loc.T("The value could not be cleared.");
                break;
        }
    }

    /// <summary>
    /// If the catalogue has no entry for the slot and id, a placeholder is built with the slot's
    /// table from LocalSecretMove.TableOf and an empty name. Clear_Click then shows that empty name
    /// as the not-in-catalogue text.
    /// </summary>
    private static SecretRowInfo Lookup(IReadOnlyDictionary<(string, int), SecretRowInfo> rows,
        SecretMoveRow row) => rows.TryGetValue((row.Slot, row.Id), out var info)
        ? info
        : new SecretRowInfo(row.Slot, LocalSecretMove.TableOf(row.Slot), row.Id, "", null, false, true,
            null);

    /// <summary>
    /// A supplied ShowInFolder delegate takes precedence. Otherwise Explorer is started directly,
    /// and the path is wrapped in quotes so spaces survive.
    /// </summary>
    private void ShowBackup_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(BackupPath))
            return;
        if (_actions.ShowInFolder != null)
        {
            _actions.ShowInFolder(BackupPath);
            return;
        }
        try
        {
            // Select the file itself when it still exists; otherwise at least open its folder.
            if (File.Exists(BackupPath))
                System.Diagnostics.Process.Start("explorer.exe",
                    "/select,\"" + BackupPath + "\"");
            else
            {
                // GetDirectoryName returns null for a root path, and nothing is opened when the
                // folder is missing too.
                string? folder = Path.GetDirectoryName(BackupPath);
                if (folder != null && Directory.Exists(folder))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so neither the message nor the backup path
            // reaches the log.
            AppLog.Write("vault", "showing the copy in its folder failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Closing needs no result value; the row actions have already been carried out through the
    /// delegates.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
