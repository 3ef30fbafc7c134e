/*
 * Moves files between the local panel and the remote listing: the click handlers collect selected
 * entries, and `UploadEntriesAsync`/`DownloadEntriesAsync` gate them through the PAM check and
 * connection state. They then ask for transfer options, confirm replacements, and walk each tree
 * into a list of `Job`s, creating remote folders (upload) or an empty local folder skeleton
 * (download) along the way. `DispatchTransferJobsAsync` then either enqueues the jobs or runs them
 * one by one under a modal progress dialog that can push the rest to the background or cancel
 * them. A folder being moved opens a `DirectoryMove` group kept in `_moveGroups` under
 * `_jobsLock`; it is finished when work was dispatched and discarded otherwise. The remaining
 * helpers remove a moved source only while it is still reached from its root without passing
 * through a link.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Services;
using PamGateway = TerminalManager.Services.PamGateway;
using WpfPoint = System.Windows.Point;
using WpfClipboard = System.Windows.Clipboard;

namespace TerminalManager.Controls;

public partial class SftpFilePanel : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// Copies a file, or a folder recursively, overwriting same-named files; a file is tested
    /// first, so the link refusal below applies only to folders. A tree deeper than the limit
    /// throws partway through, leaving whatever was already copied.
    /// </summary>
    private static void CopyLocalPath(string source, string target, int depth)
    {
        // Depth counts levels below the first call, which is checked before anything is touched at
        // this level.
        if (depth > MaxLocalWalkDepth)
            throw new IOException("Folder nesting limit exceeded.");

        if (File.Exists(source))
        {
            File.Copy(source, target, overwrite: true);
            return;
        }

        // A folder that is a link, or whose attributes cannot be read, is refused rather than
        // followed.
        if (IsReparsePoint(source))
            throw new IOException("Copying directory links is not supported.");
        // CreateDirectory accepts an existing target, so copying into an existing folder merges
        // into it.
        Directory.CreateDirectory(target);
        foreach (var child in Directory.EnumerateFileSystemEntries(source))
            CopyLocalPath(child, Path.Combine(target, Path.GetFileName(child)), depth + 1);
    }

    /// <summary>
    /// Builds the first free sibling name: "report.txt" gives "report - Copy.txt", then "report -
    /// Copy (2).txt". A folder keeps its whole name, so "v1.2" becomes "v1.2 - Copy". The loop only
    /// stops once a name is free as both a file and a folder.
    /// </summary>
    private static string UniqueCopyPath(string original, bool directory)
    {
        var folder = Path.GetDirectoryName(original) ?? "";
        var extension = directory ? "" : Path.GetExtension(original);
        var name = directory ? Path.GetFileName(original) : Path.GetFileNameWithoutExtension(original);
        for (var n = 1; ; n++)
        {
            var suffix = n == 1 ? " - Copy" : $" - Copy ({n})";
            var candidate = Path.Combine(folder, name + suffix + extension);
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // Parent rows are filtered out, so a selection holding only the parent row ends with the
        // status message.
        var items = FilesList.SelectedItems.Cast<RemoteEntry>().Where(x => !x.IsParent).ToList();
        if (items.Count == 0) { SetStatus(Localization.LocalizationService.T("Select an item to download.")); return; }
        await DownloadEntriesAsync(items);
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Same filtering as the download side, but over the local list.
        var items = LocalFilesList.SelectedItems.Cast<LocalFileEntry>().Where(x => !x.IsParent).ToList();
        if (items.Count == 0) { SetStatus(Localization.LocalizationService.T("Select an item to upload.")); return; }
        await UploadEntriesAsync(items);
    }

    // Asked once per transfer, before anything has been walked or queued. Declining leaves it all
    // exactly as it is.
    private TerminalManager.Views.SftpTransferOptions? RequestTransferOptions(
        bool upload, int itemCount, string destination, bool showOptions)
    {
        // Without the dialog, the transfer runs in the background and settings are not read at
        // all.
        if (!showOptions)
            return new TerminalManager.Views.SftpTransferOptions(destination, true, false);

        // Settings are loaded fresh on each request; profileDir is kept for the save below.
        var settings = SettingsService.Load(out var profileDir);
        if (!settings.SftpShowTransferOptions)
            return new TerminalManager.Views.SftpTransferOptions(destination, settings.SftpTransferInBackground, false);

        var dialog = new TerminalManager.Views.SftpTransferOptionsDialog(
            upload, itemCount, destination, settings.SftpTransferInBackground)
        {
            Owner = Window.GetWindow(this)
        };
        // A dialog closed without confirming returns null, which both callers treat as cancelling
        // the whole transfer.
        if (dialog.ShowDialog() != true)
            return null;

        var result = dialog.Result;
        // The background choice is always remembered, while "do not show again" can only switch
        // the dialog off.
        settings.SftpTransferInBackground = result.InBackground;
        if (result.DoNotShowAgain)
            settings.SftpShowTransferOptions = false;
        // The dialog is authoritative once shown: the result below goes to the jobs whether or not
        // it managed to be remembered.
        if (SettingsWriteFailures.TrySave(settings, profileDir, "Settings"))
            ShowTransferOptionsMenuItem.IsChecked = settings.SftpShowTransferOptions;
        // The menu item is synced only on a successful save, so it keeps showing the old state if
        // saving failed.
        return result;
    }

    /// <summary>
    /// Returns false when PAM refuses or the user cancels all; returns true when jobs were queued,
    /// moved to the background, or run to the end, even with failures.
    /// </summary>
    private async Task<bool> DispatchTransferJobsAsync(List<Job> jobs, bool inBackground, bool upload)
    {
        if (PamRefuses(upload ? PamGateway.PamFileAction.Upload : PamGateway.PamFileAction.Download))
            return false;
        // Cleared so that only move notices raised during this dispatch are shown again at the
        // end.
        _moveNotice = null;
        // Background mode just queues every job and returns without waiting for any of them.
        if (inBackground)
        {
            foreach (var job in jobs) Enqueue(job);
            return true;
        }

        SetStatus(Localization.LocalizationService.N(upload
            ? "Uploading {0} file...|Uploading {0} files..."
            : "Downloading {0} file...|Downloading {0} files...", jobs.Count));
        // Unknown or negative sizes count as zero: sizes 100, -1 and 50 give a total of 150.
        var totalBytes = jobs.Sum(x => Math.Max(0, x.Size));
        var completedBytes = 0L;
        var progress = new TerminalManager.Views.SftpTransferProgressDialog(upload) { Owner = Window.GetWindow(this) };
        // Runs the jobs strictly in order; completedBytes is captured and grows only as each job
        // passes the checks below.
        progress.TransferRunner = async dialog =>
        {
            for (var index = 0; index < jobs.Count; index++)
            {
                var job = jobs[index];
                TrackQueueItemSafely(job.Item, true);
                // Upload shows the remote parent with its trailing slash; download shows the local
                // target folder.
                var destination = upload
                    ? RemoteParent(job.RemotePath)
                    : Path.GetDirectoryName(job.LocalPath) ?? job.LocalPath;
                dialog.BeginFile(
                    upload ? job.LocalPath : job.RemotePath, destination,
                    completedBytes, totalBytes);
                // Publishes which job runs in the foreground and how to ask whether it should move
                // to the background; the finally clears it even if RunJobAsync throws.
                _foregroundRun = (job.Id, () => dialog.BackgroundRequested);
                bool finished;
                try
                {
                    // Each progress report also carries the bytes of jobs already done and the
                    // grand total, so the dialog can show overall progress.
                    finished = await RunJobAsync(job,
                        (transferred, speed, remaining, percent) =>
                            dialog.Report(transferred, speed, remaining, percent,
                                completedBytes, totalBytes),
                        dialog.CurrentToken);
                }
                finally
                {
                    _foregroundRun = null;
                }

                // On a background request, an unfinished current job is queued as is and every
                // later job is queued as a clone, after which the runner stops.
                if (dialog.BackgroundRequested)
                {
                    if (!finished)
                    {
                        job.Item.SetQueuedForBackground();
                        Enqueue(job);
                    }
                    for (var k = index + 1; k < jobs.Count; k++)
                        Enqueue(CloneInGroup(jobs[k]));
                    SetStatus(Localization.LocalizationService.T("Transfer moved to background."));
                    return;
                }

                // Cancel-all drops the move groups of the jobs not yet started; the current job's
                // group is left to its own outcome.
                if (dialog.CancelAllRequested)
                {
                    DiscardMoveGroups(jobs.Skip(index + 1));
                    return;
                }
                completedBytes += Math.Max(0, job.Size);
            }
        };

        // Blocks until the dialog closes; both listings are then reloaded before results are
        // reported.
        progress.ShowDialog();
        try
        {
            await ListAsync(_currentPath);
        }
        catch
        {
            // The panel may have been closed; reload failures are not transfer results.
        }
        try
        {
            if (!string.IsNullOrEmpty(_localPath))
                await ListLocalAsync(_localPath);
        }
        catch
        {
        }

        // Failures are read from each job's item state after the run, including jobs that never
        // started.
        var failed = jobs.Count(x => x.Item.IsFailed);
        if (failed > 0)
        {
            // Failures are collected and shown together once the transfer window has closed.
            ShowFileOperationErrors(jobs.Where(x => x.Item.IsFailed)
                .Select(TransferFailure).ToList());
        }

        // Cancel is reported first; a background move returns without a summary or the move
        // notice.
        if (progress.CancelAllRequested)
        {
            SetStatus(Localization.LocalizationService.T("Cancelled."));
            return false;
        }
        if (progress.BackgroundRequested)
            return true;

        if (failed == 0)
            SetStatus(Localization.LocalizationService.N(
                "Transferred {0} file.|Transferred {0} files.", jobs.Count));
        else
            SetStatusError(Localization.LocalizationService.N(
                "Transferred with {0} error.|Transferred with {0} errors.", failed));
        // A move notice raised during the run is shown again after the summary, so the summary
        // does not hide it.
        if (_moveNotice is { } notice)
            ShowPanelError(notice);
        return true;
    }

    /// <summary>
    /// Copies every constructor field, plus the replacement consent that the constructor does not
    /// take.
    /// </summary>
    private static Job CloneJob(Job job) => new(job.IsUpload, job.LocalPath, job.RemotePath, job.Name, job.Size, job.DeleteSource, job.MoveGroup)
    {
        DirectoryReplacementConsented = job.DirectoryReplacementConsented
    };

    /// <summary>
    /// Tells the job's move group which clone now stands for the original, so the group follows the
    /// requeued job; a group that is no longer registered is left out.
    /// </summary>
    private Job CloneInGroup(Job job)
    {
        var copy = CloneJob(job);
        if (job.MoveGroup is { } group)
            lock (_jobsLock)
                if (_moveGroups.TryGetValue(group, out var move)) move.NoteRequeued(job.Id, copy.Id);
        return copy;
    }

    /// <summary>
    /// Keeps the trailing slash: "/home/u/a.txt" gives "/home/u/", while "/a.txt" or a name without
    /// a slash gives "/".
    /// </summary>
    private static string RemoteParent(string path)
    {
        var separator = path.LastIndexOf('/');
        return separator > 0 ? path[..(separator + 1)] : "/";
    }

    /// <summary>
    /// Trailing slashes are trimmed first and none is kept: "/home/u/dir/" gives "/home/u", and
    /// "/dir" gives "/".
    /// </summary>
    private static string GetRemoteParentPath(string path)
    {
        var trimmed = path.TrimEnd('/');
        var separator = trimmed.LastIndexOf('/');
        return separator > 0 ? trimmed[..separator] : "/";
    }

    /// <summary>
    /// Returns false whenever nothing was attempted (refused, not connected, move declined, dialog
    /// or replace cancelled). After an exception it returns whether dispatch had already begun.
    /// </summary>
    private async Task<bool> UploadEntriesAsync(List<LocalFileEntry> items, bool showOptions = true, string destinationDirectory = null,
        bool deleteSource = false)
    {
        // A move of local items is gated as its own action, separate from a plain upload.
        if (PamRefuses(deleteSource ? PamGateway.PamFileAction.MoveLocalToRemote : PamGateway.PamFileAction.Upload))
            return false;
        if (!IsRemoteConnected || string.IsNullOrEmpty(_localPath)) return false;
        if (!ConfirmDirectoryMove(deleteSource, true, items.Count, items.Any(x => x.IsDirectory)))
            return false;
        // Groups opened here are discarded in the finally block unless dispatch was reached.
        var opened = new List<DirectoryMove>();
        var dispatched = false;
        try
        {
            var options = RequestTransferOptions(true, items.Count, destinationDirectory ?? _currentPath, showOptions);
            if (options == null) return false;
            // Normalises the destination: "uploads\in" becomes "uploads/in" and is then anchored
            // to _currentPath, e.g. "/home/u/uploads/in"; "/" trims to empty and is restored to
            // "/".
            var targetDirectory = options.Destination.Replace('\\', '/').TrimEnd('/');
            if (string.IsNullOrEmpty(targetDirectory)) targetDirectory = "/";
            if (!targetDirectory.StartsWith('/')) targetDirectory = _currentPath.TrimEnd('/') + "/" + targetDirectory;
            // proceed only after remote destination exists
            if (!await Task.Run(() => RemoteExistsCore(targetDirectory))) throw new DirectoryNotFoundException(Localization.LocalizationService.T("Remote directory does not exist: {0}", targetDirectory));
            var dirs = new List<string>();
            var jobs = new List<Job>();
            var skippedLinks = new List<string>();
            // Set by YesToAll; it then skips prompts for later items, except where a file would
            // replace a folder.
            var replaceAll = false;
            foreach (var item in items)
            {
                var remote = targetDirectory.TrimEnd('/') + "/" + item.Name;
                var folderDeletionConsented = false;
                if (await Task.Run(() => RemoteExistsCore(remote)))
                {
                    // A null answer (type unknown) counts like a folder: the user is always asked,
                    // and without a YesToAll choice.
                    var remoteIsDirectory = await RemoteIsDirectoryAsync(remote);
                    var directoryBlocksFile = !item.IsDirectory && remoteIsDirectory != false;
                    var answer = replaceAll && !directoryBlocksFile
                        ? TerminalManager.Views.ReplaceConfirmation.Yes
                        : ConfirmReplace(
                            RemoteReplaceQuestion(item.Name, remoteIsDirectory, item.IsDirectory),
                            items.Count > 1 && !directoryBlocksFile);
                    if (answer == TerminalManager.Views.ReplaceConfirmation.Cancel)
                        return false;
                    if (answer == TerminalManager.Views.ReplaceConfirmation.No)
                        continue;
                    replaceAll |= answer == TerminalManager.Views.ReplaceConfirmation.YesToAll;
                    // Consent to delete a blocking folder is given only by answering the
                    // file-over-folder prompt itself.
                    folderDeletionConsented = directoryBlocksFile;
                }
                var current = item;
                var group = deleteSource && current.IsDirectory
                    ? BeginMove(MoveSide.Local, current.FullName, current.Name) : null;
                if (group != null) opened.Add(group);
                // Remembers where this item's jobs start, so the consent below marks none of the
                // earlier items' jobs.
                var firstJob = jobs.Count;
                await Task.Run(() =>
                {
                    // Assigned inside the delegate, on the thread that runs the walk, and cleared
                    // there afterwards.
                    t_skippedLinks = skippedLinks;
                    try
                    {
                        ExpandLocalToJobs(current, targetDirectory, dirs, jobs, 0, deleteSource,
                            MaxLocalExpandEntries, group);
                    }
                    finally
                    {
                        t_skippedLinks = null;
                    }
                });
                // Only the job whose remote path is the replaced target carries the consent.
                if (folderDeletionConsented)
                    for (var queued = firstJob; queued < jobs.Count; queued++)
                        if (jobs[queued].RemotePath == remote)
                            jobs[queued] = jobs[queued] with { DirectoryReplacementConsented = true };
            }
            // The walk adds each folder before its children, so parents are created first; folders
            // that already exist are skipped.
            if (dirs.Count > 0)
            {
                SetStatus(Localization.LocalizationService.T("Creating folders..."));
                await Task.Run(() =>
                {
                    foreach (var dir in dirs)
                        if (!RemoteExistsCore(dir))
                            RemoteCreateDirectoryCore(dir);
                });
            }
            // Set before dispatch: from here on, failures keep the move groups and the catch
            // returns true.
            dispatched = true;
            if (await DispatchTransferJobsAsync(jobs, options.InBackground, upload: true))
                // Finish the move groups that queued nothing.
                await FinishEmptyMoveGroupsAsync(opened);
            else
                DiscardMoveGroups(opened);
            if (jobs.Count == 0) SetStatus(Localization.LocalizationService.T("Nothing to upload."));
            // Linked folders are reported only after dispatch, since their walk simply skipped
            // them.
            if (skippedLinks.Count > 0)
                TerminalManager.Views.AppDialog.Show(
                    Localization.LocalizationService.T("These links to folders were not followed, so what they point to was not uploaded:\n{0}", string.Join("\n", skippedLinks)),
                    Localization.LocalizationService.T("Upload"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            SetStatusError(Localization.LocalizationService.T("Upload failed: {0}", RemoteError(ex)));
            ShowStandaloneError(
                "Upload", string.Join("; ", items.Select(x => x.FullName)),
                destinationDirectory ?? _currentPath, ex);
            return dispatched;
        }
        finally
        {
            if (!dispatched) DiscardMoveGroups(opened);
        }
    }

    /// <summary>
    /// Any failure to read attributes counts as a link, so an unreadable entry is never descended
    /// into.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch { return true; } // unreadable attributes: do not recurse into it
    }

    // maxEntries caps the walk, so a huge local tree answers with a concrete error instead of
    // growing the queue or remote state.
    private static void ExpandLocalToJobs(LocalFileEntry item, string remoteDir, List<string> dirs, List<Job> jobs,
        int depth = 0, bool deleteSource = false, int maxEntries = MaxLocalExpandEntries,
        DirectoryMove group = null,
        Func<string, bool> isReparsePoint = null)
    {
        // Checked on entry to each call, against folders and files gathered so far: with a cap of
        // 3, the fourth visited entry throws.
        if (dirs.Count + jobs.Count >= maxEntries)
            throw new InvalidOperationException(Localization.LocalizationService.T(
                "This selection expands to more than {0} files and folders. Upload it in smaller parts.",
                maxEntries));
        // The chosen predicate is passed down so the whole walk uses one test.
        isReparsePoint ??= IsReparsePoint;

        var remote = remoteDir.TrimEnd('/') + "/" + item.Name;
        if (item.IsDirectory)
        {
            // A linked folder gets no remote folder and no jobs, and is listed for the report if a
            // list is attached.
            if (isReparsePoint(item.FullName))
            {
                t_skippedLinks?.Add(item.FullName);
                group?.NoteSkipped();
                return;
            }

            // Outside a move, too deep a tree is an error. Inside a move, the folder is still
            // created but its contents are skipped and counted, so the source is not fully moved.
            if (depth >= MaxLocalWalkDepth && group == null)
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "This folder is nested more than {0} levels deep — refusing to keep going.",
                    MaxLocalWalkDepth));
            dirs.Add(remote);
            if (depth >= MaxLocalWalkDepth)
            {
                group?.NoteSkipped();
                return;
            }
            group?.NoteDirectory(item.FullName);
            foreach (var child in Directory.EnumerateFileSystemEntries(item.FullName))
                ExpandLocalToJobs(
                    new LocalFileEntry(child, Directory.Exists(child)), remote,
                    dirs, jobs, depth + 1, deleteSource, maxEntries, group, isReparsePoint);
        }
        else
        {
            // A file of a move that has become a link goes unread, just as a linked folder is
            // skipped rather than descended.
            if (group != null && isReparsePoint(item.FullName))
            {
                group.NoteSkipped();
                return;
            }
            // An unknown or negative size is recorded as 0.
            var stamp = DirectoryMove.LocalStamp(item.FullName);
            // In a group, the job itself never deletes its source; that is left to the group.
            // Outside one, each job removes its own file.
            var moveThisFile = group == null && deleteSource;
            var job = new Job(true, item.FullName, remote, item.Name, stamp is { Size: >= 0 } ? stamp.Value.Size : 0, moveThisFile, group?.Id);
            jobs.Add(job);
            group?.NoteQueued(item.FullName, stamp, job.Id);
        }
    }

    /// <summary>
    /// Mirrors the upload path, but for remote items: false when nothing was attempted, and
    /// dispatch status after an exception.
    /// </summary>
    private async Task<bool> DownloadEntriesAsync(List<RemoteEntry> items, bool showOptions = true, string destinationDirectory = null,
        bool deleteSource = false)
    {
        if (PamRefuses(deleteSource ? PamGateway.PamFileAction.MoveRemoteToLocal : PamGateway.PamFileAction.Download))
            return false;
        if (!IsRemoteConnected || string.IsNullOrEmpty(_localPath)) return false;
        // Moving a folder off an FTP server is refused.
        if (deleteSource && IsFtpBackend)
        {
            if (items.Any(x => x.IsDirectory))
            {
                TerminalManager.Views.AppDialog.Show(
                    Localization.LocalizationService.T("Moving a folder off an FTP server is not supported. Download it, then delete the original."),
                    Localization.LocalizationService.T("Move"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }
        if (!ConfirmDirectoryMove(deleteSource, false, items.Count, items.Any(x => x.IsDirectory)))
            return false;
        var opened = new List<DirectoryMove>();
        var dispatched = false;
        // The walk may create folders before a later error or a cancel has queued anything. Only a
        // walk that hands work on keeps them; otherwise the folders it created are removed while
        // still empty.
        var made = new List<string>();
        // Collects the local folders the walk creates, so they can be removed again if nothing is
        // dispatched.
        WalkMadeDirectories.Value = made;
        try
        {
            var options = RequestTransferOptions(false, items.Count, destinationDirectory ?? _localPath, showOptions);
            if (options == null) return false;
            // Environment variables are expanded and an unrooted destination is anchored before it
            // is made absolute.
            var targetDirectory = Path.GetFullPath(DriveAnchored(
                Environment.ExpandEnvironmentVariables(options.Destination)));
            // The target folder is made here, outside the walk's record, so it stays even when the
            // transfer ends early.
            Directory.CreateDirectory(targetDirectory);
            var jobs = new List<Job>();
            var replaceAll = false;
            foreach (var item in items)
            {
                // The remote name is made local-safe before it is checked for a clash and used as
                // the destination.
                var destinationPath = Path.Combine(targetDirectory, SafeLocalFileName(item.Name));
                // Unlike upload, the folder test here is definite, so there is no unknown case.
                var directoryBlocksFile = !item.IsDirectory && Directory.Exists(destinationPath);
                var folderDeletionConsented = false;
                if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
                {
                    var answer = replaceAll && !directoryBlocksFile
                        ? TerminalManager.Views.ReplaceConfirmation.Yes
                        : ConfirmReplace(
                            LocalReplaceQuestion(item.Name, destinationPath, item.IsDirectory),
                            items.Count > 1 && !directoryBlocksFile);
                    if (answer == TerminalManager.Views.ReplaceConfirmation.Cancel)
                        return false;
                    if (answer == TerminalManager.Views.ReplaceConfirmation.No)
                        continue;
                    replaceAll |= answer == TerminalManager.Views.ReplaceConfirmation.YesToAll;
                    folderDeletionConsented = directoryBlocksFile;
                }
                var group = deleteSource && item.IsDirectory ? BeginMove(MoveSide.Remote, item.FullName, item.Name) : null;
                if (group != null) opened.Add(group);
                await ExpandRemoteToJobsAsync(
                    item, targetDirectory, jobs, 0, deleteSource: deleteSource, group: group,
                    directoryReplacementConsented: folderDeletionConsented);
            }
            // Runs before dispatched is set, so a clash still triggers the skeleton and group
            // cleanup.
            EnsureNoLocalCollisions(jobs);
            dispatched = true;
            if (await DispatchTransferJobsAsync(jobs, options.InBackground, upload: false))
                await FinishEmptyMoveGroupsAsync(opened);
            else
                DiscardMoveGroups(opened);
            if (jobs.Count == 0) SetStatus(Localization.LocalizationService.T("Nothing to download."));
            return true;
        }
        catch (Exception ex)
        {
            SetStatusError(Localization.LocalizationService.T("Download failed: {0}", RemoteError(ex)));
            ShowStandaloneError(
                "Download", string.Join("; ", items.Select(x => x.FullName)),
                destinationDirectory ?? _localPath, ex);
            return dispatched;
        }
        finally
        {
            // Both cleanups run only when no job was handed on.
            if (!dispatched) RemoveWalkSkeleton(made);
            if (!dispatched) DiscardMoveGroups(opened);
        }
    }

    // Deepest folders first, and only what is still empty: one that holds an entry is simply
    // left behind.
    private static void RemoveWalkSkeleton(List<string> made)
    {
        // Walk order is root-then-children; reversed, a child is always looked at before its parent.
        for (var k = made.Count - 1; k >= 0; k--)
        {
            // A folder that is already gone, or cannot be listed or deleted, is skipped; the rest
            // are still tried.
            try
            {
                // A non-recursive delete, and only after the folder is confirmed empty, so no
                // content is lost.
                if (!Directory.EnumerateFileSystemEntries(made[k]).Any())
                    Directory.Delete(made[k], false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void ShowMoveOutcome(string message)
    {
        // Stored so that a foreground dispatch shows it again after its summary.
        _moveNotice = message;
        ShowPanelError(message);
    }

    private DirectoryMove BeginMove(MoveSide side, string path, string name)
    {
        lock (_jobsLock)
        {
            // Ids grow under the lock; only remote moves record the session they belong to.
            var move = new DirectoryMove(++_nextMoveGroup, side, path, name,
                side == MoveSide.Remote ? _sessionId : null);
            _moveGroups[move.Id] = move;
            return move;
        }
    }

    // Returns how many files and folders could not be removed.
    private static int RemoveMovedSource(IEnumerable<string> files, IEnumerable<string> directories,
        Action<string> removeFile, Action<string> removeEmptyDirectory)
    {
        // Every removal is tried on its own and failures are counted, not thrown. Files go first
        // so folders can be empty: one locked file plus its parent folder gives 2.
        var failures = 0;
        foreach (var file in files)
        {
            try { removeFile(file); }
            catch { failures++; }
        }
        foreach (var directory in directories)
        {
            try { removeEmptyDirectory(directory); }
            catch { failures++; }
        }
        return failures;
    }

    internal static bool LocalReachedWithoutLink(string root, string path)
    {
        // True only when no folder from the root down to the path's parent is a link; the entry
        // itself is not tested.
        bool Linked(string folder) => new DirectoryInfo(folder).LinkTarget != null;

        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(path);
        // The root itself counts as reached, without its own link check.
        if (Path.GetRelativePath(fullRoot, fullPath) == ".")
            return true;
        // For root C:\m and path C:\m\a\b\f.txt the parent gives "a\b", so C:\m, C:\m\a and
        // C:\m\a\b are checked.
        var relative = Path.GetRelativePath(fullRoot, Path.GetDirectoryName(fullPath) ?? fullPath);
        // A parent outside the root, or on another drive (rooted relative path), is never treated
        // as reached.
        if (relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
            return false;

        var current = fullRoot;
        if (Linked(current))
            return false;
        if (relative != ".")
            foreach (var part in relative.Split(Path.DirectorySeparatorChar))
                if (Linked(current = Path.Combine(current, part)))
                    return false;
        return true;
    }

    internal static void RemoveMovedLocalEntry(string root, string path, bool directory)
    {
        // Refuses rather than deletes; the folder delete is non-recursive, so a folder that is not
        // empty throws.
        if (!LocalReachedWithoutLink(root, path))
            throw MovedSourceLinked(root, path, Path.GetFileName(path));
        if (directory)
        {
            Directory.Delete(path, false);
            return;
        }
        File.Delete(path);
    }

    internal static void EnsureRemoteReachedWithoutLink(Renci.SshNet.SftpClient client, MovedSourceCheck check,
        string path, bool directoryPass)
    {
        // The leaf is the text after the last slash once trailing slashes are ignored: "/a/b.txt"
        // gives "b.txt".
        if (!check.Reached(client, path, directoryPass))
            throw MovedSourceLinked(check.Root, path, path.Substring(path.TrimEnd('/').LastIndexOf('/') + 1));
    }

    private static MovedSourceLinkedException MovedSourceLinked(string root, string path, string leaf)
    {
        // Logs the full detail and returns the exception; throwing it is left to the callers
        // above.
        AppLog.Write("sftp", $"Move of {root}: {path} is no longer reached from it without a link (a folder on the way was replaced by one since the walk), so it was not removed.");
        return new MovedSourceLinkedException($"\"{leaf}\" is no longer reached from \"{root}\" without a link, so it was not removed.");
    }
}
