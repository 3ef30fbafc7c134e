/*
 * A WPF user control that pairs a remote file list with a local one, opens the remote connection
 * on demand and reports the outcome through events. The constructor loads settings, binds both
 * lists to their observable collections and starts listing the local folder. EnsureStarted then
 * runs ConnectAsync once, which takes the first configured backend in this order: a PAM gateway
 * ticket, an FTP config, or direct SSH with an optional jump tunnel. Configure, ConfigureFtp and
 * ConfigurePam must run before EnsureStarted, because ConnectAsync reads the fields they set.
 * Client, tunnel and liveness-probe errors all go through RaiseConnectionLost, and an optional PAM
 * policy enables or disables menu items and actions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Models;
using TerminalManager.Services;
using Renci.SshNet;

namespace TerminalManager.Controls
{
    public partial class SftpFilePanel : UserControl, IDisposable
    {
        /// <summary>
        /// Set by both the PAM and the direct SSH connect paths once Connect has succeeded.
        /// </summary>
        private SftpClient _sftp;
        private TerminalManager.Services.SshLivenessProbe _liveness;
        /// <summary>
        /// The command client opened beside the SFTP client on the direct SSH path; the PAM path
        /// sets it to null.
        /// </summary>
        private SshClient _ssh;
        private FluentFTP.AsyncFtpClient _ftp;
        private FtpConnectionConfig _ftpConfig;
        /// <summary>
        /// Set only on the direct SSH path, and only when SshJumpTunnel.Open returned a tunnel.
        /// </summary>
        private SshJumpTunnel? _jumpTunnel;
        /// <summary>
        /// Read by ConnectAsync and set back to null after a successful direct connect.
        /// </summary>
        private SshConnectOptions? _sshOptions;
        /// <summary>
        /// Both this and _remoteHome start from the server's working directory when a connection
        /// succeeds.
        /// </summary>
        private string _currentPath = ".";
        private string _remoteHome = ".";
        private string _localPath = "";
        /// <summary>
        /// Holds the saved path only when the constructor's resolved local path matches it,
        /// ignoring case; otherwise it is empty.
        /// </summary>
        private string _lastPersistedLocalPath = "";
        /// <summary>
        /// Set before the first await in EnsureStarted, so a second call returns even if the first
        /// attempt fails.
        /// </summary>
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Its token is passed to SshJumpTunnel.Open and checked inside the connect task; a failure
        /// after cancellation is swallowed without any status.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        private readonly object _remoteClientSync = new();
        /// <summary>
        /// Cleared under its own lock each time a new connection is stored.
        /// </summary>
        private readonly HashSet<string> _symlinkWriteApproved = new(StringComparer.Ordinal);
        private int _remoteListGeneration;
        private int _localListGeneration;

        private readonly ObservableCollection<RemoteEntry> _entries = new();
        private readonly ObservableCollection<LocalFileEntry> _localEntries = new();

        /// <summary>
        /// Seeded with uid 0 as "root", and _ownerIdsAttempted already contains 0, so that id is
        /// never looked up.
        /// </summary>
        private readonly Dictionary<int, string> _ownerNames = new() { [0] = "root" };
        private readonly HashSet<int> _ownerIdsAttempted = new() { 0 };

        private Point? _remoteDragStart;
        private Point? _localDragStart;
        private List<RemoteEntry>? _remoteDragSelection;
        private List<LocalFileEntry>? _localDragSelection;
        private List<RemoteEntry>? _clipboardRemoteEntries;
        private List<LocalFileEntry>? _clipboardLocalEntries;
        private bool _clipboardCut;
        private ListView? _rubberBandList;
        private Point _rubberBandStart;
        private RubberBandAdorner? _rubberBandAdorner;
        private HashSet<object>? _rubberBandBaseSelection = new();
        /// <summary>
        /// Private data-format names for drag and clipboard payloads; _panelId is a Guid in "N"
        /// form (32 hex digits, no hyphens), unique to each instance.
        /// </summary>
        private const string RemoteEntriesFormat = "FenneNex.SftpFilePanel.RemoteEntries";
        private const string LocalEntriesFormat = "FenneNex.SftpFilePanel.LocalEntries";
        private const string PanelIdFormat = "FenneNex.SftpFilePanel.PanelId";
        private readonly string _panelId = Guid.NewGuid().ToString("N");
        private readonly List<FileSystemWatcher> _editWatchers = new();
        /// <summary>
        /// With an initial and maximum count of 1, only one holder at a time gets past this gate.
        /// </summary>
        private readonly SemaphoreSlim _sftpTransferGate = new(1, 1);
        /// <summary>
        /// 5 MiB is 5,242,880 bytes and 50 MiB is 52,428,800 bytes; the long suffix keeps the
        /// product in 64-bit arithmetic.
        /// </summary>
        private const long EditorWarnBytes = 5L * 1024 * 1024;
        private const long EditorMaximumBytes = 50L * 1024 * 1024;
        private ActivePane _activePane = ActivePane.Remote;
        private enum ActivePane { Remote, Local }
        private readonly Stack<string> _remoteBack = new();
        private readonly Stack<string> _remoteForward = new();
        private readonly Stack<string> _localBack = new();
        private readonly Stack<string> _localForward = new();
        private bool _historyNavigation;
        private bool _showHidden;
        private bool _synchronizeBrowsing;
        private Func<CancellationToken, Task<TerminalManager.Services.PamGateway.PamTicketOpen>> _pamOpen;
        private TerminalManager.Services.PamGateway.PamFilePolicy _pam;
        public string PamRefusalCode { get; private set; }
        /// <summary>
        /// 0 or 1; RaiseConnectionLost sets it with Interlocked.Exchange, so only the first caller
        /// gets through while it stays 1.
        /// </summary>
        private int _connectionLostRaised;
        public bool SignInWasCancelled { get; private set; }
        public bool QuietConnectFailures { get; set; }
        public event Action? Connected;
        public event Action<string>? ConnectFailed;
        public event Action<string>? ConnectionLost;
        private Timer _ftpWatch;
        private Timer _sftpWatch;

        private readonly ObservableCollection<QueueTransferItem> _transfers = new();
        private readonly List<Job> _jobs = new();
        private readonly object _jobsLock = new();
        private bool _pumpRunning, _queuePaused;
        private readonly List<Job> _activeJobs = new();
        /// <summary>
        /// Static, so every panel in the process draws from one counter.
        /// </summary>
        private static long _nextJobId;
        private readonly Dictionary<int, DirectoryMove> _moveGroups = new();
        private int _nextMoveGroup;
        private string _sessionId;
        private string? _moveNotice;
        private (long jobId, Func<bool> cancel)? _foregroundRun;
        /// <summary>
        /// Remote walks are bounded to 64 levels deep and 65,536 entries.
        /// </summary>
        private const int MaxRemoteWalkDepth = 64;
        private const int MaxRemoteWalkEntries = 65_536;

        private (string host, int port, string expectedFingerprint)? _pendingFtpsTrust;
        private long _ftpLastKeepAlive = Environment.TickCount64;
        private const short RestrictedStagingMode = 600;
        private const int UploadWritesInFlight = 64;
        private const int UploadWritesStart = 2;
        private const int MaxRemoteNameBytes = 255;
        internal Action _afterFtpDeletePlanned = null;

        private ListViewItem _dropTargetRow;
        private System.Windows.Media.Brush _dropTargetOldBorder;
        private Thickness _dropTargetOldThickness;
        internal static Action<string> LocalFileCopiedForTest = null;
        private const int MaxLocalWalkDepth = 64;
        /// <summary>
        /// ThreadStatic gives each thread its own list, and the field is null on any thread that
        /// has not assigned it.
        /// </summary>
        [ThreadStatic] private static List<string>? t_skippedLinks;
        private const int MaxLocalExpandEntries = 100_000;

        public string EditorSessionKey { get; set; }

        /// <summary>
        /// Expression-bodied, so the theme brush is looked up again on every access.
        /// </summary>
        private static System.Windows.Media.Brush FolderBrush => ThemeResource.Brush("Brush.Favorite");

        private static System.Windows.Media.Brush FileBrush => ThemeResource.Brush("Brush.TextMuted");

        public SftpFilePanel()
        {
            InitializeComponent();
            // The registry gets a weak reference, so holding it does not keep the panel alive.
            LivePanels.Add(new System.WeakReference<SftpFilePanel>(this));
            ShowTransferOptionsMenuItem.IsChecked = SettingsService.Load().SftpShowTransferOptions;
            _showHidden = SettingsService.Load().SftpShowHiddenFiles;
            ShowHiddenMenuItem.IsChecked = _showHidden;
            Loaded += (_, _) => Localization.LocalizationService.Instance.ApplyTo(this);
            FilesList.ItemsSource = _entries;
            LocalFilesList.ItemsSource = _localEntries;
            FileListSort.Attach(FilesList);
            FileListSort.Attach(LocalFilesList);
            var last = SettingsService.Load().SftpLastLocalPath;
            // For example, a saved "C:\Work" that still exists resolves to its full path; a blank
            // or missing folder falls back to the user profile folder.
            _localPath = !string.IsNullOrWhiteSpace(last) && Directory.Exists(last)
                ? Path.GetFullPath(last)
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A saved "c:\work" that resolves to "C:\Work" is kept as "c:\work"; after a fallback
            // to the profile folder the value is "".
            _lastPersistedLocalPath = string.Equals(_localPath, last,
                StringComparison.OrdinalIgnoreCase) ? last : "";
            UpdateSelectionButtons();
            // The task is discarded, so the constructor does not wait for the local listing.
            _ = ListLocalAsync(_localPath);
            // Declared as null first so the lambda can refer to itself and unsubscribe;
            // FocusOnShow therefore runs only the first time the panel becomes visible.
            DependencyPropertyChangedEventHandler? firstShow = null;
            firstShow = (_, e) =>
            {
                if (e.NewValue is not true) return;
                IsVisibleChanged -= firstShow;
                FocusOnShow();
            };
            IsVisibleChanged += firstShow;
        }

        public void FocusOnShow()
        {
            // Queued at Input priority, so IsVisible is checked again because the panel may be
            // hidden before the callback runs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                if (!IsVisible) return;
                FilesList.Focus();
                SetActivePane(ActivePane.Remote);
            });
        }

        public void Configure(SshConnectOptions options)
        {
            _sshOptions = options;
        }

        /// <summary>
        /// Stores a clone of the options; identityHost defaults to host when the caller passes
        /// none.
        /// </summary>
        public void ConfigureFtp(string host, int port, string user, string password, FtpOptions options, int? socksPort = null, string identityHost = null)
        {
            _ftpConfig = new FtpConnectionConfig(host, port, user, password,
                options.Clone(), identityHost ?? host, socksPort);
        }

        /// <summary>
        /// A non-null opener makes ConnectAsync take the PAM path ahead of FTP and direct SSH, and
        /// the policy is applied to the UI at once.
        /// </summary>
        public void ConfigurePam(Func<CancellationToken, Task<TerminalManager.Services.PamGateway.PamTicketOpen>> openTicket,
            TerminalManager.Services.PamGateway.PamFilePolicy policy)
        {
            _pamOpen = openTicket;
            _pam = policy;
            ApplyPamPolicyToUi();
        }

        /// <summary>
        /// Returns false when there is no policy or the action is allowed; otherwise it shows the
        /// localized refusal note as an error and returns true, so the caller stops.
        /// </summary>
        private bool PamRefuses(TerminalManager.Services.PamGateway.PamFileAction action)
        {
            var p = _pam;
            if (p is null || p.Allows(action)) return false;
            SetStatusError(Localization.LocalizationService.T(p.RefusalNote(action)));
            return true;
        }

        private bool PamAllows(TerminalManager.Services.PamGateway.PamFileAction action)
        {
            var p = _pam;
            return p is null || p.Allows(action);
        }

        /// <summary>
        /// Passes whether a PAM opener is configured, so the error text can differ for gateway
        /// sessions.
        /// </summary>
        private string RemoteError(Exception ex) =>
            TerminalManager.Services.PamGateway.PamErrorText.ForFileSession(ex, _pamOpen != null);

        /// <summary>
        /// Does nothing without a policy. Copy and Move stay enabled when either direction is
        /// allowed; for example, Download alone is enough to enable Copy.
        /// </summary>
        private void ApplyPamPolicyToUi()
        {
            var p = _pam;
            if (p is null) return;
            DuplicateRemoteMenu.Visibility = Visibility.Collapsed;
            CopyButton.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.Upload)
                || p.Allows(TerminalManager.Services.PamGateway.PamFileAction.Download);
            MoveButton.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.MoveLocalToRemote)
                || p.Allows(TerminalManager.Services.PamGateway.PamFileAction.MoveRemoteToLocal);
            NewFolderButton.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.NewFolder);
            DeleteButton.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.Delete);
            RemoteDownloadMenu.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.Download);
            RemoteEditMenu.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.EditAndReupload);
            LocalUploadMenu.IsEnabled = p.Allows(TerminalManager.Services.PamGateway.PamFileAction.Upload);
            UpdateSelectionButtons();
        }

        /// <summary>
        /// Reacts only when FilesMenu itself is the source, because submenu-opened events from
        /// nested items bubble up to it as well.
        /// </summary>
        private void FilesMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (_pam is null || e.OriginalSource != FilesMenu) return;
            // Most items are limited only for the remote pane, so local actions stay enabled; Open
            // also stays enabled when the remote selection is a directory.
            var remote = _activePane == ActivePane.Remote;
            var hasDir = FilesList.SelectedItem is RemoteEntry r && r.IsDirectory;
            FilesOpenMenu.IsEnabled = !remote || hasDir
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.Open);
            FilesEditMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.EditAndReupload);
            FilesTransferMenu.IsEnabled = PamAllows(remote
                ? TerminalManager.Services.PamGateway.PamFileAction.Download
                : TerminalManager.Services.PamGateway.PamFileAction.Upload);
            FilesMoveTransferMenu.IsEnabled = PamAllows(remote
                ? TerminalManager.Services.PamGateway.PamFileAction.MoveRemoteToLocal
                : TerminalManager.Services.PamGateway.PamFileAction.MoveLocalToRemote);
            FilesMoveToMenu.IsEnabled = PamAllows(TerminalManager.Services.PamGateway.PamFileAction.Rename);
            FilesRenameMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.Rename);
            FilesDeleteMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.Delete);
            FilesCopyMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.Download);
            FilesCutMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.Rename)
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.MoveRemoteToLocal);
            // Enabled when PasteAction returns null; otherwise the returned action must be
            // allowed.
            FilesPasteMenu.IsEnabled = PasteAction(remote) is not { } pa || PamAllows(pa);
            FilesNewFileMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.NewFile);
            FilesNewFolderMenu.IsEnabled = !remote
                || PamAllows(TerminalManager.Services.PamGateway.PamFileAction.NewFolder);
        }

        /// <summary>
        /// Gets a ticket from the gateway, takes the ticket's policy and connect options, opens the
        /// SFTP client and lists the home folder; every failure ends in ReportConnectFailure except
        /// cancellation.
        /// </summary>
        private async Task ConnectPamAsync()
        {
            // Cleared on every attempt, so it only ever holds the code from the latest gateway
            // refusal.
            PamRefusalCode = null;
            TerminalManager.Services.PamGateway.PamTicketOpen ticket;
            // A cancelled ticket sets a status and raises ConnectFailed but shows no error dialog.
            try { ticket = await _pamOpen(CancellationToken.None); }
            catch (OperationCanceledException) { SetStatus(Localization.LocalizationService.T("Cancelled.")); ConnectFailed?.Invoke(Localization.LocalizationService.T("Cancelled.")); return; }
            catch (TerminalManager.Services.PamGateway.PamApiException pa)
            {
                PamRefusalCode = pa.Code;
                ReportConnectFailure(pa.Message, "PAM", pa); return;
            }
            catch (TerminalManager.Services.PamGateway.PamCertificateException pc)
            {
                ReportConnectFailure(pc.Describe(), "PAM", pc); return;
            }
            // The panel may be disposed while the ticket call is awaited; in that case nothing is
            // stored.
            if (_disposed) return;
            // The policy carried by the ticket replaces the one passed to ConfigurePam.
            _pam = ticket.Policy;
            ApplyPamPolicyToUi();
            if (!ticket.Policy.FilesAvailable)
            {
                var refusal = Localization.LocalizationService.T("The gateway's rules do not allow file transfer to this server.");
                ReportConnectFailure(refusal, "PAM", new InvalidOperationException(refusal));
                return;
            }
            var opt = ticket.Options;
            SftpClient sftpRaw;
            try
            {
                // Connect is blocking, so it runs on the thread pool; a failed client is disposed
                // before the exception is rethrown.
                sftpRaw = await Task.Run(() =>
                {
                    var c = new SftpClient(SshConnectionFactory.BuildConnectionInfo(opt))
                    {
                        OperationTimeout = TimeSpan.FromSeconds(30),
                        BufferSize = 262_144,
                    };
                    if (opt.KeepAliveSeconds > 0) c.KeepAliveInterval = TimeSpan.FromSeconds(opt.KeepAliveSeconds);
                    try { SshConnectionFactory.Connect(c, opt); }
                    catch { try { c.Dispose(); } catch { } throw; }
                    return c;
                });
                var sftp = sftpRaw;
                // If disposed during the connect, the new client is disconnected and disposed on
                // the pool instead of being stored.
                if (_disposed) { await Task.Run(() => { try { sftp.Disconnect(); } catch { } try { sftp.Dispose(); } catch { } }); return; }
                _sftp = sftp;
                _ssh = null;
                // Both client errors and an unanswered liveness probe raise ConnectionLost.
                sftp.ErrorOccurred += (_, e) => RaiseConnectionLost(RemoteError(e.Exception));
                _liveness = TerminalManager.Services.SshLivenessProbe.StartOnSftp(
                    sftp, sftp.KeepAliveInterval,
                    () => RaiseConnectionLost(Localization.LocalizationService.T("The host did not answer.")));
                StartSftpWatch();
                // A new session id is made on every connect.
                _sessionId = Guid.NewGuid().ToString("N");
                lock (_symlinkWriteApproved) { _symlinkWriteApproved.Clear(); }
                _currentPath = sftp.WorkingDirectory;
                _remoteHome = _currentPath;
                // The gateway notice replaces the status only if the listing returned true, the
                // notice is non-empty and the panel is still alive.
                if (await ListAsync(_currentPath) && ticket.Notice.Length > 0 && !_disposed)
                    SetStatus(ticket.Notice);
            }
            catch (Exception ex)
            {
                // A pin-mismatch message is shown as it is; any other error gets the "SFTP failed"
                // prefix.
                var msg = ex is HostKeyPinMismatchException
                    ? ex.Message : Localization.LocalizationService.T("SFTP failed: {0}", RemoteError(ex));
                ReportConnectFailure(msg, "SFTP", ex);
            }
        }

        /// <summary>
        /// May be called from background threads; the flag check happens before marshalling to the
        /// dispatcher, so only one callback is ever queued while the flag stays 1.
        /// </summary>
        private void RaiseConnectionLost(string reason)
        {
            if (_disposed || Interlocked.Exchange(ref _connectionLostRaised, 1) != 0) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again because disposal can happen between queueing and running.
                if (_disposed) return;
                SetStatusError(Localization.LocalizationService.T("Connection lost: {0}", reason));
                // Editors are parked before ConnectionLost is raised, so handlers already see
                // detached editors.
                ParkEditors();
                ConnectionLost?.Invoke(reason);
            }));
        }

        /// <summary>
        /// Tells each editor window released from this panel that its session is gone.
        /// </summary>
        private void ParkEditors()
        {
            foreach (var seat in TerminalManager.Services.EditorHandOver.Shared.OwnerLost(this))
                (seat.Window as TerminalManager.Views.SftpTextEditorWindow)
                    ?.SessionChanged(false);
        }

        /// <summary>
        /// Adopts the editors stored under EditorSessionKey and gives each one load and save
        /// delegates for this panel. Local seats have the "local:" prefix removed, so
        /// "local:C:\a.txt" becomes "C:\a.txt"; only session-bound windows are told the session
        /// came back.
        /// </summary>
        private void TakeOverEditors()
        {
            foreach (var seat in TerminalManager.Services.EditorHandOver
                .Shared.Adopt(EditorSessionKey, this, seat =>
                {
                    if (!seat.NeedsSession)
                    {
                        var local = seat.Path["local:".Length..];
                        return (() => LoadLocalEditorFileAsync(local),
                            (bytes, modified, size, force)
                                => SaveLocalEditorFileAsync(local, bytes, modified, size, force));
                    }
                    var path = seat.Path;
                    return (() => LoadEditorFileAsync(path),
                        (bytes, modified, size, force) => SaveEditorFileAsync(path, bytes, modified, size, force));
                }))
            {
                if (!seat.NeedsSession)
                    continue;
                (seat.Window as TerminalManager.Views.SftpTextEditorWindow)
                    ?.SessionChanged(true);
            }
        }

        /// <summary>
        /// Order: error status, then the ConnectFailed event with RemoteError's text, then a dialog
        /// unless QuietConnectFailures is set.
        /// </summary>
        private void ReportConnectFailure(string status, string source, Exception ex)
        {
            SetStatusError(status);
            ConnectFailed?.Invoke(RemoteError(ex));
            if (!QuietConnectFailures)
                ShowStandaloneError("Connect", source, "", ex, true);
        }

        /// <summary>
        /// async void, so failures are caught here; Connected is raised only if IsRemoteConnected
        /// is still true after the await.
        /// </summary>
        public async void EnsureStarted()
        {
            if (_started || _disposed) return;
            _started = true;
            try
            {
                await ConnectAsync();
                // Connected is raised before editors are adopted, and each step checks again that
                // the panel is alive and connected.
                if (!_disposed && IsRemoteConnected) Connected?.Invoke();
                if (!_disposed && IsRemoteConnected) TakeOverEditors();
            }
            catch (Exception ex)
            {
                ReportConnectFailure(Localization.LocalizationService.T("Remote file connection failed: {0}", RemoteError(ex)), "", ex);
            }
        }

        private async Task ConnectAsync()
        {
            // Reset on every attempt, so it only describes the latest sign-in.
            SignInWasCancelled = false;
            SetStatus(Localization.LocalizationService.T("Connecting..."));
            if (_pamOpen != null)
            {
                await ConnectPamAsync();
                return;
            }
            if (_ftpConfig != null)
            {
                await ConnectFtpBackendAsync(_ftpConfig);
                return;
            }
            var lifetime = _lifetimeCancellation.Token;
            try
            {
                var opt = _sshOptions;
                // The whole connect runs on the thread pool and returns the tunnel, the two
                // clients and the home path as one tuple.
                var (jump, sftp, ssh, home) = await Task.Run(() =>
                {
                    lifetime.ThrowIfCancellationRequested();
                    // Through a jump host the clients connect to the tunnel's local end, and the
                    // host key they read is checked against the real host.
                    var tunnel = SshJumpTunnel.Open(opt, lifetime);
                    // Example: for host "db" on port 22 with a tunnel on local port 50000, the
                    // clients dial the tunnel's LocalHost on port 50000, check the key as "db" on
                    // 22, and have JumpHost null so they do not jump again.
                    var target = tunnel is null ? opt : opt with
                    {
                        Host = tunnel.LocalHost,
                        Port = (int)tunnel.LocalPort,
                        HostKeyHost = opt.Host,
                        HostKeyPort = opt.Port,
                        JumpHost = null,
                    };
                    var c = new SftpClient(SshConnectionFactory.BuildConnectionInfo(target))
                    {
                        OperationTimeout = TimeSpan.FromSeconds(30),
                        BufferSize = 262_144,
                    };
                    // The keep-alive comes from the original options, which the with-copy does not
                    // change.
                    if (opt.KeepAliveSeconds > 0) c.KeepAliveInterval = TimeSpan.FromSeconds(opt.KeepAliveSeconds);
                    // The command client beside it runs the server-side copy and delete.
                    var command = new SshClient(SshConnectionFactory.BuildConnectionInfo(target));
                    try
                    {
                        // SFTP connects first, then the command client; if either fails, both
                        // clients and the tunnel are disposed and the exception is rethrown.
                        SshConnectionFactory.Connect(c, target);
                        SshConnectionFactory.Connect(command, target);
                    }
                    catch
                    {
                        try { c.Dispose(); } catch { }
                        try { command.Dispose(); } catch { }
                        try { tunnel?.Dispose(); } catch { }
                        throw;
                    }
                    return (tunnel, c, (SshClient?)command, c.WorkingDirectory);
                });
                // If disposed while connecting, everything just opened is closed on the pool and
                // nothing is stored.
                if (_disposed)
                {
                    await Task.Run(() =>
                    {
                        try { sftp.Disconnect(); } catch { }
                        try { sftp.Dispose(); } catch { }
                        try { ssh?.Dispose(); } catch { }
                        try { jump?.Dispose(); } catch { }
                    });
                    return;
                }
                _jumpTunnel = jump;
                _sftp = sftp;
                _ssh = ssh;
                sftp.ErrorOccurred += (_, e) => RaiseConnectionLost(RemoteError(e.Exception));
                // A failed tunnel also raises ConnectionLost, alongside client errors and the
                // liveness probe.
                if (jump != null)
                    jump.Failed += failure => RaiseConnectionLost(RemoteError(failure));
                _liveness = TerminalManager.Services.SshLivenessProbe.StartOnSftp(
                    sftp, sftp.KeepAliveInterval,
                    () => RaiseConnectionLost(Localization.LocalizationService.T("The host did not answer.")));
                StartSftpWatch();
                _sessionId = Guid.NewGuid().ToString("N");
                lock (_symlinkWriteApproved) { _symlinkWriteApproved.Clear(); }
                _currentPath = home;
                _remoteHome = home;
                // Cleared after success, so ConnectAsync cannot use these options again until
                // Configure is called.
                _sshOptions = null;
                await ListAsync(_currentPath);
            }
            catch (Exception) when (lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (SshConnectionFactory.AuthCancelIn(ex) != null)
            {
                SignInWasCancelled = true;
                SetStatus(Localization.LocalizationService.T("Sign-in cancelled."));
                ConnectFailed?.Invoke(Localization.LocalizationService.T("Sign-in cancelled."));
            }
            catch (Exception ex)
            {
                // This status uses the exception's own message rather than RemoteError, though the
                // event and dialog still go through ReportConnectFailure.
                ReportConnectFailure(Localization.LocalizationService.T("SFTP failed: {0}", ex.Message), "SFTP", ex);
            }
        }
    }
}
