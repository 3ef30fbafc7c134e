/*
 * Drives the local side of a two-pane file panel: it lists drives or a folder off the UI thread,
 * keeps back and forward history, mirrors navigation onto the remote pane when synchronized
 * browsing is on, and routes keyboard shortcuts to pane actions. ListLocalAsync is the single way
 * a local folder gets shown, and double-click, Up, Refresh and Open all call it. A generation
 * counter lets only the newest listing update the UI. Selection changes refresh the status text
 * and the enabled buttons. Copy and cut store entries in panel fields, and paste then picks local
 * copy or move, upload, download or remote copy or move from the source and the active pane.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Services;
using PamGateway = TerminalManager.Services.PamGateway;
using Loc = TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Controls;

public partial class SftpFilePanel
{
    /// <summary>
    /// Anchors a drive reference that has no separator after the colon,
    /// such as "c:" or "c:Tools\Foo", at the drive root ("c:\", "c:\Tools\Foo").
    /// Paths that already carry a separator, UNC targets and ordinary
    /// relative or remote paths are left untouched.
    /// </summary>
    internal static string DriveAnchored(string path)
    {
        // Anything shorter than two characters or not starting with an ASCII letter and a colon
        // passes through unchanged, so "/home", "\\server\share" and "x" are returned as given.
        if (path.Length < 2 || !char.IsAsciiLetter(path[0]) || path[1] != ':') return path;
        if (path.Length > 2 && (path[2] == '/' || path[2] == '\\')) return path;
        // Example: "c:Tools\Foo" becomes "c:" + "\" + "Tools\Foo" = "c:\Tools\Foo", and "c:"
        // becomes "c:\" because path[2..] is empty.
        return path[..2] + @"\" + path[2..];
    }

    /// <summary>
    /// A null or empty path shows the drives view; any other path shows its subfolders and then its
    /// files. The method also updates history, the path text, the entries, the status line and the
    /// persisted last folder.
    /// </summary>
    private async Task ListLocalAsync(string? path)
    {
        // Every local listing runs on the threadpool: directory and drive
        // enumeration can take seconds on slow media, network shares and
        // disconnected VPN mounts, and navigation must stay responsive.
        var generation = Interlocked.Increment(ref _localListGeneration);
        // The generation is read before the awaits and checked after them. A later call raises the
        // counter, so a slow earlier listing that finishes afterwards returns without overwriting
        // the newer result.
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                var drives = await Task.Run(() => DriveInfo.GetDrives().Where(d => d.IsReady).ToList());
                if (_disposed || generation != Volatile.Read(ref _localListGeneration)) return;
                // Going to the drives view pushes the current folder onto the back stack and
                // clears forward. This is skipped during history navigation or when the panel
                // already shows the drives view.
                if (!_historyNavigation && !string.IsNullOrEmpty(_localPath))
                { _localBack.Push(_localPath); _localForward.Clear(); }
                // An empty _localPath marks the drives view; LocalUp_Click treats it as having
                // nothing above it.
                _localPath = "";
                LocalPathText.Text = TerminalManager.Localization.LocalizationService.T("This Computer");
                _localEntries.Clear();
                foreach (var drive in drives) _localEntries.Add(LocalFileEntry.ForDrive(drive));
                LocalPaneStatus.Text = TerminalManager.Localization.LocalizationService.N(
                    "{0} drive|{0} drives", drives.Count);
                return;
            }

            // Environment variables are expanded first, then a bare drive reference is anchored,
            // then GetFullPath resolves relative parts. Anchoring makes "d:" mean the root "d:\"
            // rather than the current directory of drive d.
            path = Path.GetFullPath(DriveAnchored(Environment.ExpandEnvironmentVariables(path)));
            // Hidden or system entries are skipped unless _showHidden is set. OrderByDescending on
            // the bool puts folders before files, each group sorted by name ignoring case. ToList
            // forces the enumeration inside Task.Run so all IO stays off the UI thread.
            var entries = await Task.Run(() => Directory.EnumerateDirectories(path)
                .Where(p => _showHidden || !IsHiddenLocal(p)).Select(p => new LocalFileEntry(p, true))
                .Concat(Directory.EnumerateFiles(path)
                    .Where(p => _showHidden || !IsHiddenLocal(p)).Select(p => new LocalFileEntry(p, false)))
                .OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList());
            if (_disposed || generation != Volatile.Read(ref _localListGeneration)) return;
            // History grows only when the path really changes, compared ignoring case, so
            // refreshing the same folder adds no entry. Coming from the drives view pushes nothing
            // but still clears forward.
            if (!_historyNavigation && !string.Equals(path, _localPath, StringComparison.OrdinalIgnoreCase))
            { if (!string.IsNullOrEmpty(_localPath)) _localBack.Push(_localPath); _localForward.Clear(); }
            _localPath = path;
            LocalPathText.Text = path;
            _localEntries.Clear();

            // A drive root has no parent, so its parent entry is built with an empty path, the
            // same value ListLocalAsync treats as the drives view.
            var parent = Directory.GetParent(path)?.FullName ?? "";
            _localEntries.Add(LocalFileEntry.ForParent(parent));
            foreach (var e in entries) _localEntries.Add(e);

            // Only file lengths are summed, and the count covers folders and files but not the
            // parent entry. Example: 2 folders plus files of 10, 20 and 30 bytes show 5 items and
            // the formatted size of 60 bytes.
            long bytes = entries.Where(x => !x.IsDirectory).Sum(x => x.Length);
            LocalPaneStatus.Text = TerminalManager.Localization.LocalizationService.N("{0} item, {1}|{0} items, {1}",
                entries.Count, FormatSize(bytes));
            // Settings are written only when the folder differs from the last one written, so
            // refreshing or reopening the same folder causes no extra writes.
            if (!string.Equals(path, _lastPersistedLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _lastPersistedLocalPath = path; // skip duplicates across generations
                Services.SettingsWriteFailures.TryUpdateQuiet(
                    settings => settings.SftpLastLocalPath = path,
                    "the last local folder");
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded listing or a disposed panel are dropped so they cannot
            // report over a newer one. The path, entries and history stay as they were, since they
            // are only set after enumeration succeeds.
            if (_disposed || generation != Volatile.Read(ref _localListGeneration)) return;
            SetStatusError(TerminalManager.Localization.LocalizationService.T("Error: {0}", ex.Message));
            ShowStandaloneError("Open", path ?? "", "", ex);
        }
    }

    private static bool IsHiddenLocal(string path)
    {
        // The Hidden and System attributes both count as hidden. If the attributes can't be read,
        // for example because the entry was just deleted or access is denied, the entry is shown.
        try { return (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0; }
        catch { return false; }
    }

    private async void LocalFilesList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LocalFilesList.SelectedItem is not LocalFileEntry entry) return;
        if (entry.IsDirectory)
        {
            // The local listing is awaited first; the remote pane follows only when synchronized
            // browsing is on and the remote side is connected.
            await ListLocalAsync(entry.FullName);
            if (_synchronizeBrowsing && IsRemoteConnected)
            {
                // The parent entry maps to the remote parent folder. Any other folder name is
                // appended with a single slash, e.g. "/var/log/" and "nginx" give
                // "/var/log/nginx".
                var remoteTarget = entry.IsParent ? GetRemoteParentPath(_currentPath) : _currentPath.TrimEnd('/') + "/" + entry.Name;
                try
                {
                    // The existence check runs on the threadpool. If the peer folder is missing or
                    // the check throws, the remote pane stays where it is.
                    if (await Task.Run(() => RemoteExistsCore(remoteTarget)))
                        await ListAsync(remoteTarget);
                }
                catch { /* no peer folder, keep the remote listing as is */ }
            }
        }
        else OpenLocalFile(entry.FullName);
    }

    private void OpenLocal_Click(object sender, RoutedEventArgs e)
    {
        // Files are opened externally and folders are listed in the local pane.
        if (LocalFilesList.SelectedItem is LocalFileEntry { IsDirectory: false } f) OpenLocalFile(f.FullName);
        else if (LocalFilesList.SelectedItem is LocalFileEntry { IsDirectory: true } d) _ = ListLocalAsync(d.FullName);
    }

    private void OpenLocalFile(string path)
    {
        // When RemoteFileGuard refuses the file, nothing is logged here and no process starts.
        if (TerminalManager.Services.RemoteFileGuard.RefusesToOpen(path, null)) return;
        // UseShellExecute lets Windows start whatever program is associated with the file. Success
        // and failure are both logged, and a failure also carries its message.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); LogFileAction("Open", "external", path, "", null, ""); }
        catch (Exception ex) { LogFileAction("Open", "external", path, "", ex.Message, ""); SetStatusError(Loc.T("Open failed: {0}", ex.Message)); }
    }

    private async void LocalUp_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath)) return;
        // From a drive root GetParent returns null, which lists the drives.
        await ListLocalAsync(Directory.GetParent(_localPath)?.FullName);
        // The remote pane moves up only after the local listing finishes;
        // NavigateRemoteParentAsync itself checks the connection.
        if (_synchronizeBrowsing) await NavigateRemoteParentAsync();
    }

    /// <summary>
    /// Refresh lists the same path again without adding history; from the drives view _localPath is
    /// empty, so the drives are enumerated again.
    /// </summary>
    private async void LocalRefresh_Click(object sender, RoutedEventArgs e) => await ListLocalAsync(_localPath);

    /// <summary>Walks the remote pane up one level, for synchronized browsing after the local pane already moved.</summary>
    private async Task NavigateRemoteParentAsync()
    {
        // "", "." and "/" have no parent to move to.
        if (_currentPath is "" or "." or "/" || !IsRemoteConnected) return;
        var trimmed = _currentPath.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        // Example: "/var/log/" trims to "/var/log", and the last slash at index 4 gives "/var".
        // "/var" has its slash at 0 and goes to "/", and "home" has no slash (-1) and also goes to
        // "/".
        await ListAsync(slash <= 0 ? "/" : trimmed[..slash]);
    }

    private void SetActivePane(ActivePane pane)
    {
        _activePane = pane;
        // Thickness(1,1,1,0) draws the left, top and right edges but not the bottom, and only the
        // active pane gets the frame.
        LocalPaneBorder.BorderThickness = pane == ActivePane.Local ? new Thickness(1, 1, 1, 0) : new Thickness(0);
        RemotePaneBorder.BorderThickness = pane == ActivePane.Remote ? new Thickness(1, 1, 1, 0) : new Thickness(0);
    }

    private void LocalFilesList_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        SetActivePane(ActivePane.Local);

    private void FilesList_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        SetActivePane(ActivePane.Remote);

    /// <summary>
    /// Mouse presses mark a pane active as well as keyboard focus does, so clicks on parts that
    /// take no focus still count.
    /// </summary>
    private void LocalPane_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
        SetActivePane(ActivePane.Local);

    private void RemotePane_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
        SetActivePane(ActivePane.Remote);

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The sender shows which list changed, and the parent row is left out of counts and sizes.
        // With nothing selected the status shows the total item count; otherwise it shows the
        // selection count and the size of the selected files only.
        if (ReferenceEquals(sender, LocalFilesList))
        {
            var selected = LocalFilesList.SelectedItems.Cast<LocalFileEntry>().Where(x => !x.IsParent).ToList();
            LocalPaneStatus.Text = selected.Count == 0
                ? Loc.N("{0} item|{0} items", _localEntries.Count(x => !x.IsParent))
                : Loc.T("{0} selected, {1}", selected.Count, FormatSize(selected.Where(x => !x.IsDirectory).Sum(x => x.Length)));
        }
        else
        {
            var selected = FilesList.SelectedItems.Cast<RemoteEntry>().Where(x => !x.IsParent).ToList();
            RemotePaneStatus.Text = selected.Count == 0
                ? Loc.N("{0} item|{0} items", _entries.Count(x => !x.IsParent))
                : Loc.T("{0} selected, {1}", selected.Count, FormatSize(selected.Where(x => !x.IsDirectory).Sum(x => x.Length)));
        }
        // Buttons for both panes are recomputed on every selection change in either pane.
        UpdateSelectionButtons();
    }

    private void UpdateSelectionButtons()
    {
        // Counts leave out the parent row, so selecting only ".." enables none of these buttons.
        var localSelected = LocalFilesList.SelectedItems.Cast<LocalFileEntry>().Count(x => !x.IsParent);
        var selectedLocal = LocalFilesList.SelectedItem as LocalFileEntry;
        // Upload, download and remote edit, rename and delete also need PamAllows for their
        // action, while local edit, rename, delete and properties do not.
        LocalUploadButton.IsEnabled = localSelected > 0 && PamAllows(PamGateway.PamFileAction.Upload);
        LocalOpenButton.IsEnabled = localSelected == 1;
        // Edit needs exactly one real item and it must be a file; rename and properties accept a
        // folder too.
        LocalEditButton.IsEnabled = localSelected == 1 && selectedLocal is { IsDirectory: false, IsParent: false };
        LocalRenameButton.IsEnabled = localSelected == 1 && selectedLocal is { IsParent: false };
        LocalDeleteButton.IsEnabled = localSelected > 0;
        LocalPropertiesButton.IsEnabled = localSelected == 1 && selectedLocal is { IsParent: false };

        var remoteSelected = FilesList.SelectedItems.Cast<RemoteEntry>().Count(x => !x.IsParent);
        var selectedRemote = FilesList.SelectedItem as RemoteEntry;
        RemoteDownloadButton.IsEnabled = remoteSelected > 0 && PamAllows(PamGateway.PamFileAction.Download);
        RemoteEditButton.IsEnabled = remoteSelected == 1 && selectedRemote is { IsDirectory: false, IsParent: false } && PamAllows(PamGateway.PamFileAction.EditAndReupload);
        RemoteRenameButton.IsEnabled = remoteSelected == 1 && selectedRemote is { IsParent: false } && PamAllows(PamGateway.PamFileAction.Rename);
        RemoteDeleteButton.IsEnabled = remoteSelected > 0 && PamAllows(PamGateway.PamFileAction.Delete);
        RemotePropertiesButton.IsEnabled = remoteSelected == 1 && selectedRemote is { IsParent: false };
    }

    internal enum AltShortcut { None, FindFiles, Properties, Back, Forward }

    /// <summary>
    /// Total Commander's Alt shortcuts. With Alt held the key arrives as
    /// Key.System, so the real key is then taken from SystemKey.
    /// </summary>
    internal static AltShortcut AltShortcutOf(Key key, Key systemKey, ModifierKeys modifiers)
    {
        // Without Alt no shortcut matches, not even F7 or Enter.
        if ((modifiers & ModifierKeys.Alt) == 0) return AltShortcut.None;
        // Example: Alt+Left arrives as Key.System with systemKey Left, which gives Back. A key
        // that arrives as itself while Alt is held is used directly.
        return (key == Key.System ? systemKey : key) switch
        {
            Key.F7 => AltShortcut.FindFiles,
            Key.Enter => AltShortcut.Properties,
            Key.Left => AltShortcut.Back,
            Key.Right => AltShortcut.Forward,
            _ => AltShortcut.None
        };
    }

    private async void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox) return; // typing into Find text/path boxes
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Alt shortcuts are checked first, so Alt+F7 finds files and never reaches the plain F7
        // new-folder branch below.
        switch (AltShortcutOf(e.Key, e.SystemKey, Keyboard.Modifiers))
        {
            case AltShortcut.FindFiles:
                e.Handled = true; FindFiles_Click(this, new RoutedEventArgs()); return;
            case AltShortcut.Properties:
                e.Handled = true; ActiveProperties_Click(this, new RoutedEventArgs()); return;
            // Back and Forward act on whichever pane is active.
            case AltShortcut.Back:
                e.Handled = true;
                if (_activePane == ActivePane.Local) LocalBack_Click(this, new RoutedEventArgs());
                else RemoteBack_Click(this, new RoutedEventArgs());
                return;
            case AltShortcut.Forward:
                e.Handled = true;
                if (_activePane == ActivePane.Local) LocalForward_Click(this, new RoutedEventArgs());
                else RemoteForward_Click(this, new RoutedEventArgs());
                return;
        }

        // Tab toggles the active pane.
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            // Moving focus raises the list's GotKeyboardFocus handler, which sets the active pane;
            // Tab does not set it directly.
            if (_activePane == ActivePane.Local)
                FilesList.Focus();
            else
                LocalFilesList.Focus();
            return;
        }
        if (e.Key == Key.F2) { e.Handled = true; ActiveRename_Click(this, new RoutedEventArgs()); return; }
        // The Shift checks come before the plain key checks, which ignore Shift; swapping them
        // would send Shift+F4 to edit.
        if (e.Key == Key.F4 && shift) { e.Handled = true; ActiveNewFile_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F4) { e.Handled = true; ActiveEdit_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F5 && shift) { e.Handled = true; DuplicateRemote_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F5) { e.Handled = true; ActiveTransfer_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F6 && shift) { e.Handled = true; MoveRemote_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F6) { e.Handled = true; ActiveMoveTransfer_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F7) { e.Handled = true; ActiveNewFolder_Click(this, new RoutedEventArgs()); return; }
        // F8 and Delete both delete in the active pane.
        if (e.Key == Key.F8 || e.Key == Key.Delete) { e.Handled = true; ActiveDelete_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F9) { e.Handled = true; ActiveProperties_Click(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.F1) { e.Handled = true; CommanderHelp_Click(this, new RoutedEventArgs()); return; }
        // Backspace goes up one level in the active pane; the local Up also moves the remote pane
        // when synchronized browsing is on.
        if (e.Key == Key.Back) { e.Handled = true; if (_activePane == ActivePane.Local) LocalUp_Click(this, new RoutedEventArgs()); else Up_Click(this, new RoutedEventArgs()); return; }
        if (ctrl && e.Key == Key.R) { e.Handled = true; RefreshActive_Click(this, new RoutedEventArgs()); return; }
        if (ctrl && e.Key == Key.S) { e.Handled = true; SynchronizeDirectories_Click(this, new RoutedEventArgs()); return; }
        if (ctrl && e.Key == Key.A) { e.Handled = true; SelectAll_Click(this, new RoutedEventArgs()); return; }
        if (ctrl && e.Key == Key.C) { e.Handled = true; CopySelectionToInternalClipboard(false); return; }
        if (ctrl && e.Key == Key.X) { e.Handled = true; CopySelectionToInternalClipboard(true); return; }
        // PasteInternalClipboardSafelyAsync catches paste errors, so none escape this async void
        // handler.
        if (ctrl && e.Key == Key.V) { e.Handled = true; await PasteInternalClipboardSafelyAsync(); return; }
        // Insert and Space both toggle the focused item's selection; the flag tells the callee
        // whether Insert was pressed.
        if (e.Key is Key.Insert or Key.Space) { e.Handled = true; ToggleFocusedSelection(e.Key == Key.Insert); return; }
        if (e.Key == Key.Escape) { e.Handled = true; ActiveList().UnselectAll(); return; }
        // The menu check is flipped first so that ShowHidden_Click sees the new state.
        if (alt && ctrl && e.Key == Key.H) { e.Handled = true; ShowHiddenMenuItem.IsChecked = !ShowHiddenMenuItem.IsChecked; ShowHidden_Click(this, new RoutedEventArgs()); return; }
    }

    private void CopySelectionToInternalClipboard(bool cut)
    {
        // A new copy or cut replaces the previous one. Only one of the two lists is ever set,
        // which tells paste which pane the entries came from.
        _clipboardCut = cut;
        if (_activePane == ActivePane.Local)
        {
            _clipboardLocalEntries = LocalFilesList.SelectedItems.Cast<LocalFileEntry>().Where(x => !x.IsParent).ToList();
            _clipboardRemoteEntries = null;
            // Mirror copy to Windows clipboard as CF_HDROP so files can be pasted externally.
            // For Cut, we only set the clipboard; Shell must honor Move effect or source remains.
            if (_clipboardLocalEntries.Count > 0)
            {
                try
                {
                    var drop = new System.Collections.Specialized.StringCollection();
                    drop.AddRange(_clipboardLocalEntries.Select(x => x.FullName).ToArray());
                    System.Windows.Clipboard.SetFileDropList(drop);
                }
                catch { /* ignore clipboard lock failures */ }
            }
        }
        else
        {
            _clipboardRemoteEntries = FilesList.SelectedItems.Cast<RemoteEntry>().Where(x => !x.IsParent).ToList();
            _clipboardLocalEntries = null;
        }
        // The count comes from whichever list is set; an empty selection still replaces the
        // clipboard with an empty list.
        var count = _clipboardLocalEntries?.Count ?? _clipboardRemoteEntries?.Count ?? 0;
        SetStatus(count == 0 ? Loc.T("Nothing selected.")
            : Loc.N(cut ? "{0} item marked for moving.|{0} items marked for moving." : "{0} item copied.|{0} items copied.", count));
    }

    private async Task PasteInternalClipboardAsync()
    {
        var result = false;
        // Local entries pasted into the local pane are copied or moved locally, with the copy flag
        // being !cut, and pasted into the remote pane they are uploaded. Remote entries likewise
        // are copied or moved remotely, or downloaded into the local pane.
        if (_clipboardLocalEntries is { Count: > 0 })
        {
            result = _activePane == ActivePane.Local
                ? await MoveOrCopyLocalEntriesAsync(_clipboardLocalEntries, _localPath, !_clipboardCut)
                : await UploadEntriesAsync(_clipboardLocalEntries, true, _currentPath, _clipboardCut);
        }
        else if (_clipboardRemoteEntries is { Count: > 0 })
        {
            result = _activePane == ActivePane.Remote
                ? await MoveOrCopyRemoteEntriesAsync(_clipboardRemoteEntries, _currentPath, !_clipboardCut)
                : await DownloadEntriesAsync(_clipboardRemoteEntries, true, _localPath, _clipboardCut);
        }
        else if (System.Windows.Clipboard.ContainsFileDropList())
        {
            // With both internal lists empty, files placed on the Windows clipboard by other
            // programs are used. Directory.Exists decides whether each path becomes a folder or a
            // file entry.
            var entries = System.Windows.Clipboard.GetFileDropList().Cast<string>()
                .Select(path => new LocalFileEntry(path, Directory.Exists(path))).ToList();
            // Windows Shell left the source in place (Copy effect or Move refused): still an upload/local copy.
            if (_activePane == ActivePane.Local)
                await MoveOrCopyLocalEntriesAsync(entries, _localPath, true);
            else
                await UploadEntriesAsync(entries, true, _currentPath, false);
            // This branch returns before the cut handling below, since there is no internal
            // clipboard to clear.
            return;
        }
        else
        {
            SetStatus(Loc.T("The file clipboard is empty."));
            return;
        }

        // The clipboard is cleared only after a cut whose operation returned true. A copy stays
        // available for repeated pastes, and a cut that returned false keeps its entries for
        // another try.
        if (CutIsSpent(_clipboardCut, result))
        {
            _clipboardLocalEntries = null;
            _clipboardRemoteEntries = null;
            _clipboardCut = false;
        }
    }

    private async Task PasteInternalClipboardSafelyAsync()
    {
        // Exceptions from the transfers are shown in the status bar and passed to
        // ShowStandaloneError instead of escaping the async void callers.
        try { await PasteInternalClipboardAsync(); }
        catch (Exception ex)
        {
            SetStatusError(Loc.T("Paste failed: {0}", RemoteError(ex)));
            // The target reported is the active pane's folder, the place the paste was going to.
            ShowStandaloneError("Paste", "Clipboard",
                _activePane == ActivePane.Local ? _localPath : _currentPath,
                ex,
                true);
        }
    }

    // "If these have been 'cut' instead of 'copied,' the source files will
    // then be deleted." Deletion is only safe once every one of them made it:
    // a failed upload or a refused self-move keeps the source where it was.
    private static bool CutIsSpent(bool cut, bool anythingHappened) => cut && anythingHappened;

    /// <summary>
    /// Menu or button counterparts of Ctrl+C, Ctrl+X and Ctrl+V, using the same methods as the
    /// keys.
    /// </summary>
    private void CopyFiles_Click(object sender, RoutedEventArgs e) => CopySelectionToInternalClipboard(false);
    private void CutFiles_Click(object sender, RoutedEventArgs e) => CopySelectionToInternalClipboard(true);
    private async void PasteFiles_Click(object sender, RoutedEventArgs e) => await PasteInternalClipboardSafelyAsync();
}
