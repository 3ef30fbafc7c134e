/*
 * Implements the file panel's commands on both panes: new file, rename, duplicate, move, delete,
 * permissions, copying a path or name, and properties. Each remote command that changes something
 * first passes the PamRefuses gate and needs IsRemoteConnected. It runs its SFTP or SSH work
 * through Task.Run, then logs with LogFileAction, relists the pane and sets the status line. A
 * failure logs the same action with the error text instead. Moving between panes only decides
 * conflicts and hands Job records to Enqueue, or passes folders to UploadEntriesAsync and
 * DownloadEntriesAsync. Remote recursive deletion plans the whole walk before removing anything,
 * and local deletion removes reparse points without entering them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using PamGateway = TerminalManager.Services.PamGateway;
using TerminalManager.Views;

namespace TerminalManager.Controls;

public partial class SftpFilePanel : UserControl, IDisposable
{
    private async void NewFileLocal_Click(object sender, RoutedEventArgs e)
    {
        // With no local folder open there is nowhere to create the file, so the command does
        // nothing.
        if (string.IsNullOrEmpty(_localPath)) return;
        if (!TryPromptName(LocalizationService.T("New file name:"), LocalizationService.T("New File"),
                "", out var name)) return;
        try
        {
            var path = Path.Combine(_localPath, name);
            // The overwrite question appears only when a file of that name exists; declining
            // returns before anything on disk is touched.
            if (File.Exists(path) && AppDialog.Show(
                    LocalizationService.T("\"{0}\" already exists. Overwrite it?", name),
                    LocalizationService.T("New File"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // File.Create makes a zero-length file, or truncates an existing one once the user
            // agreed to overwrite. Disposing the returned stream at once releases the handle, so
            // the new file is not left locked while the list reloads.
            File.Create(path).Dispose();
            LogFileAction("New file", "file-plus", path, "", null);
            await ListLocalAsync(_localPath);
            SetStatus(LocalizationService.T("Created file {0}", name));
        }
        catch (Exception ex)
        {
            // The path is rebuilt here because the one in the try block is out of scope; the log
            // entry still names the intended target.
            LogFileAction("New file", "file-plus", Path.Combine(_localPath, name), "", ex.Message);
            SetStatusError(LocalizationService.T("Create failed: {0}", ex.Message));
        }
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        // The PAM gate is checked before the selection, so a refused rename never shows the name
        // prompt.
        if (PamRefuses(PamGateway.PamFileAction.Rename)) return;
        if (FilesList.SelectedItem is not RemoteEntry entry || entry.IsParent || !IsRemoteConnected) return;
        if (!TryPromptName(LocalizationService.T("New name:"), LocalizationService.T("Rename"), entry.Name, out var name)) return;
        // Keeping the same name is a no-op and sends nothing to the server.
        if (name == entry.Name) return;
        // The new name is joined to the folder being listed, not to the entry's own parent.
        // TrimEnd avoids a double slash, so "/" with "a" gives "/a" and not "//a".
        var dest = _currentPath.TrimEnd('/') + "/" + name;
        try
        {
            // The SFTP call runs off the UI thread. Its exception comes back through the await
            // into the catch below.
            await Task.Run(() => RemoteRenameCore(entry.FullName, dest));
            LogFileAction("Rename", "rename", entry.FullName, dest, null);
            // The relist happens after the log entry, so the audit records the rename even if
            // listing then fails.
            await ListAsync(_currentPath);
            SetStatus(LocalizationService.T("Renamed to {0}", name));
        }
        catch (Exception ex)
        {
            LogFileAction("Rename", "rename", entry.FullName, dest, RemoteError(ex));
            SetStatusError(LocalizationService.T("Rename failed: {0}", RemoteError(ex)));
        }
    }

    private async void DuplicateRemote_Click(object sender, RoutedEventArgs e)
    {
        // Only the remote pane can duplicate on the server; a click while the local pane is active
        // is ignored.
        if (_activePane != ActivePane.Remote) return;
        if (FilesList.SelectedItem is not RemoteEntry entry || entry.IsParent || !IsRemoteConnected) return;
        if (PamRefuses(PamGateway.PamFileAction.CopyOnServer)) return;
        // The suggested name appends "-copy" after the full name, so "notes.txt" is offered as
        // "notes.txt-copy".
        if (!TryPromptName(LocalizationService.T("Duplicate as:"), LocalizationService.T("Duplicate"),
                entry.Name + "-copy", out var name)) return;
        var dest = _currentPath.TrimEnd('/') + "/" + name;
        try
        {
            // The existence check runs off the UI thread. The replace question is asked only when
            // it returns true, and anything but Yes abandons the duplicate.
            if (await Task.Run(() => RemoteExistsCore(dest)) &&
                AppDialog.Show(LocalizationService.T("\"{0}\" already exists. Replace it?", name),
                               LocalizationService.T("Duplicate"), MessageBoxButton.YesNo,
                               MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The copy replaces the destination only after the user has agreed to that above.
            await Task.Run(() => RemoteCopyReplacingCore(entry.FullName, dest));
            LogFileAction("Duplicate", "copy", entry.FullName, dest, null);
            await ListAsync(_currentPath);
            SetStatus(LocalizationService.T("Duplicated {0} as {1}.", entry.Name, name));
        }
        catch (Exception ex)
        {
            LogFileAction("Duplicate", "copy", entry.FullName, dest, RemoteError(ex));
            SetStatusError(LocalizationService.T("Duplicate failed: {0}", RemoteError(ex)));
        }
    }

    private async void MoveRemote_Click(object sender, RoutedEventArgs e)
    {
        if (_activePane != ActivePane.Remote) return;
        if (FilesList.SelectedItem is not RemoteEntry entry || entry.IsParent || !IsRemoteConnected) return;
        // A remote move is gated as a rename, the same PAM action the Rename command uses.
        if (PamRefuses(PamGateway.PamFileAction.Rename)) return;
        // A cancelled prompt returns null, and ?? turns that into an empty string, which the next
        // check treats as "do nothing".
        var dest = TextPromptDialog.Ask(this, LocalizationService.T("Move to"),
                                        LocalizationService.T("Move to remote path:"), entry.FullName)?.Trim() ?? "";
        if (dest.Length == 0 || dest == entry.FullName) return;
        // A leading slash makes the target absolute; anything else is relative to the listed
        // folder. With _currentPath "/home/u/" and input "a/b", the target is "/home/u/a/b".
        var absolute = dest.StartsWith('/') ? dest : _currentPath.TrimEnd('/') + "/" + dest;
        try
        {
            if (await Task.Run(() => RemoteExistsCore(absolute)) &&
                AppDialog.Show(LocalizationService.T("The destination already exists. Replace it?"),
                               LocalizationService.T("Move to"), MessageBoxButton.YesNo,
                               MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Replacing is allowed only because the user accepted it above, or because nothing
            // existed at the target when checked.
            await Task.Run(() => RemoteMoveReplacingCore(entry.FullName, absolute));
            LogFileAction("Move", "arrow-right", entry.FullName, absolute, null);
            await ListAsync(_currentPath);
            SetStatus(LocalizationService.T("Moved {0}.", entry.Name));
        }
        catch (Exception ex)
        {
            LogFileAction("Move", "arrow-right", entry.FullName, absolute, RemoteError(ex));
            SetStatusError(LocalizationService.T("Move failed: {0}", RemoteError(ex)));
        }
    }

    /// <summary>Move = upload + delete source, or download + delete original.</summary>
    private async Task QueueMoveTransferAsync()
    {
        // The PAM action follows the direction: remote-to-local from the remote pane,
        // local-to-remote from the local pane.
        if (PamRefuses(_activePane == ActivePane.Remote
            ? PamGateway.PamFileAction.MoveRemoteToLocal : PamGateway.PamFileAction.MoveLocalToRemote)) return;
        // Both ends must exist: a live remote session and an open local folder.
        if (!IsRemoteConnected || string.IsNullOrEmpty(_localPath)) return;
        if (_activePane == ActivePane.Local)
        {
            var locals = LocalFilesList.SelectedItems.Cast<LocalFileEntry>()
                .Where(x => !x.IsParent).ToList();
            if (locals.Count == 0) return;
            // A selection with any folder hands the whole selection, files included, to the upload
            // path with deleteSource set, and skips the prompts below.
            if (locals.Any(x => x.IsDirectory))
            {
                await UploadEntriesAsync(locals, false, destinationDirectory: _currentPath, deleteSource: true);
                return;
            }
            if (AppDialog.Show(
                    LocalizationService.N("Upload {0} file and delete the local originals after each successful transfer?|Upload {0} files and delete the local originals after each successful transfer?", locals.Count),
                    LocalizationService.T("Move to server"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Ask about existing remote files ONCE, like a single upload — otherwise the
            // move waits for a second confirmation on every item it uploads.
            // Every file that stays local is named to the user.
            bool replaceAll = false;
            // Names the user chose to leave in place, reported together once the loop ends.
            var kept = new List<string>();
            foreach (var item in locals)
            {
                // Each upload lands in the listed remote folder under its local name.
                var remote = _currentPath.TrimEnd('/') + "/" + item.Name;
                // Set only when the user agreed to replace an entry of a different kind, and
                // copied into the job.
                bool folderDeletionConsented = false;
                if (await Task.Run(() => RemoteExistsCore(remote)))
                {
                    var replaceIsDirectory = await RemoteIsDirectoryAsync(remote);
                    // Anything other than a definite false counts as a different kind, so a remote
                    // folder, or a type that could not be read (null), gets its own question. Such
                    // an item is never replaced silently by an earlier Yes to all.
                    bool differentKindOfFile = replaceIsDirectory != false;
                    // Yes to all answers later same-kind conflicts without asking. The second
                    // argument is true only when the batch has several items and the kinds match.
                    var choice = replaceAll && !differentKindOfFile ? ReplaceConfirmation.Yes :
                        ConfirmReplace(differentKindOfFile
                            ? RemoteReplaceQuestion(item.Name, replaceIsDirectory, false)
                            : LocalizationService.T("\"{0}\" already exists. Replace it?", item.Name),
                        locals.Count > 1 && !differentKindOfFile);
                    // Cancel ends the loop, but uploads already enqueued for earlier items stay
                    // queued.
                    if (choice == ReplaceConfirmation.Cancel) return;
                    if (choice == ReplaceConfirmation.No) { kept.Add(item.Name); continue; }
                    // |= keeps Yes to all switched on once chosen; a later Yes does not clear it.
                    replaceAll |= choice == ReplaceConfirmation.YesToAll;
                    folderDeletionConsented = differentKindOfFile;
                }
                // Uploads are enqueued one by one as they are accepted. Two local files in one
                // folder cannot share a name, so no collision pass is needed here.
                Enqueue(new Job(true, item.FullName, remote, item.Name, item.Length,
                                DeleteSource: true) { DirectoryReplacementConsented = folderDeletionConsented });
            }
            SayKeptByTheUser(kept);
        }
        else
        {
            var remotes = FilesList.SelectedItems.Cast<RemoteEntry>()
                .Where(x => !x.IsParent).ToList();
            if (remotes.Count == 0) return;
            // A selection with any folder goes to the download path with deleteSource set,
            // skipping the per-file prompts.
            if (remotes.Any(x => x.IsDirectory))
            {
                await DownloadEntriesAsync(remotes, false, destinationDirectory: _localPath, deleteSource: true);
                return;
            }
            if (AppDialog.Show(
                    LocalizationService.N("Download {0} file and delete the remote originals after each successful transfer?|Download {0} files and delete the remote originals after each successful transfer?", remotes.Count),
                    LocalizationService.T("Move to computer"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            bool replaceAll = false;
            var jobs = new List<Job>();     // only accepted transfers become jobs
            var kept = new List<string>();
            foreach (var item in remotes)
            {
                // The check and the enqueue below must agree on ONE local path.
                var local = Path.Combine(_localPath, SafeLocalFileName(item.Name));
                // Folders were routed away above, so every item here is a file. The flag marks a
                // local folder that would be replaced by that file.
                bool replacesDirectoryWithFile = !item.IsDirectory && Directory.Exists(local);
                bool folderDeletionConsented = false;
                // A folder or a file at the target both count as existing, so neither is
                // overwritten without a question.
                if (File.Exists(local) || Directory.Exists(local))
                {
                    var choice = replaceAll && !replacesDirectoryWithFile ? ReplaceConfirmation.Yes :
                        ConfirmReplace(LocalReplaceQuestion(item.Name, local, item.IsDirectory),
                                       remotes.Count > 1 && !replacesDirectoryWithFile);
                    // Cancel returns before anything is enqueued, because accepted downloads are
                    // only gathered in jobs until the loop ends.
                    if (choice == ReplaceConfirmation.Cancel) return;
                    if (choice == ReplaceConfirmation.No) { kept.Add(item.Name); continue; }
                    replaceAll |= choice == ReplaceConfirmation.YesToAll;
                    folderDeletionConsented = replacesDirectoryWithFile;
                }
                jobs.Add(new Job(false, local, item.FullName, item.Name, item.Length,
                                 DeleteSource: true) { DirectoryReplacementConsented = folderDeletionConsented });
            }
            // The collision check runs over the finished list. If it throws, none of the gathered
            // jobs is enqueued.
            EnsureNoLocalCollisions(jobs);
            foreach (var job in jobs) Enqueue(job);
            SayKeptByTheUser(kept);
        }
    }

    /// <summary>Tell the user which existing files the batch LEFT ALONE, so they are not
    /// mistaken for moved files.</summary>
    private void SayKeptByTheUser(List<string> kept)
    {
        // An empty list shows nothing, so a move with no declined conflicts stays silent here.
        if (kept.Count > 0)
            ShowPanelError(LocalizationService.T("Not moved, because you kept the existing file at the destination: {0}",
                                                    string.Join(", ", kept)));
    }

    /// <summary>Refuses a rename whose target already exists, unless the only "collision" is
    /// the source itself — File.Exists is case-insensitive on Windows, so a case-only rename
    /// reports the source as the target.</summary>
    internal static string? LocalRenameRefusal(string from, string dest)
    {
        // A target that does not exist needs no further check.
        if (!File.Exists(dest) && !Directory.Exists(dest)) return null;
        // Both paths are made absolute first, so "a.txt" and ".\a.txt" compare as one folder.
        bool sameFolder = string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(from)), Path.GetDirectoryName(Path.GetFullPath(dest)),
            StringComparison.OrdinalIgnoreCase);
        // Names are normalized to composed form before the case-insensitive comparison. A name
        // typed with a combining accent therefore matches the same name stored precomposed.
        bool sameName = string.Equals(
            UnicodeNameFold.Normalize(Path.GetFileName(from), NormalizationForm.FormC),
            UnicodeNameFold.Normalize(Path.GetFileName(dest), NormalizationForm.FormC), StringComparison.OrdinalIgnoreCase);
        // "Readme.txt" to "README.txt" in one folder finds the source as the target, yet the
        // folder and name match, so null allows it. "a.txt" to an existing "b.txt" returns the
        // refusal text.
        return sameFolder && sameName
            ? null : LocalizationService.T("\"{0}\" already exists. Nothing was changed.", Path.GetFileName(dest));
    }

    private async void RenameLocal_Click(object sender, RoutedEventArgs e)
    {
        if (LocalFilesList.SelectedItem is not LocalFileEntry entry || entry.IsParent) return;
        var name = TextPromptDialog.Ask(this, LocalizationService.T("Rename"), LocalizationService.T("New name:"), entry.Name)?.Trim();
        // An empty, unchanged or unsafe name is dropped silently, without a status message.
        if (string.IsNullOrEmpty(name) || name == entry.Name || !IsSafeName(name)) return;
        try
        {
            // Trailing separators are trimmed so a folder entry yields its parent, not itself. If
            // there is no parent, the open local folder is used instead.
            var dest = Path.Combine(Path.GetDirectoryName(entry.FullName.TrimEnd('\\', '/')) ?? _localPath, name);
            // A refusal is shown as an error and nothing is moved.
            if (LocalRenameRefusal(entry.FullName, dest) is { } refusal) { SetStatusError(refusal); return; }
            await Task.Run(() =>
            {
                // overwrite: false makes File.Move throw if a file appears at the target after the
                // check, so it is never replaced.
                if (entry.IsDirectory) Directory.Move(entry.FullName, dest);
                else File.Move(entry.FullName, dest, overwrite: false);
            });
            LogFileAction("Rename", "rename", entry.FullName, dest, null);
            await ListLocalAsync(_localPath);
            SetStatus(LocalizationService.T("Renamed to {0}", name));
        }
        catch (Exception ex)
        {
            // The failure entry leaves the destination empty, because dest is scoped to the try
            // block.
            LogFileAction("Rename", "rename", entry.FullName, "", ex.Message);
            SetStatusError(LocalizationService.T("Rename failed: {0}", ex.Message));
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (PamRefuses(PamGateway.PamFileAction.Delete)) return;
        var items = FilesList.SelectedItems.Cast<RemoteEntry>().Where(x => !x.IsParent).ToList();
        // The PAM check runs before the selection is read, so a refused delete does nothing even
        // with nothing selected.
        if (items.Count == 0 || !IsRemoteConnected) return;
        // One item is named in the question; several are counted with a plural form.
        var msg = items.Count == 1 ? LocalizationService.T("Delete \"{0}\"?", items[0].Name)
            : LocalizationService.N("Delete {0} selected item?|Delete {0} selected items?", items.Count);
        if (AppDialog.Show(msg, LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        try
        {
            // All deletions run in one background task. The first exception ends the loop, so
            // later items are not attempted.
            await Task.Run(() =>
            {
                foreach (var x in items) RemoteDeleteCore(x);
            });
            // Per-item success entries are written only after every deletion in the batch
            // succeeded.
            foreach (var x in items)
            {
                LogFileAction("Delete", "trash", x.FullName, "", null);
            }
            await ListAsync(_currentPath);
            SetStatus(LocalizationService.N("Deleted {0} item.|Deleted {0} items.", items.Count));
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // The control is being disposed; this is not a failure to report.
        }
        catch (Exception ex)
        {
            // A failed batch is logged as one entry listing all selected paths, since the code
            // does not record which items were removed before the error.
            LogFileAction("Delete", "trash", string.Join("; ", items.Select(x => x.FullName)), "", RemoteError(ex));
            SetStatusError(LocalizationService.T("Delete failed: {0}", RemoteError(ex)));
        }
    }

    private void DeleteRemote(RemoteEntry entry)
    {
        // A link's own IsDirectory is false unless the listing reports it as a folder, so a link
        // usually takes this single no-follow removal.
        if (!entry.IsDirectory)
        {
            // A file or a symlink loses only the link it arrived through, never its target.
            SftpNoFollow.NoFollowDeleteFile(_sftp, entry.FullName);
            return;
        }
        // rm -rf removes a link name without descending into it. It is used only when it
        // succeeds (exit 0); otherwise the no-follow recursive deletion runs.
        if (_ssh is { IsConnected: true }
            && SshCommandFaults.RunCommandObserved(_ssh, @"rm -rf -- " + ShellQuote(entry.FullName)).ExitStatus == 0)
            return;
        // Depth 0 marks the selected folder as the root of the walk that PlanRemoteRemoval limits.
        DeleteRemoteRecursive(entry.FullName, 0);
    }

    /// <summary>Several jobs must never write to the same local path unless the user explicitly
    /// confirmed replacing it. Remote names differing only in case collapse locally on a default
    /// Windows volume. This runs before anything is queued, so a refused batch transfers nothing.</summary>
    private static void EnsureNoLocalCollisions(List<Job> jobs)
    {
        // Keys compare case-insensitively, so "C:\dl\Report.txt" and "C:\dl\report.txt" are one
        // slot.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var collisions = new List<string>();
        foreach (var job in jobs)
        {
            // Uploads write remote paths, which this check does not govern.
            if (job.IsUpload) continue;                  // only downloads write local paths
            // The first remote path to claim a local path is kept. Each later claimant is paired
            // with it, e.g. "/a/Report.txt ↔ /a/report.txt".
            if (seen.TryGetValue(job.LocalPath, out var earlier))
                collisions.Add(earlier + " ↔ " + job.RemotePath);
            else
                seen[job.LocalPath] = job.RemotePath;
        }
        if (collisions.Count == 0) return;
        // At most ten pairs are listed. With 13 collisions the message shows ten and "…and 3
        // more".
        string shown = string.Join("\n", collisions.Take(10));
        if (collisions.Count > 10) shown += LocalizationService.T("\n…and {0} more", collisions.Count - 10);
        throw new IOException(LocalizationService.T("These remote entries would overwrite each other locally:\n{0}", shown));
    }

    // A remote path is peer-controlled: every node is removed through the no-follow primitive
    // that matches its type, so a symlink name is removed and its target never is.
    private void DeleteRemoteRecursive(string path, int depth)
    {
        // The plan holds every node in removal order, children before their folder.
        var removed = new List<(string Path, bool Directory)>();
        // The plan is built before anything is deleted, so a listing failure or the depth limit
        // stops the operation before any node is removed.
        PlanRemoteRemoval(path, depth, removed);
        foreach (var (gone, directory) in removed)
        {
            // Each node is removed through the no-follow call for its planned type.
            if (directory) SftpNoFollow.NoFollowDeleteDirectory(_sftp, gone);
            else SftpNoFollow.NoFollowDeleteFile(_sftp, gone);
        }
    }

    // Plans the whole removal before anything is deleted; past the depth limit it fails
    // up front with the remote left untouched.
    private void PlanRemoteRemoval(string path, int depth, List<(string Path, bool Directory)> order)
    {
        // The top folder has depth 0, so a tree is walked down to depth MaxRemoteWalkDepth and
        // refused one level below that.
        if (depth > MaxRemoteWalkDepth)
            throw new IOException(LocalizationService.T(
                "This folder is nested more than {0} levels deep — refusing to keep going.",
                MaxRemoteWalkDepth));
        // "." and ".." are skipped. Otherwise the walk would revisit the folder itself and its
        // parent without end.
        foreach (ISftpFile file in _sftp!.ListDirectory(path).Where(x => x.Name is not "." and not ".."))
        {
            // Only entries the listing marks as folders are entered; every other entry becomes a
            // single file removal.
            if (file.IsDirectory) PlanRemoteRemoval(file.FullName, depth + 1, order);
            else order.Add((file.FullName, false));
        }
        // The folder itself goes last, after everything inside it.
        order.Add((path, true));
    }

    private async void DeleteLocal_Click(object sender, RoutedEventArgs e)
    {
        var items = LocalFilesList.SelectedItems.Cast<LocalFileEntry>().Where(x => !x.IsParent).ToList();
        // The synthetic parent entry is never deleted; a selection of only that entry does
        // nothing.
        if (items.Count == 0) return;
        var msg = items.Count == 1 ? LocalizationService.T("Delete \"{0}\"?", items[0].Name)
            : LocalizationService.N("Delete {0} selected item?|Delete {0} selected items?", items.Count);
        if (AppDialog.Show(msg, LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;
        // Each entry has its own outcome: one failure neither hides the other successes from
        // the audit nor stops the remaining deletions.
        var failures = new List<string>();
        try
        {
            // ToList inside the lambda makes the lazy Select run on the background thread. Without
            // it, the deletions would run on the UI thread when the foreach iterates.
            foreach (var (path, failure) in await Task.Run(() => items.Select(entry =>
                     {
                         // A failure is turned into a value, so the next entry is still attempted.
                         try { DeleteLocalEntry(entry.FullName); return (entry.FullName, (string?)null); }
                         catch (Exception ex) { return (entry.FullName, ex.Message); }
                     }).ToList()))
            {
                // Every entry gets its own log line, successful ones with a null failure.
                LogFileAction("Delete", "trash", path, "", failure);
                if (failure != null) failures.Add(failure);
            }
            await ListLocalAsync(_localPath);
            // Success is reported only when no entry failed. Otherwise the messages are joined,
            // e.g. "access denied; in use".
            if (failures.Count == 0)
                SetStatus(LocalizationService.N("Deleted {0} item.|Deleted {0} items.", items.Count));
            else
                SetStatusError(LocalizationService.T("Delete failed: {0}", string.Join("; ", failures)));
        }
        catch (Exception ex)
        {
            // This catch covers failures outside the per-entry handlers, such as relisting, and
            // logs the whole selection as one entry.
            LogFileAction("Delete", "trash", string.Join("; ", items.Select(x => x.FullName)), "", ex.Message);
            SetStatusError(LocalizationService.T("Delete failed: {0}", ex.Message));
        }
    }

    /// <summary>ReparsePoint first: a junction to a DIRECTORY has FileAttributes.Directory set
    /// as well as ReparsePoint, so checking Directory first would delete recursively and
    /// erase the junction target's contents.</summary>
    internal static void DeleteLocalEntry(string path)
    {
        // GetAttributes reads the entry itself, so a link reports ReparsePoint rather than its
        // target's attributes.
        var attrs = File.GetAttributes(path);
        if (attrs.HasFlag(FileAttributes.ReparsePoint))
        {
            // A non-recursive Directory.Delete on a directory link removes only the link.
            if (attrs.HasFlag(FileAttributes.Directory)) Directory.Delete(path);
            else File.Delete(path);
            return;
        }
        if (!attrs.HasFlag(FileAttributes.Directory))
        {
            File.Delete(path);
            return;
        }
        // The child list is copied before deleting, so enumeration does not run over a folder that
        // is changing. The recursion has no depth limit.
        foreach (var child in Directory.EnumerateFileSystemEntries(path).ToList())
            DeleteLocalEntry(child);
        // The folder is empty by now, so a non-recursive delete is enough.
        Directory.Delete(path);
    }

    private async void Chmod_Click(object sender, RoutedEventArgs e)
    {
        if (PamRefuses(PamGateway.PamFileAction.Chmod)) return;
        if (FilesList.SelectedItem is not RemoteEntry entry || entry.IsParent || !IsRemoteConnected) return;
        var mode = TextPromptDialog.Ask(this, LocalizationService.T("Change permissions"), LocalizationService.T("Permissions (octal, e.g. 755):"), "755")?.Trim();
        if (string.IsNullOrEmpty(mode)) return;
        // Accept only 3-4 octal digits.
        if (mode.Length is < 3 or > 4 || !mode.All(c => c is >= '0' and <= '7'))
        {
            // Invalid input sets an ordinary status message rather than an error, and nothing is
            // logged.
            SetStatus(LocalizationService.T("Enter an octal mode like 644 or 755."));
            return;
        }
        try
        {
            // Four digits of at most 7 give at most 7777, so short.Parse cannot overflow. Both the
            // parsed number and the original text are passed on.
            var bits = short.Parse(mode);
            await Task.Run(() => RemoteChangePermissionsCore(entry.FullName, bits, mode));
            // The mode text is recorded in the log with a successful change.
            LogFileAction("Permissions", "lock", entry.FullName, "", null, mode);
            await ListAsync(_currentPath);
            SetStatus(LocalizationService.T("Permissions of {0} set to {1}", entry.Name, mode));
        }
        catch (Exception ex)
        {
            LogFileAction("Permissions", "lock", entry.FullName, "", RemoteError(ex));
            SetStatusError(LocalizationService.T("chmod failed: {0}", RemoteError(ex)));
        }
    }

    /// <summary>
    /// Unlike the properties command, this does not exclude the parent entry, so its FullName can
    /// be copied too.
    /// </summary>
    private void CopyPathRemote_Click(object sender, RoutedEventArgs e)
    {
        if (FilesList.SelectedItem is RemoteEntry entry)
        {
            ClipboardHelper.SetText(entry.FullName, true);
            SetStatus(LocalizationService.T("Path copied."));
        }
    }

    /// <summary>
    /// Only the entry's name is copied, without its folder.
    /// </summary>
    private void CopyNameRemote_Click(object sender, RoutedEventArgs e)
    {
        if (FilesList.SelectedItem is RemoteEntry entry)
        {
            ClipboardHelper.SetText(entry.Name, true);
            SetStatus(LocalizationService.T("Name copied."));
        }
    }

    /// <summary>
    /// The local pane offers a path copy only; there is no name copy for local entries.
    /// </summary>
    private void CopyPathLocal_Click(object sender, RoutedEventArgs e)
    {
        if (LocalFilesList.SelectedItem is LocalFileEntry entry)
        {
            ClipboardHelper.SetText(entry.FullName, true);
            SetStatus(LocalizationService.T("Path copied."));
        }
    }

    private void PropertiesRemote_Click(object sender, RoutedEventArgs e)
    {
        // The parent entry and an empty selection show no dialog.
        if (FilesList.SelectedItem is not RemoteEntry entry || entry.IsParent) return;
        // Fields without a meaningful value show a dash: size for folders, and a missing modified
        // time or permissions string.
        AppDialog.Show(
            LocalizationService.T(
                "Name: {0}\nPath: {1}\nType: {2}\nSize: {3}\nModified: {4}\nPermissions: {5}",
                entry.Name, entry.FullName,
                entry.IsDirectory ? LocalizationService.T("Folder") : LocalizationService.T("File"),
                entry.IsDirectory ? "—" : FormatSize(entry.Length),
                string.IsNullOrEmpty(entry.Modified) ? "—" : entry.Modified,
                string.IsNullOrEmpty(entry.Permissions) ? "—" : entry.Permissions),
            LocalizationService.T("Properties"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
