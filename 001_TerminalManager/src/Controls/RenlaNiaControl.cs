/*
 * Shows a remote desktop from a native engine inside a WPF control and forwards local mouse,
 * wheel, keyboard, clipboard text and clipboard files to it. ConnectAsync measures the control,
 * builds the engine options, opens a RenlaNiaSession on a worker thread and starts a 30 ms
 * dispatcher timer. On each tick Pump reads the session state, completes or faults the connect
 * task, decodes frames into WriteableBitmaps and mirrors pointer and clipboard changes. Size
 * changes are debounced and sent either as a single-monitor resize or as a fixed multi-monitor
 * layout, with one extra window per secondary monitor. Dispose stops the timers, gives up
 * clipboard ownership and disposes the native session on a background task that app exit can wait
 * for. The Ai* members drive the same session from code, marshalling to the dispatcher where they
 * touch WPF state.
 */
using ZaltaRix.Rdp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TerminalManager.Services;
using TerminalManager.Models;
using TerminalManager.Controls.ClipboardFiles;

namespace TerminalManager.Controls;

/// <summary>
/// Everything except WaitForAiClipboardAsync, TryCompleteAiClipboard and the static teardown
/// helpers expects the dispatcher thread. The Ai* entry points that touch WPF state re-invoke
/// themselves on the dispatcher when called from elsewhere.
/// </summary>
public sealed class RenlaNiaControl : UserControl, IRemoteDisplaySession, IDisposable, IAiRemoteDesktopSession
{
    /// <summary>
    /// Process-wide and set only once, because a DllImport resolver can be registered only once per
    /// assembly and a second registration throws.
    /// </summary>
    private static bool _nativeReady;
    /// <summary>
    /// Resolved against the application's base directory, so the engine library must ship next to
    /// the executable.
    /// </summary>
    private static readonly string DllPath =
        Path.Combine(AppContext.BaseDirectory, "librenlania.dll");
    /// <summary>
    /// Stretched to fill the control in single-monitor mode. In multi-monitor mode it is
    /// unstretched and offset on a Canvas, so only the primary monitor's slice shows.
    /// </summary>
    private readonly Image _image;
    /// <summary>
    /// A Border so that SetupMultiMonitor can swap its child from the bare image to a clipping
    /// Canvas without rebuilding the tree.
    /// </summary>
    private readonly Border _pictureSlot;
    /// <summary>
    /// Overlay shown over the picture until the gate reports a picture, and again while a
    /// redirection leg is waiting to paint.
    /// </summary>
    private readonly StageCard _stageCard = new();
    /// <summary>
    /// Decides from frame timing and pixel comparison when a real picture is on screen. Input
    /// handlers stay silent until PictureShown is true.
    /// </summary>
    private readonly RdpPictureGate _picture = new();
    /// <summary>
    /// About 33 polls a second; each tick calls Pump, which is the only place frames, pointer
    /// shapes and clipboard changes are pulled from the engine.
    /// </summary>
    private DispatcherTimer _pump = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Restarted on every SizeChanged, so a window drag ends in one resize request 250 ms after the
    /// last change.
    /// </summary>
    private DispatcherTimer _resizeDebounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Replaced in ConnectAsync with the monitor mode of the options. It remembers what size was
    /// last asked for, so duplicate requests are skipped.
    /// </summary>
    private RdpSizeSync _sizeSync = new(false);
    /// <summary>
    /// Replaced for each connect attempt. It turns frame sizes into Same, Leg or Resized ticks that
    /// drive SettleFrameSize.
    /// </summary>
    private RdpLegWatch _legs = new();
    private bool _hiDpi = true;
    /// <summary>
    /// Copy of the displayed frame taken when a redirection begins. New frames are compared against
    /// it, so the old picture is not mistaken for the next leg's first paint.
    /// </summary>
    private byte[]? _snapshot;
    private int _snapshotW, _snapshotH, _snapshotStride;
    /// <summary>
    /// NoteNativeHold raises this to the longest input call since the last Pump; Pump takes the
    /// larger of it and its own native time, then resets it to zero.
    /// </summary>
    private long _inputHoldMs;   // a stall in this process, taken off the engine's silence counter
    /// <summary>
    /// Null before connect, between retry attempts and after Dispose. Callbacks copy it to a local
    /// first so a concurrent teardown cannot null it mid-use.
    /// </summary>
    private RenlaNiaSession? _session;
    /// <summary>
    /// _bmp is the bitmap on screen. _pending is allocated at a new frame size and filled by Poll
    /// until a finished frame arrives, then it replaces _bmp.
    /// </summary>
    private WriteableBitmap? _bmp, _pending;
    /// <summary>
    /// The last text exchanged in either direction. Comparing against it stops a copy from echoing
    /// back across the session.
    /// </summary>
    private string _lastClipboardSync = "";
    private bool _clipboardEnabled = true;
    /// <summary>
    /// The last "nothing to send" reason logged, so a settled state is logged once and not once per
    /// event.
    /// </summary>
    private string? _sizeSkipLogged;
    /// <summary>
    /// Completed or faulted only by Pump and OnSessionEnded, and cancelled by Dispose. ConnectAsync
    /// awaits it once per attempt.
    /// </summary>
    private TaskCompletionSource? _connectTcs;
    private bool _disposed;
    /// <summary>
    /// Reset per connect attempt. It makes OnSessionEnded report an ending at most once, even
    /// though Pump keeps seeing the Disconnected state.
    /// </summary>
    private bool _disconnectRaised;
    /// <summary>
    /// Guards _aiClipboardMarker and _aiClipboardWaiter, which are written by the awaiting caller
    /// and read in Pump.
    /// </summary>
    private readonly object _aiClipboardGate = new();
    private readonly ClipboardOwnerThread _clipboardOwner = new();
    private readonly DispatcherTimer _clipboardWatch = new() { Interval = TimeSpan.FromSeconds(2) };
    private string? _aiClipboardMarker;
    private TaskCompletionSource<string?>? _aiClipboardWaiter;
    /// <summary>
    /// When false, text that ClipboardHelper flags as a secret is not sent to the remote clipboard
    /// on focus. A certificate decision during connect may change it.
    /// </summary>
    private bool _secretsToRemoteAllowed;
    /// <summary>
    /// The remote file list currently published on the local clipboard. Each new list kills the
    /// previous one before replacing it.
    /// </summary>
    private RdpFileDataObject? _fileObject;
    /// <summary>
    /// Serves remote reads of announced local files. It is created on the first announcement and
    /// stopped in ReleaseClipboardOwnership.
    /// </summary>
    private OutgoingFileWorker? _outgoing;
    /// <summary>
    /// With _announcedClipboardSeq, records that local files were announced and at which clipboard
    /// generation, so ClipboardWatchTick can withdraw them once the clipboard moves on.
    /// </summary>
    private bool _localFilesAnnounced;
    private uint _announcedClipboardSeq;

    // multi-monitor windows
    private readonly List<Window> _monitorWindows = new();
    /// <summary>
    /// Parallel to _monitorWindows: entry k is the index into _sentLayout of the monitor that
    /// window k shows.
    /// </summary>
    private readonly List<int> _monWinIdx = new();   // index of monitor per window
    
    // multimon view configuration
    private bool _multimon;
    /// <summary>
    /// Offset and size of the primary monitor inside the frame bitmap. ToRemote adds the offset to
    /// pointer positions in multi-monitor mode.
    /// </summary>
    private int _viewOffsetX, _viewOffsetY, _viewW, _viewH;
    /// <summary>
    /// Set when a new layout has been accepted. The slices are recropped only once a finished frame
    /// at the new size has been swapped in.
    /// </summary>
    private bool _mmRecropPending;

    /// <summary>
    /// Multi-monitor counterpart of _resizeDebounce. It debounces DoMultimonRelayout after control
    /// or window size and DPI changes.
    /// </summary>
    private readonly DispatcherTimer _mmResize = new()
        { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Static hook called with "frame bitmap" or "snapshot" just before those large allocations, so
    /// a memory failure can be provoked at exactly those points.
    /// </summary>
    internal static Action<string>? FrameAllocationProbe;
    /// <summary>
    /// Monitor rectangles as last reported by the engine or accepted by it. X and Y are used as
    /// pixel offsets into the frame bitmap.
    /// </summary>
    private ZaltaRix.Rdp.RenlaNiaMonitor[] _sentLayout = Array.Empty<ZaltaRix.Rdp.RenlaNiaMonitor>();

    /// <summary>
    /// Cleared only by EndFrameTooLarge, where reconnecting with the same settings would fail the
    /// same way.
    /// </summary>
    public bool LastDisconnectRetryable { get; private set; } = true;
    
    /// <summary>
    /// Only a custom shape is kept here, since the hidden and standard cursors are shared system
    /// objects and must not be disposed.
    /// </summary>
    private Cursor? _remoteCursor;   // what the remote pointer currently is; what the joined window copies
    private int _ptrKind;            // 0 standard, 1 hidden, 2 shape
    private double _ptrFactor = 1;   // the picture scale the cursor was last scaled by
    private byte[]? _ptrBgra;
    private int _ptrW, _ptrH, _ptrHotX, _ptrHotY;
    /// <summary>
    /// Counts consecutive layouts the engine refused. It stops re-scheduling after 15, roughly six
    /// seconds at the 400 ms debounce.
    /// </summary>
    private int _mmRelayoutRetries;

    private const int WM_MOUSEHWHEEL = 0x020E;
    /// <summary>
    /// The low bit of the result is the toggle state, which OnGotFocus reads for Scroll, Num and
    /// Caps Lock.
    /// </summary>
    [DllImport("user32")] private static extern short GetKeyState(int vKey);
    /// <summary>
    /// Called with map type 4, which returns the scan code with an extended prefix in the high byte
    /// where the key has one.
    /// </summary>
    [DllImport("user32")] private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);
    /// <summary>
    /// A counter Windows increments whenever clipboard content changes. It dates a file
    /// announcement so its withdrawal can be detected.
    /// </summary>
    [DllImport("user32", CallingConvention = CallingConvention.Winapi)]
    private static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// Returns zero (S_OK) when the given data object is the one currently on the clipboard.
    /// </summary>
    [DllImport("ole32.dll")] private static extern int OleIsCurrentClipboard(
        System.Runtime.InteropServices.ComTypes.IDataObject dataObject);
    /// <summary>
    /// Shared by all controls, so a file list that any session published is recognised on the
    /// clipboard and never announced back to a remote side. Weak references let killed objects be
    /// collected.
    /// </summary>
    private static readonly List<System.WeakReference<RdpFileDataObject>> PublishedFileObjects = new();
    /// <summary>
    /// One accumulator per wheel axis. Add turns raw deltas into whole notches, which SendWheel
    /// replays as ±120 steps.
    /// </summary>
    private readonly RdpWheel _wheel = new();
    private readonly RdpWheel _hwheel = new();
    private System.Windows.Interop.HwndSource? _hwheelSource;

    /// <summary>
    /// Keys sent with the extended flag even when the scan-code mapping reports no extended prefix
    /// for them.
    /// </summary>
    private static readonly HashSet<Key> ExtendedKeys = new()
    {
        Key.Right, Key.Left, Key.Down, Key.Up,
        Key.Insert, Key.Delete, Key.Home, Key.End, Key.PageUp, Key.PageDown,
        Key.RightCtrl, Key.RightAlt,
        Key.Divide, Key.PrintScreen, Key.Apps, Key.NumLock,
        Key.LWin, Key.RWin,
    };

    /// <summary>
    /// Checks only that the library file exists; loading happens later in EnsureNativeLoaded.
    /// </summary>
    public static bool IsAvailable => File.Exists(DllPath);

    public static string DllPathForDiagnostics => DllPath;

    /// <summary>
    /// Routes the engine assembly's imports of "renlania" to the absolute DllPath. Any other name
    /// returns IntPtr.Zero, which leaves default probing in charge.
    /// </summary>
    private static void EnsureNativeLoaded()
    {
        if (_nativeReady) return;
        // Set before the registration, so even a failed registration is not retried; a second
        // SetDllImportResolver call would throw.
        _nativeReady = true;
        NativeLibrary.SetDllImportResolver(typeof(RenlaNiaSession).Assembly,
            (name, _, _) => name == "renlania"
                ? NativeLibrary.Load(DllPath)
                : IntPtr.Zero);
        // Logs the engine's version string once per process.
        AppLog.Write("rdp", "RenlaNia native loaded: " + RenlaNiaSession.Version);
    }
    /// <summary>
    /// When set, an activation timeout is not retried, because each attempt consumes the one-time
    /// password.
    /// </summary>
    public bool SecretIsSingleUse { get; set; }
    public event EventHandler? Disconnected;
    public event EventHandler? Established;   
    public bool LastDisconnectWasClean { get; private set; }
    public string? LastDisconnectReason { get; private set; }

    /// <summary>
    /// Called when a frame bitmap cannot be allocated. For example, 7680x4320 needs 7680*4320*4 =
    /// 132,710,400 bytes, which is what the log line prints.
    /// </summary>
    private void EndFrameTooLarge(int w, int h)
    {
        // Drops any half-made pending bitmap so it is neither swapped in nor kept alive.
        _pending = null;  
        AppLog.Write("rdp", $"RenlaNia frame {w}x{h} ({(long)w * h * 4} bytes) does not fit in " +
            $"this {(Environment.Is64BitProcess ? "64" : "32")}-bit process - session ended");
        // Marks the ending as not worth an automatic reconnect, since the server would send the
        // same size again.
        LastDisconnectRetryable = false;  
        LastDisconnectReason = TerminalManager.Localization.LocalizationService.T(
            "The remote desktop is too large for the memory this app can use " +
            "({0} × {1} pixels). The session was ended; choose a smaller resolution " +
            "or fewer monitors on the server.", w, h);
        // Must come before Dispose: OnSessionEnded returns early once _disposed is set, so the
        // reverse order would lose the connect fault or Disconnected event.
        OnSessionEnded(LastDisconnectReason);
        Dispose();
    }

    /// <summary>Whether text can be exchanged with the remote clipboard
    /// right now: clipboard redirection is on and a session exists.</summary>
    public bool AiClipboardAvailable => _clipboardEnabled && _session != null;

    /// <summary>
    /// Builds a Grid with the picture slot underneath and the stage card on top, then wires timers
    /// and events. Nothing touches the engine until ConnectAsync.
    /// </summary>
    public RenlaNiaControl()
    {
        Focusable = true;
        // We paint our own focus-within border; the item's generic dotted
        // system one on top of it read as something having gone wrong.
        FocusVisualStyle = null;
        Background = Brushes.Black;
        _image = new Image { Stretch = Stretch.Fill, SnapsToDevicePixels = true };
        // NearestNeighbor only: the server resizes to the control, so every
        // drawn source pixel is wanted exactly once. A scaler in the middle
        // would smear that 1:1 picture, whatever its quality.
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        // The image sits in a Border so SetupMultiMonitor can later replace it with a Canvas host.
        _pictureSlot = new Border { Child = _image };
        // Stage title until the first frame: the server takes the size we put
        // in the connect request, so the control is measured before the
        // native handshake rather than corrected with a resize afterwards.
        _stageCard.Text = TerminalManager.Localization.LocalizationService.T(
            "Connecting...");
        var ownerGrid = new Grid();
        ownerGrid.Children.Add(_pictureSlot);
        ownerGrid.Children.Add(_stageCard);
        Content = ownerGrid;
        // Puts the gate in its "no picture yet" state, so SyncStageCard shows the card from the
        // start.
        _picture.Begin();
        SyncStageCard();

        // Pump is the single poll loop; it returns immediately when there is no session or the
        // control is disposed.
        _pump.Tick += (_, _) => Pump();
        // One resize per settle: a drag is followed here down to one request.
        _resizeDebounce.Tick += (_, _) => { _resizeDebounce.Stop(); ApplySize(); };
        // Stops first so a relayout runs once per settle; DoMultimonRelayout can restart the timer
        // itself to retry.
        _mmResize.Tick += (_, _) => { _mmResize.Stop(); DoMultimonRelayout(); };
        // Sizes before a session exists are ignored because ConnectAsync measures the control
        // itself before opening.
        SizeChanged += (_, _) =>
        {
            if (_session == null) return;
            // Multi-monitor reconfigures the FIXED layout (ResizeMonitors), not
            // via remoteDesktopSize — that is for single-monitor dynamic only.
            var timer = _multimon ? _mmResize : _resizeDebounce;
            // Stop followed by Start restarts the interval, so the timer fires only after the size
            // has been still for the full interval.
            timer.Stop();
            timer.Start();
        };
        // Each focus gain resyncs lock-key toggles and pushes the local clipboard to the session.
        GotKeyboardFocus += (_, _) => OnGotFocus();

        // WM_MOUSEHWHEEL is not surfaced as a WPF event; read it from the
        // window's message hook instead.
        Loaded += (_, _) => AttachHorizontalWheel();
        // Removes the message hook so an unloaded control does not keep receiving horizontal wheel
        // messages from its former window.
        Unloaded += (_, _) => DetachHorizontalWheel();

        // Withdraws a local file announcement once the files leave the clipboard.
        _clipboardWatch.Tick += (_, _) => ClipboardWatchTick();
    }

    /// <summary>
    /// Reapplies the scaling mode because HighQuality depends on whether the DPI is above 100 %,
    /// then schedules a resize for the new device-pixel size.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ApplyScalingMode();
        if (_session == null) return;
        // Under fixed multi-monitor the primary slice is refitted at once;
        // the layout itself follows through the debounce below.
        if (_multimon && _sentLayout.Length > 0)
        {
            // With no monitor flagged primary, the first monitor stands in as primary, matching
            // SetupMultiMonitor and DoMultimonRelayout.
            int i = Array.FindIndex(_sentLayout, mm => mm.IsPrimary != 0);
            if (i < 0) i = 0;
            FitSliceToMonitor(_image, _sentLayout[i].X, _sentLayout[i].Y, newDpi);
        }
        // Single monitor resends the control's size; multi-monitor rebuilds the fixed layout.
        var timer = _multimon ? _mmResize : _resizeDebounce;
        timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Maps the app's RDP options to engine options without side effects. Worked cases: AuthLevel
    /// 2, approved and no pin gives 0; the same with a pin stays 2; AuthLevel 1 always stays 1.
    /// </summary>
    internal static ZaltaRix.Rdp.RenlaNiaOptions BuildEngineOptions(
        string host, int port, string username, string password,
        RdpOptions o, int w, int h, int scale, string? expectedFingerprint,
        bool unverifiedApproved, string? gatewayExpectedFingerprint)
    {
        // "ask" steps down ONLY through an explicit, named approval of THIS
        // server (the trust tab's "Connect without checking").
        // Never silently, and never when a pin exists: a certificate that no
        // longer matches is refused.
        int authLevel = unverifiedApproved && string.IsNullOrEmpty(expectedFingerprint)
                        && o.AuthLevel != 1 ? 0 : o.AuthLevel;
        // IgnoreCertificate is true for every level except 1. The gateway fingerprint is passed
        // only when a gateway host is set, so a stale one cannot apply to a direct connection.
        return new ZaltaRix.Rdp.RenlaNiaOptions
        {
            Host = host, Port = port,
            Username = ZaltaRix.Rdp.RenlaNiaSession.IsNoLogin(username) ? null : username,
            Password = password,
            Domain = o.LogonDomain(username),
            Width = w, Height = h, DesktopScale = scale,
            IgnoreCertificate = authLevel != 1,
            EnableGfx = o.EnableGfx,
            EnableClipboard = o.RedirectClipboard,
            EnableAudio = o.AudioModeValue != 2,   // not "off"
            ColorDepth = o.ColorDepth,
            RedirectDrives = o.RedirectDrives,
            RedirectPrinters = o.RedirectPrinters,
            RedirectSmartcards = o.RedirectSmartcards,
            AudioCapture = o.CaptureAudio,
            EnableUdp = o.EnableUdp,
            RemoteFx = o.RemoteFx,
            PerformanceFlags = o.PerformanceFlags,
            UseMultimon = o.UseMultimon,
            AudioMode = o.AudioModeValue,
            AuthLevel = authLevel,           // 1 refuses, 2 warns, 0 never checks at all
            ExpectedFingerprint = expectedFingerprint,   // SHA-1 SPKI hex, or unset
            GatewayHost = string.IsNullOrWhiteSpace(o.GatewayHost)
                ? null : o.GatewayHost,
            GatewayExpectedFingerprint = string.IsNullOrWhiteSpace(o.GatewayHost)
                ? null : gatewayExpectedFingerprint,
            AdminSession = o.AdminSession,
        };
    }


    /// <summary>
    /// Given the certificate the engine refused. A non-null answer either rejects the connection or
    /// pins that certificate for the next attempt; null falls through to the retry-or-rethrow path.
    /// </summary>
    internal Func<string, RdpCertVerifier.RdpCertResult?>? CertificateRefused { get; set; }

    /// <summary>
    /// Runs on the dispatcher. It loops over attempts, each opening a fresh session and waiting for
    /// Pump to report connected or ended. It retries only after a certificate decision or an
    /// activation timeout, tearing the failed session down between attempts.
    /// </summary>
    public async Task ConnectAsync(
        string host, int port,
        string username, string password,
        TerminalManager.Models.RdpOptions? options = null,
        string? expectedFingerprint = null,
        bool secretsToRemoteAllowed = false,
        bool unverifiedApproved = false,
        string? gatewayExpectedFingerprint = null)
    {
        // Thrown before anything is loaded, so a missing library never reaches the native
        // resolver.
        if (!IsAvailable)
            throw new InvalidOperationException(
                "RenlaNia engine is not available for this architecture.");
        EnsureNativeLoaded();
        var o = options ?? new TerminalManager.Models.RdpOptions();
        _clipboardEnabled = o.RedirectClipboard;
        _secretsToRemoteAllowed = secretsToRemoteAllowed;
        // Multi-monitor always uses logical sizing off, because each monitor slice is fitted to
        // device pixels by FitSliceToMonitor.
        _hiDpi = o.HiDpiScaling && !o.UseMultimon;
        ApplyScalingMode();
        // May wait up to two seconds for the control to load. Null means it could not be measured,
        // and 1280x800 at 100 % is used, with the real size sent at the first frame.
        var size = await InitialSizeAsync();
        var (w, h, scale) = size ?? new TerminalManager.Services.RdpScale.Size(1280, 800, 100);
        // Created before the attempts and kept across retries; Opened tells it each new session's
        // starting size.
        _sizeSync = new RdpSizeSync(o.UseMultimon);

        // Built once; a certificate decision in the catch below edits its ExpectedFingerprint in
        // place for the next attempt.
        var opts = BuildEngineOptions(host, port, username, password, o, w, h, scale,
            expectedFingerprint, unverifiedApproved, gatewayExpectedFingerprint);
        // The level after BuildEngineOptions may have lowered it; the log shows both when they
        // differ.
        int effAuth = opts.AuthLevel;
        AppLog.Write("rdp", $"RenlaNia connect {host}:{port} user={username} {w}x{h} scale={scale}% " +
            $"gfx={(o.EnableGfx ? 1 : 0)} udp={(o.EnableUdp ? 1 : 0)} " +
            $"rfx={(o.RemoteFx ? 1 : 0)} sc={(o.RedirectSmartcards ? 1 : 0)} " +
            $"clip={(o.RedirectClipboard ? 1 : 0)} audio={o.AudioModeValue} depth={o.ColorDepth} " +
            $"drives={(o.RedirectDrives ? 1 : 0)} printers={(o.RedirectPrinters ? 1 : 0)} " +
            $"multimon={(o.UseMultimon ? 1 : 0)} auth={effAuth}" +
            $"{(effAuth == o.AuthLevel ? "" : $" (set {o.AuthLevel}, unpinned)")} " +
            $"pin={(string.IsNullOrEmpty(expectedFingerprint) ? "-" : "yes")} " +
            $"gw={(string.IsNullOrWhiteSpace(o.GatewayHost) ? "-" : o.GatewayHost)}");

        // Counts attempts only for activation timeouts; a certificate decision also loops but is
        // bounded by the callback refusing.
        const int MaxActivationAttempts = 5;
        for (int attempt = 1; ; attempt++)
        {
            // Dispose may run during any await below; returning here leaves no session behind.
            if (_disposed) return;
            // Each attempt gets its own single end notification and a fresh picture gate, snapshot
            // and card.
            _disconnectRaised = false;
            _picture.Begin();
            _snapshot = null;
            SyncStageCard();
            // Constructed on the thread pool so the dispatcher keeps running while the session is
            // created.
            _session = await Task.Run(() => new RenlaNiaSession(opts));
            // The handler only logs oversized remote clipboard text.
            if (_session != null)
                _session.ClipboardTextRefused += OnRemoteClipboardTextRefused;
            // A server without desktop scaling gets the logical size at 100 %.
            if (_session is { ScaleSupported: false } && _hiDpi)
            {
                // Drops to logical sizing: the logical desktop size is requested at 100 %, and the
                // image interpolates it up to device pixels.
                _hiDpi = false;
                ApplyScalingMode();
                (w, h) = TerminalManager.Services.RdpScale.Logical(w, h, scale);
                scale = 100;
            }
            // Dispose ran while the session was being created; the finished session is disposed
            // off the UI thread and the connect ends quietly.
            if (_disposed)
            {
                var late = _session; _session = null;
                if (late != null) await Task.Run(late.Dispose);
                return;
            }
            // Null tells the size sync that nothing reliable was asked, so the first frame is
            // compared with the control and corrected.
            _sizeSync.Opened(size == null ? null :
                new TerminalManager.Services.RdpScale.Size(w, h, scale));
            _legs = new RdpLegWatch();
            _sizeSkipLogged = null;
            // Continuations run asynchronously, so completing it inside Pump does not resume
            // ConnectAsync in the middle of that Pump call.
            _connectTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            LastDisconnectReason = null;
            LastDisconnectRetryable = true;
            _pump.Start();
            try
            {
                // Pump completes it on Connected; OnSessionEnded faults it on a pre-connect
                // ending; Dispose cancels it.
                await _connectTcs.Task;   // resolves (or faults) in Pump()
                break;
            }
            catch (Exception ex)
            {
                // Only set when the engine refused a certificate; any other failure leaves it
                // null.
                var refused = _session?.RefusedCertificate;
                if (refused != null && CertificateRefused?.Invoke(refused) is { } result)
                {
                    if (!result.Allowed)
                        throw new RdpCertVerifier.CertificateRejectedException();
                    AppLog.Write("rdp", "the certificate behind the RD Gateway was " +
                        "accepted — connecting again, held to it");
                    // Held to THIS certificate, and what the user chose about
                    // the machine behind the tunnel decides what may be typed.
                    opts.ExpectedFingerprint = result.ExpectedFingerprintHex;
                    // The choice about the machine behind the tunnel replaces the caller's flag
                    // for this and later sessions of this control.
                    _secretsToRemoteAllowed = result.SecretsAllowed;
                }
                else if (attempt < MaxActivationAttempts && !SecretIsSingleUse
                         && IsActivationTimeout(ex))
                {
                    // One-shot passwords from an external vault are consumed by the
                    // failing attempt, so only a reusable secret gets the retry.
                    AppLog.Write("rdp", $"activation timeout (attempt {attempt}) — retrying with a fresh session");
                }
                else
                {
                    // Rethrows the original exception with its stack, so callers see the engine's
                    // failure and not a wrapped one.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo
                        .Capture(ex).Throw();
                }
            }
            // Tear down the failed session before the next attempt.
            _pump.Stop();
            // The session is detached before any await, so Pump and input handlers stop using it
            // at once.
            var dead = _session;
            _session = null;
            // Clipboard ownership goes first because the owner thread may still read remote file
            // data through this session's handle.
            bool ownerQuiesced = ReleaseClipboardOwnership();
            if (dead == null) continue;
            // Disposed on the thread pool only once the owner thread has stopped; otherwise
            // disposal is deferred to a separate task.
            if (ownerQuiesced) await Task.Run(dead.Dispose);
            else
            {
                AppLog.Write("rdp", "clipboard: owner thread did not stop within its join " +
                    "timeout during a reconnect retry (attempt " + attempt + ") — deferring " +
                    "the old RDP session's Dispose instead of closing its handle under a " +
                    "possibly still-in-flight file read");
                DisposeAfterOwnerThreadSettles(dead);
            }
        }
        // Runs only after a successful connect, when the engine reports the monitors it really set
        // up. A failure leaves the control in single-monitor mode.
        try { SetupMultiMonitor(); }
        catch (Exception ex)
        {
            AppLog.Write("rdp", "multimon setup failed: " + ex.Message);
        }
        // Queued rather than called directly, so focus lands after the current layout pass; the
        // focus handler then syncs lock keys and clipboard.
        _ = Dispatcher.InvokeAsync(() => Focus());
    }

    /// <summary>
    /// Recognised by message text only: a specific error code or the word "activation" in any case.
    /// </summary>
    private static bool IsActivationTimeout(Exception ex) =>
        ex.Message.Contains("0002001C") ||
        ex.Message.Contains("activation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Waits for Loaded only when the control has no width yet and is not loaded. The two-second
    /// delay bounds the wait for a control that is never shown.
    /// </summary>
    private async Task<TerminalManager.Services.RdpScale.Size?> InitialSizeAsync()
    {
        // The picture's size is available only once it has been laid out and the
        // window has measured it; the Visual's own size says nothing before that.
        if (ActualWidth < 1 && !IsLoaded)
        {
            var loaded = new TaskCompletionSource();
            RoutedEventHandler? once = null;
            // The handler removes itself on first use, so later Loaded events do not touch a
            // completed source.
            once = (_, _) => { Loaded -= once; loaded.TrySetResult(); };
            Loaded += once;
            // Whichever finishes first wins; after a timeout WantedSize may still return null and
            // the fallback size applies.
            await Task.WhenAny(loaded.Task, Task.Delay(2000));
        }
        var size = WantedSize();
        if (size == null && AppLog.Enabled)
            LogSize("the open could not measure the control (" +
                (IsLoaded ? "loaded" : "not loaded") + ") - FALLBACK " +
                "1280x800 scale=100%, put right at the first frame");
        return size;
    }

    /// <summary>
    /// No-op unless logging is on; it records the control's DIP size, DPI, visibility, modes and
    /// the last size the size sync asked for.
    /// </summary>
    private void LogSize(string what)
    {
        if (!AppLog.Enabled) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        AppLog.Write("rdp", $"RenlaNia size: {what} | control " +
            $"{ActualWidth:0.#}x{ActualHeight:0.#} DIP x{dpi.DpiScaleX:0.##} " +
            $"visible={(IsVisible ? 1 : 0)} hiDpi={(_hiDpi ? 1 : 0)} " +
            $"multimon={(_multimon ? 1 : 0)} " +
            $"last asked {(_sizeSync.Last is { } s ? $"{s.W}x{s.H}@{s.Scale}%" : "nothing")}");
    }

    /// <summary>
    /// Logs why nothing was sent, once per distinct reason; SendSize clears the memory so the next
    /// skip after a real request logs again.
    /// </summary>
    private void LogSizeSkipped(TerminalManager.Services.RdpScale.Size? want)
    {
        if (!AppLog.Enabled) return;
        var why = want == null ? "nothing to send: the control is under 200 px"
            : $"nothing to send: {want.Value.W}x{want.Value.H}@{want.Value.Scale}% is what the server was asked for or has";
        if (why == _sizeSkipLogged) return;     // recheck once per settled state, not per event
        _sizeSkipLogged = why;
        LogSize(why);
    }


    /// <summary>
    /// HighQuality only with logical sizing off, single monitor and DPI above 100 %. For example,
    /// at 150 % the logical picture is stretched 1.5 times, which needs interpolation; every other
    /// case maps pixels one to one.
    /// </summary>
    private void ApplyScalingMode()
    {
        // What we ask the server for follows the control even with HiDPI off
        // (its own dpiAware setting decides what it does with the number), so
        // the picture must be sharp in every mode, not just while HiDPI is on.
        RenderOptions.SetBitmapScalingMode(_image, (!_hiDpi && !_multimon &&
            VisualTreeHelper.GetDpi(this).DpiScaleX > 1.0)
            ? BitmapScalingMode.HighQuality      // HiDPI off: interpolate to native
            : BitmapScalingMode.NearestNeighbor); // exact 1:1 pixel ratio
    }

    /// <summary>
    /// RdpScale.Target turns the DIP size and DPI into the width, height and scale to request,
    /// depending on _hiDpi.
    /// </summary>
    private TerminalManager.Services.RdpScale.Size SessionSize()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return TerminalManager.Services.RdpScale.Target(
            ActualWidth, ActualHeight, dpi.DpiScaleX, _hiDpi);
    }

    /// <summary>
    /// Returns null for controls still being laid out or torn down. For example, 150 DIP at 1.5 is
    /// 225 device pixels and passes; 120 DIP at 1.5 is 180 and returns null.
    /// </summary>
    private TerminalManager.Services.RdpScale.Size? WantedSize()
    {
        // A control under 200 device pixels is one being laid out or torn
        // down; the server must not be asked for such a desktop at that moment.
        var dpi = VisualTreeHelper.GetDpi(this);
        return ActualWidth * dpi.DpiScaleX < 200 || ActualHeight * dpi.DpiScaleY < 200
            ? null
            : SessionSize();
    }

    /// <summary>
    /// Single-monitor only; multi-monitor sizes go through DoMultimonRelayout. The size sync's
    /// Canvas decides whether the wanted size differs from what was last asked.
    /// </summary>
    private void ApplySize()
    {
        if (_session == null || _disposed || _multimon) return;
        var size = WantedSize();
        // A false result means no request went out, and the reason is logged once.
        if (!SendSize(_sizeSync.Canvas(size), "the control's size"))
            LogSizeSkipped(size);
    }

    /// Runs at every settled decoded frame: completes a resize leg the moment
    /// its word is in, and corrects a single-monitor server that rejected the
    /// negotiation and completed the session anyway.
    private void SettleFrameSize(RdpLegTick tick, int w, int h)
    {
        // Measured before the tick so the log compares against the same wanted size the size sync
        // saw.
        var size = WantedSize();
        // True when this frame is probably the answer to the resize just requested, which the log
        // does not treat as a mismatch.
        bool awaiting = tick == RdpLegTick.Resized && _sizeSync.AwaitingAnswer;
        // The size sync decides whether the new leg or server-chosen size needs a correction; null
        // from Tick sends nothing.
        bool sent = SendSize(_sizeSync.Tick(tick, w, h, size),
            tick == RdpLegTick.Leg ? "the leg began at another size"
            : "the server changed the size by itself");
        // The rest only builds the log line; it does not change any state.
        if (AppLog.Enabled)
        {
            bool mismatch = size != null
                && (size.Value.W != w || size.Value.H != h);
            string event_ = tick == RdpLegTick.Leg
                ? $"leg {_legs.Legs} begins, frame {w}x{h}"
                : $"the frame is now {w}x{h}";
            string wanted = size == null
                ? "; the control cannot be measured - compared when it can"
                : $"; the control wants {size.Value.W}x{size.Value.H}@{size.Value.Scale}%";
            // Explains a mismatch: sent now, a known size the server gives for a request, a leg
            // already corrected, a pending answer, or multi-monitor, where sizes are not compared.
            string verdict = sent ? " - MISMATCH, the wanted size is sent"
                : !mismatch ? ""
                : !_sizeSync.Multimon
                    ? (!awaiting
                        ? (_sizeSync.Gives is var gives &&
                           gives is { } g &&
                           g.Item2.Item1 == w && g.Item2.Item2 == h
                               ? " - the size this server gives for " +
                                 $"{g.Item1.Item1}x{g.Item1.Item2}, not corrected again"
                               : " - MISMATCH, left alone: this leg has had its correction")
                        : " - the answer to the size just asked, not compared")
                    : " - multi-monitor, not compared";
            LogSize(event_ + wanted + verdict);
        }
    }

    /// Sends the given size. Returns false when there is nothing to send or
    /// the session is gone.
    private bool SendSize(TerminalManager.Services.RdpScale.Size? size, string why)
    {
        // Returns false with no request for a null size, a missing session or a disposed control.
        if (size is not { } s || _session is not { } session || _disposed) return false;
        var (w, h, sc) = s;
        // A real request makes the next skip reason worth logging again.
        _sizeSkipLogged = null;
        // Scale is set before the resize so the resize carries the new scale.
        session.SetScale(sc);
        bool ok = session.Resize(w, h);
        AppLog.Write("rdp", $"RenlaNia resize -> {w}x{h} scale={sc}% ({(ok ? "sent" : "rejected")}; {why})");
        // True means a request was attempted; the engine's own accept or reject is only logged.
        return true;
    }

    /// <summary>
    /// One poll: state changes first, then the frame, picture gate and card, leg tracking, pointer,
    /// remote files and remote text. Returning early at any step skips only the rest of this tick.
    /// </summary>
    private void Pump()
    {
        // Copied once so a Dispose inside a handler below cannot swap the session under this tick.
        var session = _session;
        if (session == null || _disposed) return;

        // A disconnected engine ends the session here, which also stops the pump.
        var state = session.State;
        if (state == RenlaNiaState.Disconnected)
        {
            OnSessionEnded(session.Error);
            return;
        }
        // Established is raised before the connect task completes, so subscribers see it before
        // ConnectAsync resumes.
        if (state == RenlaNiaState.Connected && _connectTcs?.Task.IsCompleted == false)
        {
            AppLog.Write("rdp", "RenlaNia connected");
            Established?.Invoke(this, EventArgs.Empty);
            _connectTcs.TrySetResult();
        }

        // Native time is measured so the picture gate can tell a long engine lock, such as a
        // redirection, from a quiet desktop.
        long t0 = Stopwatch.GetTimestamp();
        // No frame size yet means no picture. While connecting this marks a leg in progress.
        if (!session.FrameSize(out int w, out int h) || w <= 0 || h <= 0)
        {
            if (state == RenlaNiaState.Connecting)
                _legs.Connecting();
            // Connecting again after the connect task has finished means a redirection to another
            // server. The gate may ask for a snapshot of the current picture first.
            if (state == RenlaNiaState.Connecting
                && (_connectTcs?.Task.IsCompleted ?? false))
            {
                var s= _picture.Reconnecting(Environment.TickCount64);
                if (s.TakeSnapshot) TakeSnapshot();
                if (s.Changed)
                {
                    AppLog.Write("rdp",
                        "RenlaNia engine connecting the next leg (a redirection) — " +
                        "waiting card until it paints");
                    SyncStageCard();
                }
            }
            return;
        }

        long nativeMs = (long)Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

        // Reuses the displayed or pending bitmap when the size matches. For example, 1920x1080 on
        // screen and a 2560x1440 frame allocate a pending bitmap that stays offscreen until a
        // finished frame fills it.
        WriteableBitmap target;
        if (_bmp != null && _bmp.PixelWidth == w && _bmp.PixelHeight == h)
            target = _bmp;
        else if (_pending != null && _pending.PixelWidth == w && _pending.PixelHeight == h)
            target = _pending;
        else
        {
            try
            {
                FrameAllocationProbe?.Invoke("frame bitmap");
                // Bgr32 at 96 DPI makes the bitmap's DIP size equal its pixel size; the image
                // stretch or slice transform maps it onto the screen.
                target = _pending = new WriteableBitmap(w, h, 96, 96,
                    PixelFormats.Bgr32, null);
            }
            catch (OutOfMemoryException)
            {
                // Only the allocation's failure ends the session; the stale bitmap stays on screen
                // until Dispose clears the control.
                EndFrameTooLarge(w, h);
                return;
            }
        }
        int finish;
        RdpPictureStep step;
        // Locking keeps WPF from composing the back buffer while Poll writes into it, and makes it
        // writable.
        target.Lock();
        try
        {
            long poll = System.Diagnostics.Stopwatch.GetTimestamp();
            // Poll writes straight into the back buffer. A result of 1 means a complete frame,
            // with dirty giving its changed rectangle.
            finish = session.Poll(target.BackBuffer, target.BackBufferStride * h,
                out var dirty);
            nativeMs += (long)System.Diagnostics.Stopwatch.GetElapsedTime(poll).TotalMilliseconds;
            // An input call that stalled longer than this poll counts as the engine's stall, so
            // the gate does not read it as silence.
            nativeMs = Math.Max(nativeMs, _inputHoldMs);
            _inputHoldMs = 0;

            // The lambda runs inside the lock, so FrameMatchesReference reads the buffer Poll just
            // wrote.
            step = _picture.Tick(Environment.TickCount64, nativeMs,
                finish == 1,
                delegate
                {
                    return FrameMatchesReference(target, w, h);
                });
            if (finish == 1)
            {
                // The rect is in the coordinates of the buffer Poll was handed,
                // which is this pending one rather than the displayed one on a
                // size change; a fresh bitmap is marked dirty as a whole.
                if (!ReferenceEquals(target, _pending))
                {
                    // Clamps a rectangle reaching past the edge. For example, X 1900 and W 100 on
                    // a 1920-wide frame keep rw = 20.
                    int rx = Math.Clamp(dirty.X, 0, w), ry = Math.Clamp(dirty.Y, 0, h);
                    int rw = Math.Clamp(dirty.W, 0, w - rx), rh = Math.Clamp(dirty.H, 0, h - ry);
                    if (rw > 0 && rh > 0)
                        target.AddDirtyRect(new Int32Rect(rx, ry, rw, rh));
                }
                else
                {
                    // A newly filled pending bitmap has no earlier content to diff against, so all
                    // of it is marked dirty.
                    target.AddDirtyRect(new Int32Rect(0, 0, w, h));
                }
            }
        }
        finally
        {
            target.Unlock();
        }

        // The swap happens only after a complete frame, so a half-decoded frame at the new size is
        // never shown.
        if (finish == 1 && ReferenceEquals(target, _pending))
        {
            _bmp = _pending;
            _pending = null;
            _image.Source = _bmp;
            if (_multimon)
            {
                // Each secondary window shows a slice of the same bitmap, so the swap must reach
                // them too.
                foreach (var win in _monitorWindows)
                    if (win.Content is Canvas c && c.Children.Count > 0 && c.Children[0] is Image img)
                        img.Source = _bmp;
                // The new layout's offsets apply to the new frame, so recropping waits until that
                // frame is the one displayed.
                if (_mmRecropPending)
                {
                    RecropMonitors();
                    _mmRecropPending = false;
                }
            }
        }
        // A snapshot is taken after the swap, from the bitmap now on screen.
        if (step.TakeSnapshot) TakeSnapshot();
        if (step.Changed)
        {
            AppLog.Write("rdp", step.TakeSnapshot
                ? $"RenlaNia engine held its lock {nativeMs} ms (a redirection) — " +
                  "waiting card until the next leg paints"
                : "RenlaNia first picture — waiting card down");
            SyncStageCard();
        }

        // Leg and resize ticks call SettleFrameSize; unchanged frames skip it.
        var tick = _legs.Frame(w, h);
        if (tick != RdpLegTick.Same) SettleFrameSize(tick, w, h);

        ApplyRemotePointer(session);

        // Remote files are published locally only while this tab is visible and focused, and only
        // when the engine reports a change with a non-empty list.
        if (_clipboardEnabled && session.FilesSupported && session.ClipboardFilesChanged
            && IsVisible && IsKeyboardFocusWithin
            && session.GetRemoteFiles() is { Length: > 0 } rawRemoteFiles)
        {
            try
            {
                // Validate rejects a malformed list with InvalidDataException, and nothing is
                // published.
                IReadOnlyList<RemoteFileNode> remoteFiles =
                    RemoteFileList.Validate(rawRemoteFiles);
                // The previous object is killed first so it can no longer serve reads from this
                // session.
                _fileObject?.Kill();   
                _fileObject = new RdpFileDataObject(session, remoteFiles);
                // Remembered globally so OnGotFocus can see it on the clipboard and not announce
                // it back to the remote side.
                RememberPublishedFileObject(_fileObject);
                _clipboardOwner.Publish(_fileObject);
                // Clearing the text memory lets the next remote text copy reach the local
                // clipboard even if it equals the earlier text.
                _lastClipboardSync = "";
            }
            catch (InvalidDataException ex)
            {
                AppLog.Write("rdp",
                    "clipboard: refused the remote file list — " + ex.Message);
            }
        }

        // Remote text is offered first to a waiting AI read; a matched marker is consumed and
        // never reaches the local clipboard.
        if (_clipboardEnabled && session.ClipboardChanged)
        {
            var text = session.GetClipboardText();
            if (TryCompleteAiClipboard(text))
            {
                _lastClipboardSync = text;
                return;
            }
            // Remote → local: put it on the Windows clipboard only while this tab
            // and its client window actually hold focus. A desktop for a
            // one-shot password app would otherwise grab the clipboard in the
            // background as soon as the session connects, before anything was
            // copied on the remote side.
            if (IsVisible && IsKeyboardFocusWithin && text.Length > 0 && text != _lastClipboardSync)
            {
                _lastClipboardSync = text;
                // The memory is updated before the attempt, so a failed write is not retried until
                // the remote text changes.
                try { System.Windows.Clipboard.SetDataObject(text, copy: false); } catch { }
            }
        }
    }

    /// <summary>
    /// Static because it only logs; the byte count comes from the engine.
    /// </summary>
    private static void OnRemoteClipboardTextRefused(int bytes)
    {
        AppLog.Write("rdp", $"clipboard: the remote clipboard ({bytes} bytes) is above " +
            $"the 8 MiB ceiling - not copied; asked again only when it changes");
    }

    /// <summary>
    /// A new shape from the engine is stored and applied. Without one, a custom cursor is rebuilt
    /// only when the picture's scale has moved by more than 0.01.
    /// </summary>
    private void ApplyRemotePointer(RenlaNiaSession s)
    {
        if (s.PointerShape(out int kind, out byte[]? bgra, out int w, out int h, out int hotX, out int hotY))
        {
            _ptrKind = kind; _ptrBgra = bgra; _ptrW = w; _ptrH = h; _ptrHotX = hotX; _ptrHotY = hotY;
            SetRemoteCursor();
        }
        // Our image scaling can change between pointer shape updates; rescale
        // the cursor with the picture instead of keeping the old size.
        else if (_ptrKind == 2 && Math.Abs(PointerFactor() - _ptrFactor) > 0.01)
            SetRemoteCursor();
    }

    /// <summary>
    /// Ratio of device pixels shown per frame pixel, used to size the cursor. For example, 960 DIP
    /// at 1.5 over a 1920-pixel frame gives 0.75. Multi-monitor and an unsized picture use 1.
    /// </summary>
    private double PointerFactor()
    {
        int pictureWidth = _bmp?.PixelWidth ?? 0;
        if (_multimon || pictureWidth <= 0 || _image.ActualWidth <= 0) return 1.0;
        return _image.ActualWidth * VisualTreeHelper.GetDpi(this).DpiScaleX / pictureWidth;
    }

    /// <summary>
    /// Kind 1 hides the pointer, kind 2 builds a scaled image cursor, and anything else leaves
    /// Cursor null so the parent's cursor shows.
    /// </summary>
    private void SetRemoteCursor()
    {
        Cursor? c = null;
        _ptrFactor = PointerFactor();
        if (_ptrKind == 1) c = Cursors.None;                                          // hidden
        else if (_ptrKind == 2 && _ptrBgra is { } b)
            c = RdpCursorImage.Create(b, _ptrW, _ptrH, _ptrHotX, _ptrHotY, _ptrFactor);
        // The old custom cursor is disposed only after the control and every monitor window have
        // switched, so a cursor in use is never freed.
        var prev = _remoteCursor;
        _remoteCursor = c != null && _ptrKind == 2 ? c : null;                        // dispose only our own
        Cursor = c;                                                                   // Arrow = inherit parent
        foreach (var win in _monitorWindows) win.Cursor = c;
        prev?.Dispose();
    }

    /// <summary>
    /// Hidden once a picture is shown or the control is disposed.
    /// </summary>
    private void SyncStageCard()
    {
        _stageCard.Visibility = _picture.PictureShown || _disposed
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Compares the freshly polled frame with the gate's reference: either a uniform engine fill
    /// colour or the snapshot, over their overlapping area. Must be called while the bitmap is
    /// locked.
    /// </summary>
    private unsafe bool FrameMatchesReference(WriteableBitmap target, int w, int h)
    {
        int stride = target.BackBufferStride;
        ReadOnlySpan<byte> current = new((void*)target.BackBuffer, stride * h);
        if (_picture.Reference == RdpPictureReference.EngineFill)
            return RdpFramePixels.IsUniform(current, w, h, stride, RdpPictureGate.EngineFillPixel);
        byte[]? snap = _snapshot;
        return snap is not null && RdpFramePixels.OverlapEquals(snap, _snapshotW,
            _snapshotH, _snapshotStride, current, w, h, stride);
    }

    /// <summary>
    /// Clears the old snapshot first, so a failed allocation leaves none rather than a stale one.
    /// </summary>
    private void TakeSnapshot()
    {
        var bmp = _bmp;
        _snapshot = null;
        if (bmp == null) return;
        _snapshotW = bmp.PixelWidth;
        _snapshotH = bmp.PixelHeight;
        _snapshotStride = bmp.BackBufferStride;
        byte[] snap;
        try
        {
            FrameAllocationProbe?.Invoke("snapshot");
            // The copy covers stride times height, matching what FrameMatchesReference reads
            // through the stride.
            snap = new byte[_snapshotStride * _snapshotH];
        }
        catch (OutOfMemoryException)
        {
            AppLog.Write("rdp", $"RenlaNia no memory for a {_snapshotW}x{_snapshotH} " +
                "snapshot - the waiting card goes without one");
            return;
        }
        bmp.Lock();
        try { System.Runtime.InteropServices.Marshal.Copy(bmp.BackBuffer, snap, 0, snap.Length); }
        finally { bmp.Unlock(); }
        _snapshot = snap;
    }

    /// <summary>
    /// Keeps the longest single input call since the last Pump, not the sum.
    /// </summary>
    private void NoteNativeHold(long since)
    {
        long ms = (long)Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        if (ms > _inputHoldMs) _inputHoldMs = ms;
    }

    /// <summary>
    /// Reads the next remote clipboard refresh only when its content starts
    /// with an already-chosen marker.  The remote helper creates that marker
    /// after its own confirmed move, so this path does not capture an older
    /// user clipboard and does not write anything back to the remote side.
    /// </summary>
    public async Task<string?> WaitForAiClipboardAsync(
        string marker, System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so the Pump that completes it is not run through by the
        // awaiting caller.
        var waiter = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_aiClipboardGate)
        {
            // A newer wait supersedes an older one, which completes with null.
            _aiClipboardWaiter?.TrySetResult(null);
            _aiClipboardMarker = marker;
            _aiClipboardWaiter = waiter;
        }
        // A timeout gives null; cancellation propagates as OperationCanceledException.
        try { return await waiter.Task.WaitAsync(timeout, cancellationToken); }
        catch (TimeoutException) { return null; }
        finally
        {
            // Clears the slot only if it still holds this waiter, so a newer wait started
            // meanwhile is not dropped.
            lock (_aiClipboardGate)
            {
                if (ReferenceEquals(_aiClipboardWaiter, waiter))
                {
                    _aiClipboardMarker = null;
                    _aiClipboardWaiter = null;
                }
            }
        }
    }

    /// <summary>
    /// Puts text on the remote side's clipboard through the same synchronization
    /// path used by clipboard mirroring. No keystroke, click, or window
    /// transition occurs.
    /// </summary>
    public bool AiSetClipboardText(string text)
    {
        var session = _session;
        // Refused for empty text, no session or clipboard redirection off.
        if (!_clipboardEnabled || session == null || string.IsNullOrEmpty(text)) return false;
        try
        {
            // Recorded first so the same text is not copied back locally when the engine reports
            // the change.
            _lastClipboardSync = text;
            session.SetClipboardText(text);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write("ai-rdp", "PowerShell clipboard send failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Puts the local clipboard text back on the remote clipboard, but only
    /// while the remote clipboard still holds a marker value; normal clipboard
    /// activity is left alone.
    /// </summary>
    public bool AiRestoreClipboard()
    {
        // Runs on the dispatcher, because it reads the local clipboard and the session from one
        // place.
        var session = _session;
        if (!_clipboardEnabled || session == null) return false;
        try
        {
            return Dispatcher.Invoke(() =>
            {
                string current = session.GetClipboardText();
                // Restores only while the remote clipboard still begins with the fixed prefix;
                // anything else means the user has copied since, and it is left alone.
                if (!current.StartsWith("FENNENEX_PS_", StringComparison.Ordinal))
                    return false;
                string previous;
                try
                {
                    // An unreadable or non-text local clipboard restores empty text.
                    previous = System.Windows.Clipboard.ContainsText()
                        ? System.Windows.Clipboard.GetText()
                        : "";
                }
                catch { previous = ""; }
                _lastClipboardSync = previous;
                session.SetClipboardText(previous);
                return true;
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// Called from Pump with each remote text change. For example, a waiting marker "abc" and text
    /// "abcdata" complete the waiter with "data" and clear the slot.
    /// </summary>
    private bool TryCompleteAiClipboard(string text)
    {
        TaskCompletionSource<string?>? waiter = null;
        string? captured = null;
        lock (_aiClipboardGate)
        {
            if (_aiClipboardWaiter != null && _aiClipboardMarker != null
                && text.StartsWith(_aiClipboardMarker, StringComparison.Ordinal))
            {
                waiter = _aiClipboardWaiter;
                captured = text[_aiClipboardMarker.Length..];
                _aiClipboardWaiter = null;
                _aiClipboardMarker = null;
            }
        }
        // Completed outside the lock so the caller's continuation never runs while the gate is
        // held.
        waiter?.TrySetResult(captured);
        return waiter != null;
    }

    /// <summary>
    /// Stops the pump every time, even after a previous report, so a dead session is not polled
    /// again.
    /// </summary>
    private void OnSessionEnded(string? error)
    {
        _pump.Stop();
        if (_disposed || _disconnectRaised) return;
        _disconnectRaised = true;
        // Counts as clean when there is no error text or it mentions logoff or disconnect, in any
        // case.
        LastDisconnectWasClean = string.IsNullOrWhiteSpace(error)
            || error.Contains("logoff", StringComparison.OrdinalIgnoreCase)
            || error.Contains("disconnect", StringComparison.OrdinalIgnoreCase);
        AppLog.Write("rdp", $"RenlaNia session ended (clean={LastDisconnectWasClean})" +
            (string.IsNullOrWhiteSpace(error) ? "" : (": " + error)));
        // Before connect the ending faults the connect task with the engine's text or a generic
        // message; afterwards it raises Disconnected.
        if (_connectTcs?.Task.IsCompleted == false)
            _connectTcs.TrySetException(new InvalidOperationException(
                string.IsNullOrWhiteSpace(error)
                    ? TerminalManager.Localization.LocalizationService.T(
                        "The server closed the connection.")
                    : error));
        else
            Disconnected?.Invoke(this, EventArgs.Empty);
    }


    /// <summary>
    /// Switches to multi-monitor mode only when the engine reports more than one monitor. The
    /// primary slice stays in this control, and each secondary monitor gets its own window.
    /// </summary>
    private void SetupMultiMonitor()
    {
        if (_session is not { } session || _disposed) return;
        // The engine may have fallen back to fewer (or single) monitors than
        // we sent; what it reports is what is true. One monitor or none is
        // the single-monitor layout, which the dynamic resize owns from here.
        var mons = session.Monitors();
        // One monitor or none leaves dynamic resize in charge. A single-monitor change in the size
        // sync triggers an immediate resize.
        if (mons.Length <= 1)
        {
            if (_sizeSync.SingleMonitor()) ApplySize();
            return;
        }
        // When no entry is flagged primary, the zero-width result selects the first monitor.
        var primary = mons.FirstOrDefault(m => m.IsPrimary != 0);
        if (primary.W == 0)
            primary = mons[0];
        _multimon = true;
        _viewOffsetX = primary.X;
        _viewOffsetY = primary.Y;
        _viewW = primary.W;
        _viewH = primary.H;
        _sentLayout = mons;

        // The whole virtual desktop bitmap sits unscaled on a clipping Canvas, and
        // FitSliceToMonitor shifts it so only the primary's rectangle is visible.
        _image.Stretch = Stretch.None;
        var host = new Canvas { ClipToBounds = true, Background = Brushes.Black };
        _pictureSlot.Child = host;
        host.Children.Add(_image);
        FitSliceToMonitor(_image, primary.X, primary.Y, VisualTreeHelper.GetDpi(this));

        // One window for each secondary monitor.
        for (int i = 0; i < mons.Length; i++)
        {
            if (mons[i].IsPrimary != 0) continue;
            _monWinIdx.Add(i);
            OpenMonitorWindow(mons[i]);
        }

        // Schedules a relayout that fits each monitor to the real size of its window.
        _mmResize.Stop();
        _mmResize.Start();
    }

    /// <summary>
    /// Builds a window around a clipping Canvas showing its monitor's slice, restores saved bounds,
    /// and forwards its input to the session in remote coordinates.
    /// </summary>
    private void OpenMonitorWindow(RenlaNiaMonitor m)
    {
        var img = new Image { Source = _bmp, Stretch = Stretch.None };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        var canvas = new Canvas { ClipToBounds = true, Background = Brushes.Black };
        canvas.Children.Add(img);
        // Fitted at 1:1 until SourceInitialized refits at the window's real DPI.
        FitSliceToMonitor(img, m.X, m.Y, new DpiScale(1, 1));

        // The window's position in _monitorWindows and _monWinIdx; saved bounds and MapMonitor use
        // it.
        int idx = _monitorWindows.Count;
        // A window larger than the work area is capped to it.
        var area = SystemParameters.WorkArea;
        var win = new Window
        {
            Title = "RenlaNia",
            Width = Math.Min(m.W, area.Width),
            Height = Math.Min(m.H, area.Height),
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = canvas,
            Background = Brushes.Black,
            ShowInTaskbar = true,
        };
        // Restore bounds + fullscreen state saved by the last disconnect.
        var savedDm = TerminalManager.Services.SettingsService.Load().RdpMonitorWindowBounds;
        // Saved bounds are matched by window position, so the same window slot gets back its place
        // and fullscreen state.
        if (idx < savedDm.Count && TryParseBounds(savedDm[idx],
            out var rmb, out var wasFullscreen))
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = rmb.Left; win.Top = rmb.Top;
            win.Width = rmb.Width; win.Height = rmb.Height;
            // Fullscreen is entered after the first render, when the window has a handle and a
            // screen; the handler removes itself.
            if (wasFullscreen)
            {
                EventHandler? once = null;
                once = (_, _) => { win.ContentRendered -= once; ToggleMonitorFullscreen(win); };
                win.ContentRendered += once;
            }
        }
        // Refits the slice to the monitor this window currently shows, at the
        // window's own DPI.
        void Refit()
        {
            // Reads the current layout, so after a relayout the window shows its monitor's new
            // position rather than the one it opened with.
            int mi = idx < _monWinIdx.Count ? _monWinIdx[idx] : -1;
            var current = mi >= 0 && mi < _sentLayout.Length ? _sentLayout[mi] : m;
            FitSliceToMonitor(img, current.X, current.Y, VisualTreeHelper.GetDpi(win));
        }
        // The first refit happens once the handle exists and the window's DPI is known.
        win.SourceInitialized += (_, _) => Refit();
        win.DpiChanged += (_, _) =>
        {
            Refit();
            _mmResize.Stop();
            _mmResize.Start();
        };

        // Input forwarding for secondary monitor windows
        win.MouseMove += (_, e) => {
            // Move events are sent with no PictureShown check, unlike the main control.
            var (rx, ry) = MapMonitor(canvas, e, idx);
            _session?.MouseMove(rx, ry);
        };
        win.MouseDown += (_, e) => {
            win.Focus();
            // Buttons other than left, middle and right are not forwarded.
            int b = ButtonOf(e.ChangedButton);
            if (b == 0) return;
            // As on the main control, capture keeps a drag going past the window's edge.
            win.CaptureMouse();
            var (rx, ry) = MapMonitor(canvas, e, idx);
            _session?.MouseButton(b, true, rx, ry);
        };
        win.MouseUp += (_, e) => {
            int b = ButtonOf(e.ChangedButton);
            if (b == 0) return;
            // Capture is released only once no button is still down, so a two-button press keeps
            // it.
            if (e.LeftButton != MouseButtonState.Pressed && e.MiddleButton != MouseButtonState.Pressed
                && e.RightButton != MouseButtonState.Pressed)
                win.ReleaseMouseCapture();
            var (rx, ry) = MapMonitor(canvas, e, idx);
            _session?.MouseButton(b, false, rx, ry);
        };
        win.MouseWheel += (_, e) => {
            var (rx, ry) = MapMonitor(canvas, e, idx);
            SendWheel(e.Delta, rx, ry);
        };
        win.PreviewKeyDown += (_, e) => {
            // F11 toggles fullscreen; Escape only leaves it, since Tag holds a Rect only while
            // fullscreen.
            if (e.Key == Key.F11 || (e.Key == Key.Escape && win.Tag is Rect))
            {
                ToggleMonitorFullscreen(win);
                e.Handled = true;
                return;
            }
            HandleKey(e, true);
        };
        win.PreviewKeyUp += (_, e) => HandleKey(e, false);
        // Any window resize asks for a new layout after the debounce.
        win.SizeChanged += (_, _) => { if (_multimon) { _mmResize.Stop(); _mmResize.Start(); } };
        // Closing a secondary window by hand ends the whole session. Dispose closes the windows
        // itself with _disposed already set, so its closes return early.
        win.Closed += (_, _) =>
        {
            if (_disposed) return;
            // Window closed externally (not via Dispose()) = disconnect
            _ = Dispatcher.InvokeAsync(() => {
                // Checked again because Dispose may run between the close and this queued call.
                if (_disposed) return;
                LastDisconnectWasClean = true;
                Disconnect();
                Disconnected?.Invoke(this, EventArgs.Empty);
            });
        };

        // Starts with whatever the control shows; SetRemoteCursor updates every window afterwards.
        win.Cursor = Cursor;   // current remote cursor; updates propagate via SetRemoteCursor
        _monitorWindows.Add(win);
        win.Show();

    }

    /// The monitor's slice in device pixels: the image is scaled back by the
    /// window's DPI so that one source pixel lands on one device pixel.
    private static void FitSliceToMonitor(
        Image img, int x, int y, DpiScale d)
    {
        // A zero DPI, as from a window without a source, is treated as 1.
        double sx = d.DpiScaleX > 0 ? d.DpiScaleX : 1;
        double sy = d.DpiScaleY > 0 ? d.DpiScaleY : 1;
        // Scales the image down by the DPI so one frame pixel covers one device pixel, then shifts
        // it by the monitor's offset in DIPs. For example, a monitor at X 1920 under 150 % gets a
        // 1/1.5 transform and a left of -1280.
        img.LayoutTransform = sx == 1 && sy == 1
            ? null
            : new ScaleTransform(1 / sx, 1 / sy);
        Canvas.SetLeft(img, -x / sx);
        Canvas.SetTop(img, -y / sy);
    }

    /// Device-pixel size of a monitor area given in DIPs.
    internal static (int W, int H) MonitorSize(double dipW, double dipH, DpiScale d)
        => TerminalManager.Services.RdpScale.Monitor(dipW, dipH, d.DpiScaleX, d.DpiScaleY);

    /// <summary>
    /// Like ToRemote, but for a secondary window: monitor offset plus the point in that window's
    /// device pixels. For example, X 1920 at 125 % and a pointer at 100 DIP give 2045, clamped to
    /// the frame width.
    /// </summary>
    private (int x, int y) MapMonitor(IInputElement el, MouseEventArgs e, int winIndex)
    {
        var pos = e.GetPosition(el);
        // remote coordinates = monitor offset + point in the monitor's
        // device pixels (mirrors ToRemote).
        int imgPx = _bmp?.PixelWidth ?? 0, imgPy = _bmp?.PixelHeight ?? 0;
        if (imgPx <= 0 || imgPy <= 0) return (0, 0);
        int ii = winIndex < _monWinIdx.Count ? _monWinIdx[winIndex] : 0;
        int mOffX = ii < _sentLayout.Length ? _sentLayout[ii].X : 0;
        int mOffY = ii < _sentLayout.Length ? _sentLayout[ii].Y : 0;
        var d = winIndex < _monitorWindows.Count ? VisualTreeHelper.GetDpi(_monitorWindows[winIndex]) : new DpiScale(1, 1);
        return (
            (int)Math.Clamp(mOffX + pos.X * d.DpiScaleX, 0, imgPx - 1),
            (int)Math.Clamp(mOffY + pos.Y * d.DpiScaleY, 0, imgPy - 1));
    }
    /// <summary>
    /// Parses "left,top,width,height" with an optional fifth field "1" for fullscreen, in the
    /// invariant culture. Sizes under 100 are refused, and an empty entry splits into one field and
    /// fails.
    /// </summary>
    private static bool TryParseBounds(string s, out Rect r, out bool fullscreen)
    {
        r = default; fullscreen = false;
        var f = (s ?? "").Split(',');
        if (f.Length < 4) return false;
        if (double.TryParse(f[0], System.Globalization.CultureInfo.InvariantCulture, out var l) &&
            double.TryParse(f[1], System.Globalization.CultureInfo.InvariantCulture, out var t) &&
            double.TryParse(f[2], System.Globalization.CultureInfo.InvariantCulture, out var w) &&
            double.TryParse(f[3], System.Globalization.CultureInfo.InvariantCulture, out var h) &&
            w >= 100 && h >= 100)
        { r = new Rect(l, t, w, h); fullscreen = f.Length >= 5 && f[4] == "1"; return true; }
        return false;
    }

    /// <summary>
    /// Saves each window's bounds by its position. A failure to collect or write is swallowed,
    /// since losing a window position must not stop the close.
    /// </summary>
    private void SaveMonitorWindowBounds()
    {
        if (_monitorWindows.Count == 0) return;
        try
        {
            var collected = new List<(int I, string S)>();
            for (int i = 0; i < _monitorWindows.Count; i++)
            {
                var w = _monitorWindows[i];
                // Fullscreen windows save their restore rect; otherwise RestoreBounds.
                Rect b;
                // A fullscreen window saves the windowed rect held in Tag, so restoring reopens it
                // at its old place and then goes fullscreen again.
                bool isFs = w.Tag is Rect;
                if (w.Tag is Rect pre) b = pre;
                else if (w.WindowState != WindowState.Normal) b = w.RestoreBounds;
                else b = new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight);
                // A window too small to pass TryParseBounds is not saved.
                if (b.Width < 100 || b.Height < 100) continue;
                collected.Add((i, string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0},{1},{2},{3},{4}", b.Left, b.Top, b.Width, b.Height, isFs ? 1 : 0)));
            }
            if (collected.Count == 0) return;
            TerminalManager.Services.SettingsWriteFailures.TryUpdateQuiet(settings =>
            {
                // Размер списка фиксирует mapping окно→монитор; пробелы в нём
                // честны (окно не менялось), срезать хвост — нельзя.
                foreach (var (i, s) in collected)
                {
                    // Pads missing slots with empty strings, which TryParseBounds rejects, so
                    // positions keep their window index.
                    while (settings.RdpMonitorWindowBounds.Count <= i)
                        settings.RdpMonitorWindowBounds.Add("");
                    settings.RdpMonitorWindowBounds[i] = s;
                }
            }, "the places of the monitor windows");
        }
        catch { }
    }


    /// <summary>
    /// Tag holds the windowed rectangle while fullscreen; its presence is what marks the window as
    /// fullscreen.
    /// </summary>
    private static void ToggleMonitorFullscreen(Window win)
    {
        // The windowed rect is kept in Tag while fullscreen and restored from it.
        if (win.Tag is Rect r)
        {
            win.Tag = null;
            win.Topmost = false;
            win.WindowStyle = WindowStyle.SingleBorderWindow;
            win.ResizeMode = ResizeMode.CanResize;
            win.WindowState = WindowState.Normal;
            win.Left = r.Left; win.Top = r.Top;
            win.Width = r.Width; win.Height = r.Height;
        }
        else
        {
            win.Tag = new Rect(win.Left, win.Top,
                win.ActualWidth, win.ActualHeight);
            // The handle is forced into existence so the screen under the window can be looked up.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(win).EnsureHandle();
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            var d = VisualTreeHelper.GetDpi(win);
            win.WindowState = WindowState.Normal;
            win.WindowStyle = WindowStyle.None;
            win.ResizeMode = ResizeMode.NoResize;
            // Screen bounds are in device pixels and are divided by the window's DPI to get WPF's
            // DIP coordinates.
            win.Left = screen.Bounds.Left / d.DpiScaleX;
            win.Top = screen.Bounds.Top / d.DpiScaleY;
            win.Width = screen.Bounds.Width / d.DpiScaleX;
            win.Height = screen.Bounds.Height / d.DpiScaleY;
            win.Topmost = true;
        }
    }

    /// <summary>
    /// Rebuilds the fixed layout from the real sizes: the primary from this control, each secondary
    /// from its window's content. The monitors are laid left to right and the layout is sent with
    /// the primary at the origin.
    /// </summary>
    private void DoMultimonRelayout()
    {
        if (!_multimon || _session is not { } s || _disposed || _sentLayout.Length == 0)
        {
            AppLog.Write("rdp", $"relayout skip: multimon={_multimon} sess={_session != null} disp={_disposed} layout={_sentLayout.Length}");
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);

        // per-monitor size in physical px
        var sizes = new (int w, int h)[_sentLayout.Length];
        // Starts from the sizes last sent, so a monitor without a window keeps its old size.
        for (int i = 0; i < _sentLayout.Length; i++) sizes[i] = (_sentLayout[i].W, _sentLayout[i].H);
        int pi = Array.FindIndex(_sentLayout, mm => mm.IsPrimary != 0);
        if (pi < 0) pi = 0;
        // The primary's size always comes from this control, in device pixels.
        sizes[pi] = MonitorSize(ActualWidth, ActualHeight, dpi);
        for (int idx = 0; idx < _monitorWindows.Count && idx < _monWinIdx.Count; idx++)
        {
            int mi = _monWinIdx[idx];
            // The window's content is the Canvas; its actual size leaves out the title bar and
            // borders. Until laid out, the window's own size stands in.
            var img = (_monitorWindows[idx].Content as FrameworkElement);
            var wd = VisualTreeHelper.GetDpi(_monitorWindows[idx]);
            sizes[mi] = MonitorSize(
                img?.ActualWidth ?? _monitorWindows[idx].Width,
                img?.ActualHeight ?? _monitorWindows[idx].Height,
                wd);
        }

        // lay out a virtual desktop left to right
        var nm = new RenlaNiaMonitor[_sentLayout.Length];
        // Lays the monitors out in one row with no gaps. For example, widths 1920 and 1280 give X
        // 0 and 1920, and the frame is 3200 wide.
        int vx = 0;
        for (int i = 0; i < _sentLayout.Length; i++)
        {
            nm[i] = new RenlaNiaMonitor
            {
                X = vx, Y = 0,
                W = sizes[i].w, H = sizes[i].h,
                IsPrimary = _sentLayout[i].IsPrimary,
            };
            vx += sizes[i].w;
        }

        // normalize: primary origin = (0,0)
        int px = nm[pi].X, py = nm[pi].Y;
        // Moves the origin to the primary. In the example with the second monitor primary, the
        // engine gets X -1920 and 0.
        var dc = new RenlaNiaMonitor[nm.Length];
        for (int i = 0; i < nm.Length; i++)
            dc[i] = new RenlaNiaMonitor
            {
                X = nm[i].X - px, Y = nm[i].Y - py,
                W = nm[i].W, H = nm[i].H,
                IsPrimary = nm[i].IsPrimary,
            };

        // The engine gets the primary-origin layout, while _sentLayout keeps the row positions
        // starting at 0, which are pixel offsets into the frame bitmap.
        bool ok = s.ResizeMonitors(dc);
        AppLog.Write("rdp", $"multimon relayout -> {nm.Length} monitors, fb width {vx}, dc=[" +
            string.Join(" ", dc.Select(mm => $"{mm.W}x{mm.H}@{mm.X}" + (mm.IsPrimary != 0 ? "P" : ""))) + $"], sent={ok}");
        if (ok)
        {
            _sentLayout = nm;
            // Slices are recropped only when Pump swaps in the first finished frame at the new
            // size.
            _mmRecropPending = true;  // recrop once the engine delivers the new frame
            _mmRelayoutRetries = 0;
        }
        else if (_mmRelayoutRetries < 15)
        {
            // Engine rejected the layout; try again on the next debounce cycle.
            _mmRelayoutRetries++;
            _mmResize.Stop();
            _mmResize.Start();
        }
    }

    /// Re-crops monitorWindows Images after engine confirms a new layout
    /// rather than optimistically at DesktopResize time.
    private void RecropMonitors()
    {
        // Nothing to crop before a layout is known.
        if (_sentLayout.Length == 0) return;
        int pi = Array.FindIndex(_sentLayout, mm => mm.IsPrimary != 0);
        if (pi < 0) pi = 0;
        // The primary's new offset also moves ToRemote's mapping for this control.
        _viewOffsetX = _sentLayout[pi].X; _viewOffsetY = _sentLayout[pi].Y;
        _viewW = _sentLayout[pi].W; _viewH = _sentLayout[pi].H;
        FitSliceToMonitor(_image, _sentLayout[pi].X, _sentLayout[pi].Y,
            VisualTreeHelper.GetDpi(this));
        for (int idx = 0; idx < _monitorWindows.Count && idx < _monWinIdx.Count; idx++)
        {
            int mi = _monWinIdx[idx];
            // Windows whose monitor is no longer in the layout, or whose content is not the
            // expected Canvas and Image, are skipped.
            if (mi >= _sentLayout.Length) continue;
            var canvas = _monitorWindows[idx].Content as Canvas;
            if (canvas == null || canvas.Children.Count == 0) continue;
            if (canvas.Children[0] is not Image img) continue;
            FitSliceToMonitor(img, _sentLayout[mi].X, _sentLayout[mi].Y,
                VisualTreeHelper.GetDpi(_monitorWindows[idx]));
        }
    }

    /// <summary>
    /// Points are taken relative to an element, so the same mapping serves WPF mouse events and the
    /// screen point of the horizontal wheel hook.
    /// </summary>
    private (int x, int y) ToRemote(MouseEventArgs e)
        => ToRemote(rel => e.GetPosition(rel));

    /// Maps a local point (asked of an ancestor visual) to a remote position.
    private (int x, int y) ToRemote(Func<IInputElement, Point> at)
    {
        // Without a frame there is no coordinate space, and the origin is returned.
        int imgPx = _bmp?.PixelWidth ?? 0, imgPy = _bmp?.PixelHeight ?? 0;
        if (imgPx <= 0 || imgPy <= 0) return (0, 0);
        // Multi-monitor: primary offset plus the point in device pixels of the picture slot.
        if (_multimon)
        {
            var pos = at(_pictureSlot);
            var dpi = VisualTreeHelper.GetDpi(this);
            return (
                (int)Math.Clamp(_viewOffsetX + pos.X * dpi.DpiScaleX, 0, imgPx - 1),
                (int)Math.Clamp(_viewOffsetY + pos.Y * dpi.DpiScaleY, 0, imgPy - 1));
        }
        // Single monitor: scales across the stretched image. For example, 400 DIP on an 800-DIP
        // image over a 1600-pixel frame gives 800.
        var p = at(_image);
        if (_image.ActualWidth < 1 || _image.ActualHeight < 1) return (0, 0);
        return (
            (int)Math.Clamp(p.X * imgPx / _image.ActualWidth, 0, imgPx - 1),
            (int)Math.Clamp(p.Y * imgPy / _image.ActualHeight, 0, imgPy - 1));
    }

    /// <summary>
    /// Engine button numbers: 1 left, 2 middle, 3 right; 0 means not forwarded.
    /// </summary>
    private static int ButtonOf(MouseButton b) => b switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 3,
        _ => 0,
    };


    /// <summary>
    /// Moves are dropped until the picture gate shows a picture, so nothing is sent over the
    /// waiting card.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_session == null || !_picture.PictureShown) return;
        var (x, y) = ToRemote(e);
        long t0 = Stopwatch.GetTimestamp();
        _session.MouseMove(x, y);
        NoteNativeHold(t0);
    }

    /// <summary>
    /// Focus is taken even before a picture is shown, so keyboard input goes to this control after
    /// any click.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (_session == null || !_picture.PictureShown) return;
        int b = ButtonOf(e.ChangedButton);
        if (b == 0) return;
        // Capture keeps the drag going when the pointer leaves the control.
        CaptureMouse();
        var (x, y) = ToRemote(e);
        long t0 = Stopwatch.GetTimestamp();
        _session.MouseButton(b, true, x, y);
        NoteNativeHold(t0);
        e.Handled = true;
    }

    /// <summary>
    /// Releases are sent without the PictureShown check, so a press is never left without its
    /// release.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_session == null) return;
        int b = ButtonOf(e.ChangedButton);
        if (b == 0) return;
        // Capture is kept while any button is still down.
        if (e.LeftButton != MouseButtonState.Pressed && e.MiddleButton != MouseButtonState.Pressed
            && e.RightButton != MouseButtonState.Pressed)
            ReleaseMouseCapture();
        var (x, y) = ToRemote(e);
        long t0 = Stopwatch.GetTimestamp();
        _session.MouseButton(b, false, x, y);
        NoteNativeHold(t0);
        e.Handled = true;
    }

    /// <summary>
    /// Each whole notch the accumulator gives goes to the engine as its own ±120 step; a delta
    /// below a notch is kept for the next call.
    /// </summary>
    private void SendWheel(int delta, int x, int y, bool horizontal = false)
    {
        var s = _session;
        if (s == null) return;
        int notches = (horizontal ? _hwheel : _wheel).Add(delta);
        for (int n = Math.Abs(notches); n > 0; n--)
            s.MouseWheel(notches > 0 ? 120 : -120, horizontal, x, y);
    }

    /// <summary>
    /// Hooks the window this control sits in; reloading into the same window keeps the existing
    /// hook, and a new window moves it.
    /// </summary>
    private void AttachHorizontalWheel()
    {
        var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
        if (ReferenceEquals(source, _hwheelSource)) return;
        DetachHorizontalWheel();
        _hwheelSource = source;
        source?.AddHook(HorizontalWheelHook);
    }

    private void DetachHorizontalWheel()
    {
        _hwheelSource?.RemoveHook(HorizontalWheelHook);
        _hwheelSource = null;
    }

    /// <summary>
    /// Handles horizontal wheel messages only while the pointer is over this control and a picture
    /// is shown; others pass through unhandled.
    /// </summary>
    private IntPtr HorizontalWheelHook(
        IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_MOUSEHWHEEL || _session == null || !_picture.PictureShown
            || !IsMouseOver)
            return IntPtr.Zero;
        // lParam carries signed 16-bit screen coordinates in its low and high words; the casts
        // keep negative values from monitors left of or above the main one.
        long p = lParam.ToInt64();
        var screen = new Point(unchecked((short)(p & 0xffff)), unchecked((short)((p >> 16) & 0xffff)));
        var (x, y) = ToRemote(rel => ((Visual)rel).PointFromScreen(screen));
        long t0 = Stopwatch.GetTimestamp();
        // DeltaOf takes the wheel delta from wParam; handled stops the window acting on the
        // message too.
        SendWheel(RdpWheel.DeltaOf(wParam.ToInt64()), x, y, horizontal: true);
        NoteNativeHold(t0);
        handled = true;
        return IntPtr.Zero;
    }

    /// <summary>
    /// Marked handled so an enclosing scroll viewer does not also scroll.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_session == null || !_picture.PictureShown) return;
        var (x, y) = ToRemote(e);
        long t0 = Stopwatch.GetTimestamp();
        SendWheel(e.Delta, x, y);
        NoteNativeHold(t0);
        e.Handled = true;
    }

    /// <summary>
    /// The preview events take keys before WPF's own handling, such as Tab navigation and access
    /// keys.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e) => HandleKey(e, true);
    protected override void OnPreviewKeyUp(KeyEventArgs e) => HandleKey(e, false);

    /// <summary>
    /// Turns the WPF key into a scan code with an extended flag and sends it. Keys without a
    /// virtual key or scan code are not forwarded and stay unhandled.
    /// </summary>
    private void HandleKey(KeyEventArgs e, bool down)
    {
        if (_session == null) return;

        // Alt/F10 arrive as SystemKey while the rest keep their own value.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Keys consumed by an input method are left to it.
        if (key is Key.ImeProcessed or Key.None) return;

        // Key → PS/2 scan code. The low byte alone is ambiguous (Delete and
        // KP_Decimal are both 0x53, PrintScreen and KP_Multiply both 0x37), so the extended bit is
        // kept; IBM PC/AT scan code set 1.
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0) return;
        // For example, Delete maps with an extended prefix and leaves 0x53 plus the flag, while
        // the keypad decimal maps to plain 0x53; the flag alone tells them apart.
        uint code = MapVirtualKeyW((uint)vk, 4);   // MAPVK_VK_TO_VSC_EX
        bool ext = (code & 0xE000) != 0 || ExtendedKeys.Contains(key);
        code &= 0xFF;
        if (code == 0) return;                     

        long t0 = Stopwatch.GetTimestamp();
        _session.KeyScancode(code, ext, down);
        NoteNativeHold(t0);
        // Handled so WPF does not act on keys meant for the remote side.
        e.Handled = true;
    }


    /// Pixel size of the current remote frame.
    public (int Width, int Height) FrameSize
        => (_bmp?.PixelWidth ?? 0, _bmp?.PixelHeight ?? 0);

    /// PNG of the current image.
    public byte[]? CapturePng()
    {
        // Re-invokes itself on the dispatcher, since the bitmap belongs to that thread.
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(CapturePng);
        if (_bmp == null || _disposed) return null;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(_bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Coordinates are frame pixels and must lie inside the current frame. Any button name other
    /// than right or middle clicks left.
    /// </summary>
    public bool AiClick(int x, int y, string button)
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(() => AiClick(x, y, button));
        if (_session == null || _bmp == null || x < 0 || y < 0
            || x >= _bmp.PixelWidth || y >= _bmp.PixelHeight) return false;
        // The pointer is moved first, so the press lands where the click is aimed.
        int b = button.ToLowerInvariant() switch { "right" => 3, "middle" => 2, _ => 1 };
        _session.MouseMove(x, y);
        _session.MouseButton(b, true, x, y);
        _session.MouseButton(b, false, x, y);
        return true;
    }

    /// Types text through Unicode events. Bounded before it reaches the wire.
    public bool AiTypeText(string text)
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(() => AiTypeText(text));
        // Text longer than 16,384 characters is refused whole, not cut.
        if (_session == null || text.Length > 16_384) return false;
        foreach (char ch in text)
        {
            // Each UTF-16 char is sent as its own press and release, so a surrogate pair goes as
            // two units.
            _session.KeyUnicode(ch, true);
            _session.KeyUnicode(ch, false);
        }
        return true;
    }

    /// Presses a bounded hotkey chord through ordinary scan-code key events.
    public bool AiHotkey(IReadOnlyList<string> keys)
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(() => AiHotkey(keys));
        // One to five keys; any unknown name refuses the whole chord before anything is sent.
        if (_session == null || keys.Count is 0 or > 5) return false;
        var resolved = new List<Key>();
        foreach (var raw in keys)
        {
            // Common names map to the left-hand modifiers; anything else is parsed as a WPF Key
            // name, ignoring case.
            var key = raw.Trim().ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => Key.LeftCtrl, "ALT" => Key.LeftAlt,
                "SHIFT" => Key.LeftShift, "WINDOWS" or "WIN" => Key.LWin,
                "ESC" or "ESCAPE" => Key.Escape, "ENTER" or "RETURN" => Key.Enter,
                "DEL" or "DELETE" => Key.Delete,
                _ => Enum.TryParse<Key>(raw, true, out var parsed) ? parsed : Key.None,
            };
            if (key == Key.None) return false;
            resolved.Add(key);
        }
        // Presses in order and releases in reverse, for example ctrl, shift, esc gives Ctrl,
        // Shift, Esc down, then Esc, Shift, Ctrl up.
        foreach (var k in resolved) SendAiKey(k, true);
        for (int i = resolved.Count - 1; i >= 0; i--) SendAiKey(resolved[i], false);
        return true;
    }

    /// <summary>
    /// Same scan-code mapping as HandleKey; keys without a scan code are skipped silently.
    /// </summary>
    private void SendAiKey(Key key, bool down)
    {
        uint code = MapVirtualKeyW((uint)KeyInterop.VirtualKeyFromKey(key), 4);
        bool ext = (code & 0xE000) != 0 || ExtendedKeys.Contains(key);
        code &= 0xFF;
        if (code != 0)
        {
            _session?.KeyScancode(code, ext, down);
        }
    }

    /// <summary>
    /// False for an empty or unreadable clipboard, and for secret-looking content unless this
    /// session may receive secrets.
    /// </summary>
    private bool ClipboardContentSendable()
    {
        try
        {
            if (System.Windows.Clipboard.GetDataObject() == null)
                return false;
            return _secretsToRemoteAllowed || !ClipboardHelper.HoldsSecret();
        }
        catch
        {
            // Другой процесс держит буфер — не бросаем Focus ради этого.
            return false;
        }
    }

    /// <summary>
    /// On focus gain the remote lock keys are set to the local toggles, then local text and files
    /// are offered to the remote clipboard.
    /// </summary>
    private void OnGotFocus()
    {
        var s = _session;
        if (s == null) return;
        // Bit 1 Scroll, 2 Num, 4 Caps; for example, Num and Caps on gives 6.
        uint toggles = 0;
        if ((GetKeyState(0x91) & 1) != 0) toggles |= 1;   // VK_SCROLL
        if ((GetKeyState(0x90) & 1) != 0) toggles |= 2;   // VK_NUMLOCK
        if ((GetKeyState(0x14) & 1) != 0) toggles |= 4;   // VK_CAPITAL
        s.SyncLockKeys(toggles);
        if (_clipboardEnabled)
        {
            try
            {
                // Text is sent only when it differs from the last exchange, so refocusing does not
                // resend the same copy.
                string? text = ClipboardContentSendable()
                    ? System.Windows.Clipboard.GetText()
                    : null;
                if (!string.IsNullOrEmpty(text) && text != _lastClipboardSync)
                {
                    _lastClipboardSync = text;
                    s.SetClipboardText(text);
                }
            }
            catch { }
        }
        if (_clipboardEnabled && s.FilesSupported)
        {
            try
            {
                // Read before the data, so any later clipboard change has a newer generation and
                // makes ClipboardWatchTick withdraw the announcement.
                uint generation = GetClipboardSequenceNumber();
                var data = IsAnyPublishedFileObjectOnClipboard()
                ? null  // ours — coming back in is a loop
                : System.Windows.Clipboard.GetDataObject();
                // Only a non-empty file drop list is announced; a file list this app published is
                // never read back.
                if (data?.GetDataPresent(System.Windows.DataFormats.FileDrop) == true
                    && data.GetData(System.Windows.DataFormats.FileDrop)
                        is string[] { Length: > 0 } roots)
                {
                    // The roots are cloned so the background enumeration owns its own array.
                    AnnounceLocalFiles(s, (string[])roots.Clone(), generation);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Numbers the announcements; only the newest one may take effect.
    /// </summary>
    private int _localAnnounceSeq;

    /// <summary>
    /// Enumerates the files on the thread pool, then applies the result on the dispatcher only if
    /// it is still the newest, the session is the same and the control is alive.
    /// </summary>
    private void AnnounceLocalFiles(RenlaNiaSession session,
        string[] roots, uint clipboardGeneration)
    {
        int seq = ++_localAnnounceSeq;
        _ = Task.Run(() =>
        {
            RenlaNiaFileEntry[]? entries = null; string? failure = null;
            try { entries = LocalFileEnumerator.Enumerate(roots); }
            catch (Exception ex) { failure = ex.Message; }
            Dispatcher.BeginInvoke(() =>
            {
                if (_disposed || seq != _localAnnounceSeq
                    || !ReferenceEquals(_session, session)) return;
                try
                {
                    // A failed enumeration withdraws the earlier announcement rather than leaving
                    // stale files on offer.
                    if (entries == null)
                    {
                        AppLog.Write("rdp", "clipboard: could not enumerate the local file " +
                            "selection, retracting the previous one — " + failure);
                        RetractLocalFiles(session);
                        return;
                    }
                    // The worker is created once per session and rebound with each new selection
                    // and generation.
                    _outgoing ??= new OutgoingFileWorker(session, entries, roots,
                        clipboardGeneration, AskLocalFileConsent);
                    _outgoing.Rebind(entries, roots, clipboardGeneration);
                    // After the user refused this session the files, they are not offered again.
                    if (_outgoing.SelectionRefused)
                    {
                        AppLog.Write("rdp", "clipboard: this session was refused the copied " +
                            "files — not announcing them again");
                        RetractLocalFiles(session);
                        return;
                    }
                    // The watch timer then checks every two seconds whether the files are still on
                    // the clipboard.
                    session.SetLocalFiles(entries);
                    _localFilesAnnounced = true;
                    _announcedClipboardSeq = clipboardGeneration;
                    _clipboardWatch.Start();
                }
                catch (Exception ex)
                {
                    AppLog.Write("rdp", "clipboard: announcing the local selection failed — " +
                        ex.Message);
                }
            });
        });
    }

    /// Asks the user whether the remote session may fetch an announced local file
    /// selection — never proceeds on a question that could not actually be asked.
    /// Every abandonment path (session gone, dialog refused to open, dialog
    /// closed some other way, or the outgoing worker itself abandoned the
    /// consent) cancels the question rather than leaving a modal dialog walking
    /// its OWN tree through a control nothing references any more.
    private bool AskLocalFileConsent(int itemCount, CancellationToken abandon)
    {
        // Must be called off the dispatcher thread: it blocks until a dialog shown through the
        // dispatcher answers, or until abandoned.
        if (_disposed) return false;
        var session = _session;
        if (session is null) return false;

        var ask = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        TerminalManager.Views.MessageDialog? dialog = null;

        // Abandoning the wait tells the open dialog to go too, not only the
        // waiting worker — otherwise exactly the reported shape: a modal dialog
        // with no connection behind it, closing by itself when something else
        // closes, walking into a window partway through being destroyed.
        using var on_abandoned = abandon.Register(() =>
        {
            try { _ = Dispatcher.BeginInvoke(() =>
            {
                try { dialog?.Close(); } catch { }
            }); } catch { }
        });

        DispatcherOperation operation;
        try
        {
            operation = Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Checked again inside the dispatched call, since the session may have ended
                    // or the wait been abandoned while the call was queued.
                    if (_disposed || !ReferenceEquals(_session, session)
                        || abandon.IsCancellationRequested)
                    {
                        ask.TrySetResult(false);
                        return;
                    }
                    dialog = BuildLocalFileConsentDialog(itemCount);
                    // ShowDialog runs a nested message loop, so Pump and other handlers keep
                    // running while the question is open.
                    dialog.ShowDialog();
                    bool allowed =
                        dialog.Result == System.Windows.MessageBoxResult.Yes;
                    // An answer given after the session ended or changed counts as no.
                    if (_disposed || !ReferenceEquals(_session, session))
                    {
                        ask.TrySetResult(false);
                        return;
                    }
                    // A refusal also withdraws the announcement.
                    if (!allowed) RetractLocalFiles(session);
                    ask.TrySetResult(allowed);
                }
                catch (Exception ex)
                {
                    AppLog.Write("rdp",
                        "clipboard: the local file consent question failed — " + ex.Message);
                    ask.TrySetResult(false);
                }
            });
        }
        catch (Exception ex)
        {
            AppLog.Write("rdp",
                "clipboard: could not ask about the local file selection — " + ex.Message);
            return false;
        }

        // A dispatcher operation that never ran (aborted at shutdown) answers no.
        _ = operation.Task.ContinueWith(finished =>
        {
            if (finished.Status != TaskStatus.RanToCompletion) ask.TrySetResult(false);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        // Wait throws when abandoned, and that path answers no.
        try { ask.Task.Wait(abandon); }   // disposes the open question when abandoned
        catch (Exception ex)
        {
            AppLog.Write("rdp",
                "clipboard: abandoned the local file consent question — " + ex.Message);
            return false;
        }
        return ask.Task.Status == TaskStatus.RanToCompletion && ask.Task.Result;
    }

    /// <summary>
    /// Builds a Yes/No warning with singular or plural text. No button is default, and the No
    /// button takes focus, so Enter alone cannot grant access.
    /// </summary>
    private TerminalManager.Views.MessageDialog BuildLocalFileConsentDialog(int itemCount)
    {
        var text = TerminalManager.Localization.LocalizationService.N(
            "Let this remote session read the {0} item you copied?\n\nThe server is " +
            "asking for its contents. If you allow it, this host can read everything " +
            "in that selection — including every file inside a copied folder — for as " +
            "long as that file stays on the clipboard, whether or not you paste " +
            "anything. Allow this only if you are pasting this file into this session." +
            "|Let this remote session read the {0} items you copied?\n\nThe server is " +
            "asking for their contents. If you allow it, this host can read everything " +
            "in that selection — including every file inside a copied folder — for as " +
            "long as those files stay on the clipboard, whether or not you paste " +
            "anything. Allow this only if you are pasting these files into this " +
            "session.",
            itemCount);
        var dialog = new TerminalManager.Views.MessageDialog(
            text,
            TerminalManager.Localization.LocalizationService.T("Clipboard"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        var window = System.Windows.Window.GetWindow(this);
        // Owned by this control's window when it is loaded; otherwise centred on the screen.
        if (window != null && window.IsLoaded) dialog.Owner = window;
        else dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        System.Windows.Controls.Button? no = null;
        foreach (var child in dialog.ButtonsPanel.Children)
        {
            if (child is not System.Windows.Controls.Button b) continue;
            b.IsDefault = false;   // a dialog opened from a paste must never be one Enter can accept
            if (b.IsCancel) no = b;
        }
        dialog.Loaded += (_, _) =>
            (no as System.Windows.UIElement)?.Focus();
        return dialog;
    }

    /// <summary>
    /// Stops the watch and tells both the engine and the outgoing worker that nothing is on offer;
    /// a failure is only logged.
    /// </summary>
    private void RetractLocalFiles(RenlaNiaSession session)
    {
        _clipboardWatch.Stop();
        _localFilesAnnounced = false;
        try
        {
            var none = Array.Empty<RenlaNiaFileEntry>();
            session.SetLocalFiles(none);
            _outgoing?.Rebind(none, Array.Empty<string>(), 0);
        }
        catch (Exception ex)
        {
            AppLog.Write("rdp", "clipboard: withdrawing the local selection failed — " + ex.Message);
        }
    }

    /// Retracts an announcement once the files stop being on the local
    /// clipboard. The announcement says what the user put there; when they move
    /// on they may not have any intention of completing the remote paste, and
    /// holding onto the authority to read those files is not something to keep
    /// indefinitely on their behalf.
    private void ClipboardWatchTick()
    {
        // For example, announced at generation 41 with the clipboard now at 42 and no granted read
        // running: the files are withdrawn. With a granted read still running, they stay until a
        // later tick.
        var session = _session;
        if (_disposed || session == null || !_localFilesAnnounced)
        {
            _clipboardWatch.Stop();
            return;
        }
        // A read already granted and still running keeps the announcement.
        if (!ShouldWithdrawAnnouncement(
            _announcedClipboardSeq, GetClipboardSequenceNumber(),
            () => _outgoing?.GrantedReadInFlight() == true))
        {
            // The announcement stays while the clipboard is unchanged or a granted read is still
            // running.
            return;
        }
        AppLog.Write("rdp", "clipboard: the copied files left the clipboard — " +
            "withdrawing the announcement");
        RetractLocalFiles(session);
    }

    /// True only while the clipboard generation changed AND this session has no
    /// granted read in flight.
    internal static bool ShouldWithdrawAnnouncement(
        uint announcedGeneration, uint currentGeneration,
        Func<bool> grantedReadInFlight)
        => announcedGeneration != currentGeneration && !grantedReadInFlight();

    /// True if any object published to the clipboard is still the current
    /// one; entries whose object is gone are dropped on the way.
    private static bool IsAnyPublishedFileObjectOnClipboard()
    {
        // Locked because the list is shared by every control.
        lock (PublishedFileObjects)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = PublishedFileObjects.Count - 1; i >= 0; i--)
            {
                if (!PublishedFileObjects[i].TryGetTarget(out var published))
                    PublishedFileObjects.RemoveAt(i);     // garbage — dead entry
                else if (OleIsCurrentClipboard(published) == 0)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a weak reference only; the list never keeps a killed object alive.
    /// </summary>
    private static void RememberPublishedFileObject(RdpFileDataObject published)
    {
        lock (PublishedFileObjects)
            PublishedFileObjects.Add(
                new System.WeakReference<RdpFileDataObject>(published));
    }

    public void RefreshDisplay() => RefreshDisplay(false);
    public void RefreshDisplay(bool forceDynamicResize)
    {
        // Without force the resize goes through the 250 ms debounce.
        if (forceDynamicResize) ApplySize(); else _resizeDebounce.Start();
    }
    /// <summary>
    /// Disconnecting is the same as disposing; the control cannot reconnect afterwards.
    /// </summary>
    public void Disconnect() => Dispose();

    /// <summary>
    /// Runs on the dispatcher. Timers, cursor and windows are cleaned up at once; clipboard release
    /// and native disposal run on a tracked background task.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _pump.Stop();
        // Reset first so the control stops showing a shape from an engine that is going away.
        Cursor = null;   // Arrow = inherit; the dying engine leaves a stale shape here
        _remoteCursor?.Dispose();
        _remoteCursor = null;
        _resizeDebounce.Stop();
        _mmResize.Stop();
        _clipboardWatch.Stop();
        // A ConnectAsync still waiting on the handshake sees its task cancelled.
        _connectTcs?.TrySetCanceled();
        // Saved before the windows close, while their bounds and fullscreen Tag are still
        // readable.
        SaveMonitorWindowBounds();

        // Each window's Closed handler returns early because _disposed is already set.
        foreach (var win in _monitorWindows)
            try { win.Close(); } catch { }
        _monitorWindows.Clear();
        _monWinIdx.Clear();

        // Disown the clipboard and fence off every outgoing file read BEFORE the
        // native session goes away, so no remote paste reaches freed memory.
        var s = _session;
        // Detached at once so Pump, input and clipboard handlers stop using the session.
        _session = null;
        // The session is disposed only after the clipboard owner thread stops; if that thread does
        // not stop in time, disposal is deferred to a separate task instead.
        var teardown = Task.Run(() =>
        {
            bool ownerQuiesced;
            try { ownerQuiesced = ReleaseClipboardOwnership(); }
            catch (Exception ex)
            {
                AppLog.Write("rdp",
                    "clipboard: releasing ownership during tab close failed — " + ex.Message);
                ownerQuiesced = false;
            }
            if (s == null) return;
            // brdp_close is a native free of the handle the thread reads per
            // PDU.  Disposing on that shutdown failure would turn an honest
            // resource-busy close into a use-after-free.
            if (ownerQuiesced)
            {
                try { s.Dispose(); }
                catch (Exception ex)
                {
                    AppLog.Write("rdp", "session dispose failed — " + ex.Message);
                }
            }
            else { AppLog.Write("rdp", "clipboard: owner thread did not stop " +
                "within its join timeout while a tab was closing — deferring the " +
                "RDP session's Dispose (brdp_close) instead of closing its handle " +
                "under a possibly still-in-flight file read"); DisposeAfterOwnerThreadSettles(s); }
        });
        // Added before the continuation is attached, so even a teardown that has already finished
        // is removed again.
        PendingTeardowns[teardown] = 0;
        _ = teardown.ContinueWith(t => PendingTeardowns.TryRemove(t, out _), TaskScheduler.Default);
    }

    /// Полное release clipboard ownership: owner thread + file offer.
    /// Разъединён с r.Stop вызовами, чтобы вызывающий код мог упорядочить
    /// await вместе с session close.
    internal bool ReleaseClipboardOwnership()
    {
        // All steps run even when the first fails; the result is true only if the worker and the
        // owner thread both stopped.
        var stopResult = _outgoing?.Stop() ?? true;
        _outgoing = null;
        // The clipboard is cleared only when it still holds this control's content, so a later
        // copy by the user is kept.
        _clipboardOwner.ClearIfOurs();
        _fileObject?.Kill();
        _fileObject = null;
        bool ownerResult = _clipboardOwner.Stop();
        return stopResult && ownerResult;
    }

    /// <summary>
    /// Waits for nothing itself: it disposes on a separate task and logs a failure.
    /// </summary>
    private static void DisposeAfterOwnerThreadSettles(RenlaNiaSession session)
    {
        _ = Task.Run(() =>
        {
            try { session.Dispose(); }
            catch (Exception ex)
            {
                AppLog.Write("rdp", "clipboard: deferred session dispose " +
                    "(after the owner thread's stop timed out) " +
                    "failed — " + ex.Message);
            }
        });
    }

    // One teardown task per closed tab; app exit waits on the ones still running.
    private static readonly ConcurrentDictionary<Task, byte> PendingTeardowns = new();

    /// <summary>
    /// Waits up to the timeout for the teardowns still running at exit; the keys are copied first
    /// so finishing tasks can remove themselves meanwhile.
    /// </summary>
    internal static void WaitForPendingTeardowns(TimeSpan timeout)
    {
        var pending = PendingTeardowns.Keys.ToArray();
        if (pending.Length == 0) return;
        try { Task.WaitAll(pending, timeout); }
        catch (Exception ex)
        {
            AppLog.Write("rdp", "clipboard: waiting for tab teardowns at exit — " + ex.Message);
        }
    }
}
