/*
 * Backs the settings window with a table of terminal preview colour palettes, a search index,
 * small text and brush helpers, and the database snapshot import. The search index walks a page's
 * visible logical tree and records one entry per label, tagged with the nearest enclosing setting
 * row and the most recent section heading. The section heading is threaded through the recursion
 * by reference, so it carries forward in walk order. The import runs as a strict sequence: pick a
 * file, enter its password, confirm, elevate, then run the import on a worker thread while the
 * window is locked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Each palette holds six #rrggbb strings in the order given by the tuple names, all parseable
    /// by BrushFromHex.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (string Color, string Text, string Prompt, string Directory, string Warning, string Error)> TerminalPreviewPalettes =
        new Dictionary<string, (string Color, string Text, string Prompt, string Directory, string Warning, string Error)> {
            ["classic"] = ("#000000", "#cccccc", "#00aa00", "#0000aa", "#aa5500", "#aa0000"),
            ["solarized-dark"] = ("#002b36", "#839496", "#859900", "#268bd2", "#b58900", "#dc322f"),
            ["dracula"] = ("#282a36", "#f8f8f2", "#50fa7b", "#bd93f9", "#f1fa8c", "#ff5555"),
            ["onedark"] = ("#282c34", "#abb2bf", "#98c379", "#61afef", "#e5c07b", "#e06c75"),
            ["light"] = ("#ffffff", "#333333", "#00a600", "#0225c7", "#999900", "#c91b00")
        };

    private static readonly int[] ClipboardClearChoices = [0, 10, 20, 30, 45, 60, 120, 300];

    // ── Search ──────────────────────────────────────────────

    // Parent of a node for the search walk: a combo item belongs to its combo,
    // visual elements prefer their visual parent.
    internal static DependencyObject? SearchParent(DependencyObject node) {
        // Item containers are attributed to the ItemsControl that generated them, not to their
        // popup's visual parents.
        if (node is ComboBoxItem item) {
            return ItemsControl.ItemsControlFromItemContainer(item);
        }
        // Prefers the visual parent and falls back to the logical one when VisualTreeHelper
        // returns null.
        if (node is Visual || node is Visual3D) {
            return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
        }
        // Content elements such as Runs are not Visuals, so only the logical parent applies.
        return LogicalTreeHelper.GetParent(node);
    }

    // Walks the visible logical tree of a settings page and adds one entry per
    // searchable label, attributed to the nearest enclosing setting row.
    private void IndexNode(DependencyObject node, FrameworkElement? row, List<SettingsSearchEntry> entries, string page, ref string section) {
        // Hidden, collapsed and non-FrameworkElement nodes end the walk for their whole subtree,
        // so only visible UI yields entries.
        if (node is not FrameworkElement element || element.Visibility != Visibility.Visible) {
            return;
        }
        // Combo and list boxes are pruned together with their items, so option texts produce no
        // entries.
        if (element is ComboBox || element is ListBox) {
            return;
        }
        // A SetSection-styled TextBlock is a heading. It sets section for everything visited after
        // it, which is why section is passed by ref, and it is not indexed itself.
        if (element is TextBlock heading) {
            Style? style = element.Style;
            if (style != null && style == (Style)FindResource("SetSection")) {
                section = TextOf(heading);
                return;
            }
        }
        // A SetField or SetBlock element becomes the row for itself and its descendants. Because
        // row is a value parameter, an inner row overrides the outer one only within its own
        // subtree.
        if (IsSettingRow(element)) {
            row = element;
        }
        // Labels outside any row are dropped. A string Header, a TextBlock's non-empty trimmed
        // text, or a CheckBox or Button string Content each add one entry.
        switch (element) {
            case HeaderedContentControl headered when headered.Header is string header && row != null:
                entries.Add(new SettingsSearchEntry(page, section, header, row));
                break;
            case TextBlock block:
                if (row != null) {
                    string text = TextOf(block);
                    if (!string.IsNullOrEmpty(text)) {
                        entries.Add(new SettingsSearchEntry(page, section, text, row));
                    }
                }
                break;
            case ContentControl content when content.Content is string label && row != null && element is CheckBox or Button:
                entries.Add(new SettingsSearchEntry(page, section, label, row));
                break;
        }
        // Children are still visited after an entry is added, so a headered control's content can
        // add entries of its own.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>()) {
            IndexNode(child, row, entries, page, ref section);
        }
    }

    internal static string TextOf(TextBlock block) {
        List<string> runs = [];
        CollectRuns(block.Inlines, runs);
        // Runs nested in Spans are joined without separators, so "Save " plus Bold("now") gives
        // "Save now". Other inlines such as LineBreak add nothing, and Text is used only when no
        // Run was found.
        string text = runs.Count > 0 ? string.Concat(runs) : block.Text ?? "";
        return text.Trim();
    }

    private static void CollectRuns(InlineCollection inlines, List<string> runs) {
        foreach (Inline inline in inlines) {
            if (inline is Run run) {
                runs.Add(run.Text);
            } else if (inline is Span span) {
                CollectRuns(span.Inlines, runs);
            }
        }
    }

    private bool IsSettingRow(FrameworkElement element) {
        Style? style = element.Style;
        // FindResource throws if either key is missing, so both styles must be resolvable from
        // this window.
        return style != null && (style == (Style)FindResource("SetField") || style == (Style)FindResource("SetBlock"));
    }

    // ── Helpers ─────────────────────────────────────────────

    internal static Brush BrushFromHex(string hex) {
        // A string ColorConverter cannot parse makes this throw.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    internal static Run ColoredRun(string text, string? hex = null) {
        // Without a hex colour the run keeps the inherited foreground.
        if (hex != null) {
            Run run = new(text);
            run.Foreground = BrushFromHex(hex);
            return run;
        }
        return new Run(text);
    }

    internal static string RememberedCountText(KnownHostsService.PinKind kind) {
        // Formats the current count for the given kind into the localized template.
        return LocalizationService.T("Remembered: {0}", new object[] { KnownHostsService.Count(kind) });
    }

    private void UnsubscribeVaultCreated(object? sender, EventArgs e) {
        MasterPasswordSetup.VaultCreated -= OnVaultCreated;
    }

    /// <summary>
    /// Case-insensitive substring heuristic: "Cascadia Code" matches on "Code" and "Consolas" on
    /// "Consol".
    /// </summary>
    internal static bool IsMonospaceName(string n) {
        return n.Contains("Mono", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Code", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Consol", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Courier", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Terminal", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Fixed", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Typewriter", StringComparison.OrdinalIgnoreCase);
    }

    // ── Database snapshot import ────────────────────────────

    private async void ImportDatabaseSnapshot_Click(object sender, RoutedEventArgs e) {
        OpenFileDialog dialog = new() {
            Title = LocalizationService.T("Import database snapshot"),
            Filter = $"{LocalizationService.T("FenneNex database snapshot")}|*.bcmsnapshot|{LocalizationService.T("All files")}|*.*",
            RestoreDirectory = true
        };
        // Each cancel or refusal up to elevation returns with nothing changed.
        if (dialog.ShowDialog() != true) return;
        DatabasePasswordDialog passwordDialog = new(
            LocalizationService.T("Import database snapshot"),
            LocalizationService.T("Enter the master password for this database snapshot."),
            LocalizationService.T("Import"), false, false, false) { Owner = this };
        if (passwordDialog.ShowDialog() != true) return;
        if (!ConfirmLeavingDatabase(
                LocalizationService.T("Importing this snapshot will replace the current database contents. Continue?")
                + "\n\n" + LocalizationService.T("You'll be signed out and asked to sign in to it."),
                LocalizationService.T("Import Database"))) return;
        if (!EnsureAdminNow()) return;
        string file = dialog.FileName;
        string password = passwordDialog.Password;
        // While the import runs, closing is cancelled, input is disabled and a wait cursor is
        // shown. The finally block undoes all three even when the import faults.
        CancelEventHandler blockClose = (_, args) => args.Cancel = true;
        Closing += blockClose;
        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        Task<string> import;
        try {
            import = Task.Run(() => DatabaseSnapshotBackupService.Import(_db, file, password));
            try {
                // Faults are swallowed here only so cleanup runs first. Awaiting the same task
                // again below rethrows them.
                await import;
            }
            catch (Exception) {
                // reported below, once the window is usable again
            }
        }
        finally {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            Closing -= blockClose;
        }
        try {
            // The result is the path where the previous database contents were saved.
            string previous = await import;
            DatabaseChanged = true;
            AppDialog.Show(
                LocalizationService.T("The previous contents of the database were saved to:\n{0}\nThe file opens with the password you typed for this snapshot.", new object[] { previous }),
                LocalizationService.T("Import Database"), MessageBoxButton.OK, MessageBoxImage.Information);
            // DialogResult true, together with DatabaseChanged, tells the opener that the database
            // was replaced.
            DialogResult = true;
            Close();
        }
        catch (Exception ex) {
            AppDialog.Show(
                LocalizationService.T("Could not import database snapshot:\n{0}", new object[] { ex.Message }),
                LocalizationService.T("Import Database"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Even after a failure, a detached sync state closes the window as changed, so the
            // opener reacts as it would to a replacement.
            if (_db.SyncDetached) {
                DatabaseChanged = true;
                DialogResult = true;
                Close();
            }
        }
    }
}
