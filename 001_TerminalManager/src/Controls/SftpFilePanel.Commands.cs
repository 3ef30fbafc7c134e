/*
 * Routes toolbar, menu, keyboard and mouse commands of a two-pane file panel to the matching local
 * or remote handler, choosing by the shared _activePane field. Navigation goes through
 * ListLocalAsync and ListAsync, with back/forward stacks and a _historyNavigation flag set for the
 * duration of each history listing call. Selection tools (invert, same extension, find, compare)
 * work on whichever ListView is active. View toggles write settings through
 * SettingsWrite.TryUpdate and re-list or re-show panels. Synchronization uploads or downloads the
 * differing entries after a confirmation dialog, and menu helpers gate items by the _pam file
 * policy and the clipboard state.
 */
using System;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using Npgsql;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using PamGateway = TerminalManager.Services.PamGateway;
using TerminalManager.Views;

namespace TerminalManager.Controls;

/// <summary>
/// A panel that shows one host's remote filesystem over SFTP/FTP alongside
/// the local filesystem.
/// </summary>
public partial class SftpFilePanel : UserControl, IDisposable
{
    /// <summary>
    /// Finds the row to toggle through a chain of fallbacks: the row holding keyboard focus, then
    /// the selected item's row, then the first row. When advance is true, focus then moves to the
    /// next row.
    /// </summary>
    private void ToggleFocusedSelection(bool advance)
    {
        ListView lv = ActiveList();
        ListViewItem? item = null;
        if (Keyboard.FocusedElement is DependencyObject focused)
        {
            // Returns null when focus is outside this list, which leaves the fallbacks below to
            // find a row.
            item = ItemsControl.ContainerFromElement(lv, focused) as ListViewItem;
        }
        if (item == null && lv.SelectedItem is object selected)
        {
            // ContainerFromItem returns null for items whose row has not been generated, for
            // example a virtualized row scrolled out of view.
            item = lv.ItemContainerGenerator.ContainerFromItem(selected) as ListViewItem;
        }
        if (item == null && lv.Items.Count > 0)
        {
            item = lv.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
        }
        // No row container could be found, for example on an empty list, so there is nothing to
        // toggle.
        if (item == null)
        {
            return;
        }

        // The index is read before the toggle so the next row can be found from it.
        int index = lv.ItemContainerGenerator.IndexFromContainer(item);
        item.IsSelected = !item.IsSelected;
        // On the last row the toggle still happens, but focus stays put because there is no row
        // after it.
        if (advance && index + 1 < lv.Items.Count)
        {
            // Scrolling first gives the next row a chance to be generated. If ContainerFromIndex
            // still returns null, the toggle stands but focus does not move.
            lv.ScrollIntoView(lv.Items[index + 1]);
            if (lv.ItemContainerGenerator.ContainerFromIndex(index + 1) is ListViewItem nextItem)
            {
                nextItem.Focus();
            }
        }
    }

    // ===========================================================================
    // Toolbar button handlers
    // ===========================================================================

    private void ActiveOpen_Click(object sender, RoutedEventArgs e)
    {
        // Each Active* handler below pairs a local handler with its remote counterpart and picks
        // one by _activePane.
        if (_activePane == ActivePane.Local)
        {
            OpenLocal_Click(sender, e);
        }
        else
        {
            OpenRemote_Click(sender, e);
        }
    }

    private void ActiveEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            EditLocal_Click(sender, e);
        }
        else
        {
            EditRemote_Click(sender, e);
        }
    }

    /// <summary>
    /// The transfer runs from the active pane toward the other one, so the same button works as
    /// both upload and download.
    /// </summary>
    private void ActiveTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            Upload_Click(sender, e);       // upload local → remote
        }
        else
        {
            Download_Click(sender, e);     // download remote → local
        }
    }

    private async void ActiveMoveTransfer_Click(object sender, RoutedEventArgs e)
    {
        // This is the only Active* command with no pane branch here. QueueMoveTransferAsync is
        // awaited inside an async void handler.
        await QueueMoveTransferAsync();
    }

    private void ActiveRename_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            RenameLocal_Click(sender, e);
        }
        else
        {
            Rename_Click(sender, e);
        }
    }

    private void ActiveDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            DeleteLocal_Click(sender, e);
        }
        else
        {
            Delete_Click(sender, e);
        }
    }

    private void ActiveNewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            NewFolderLocal_Click(sender, e);
        }
        else
        {
            NewFolder_Click(sender, e);
        }
    }

    private void ActiveNewFile_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            NewFileLocal_Click(sender, e);
        }
        else
        {
            NewFile_Click(sender, e);
        }
    }

    private void ActiveProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane == ActivePane.Local)
        {
            PropertiesLocal_Click(sender, e);
        }
        else
        {
            PropertiesRemote_Click(sender, e);
        }
    }

    private void LocalOpenMenu_Click(object sender, RoutedEventArgs e)
    {
        // The context menu sets the pane first so that later Active* commands and selection tools
        // act on the pane this menu came from.
        SetActivePane(ActivePane.Local);
        OpenLocal_Click(sender, e);
    }

    private void RemoteOpenMenu_Click(object sender, RoutedEventArgs e)
    {
        SetActivePane(ActivePane.Remote);
        OpenRemote_Click(sender, e);
    }

    // ===========================================================================
    // Quick-access button handlers
    // ===========================================================================

    /// <summary>Local quick-access: Home — navigate to user profile directory.</summary>
    private async void LocalHome_Click(object sender, RoutedEventArgs e)
    {
        await ListLocalAsync(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>Local quick-access: Root — navigate to drive root.</summary>
    private async void LocalRoot_Click(object sender, RoutedEventArgs e)
    {
        // Passes null instead of a path, which leaves ListLocalAsync to decide what a null path
        // lists.
        await ListLocalAsync(null);
    }

    /// <summary>Remote quick-access: Home — navigate to the session's starting directory.</summary>
    private async void RemoteHome_Click(object sender, RoutedEventArgs e)
    {
        // _remoteHome holds the directory that the Home button returns to on the remote side.
        await ListAsync(_remoteHome);
    }

    /// <summary>Remote quick-access: Root — navigate to remote root (/).</summary>
    private async void RemoteRoot_Click(object sender, RoutedEventArgs e)
    {
        await ListAsync("/");
    }

    // ===========================================================================
    // Back / Forward navigation
    // ===========================================================================

    private async void LocalBack_Click(object sender, RoutedEventArgs e)
    {
        // Back pops its target and pushes the current path onto the forward stack. Example: back
        // holds [A, B] with B on top and the current path is C, so Back lists B and forward
        // becomes [C].
        if (_localBack.Count == 0) return;
        var target = _localBack.Pop();
        // An empty local path is not pushed, so the history never holds blank entries.
        if (!string.IsNullOrEmpty(_localPath)) _localForward.Push(_localPath);
        // The flag is set only while the listing call runs. The finally block clears it even if
        // the listing throws.
        _historyNavigation = true;
        try { await ListLocalAsync(target); }
        finally { _historyNavigation = false; }
    }

    private async void LocalForward_Click(object sender, RoutedEventArgs e)
    {
        if (_localForward.Count == 0) return;
        var target = _localForward.Pop();
        // This mirrors LocalBack_Click: Forward pops its target and pushes the current path onto
        // the back stack.
        if (!string.IsNullOrEmpty(_localPath)) _localBack.Push(_localPath);
        _historyNavigation = true;
        try { await ListLocalAsync(target); }
        finally { _historyNavigation = false; }
    }

    private async void RemoteBack_Click(object sender, RoutedEventArgs e)
    {
        if (_remoteBack.Count == 0) return;
        var target = _remoteBack.Pop();
        // Unlike the local side, the remote current path is pushed even if it is empty.
        _remoteForward.Push(_currentPath);
        _historyNavigation = true;
        try { await ListAsync(target); }
        finally { _historyNavigation = false; }
    }

    private async void RemoteForward_Click(object sender, RoutedEventArgs e)
    {
        if (_remoteForward.Count == 0) return;
        var target = _remoteForward.Pop();
        _remoteBack.Push(_currentPath);
        _historyNavigation = true;
        try { await ListAsync(target); }
        finally { _historyNavigation = false; }
    }

    // ===========================================================================
    // Path text box Enter key
    // ===========================================================================

    private async void LocalPathText_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter triggers a listing. Marking the event handled stops the key from routing
        // further. Trim drops stray spaces pasted around a path.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await ListLocalAsync(LocalPathText.Text.Trim());
    }

    private async void RemotePathText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await ListAsync(PathText.Text.Trim());
    }

    // ===========================================================================
    // Copy directory path buttons
    // ===========================================================================

    private void CopyLocalDirectory_Click(object sender, RoutedEventArgs e)
    {
        // Copies the directory the pane is showing, not the selected entries.
        ClipboardHelper.SetText(_localPath);
    }

    private void CopyRemoteDirectory_Click(object sender, RoutedEventArgs e)
    {
        ClipboardHelper.SetText(_currentPath);
    }

    // ===========================================================================
    // Selection button handlers (work on the active pane)
    // ===========================================================================

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        ActiveList().SelectAll();
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        ActiveList().UnselectAll();
    }

    private void InvertSelection_Click(object sender, RoutedEventArgs e)
    {
        var list = ActiveList();
        // Selection is flipped on the items themselves, so rows scrolled out of view are included.
        var selected = new HashSet<object>(list.SelectedItems.Cast<object>(), ReferenceEqualityComparer.Instance);
        // Selection is cleared only after the old one has been captured. The reference comparer
        // tracks each entry object by identity, so two entries that compare equal stay distinct.
        // Example: with five rows and two selected, the other three end up selected.
        list.UnselectAll();
        for (int i = 0; i < list.Items.Count; i++)
        {
            if (!selected.Contains(list.Items[i]))
            {
                list.SelectedItems.Add(list.Items[i]);
            }
        }
    }

    private void SelectSameExtension_Click(object sender, RoutedEventArgs e)
    {
        var list = ActiveList();
        // SelectedItem is the first selected entry. Its extension becomes the pattern, including
        // the dot, for example ".txt".
        object? focusedItem = list.SelectedItem;
        string extension = focusedItem is RemoteEntry rEntry
            ? Path.GetExtension(rEntry.Name)
            : (focusedItem is LocalFileEntry lEntry ? Path.GetExtension(lEntry.Name) : "");
            
        // An entry with no extension, or no selection at all, leaves the selection unchanged.
        if (string.IsNullOrEmpty(extension)) return;

        // Matches are added to the existing selection rather than replacing it. The comparison
        // ignores case, so "A.TXT" matches ".txt".
        foreach (var item in list.Items)
        {
            // Items that are neither entry type get an empty name. Such a name never matches,
            // because extension is non-empty at this point.
            string name = item is RemoteEntry r ? r.Name : (item is LocalFileEntry l ? l.Name : "");
            if (string.Equals(Path.GetExtension(name), extension, StringComparison.OrdinalIgnoreCase))
            {
                list.SelectedItems.Add(item);
            }
        }
    }

    /// <summary>Returns the file list for the currently active pane.</summary>
    private ListView ActiveList() =>
        _activePane == ActivePane.Local ? LocalFilesList : FilesList;

    // ===========================================================================
    // Refresh button handlers (work on the active pane)
    // ===========================================================================

    private async void RefreshActive_Click(object sender, RoutedEventArgs e)
    {
        // Refresh re-lists the active pane's current directory and leaves the other pane as it is.
        if (_activePane == ActivePane.Local)
            await ListLocalAsync(_localPath);
        else
            await ListAsync(_currentPath);
    }

    private async void ShowHidden_Click(object sender, RoutedEventArgs e)
    {
        // The field takes the checkbox state first. The lambda passed to TryUpdate flips both the
        // field and the checkbox back.
        _showHidden = ShowHiddenMenuItem.IsChecked;
        bool saved = SettingsWrite.TryUpdate(s => s.SftpShowHiddenFiles = _showHidden, "Settings", () =>
        {
            _showHidden = !_showHidden;
            ShowHiddenMenuItem.IsChecked = _showHidden;
        });
        // When the setting is not saved, neither pane is re-listed.
        if (!saved) return;
        // Both panes are re-listed because the hidden-files flag applies to local and remote
        // listings alike.
        await ListLocalAsync(_localPath);
        await ListAsync(_currentPath);
    }

    private void ShowQueue_Click(object sender, RoutedEventArgs e)
    {
        UpdateQueueVisibility();
    }

    /// <summary>Toolbar Queue button — same behaviour as the View-menu checkbox toggle.</summary>
    private void QueueToolbar_Click(object sender, RoutedEventArgs e)
    {
        // The toolbar flips the menu checkbox itself, so the menu and the button share one state.
        ShowQueueMenuItem.IsChecked = !ShowQueueMenuItem.IsChecked;
        UpdateQueueVisibility();
    }

    private void UpdateQueueVisibility()
    {
        bool showQueue = ShowQueueMenuItem.IsChecked;
        // The queue panel and the hotkey bar take turns: exactly one of them is visible.
        TransferPanel.Visibility = showQueue ? Visibility.Visible : Visibility.Collapsed;
        HotkeyBar.Visibility = showQueue ? Visibility.Collapsed : Visibility.Visible;
        // A resource reference, rather than a fixed brush, lets the button background follow theme
        // resource changes.
        QueueToolbarButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, showQueue ? "Brush.PrimaryTint" : "Brush.SecondaryBg");
    }

    private void ShowTransferOptions_Click(object sender, RoutedEventArgs e)
    {
        bool show = ShowTransferOptionsMenuItem.IsChecked;
        // Only the setting is written here. The lambda sets the checkbox back to its previous
        // state.
        SettingsWrite.TryUpdate(s => s.SftpShowTransferOptions = show, "Settings", () => ShowTransferOptionsMenuItem.IsChecked = !show);
    }

    private void SyncBrowsing_Click(object sender, RoutedEventArgs e)
    {
        // The menu click only reads the checkbox. ToggleSyncBrowsing_Click below also flips it and
        // reports the new state in the status bar.
        _synchronizeBrowsing = SyncBrowsingMenuItem.IsChecked;
    }

    private void ToggleSyncBrowsing_Click(object sender, RoutedEventArgs e)
    {
        SyncBrowsingMenuItem.IsChecked = !SyncBrowsingMenuItem.IsChecked;
        _synchronizeBrowsing = SyncBrowsingMenuItem.IsChecked;
        SetStatus(_synchronizeBrowsing
            ? LocalizationService.T("Synchronized browsing enabled.")
            : LocalizationService.T("Synchronized browsing disabled."));
    }

    private void CompareDirectories_Click(object sender, RoutedEventArgs e)
    {
        LocalFilesList.UnselectAll();
        FilesList.UnselectAll();
        // Names are grouped case-insensitively and the first entry of each group is kept. This way
        // names that differ only by case, such as "a.txt" and "A.TXT", don't make ToDictionary
        // throw on a duplicate key.
        var local = _localEntries.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var remote = _entries.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _localEntries)
        {
            // An entry is selected when the other pane lacks its name, when one side is a folder
            // and the other a file, or when two files differ in length. Folders are matched by
            // name and kind only, and modification times are ignored. Example: local "x.log" of
            // 100 bytes against remote "x.log" of 120 bytes selects both.
            if (!remote.TryGetValue(entry.Name, out var other) || entry.IsDirectory != other.IsDirectory || (!entry.IsDirectory && entry.Length != other.Length))
            {
                LocalFilesList.SelectedItems.Add(entry);
            }
        }
        foreach (var entry in _entries)
        {
            if (!local.TryGetValue(entry.Name, out var other) || entry.IsDirectory != other.IsDirectory || (!entry.IsDirectory && entry.Length != other.Length))
            {
                FilesList.SelectedItems.Add(entry);
            }
        }
        SetStatus(LocalizationService.T("Directory comparison selected items that are missing or have a different size."));
    }

    private async void SynchronizeDirectories_Click(object sender, RoutedEventArgs e)
    {
        // Without a remote connection or a local path, the handler returns without showing a
        // message.
        if (!IsRemoteConnected || string.IsNullOrEmpty(_localPath)) return;
        var local = _localEntries.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var remote = _entries.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        // Only one direction runs per call, chosen by the active pane. Entries that exist only in
        // the inactive pane are therefore not copied.
        if (_activePane == ActivePane.Local)
        {
            var toUpload = _localEntries
                .Where(x => !remote.TryGetValue(x.Name, out var other) || x.IsDirectory != other.IsDirectory || (!x.IsDirectory && x.Length != other.Length))
                .ToList();
            // An empty difference list reports a match instead of showing the dialog.
            if (toUpload.Count == 0)
            {
                SetStatus(LocalizationService.T("Directories already match by name and size."));
                return;
            }
            var answer = AppDialog.Show(
                LocalizationService.N(
                    "Upload {0} missing or different item from the local panel? No files will be deleted.|Upload {0} missing or different items from the local panel? No files will be deleted.",
                    toUpload.Count),
                LocalizationService.T("Synchronize"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                await UploadEntriesAsync(toUpload, false);
            }
        }
        else
        {
            // Uses the same difference rule as the upload branch, with the two panes swapped.
            var toDownload = _entries
                .Where(x => !local.TryGetValue(x.Name, out var other) || x.IsDirectory != other.IsDirectory || (!x.IsDirectory && x.Length != other.Length))
                .ToList();
            if (toDownload.Count == 0)
            {
                SetStatus(LocalizationService.T("Directories already match by name and size."));
                return;
            }
            var answer = AppDialog.Show(
                LocalizationService.N(
                    "Download {0} missing or different item from the remote panel? No files will be deleted.|Download {0} missing or different items from the remote panel? No files will be deleted.",
                    toDownload.Count),
                LocalizationService.T("Synchronize"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                await DownloadEntriesAsync(toDownload, false);
            }
        }
    }

    private void FindFiles_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled or blank prompt becomes an empty string, and the handler returns.
        string pattern = TextPromptDialog.Ask(this, LocalizationService.T("Find files"),
            LocalizationService.T("File name contains:"), "")?.Trim() ?? "";
        if (pattern.Length == 0) return;
        var list = ActiveList();
        // Unlike the same-extension selection, the search replaces the current selection.
        list.UnselectAll();
        foreach (var item in list.Items)
        {
            string name = item is RemoteEntry r ? r.Name : (item is LocalFileEntry l ? l.Name : "");
            // The search is a case-insensitive substring match, so "log" matches "Changelog.md".
            if (name.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                list.SelectedItems.Add(item);
            }
        }
        if (list.SelectedItems.Count > 0)
        {
            // Brings the first match into view. The status line below reports the count even when
            // it is zero.
            list.ScrollIntoView(list.SelectedItems[0]!);
        }
        SetStatus(LocalizationService.N(
            "Found {0} item in the current directory.|Found {0} items in the current directory.",
            list.SelectedItems.Count));
    }

    private void CommanderHelp_Click(object sender, RoutedEventArgs e)
    {
        // The shortcut list is one fixed string, localized as a single block.
        AppDialog.Show(
            LocalizationService.T(
                "Tab  Switch panel\n" +
                "F2  Rename\n" +
                "F4  Edit\n" +
                "F5  Copy / transfer\n" +
                "F6  Move / transfer and delete\n" +
                "F7  New directory\n" +
                "F8  Delete\n" +
                "F9 / Alt+Enter  Properties\n" +
                "Space / Insert  Toggle selection\n" +
                "Backspace  Parent directory\n" +
                "Alt+Left / Alt+Right  History\n" +
                "Ctrl+C / Ctrl+X / Ctrl+V  Copy, cut, paste\n" +
                "Ctrl+R  Refresh\n" +
                "Ctrl+A  Select all"),
            LocalizationService.T("Commander keyboard shortcuts"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PropertiesLocal_Click(object sender, RoutedEventArgs e)
    {
        // Runs only for a selected local entry that is not the parent row. Folders show "—" in
        // place of a size.
        if (LocalFilesList.SelectedItem is not LocalFileEntry entry || entry.IsParent) return;
        AppDialog.Show(
            LocalizationService.T("Name: {0}\nPath: {1}\nType: {2}\nSize: {3}\nModified: {4}",
                entry.Name, entry.FullName,
                entry.IsDirectory ? LocalizationService.T("Folder") : entry.TypeDisplay,
                entry.IsDirectory ? "—" : FormatSize(entry.Length),
                entry.Modified),
            LocalizationService.T("Properties"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ===========================================================================
    // Context menu handlers
    // ===========================================================================

    // --- Remote context menu handlers ---

    private void FilesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Any mouse-down on the remote list makes the remote pane active. Clicks on a column
        // header then stop here so sorting is left alone.
        SetActivePane(ActivePane.Remote);
        if (FileListSort.IsInColumnHeader(e.OriginalSource))
        {
            return;
        }
        if (ItemsControl.ContainerFromElement(FilesList, e.OriginalSource as DependencyObject) is ListViewItem item)
        {
            // Records where a possible drag began and which entries it would carry.
            _remoteDragStart = e.GetPosition(null);
            // Pressing on a row that is already part of a multi-row selection captures every
            // selected entry except the parent row. Otherwise only the clicked entry is captured.
            bool preservingSelection = item.IsSelected && FilesList.SelectedItems.Count > 1;
            _remoteDragSelection = preservingSelection
                ? FilesList.SelectedItems.Cast<RemoteEntry>().Where(x => !x.IsParent).ToList()
                : item.DataContext is RemoteEntry entry ? [entry] : null;
            // Without Shift or Ctrl, marking the event handled stops the ListView's own click
            // handling, which would collapse the selection to the clicked row. The multi-row drag
            // can then start.
            if (preservingSelection
                && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == 0)
            {
                item.Focus();
                e.Handled = true;
            }
        }
        else
        {
            // Empty area: start a rubber-band selection.
            BeginRubberBand(FilesList, e);
        }
    }

    private void FilesList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DeselectIfEmpty(FilesList, e);
    }

    private void LocalFilesList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DeselectIfEmpty(LocalFilesList, e);
    }

    private static void DeselectIfEmpty(ListView lv, MouseButtonEventArgs e)
    {
        // A right-click that lands on no row clears the selected item, so a context menu opened
        // there acts on no entry.
        if (ItemsControl.ContainerFromElement(lv, e.OriginalSource as DependencyObject) is not ListViewItem)
        {
            lv.SelectedItem = null;
        }
    }

    // ===========================================================================
    // Utility
    // ===========================================================================

    private static MenuItem MI(string header, RoutedEventHandler onClick, string? shortcut = null, bool isDefault = false)
    {
        // InputGestureText only displays the shortcut next to the header and binds no key.
        // isDefault renders the item semibold.
        var item = new MenuItem
        {
            Header = header,
            InputGestureText = shortcut ?? string.Empty,
            FontWeight = isDefault ? FontWeights.SemiBold : FontWeights.Normal,
        };
        item.Click += onClick;
        return item;
    }

    /// <summary>Disables the menu item when the file policy allows none of its file actions.</summary>
    private MenuItem PamGated(MenuItem item, params PamGateway.PamFileAction[] actions)
    {
        // With no policy loaded, the item's enabled state is left as it is.
        var policy = _pam;
        if (policy != null)
        {
            // The item stays enabled if at least one listed action is allowed. Called with no
            // actions, Any returns false and the item is disabled.
            item.IsEnabled = actions.Any(policy.Allows);
        }

        return item;
    }

    /// <summary>Permission needed for pasting the current clipboard into a pane.</summary>
    private PamGateway.PamFileAction? PasteAction(bool remotePane)
    {
        // Local clipboard entries take precedence over remote ones. Pasting them into the remote
        // pane needs MoveLocalToRemote for a cut or Upload for a copy, while pasting into the
        // local pane needs no permission.
        if (_clipboardLocalEntries is { Count: > 0 })
        {
            return remotePane
                ? _clipboardCut ? PamGateway.PamFileAction.MoveLocalToRemote : PamGateway.PamFileAction.Upload
                : null;
        }

        if (_clipboardRemoteEntries is { Count: > 0 })
        {
            // Remote clipboard entries pasted into the remote pane need Rename for a cut or
            // CopyOnServer for a copy. Into the local pane they need MoveRemoteToLocal for a cut
            // or Download for a copy.
            return remotePane
                ? _clipboardCut ? PamGateway.PamFileAction.Rename : PamGateway.PamFileAction.CopyOnServer
                : _clipboardCut ? PamGateway.PamFileAction.MoveRemoteToLocal : PamGateway.PamFileAction.Download;
        }

        // With no clipboard entries held here, the remote pane requires Upload and the local pane
        // requires nothing.
        return remotePane ? PamGateway.PamFileAction.Upload : null;
    }
}
