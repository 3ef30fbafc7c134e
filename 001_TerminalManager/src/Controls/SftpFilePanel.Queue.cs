/*
 * Runs the panel's transfer queue and settles folder moves. Pending jobs sit in _jobs under
 * _jobsLock, and one pump at a time takes them from the front. Jobs being run are kept in
 * _activeJobs so they can be cancelled, and their rows live in _transfers. A job that belongs to a
 * folder move reports its result to the move's group in _moveGroups. Once the group is decided,
 * the group is removed and its source is either deleted or kept, with a message. Errors open a
 * dialog unless the connection is gone, and simple create actions are logged as queue rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Timer = System.Threading.Timer;
using TerminalManager.Localization;
using TerminalManager.Services;
using PamGateway = TerminalManager.Services.PamGateway;
using TerminalManager.Views;
using Version = TerminalManager.Version;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        /// <summary>
        /// Records one finished job of a move group. The group is removed inside the same lock that
        /// decided it was no longer pending, so only one caller ever reaches FinishMoveGroupAsync
        /// for it. The await stays outside the lock because await is not allowed inside a lock
        /// block.
        /// </summary>
        async Task SettleMoveGroupAsync(int? groupId, long jobId, bool succeeded)
        {
            // Jobs that are not part of a folder move carry no group id and need no settling.
            if (groupId is not { } id) return;
            // When a failed job is the current foreground run and that run's cancel callback
            // returns true, the group is left as it is and no failure is recorded here.
            if (!succeeded && _foregroundRun is { } run
                           && run.jobId == jobId && run.cancel())
                return;
            DirectoryMove group;
            lock (_jobsLock)
            {
                // The group may already be gone, discarded with abandoned jobs or settled by an
                // earlier job, so a late result is ignored.
                if (!_moveGroups.TryGetValue(id, out group)) return;
                group.NoteFinished(jobId, succeeded);
                if (DirectoryMove.Decide(group, _sessionId)
                    is MoveDecision.Pending) return;
                _moveGroups.Remove(id);
            }
            // A cleanup error is only logged, so callers such as the cancel handler carry on
            // normally.
            try { await FinishMoveGroupAsync(group); }
            catch (Exception ex) { AppLog.Write("sftp", $"Move cleanup failed for {group.Path}: {ex.Message}"); }
        }

        /// <summary>
        /// Returns whether the move's source path still exists, and is used to choose between the
        /// two "did not transfer" messages. Any uncertainty gives true: a missing client, or any
        /// exception other than OutOfMemoryException.
        /// </summary>
        async Task<bool> MoveSourceStillThereAsync(DirectoryMove group)
        {
            // A local source counts as present if it exists as either a folder or a file.
            if (group.Side == MoveSide.Local)
                return Directory.Exists(group.Path) || File.Exists(group.Path);
            try
            {
                return await Task.Run(() =>
                {
                    // The field is read once so the null test and the attribute call use the same
                    // client. The later _sftp read makes a client that vanished meanwhile count as
                    // "still there".
                    var sftp = _sftp;
                    return (sftp is null ? null : SftpNoFollow.NoFollowAttributes(sftp, group.Path)) is not null
                           || _sftp is null;
                });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return true; }
        }

        async Task FinishMoveGroupAsync(DirectoryMove group)
        {
            // The decision is computed again from the group's current state, so callers that reach
            // this with a group that has no jobs get the same outcome rules.
            switch (DirectoryMove.Decide(group, _sessionId))
            {
                case MoveDecision.Pending:
                    return;
                // Some files failed to copy, so nothing is deleted. Whether the source still
                // exists picks the wording. With Total 5 and Missing 2, the plural text reads "2
                // of 5 files did not transfer"; the plural form follows Total.
                case MoveDecision.KeepFailed keep:
                {
                    bool moved = await MoveSourceStillThereAsync(group);
                    ShowMoveOutcome(moved
                        ? LocalizationService.P("\"{0}\" was copied but left in place: {1} of {2} file did not transfer.|\"{0}\" was copied but left in place: {1} of {2} files did not transfer.",
                            keep.Total, keep.Name, keep.Missing, keep.Total)
                        : LocalizationService.P("\"{0}\" is no longer where it was moved from, and {1} of {2} file in it did not transfer.|\"{0}\" is no longer where it was moved from, and {1} of {2} files in it did not transfer.",
                            keep.Total, keep.Name, keep.Missing, keep.Total));
                    break;
                }
                // Items inside the folder could not be copied, so the source stays. The plural
                // form follows the Skipped count.
                case MoveDecision.KeepSkipped skip:
                    ShowMoveOutcome(LocalizationService.P("\"{0}\" was copied but left in place: {1} item inside it could not be transferred.|\"{0}\" was copied but left in place: {1} items inside it could not be transferred.",
                        skip.Skipped, skip.Name, skip.Skipped));
                    break;
                // The session that owned the remote source no longer matches, so nothing is
                // removed from it.
                case MoveDecision.KeepSessionGone gone:
                    ShowMoveOutcome(LocalizationService.T("\"{0}\" was copied but left in place: the connection it came from is gone.",
                        gone.Name));
                    break;
                // Deletion of the local source runs off the UI thread. Each entry is removed
                // through Counted, so entries refused because they became links are tallied in
                // linked for the message.
                case MoveDecision.DeleteLocal local:
                {
                    int linked = 0;
                    int left = await Task.Run(() => RemoveMovedSource(local.Files, local.Directories,
                        file => Counted(() => RemoveMovedLocalEntry(group.Path, file, false), ref linked),
                        dir => Counted(() => RemoveMovedLocalEntry(group.Path, dir, true), ref linked)));
                    // A local removal never depends on the connection, so connectionHeld is passed
                    // as true.
                    ReportMoveLeftovers(group, left, true, local.Changed.Count, linked);
                    break;
                }
                case MoveDecision.DeleteRemote remote:
                {
                    // The changed counter is raised through a callback whenever a remote entry is
                    // kept because it changed after it was sent. MovedSourceCheck is built for the
                    // group's root path and shared by every removal.
                    int changed = 0;
                    var check = new MovedSourceCheck(group.Path);
                    int linked = 0;
                    int left = await Task.Run(() => RemoveMovedSource(remote.Files, remote.Directories,
                        file => Counted(() => RemoveMovedRemoteEntry(group, check, file, false, () => changed++), ref linked),
                        dir => Counted(() => RemoveMovedRemoteEntry(group, check, dir, true, () => changed++), ref linked)));
                    // The connection counts as held only when the panel's current session is still
                    // the one the decision was made for.
                    ReportMoveLeftovers(group, left, _sessionId == remote.SessionId, changed, linked);
                    break;
                }
            }
        }

        /// <summary>
        /// Picks the leftover message in order of precedence: links first, then changed files, then
        /// nothing left (null, meaning plain success), then a changed connection, then the generic
        /// case. For example, left 3, changed 2, linked 0 with the connection held gives the "2
        /// files changed" message. Left 0 and changed 0 gives null.
        /// </summary>
        static string MoveLeftoverMessage(string name, int left, bool connectionHeld,
                                          int changed = 0, int linked = 0) => linked > 0 && left > 0 && connectionHeld
                ? LocalizationService.P("\"{0}\" was moved, but {1} item was left in the source: a folder in it was replaced by a link during the transfer, and nothing is removed through a link.|\"{0}\" was moved, but {1} items were left in the source: a folder in it was replaced by a link during the transfer, and nothing is removed through a link.",
                    left, name, left)
                : changed > 0 && connectionHeld
                ? LocalizationService.P("\"{0}\" was moved, but {1} file in it changed after it was sent and was left in place, with the folder that holds it.|\"{0}\" was moved, but {1} files in it changed after they were sent and were left in place, with the folders that hold them.",
                    changed, name, changed)
                : left <= 0 ? null
                : !connectionHeld
                ? LocalizationService.P("\"{0}\" was moved, but {1} item is still on the server it came from: the connection changed before it could be removed.|\"{0}\" was moved, but {1} items are still on the server it came from: the connection changed before they could be removed.",
                    left, name, left)
                : LocalizationService.P("\"{0}\" was moved, but {1} item could not be removed from the source — something was added to it during the transfer, or it is in use.|\"{0}\" was moved, but {1} items could not be removed from the source — something was added to it during the transfer, or it is in use.",
                    left, name, left);

        /// <summary>
        /// Runs one removal and counts link refusals. The exception is rethrown, so the code that
        /// called it still sees the entry as not removed.
        /// </summary>
        static void Counted(Action remove, ref int linked)
        {
            try { remove(); }
            catch (MovedSourceLinkedException) { linked++; throw; }
        }

        /// <summary>
        /// Shows the leftover message, or a plain "was moved" status when there is none. After the
        /// panel is disposed, the message goes only to the log, because the tab holding the UI is
        /// closed.
        /// </summary>
        void ReportMoveLeftovers(DirectoryMove group, int left, bool connectionHeld,
                                 int changed = 0, int linked = 0)
        {
            if (MoveLeftoverMessage(group.Name, left, connectionHeld, changed, linked) is { } message)
            {
                if (_disposed)
                    AppLog.Write("sftp",
                        $"Move of {group.Path} ended with the tab closed: {message}");
                else
                    ShowMoveOutcome(message);
            }
            else SetStatus(LocalizationService.T("\"{0}\" was moved.", group.Name));
        }

        /// <summary>
        /// Drops the groups of jobs that will never run, so their late results end at the
        /// missing-group check in SettleMoveGroupAsync and no source is deleted.
        /// </summary>
        void DiscardMoveGroups(IEnumerable<Job> abandoned)
        {
            lock (_jobsLock)
                foreach (int id in DirectoryMove.GroupIdsOf(abandoned.Select(j => j.MoveGroup)))
                    _moveGroups.Remove(id);
        }

        /// <summary>
        /// Drops the given groups directly by id under the jobs lock.
        /// </summary>
        void DiscardMoveGroups(IEnumerable<DirectoryMove> groups)
        {
            lock (_jobsLock)
                foreach (var group in groups) _moveGroups.Remove(group.Id);
        }

        /// <summary>
        /// A group with no jobs never receives a settle call, so it is finished here. The result of
        /// Remove makes sure a group already taken by another path is not finished twice.
        /// </summary>
        async Task FinishEmptyMoveGroupsAsync(IEnumerable<DirectoryMove> opened)
        {
            foreach (var group in opened)
                if (group.State.Total == 0)
                {
                    bool removed;
                    lock (_jobsLock) removed = _moveGroups.Remove(group.Id);
                    if (removed)
                        try { await FinishMoveGroupAsync(group); }
                        catch (Exception ex) { AppLog.Write("sftp", $"Move cleanup failed for {group.Path}: {ex.Message}"); }
                }
        }

        /// <summary>
        /// Binds the list to _transfers on first use and adds the row only once. With revealQueue,
        /// the queue menu toggle is checked so the pane becomes visible.
        /// </summary>
        void TrackQueueItem(QueueTransferItem item, bool revealQueue = true)
        {
            if (TransferList.ItemsSource == null)
                TransferList.ItemsSource = _transfers;
            if (!_transfers.Contains(item))
                _transfers.Add(item);
            if (revealQueue)
            {
                ShowQueueMenuItem.IsChecked = true;
                UpdateQueueVisibility();
            }
            RefreshTransferHeader();
        }

        /// <summary>
        /// UI errors while adding a row are logged and shown, but not rethrown, so the transfer or
        /// file action that called this still goes ahead.
        /// </summary>
        void TrackQueueItemSafely(QueueTransferItem item, bool scrollIntoView = false)
        {
            try
            {
                TrackQueueItem(item);
                if (scrollIntoView) TransferList.ScrollIntoView(item);
            }
            catch (Exception ex)
            {
                AppLog.Write("sftp", $"Queue UI failed: {ex}");
                ShowPanelError(LocalizationService.T(
                    "The file operation will continue, but the Queue could not be updated: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Logs a one-step file action as a zero-size queue row. The row is set active and then
        /// completed or failed at once. A failure also opens the error dialog. The operation is an
        /// untranslated key, translated here for both the row and the dialog.
        /// </summary>
        void LogFileAction(string operation, string glyph,
                           string source, string destination = "",
                           string error = null, string detail = "")
        {
            var item = new QueueTransferItem(LocalizationService.T(operation), glyph,
                source, destination, 0);
            TrackQueueItemSafely(item);
            item.SetActive();
            if (string.IsNullOrWhiteSpace(error))
                item.SetCompletedAction(detail);
            else
            {
                item.SetFailed(error);
                ShowFileOperationErrors(new[] {
                    new FileOperationFailure(LocalizationService.T(operation),
                        source, destination, error)
                });
            }
            try
            {
                RefreshTransferHeader();
                TransferList.ScrollIntoView(item);
            }
            catch (Exception ex)
            {
                AppLog.Write("sftp", $"Queue row update failed: {ex}");
                ShowPanelError(ex.Message);
            }
        }

        /// <summary>
        /// The job is queued under the lock before its row is shown. StartPump returns at once if a
        /// pump is already working through the list.
        /// </summary>
        void Enqueue(Job job)
        {
            lock (_jobsLock) _jobs.Add(job);
            TrackQueueItemSafely(job.Item);
            StartPump();
        }

        /// <summary>
        /// Runs queued jobs one after another until the list is empty or the queue is paused.
        /// Failures are collected and shown together in one dialog after the listings are
        /// refreshed. A job that failed with IsFailed false is not reported here.
        /// </summary>
        async void StartPump()
        {
            // A second call while a pump is running returns here, and the running pump picks up
            // jobs added later.
            if (_pumpRunning) return;
            _pumpRunning = true;
            var failures = new List<FileOperationFailure>();
            try
            {
                while (true)
                {
                    Job job;
                    lock (_jobsLock)
                    {
                        // Pausing takes effect between jobs: the current job finishes, and the
                        // next one is not taken.
                        if (_queuePaused || _jobs.Count == 0) break;
                        job = _jobs[0];
                        _jobs.RemoveAt(0);
                    }
                    MarkJobActive(job);
                    try
                    {
                        // Only a job whose run returned false and whose row is marked failed is
                        // gathered for the dialog.
                        if (!await RunJobAsync(job, cancellationToken: job.Cancellation.Token)
                            && job.Item.IsFailed)
                            failures.Add(TransferFailure(job));
                    }
                    finally { MarkJobFinished(job); }
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("sftp", $"Queue worker failed: {ex}");
                ShowPanelError(LocalizationService.T("Queue failed: {0}", ex.Message));
            }
            finally { _pumpRunning = false; }

            // After disposal the controls below must not be touched, so the refresh and the dialog
            // are skipped.
            if (_disposed) return;
            try
            {
                RefreshTransferHeader();
                UpdateQueueButtons();
            }
            catch (Exception ex)
            {
                AppLog.Write("sftp", $"Queue header failed: {ex}");
                ShowPanelError(ex.Message);
            }
            // Listing errors are ignored here because they are not transfer failures.
            try { await ListAsync(_currentPath); }
            catch { }
            try { if (!string.IsNullOrEmpty(_localPath)) await ListLocalAsync(_localPath); }
            catch { }
            if (failures.Count > 0) ShowFileOperationErrors(failures);
        }

        void TransferList_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => UpdateQueueButtons();

        /// <summary>
        /// idx is the selected row's position among pending jobs, or -1 for an active, finished or
        /// unselected row. With 3 pending and the last one selected, idx is 2: Up is enabled and
        /// Down is not, since 2 &lt; 2 is false. Cancel also works for a running row.
        /// </summary>
        void UpdateQueueButtons()
        {
            var item = TransferList.SelectedItem as QueueTransferItem;
            int idx = -1;
            int pendingCount;
            lock (_jobsLock)
            {
                pendingCount = _jobs.Count;
                if (item != null)
                    idx = _jobs.FindIndex(j => ReferenceEquals(j.Item, item));
            }
            ExecuteNowBtn.IsEnabled = idx >= 0;
            MoveUpBtn.IsEnabled = idx > 0;
            MoveDownBtn.IsEnabled = idx >= 0 && idx < pendingCount - 1;
            CancelSelectedBtn.IsEnabled = idx >= 0 || item?.IsActive == true;
            ProcessQueueIcon.SetResourceReference(Icon.DataProperty,
                _queuePaused ? "Icon.play" : "Icon.pause");
            ProcessQueueBtn.ToolTip = LocalizationService.T(_queuePaused ? "Process queue" : "Pause queue");
        }

        /// <summary>
        /// Toggles pause under the lock. Resuming starts the pump, while pausing only stops the
        /// next job from starting.
        /// </summary>
        void ProcessQueue_Click(object sender, RoutedEventArgs e)
        {
            bool resume;
            lock (_jobsLock)
            {
                _queuePaused = !_queuePaused;
                resume = !_queuePaused;
            }
            UpdateQueueButtons();
            if (resume) StartPump();
        }

        /// <summary>
        /// While a pump is running, the selected job moves to the front so it runs next. Otherwise,
        /// when the queue is paused or idle, the job runs alone outside the pump and the queue
        /// stays paused.
        /// </summary>
        void ExecuteNow_Click(object sender, RoutedEventArgs e)
        {
            if (TransferList.SelectedItem is not QueueTransferItem item) return;
            Job selected = null;
            bool startNow = false;
            lock (_jobsLock)
            {
                int idx = _jobs.FindIndex(j => ReferenceEquals(j.Item, item));
                if (idx < 0) return;
                selected = _jobs[idx];
                _jobs.RemoveAt(idx);
                if (_pumpRunning) _jobs.Insert(0, selected);
                else startNow = true;
            }
            RefreshTransferHeader();
            UpdateQueueButtons();
            if (startNow && selected is not null) _ = RunSingleJobAsync(selected);
        }

        /// <summary>
        /// Runs one job the way the pump does, but shows its failure right away and then refreshes
        /// the header, buttons and both listings.
        /// </summary>
        async Task RunSingleJobAsync(Job job)
        {
            MarkJobActive(job);
            try
            {
                if (!await RunJobAsync(job,
                        cancellationToken: job.Cancellation.Token)
                    && job.Item.IsFailed)
                    ShowFileOperationErrors(new[] { TransferFailure(job) });
            }
            catch (Exception ex) { AppLog.Write("sftp", $"Execute-now failed: {ex}"); }
            finally { MarkJobFinished(job); }
            if (_disposed) return;
            try { RefreshTransferHeader(); UpdateQueueButtons(); }
            catch { }
            try { await ListAsync(_currentPath); }
            catch { }
            try { if (!string.IsNullOrEmpty(_localPath)) await ListLocalAsync(_localPath); }
            catch { }
        }

        void MoveQueueUp_Click(object sender, RoutedEventArgs e)   => MoveSelectedInQueue(-1);
        void MoveQueueDown_Click(object sender, RoutedEventArgs e) => MoveSelectedInQueue(+1);

        /// <summary>
        /// Swaps the selected pending job with its neighbour. For example, idx 0 with delta -1
        /// gives to -1, so nothing moves. A row that is not pending has idx -1 and is also left as
        /// it is.
        /// </summary>
        void MoveSelectedInQueue(int delta)
        {
            if (TransferList.SelectedItem is not QueueTransferItem item) return;
            lock (_jobsLock)
            {
                int idx = _jobs.FindIndex(j => ReferenceEquals(j.Item, item));
                int to = idx + delta;
                if (idx < 0 || to < 0 || to >= _jobs.Count) return;
                (_jobs[idx], _jobs[to]) = (_jobs[to], _jobs[idx]);
            }
            UpdateQueueButtons();
        }

        /// <summary>
        /// A pending job is removed and marked cancelled here. A running job is only signalled
        /// through its token, and its own run then updates its row.
        /// </summary>
        async void CancelSelected_Click(object sender, RoutedEventArgs e)
        {
            if (TransferList.SelectedItem is not QueueTransferItem item) return;
            Job queued = null;
            lock (_jobsLock)
            {
                int idx = _jobs.FindIndex(j => ReferenceEquals(j.Item, item));
                if (idx >= 0)
                {
                    queued = _jobs[idx];
                    _jobs.RemoveAt(idx);
                }
            }
            if (queued is not null)
            {
                queued.Item.SetCancelled();
                RefreshTransferHeader();
                UpdateQueueButtons();
                // A move is a copy followed by a removal. A job cancelled
                // here was never copied, so its move is settled as failed.
                await SettleMoveGroupAsync(queued.MoveGroup, queued.Id, false);
                return;
            }
            Job running;
            lock (_jobsLock)
                running = _activeJobs.Find(j => ReferenceEquals(j.Item, item));
            running?.Cancellation.Cancel();
        }

        /// <summary>
        /// _activeJobs holds every job being run by the pump or by Execute Now, so a cancel can
        /// reach it.
        /// </summary>
        void MarkJobActive(Job job)
        {
            lock (_jobsLock) _activeJobs.Add(job);
        }

        void MarkJobFinished(Job job)
        {
            lock (_jobsLock) _activeJobs.Remove(job);
        }

        Job ActiveJobFor(QueueTransferItem item)
        {
            lock (_jobsLock)
                return _activeJobs.Find(j => ReferenceEquals(j.Item, item));
        }

        /// <summary>
        /// Builds the dialog entry for a transfer. Source and destination are ordered by direction,
        /// and the row's Detail supplies the error text.
        /// </summary>
        FileOperationFailure TransferFailure(Job job)
        {
            return new FileOperationFailure(
                LocalizationService.T(job.IsUpload ? "Upload" : "Download"),
                job.IsUpload ? job.LocalPath : job.RemotePath,
                job.IsUpload ? job.RemotePath : job.LocalPath,
                job.Item.Detail);
        }

        void ShowFileOperationErrors(IReadOnlyList<FileOperationFailure> failures)
        {
            if (failures.Count == 0 || _disposed) return;
            // Raise one reconnect only when the transport is really gone.
            // Permission and local filesystem errors leave the connection
            // available; an atomic counter also prevents parallel queue
            // workers from opening one dialog per failed transfer.
            if (Volatile.Read(ref _connectionLostRaised) != 0
                || _sessionId != null && !TransportAlive())
            {
                RaiseConnectionLost(LocalizationService.T("The server closed the session."));
                return;
            }
            // This can be called from worker threads, so the modal dialog is always opened on the
            // UI thread, owned by the panel's window.
            if (Dispatcher.CheckAccess()) ShowFailures();
            else Dispatcher.BeginInvoke(ShowFailures);

            void ShowFailures()
            {
                var dlg = new FileOperationErrorWindow(failures, Version.Current) { Owner = Window.GetWindow(this) };
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Remote errors are put into readable form by RemoteError. Connect failures and a
        /// still-running remote copy never count as a lost connection, and every other error goes
        /// through the reconnect check first.
        /// </summary>
        void ShowStandaloneError(string operation, string source,
                                 string destination, Exception error,
                                 bool remote = true)
        {
            string message = remote ? RemoteError(error) : error.Message;
            if (operation != "Connect"
                && error is not RemoteCopyStillRunningException)
            {
                if (Volatile.Read(ref _connectionLostRaised) != 0
                    || _sessionId != null && !TransportAlive())
                {
                    RaiseConnectionLost(message);
                    return;
                }
            }
            ShowFileOperationErrors(new[] {
                new FileOperationFailure(LocalizationService.T(operation),
                    source, destination, message) });
        }

        /// <summary>
        /// The FTP client is checked when one exists, otherwise the SFTP client. Any exception
        /// counts as a dead transport.
        /// </summary>
        bool TransportAlive()
        {
            try
            {
                return _ftp is not null
                    ? _ftp.IsConnected
                    : _sftp?.IsConnected == true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Active, done and failed counts come from the rows, and the waiting count from the
        /// pending list. The plural form follows the error count. Five rows with 1 active, 2
        /// waiting, 1 done and 1 failed read "5 total, 1 active, 2 waiting, 1 completed, 1 error".
        /// </summary>
        void RefreshTransferHeader()
        {
            int active = _transfers.Count(t => t.IsActive);
            int queued;
            lock (_jobsLock) queued = _jobs.Count;
            int done = _transfers.Count(t => t.IsDone);
            int failed = _transfers.Count(t => t.IsFailed);
            TransferHeader.Text = _transfers.Count == 0
                ? LocalizationService.T("Queue / file operation log")
                : LocalizationService.P("Queue / log — {0} total, {1} active, {2} waiting, {3} completed, {4} error|Queue / log — {0} total, {1} active, {2} waiting, {3} completed, {4} errors",
                    failed, _transfers.Count, active, queued, done, failed);
        }

        /// <summary>
        /// Goes from the end so RemoveAt does not shift rows not yet visited. Active and waiting
        /// rows are kept.
        /// </summary>
        void ClearTransfers_Click(object sender, RoutedEventArgs e)
        {
            for (int i = _transfers.Count - 1; i >= 0; i--)
            {
                if (_transfers[i].IsDone || _transfers[i].IsFailed
                    || _transfers[i].IsCancelled)
                    _transfers.RemoveAt(i);
            }
            RefreshTransferHeader();
        }

        async void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (PamRefuses(PamGateway.PamFileAction.NewFolder)) return;
            if (!IsRemoteConnected) return;
            if (!TryPromptName(LocalizationService.T("New folder name:"), LocalizationService.T("New Folder"), "", out string name)) return;
            // Trimming the slash avoids doubling it: "/home/u/" gives "/home/u/docs", and the root
            // "/" gives "/docs".
            string remote = _currentPath.TrimEnd('/') + "/" + name;
            try
            {
                // Folder creation runs off the UI thread. The row is logged only after it
                // succeeds, and a failure is logged as an error row instead.
                await Task.Run(() => RemoteCreateDirectoryCore(remote));
                LogFileAction("New folder", "folder-plus", remote);
                await ListAsync(_currentPath);
                SetStatus(LocalizationService.T("Created folder {0}", name));
            }
            catch (Exception ex)
            {
                LogFileAction("New folder", "folder-plus", remote,
                    error: RemoteError(ex));
                SetStatusError(LocalizationService.T("Create failed: {0}", RemoteError(ex)));
            }
        }

        async void NewFile_Click(object sender, RoutedEventArgs e)
        {
            if (PamRefuses(PamGateway.PamFileAction.NewFile)) return;
            if (!IsRemoteConnected) return;
            if (!TryPromptName(LocalizationService.T("New file name:"), LocalizationService.T("New File"), "", out string name)) return;
            // The new file's path is joined the same way as for a new folder.
            string remote = _currentPath.TrimEnd('/') + "/" + name;
            try
            {
                bool exists = await Task.Run(() =>
                {
                    try { return RemoteExistsCore(remote); }
                    catch
                    {
                        // A transient list failure must not enable the
                        // truncating upload below.
                        return true;
                    }
                });
                // Overwriting an existing file needs an explicit Yes, because the upload below
                // writes an empty file to that path.
                if (exists
                    && AppDialog.Show(LocalizationService.T("\"{0}\" already exists. Overwrite it?", name),
                                       LocalizationService.T("New File"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                       != MessageBoxResult.Yes) return;
                await Task.Run(() =>
                {
                    using var empty = new MemoryStream();
                    // Uploading an empty stream is what creates the new file.
                    RemoteUploadCore(empty, remote, null);
                });
                LogFileAction("New file", "file-plus", remote);
                await ListAsync(_currentPath);
                SetStatus(LocalizationService.T("Created file {0}", name));
            }
            catch (Exception ex)
            {
                LogFileAction("New file", "file-plus", remote,
                    error: RemoteError(ex));
                SetStatusError(LocalizationService.T("Create failed: {0}", RemoteError(ex)));
            }
        }

        async void NewFolderLocal_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_localPath)) return;
            if (!TryPromptName(LocalizationService.T("New folder name:"), LocalizationService.T("New Folder"), "", out string name)) return;
            // The name is joined to the local folder shown in the panel.
            string localFolder = Path.Combine(_localPath, name);
            try
            {
                // Directory.CreateDirectory does not fail when the folder already exists, so an
                // existing name is still logged as created. It runs on the UI thread.
                Directory.CreateDirectory(localFolder);
                LogFileAction("New folder", "folder-plus", localFolder);
                await ListLocalAsync(_localPath);
                SetStatus(LocalizationService.T("Created folder {0}", name));
            }
            catch (Exception ex)
            {
                LogFileAction("New folder", "folder-plus", localFolder,
                    error: ex.Message);
                SetStatusError(LocalizationService.T("Create failed: {0}", ex.Message));
            }
        }
    }
}
