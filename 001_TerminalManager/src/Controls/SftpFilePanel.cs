using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Proxy.AsyncProxy;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Views;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        /// <summary>
        /// Plain FTP sends the password in the clear, so the person is asked
        /// before a saved one is sent — and may ask not to be asked again. Runs
        /// on the connect thread, which may block on the dialog; see
        /// DialQuestion for what keeps an unattended dial from waiting forever.
        /// </summary>
        private bool ConfirmPlaintextFtp(FtpConnectionConfig config)
        {
            // TLS mode is resolved together with the port, so a row with no explicit mode on the
            // implicit port is still treated as encrypted.
            if (FtpOptions.EffectiveTlsMode(config.Options.TlsMode, config.Port) is "explicit" or "implicit")
                return true; // the password never travels in the clear
            if (string.IsNullOrEmpty(config.Password))
                return true; // nothing to send in the clear
            if (SettingsService.Load().FtpPlaintextWarningSuppressed)
                return true;
            // An unattended reconnect cannot show a dialog, so it refuses rather than sending the
            // password unasked.
            if (AutoReconnectGate.RefusePrompt())
                return false;

            return Dispatcher.Invoke(() =>
            {
                Window? owner = Window.GetWindow(this);
                if (DialQuestion.NobodyToAsk(owner, () => _disposed))
                    return false; // a panel closed during the dial answers no, like a dismissed box

                var dialog = new PlaintextFtpWarningDialog(config.Host, config.Port) { Owner = owner };
                // An answer given after the panel closed or the owner went away counts as no.
                bool proceed = dialog.ShowDialog() == true && !DialQuestion.AnsweredTooLate(owner, () => _disposed);
                if (proceed && dialog.SuppressFutureWarnings)
                {
                    // A failed save has nowhere to show itself — this is a panel.
                    SettingsWrite.TryUpdate(s => s.FtpPlaintextWarningSuppressed = true, "Settings", null);
                }
                return proceed;
            });
        }

        private async Task ConnectFtpBackendAsync(FtpConnectionConfig config)
        {
            if (!ConfirmPlaintextFtp(config))
            {
                SetStatus(LocalizationService.T("Connection cancelled — plain FTP would send the saved password unencrypted."));
                ConnectFailed?.Invoke(LocalizationService.T("Cancelled."));
                return;
            }

            AsyncFtpClient? ftp = null;
            try
            {
                ftp = config.SocksPort is int sp
                    ? new AsyncFtpClientSocks5Proxy(new FtpProxyProfile
                    {
                        ProxyHost = "127.0.0.1",
                        ProxyPort = sp,
                        FtpHost = config.Host,
                        FtpPort = config.Port,
                        FtpCredentials = new NetworkCredential(config.User, config.Password),
                    })
                    : new AsyncFtpClient(config.Host, config.User, config.Password, config.Port);
                ftp.Config.EncryptionMode = FtpOptions.EffectiveTlsMode(config.Options.TlsMode, config.Port) switch
                {
                    "explicit" => FtpEncryptionMode.Explicit,
                    "implicit" => FtpEncryptionMode.Implicit,
                    _ => FtpEncryptionMode.None
                };
                // Active mode is never used: a row set to active lets FluentFTP
                // pick a passive variant without a proxy, and through the SOCKS
                // agent, which only relays outgoing connections, plain PASV is used.
                if (config.SocksPort != null && !config.Options.Passive)
                    AppLog.Write("bursulink", "an FTP row set to active mode goes through the agent in passive mode");
                // Active mode without a proxy becomes AutoPassive; anything through the proxy, or
                // set to passive, uses plain PASV.
                ftp.Config.DataConnectionType = !config.Options.Passive && config.SocksPort == null
                    ? FtpDataConnectionType.AutoPassive
                    : FtpDataConnectionType.PASV;
                ftp.Config.ConnectTimeout = 15000;
                ftp.Config.ReadTimeout    = 20000;
                // FluentFTP never connects to the client's own address for data connections.
                ftp.Config.SelfConnectMode = FtpSelfConnectMode.Never;
            // The control connection's TLS session is never renewed.
            ftp.Config.SslSessionLength = 0;
            ftp.Config.DataConnectionConnectTimeout = 15000;
            ftp.Config.DataConnectionReadTimeout    = 20000;

            // Cleared before the certificate callback can fill it, so a trust decision from an
            // earlier connect is never recorded for this one.
            _pendingFtpsTrust = null;
            ftp.ValidateCertificate += (_, e) => ValidateFtpsCertificate(config, e);

                // Each step has its own 20-second limit, so a slow connect does not use up the
                // time allowed for reading the working directory.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await ftp.Connect(cts.Token);
                using var wdCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string workingDir = await ftp.GetWorkingDirectory(wdCts.Token);

                // A certificate the person chose to trust and remember is
                // recorded only once the connection has succeeded.
                if (_pendingFtpsTrust is { } pending)
                {
                    KnownHostsService.Trust(pending.Item1, pending.Item2, pending.Item3);
                    _pendingFtpsTrust = null;
                }

                // A panel closed while the connect was under way must not adopt
                // the connection afterwards — nobody is listening. Closing the
                // local client leaks nothing.
                if (_disposed)
                {
                    await ftp.DisposeAsync();
                    return;
                }
                _ftp           = ftp;
                        StartFtpWatch();
                _sessionId     = Guid.NewGuid().ToString("N");
                lock (_symlinkWriteApproved)
                {
                    // A link approved in an earlier session must be confirmed again after
                    // reconnecting.
                    _symlinkWriteApproved.Clear(); // approvals are per session, not per instance
                }
                // A stored config is only kept after a failure; clearing it here means
                // IsFtpBackend rests on the live client.
                _ftpConfig     = null;
                _currentPath   = workingDir;
                _remoteHome    = _currentPath;
                await ListAsync(_currentPath);
            }
            catch (Exception ex)
            {
                _pendingFtpsTrust = null; // a refused or failed connect trusts nothing
                // The client is only disposed when the panel did not adopt it, so a failure inside
                // ListAsync does not close the live connection.
                if (ftp is not null && !ReferenceEquals(_ftp, ftp))
                {
                    // Close the local client the failed connect produced rather than leaking it.
                    try { await ftp.DisposeAsync(); } catch { }
                }
                // The config is kept for a retry with the password blanked, so a failed connect
                // leaves no saved secret in the panel.
                _ftpConfig = config with { Password = "" };
            ReportConnectFailure(
                LocalizationService.T("FTP failed: {0}", ex.Message),
                $"{config.Host}:{config.Port}",
                ex);
            }
        }

        /// <summary>
        /// Decides a server certificate from what is already known. A remembered
        /// fingerprint that matches is accepted. An unknown server is accepted
        /// when its chain is valid, and rejected unless certificate errors are
        /// ignored. Everything else goes to the TLS policy: "off" accepts,
        /// "strict" rejects, anything else asks.
        /// </summary>
        internal static FtpsCertOutcome DecideFtpsCertificate(string? known, string? fingerprint,
            bool chainValid, bool ignoreCertErrors, string tlsPolicy)
        {
            if (known is not null)
            {
                // A remembered fingerprint that does not match falls through to the policy, even
                // when the chain is valid.
                if (fingerprint is not null && string.Equals(known, fingerprint, StringComparison.Ordinal))
                    return FtpsCertOutcome.Accept;
            }
            else if (chainValid)
            {
                return FtpsCertOutcome.Accept;
            }
            else if (!ignoreCertErrors || fingerprint is null)
            {
                return FtpsCertOutcome.Reject;
            }

            // Reached with a null fingerprint only when a known entry exists, since a certificate
            // without a fingerprint can never be compared or remembered.
            if (fingerprint is null)
                return FtpsCertOutcome.Reject;

            // The policy is matched without regard to case or surrounding spaces; null, empty or
            // unknown values all ask.
            string policy = (tlsPolicy ?? "").Trim().ToLowerInvariant();
            if (policy == "off") return FtpsCertOutcome.Accept;
            if (policy == "strict") return FtpsCertOutcome.Reject;
            return FtpsCertOutcome.Ask;
        }

        private void ValidateFtpsCertificate(FtpConnectionConfig config, FtpSslValidationEventArgs e)
        {
            string host = "ftps://" + config.IdentityHost;
            string? fingerprint = null;
            if (e.Certificate is { } certificate)
            {
                // The fingerprint is the unpadded Base64 of the SHA-256 hash of the raw
                // certificate bytes.
                fingerprint = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
                    certificate as System.Security.Cryptography.X509Certificates.X509Certificate2 is { } x509
                        ? x509.RawData
                        : certificate.GetRawCertData())).TrimEnd('=');
            }
            string? known = KnownHostsService.GetFingerprint(host, config.Port, fingerprint);
            FtpsCertOutcome outcome = DecideFtpsCertificate(known, fingerprint,
                e.PolicyErrors == System.Net.Security.SslPolicyErrors.None,
                config.Options.IgnoreCertErrors, SettingsService.Load().EffectiveTlsPolicy);
            if (outcome == FtpsCertOutcome.Accept) { e.Accept = true; return; }
            if (outcome == FtpsCertOutcome.Reject) { e.Accept = false; return; }
            if (fingerprint is null) { e.Accept = false; return; }

            var info = new HostKeyPromptInfo(config.IdentityHost, config.Port, fingerprint,
                LocalizationService.T("FTPS certificate"), 0, known);
            var decision = Dispatcher.Invoke(() =>
            {
                Window? owner = Window.GetWindow(this);
                if (DialQuestion.NobodyToAsk(owner, () => _disposed))
                    return HostKeyDecision.Reject;
                var dialog = new HostKeyPromptDialog(info, true, false, false) { Owner = owner };
                dialog.ShowDialog();
                return DialQuestion.AnsweredTooLate(owner, () => _disposed)
                    ? HostKeyDecision.Reject : dialog.Decision;
            });
            if (decision == HostKeyDecision.TrustAndRemember)
                _pendingFtpsTrust = (host, config.Port, fingerprint);
            e.Accept = decision != HostKeyDecision.Reject;
        }

        private bool IsRemoteConnected => (_sftp?.IsConnected == true) || (_ftp?.IsConnected == true);
        private bool IsFtpBackend => _ftp is not null || _ftpConfig is not null;

        private List<RemoteEntry> RemoteListCore(string path)
        {
            lock (_remoteClientSync)
            {
                if (_sftp is { IsConnected: true })
                {
                    return _sftp.ListDirectory(path, null)
                        .Where(x => x.Name is not "." and not "..")
                        .Select(x => new RemoteEntry(x, _ownerNames))
                        .ToList();
                }

                if (_ftp is { IsConnected: true })
                {
                    // The synchronous wait is held inside the client lock so that no two server
                    // requests ever overlap on one connection.
                    return _ftp.GetListing(path, FtpListOption.AllFiles).GetAwaiter().GetResult()
                        .Where(x => x.Name is not "." and not "..")
                        .Select(x => new RemoteEntry(x))
                        .ToList();
                }
            }

            throw new InvalidOperationException(LocalizationService.T("Not connected."));
        }

        /// <summary>
        /// Whether anything is at the path at all, a link included. Over FTP
        /// that is a file or a directory.
        /// </summary>
        private bool RemoteExistsCore(string path)
        {
            lock (_remoteClientSync)
            {
                if (_sftp is { IsConnected: true })
                    return SftpNoFollow.NoFollowExists(_sftp, path);
                if (_ftp is { IsConnected: true })
                    return _ftp.FileExists(path).GetAwaiter().GetResult()
                        || _ftp.DirectoryExists(path).GetAwaiter().GetResult();
                return false;
            }
        }

        private void RemoteCreateDirectoryCore(string path)
        {
            lock (_remoteClientSync)
            {
                if (_sftp is { IsConnected: true })
                {
                    _sftp.CreateDirectory(path);
                    return;
                }

                if (_ftp is { IsConnected: true })
                {
                    _ = _ftp.CreateDirectory(path).GetAwaiter().GetResult();
                    return;
                }
            }

            throw new InvalidOperationException(LocalizationService.T("Not connected."));
        }

        private void RemoteRenameCore(string source, string destination)
        {
            lock (_remoteClientSync)
            {
                if (_sftp is { IsConnected: true })
                {
                    SftpNoFollow.NoFollowRenameFile(_sftp, source, destination);
                    return;
                }

                if (_ftp is { IsConnected: true })
                {
                    // With identical names there is no target to check, and the check below would
                    // find the source itself.
                    if (string.Equals(source, destination, StringComparison.Ordinal))
                        return; // renamed to what it already was — there is nothing for FTP to do
                    // FTP's rename has no way to ask for an exclusive target,
                    // so a server may overwrite the destination silently:
                    // check first.
                    bool casing = string.Equals(source, destination, StringComparison.OrdinalIgnoreCase);
                    string leaf = FtpNameCheck.LeafOf(destination);
                    var state = FtpNameCheck.StateAsync(new FtpNameCheck.FluentServer(_ftp), destination, casing).GetAwaiter().GetResult();
                    if (state == FtpNameState.Taken)
                        throw new IOException(LocalizationService.T("\"{0}\" already exists. Nothing was changed.", leaf));
                    // An inconclusive answer is treated like a taken name, so a silent overwrite
                    // is never risked.
                    if (state == FtpNameState.Unknown)
                        throw new IOException(LocalizationService.T("Could not tell whether \"{0}\" is taken on this server. Nothing was changed.", leaf));
                    _ftp.Rename(source, destination).GetAwaiter().GetResult();
                    return;
                }
            }

            throw new InvalidOperationException(LocalizationService.T("Not connected."));
        }

        /// <summary>
        /// Writing to an SFTP path follows a symbolic link there. If the target
        /// is a link, the person is asked once per path and session before
        /// anything is written through it; a refusal cancels the write.
        /// </summary>
        private void EnsureSymlinkWriteApproved(string targetPath, CancellationToken stop = default)
        {
            bool symlink;
            lock (_remoteClientSync)
            {
                SftpClient? sftp = _sftp;
                if (sftp is not { IsConnected: true }) return;
                // nofollow, not STAT: the answer is about this name, not
                // wherever it leads.
                bool link = false;
                // Existence is checked first, so a missing target is not a link and needs no
                // question.
                AskStoppably(sftp, () => link = SftpNoFollow.NoFollowExists(sftp, targetPath) && RemoteIsSymbolicLink(targetPath), stop);
                symlink = link;
            }
            // The question is asked outside the client lock, so a pending dialog never blocks
            // other server work.
            if (!symlink) return;
            lock (_symlinkWriteApproved)
            {
                if (_symlinkWriteApproved.Contains(targetPath)) return;
            }

            // A closed panel answers no, and the default button is No.
            bool approved = Dispatcher.Invoke(() => !_disposed && AppDialog.Show(
                LocalizationService.T("\"{0}\" on the server is a symbolic link. Writing here changes the file the link points at — not the link, and not necessarily anything in this folder. The server does not say where it leads.\n\nIf you did not expect this name to be a link, someone who can create files in this folder may have put it there to redirect what you are writing.\n\nWrite through it?", targetPath),
                LocalizationService.T("Write through a symbolic link?"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes);
            if (!approved)
                throw new IOException(LocalizationService.T("Cancelled: \"{0}\" is a symbolic link and was not written through.", targetPath));
            lock (_symlinkWriteApproved)
            {
                _symlinkWriteApproved.Add(targetPath);
            }
        }

        /// <summary>
        /// Refuses to put a file where the server has a folder, unless the
        /// current batch was agreed to replace that folder.
        /// </summary>
        private void EnsureNotReplacingRemoteFolder(string path, CancellationToken stop = default)
        {
            SftpClient? sftp;
            bool isFolder;
            lock (_remoteClientSync)
            {
                sftp = _sftp;
                if (sftp is { IsConnected: true })
                {
                    isFolder = false;
                    AskStoppably(sftp, () =>
                    {
                        SftpFileAttributes? a = SftpNoFollow.NoFollowAttributes(sftp, path);
                        // A link to a folder is not a folder here; it goes through the link check
                        // instead.
                        isFolder = a is { IsDirectory: true, IsSymbolicLink: false };
                    }, stop);
                }
                else if (_ftp is { IsConnected: true })
                {
                    // Over FTP a link cannot be told apart, so any directory at the name counts.
                    isFolder = _ftp.DirectoryExists(path).GetAwaiter().GetResult();
                }
                else return;
            }
            if (!isFolder) return;
            // The batch's user agreed to replace this folder.
            if (RemoteFolderReplacementConsentedFor.Value == path) return;
            throw new IOException(LocalizationService.T(
                "\"{0}\" on the server is a folder. A file is not put in its place; nothing was changed.", path));
        }

        /// <summary>
        /// Runs a question to the server so that <c>stop</c> can abandon the
        /// wait and a stalled channel is reported as a lost connection.
        /// </summary>
        private void AskStoppably(SftpClient sftp, Action question, CancellationToken stop)
        {
            SftpStalledTransfer.Wait(sftp, Task.Run(question), stop, RestartLiveness,
                ex => RaiseConnectionLost(RemoteError(ex)));
        }

        private void RemoteUploadCore(Stream stream, string path, Action<ulong>? progress = null, CancellationToken cancellationToken = default)
        {
            // Both checks run before the lock is taken, because the link check may wait on a
            // dialog on the UI thread.
            EnsureSymlinkWriteApproved(path, cancellationToken);
            EnsureNotReplacingRemoteFolder(path, cancellationToken);

            lock (_remoteClientSync)
            {
                // Watches the whole attempt, so a host that stops answering
                // is reported as a lost connection.
                using var silentLink = WatchForSilentLink();

                // The bytes go to a temporary file beside the target, which replaces the target
                // only after a complete upload; a failed upload leaves the target untouched.
                string stagingPath = RemoteTemporarySibling(path, "upload");
                bool stagingCreated = false;
                bool channelLost = false;
                short? stagingPermissionMode = null;
                try
                {
                    using TransferProgressStream? transferStream = progress is null
                        ? null
                        : new TransferProgressStream(stream, progress, cancellationToken, true);
                    Stream source = transferStream ?? stream;

                    SftpClient? sftp = _sftp;
                    if (sftp is { IsConnected: true })
                    {
                        // Set before the write starts, so a write that fails halfway still has its
                        // partial temporary file deleted in the finally block.
                        stagingCreated = true;
                        short? writtenMode = null;
                        SftpStalledTransfer.Wait(sftp,
                            Task.Run(() => writtenMode = WriteRemoteStagingCore(sftp, source, stagingPath, cancellationToken)),
                            cancellationToken, RestartLiveness,
                            ex =>
                            {
                                // Marks the channel as unusable, so the finally block does not
                                // send a delete that could itself hang.
                                channelLost = true;
                                RaiseConnectionLost(RemoteError(ex));
                            });
                        stagingPermissionMode = writtenMode;
                    }
                    else if (_ftp is { IsConnected: true } ftp)
                    {
                        stagingCreated = true;
                        // The temporary name is overwritten if something is already there, and a
                        // status other than Success counts as failure even when nothing was
                        // thrown.
                        FtpStatus status = ftp.UploadStream(source, stagingPath,
                            FtpRemoteExists.Overwrite, false, null, cancellationToken).GetAwaiter().GetResult();
                        if (status != FtpStatus.Success)
                            throw new IOException(LocalizationService.T(
                                "The server did not accept the upload ({0}).", status));
                    }
                    else
                    {
                        throw new InvalidOperationException(LocalizationService.T("Not connected."));
                    }

                    // A folder may have appeared under the name while the bytes were in flight.
                    EnsureNotReplacingRemoteFolder(path, cancellationToken);
                    CommitRemoteStagingCore(stagingPath, path, stagingPermissionMode);
                    // Once committed the temporary name no longer exists, so nothing is deleted
                    // afterwards.
                    stagingCreated = false;
                }
                finally
                {
                    if (channelLost)
                    {
                        // A stalled channel cannot take a delete; the temporary file stays.
                        AppLog.Write("sftp", "Temporary remote file left on the server, the channel stalled: " + stagingPath);
                    }
                    else if (stagingCreated)
                    {
                        TryDeleteRemotePathCore(stagingPath);
                    }
                }
            }
        }

        private short? WriteRemoteStagingCore(SftpClient sftp, Stream source, string stagingPath, CancellationToken cancellationToken)
        {
            using SftpFileStream file = sftp.Open(stagingPath, FileMode.CreateNew, FileAccess.Write);

            // Permissions are restricted on the handle, before any content is
            // written; the previous mode is handed back for the commit.
            short? previousMode = TryRestrictRemoteStagingHandle(sftp, file, stagingPath);

            if (SftpSessionProperty?.GetValue(sftp) is { } session
                && RequestWriteAsyncMethod is not null
                && CalculateOptimalWriteLengthMethod is not null)
            {
                WritePipelined(session, file.Handle, sftp.BufferSize, source, cancellationToken)
                    .GetAwaiter().GetResult();
                return previousMode;
            }

            // This SSH.NET build does not expose the pipelined writer: fall
            // back to a plain copy with a buffer clamped to a sane range.
            int fallbackBuffer = (int)Math.Clamp(sftp.BufferSize, 4096u, 1048576u);
            source.CopyToAsync(file, fallbackBuffer, cancellationToken)
                .GetAwaiter().GetResult();
            file.Flush();
            return previousMode;
        }

        /// <summary>
        /// Writes the source to the handle with several write requests in
        /// flight. The number in flight adapts to how fast the server answers:
        /// slow answers halve it, fast ones widen it by one, up to 64.
        /// </summary>
        private static async Task WritePipelined(object session, byte[] handle, uint bufferSize, Stream source, CancellationToken cancellationToken)
        {
            // The chunk length comes from the session itself, so each write request fits what the
            // server negotiated; the buffer is allocated once at that size and reused for every
            // chunk.
            int length = (int)(uint)InvokeSession(CalculateOptimalWriteLengthMethod!, session, bufferSize, handle)!;
            var pending = new Queue<Task<TimeSpan>>();
            int window = UploadWritesStart;
            byte[] buffer = new byte[length];
            try
            {
                ulong offset = 0;
                int n;
                do
                {
                    // ReadAtLeastAsync fills the whole chunk unless the stream ends, so a chunk
                    // shorter than length marks the end and stops the loop below.
                    n = await source.ReadAtLeastAsync(buffer, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
                    if (n == 0) break;
                    // Answers are drained whenever the window is full, and also while the oldest
                    // request has already finished, so the window adapts as soon as timings are
                    // known rather than only when it fills.
                    while (pending.Count > 0 && (pending.Count >= window || pending.Peek().IsCompleted))
                    {
                        TimeSpan answered = await pending.Dequeue().ConfigureAwait(false);
                        int answeredAt = window;
                        if (answered > UploadAnswerSlow)
                        {
                            // A slow answer halves the window but never below one, so at least one
                            // request is always in flight; for example a window of 8 drops to 4,
                            // then 2, then 1.
                            window = Math.Max(1, window / 2);
                        }
                        else if (answered < UploadAnswerFast && window < UploadWritesInFlight)
                        {
                            // A fast answer widens the window by one at a time, capped at 64
                            // requests in flight.
                            window++;
                        }
                        // The probe is told the window the answer was measured under and the
                        // window that follows it.
                        UploadAnswerProbe?.Invoke(session, answeredAt, window, answered);
                    }
                    long sent = Stopwatch.GetTimestamp();
                    // The same buffer is handed to every request, and a new read refills it only
                    // after the window check above has awaited an answer.
                    pending.Enqueue(Answered((Task)InvokeSession(RequestWriteAsyncMethod!, session, handle, offset, buffer, 0, n, cancellationToken)!, sent));
                    // The offset advances by the bytes actually read, so a short final chunk ends
                    // the file at its true length.
                    offset += (ulong)n;
                }
                while (n >= length);
                while (pending.Count > 0) await pending.Dequeue().ConfigureAwait(false);
            }
            catch
            {
                // Every request already sent must finish before unwinding, so
                // none is left racing the close of the handle.
                try { await Task.WhenAll(pending).ConfigureAwait(false); } catch { }
                // The first failure is rethrown unchanged once every outstanding request has
                // settled; failures of the others are dropped.
                throw;
            }
        }

        private static async Task<TimeSpan> Answered(Task write, long sent)
        {
            await write.ConfigureAwait(false);
            // The elapsed time is measured from when the request was sent, not from when its
            // answer was awaited.
            return Stopwatch.GetElapsedTime(sent);
        }

        private static object? InvokeSession(MethodInfo method, object session, params object?[] args)
        {
            try
            {
                return method.Invoke(session, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrows the inner exception with its own stack trace, so callers see the
                // SSH.NET error rather than the reflection wrapper; the throw after it only
                // satisfies the compiler.
                ExceptionDispatchInfo.Throw(ex.InnerException);
                throw;
            }
        }

        /// <summary>
        /// Sets the staging file's permissions to 0600 through its handle and
        /// returns the mode it had, or null when that cannot be done.
        /// </summary>
        private short? TryRestrictRemoteStagingHandle(SftpClient sftp, SftpFileStream file, string stagingPath)
        {
            try
            {
                object? session = SftpSessionProperty?.GetValue(sftp);
                if (session is null || RequestFStatMethod is null || RequestFSetStatMethod is null)
                {
                    AppLog.Write("sftp", "This build of SSH.NET exposes no handle-based FSETSTAT — " + stagingPath + " keeps the server's default permissions while it is written");
                    return null;
                }
                // A handle whose attributes cannot be read keeps the server's default mode, and
                // null is returned so the commit leaves the mode alone.
                if (RequestFStatMethod.Invoke(session, new object[] { file.Handle }) is not SftpFileAttributes attributes)
                    return null;
                short previousMode = SshNetPermissionMode(attributes);
                // SetPermissions takes the octal digits written as a decimal number, so 600 means
                // owner read and write only.
                attributes.SetPermissions(RestrictedStagingMode);
                RequestFSetStatMethod.Invoke(session, new object[] { file.Handle, attributes });
                return previousMode;
            }
            catch (Exception ex)
            {
                AppLog.Write("sftp", "Could not restrict the permissions of " + stagingPath + ": " + ex.Message);
                return null;
            }
        }

        private SftpSilentLinkWatch? WatchForSilentLink()
        {
            SftpClient? sftp = _sftp;
            if (sftp is not { IsConnected: true })
                return null;
            return SftpSilentLinkWatch.Start(sftp, () => RaiseConnectionLost(LocalizationService.T("The host did not answer.")));
        }
    }
}
