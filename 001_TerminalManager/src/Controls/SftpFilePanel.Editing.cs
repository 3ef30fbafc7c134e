/*
 * Handles browsing and editing in the remote and local panes of the file panel. It lists remote
 * directories through SFTP or a fallback listing, and resolves numeric owner IDs to login names
 * over SSH. Files open either in the built-in text editor or, after downloading to a temp copy, in
 * an external application that is watched for changes. A generation counter lets only the newest
 * listing update the UI. Remote loads and saves are serialized through _sftpTransferGate and run
 * blocking SSH.NET calls on the thread pool. Saves compare the expected size and modified time
 * before writing unless forced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using TerminalManager.Views;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        private async Task<bool> ListAsync(string path)
        {
            // Each call takes a new generation number before its first await. After every await
            // the number is compared with the counter, so a superseded request returns false
            // without touching the UI. Example: opening A takes 5 and opening B takes 6; if A
            // finishes last, 5 != 6 and A's result is dropped.
            var generation = Interlocked.Increment(ref _remoteListGeneration);
            if (!IsRemoteConnected) { SetStatus(LocalizationService.T("Not connected.")); return false; }
            SetStatus(LocalizationService.T("Loading..."));
            try
            {
                List<RemoteEntry> list;
                // With a live SftpClient the listing comes from ListDirectory. Otherwise
                // RemoteListCore supplies the entries, and hidden names are filtered out
                // afterwards.
                if (_sftp is { IsConnected: true })
                {
                    var files = await Task.Run(() =>
                    {
                        // The connection is checked again inside the lock because it may drop
                        // between the outer check and acquiring _remoteClientSync.
                        lock (_remoteClientSync)
                        {
                            if (_sftp is not { IsConnected: true })
                                throw new InvalidOperationException(LocalizationService.T("Not connected."));
                            // "." and ".." are removed because a parent row is added separately
                            // below. Names starting with "." are kept only when _showHidden is
                            // set.
                            return _sftp.ListDirectory(path)
                                .Where(f => f.Name != "." && f.Name != "..")
                                .Where(f => _showHidden || !f.Name.StartsWith(".", StringComparison.Ordinal))
                                .ToList();
                        }
                    });
                    // Checked before the owner lookup, so a disposed panel or a superseded request
                    // never starts an SSH command.
                    if (_disposed || generation != Volatile.Read(ref _remoteListGeneration)) return false;
                    // Names are resolved first so each RemoteEntry can read them from _ownerNames
                    // when it is built.
                    await ResolveOwnerNamesAsync(files.Select(f => f.UserId).Distinct().ToArray());
                    list = files.Select(f => new RemoteEntry(f, _ownerNames)).ToList();
                }
                else
                {
                    list = await Task.Run(() => RemoteListCore(path));
                    if (!_showHidden) list = list.Where(f => !f.Name.StartsWith(".", StringComparison.Ordinal)).ToList();
                }
                // Descending on IsDirectory puts directories (true) before files, then names sort
                // case-insensitively. Example: file "b", directory "A", file "a.txt" becomes "A",
                // "a.txt", "b".
                list = list.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // Checked again here because the fallback branch has its own await before this
                // point.
                if (_disposed || generation != Volatile.Read(ref _remoteListGeneration)) return false;

                // History changes only for a new path reached by ordinary navigation. When
                // _historyNavigation is set, or when refreshing the same path, both stacks are
                // left untouched. A new navigation empties the forward stack.
                if (!_historyNavigation && !string.Equals(path, _currentPath, StringComparison.Ordinal))
                {
                    if (!string.IsNullOrEmpty(_currentPath)) _remoteBack.Push(_currentPath);
                    _remoteForward.Clear();
                }
                _currentPath = path;
                PathText.Text = path;
                _entries.Clear();
                // No parent row is added at "/", at an empty path or at "."; Up_Click handles "."
                // by listing "..".
                if (path != "/" && path != "" && path != ".") _entries.Add(RemoteEntry.ForParent(GetRemoteParentPath(path)));
                foreach (var e in list) _entries.Add(e);
                // Only files add to the total size; directory lengths are ignored.
                long size = list.Where(x => !x.IsDirectory).Sum(x => x.Length);
                RemotePaneStatus.Text = LocalizationService.N("{0} item, {1}|{0} items, {1}", list.Count, FormatSize(size));
                SetStatus(LocalizationService.N("{0} item|{0} items", list.Count));
                return true;
            }
            catch (Exception ex)
            {
                // An error from a superseded or disposed request is dropped silently, so it never
                // overwrites the status of the newer listing.
                if (_disposed || generation != Volatile.Read(ref _remoteListGeneration)) return false;
                SetStatusError(LocalizationService.T("Error: {0}", RemoteError(ex)));
                ShowStandaloneError("Open", path, "", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs a single getent passwd command for all unresolved IDs and stores the login names in
        /// _ownerNames. It returns at once without a connected SSH client or when every ID has
        /// already been tried.
        /// </summary>
        private async Task ResolveOwnerNamesAsync(IEnumerable<int> ids)
        {
            if (_ssh is not { IsConnected: true }) return;
            // Skips IDs that were tried before, whether or not they resolved.
            var missing = ids.Where(i => !_ownerIdsAttempted.Contains(i)).Distinct().ToArray();
            if (missing.Length == 0) return;
            // Failed lookups are also remembered. Otherwise every refresh retests
            // missing identities and reopens the same identity request.
            foreach (var id in missing) _ownerIdsAttempted.Add(id);
            try
            {
                var output = await Task.Run(() =>
                    _ssh.RunCommand($"getent passwd {string.Join(" ", missing)} 2>/dev/null").Result);
                foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Fields are ordered name:password:uid, so "root:x:0:0:root:/root:/bin/bash"
                    // stores _ownerNames[0] = "root".
                    var parts = line.Split(':');
                    // passwd's GECOS field may itself contain ':' characters. Only
                    // the leading fields are stable; one malformed line must not
                    // stop the others from being cached.
                    if (parts.Length >= 3 && int.TryParse(parts[2], out var uid) && parts[0].Length > 0)
                        _ownerNames[uid] = parts[0];
                }
            }
            catch (Exception ex) { AppLog.Write("sftp", "Owner-name lookup failed: " + ex.Message); }
        }

        /// <summary>
        /// A directory row navigates. A file row opens in the built-in editor, gated as
        /// PamFileAction.Open instead of the default EditAndReupload.
        /// </summary>
        private async void FilesList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var entry = FilesList.SelectedItem as RemoteEntry;
            if (entry == null) return;
            if (entry.IsDirectory)
            {
                // Awaited first, so the remote pane has changed before the local pane follows.
                await ListAsync(entry.FullName);
                // Keep the local pane in step with the remote navigation.
                if (_synchronizeBrowsing && !string.IsNullOrEmpty(_localPath))
                {
                    // The parent row moves the local pane to the parent of _localPath; any other
                    // directory moves it into a same-named subfolder. Directory.Exists returns
                    // false for null or a missing folder, so the local pane stays put at a drive
                    // root or when no matching folder exists.
                    string parentPath = entry.IsParent ? Directory.GetParent(_localPath)?.FullName
                                                       : Path.Combine(_localPath, entry.Name);
                    if (Directory.Exists(parentPath)) await ListLocalAsync(parentPath);
                }
            }
            else
            {
                await EditRemoteFileAsync(entry, PamFileAction.Open);   // dblclick = Open
            }
        }

        private async void OpenRemote_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A file is downloaded and handed to an external application; a directory is listed
            // instead.
            if (FilesList.SelectedItem is RemoteEntry entry && !entry.IsDirectory) await OpenRemoteFileAsync(entry);
            else if (FilesList.SelectedItem is RemoteEntry dir && dir.IsDirectory) await ListAsync(dir.FullName);
        }

        private async void EditRemote_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (FilesList.SelectedItem is RemoteEntry entry && !entry.IsDirectory) await EditRemoteFileAsync(entry);
        }

        /// <summary>
        /// Opens a remote file in the built-in editor. The editor reloads and saves through
        /// callbacks bound to the remote path. pamGate lets the double-click path use the Open
        /// permission instead of EditAndReupload.
        /// </summary>
        private async Task EditRemoteFileAsync(RemoteEntry entry, PamFileAction pamGate = PamFileAction.EditAndReupload)
        {
            if (PamRefuses(pamGate)) return;
            if (!IsRemoteConnected) { SetStatus(LocalizationService.T("Not connected.")); return; }
            // If an editor for this path is already registered for this panel, it is restored and
            // focused instead of opening a second window.
            var existingEditor = EditorHandOver.Shared.Find(this, entry.FullName)?.Window as SftpTextEditorWindow;
            if (existingEditor != null)
            {
                if (existingEditor.WindowState == WindowState.Minimized)
                    existingEditor.WindowState = WindowState.Normal;
                existingEditor.Activate();
                return;
            }

            // Guard against loading very large files into the editor.
            if (entry.Length > EditorMaximumBytes)
            {
                // entry.Length comes from the listing and may be stale. LoadEditorFileAsync checks
                // the live size against the same limit. The limit is shown in whole MB by integer
                // division.
                AppDialog.Show(LocalizationService.T("This file is {0}. The built-in editor is limited to {1} MB to keep the application responsive. Download it or use an external editor instead.",
                    FormatSize(entry.Length), EditorMaximumBytes / 1024 / 1024), LocalizationService.T("File too large"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Files between EditorWarnBytes and the maximum need an explicit Yes; closing the
            // dialog or answering No cancels.
            if (entry.Length > EditorWarnBytes && AppDialog.Show(LocalizationService.T(
                    "This file is {0}. Large files may make the editor slow. Open it anyway?", FormatSize(entry.Length)),
                    LocalizationService.T("Large text file"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            SetStatus(LocalizationService.T("Opening {0} in editor...", entry.Name));
            try
            {
                // A remote text file is always edited from its downloaded bytes, never
                // by launching the object under its original file name.
                var initialFile = await LoadEditorFileAsync(entry.FullName);
                // Copied to a local so the reload and save callbacks keep targeting this remote
                // path.
                var remotePath = entry.FullName;
                // The editor gets seat.Reload and seat.Save instead of the panel's methods, so
                // every load and save goes through the EditorHandOver seat. The flag passed is
                // true here and false for the local editor.
                var seat = EditorHandOver.Shared.Open(EditorSessionKey, remotePath, true, this,
                    () => LoadEditorFileAsync(remotePath),
                    (bytes, modified, size, force) => SaveEditorFileAsync(remotePath, bytes, modified, size, force));
                var editor = new SftpTextEditorWindow(entry.FullName, initialFile, seat.Reload, seat.Save)
                { Owner = Window.GetWindow(this) };
                // Set after the window exists so a later Find returns it. Closed unregisters the
                // seat, so reopening the same path afterwards builds a new window.
                seat.Window = editor;
                editor.Closed += (_, _) => EditorHandOver.Shared.Close(seat);
                editor.Show();
                LogFileAction("Edit", "pencil", entry.FullName);
                SetStatus(LocalizationService.T("Editing {0}", entry.Name));
            }
            catch (Exception ex)
            {
                // Both the status line and a dialog report the failure; no editor window or seat
                // has been created at this point if loading failed.
                SetStatusError(LocalizationService.T("Open failed: {0}", RemoteError(ex)));
                AppDialog.Show(LocalizationService.T("Could not open the remote file:\n{0}", RemoteError(ex)),
                    LocalizationService.T("Editor"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the live metadata and the whole file into memory while holding _sftpTransferGate,
        /// so it never overlaps other remote transfers. The size check uses the live size, so a
        /// file that grew past the limit since listing is still refused.
        /// </summary>
        private async Task<SftpEditorFile> LoadEditorFileAsync(string remotePath)
        {
            if (!IsRemoteConnected) throw new InvalidOperationException(LocalizationService.T("Not connected."));
            await _sftpTransferGate.WaitAsync();
            try
            {
                return await Task.Run(() =>
                {
                    var metadata = RemoteMetadataCore(remotePath);
                    if (metadata.Size > EditorMaximumBytes)
                        throw new IOException(LocalizationService.T("The file is larger than the editor limit of {0} MB.", EditorMaximumBytes / 1024 / 1024));
                    // The buffer is preallocated to the known size when that fits in an int; a
                    // size of zero uses a growable stream. The returned ModifiedUtc and Size are
                    // what the next save compares against.
                    using var stream = metadata.Size is > 0 and <= int.MaxValue
                        ? new MemoryStream((int)metadata.Size)
                        : new MemoryStream();
                    RemoteDownloadCore(remotePath, stream);
                    return new SftpEditorFile(stream.ToArray(), metadata.ModifiedUtc, metadata.Size);
                });
            }
            finally { _sftpTransferGate.Release(); }
        }

        private async void EditLocal_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only a selected file is edited; directories are ignored.
            if (LocalFilesList.SelectedItem is LocalFileEntry entry && !entry.IsDirectory)
                await EditLocalFileAsync(entry);
        }

        /// <summary>
        /// Opens a local file in the same editor window type, with loads and saves going to local
        /// disk through EditorLocalFile instead of SFTP.
        /// </summary>
        private async Task EditLocalFileAsync(LocalFileEntry entry)
        {
            // This browser-owned local editor does not touch SFTP and may therefore
            // remain open while the user disconnects or switches remote servers.
            // The "local:" key keeps a local buffer apart from a remote object
            // with the same name.
            var editorKey = $"local:{entry.FullName}";
            // Looks up the "local:"-prefixed key, so an open remote editor for an identical path
            // string is never reused here.
            if (EditorHandOver.Shared.Find(this, editorKey)?.Window is SftpTextEditorWindow existingEditor)
            {
                if (existingEditor.WindowState == WindowState.Minimized) existingEditor.WindowState = WindowState.Normal;
                existingEditor.Activate();
                return;
            }

            // The listed length is checked here, and LoadLocalEditorFileAsync checks the file
            // again on disk.
            if (entry.Length > EditorMaximumBytes)
            {
                AppDialog.Show(LocalizationService.T("This file is {0}. The built-in editor is limited to {1} MB to keep the application responsive.",
                    FormatSize(entry.Length), EditorMaximumBytes / 1024 / 1024), LocalizationService.T("File too large"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (entry.Length > EditorWarnBytes && AppDialog.Show(LocalizationService.T(
                    "This file is {0}. Large files may make the editor slow. Open it anyway?", FormatSize(entry.Length)),
                    LocalizationService.T("Large text file"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            SetStatus(LocalizationService.T("Opening {0} in editor...", entry.Name));
            try
            {
                // Loaded before the seat is registered, so a read failure leaves no seat or window
                // behind.
                var initialFile = await LoadLocalEditorFileAsync(entry.FullName);
                var path = entry.FullName;
                // Registered with the prefixed key so Find above can locate it, while the
                // callbacks use the plain path.
                var seat = EditorHandOver.Shared.Open(EditorSessionKey, editorKey, false, this,
                    () => LoadLocalEditorFileAsync(path),
                    (bytes, modified, size, force) => SaveLocalEditorFileAsync(path, bytes, modified, size, force));
                var editor = new SftpTextEditorWindow(path, initialFile, seat.Reload, seat.Save)
                { Owner = Window.GetWindow(this) };
                seat.Window = editor;
                editor.Closed += (_, _) => EditorHandOver.Shared.Close(seat);
                editor.Show();
                LogFileAction("Edit", "pencil", entry.FullName);
                SetStatus(LocalizationService.T("Editing {0}", entry.Name));
            }
            catch (Exception ex)
            {
                SetStatusError(LocalizationService.T("Open failed: {0}", ex.Message));
                AppDialog.Show(LocalizationService.T("Could not open the local file:\n{0}", ex.Message),
                    LocalizationService.T("Editor"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks existence and size, then reads the bytes on the thread pool. info.Refresh after
        /// the read makes the returned timestamp and length match the file as read, which is what
        /// SaveLocalEditorFileAsync later expects.
        /// </summary>
        private static async Task<SftpEditorFile> LoadLocalEditorFileAsync(string path)
        {
            return await Task.Run(() =>
            {
                var info = EditorLocalFile.Target(path);
                if (!info.Exists) throw new FileNotFoundException(LocalizationService.T("The file no longer exists."), path);
                if (info.Length > EditorMaximumBytes)
                    throw new IOException(LocalizationService.T("The file is larger than the editor limit of {0} MB.", EditorMaximumBytes / 1024 / 1024));
                var bytes = File.ReadAllBytes(EditorLocalFile.Exact(path));
                info.Refresh();
                return new SftpEditorFile(bytes, info.LastWriteTimeUtc, info.Length);
            });
        }

        /// <summary>
        /// Unless force is set, writing is refused when the file has vanished, its length changed,
        /// or its write time moved by more than 10 ms in either direction. Example: expected
        /// 12:00:00.000 and disk 12:00:00.008 passes; disk 12:00:00.020 returns a not-saved result
        /// with the second flag set.
        /// </summary>
        private async Task<SftpEditorSaveResult> SaveLocalEditorFileAsync(string path, byte[] bytes, DateTime expectedModifiedUtc, long expectedSize, bool force)
        {
            try
            {
                var result = await Task.Run(() =>
                {
                    // Re-resolve the destination immediately before the conflict
                    // check and the replacement.
                    var info = EditorLocalFile.Target(path);
                    if (!force)
                    {
                        if (!info.Exists || info.Length != expectedSize || (info.LastWriteTimeUtc - expectedModifiedUtc).Duration() > TimeSpan.FromMilliseconds(10))
                            return new SftpEditorSaveResult(false, true);
                    }
                    EditorLocalFile.Commit(path, bytes);
                    // Metadata is re-read after the commit so Updated carries the new time and
                    // length for the next conflict check.
                    var updated = EditorLocalFile.Target(path);
                    return new SftpEditorSaveResult(true, false, Updated: new SftpEditorFile(bytes, updated.LastWriteTimeUtc, updated.Length));
                });
                if (result.Saved)
                {
                    SetStatus(LocalizationService.T("Saved {0}.", Path.GetFileName(path)));
                    LogFileAction("Save", "save", path, detail: FormatSize(bytes.Length));
                    // The local pane is relisted only when the saved file sits in the folder it
                    // shows, compared case-insensitively.
                    if (string.Equals(Path.GetDirectoryName(path), _localPath, StringComparison.OrdinalIgnoreCase))
                        await ListLocalAsync(_localPath);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions become a not-saved result with no conflict flag and the error
                // message, so the editor can report it and stay open.
                LogFileAction("Save", "save", path, error: ex.Message);
                return new SftpEditorSaveResult(false, false, Message: ex.Message);
            }
        }

        /// <summary>
        /// Saves editor bytes back to the server. It checks upload permission and the connection
        /// first, then compares the live metadata and uploads, all while holding the transfer gate.
        /// </summary>
        private async Task<SftpEditorSaveResult> SaveEditorFileAsync(string remotePath, byte[] bytes, DateTime expectedModifiedUtc, long expectedSize, bool force)
        {
            if (PamRefuses(PamFileAction.Upload))
                return new SftpEditorSaveResult(false, false, LocalizationService.T(_pam.RefusalNote(PamFileAction.Upload)));
            if (!IsRemoteConnected)
                return new SftpEditorSaveResult(false, false,
                    LocalizationService.T("The remote session is no longer connected."));
            try
            {
                await _sftpTransferGate.WaitAsync();
                SftpEditorSaveResult result;
                try
                {
                    result = await Task.Run(() =>
                {
                    if (!force)
                    {
                        var current = RemoteMetadataCore(remotePath);
                        // Remote times must match exactly, unlike the 10 ms tolerance used for
                        // local files.
                        if (current.Size != expectedSize || current.ModifiedUtc != expectedModifiedUtc)
                            return new SftpEditorSaveResult(false, true);
                    }
                    // The bytes are uploaded, then the metadata is read back so Updated reflects
                    // what the server now reports.
                    RemoteUploadCore(new MemoryStream(bytes), remotePath);
                    var updated = RemoteMetadataCore(remotePath);
                    return new SftpEditorSaveResult(true, false, Updated:
                        new SftpEditorFile(bytes, updated.ModifiedUtc, updated.Size));
                });
                }
                finally { _sftpTransferGate.Release(); }
                if (result.Saved)
                {
                    SetStatus(LocalizationService.T("Saved {0} to server.", Path.GetFileName(remotePath)));
                    LogFileAction("Save", "save", remotePath, detail: FormatSize(bytes.Length));
                    // The parent comes from the last slash: "/etc/hosts" has its slash at 0,
                    // giving "/"; "/home/u/a.txt" gives "/home/u"; a name without a slash (-1)
                    // also maps to "/". The list is reloaded only if that is the shown directory.
                    int slash = remotePath.LastIndexOf('/');
                    if ((slash <= 0 ? "/" : remotePath.Substring(0, slash)) == _currentPath)
                        await ListAsync(_currentPath);
                }
                return result;
            }
            catch (Exception ex)
            {
                LogFileAction("Save", "save", remotePath, error: RemoteError(ex));
                return new SftpEditorSaveResult(false, false, Message: RemoteError(ex));
            }
        }

        /// <summary>
        /// Downloads the file to a temp copy, opens it with its associated application and watches
        /// the copy so later saves are uploaded back.
        /// </summary>
        private async Task OpenRemoteFileAsync(RemoteEntry entry)
        {
            if (PamRefuses(PamFileAction.Open)) return;
            if (!IsRemoteConnected) return;
            if (RemoteFileGuard.RefusesToOpen(entry.Name)) return;
            SetStatus(LocalizationService.T("Downloading..."));
            try
            {
                // Temp name: a fixed prefix plus the sanitized leaf name of the
                // remote file, never the full remote path.
                var temp = RemoteTempFiles.PathFor(SafeLocalFileName(entry.Name), "sftp_");
                await Task.Run(() =>
                {
                    // A failed download deletes the partial temp file and rethrows to the outer
                    // handler, which logs it and sets the status.
                    try { using var fs = File.Create(temp); RemoteDownloadCore(entry.FullName, fs); }
                    catch { try { File.Delete(temp); } catch { } throw; }
                });
                RemoteFileGuard.MarkAsFromInternet(temp);
                SetStatus(LocalizationService.T("Opening {0}...", entry.Name));
                // Watch the temp file BEFORE opening, so an edit can never slip in
                // between the launch and the watcher being attached.
                var watcher = WatchForEdits(temp, entry.FullName);
                if (!RemoteFileGuard.TryOpenEditor(temp))
                {
                    // When no application opens the file, the watcher is discarded so the
                    // untouched temp copy is never uploaded.
                    RemoteFileGuard.DiscardEditWatcher(watcher, _editWatchers);
                    LogFileAction("Open", "external", entry.FullName, error: LocalizationService.T("No associated application is available."));
                    SetStatusError(LocalizationService.T("Open failed: no editor available for {0}", entry.Name));
                    return;
                }
                LogFileAction("Open", "external", entry.FullName, destination: temp);
            }
            catch (Exception ex)
            {
                LogFileAction("Open", "external", entry.FullName, error: RemoteError(ex));
                SetStatusError(LocalizationService.T("Open failed: {0}", RemoteError(ex)));
            }
        }

        /// <summary>
        /// Watches the single temp file for write-time and size changes. Each Changed event feeds
        /// the debounced re-upload, which runs UploadEditedFileAsync on the dispatcher because it
        /// updates controls.
        /// </summary>
        private FileSystemWatcher WatchForEdits(string localPath, string remotePath)
        {
            var dir = Path.GetDirectoryName(localPath)!;
            var name = Path.GetFileName(localPath);
            var watcher = new FileSystemWatcher(dir, name)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
            };
            // Editors often write in several steps; the re-upload is debounced so a
            // half-written file never reaches the server.
            var reupload = new RemoteFileGuard.DebouncedReupload(() =>
                Dispatcher.InvokeAsync(() => UploadEditedFileAsync(localPath, remotePath)).Task.Unwrap());
            watcher.Changed += (_, _) => reupload.Trigger();
            watcher.EnableRaisingEvents = true;
            // Tracked so disposing the panel stops and closes them (app close and
            // session disposal both go through Dispose).
            _editWatchers.Add(watcher);
            return watcher;
        }

        /// <summary>
        /// Uploads the whole temp file to the remote path. Both the wait for the transfer gate and
        /// the upload take _lifetimeCancellation's token.
        /// </summary>
        private async Task UploadEditedFileAsync(string localPath, string remotePath)
        {
            if (PamRefuses(PamFileAction.Upload)) return;
            // A deleted temp file or a lost connection makes this a silent no-op.
            if (!IsRemoteConnected || !File.Exists(localPath)) return;
            try
            {
                await _sftpTransferGate.WaitAsync(_lifetimeCancellation.Token);
                try
                {
                    await Task.Run(() =>
                {
                    using var fs = File.OpenRead(localPath);
                    RemoteUploadCore(fs, remotePath, cancellationToken: _lifetimeCancellation.Token);
                }, _lifetimeCancellation.Token);
                }
                finally { _sftpTransferGate.Release(); }
                SetStatus(LocalizationService.T("Saved changes to server."));
                int slash = remotePath.LastIndexOf('/');
                var parent = slash <= 0 ? "/" : remotePath.Substring(0, slash);
                if (parent == _currentPath) await ListAsync(_currentPath);
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                // Disposing or replacing the panel cancels the current SSH activity.
            }
            catch (Exception ex)
            {
                // Both the status line and ShowStandaloneError report the failure, with the local
                // and remote paths.
                SetStatusError(LocalizationService.T("Save to server failed: {0}", RemoteError(ex)));
                ShowStandaloneError("Save", localPath, remotePath, ex);
            }
        }

        /// <summary>
        /// At "/" or an empty path nothing happens; at "." the server is asked for "..". Otherwise
        /// trailing slashes are trimmed and the last segment dropped: "/home/u/" becomes "/home/u"
        /// with the slash at 5, giving "/home"; "/home" has its slash at 0, giving "/".
        /// </summary>
        private async void Up_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_currentPath is "/" or "" or ".")
            {
                if (_currentPath == ".") await ListAsync("..");
                return;
            }
            var up = _currentPath.TrimEnd('/');
            int idx = up.LastIndexOf('/');
            up = idx <= 0 ? "/" : up.Substring(0, idx);
            // Synchronizar el panel local con la carpeta PADRE remota (up - el destino de navegación).
            await ListAsync(up);
            if (_synchronizeBrowsing && !string.IsNullOrEmpty(_localPath))
                await ListLocalAsync(Directory.GetParent(_localPath)?.FullName);
        }

        /// <summary>
        /// Relists the same path, so back and forward history stays unchanged.
        /// </summary>
        private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => await ListAsync(_currentPath);
    }
}
