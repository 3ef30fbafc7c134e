using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Helpers;
using System.Globalization;
using System.Linq;
using TerminalManager.Services;
using TerminalManager.Localization;

namespace TerminalManager.Controls;

public partial class SftpFilePanel
{
    // The accesses that pick between the two sessions and drive one of them are held together, so a cancellation that
    // tears a session down cannot land between the test that picked the session and the call that uses it.
    private void RemoteDownloadCore(string path, Stream stream, Action<ulong>? progress = null, CancellationToken cancellationToken = default)
    {
        lock (_remoteClientSync)
        {
            // Opened once and below the counting stream, so a cancel still stops the transfer. The counter sits over
            // `stream`: bytes that do not fit never reach it and are not counted, the same way on either session.
            using var reportingStream = progress == null ? null : new TransferProgressStream(stream, progress, cancellationToken, true);
            Stream downloadTarget = (reportingStream != null) ? reportingStream : stream;

            // SFTP is checked first, so it wins when both sessions are connected.
            if (_sftp is { IsConnected: true } sftp)
            {
                // The SFTP path also says how big the file is. A writer that outgrows it — a rotating log, for one — would otherwise
                // stream for as long as it keeps writing.
                SftpFileAttributes? stat = null;
                // The attributes are read under the same stall watch as the transfer, so a server
                // that stops answering here is handled the same way.
                SftpStalledTransfer.Wait(
                    sftp,
                    Task.Run(() => stat = sftp.GetAttributes(path)),
                    cancellationToken, RestartLiveness, error => RethrowAfterRemoteDisconnect(error));
                // This point is reached only after Wait has returned without throwing, so `stat`
                // has been set.
                SftpFileAttributes attributes = stat!;
                string name = path[(path.TrimEnd('/').LastIndexOf('/') + 1)..];
                // A pipe or a device reports no length either, and would be copied until this machine stopped it.
                if (!attributes.IsRegularFile)
                    throw new IOException(LocalizationService.T("\"{0}\" is not a regular file (a pipe, a device or a socket), so it was not downloaded.", name));
                // `stream` is passed too, so the cap can refer to the real target below the
                // counter.
                using var capped = new DownloadSizeCap(downloadTarget, attributes.Size, name, stream);
                using (WatchForSilentLink())
                {
                    SftpStalledTransfer.Wait(
                        sftp,
                        sftp.DownloadFileAsync(path, capped, cancellationToken),
                        cancellationToken, RestartLiveness, error => RethrowAfterRemoteDisconnect(error));
                }
                // Checks that the bytes written match the size the server reported, so a short
                // transfer is not taken as a complete file.
                DownloadSizeCap.EnsureComplete(capped.Written, attributes.Size, name);
            }
            else if (_ftp is { IsConnected: true } ftp)
            {
                string name = path[(path.TrimEnd('/').LastIndexOf('/') + 1)..];
                // FTP reports no size to compare a bound against, so only the stream itself can bound a writer
                // that keeps producing.
                using var capped = new DownloadSizeCap(downloadTarget, -1, name, stream);
                // FluentFTP returns false rather than throwing for some failed transfers, so the
                // result must be checked.
                if (!ftp.DownloadStream(capped, path, restartPosition: 0, token: cancellationToken)
                    .GetAwaiter().GetResult())
                    throw new IOException(LocalizationService.T("The download did not complete."));
            }
            else
            {
                throw new InvalidOperationException(LocalizationService.T("Not connected."));
            }
        }
    }

    private static string RemoteTemporarySibling(string path, string purpose)
    {
        string trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        string parent = slash <= 0 ? "/" : trimmed[..slash];
        string name = slash < 0 ? trimmed : trimmed[(slash + 1)..];
        // Leading dots are dropped because exactly one is added back. This keeps ".profile" from
        // becoming "..profile".
        name = name.TrimStart('.');
        // Hidden, so an interrupted run is not mistaken for a real file
        string suffix = $".fennenex-{purpose}-{Guid.NewGuid():N}.tmp";
        // The whole name, with its leading dot and suffix, is kept within MaxRemoteNameBytes.
        int leadingCut = Encoding.UTF8.GetByteCount(suffix) + 1;
        int keep = MaxRemoteNameBytes - leadingCut;
        // If the limit is smaller than the suffix, the name shrinks to nothing. The result is
        // still one dot plus the suffix, so it stays unique.
        if (keep < 0) keep = 0;
        name = TruncateToUtf8Bytes(name, keep);
        return $"{parent.TrimEnd('/')}/.{name}{suffix}";
    }

    private static string TruncateToUtf8Bytes(string value, int maxBytes)
    {
        // Returns the string unchanged when it already fits, including the empty string.
        if (Encoding.UTF8.GetByteCount(value) <= maxBytes) return value;
        int bytes = 0, characters = 0;
        // Cuts at text-element boundaries, so a surrogate pair or a base character with its
        // combining marks is never split into an invalid or changed character.
        var elements = System.Globalization.StringInfo.GetTextElementEnumerator(value);
        while (elements.MoveNext())
        {
            string element = (string)elements.Current;
            int size = Encoding.UTF8.GetByteCount(element);
            if (bytes + size > maxBytes) break;
            bytes += size;
            characters += element.Length;
        }
        // `characters` counts UTF-16 units from whole elements, so the slice always ends between
        // two elements.
        return value[..characters];
    }

    private void CommitRemoteStagingCore(string stagingPath, string targetPath, short? stagingDefaultMode = null)
    {
        bool hadTarget = RemoteExistsCore(targetPath);
        // The existing file's permissions. The staging file is made with whatever mode the server gives new files,
        // so without this the commit would change the file's permissions and never say so.
        short? targetMode = hadTarget ? TryReadRemoteMode(targetPath) : null;
        // A new file with no earlier mode falls back to the default the caller passed. If neither
        // exists, the mode is left as the server set it.
        short? finalMode = targetMode ?? stagingDefaultMode;

        if (hadTarget && RemoteIsSymbolicLink(targetPath))
        {
            // The staging file does not replace `targetPath`. If it renamed over the link, the link would go and a
            // plain file would change in its place: the target of the link, possibly outside this directory, would
            // keep its old content, and what any other reader resolves the name to would change with it.
            bool approved;
            // Write-through needs approval recorded earlier for this exact path string.
            lock (_symlinkWriteApproved) { approved = _symlinkWriteApproved.Contains(targetPath); }
            if (!approved)
                throw new IOException(LocalizationService.T("Cancelled: \"{0}\" is a symbolic link and was not written through.", targetPath));
            CommitThroughRemoteSymlink(stagingPath, targetPath);
            return;
        }
        // The old file is first moved aside and the staging file moved into place, and the old one deleted only once
        // that has worked, so servers that will not rename onto an existing name are covered too.
        string backupPath = hadTarget ? RemoteTemporarySibling(targetPath, "backup") : string.Empty;
        // Once this rename has run, the old content exists only at `backupPath` until the commit
        // finishes or rolls back.
        if (hadTarget) RemoteRenameCore(targetPath, backupPath);
        try
        {
            RemoteRenameCore(stagingPath, targetPath);
        }
        catch (Exception commitError)
        {
            // The commit can fail *after* the rename has gone through, when only the reply got lost.
            // Throwing then would undo the new text against a file that holds it.
            if (hadTarget)
            {
                try
                {
                    // The target exists and the staging file is gone, so the rename reached the
                    // server and only its reply was lost.
                    bool inPlace = RemoteExistsCore(targetPath) && !RemoteExistsCore(stagingPath);
                    if (inPlace)
                    {
                        AppLog.Write("sftp", "Rename reply was lost but " + targetPath + " is in place — treating the commit as done and removing the backup");
                        if (finalMode != null) TryApplyRemoteMode(targetPath, finalMode.Value);
                        TryDeleteRemotePathCore(backupPath);
                        return;
                    }
                    // The backup is moved back only while nothing is at the target name. That way
                    // a file that did land there is never overwritten by the old one.
                    if (!RemoteExistsCore(targetPath) && RemoteExistsCore(backupPath))
                        RemoteRenameCore(backupPath, targetPath);
                    else if (RemoteExistsCore(backupPath))
                        AppLog.Write("sftp", "Commit of " + targetPath + " failed with its backup left at " + backupPath);
                }
                catch (Exception rollbackError)
                {
                    // Both errors are kept, so the caller sees that the target may now be missing
                    // or out of date.
                    throw new IOException(commitError.Message + " Rollback failed: " + rollbackError.Message,
                        new AggregateException(commitError, rollbackError));
                }
            }
            // The original commit error is rethrown after a rollback, or after logging that the
            // backup was left behind.
            throw;
        }
        // The mode is applied after the rename, so it lands on the final name. A failure here is
        // only logged.
        if (finalMode != null) TryApplyRemoteMode(targetPath, finalMode.Value);
        // The backup is removed last, only after the new file is in place.
        if (hadTarget) TryDeleteRemotePathCore(backupPath);
    }

    private short? TryReadRemoteMode(string path)
    {
        if (_sftp is not { IsConnected: true }) return null;
        try { return SshNetPermissionMode(_sftp.GetAttributes(path)); }
        catch (Exception error) { AppLog.Write("sftp", "Could not read the permissions of " + path + ": " + error.Message); return null; }
    }

    private static short SshNetPermissionMode(SftpFileAttributes attributes)
    {
        int owner = (attributes.OwnerCanRead ? 4 : 0) | (attributes.OwnerCanWrite ? 2 : 0) | (attributes.OwnerCanExecute ? 1 : 0);
        int group = (attributes.GroupCanRead ? 4 : 0) | (attributes.GroupCanWrite ? 2 : 0) | (attributes.GroupCanExecute ? 1 : 0);
        int others = (attributes.OthersCanRead ? 4 : 0) | (attributes.OthersCanWrite ? 2 : 0) | (attributes.OthersCanExecute ? 1 : 0);
        int special = (attributes.IsUIDBitSet ? 4 : 0) | (attributes.IsGroupIDBitSet ? 2 : 0) | (attributes.IsStickyBitSet ? 1 : 0);
        // Packs the mode as decimal digits that read like octal, special bits first. For example,
        // setuid plus rwxr-xr-x gives 4*1000 + 7*100 + 5*10 + 5 = 4755. TryApplyRemoteMode hands
        // that same short to ChangePermissions, so both sides must use this digit form.
        return (short)(special * 1000 + owner * 100 + group * 10 + others);
    }

    private void TryApplyRemoteMode(string path, short mode)
    {
        if (_sftp is not { IsConnected: true }) return;
        try { _sftp.ChangePermissions(path, mode); }
        catch (Exception error) { AppLog.Write("sftp", "Could not restore the permissions of " + path + ": " + error.Message); }
    }

    private bool RemoteIsSymbolicLink(string path)
    {
        // `path` itself is the link, and listing its parent is the only way to read its own flags rather than the target's
        if (_sftp is not { IsConnected: true }) return false;
        try
        {
            string trimmed = path.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            // A path with no slash has no parent to list, so it is treated as not a link.
            if (slash < 0) return false;
            string parent = slash == 0 ? "/" : trimmed[..slash];
            string name = trimmed[(slash + 1)..];
            // The names are compared exactly. If no entry matches, or the listing fails, the path
            // counts as not a link.
            foreach (var item in _sftp.ListDirectory(parent))
                if (item.Name == name) return item.IsSymbolicLink;
            return false;
        }
        catch { return false; }
    }

    private void CommitThroughRemoteSymlink(string stagingPath, string targetPath)
    {
        if (_sftp is not { IsConnected: true } sftp)
            throw new InvalidOperationException(LocalizationService.T("Not connected."));
        // The bytes are written into the existing file through the link with truncating create, so
        // the link and its target both stay where they are.
        using (var input = sftp.OpenRead(stagingPath))
        using (var output = sftp.Open(targetPath, FileMode.Create, FileAccess.Write))
            input.CopyTo(output);
        // The staging file is removed only after the copy has closed both streams.
        TryDeleteRemotePathCore(stagingPath);
    }

    private void TryDeleteRemotePathCore(string path)
    {
        try
        {
            if (_sftp is not { IsConnected: true })
            {
                if (_ftp is not { IsConnected: true })
                {
                    // With neither session connected, the path is logged so a leftover file can be
                    // found later.
                    AppLog.Write("sftp", "Temporary remote file left on the server, the connection is gone: " + path);
                    return;
                }
            }
            // On FTP, a plain DELE is tried first. The existence check is reached only if the
            // server refuses it.
            if (_sftp is not { IsConnected: true } && TryDeleteOwnFtpFile(path)) return;
            if (RemoteExistsCore(path)) RemoteDeletePathCore(path);
        }
        catch (Exception error)
        {
            AppLog.Write("sftp", "Temporary remote cleanup failed for " + path + ": " + error.Message);
        }
    }

    private bool TryDeleteOwnFtpFile(string path)
    {
        // A path this panel just created for one operation: settle it without asking what the name is.
        lock (_remoteClientSync)
        {
            if (_ftp is not { IsConnected: true } ftp) return false;
            try { ftp.DeleteFile(path).GetAwaiter().GetResult(); return true; }
            catch (FtpCommandException error)
            {
              // Only an FTP command refusal falls through to the existence check. Other errors
              // reach the caller's catch.
              AppLog.Write("sftp", $"DELE of {path} refused ({error.CompletionCode} {error.Message}); asking what the name is"); return false; }
        }
    }

    private RemoteMetadata RemoteMetadataCore(string path)
    {
        lock (_remoteClientSync)
        {
        if (_sftp is { IsConnected: true } sftp)
        {
            var a = sftp.GetAttributes(path);
            return new RemoteMetadata(a.Size, a.LastWriteTimeUtc, a.IsDirectory);
        }
        // FTP, the only other session a remote path can live on.
        if (_ftp is { IsConnected: true } ftp)
        {
            var item = FtpObjectInfo(ftp, path, out _)
                ?? throw new FileNotFoundException(LocalizationService.T("Remote file does not exist."), path);
            return new RemoteMetadata(item.Size, item.Modified.ToUniversalTime(),
                item.Type == FtpObjectType.Directory);
        }
        throw new InvalidOperationException(LocalizationService.T("Not connected."));
        }
    }
    private static FtpListItem? FtpObjectInfo(AsyncFtpClient ftp, string path, out bool listed)
    {
        listed = true;
        string trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        // MLST asks the entry about itself and cannot be told to ask about the link it names.
        if (ftp.HasFeature(FtpCapability.MLST) || slash < 0 || slash == trimmed.Length - 1)
            return ftp.GetObjectInfo(path, true).GetAwaiter().GetResult();

        string parent = slash == 0 ? "/" : trimmed[..slash], name = trimmed[(slash + 1)..];
        // Tries the hidden-files listing first. Some servers reject that option, so the automatic
        // listing is tried next.
        var item = Find(FtpListOption.AllFiles) ?? Find(FtpListOption.Auto);
        if (item == null)
        {
            listed = false;

            // Without a listing entry only this probe tells a directory from a file; otherwise
            // RETR would try to download the folder as a file.
            if (ftp.DirectoryExists(path).GetAwaiter().GetResult())
                item = new FtpListItem { Name = name, FullName = path, Type = FtpObjectType.Directory };
            else
            {
                long size = ftp.GetFileSize(path).GetAwaiter().GetResult();
                // A negative size means the server knows no such file, so the path is reported as
                // missing.
                if (size < 0) return null;
                item = new FtpListItem { Name = name, FullName = path, Type = FtpObjectType.File, Size = size };
            }
        }
        // The size is already known; only the time still asks the path.
        if (ftp.HasFeature(FtpCapability.MDTM))
        {
            DateTime modified = ftp.GetModifiedTime(path).GetAwaiter().GetResult();
            // A default time means the server gave none, so any time from the listing is kept.
            if (modified != default) item.Modified = modified;
        }
        return item;

        FtpListItem? Find(FtpListOption option) => ftp.GetListing(parent, option).GetAwaiter().GetResult()
            .FirstOrDefault(i => i.Name == name);
    }

    private void RemoteDeleteCore(RemoteEntry entry)
    {
        bool ftpTree;
        lock (_remoteClientSync)
        {
            // Only an FTP directory needs the planned tree removal. The choice is made under the
            // lock, but the removal runs outside it so that it can lock each step separately.
            ftpTree = entry.IsDirectory && _sftp is not { IsConnected: true } && _ftp is { IsConnected: true };
        }
        if (ftpTree)
        {
            DeleteFtpTree(entry.FullName);
            return;
        }
        lock (_remoteClientSync)
        {
            // On SFTP, DeleteRemote is handed the whole entry, directories included.
            if (_sftp is { IsConnected: true }) DeleteRemote(entry);
            else if (_ftp is { IsConnected: true }) _ftp.DeleteFile(entry.FullName).GetAwaiter().GetResult();
            else throw new InvalidOperationException(LocalizationService.T("Not connected."));
        }
    }

    private void DeleteFtpTree(string path)
    {
        // The registered token, not a fresh never-cancelled one, so a large recursive delete can still be stopped.
        CancellationToken cancellationToken = _lifetimeCancellation.Token;
        var order = new List<(string Path, bool IsDirectory)>();
        PlanFtpRemoval(path, 0, order, cancellationToken);
        // The directory has left its listing by the time the first DELE crosses the wire, and
        // stays gone across every later planning pass; the refresh that would otherwise reload
        // it in that window is told not to.
        _afterFtpDeletePlanned?.Invoke();
        // One pass for the whole tree; see FtpMovedRemoval.
        var session = new FtpMovedRemoval(path,
            new FtpSessionRemovalServer(_ftp!, (parent, name) => FreshFtpEntry(parent, name)));
        session.RemoveTreeAsync(order,
            (entry, directory) =>
            {
                // By the time a directory's turn comes, its contents have already been removed, so
                // RMD finds it empty.
                if (directory) RemoveEmptyFtpDirectory(entry);
                else _ftp!.DeleteFile(entry).GetAwaiter().GetResult();
                return Task.CompletedTask;
            },
            cancellationToken,
            work =>
            {
                // Locked per separate listing-or-delete, never once around the whole tree.
                lock (_remoteClientSync) work().GetAwaiter().GetResult();
                return Task.CompletedTask;
            }).GetAwaiter().GetResult();
    }

    private void PlanFtpRemoval(string path, int depth, List<(string Path, bool IsDirectory)> order,
        CancellationToken stop)
    {
        // A fixed depth limit stops a looping or very deep tree from recursing without end.
        if (depth > MaxRemoteWalkDepth)
            throw new IOException(LocalizationService.T("This folder is nested more than {0} levels deep — refusing to keep going.", MaxRemoteWalkDepth));
        // CR, LF or NUL would break the FTP command line, so such a path is refused as if it did
        // not exist.
        if (path.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            throw new IOException(LocalizationService.T("Remote file does not exist."));
        stop.ThrowIfCancellationRequested();
        FtpListItem[] content;
        // Locked per listing, not once around the whole planning pass.
        lock (_remoteClientSync)
        content = _ftp!.GetListing(path, FtpSessionRemovalServer.TreeListing(_ftp)).GetAwaiter().GetResult();
        foreach (var item in content)
        {
            // Some servers list the dot entries, and following them would recurse into the same
            // directory or its parent.
            if (item.Name is "." or "..") continue;
            if (item.Type == FtpObjectType.Directory)
                PlanFtpRemoval(item.FullName, depth + 1, order, stop);
            else
                order.Add((item.FullName, false));
        }
        // Each directory is added after everything inside it, so `order` deletes children before
        // their parents.
        order.Add((path, true));
    }

    // RMD needs no name, so no listing is taken here.
    private void RemoveEmptyFtpDirectory(string path)
    {
        var reply = _ftp!.Execute("RMD " + path).GetAwaiter().GetResult();
        if (reply.Success) return;
        var text = reply.ErrorMessage;
        // Uses the server's error text when it has any, and the plain reply message otherwise.
        throw new IOException(text is { Length: > 0 } ? text : reply.Message);
    }

    private async Task<FtpListItem?> FreshFtpEntry(string parent, string name)
    {
        // The removal's own freshness check, not the panel's per-folder listing.
        foreach (var item in await _ftp!.GetListing(parent, FtpListOption.AllFiles))
            if (item.Name == name) return item;
        return null;
    }

    private void RemoteDeletePathCore(string path)
    {
        lock (_remoteClientSync)
        {
        if (_sftp is { IsConnected: true } sftp)
        {
            // The link itself, not its target: the attributes are read without following links, in one exchange.
            // A link still gets only "remove", never its target.
            var attributes = SftpNoFollow.NoFollowAttributes(sftp, path)
                ?? throw new FileNotFoundException(LocalizationService.T("Remote file does not exist."), path);
            if (attributes.IsSymbolicLink || !attributes.IsDirectory)
            {
                SftpNoFollow.NoFollowDeleteFile(sftp, path);
                return;
            }
        }
        else if (_ftp is { IsConnected: true } ftp)
        {
            // A directory that its parent's listing did not show is not deleted.
            FtpListItem? item = FtpObjectInfo(ftp, path, out bool listed);
            // A directory that did not appear in its parent's listing is treated as missing.
            if (item == null || (item.Type == FtpObjectType.Directory && !listed))
                throw new FileNotFoundException(LocalizationService.T("Remote file does not exist."), path);
            RemoteDeleteCore(new RemoteEntry(Path.GetFileName(path.TrimEnd('/')), path,
                item.Type == FtpObjectType.Directory, item.Size, item.Modified.ToUniversalTime(), string.Empty, string.Empty));
            return;
        }
        // Only an SFTP directory reaches this point, because links and files returned above.
        var metadata = RemoteMetadataCore(path);
        RemoteDeleteCore(new RemoteEntry(Path.GetFileName(path.TrimEnd('/')), path, metadata.IsDirectory,
            metadata.Size, metadata.ModifiedUtc, string.Empty, string.Empty));
        }
    }

    private void RemoteCopyCore(string source, string destination, int depth = 0)
    {
        lock (_remoteClientSync)
        {
        if (depth > MaxRemoteWalkDepth)
            throw new IOException(LocalizationService.T("This folder is nested more than {0} levels deep — refusing to keep going.", MaxRemoteWalkDepth));
        if (_ssh is { IsConnected: true } ssh)
        {
            // `--` ends the option list, so a name starting with a dash is read as a path. `-a`
            // keeps modes, links and times.
            using var command = _ssh.CreateCommand("cp -a -- " + ShellQuote(source) + " " + ShellQuote(destination));
            // The limit is set long because a large tree copy runs entirely on the server.
            command.CommandTimeout = TimeSpan.FromHours(12);
            try { SshCommandFaults.ExecuteObserved(command); }
            catch (Exception exception) when (exception is Renci.SshNet.Common.SshOperationTimeoutException)
            {
                // The server-side command is asked to stop, but that may not work, so the
                // exception type tells the caller to check.
                try { command.CancelAsync(true, 5000); } catch { }
                throw new RemoteCopyStillRunningException(LocalizationService.T("The server did not finish copying in time. Check \"{0}\" on the server before retrying.", destination), exception);
            }
            // A nonzero exit is reported using the command's stderr text.
            if (command.ExitStatus != 0) throw new IOException(command.Error);
            return;
        }
        // Without an SSH shell, the copy walks the tree one level at a time, up to the same depth
        // limit.
        if (RemoteMetadataCore(source).IsDirectory)
        {
            RemoteCreateDirectoryCore(destination);
            foreach (var child in RemoteListCore(source))
                RemoteCopyCore(child.FullName, destination.TrimEnd('/') + "/" + child.Name, depth + 1);
            return;
        }
        // Each file goes through a new local temporary file, downloaded first and then uploaded.
        // The file is created with CreateNew, so an existing file is never reused.
        string temporary = Path.Combine(Path.GetTempPath(), $"FenneNex-copy-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                RemoteDownloadCore(source, stream);
            }
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                RemoteUploadCore(stream, destination);
            }
        }
        finally
        {
            // Removing the local temporary file is best effort. A failure here must not hide the
            // copy's result.
            try { File.Delete(temporary); } catch { }
        }
        }
    }

    private void RemoteCopyReplacingCore(string source, string destination)
    {
        // Checked once, before anything is built.
        EnsureSymlinkWriteApproved(destination);
        lock (_remoteClientSync)
        {
        string staging = RemoteTemporarySibling(destination, "copy");
        bool waitingForServer = false;
        bool copyStillRunning = false;
        try
        {
            waitingForServer = true;
            RemoteCopyCore(source, staging);
            CommitRemoteStagingCore(staging, destination);
            // The flag clears only after the commit succeeds. Once the rename has happened, the
            // staging name no longer exists and there is nothing to delete.
            waitingForServer = false;
        }
        catch (RemoteCopyStillRunningException)
        {
            // The server-side command outlived CommandTimeout, so it may still be populating `staging`. Deleting here would
            // race that command and recreate a partial tree at `staging` behind the cleanup's back.
            copyStillRunning = true;
            throw;
        }
        finally
        {
            // After any other failure, the half-built staging copy is removed.
            if (waitingForServer && !copyStillRunning) TryDeleteRemotePathCore(staging);
            else if (copyStillRunning)
                AppLog.Write("sftp", "Leaving " + staging + " in place: the server-side copy may still be writing into it, and deleting it now would race that copy");
        }
        }
    }

    private void RemoteMoveReplacingCore(string source, string destination)
    {
        lock (_remoteClientSync)
        {
            if (_sftp is { IsConnected: true })
            {
                SftpFileAttributes? sourceNow = SftpNoFollow.NoFollowAttributes(_sftp, source);
                // A real directory moved into itself or below itself is refused before anything is
                // asked or changed.
                if (sourceNow is { IsDirectory: true, IsSymbolicLink: false } &&
                    SftpNoFollow.IsSelfOrInside(_sftp, source, destination))
                    throw new IOException(LocalizationService.T("\"{0}\" leads back into \"{1}\" itself, so nothing was moved or copied.", destination, source));
            }
        }
        // Asked outside the lock: the confirmation waits on the UI thread, which may itself be waiting on the lock.
        EnsureSymlinkWriteApproved(destination);
        lock (_remoteClientSync)
        {
            // The source itself is committed as the staging path, so the move is done by the same
            // rename-with-backup step.
            CommitRemoteStagingCore(source, destination);
        }
    }

    private void RemoteChangePermissionsCore(string path, short bits, string mode)
    {
        lock (_remoteClientSync)
        {
        if (_sftp is { IsConnected: true } sftp)
        {
            sftp.ChangePermissions(path, bits);
            return;
        }
        // SITE CHMOD is the only protocol-level way to set permissions on FTP —
        // it is not specified by RFC 959 but implemented by the common daemons.
        if (_ftp is { IsConnected: true } ftp)
        {
            // A control character in the path could end the command line early and start another
            // command, so such names are refused.
            if (path.Any(char.IsControl))
                throw new IOException(LocalizationService.T("This name contains control characters and cannot be sent over FTP."));
            // `mode` is sent as given, while the SFTP branch above uses the numeric `bits`
            // instead.
            var reply = ftp.Execute("SITE CHMOD " + mode + " " + path).GetAwaiter().GetResult();
            if (!reply.Success) throw new IOException(reply.Message);
        }
        else throw new InvalidOperationException(LocalizationService.T("Not connected."));
        }
    }
}
