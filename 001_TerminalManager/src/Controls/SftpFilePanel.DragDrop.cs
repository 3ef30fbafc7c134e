using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FluentFTP;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using TerminalManager;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Views;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        private async void LocalFilesList_Drop(object sender, DragEventArgs e)
        {
            ClearDropTarget();
            // This program's own formats are acted on only when this panel started the drag.
            if (e.Data.GetDataPresent(RemoteEntriesFormat) || e.Data.GetDataPresent(LocalEntriesFormat))
            {
                // Foreign payloads in this program's formats are dropped without action, even if
                // they also carry a file list.
                if (!IsOwnDrag(e.Data))
                {
                    return;
                }
            }
            // Dropping onto a folder row means "into that folder"; on empty space it still means here.
            string target = DropLocalDirectory(e) ?? _localPath;
            // Shift is passed on only for downloads; local moves and copies read Control alone.
            bool alternate = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
            bool control = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
            if (e.Data.GetDataPresent(LocalEntriesFormat))
            {
                try
                {
                    // Control means copy; otherwise items dragged within this list are moved.
                    await MoveOrCopyLocalEntriesAsync((List<LocalFileEntry>)e.Data.GetData(LocalEntriesFormat), target, control);
                }
                catch (Exception ex)
                {
                    SetStatusError(LocalizationService.T("Local operation failed: {0}", ex.Message));
                    // The source shown is the folder currently displayed, not each item's own
                    // folder.
                    ShowStandaloneError(control ? "Copy" : "Move", _localPath, target, ex, false);
                }
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Dragged in from elsewhere, Explorer included: these are copied and the source kept.
                var paths = ((string[])e.Data.GetData(DataFormats.FileDrop)).Select(path => new LocalFileEntry(path, Directory.Exists(path))).ToList();
                try
                {
                    // Files from outside are always copied, whatever keys are held, so the source
                    // is never removed.
                    await MoveOrCopyLocalEntriesAsync(paths, target, true);
                }
                catch (Exception ex)
                {
                    SetStatusError(LocalizationService.T("Local copy failed: {0}", ex.Message));
                    ShowStandaloneError("Copy", string.Join("; ", paths.Select(x => x.FullName)), target, ex, false);
                }
                return;
            }
            // A remote payload needs a live connection and a known local folder; without them the
            // drop is ignored.
            if (!IsRemoteConnected || string.IsNullOrEmpty(_localPath))
            {
                return;
            }
            if (!e.Data.GetDataPresent(RemoteEntriesFormat))
            {
                return;
            }
            // Pulling a remote item onto the local list downloads it, directly or into its folder.
            await DownloadEntriesAsync((List<RemoteEntry>)e.Data.GetData(RemoteEntriesFormat), true, target, alternate);
        }

        // Declares one of this panel's own transfers together with its owner's identity.
        private DataObject DragPayload(string format, object items)
        {
            var data = new DataObject(format, items);
            data.SetData(PanelIdFormat, _panelId);
            return data;
        }

        // Only a payload declared by this panel itself is acted upon.
        private bool IsOwnDrag(IDataObject data)
        {
            try
            {
                // A payload whose identity cannot be read counts as foreign, so a throwing data
                // object is ignored instead of breaking the drop.
                return data.GetDataPresent(PanelIdFormat) && data.GetData(PanelIdFormat) as string == _panelId;
            }
            catch
            {
                return false;
            }
        }

        private void FilesList_DragOver(object sender, DragEventArgs e)
        {
            bool downloading = e.Data.GetDataPresent(RemoteEntriesFormat);
            bool acceptable = downloading || e.Data.GetDataPresent(LocalEntriesFormat) || e.Data.GetDataPresent(DataFormats.FileDrop);
            // The cursor effect is only a hint: the drop handlers read the Control and Shift keys
            // again themselves when the drop happens.
            e.Effects = !acceptable ? DragDropEffects.None
                : downloading && (e.KeyStates & DragDropKeyStates.ControlKey) == 0 ? DragDropEffects.Move
                : (e.KeyStates & DragDropKeyStates.ShiftKey) != 0 ? DragDropEffects.Move
                : DragDropEffects.Copy;
            var row = DropRow(FilesList, e);
            // Only folder rows are outlined, because a drop on a file row lands in the folder
            // already shown.
            HighlightDropTarget(row?.DataContext is RemoteEntry item && item.IsDirectory ? row : null);
            e.Handled = true;
        }

        private void LocalFilesList_DragOver(object sender, DragEventArgs e)
        {
            bool fromLocal = e.Data.GetDataPresent(LocalEntriesFormat);
            bool acceptable = fromLocal || e.Data.GetDataPresent(RemoteEntriesFormat) || e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = !acceptable ? DragDropEffects.None
                : fromLocal && (e.KeyStates & DragDropKeyStates.ControlKey) == 0 ? DragDropEffects.Move
                : (e.KeyStates & DragDropKeyStates.ShiftKey) != 0 ? DragDropEffects.Move
                : DragDropEffects.Copy;
            var row = DropRow(LocalFilesList, e);
            HighlightDropTarget(row?.DataContext is LocalFileEntry item && item.IsDirectory ? row : null);
            e.Handled = true;
        }

        // The row under the pointer, if any, so a file can be dropped onto a folder instead of only into
        // whichever folder is shown.
        private static ListViewItem DropRow(ListView list, DragEventArgs e)
        {
            return list.InputHitTest(e.GetPosition(list)) is DependencyObject element
                ? ItemsControl.ContainerFromElement(list, element) as ListViewItem
                : null;
        }

        // The folder under a drop on the remote list, or null when the drop is not on one.
        private string DropRemoteDirectory(DragEventArgs e)
        {
            return DropRow(FilesList, e)?.DataContext is RemoteEntry entry && entry.IsDirectory ? entry.FullName : null;
        }

        // The folder under a drop on the local list, or null when the drop is not on one.
        private string DropLocalDirectory(DragEventArgs e)
        {
            return DropRow(LocalFilesList, e)?.DataContext is LocalFileEntry entry && entry.IsDirectory ? entry.FullName : null;
        }

        // Replaces line and paragraph separators, control and format characters and lone surrogate halves
        // with U+FFFD, so a name shown in a prompt cannot hide or disguise part of itself. A well-formed
        // surrogate pair is copied through whole.
        internal static string VisibleName(string name)
        {
            var visible = new StringBuilder(name.Length);
            for (int index = 0; index < name.Length; index++)
            {
                char c = name[index];
                // A high half followed by a low half is one character and is kept; a half alone
                // falls through and is replaced as Surrogate.
                if (char.IsHighSurrogate(c) && index + 1 < name.Length && char.IsLowSurrogate(name[index + 1]))
                {
                    visible.Append(c).Append(name[++index]);
                    continue;
                }
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                bool cannotBePrinted = category == UnicodeCategory.LineSeparator || category == UnicodeCategory.ParagraphSeparator
                    || category == UnicodeCategory.Control || category == UnicodeCategory.Format
                    || category == UnicodeCategory.Surrogate;
                visible.Append(cannotBePrinted ? '\uFFFD' : c);
            }
            return visible.ToString();
        }

        private static string LocalReplaceQuestion(string name, string destination, bool incomingIsDirectory)
        {
            name = VisibleName(name);
            if (!Directory.Exists(destination))
            {
                return LocalizationService.T("\"{0}\" already exists at the destination.\n\nReplace it?", name);
            }
            return !incomingIsDirectory
                ? LocalizationService.T("A folder named \"{0}\" already exists at the destination.\n\nReplacing it with a file deletes that folder and everything inside it. Continue?", name)
                : LocalizationService.T("A folder named \"{0}\" already exists at the destination.\n\nFiles inside it with the same names will be overwritten, without asking again for each one. Continue?", name);
        }

        private static string RemoteReplaceQuestion(string name, bool? destinationIsDirectory, bool incomingIsDirectory)
        {
            name = VisibleName(name);
            // An unknown destination is treated as a possible folder only when a file is arriving;
            // a folder arriving on an unknown destination gets the plain question.
            if (destinationIsDirectory == null && !incomingIsDirectory)
            {
                return LocalizationService.T("The server could not say what \"{0}\" at the destination is.\n\nIf it is a folder, replacing it with a file deletes that folder and everything inside it. Continue?", name);
            }
            // The kind of the thing that is already there decides what replacing it costs.
            if (destinationIsDirectory != true)
            {
                return LocalizationService.T("\"{0}\" already exists at the destination.\n\nReplace it?", name);
            }
            return !incomingIsDirectory
                ? LocalizationService.T("A folder named \"{0}\" already exists at the destination.\n\nReplacing it with a file deletes that folder and everything inside it. Continue?", name)
                : LocalizationService.T("A folder named \"{0}\" already exists at the destination.\n\nFiles inside it with the same names will be overwritten, without asking again for each one. Continue?", name);
        }

        // Whether the thing at the destination is a folder, asked of the server; null when it cannot say.
        private async Task<bool?> RemoteIsDirectoryAsync(string path)
        {
            try
            {
                // Any failure, a missing entry included, becomes null, which the callers treat as
                // "could be a folder".
                return await Task.Run(() => RemoteMetadataCore(path).IsDirectory);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Moving a folder removes it once everything inside it has arrived, so ordinary files need no
        // question. Only the move path is asked about: copying removes nothing.
        private static bool NeedsMoveConfirmation(bool deleteSource, bool anyDirectory) => deleteSource && anyDirectory;

        // Asks about a move that would remove a folder once it has arrived.
        private static bool ConfirmDirectoryMove(bool deleteSource, bool toServer, int count, bool anyDirectory)
        {
            if (!NeedsMoveConfirmation(deleteSource, anyDirectory))
            {
                return true;
            }
            return AppDialog.Show(
                toServer
                    ? LocalizationService.N("Move {0} item to the server? A folder is removed only after everything inside it has arrived.|Move {0} items to the server? A folder is removed only after everything inside it has arrived.", count)
                    : LocalizationService.N("Move {0} item to this computer? A folder is removed only after everything inside it has arrived.|Move {0} items to this computer? A folder is removed only after everything inside it has arrived.", count),
                LocalizationService.T("Move"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        // Confirms an operation that would replace something already at the destination.
        private ReplaceConfirmation ConfirmReplace(string message, bool showReplaceAll)
        {
            var dialog = new ReplaceConfirmationDialog(message, showReplaceAll) { Owner = Window.GetWindow(this) };
            return dialog.ShowDialog() == true ? dialog.Result : ReplaceConfirmation.Cancel;
        }

        // Outlines the folder a drag is currently over, so where a drop will land is visible rather than
        // only implied by the drag cursor.
        private void HighlightDropTarget(ListViewItem row)
        {
            // The same row is kept as it is, so a DragOver firing repeatedly does not save the
            // highlighted border as the original.
            if (ReferenceEquals(row, _dropTargetRow))
            {
                return;
            }
            ClearDropTarget();
            if (row == null)
            {
                return;
            }
            _dropTargetRow = row;
            // The row's own border is saved so clearing puts back exactly what was there.
            _dropTargetOldBorder = row.BorderBrush;
            _dropTargetOldThickness = row.BorderThickness;
            row.SetResourceReference(BorderBrushProperty, "Brush.Primary");
            row.BorderThickness = new Thickness(1);
        }

        private void FileList_DragLeave(object sender, DragEventArgs e) => ClearDropTarget();

        private void ClearDropTarget()
        {
            if (_dropTargetRow == null)
            {
                return;
            }
            _dropTargetRow.BorderBrush = _dropTargetOldBorder;
            _dropTargetRow.BorderThickness = _dropTargetOldThickness;
            _dropTargetRow = null;
            // Thickness is a struct and needs no clearing; the saved brush is dropped so the row
            // is not held.
            _dropTargetOldBorder = null;
        }

        private async Task<bool> MoveOrCopyRemoteEntriesAsync(List<RemoteEntry> entries, string targetDirectory, bool copy)
        {
            if (PamRefuses(copy ? Services.PamGateway.PamFileAction.CopyOnServer : Services.PamGateway.PamFileAction.Rename))
            {
                return false;
            }
            if (!IsRemoteConnected)
            {
                return false;
            }
            int changed = 0;
            bool replaceAll = false;
            foreach (var entry in entries)
            {
                // Trailing slashes are trimmed so "/a/" and "/a" compare equal; comparison is
                // ordinal and case-sensitive, as remote paths are.
                string sourcePath = entry.FullName.TrimEnd('/');
                string placed = targetDirectory.TrimEnd('/');
                // A folder may not land on itself or on any folder below it; the appended "/"
                // keeps "/ab" from counting as inside "/a".
                if (entry.IsDirectory && (string.Equals(sourcePath, placed, StringComparison.Ordinal) || placed.StartsWith(sourcePath + "/", StringComparison.Ordinal)))
                {
                    AppDialog.Show(LocalizationService.T("Cannot place \"{0}\" inside itself.", entry.Name), LocalizationService.T(copy ? "Copy" : "Move"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                string target = placed + "/" + entry.Name;
                // Dropping an item onto its own folder: a move does nothing, a copy gets a fresh name beside it.
                if (string.Equals(sourcePath, target, StringComparison.Ordinal))
                {
                    if (!copy)
                    {
                        continue;
                    }
                    // Only a copy onto its own folder gets here, and the unique name means the
                    // existence check below normally finds nothing.
                    target = await UniqueRemoteCopyPathAsync(placed, entry.Name, entry.IsDirectory);
                }
                bool exists = await Task.Run(() => RemoteExistsCore(target));
                if (exists)
                {
                    bool? destinationIsDirectory = await RemoteIsDirectoryAsync(target);
                    // A file landing on a folder, or on something the server could not identify, is asked
                    // about on its own and never covered by "replace all".
                    bool mayReplaceFolder = !entry.IsDirectory && destinationIsDirectory != false;
                    // "Replace all" answers only items that cannot remove a folder; those are
                    // always asked about again.
                    ReplaceConfirmation answer = replaceAll && !mayReplaceFolder
                        ? ReplaceConfirmation.Yes
                        : ConfirmReplace(
                            mayReplaceFolder
                                ? RemoteReplaceQuestion(entry.Name, destinationIsDirectory, false)
                                : LocalizationService.T("\"{0}\" already exists in the destination. Replace it?", VisibleName(entry.Name)),
                            entries.Count > 1 && !mayReplaceFolder);
                    if (answer == ReplaceConfirmation.Cancel)
                    {
                        // Cancel stops the remaining items, but whatever was already done stays
                        // done, and the list is still refreshed below.
                        break;
                    }
                    if (answer == ReplaceConfirmation.No)
                    {
                        continue;
                    }
                    replaceAll |= answer == ReplaceConfirmation.YesToAll;
                }
                if (copy)
                {
                    await Task.Run(() => RemoteCopyReplacingCore(entry.FullName, target));
                }
                else
                {
                    await Task.Run(() => RemoteMoveReplacingCore(entry.FullName, target));
                }
                LogFileAction(copy ? "Copy" : "Move", copy ? "copy" : "arrow-right", entry.FullName, target);
                changed++;
            }
            await ListAsync(_currentPath);
            SetStatus(LocalizationService.N(copy ? "Copied {0} remote item.|Copied {0} remote items." : "Moved {0} remote item.|Moved {0} remote items.", changed));
            // True only when at least one item was moved or copied; skipped, refused and cancelled
            // items all count as nothing.
            return changed > 0;
        }

        // A name no item here has claimed, for a copy: " - Copy" first, then " - Copy (2)",
        // " - Copy (3)" and so on.
        private async Task<string> UniqueRemoteCopyPathAsync(string directory, string name, bool directoryEntry)
        {
            // A folder keeps its whole name as the stem: "a.b" becomes "a.b - Copy", while the
            // file "a.txt" becomes "a - Copy.txt".
            string extension = directoryEntry ? "" : Path.GetExtension(name);
            string stem = directoryEntry ? name : Path.GetFileNameWithoutExtension(name);
            // The loop has no upper bound; it ends only when the server reports a free name,
            // asking once per candidate.
            for (int number = 1; ; number++)
            {
                string ending = number == 1 ? " - Copy" : $" - Copy ({number})";
                string candidate = directory.TrimEnd('/') + "/" + stem + ending + extension;
                if (!await Task.Run(() => RemoteExistsCore(candidate)))
                {
                    return candidate;
                }
            }
        }

        private async Task<bool> MoveOrCopyLocalEntriesAsync(List<LocalFileEntry> entries, string targetDirectory, bool copy)
        {
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                return false;
            }
            // Trailing separators are trimmed, except a drive root's own, so the paths below compare as written.
            string targetRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DriveAnchored(targetDirectory)));
            int changed = 0;
            bool replaceAll = false;
            foreach (var entry in entries)
            {
                string source = Path.GetFullPath(entry.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The separator is appended to both sides so that a folder "C:\a" is not taken as
                // the parent of "C:\ab"; the comparison ignores case, matching the local file
                // system.
                if (entry.IsDirectory && (string.Equals(source, targetRoot, StringComparison.OrdinalIgnoreCase) || (targetRoot + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    AppDialog.Show(LocalizationService.T("Cannot place \"{0}\" inside itself.", entry.Name), LocalizationService.T(copy ? "Copy" : "Move"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                string target = Path.Combine(targetRoot, entry.Name);
                // A junction or symbolic link can make a different path name the same folder, so the check
                // above is repeated by identity.
                if (entry.IsDirectory && await Task.Run(() => LeadsBackInto(source, targetRoot)))
                {
                    AppDialog.Show(LocalizationService.T("\"{0}\" leads back into \"{1}\" itself, so nothing was moved or copied.", target, source),
                        LocalizationService.T(copy ? "Copy" : "Move"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                // Source and target are equal only when an item is dropped onto the folder it
                // already lives in.
                if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                {
                    if (!copy)
                    {
                        continue;
                    }
                    target = UniqueCopyPath(target, entry.IsDirectory);
                }
                // A file about to replace a folder is asked about on its own and never covered by "replace all".
                bool replacingFile = !entry.IsDirectory && Directory.Exists(target);
                // A folder already there is merged only when it is a real folder and not a link.
                bool mergesFolder = entry.IsDirectory && Directory.Exists(target) && !IsReparsePoint(target);
                bool folderDeletionConsented = false;
                if (File.Exists(target) || Directory.Exists(target))
                {
                    ReplaceConfirmation answer = replaceAll && !replacingFile
                        ? ReplaceConfirmation.Yes
                        : ConfirmReplace(
                            replacingFile
                                ? LocalReplaceQuestion(entry.Name, target, entry.IsDirectory)
                                : mergesFolder
                                    ? LocalizationService.T("A folder named \"{0}\" is already in the destination. Merge them? Files of the same name inside it are overwritten.", entry.Name)
                                    : LocalizationService.T("\"{0}\" already exists in the destination. Replace it?", entry.Name),
                            entries.Count > 1 && !replacingFile);
                    if (answer == ReplaceConfirmation.Cancel)
                    {
                        break;
                    }
                    if (answer == ReplaceConfirmation.No)
                    {
                        continue;
                    }
                    replaceAll |= answer == ReplaceConfirmation.YesToAll;
                    // Deleting a folder to put a file in its place is allowed only by an answer
                    // given for that item itself, never by an earlier "replace all".
                    folderDeletionConsented = replacingFile;
                }
                // Items that could not be placed are collected and reported together.
                var left = new List<string>();
                // The file work runs on a background thread; the dialogs above and the error
                // dialog below stay on the UI thread.
                await Task.Run(() =>
                {
                    if (mergesFolder)
                    {
                        MergeLocalFolder(source, target, !copy, 0, left);
                        return;
                    }
                    // A folder cannot be renamed across volumes, so it is copied over and its source removed afterwards.
                    if (!copy && entry.IsDirectory && !SameLocalVolume(source, targetRoot))
                    {
                        MoveLocalFolderAcrossVolumes(source, target, left);
                        return;
                    }
                    // Staged beside the destination under a unique name, then committed in place of whatever is there.
                    string temporary = target + $".fennenex-{(copy ? "copy" : "move")}-{Guid.NewGuid():N}.tmp";
                    try
                    {
                        if (copy)
                        {
                            CopyLocalPath(source, temporary, 0);
                        }
                        else if (entry.IsDirectory)
                        {
                            Directory.Move(source, temporary);
                        }
                        else
                        {
                            File.Move(source, temporary);
                        }
                        TransferFileCommit.ReplaceFromStaging(temporary, target, folderDeletionConsented);
                    }
                    catch
                    {
                        // A copy can always throw away its staged result, because the source was
                        // never touched.
                        if (copy)
                        {
                            try
                            {
                                if (Directory.Exists(temporary))
                                {
                                    Directory.Delete(temporary, true);
                                }
                                else if (File.Exists(temporary))
                                {
                                    File.Delete(temporary);
                                }
                            }
                            catch (Exception cleanupError)
                            {
                                AppLog.Write("transfer", "Temporary local copy cleanup failed for " + temporary + ": " + cleanupError.Message);
                            }
                        }
                        else if (!File.Exists(source) && !Directory.Exists(source))
                        {
                            // A failed move puts the staged item back where it came from.
                            if (File.Exists(temporary) || Directory.Exists(temporary))
                            {
                                if (Directory.Exists(temporary))
                                {
                                    Directory.Move(temporary, source);
                                }
                                else
                                {
                                    File.Move(temporary, source, false);
                                }
                            }
                        }
                        // Rethrown so the drop handler reports it; items already done earlier in
                        // the list stay done.
                        throw;
                    }
                });
                LogFileAction(copy ? "Copy" : "Move", copy ? "copy" : "arrow-right", source, target);
                if (left.Count > 0)
                {
                    ShowPanelError(LocalizationService.T("These items were left where they were: a folder and a file of the same name met, or the folder still holds something.\n{0}", string.Join("\n", left)));
                }
                // An item counts as changed even when some of its contents were left behind.
                changed++;
            }
            await ListLocalAsync(_localPath);
            SetStatus(LocalizationService.N(copy ? "Copied {0} local item.|Copied {0} local items." : "Moved {0} local item.|Moved {0} local items.", changed));
            return changed > 0;
        }

        // Whether the target directory, or any folder above it, is the very folder being moved or copied,
        // checked both as written and as resolved through links. A source that is itself a link is not followed.
        internal static bool LeadsBackInto(string source, string targetDirectory)
        {
            try
            {
                // A source that is itself a link returns false at once, so only the name checks
                // made earlier guard it.
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
                var identity = Services.LocalServers.SafeOpen.EntryId(source);
                if (!identity.HasValue)
                {
                    return false;
                }
                string full = Path.GetFullPath(targetDirectory);
                string realized;
                // Without access to resolve the path, only the path as written is walked.
                try { realized = Services.LocalServers.RootJail.RealPath(full); } catch (UnauthorizedAccessException) { realized = null; }
                // The resolved path is checked first, then the path as written, so a link anywhere
                // in the target's ancestry is still caught; a null resolved path ends its loop at
                // once.
                foreach (string asked in new[] { realized, full })
                {
                    // Each pass climbs one parent towards the root; GetDirectoryName returns null
                    // at the root, which ends the walk.
                    for (string part = asked; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
                    {
                        var arrived = Services.LocalServers.SafeOpen.EntryId(part);
                        if (!arrived.HasValue)
                        {
                            continue;
                        }
                        var candidate = arrived.Value;
                        // Two paths name the same folder only when both parts of their entry
                        // identity (device and file number) match.
                        if (candidate == identity.Value)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return false;
            }
        }

        // Whether two paths are on the same volume, judged by their roots.
        private static bool SameLocalVolume(string a, string b) =>
            string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

        // Merges one local folder into another already there, without deleting anything already in it
        // that was not part of this copy. Runs on a background thread, reporting problems through left
        // rather than dialogs.
        internal static void MergeLocalFolder(string source, string target, bool move, int depth, List<string> left)
        {
            // Recursion is capped at 64 levels below the first folder, so a very deep or looping
            // tree fails with an IOException instead of overflowing the stack.
            if (depth > MaxLocalWalkDepth)
            {
                throw new IOException("Folder nesting limit exceeded.");
            }
            bool sameVolume = SameLocalVolume(source, target);
            // The listing is materialised first because the loop moves and deletes entries of this
            // same folder while it runs.
            foreach (var item in Directory.EnumerateFileSystemEntries(source).ToList())
            {
                string destination = Path.Combine(target, Path.GetFileName(item));
                var attributes = File.GetAttributes(item);
                bool directory = attributes.HasFlag(FileAttributes.Directory);
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // Links are never followed or moved; they are left where they are and reported.
                    left.Add(item);
                    continue;
                }
                if (directory)
                {
                    if (Directory.Exists(destination) && !IsReparsePoint(destination))
                    {
                        MergeLocalFolder(item, destination, move, depth + 1, left);
                    }
                    else if (File.Exists(destination) || Directory.Exists(destination))
                    {
                        left.Add(item);
                    }
                    else if (move && sameVolume)
                    {
                        // On one volume a folder with no counterpart at the destination is renamed
                        // whole, with no copy.
                        Directory.Move(item, destination);
                    }
                    else if (move)
                    {
                        MoveLocalFolderAcrossVolumes(item, destination, left);
                    }
                    else
                    {
                        // The whole folder is copied under a temporary name first and renamed only once complete.
                        string temporary = destination + $".fennenex-copy-{Guid.NewGuid():N}.tmp";
                        try
                        {
                            CopyLocalPath(item, temporary, depth + 1);
                            // The rename fails if something took the destination name meanwhile;
                            // the catch then removes the partial temporary copy.
                            Directory.Move(temporary, destination);
                        }
                        catch
                        {
                            try { if (Directory.Exists(temporary)) { DeleteLocalEntry(temporary); } } catch (IOException) { }
                            throw;
                        }
                    }
                }
                else if (Directory.Exists(destination))
                {
                    // A file met a folder of the same name: left on its own.
                    left.Add(item);
                }
                else if (move && sameVolume)
                {
                    // Overwrite is true: an existing file of the same name is replaced, which the
                    // merge question has already warned about.
                    File.Move(item, destination, true);
                }
                else
                {
                    string temporary = destination + $".fennenex-copy-{Guid.NewGuid():N}.tmp";
                    var info = new FileInfo(item);
                    long length = info.Length;
                    // The length and time are captured before the copy; a move deletes the source
                    // only when both still match afterwards.
                    DateTime writtenUtc = info.LastWriteTimeUtc;
                    try
                    {
                        File.Copy(item, temporary);
                        File.Move(temporary, destination, true);
                    }
                    catch
                    {
                        try { if (File.Exists(temporary)) { File.Delete(temporary); } } catch (IOException) { }
                        throw;
                    }
                    // This runs after the copy and before the unchanged check, so it can alter the
                    // source in that gap.
                    LocalFileCopiedForTest?.Invoke(item);
                    // A source changed while it was being copied is kept and reported rather than deleted.
                    if (move && !UnchangedSince(item, length, writtenUtc))
                    {
                        left.Add(item);
                    }
                    else if (move)
                    {
                        File.Delete(item);
                    }
                }
            }
            // Only a directory with nothing left in it is removed.
            if (move)
            {
                // Non-recursive on purpose: anything reported in left is still inside, so the
                // delete fails and the folder itself is reported instead of being removed with its
                // contents.
                try { Directory.Delete(source, false); }
                catch (IOException) { left.Add(source); }
            }
        }

        // Across a volume boundary a folder cannot be renamed, so it is copied to a temporary name beside
        // the target, committed, and only then are the copied source files removed.
        internal static void MoveLocalFolderAcrossVolumes(string source, string target, List<string> left)
        {
            string temporary = target + $".fennenex-move-{Guid.NewGuid():N}.tmp";
            var copiedFiles = new List<(string Path, long Length, DateTime WrittenUtc)>();
            var copiedDirectories = new List<string>();
            try
            {
                CopyLocalPathRecording(source, temporary, 0, copiedFiles, copiedDirectories);
                // A file already at the target is replaced through the staging commit; otherwise
                // the temporary folder is renamed into place, which throws if a folder appeared
                // there meanwhile.
                if (File.Exists(target))
                {
                    TransferFileCommit.ReplaceFromStaging(temporary, target, false);
                }
                else
                {
                    Directory.Move(temporary, target);
                }
            }
            catch
            {
                // Only what the failed copy itself wrote at the temporary name is removed.
                try { if (Directory.Exists(temporary)) { DeleteLocalEntry(temporary); } } catch (IOException) { }
                throw;
            }
            // Source files are deleted only after the whole copy has been committed at the target,
            // so a failure before this point leaves every source file in place.
            foreach (var (path, length, writtenUtc) in copiedFiles)
            {
                try
                {
                    if (!UnchangedSince(path, length, writtenUtc))
                    {
                        // Something changed it while it was being copied: kept and reported.
                        left.Add(path);
                        continue;
                    }
                    File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    left.Add(path);
                }
            }
            // Deepest folders first; only the top folder is reported when it cannot be removed.
            for (int index = copiedDirectories.Count - 1; index >= 0; index--)
            {
                try
                {
                    Directory.Delete(copiedDirectories[index], false);
                }
                catch (IOException)
                {
                    // A folder deeper down that cannot be removed also keeps the top folder from
                    // being removed, so reporting only the top one still names every folder left
                    // behind.
                    if (index == 0)
                    {
                        left.Add(copiedDirectories[index]);
                    }
                }
            }
        }

        // Whether a file still has the length and time captured before it was copied.
        private static bool UnchangedSince(string path, long length, DateTime writtenUtc)
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length == length && info.LastWriteTimeUtc == writtenUtc;
        }

        // Copies a file or folder, recording each source file with its length and time as taken before the
        // copy and each source folder, so a later delete of the source has something to compare with.
        private static void CopyLocalPathRecording(string source, string target, int depth, List<(string, long, DateTime)> files, List<string> directories)
        {
            if (depth > MaxLocalWalkDepth)
            {
                throw new IOException("Folder nesting limit exceeded.");
            }
            if (File.Exists(source))
            {
                var info = new FileInfo(source);
                long length = info.Length;
                DateTime writtenUtc = info.LastWriteTimeUtc;
                // The copy never overwrites: the temporary folder is new, so an existing file
                // there could only mean something else wrote into it.
                File.Copy(source, target, false);
                // The length and time are read before the copy, so a write during the copy makes
                // the later comparison fail and the source file is kept.
                files.Add((source, length, writtenUtc));
                LocalFileCopiedForTest?.Invoke(source);
                return;
            }
            if (IsReparsePoint(source))
            {
                throw new IOException("Copying directory links is not supported.");
            }
            Directory.CreateDirectory(target);
            // Folders are recorded parent before child, so walking this list backwards removes the
            // deepest folders first and the top folder last, at index 0.
            directories.Add(source);
            foreach (var item in Directory.EnumerateFileSystemEntries(source))
            {
                CopyLocalPathRecording(item, Path.Combine(target, Path.GetFileName(item)), depth + 1, files, directories);
            }
        }
    }
}
