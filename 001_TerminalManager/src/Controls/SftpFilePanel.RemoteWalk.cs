/*
 * Recursively turns one remote entry into download jobs: folders are listed off the UI thread,
 * mirrored locally and walked depth-first, while files become Job entries in the shared list.
 * Depth and total job count cap the walk with an IOException. When a move group is given, links
 * are skipped, and each folder and queued file is recorded on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using TerminalManager.Services;
using TerminalManager.Localization;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        internal enum FtpsCertOutcome { Accept, Reject, Ask }

        async Task ExpandRemoteToJobsAsync(RemoteEntry item, string localDir, List<Job> jobs, int depth, bool deleteSource, DirectoryMove? group, bool directoryReplacementConsented)
        {
            if (depth > MaxRemoteWalkDepth)
                throw new IOException(LocalizationService.T("This folder is nested more than {0} levels deep — refusing to keep going.", new object[] { MaxRemoteWalkDepth }));
            // The list is shared by every recursive call, so this caps the whole download; only
            // files add jobs.
            if (jobs.Count >= MaxRemoteWalkEntries)
                throw new IOException(LocalizationService.T("This download covers more than {0} entries — refusing to keep going.", new object[] { MaxRemoteWalkEntries }));

            string target = System.IO.Path.Combine(localDir, SafeLocalFileName(item.Name));
            // With a group, links are skipped at any depth; without one, only nested links are
            // skipped, so a link chosen at depth 0 falls through.
            if (group != null && item.IsSymbolicLink) { group.NoteSkipped(); return; }
            if (depth > 0 && item.IsSymbolicLink)
            {
                AppLog.Write("sftp", "download: passed over the link " + item.FullName);
                return;
            }

            if (item.IsDirectory)
            {
                List<RemoteEntry> children;
                // Cancellation passes through unchanged; other listing errors become an
                // IOException naming the folder.
                try { children = await Task.Run(() => ListRemoteDirectory(item.FullName)); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new IOException(LocalizationService.T("Could not read the folder {0}: {1}", new object[] { item.FullName, RemoteError(ex) }), ex);
                }
                // Only folders created by this walk are recorded.
                if (!Directory.Exists(target))
                {
                    Directory.CreateDirectory(target);
                    WalkMadeDirectories.Value?.Add(target);
                }
                group?.NoteDirectory(item.FullName);
                foreach (var child in children)
                    await ExpandRemoteToJobsAsync(child, target, jobs, depth + 1, deleteSource, group, false);
                return;
            }

            // Source deletion is set per job only when there is no group. Consent applies only at
            // depth 0: a file picked directly keeps it, and a file at depth 1 gets false.
            var job = new Job(false, target, item.FullName, item.Name, item.Length, group == null && deleteSource, group?.Id)
            {
                DirectoryReplacementConsented = depth == 0 && directoryReplacementConsented
            };
            jobs.Add(job);
            // A default ModifiedAt records no stamp.
            group?.NoteQueued(item.FullName, item.ModifiedAt == default ? null : new SourceStamp(item.Length, item.ModifiedAt), job.Id);
        }
    }
}
