using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Views;
using NAudio.CoreAudioApi;
using WelbeNo.Core;
using WpfControl = System.Windows.Controls.UserControl;
using WpfClipboard = System.Windows.Clipboard;
using WpfGrid = System.Windows.Controls.Grid;

namespace TerminalManager.Controls;

/// <summary>
/// One AppleRD tab: connects through <see cref="ArdSession"/>, shows the Mac's picture in an
/// <see cref="ArdVideoHost"/> (decoded High Performance tiles, or the standard route's framebuffer),
/// plays its audio, and sends pointer, keys, scrolling, clipboard and size changes back. A
/// <see cref="StageCard"/> says what the connect is waiting for until the first picture arrives.
/// </summary>
public sealed class ArdControl : WpfControl, IDisposable
{
    /// <summary>
    /// A resize goes to the Mac only after 400 ms with no further size change.
    /// </summary>
    private const int ResizeSettleMs = 400;
    private readonly WpfGrid _root = new();
    private readonly ArdVideoHost _video = new();
    private readonly StageCard _stage = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ArdKeyboard _keyboard;
    private readonly AppleCursorCache _cursors = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly WheelScrollPolicy _wheel = new();
    private readonly WheelScrollPolicy _horizontalWheel = new();
    // Sends leave in the order the input arrived.
    private readonly Channel<Func<AppleSession, CancellationToken, Task>> _sends =
        Channel.CreateUnbounded<Func<AppleSession, CancellationToken, Task>>(new UnboundedChannelOptions { SingleReader = true });
    private ArdSession? _session;
    private ArdAudioPlayback? _audio;
    private MMDeviceEnumerator? _devices;
    private MMDeviceNotificationClient? _deviceWatch;
    private ArdOptions _options = new();
    private FramebufferSurface? _surface;
    private AdaptiveCanvasInfo? _canvas;
    private DispatcherTimer? _resizeTimer;
    private DispatcherTimer? _overlayTimer;
    private DispatcherTimer? _ctrlTimer;
    /// <summary>
    /// The size and scale last asked of the Mac, either at connect or by the latest resize.
    /// </summary>
    private (int Width, int Height, double Scale) _requested;
    private long _lastResizeMs;
    /// <summary>
    /// Starts far in the past, so the time since the last input is huge before any input, and
    /// subtracting it from the clock cannot overflow.
    /// </summary>
    private long _lastInputMs = long.MinValue / 2;
    private byte _buttons;
    private bool _pictureShown;
    private bool _showOverlay;
    private string? _lastPushedClipboard;
    private string _user = "";
    /// <summary>
    /// 0 while open and 1 once shut down. It is an int so that Interlocked.Exchange lets only one
    /// caller claim the shutdown.
    /// </summary>
    private int _closed;

    /// <summary>"connecting", "connected" or "disconnected".</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Raised once when the session ends, with the reason for the user (null for an ordinary close).</summary>
    public event Action<string?>? Closed;

    public ArdControl()
    {
        _keyboard = new ArdKeyboard(ArdKeyboardOs.Read, ArdKeyboardOs.Compose, ArdKeyboardOs.Sides,
            ArdKeyboardOs.HasAltGr, null, RfbKeyTable.Apple);
        Background = Brushes.Black;
        Focusable = true;
        _root.Children.Add(_video);
        _root.Children.Add(_stage);
        Content = _root;
        _video.PointerInput += OnPointer;
        _video.KeyInput += OnKey;
        // Keys held when the video window loses focus would otherwise stay down on the Mac.
        _video.FocusLost += (_, _) => ReleaseHeldKeys();
        // Gaining focus offers the local clipboard to the Mac, if sending it is allowed.
        GotKeyboardFocus += (_, _) => PushLocalClipboard();
        LostKeyboardFocus += (_, e) =>
        {
            // Focus that moves to this control or one of its children counts as staying inside.
            var inside = e.NewFocus is Visual target && (target == this || IsAncestorOf(target));
            // The WPF focus loss is weighed against the native video window taking Win32 focus or
            // already holding it.
            if (ArdFocusRules.ReleaseOnWpfFocusLoss(inside, _video.IsTakingFocus, _video.Handle != 0 && GetFocus() == _video.Handle))
                ReleaseHeldKeys();
        };
        SizeChanged += (_, _) => ScheduleResize();
    }

    /// <summary>Cancelled when the tab closes or the session ends.</summary>
    public CancellationToken Lifetime => _lifetime.Token;

    /// <summary>True once connected over High Performance rather than the standard route.</summary>
    public bool OnHighPerformance { get; private set; }

    /// <summary>A private (darkened) screen was asked of an Intel Mac, which keeps its screen on.</summary>
    public bool IntelKeptScreenOn { get; private set; }

    /// <summary>Draws the stream's counters and recent events over the picture.</summary>
    public bool ShowDiagnosticsOverlay
    {
        get => _showOverlay;
        set
        {
            _showOverlay = value;
            if (!value)
            {
                _overlayTimer?.Stop();
                _video.SetOverlayText(null);
                return;
            }
            // The timer is created on the first show and only restarted after that. It ticks once
            // a second at Background priority.
            _overlayTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => UpdateOverlay(), Dispatcher);
            _overlayTimer.Start();
            // Drawn at once, rather than leaving the overlay empty until the first tick.
            UpdateOverlay();
        }
    }

    /// <summary>Shows what the connect is doing, until the first picture covers it.</summary>
    public void ShowStage(string text)
    {
        // The session-select wait calls this from the connect's thread, so the call is moved to
        // the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => ShowStage(text));
            return;
        }
        _stage.Text = text;
        // Whether the card shows depends on a picture having appeared, on the control being
        // closed, and on there being text.
        _stage.Visibility = ArdStageCardRules.BelongsOnScreen(_pictureShown, _closed != 0, !string.IsNullOrEmpty(text))
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Signs in at <paramref name="host"/>:<paramref name="port"/> (possibly a local tunnel) and starts
    /// the picture. The Mac's key is checked against what is trusted for
    /// <paramref name="identityHost"/>:<paramref name="identityPort"/>, the address the user knows it by.
    /// </summary>
    public async Task ConnectAsync(string host, int port, string? user, string? password, ArdOptions options,
        string identityHost, int identityPort, IPEndPoint? mediaEndpoint)
    {
        // A closed control cannot connect again, because its lifetime token is already cancelled.
        ObjectDisposedException.ThrowIf(_closed != 0, this);
        _options = options;
        _user = user ?? "";
        StatusChanged?.Invoke("connecting");
        ShowStage(LocalizationService.T("Connecting to the Mac…"));

        // Sizes go to the Mac in device pixels: at 150 % a tab of 1000 × 600 units asks for 1500 ×
        // 900.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        _requested = ArdAdvertiseSize.ChooseScaled(ActualWidth * dpi, ActualHeight * dpi,
            SystemParameters.PrimaryScreenWidth * dpi, SystemParameters.PrimaryScreenHeight * dpi, dpi, options.HiDpiScaling);
        var session = new ArdSession();
        // Stored before connecting, so a Shutdown during the connect still disposes the session.
        _session = session;
        var selection = new ArdSessionSelection(user ?? "", AskSessionSelectAsync,
            consoleUser => ShowStage(LocalizationService.T("Waiting for {0} to allow screen sharing…", consoleUser)));
        ArdRoute route;
        try
        {
            route = await session.ConnectAsync(host, port, user ?? "", password ?? "", options,
                _requested.Width, _requested.Height,
                (_, _, fingerprint, bits) => VerifyHost(identityHost, identityPort, fingerprint, bits),
                Lifetime, mediaEndpoint, _requested.Scale, selection);
            // A Mac without the user-name login gets nothing from this route.
            if (route == ArdRoute.RfbVnc)
                throw new InvalidOperationException(LocalizationService.T("This Mac offers no AppleRD sign-in; connect to it as a VNC connection instead."));
        }
        catch
        {
            // Only the status is reported here. The caller gets the exception, and nothing is torn
            // down in this method.
            StatusChanged?.Invoke("disconnected");
            throw;
        }

        var control = session.Control!;
        OnHighPerformance = route == ArdRoute.HighPerformance;
        // The connect's own size request counts as the latest resize when ArdResizePolicy decides
        // later.
        _lastResizeMs = _clock.ElapsedMilliseconds;
        if (session.Connection is { } connection)
        {
            _canvas = connection.Negotiation.Canvas;
            connection.Media.PlanesDecoded += OnPlanes;
            if (options.Audio) StartAudio(connection.Media);
            IntelKeptScreenOn = ArdOptions.NormalizeScreenMode(options.ScreenMode) == "private"
                                && AppleMacModel.IsIntel(connection.Media.MacModel);
        }
        else if (session.FramebufferStart is { } start)
        {
            // The standard route starts from the initial pixels and shows them in full at once, so
            // the stage card goes without waiting for an update.
            _surface = new FramebufferSurface(start.FirstRectangleWidth, start.FirstRectangleHeight, start.InitialPixels);
            _video.PresentFramebuffer(_surface.Pixels, _surface.Width, _surface.Height, 0, 0, _surface.Width, _surface.Height);
            PictureShown();
        }
        if (options.AcceptClipboard || options.SendClipboard)
            Enqueue((s, token) => s.SendClipboardEnableAsync(token));
        // Neither loop is awaited. A failure in either ends the session through Close.
        _ = Task.Run(() => SendLoopAsync(control));
        _ = RunAsync(control);
        StatusChanged?.Invoke("connected");
        AppLog.Write("ard", $"connected to {host}:{port} on {route}");
    }

    /// <summary>Ends the session with a reason for the user, as the Mac or the link ending it would.</summary>
    public void EndSession(string reason) => Close(reason);

    /// <summary>Runs on the connect's thread; the verifier brings its prompt to the UI thread itself.</summary>
    private ArdHostDecision VerifyHost(string identityHost, int identityPort, string fingerprint, int keySizeBits)
    {
        // The window is read on the UI thread, and the connect thread blocks until it has been
        // read.
        var owner = Dispatcher.Invoke(() => Window.GetWindow(this));
        return ArdHostVerifier.Verify(identityHost, identityPort, fingerprint, keySizeBits, owner,
            () => Lifetime.IsCancellationRequested);
    }

    private Task<SessionSelectChoice> AskSessionSelectAsync(SessionSelectPrompt prompt, CancellationToken cancellationToken)
        => Dispatcher.InvokeAsync(() =>
        {
            // If the connect was cancelled before the dialog would open, no dialog appears.
            if (cancellationToken.IsCancellationRequested) return SessionSelectChoice.Cancel;
            var dialog = new ArdSessionSelectDialog(prompt, _user) { Owner = Window.GetWindow(this) };
            // Closing the dialog in any way other than OK counts as Cancel.
            return dialog.ShowDialog() == true ? dialog.Choice : SessionSelectChoice.Cancel;
        }).Task;

    private void StartAudio(AppleAdaptiveMediaSession media)
    {
        // _audio is read for each packet, so packets go to whichever player is open, or nowhere
        // while none is.
        media.AudioDecoded += pcm => _audio?.Push(pcm);
        OpenAudio();
        // Playback follows the default output device when the user switches it.
        try
        {
            // If watching devices fails, audio keeps playing on the device opened first.
            _devices = new MMDeviceEnumerator();
            // Created on the UI thread, so its events arrive there.
            _deviceWatch = _devices.CreateNotificationClient(true);
            _deviceWatch.DefaultDeviceChanged += (_, e) =>
            {
                if (ArdAudioDeviceRules.FollowsDefaultChange(e.Flow, e.Role)) OpenAudio();
            };
        }
        catch (Exception error)
        {
            AppLog.Write("ard", $"audio device changes not followed: {error.Message}");
        }
    }

    /// <summary>(Re)opens playback on the current default device; the old player is closed.</summary>
    private void OpenAudio()
    {
        // No player is reopened after close, even when a device change or a device loss arrives
        // late.
        if (_closed != 0) return;
        _audio?.Dispose();
        _audio = null;
        try
        {
            var audio = new ArdAudioPlayback();
            audio.DeviceLost += (_, error) =>
            {
                AppLog.Write("ard", $"audio device lost: {error.Message}");
                // DeviceLost may arrive on a playback thread, so the reopen goes through the UI
                // thread.
                Dispatcher.InvokeAsync(OpenAudio);
            };
            _audio = audio;
        }
        catch (Exception error)
        {
            // Without a player, audio packets are dropped and the session goes on.
            AppLog.Write("ard", $"no audio playback: {error.GetType().Name}: {error.Message}");
        }
    }

    private void OnPlanes(DecodedPlanesUpdate update)
    {
        // Read once into a local. With no canvas the size passed is zero.
        var canvas = _canvas;
        _video.PresentPlanes(update.Tiles, update.ChangedTileIndices, canvas?.Width ?? 0, canvas?.Height ?? 0,
            canvas?.Height ?? 0);
        // This runs off the UI thread, so several updates may queue PictureShown before the flag
        // is set. Running it again changes nothing more.
        if (!_pictureShown) Dispatcher.InvokeAsync(PictureShown);
    }

    private void PictureShown()
    {
        _pictureShown = true;
        _stage.Visibility = Visibility.Collapsed;
    }

    /// <summary>Reads the control stream until it ends; its end is the session's end.</summary>
    private async Task RunAsync(AppleSession control)
    {
        string? reason = null;
        try
        {
            await control.RunAdaptiveControlLoopAsync(OnUpdate, OnRemoteClipboard, Lifetime, null).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            reason = ArdSession.RootCause(error);
            AppLog.Write("ard", $"session ended: {error.GetType().Name}: {error.Message}");
        }
        // A normal end leaves the reason null, which Close passes on as an ordinary close.
        await Dispatcher.InvokeAsync(() => Close(reason));
    }

    private void OnUpdate(FramebufferUpdate update)
    {
        var pixels = new List<FramebufferRectangle>();
        foreach (var rectangle in update.Rectangles)
        {
            // Cursor shapes are applied on the UI thread. Of the rest, only the RFB Raw, CopyRect
            // and zlib rectangles (0, 1 and 6) are kept.
            if (rectangle.Encoding == AppleCursorCodec.Encoding)
            {
                if (AppleCursorCodec.Decode(rectangle, _cursors) is { } shape) Dispatcher.InvokeAsync(() => _video.SetCursorShape(shape));
            }
            else if (rectangle.Encoding is 0 or 1 or 6)
            {
                pixels.Add(rectangle);
            }
        }
        var surface = _surface;
        // Only the standard route's start creates a surface, so without one the rectangles are
        // dropped.
        if (surface is null || pixels.Count == 0) return;
        surface.Apply(new FramebufferUpdate(pixels));
        // Only the bounding box of the changed rectangles is presented: rectangles at (0,0,10,10)
        // and (50,20,5,5) give x 0, y 0, width 55, height 25.
        int left = pixels.Min(r => r.X), top = pixels.Min(r => r.Y);
        int right = pixels.Max(r => r.X + r.Width), bottom = pixels.Max(r => r.Y + r.Height);
        _video.PresentFramebuffer(surface.Pixels, surface.Width, surface.Height, left, top, right - left, bottom - top);
    }

    private void OnRemoteClipboard(string text)
    {
        // Clipboard text from the Mac is dropped unless accepting it was chosen.
        if (!_options.AcceptClipboard) return;
        Dispatcher.InvokeAsync(() =>
        {
            var window = Window.GetWindow(this);
            if (!ArdRemoteClipboard.MayWriteLocalClipboard(IsVisible, IsKeyboardFocusWithin, window?.IsActive == true,
                    _video.IsKeyboardFocusWithin, _clock.ElapsedMilliseconds - _lastInputMs))
                return;
            // A null last push compares as empty text.
            if (ArdRemoteClipboard.IsEchoOfOwnPush(text, _lastPushedClipboard ?? "")) return;
            // Writes the capped text. SetText throws while another process holds the clipboard,
            // and that failure is only logged.
            try { WpfClipboard.SetText(ArdRemoteClipboard.Cap(text)); }
            catch (Exception error) { AppLog.Write("ard", $"clipboard not written: {error.Message}"); }
        });
    }

    private void PushLocalClipboard()
    {
        if (!_options.SendClipboard || _session?.Control is null) return;
        string text;
        try
        {
            // Reading the clipboard can throw while another process holds it. Nothing is sent
            // then.
            if (!WpfClipboard.ContainsText()) return;
            text = WpfClipboard.GetText();
        }
        catch (Exception) { return; }
        // The same text is sent only once until the clipboard changes.
        if (text == _lastPushedClipboard) return;
        // Recorded before the send, so the Mac's echo of this text is recognised.
        _lastPushedClipboard = text;
        Enqueue((s, token) => s.SendClipboardTextAsync(text, token));
    }

    private void OnPointer(object? sender, NativePointerEventArgs e)
    {
        var control = _session?.Control;
        if (control is null) return;
        // Recorded for the clipboard rule, even if this event ends up sending nothing.
        _lastInputMs = _clock.ElapsedMilliseconds;
        var (viewWidth, viewHeight) = _video.ClientPixelSize;
        // The frame size is the surface's on the standard route, otherwise the canvas's, otherwise
        // the size the control stream reports.
        var (frameWidth, frameHeight) = _surface is { } surface
            ? (surface.Width, surface.Height)
            : (_canvas?.Width ?? control.Info.Width, _canvas?.Height ?? control.Info.Height);
        var (x, y) = InputCoordinateMapper.MapUniformStretch(viewWidth, viewHeight, frameWidth, frameHeight,
            control.Info.Width, control.Info.Height, e.X, e.Y);
        // Copied into a local, so a queued scroll carries the buttons held at this event and not
        // later ones.
        var held = _buttons;
        switch (e.Action)
        {
            case NativePointerAction.Wheel:
                // A notch away from the user scrolls up, which the Mac takes as a negative step.
                var up = _wheel.Feed(e.Delta / 120.0, _clock.ElapsedMilliseconds);
                if (up != 0) Enqueue((s, token) => s.SendScrollAsync(0, up, x, y, token, held));
                return;
            case NativePointerAction.HorizontalWheel:
                // A tilt to the right is a positive delta and scrolls right.
                var right = -_horizontalWheel.Feed(e.Delta / 120.0, _clock.ElapsedMilliseconds);
                if (right != 0) Enqueue((s, token) => s.SendScrollAsync(right, 0, x, y, token, held));
                return;
            case NativePointerAction.Down:
                // A Ctrl still held back reaches the Mac before the click it modifies.
                SendKeys(_keyboard.Flush(true));
                break;
        }
        // Apply returns the new mask and whether a button change must go out. Moves are always
        // sent.
        var (mask, send) = ArdPointerButtons.Apply(_buttons, e.Action, e.Button);
        _buttons = mask;
        if (send || e.Action == NativePointerAction.Move)
            Enqueue((s, token) => s.SendPointerAsync(mask, x, y, token));
    }

    private void OnKey(object? sender, NativeKeyEventArgs e)
    {
        if (_session?.Control is null) return;
        _lastInputMs = _clock.ElapsedMilliseconds;
        // A key with no keysym gives no events here.
        var events = _keyboard.FromWpf(KeyInterop.KeyFromVirtualKey(e.VirtualKey), e.Down, out _);
        SendKeys(events);
        if (!_keyboard.HasUnconfirmedCtrl) return;
        // A lone Ctrl goes out once nothing follows it within 60 ms.
        _ctrlTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Input, (_, _) =>
        {
            _ctrlTimer!.Stop();
            SendKeys(_keyboard.Flush(false));
        }, Dispatcher);
        // Restarted on every key event, so the 60 ms are counted from the latest one.
        _ctrlTimer.Stop();
        _ctrlTimer.Start();
    }

    private void SendKeys(IReadOnlyList<ArdKeyEvent> events)
    {
        // Each event is queued on its own, which keeps presses and releases in order.
        foreach (var key in events)
            Enqueue((s, token) => s.SendKeyAsync(key.Keysym, key.Down, token));
    }

    private void ReleaseHeldKeys()
    {
        // The releases go out last pressed first, in the order ReleaseAll gives.
        foreach (var keysym in _keyboard.ReleaseAll())
            Enqueue((s, token) => s.SendKeyAsync(keysym, false, token));
    }

    private void ScheduleResize()
    {
        // Resizes are sent only when the Mac shows a virtual display. Otherwise the size stays as
        // it was at connect.
        if (_session?.Control is not { VirtualDisplay: true }) return;
        _resizeTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(ResizeSettleMs), DispatcherPriority.Background, (_, _) =>
        {
            _resizeTimer!.Stop();
            SendResize();
        }, Dispatcher);
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    private void SendResize()
    {
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var (width, height, scale) = ArdAdvertiseSize.ChooseScaled(ActualWidth * dpi, ActualHeight * dpi,
            SystemParameters.PrimaryScreenWidth * dpi, SystemParameters.PrimaryScreenHeight * dpi, dpi, _options.HiDpiScaling);
        var now = _clock.ElapsedMilliseconds;
        // Skip leaves the size alone. Defer starts the stopped timer again and retries 400 ms
        // later.
        switch (ArdResizePolicy.Decide(width, height, _requested.Width, _requested.Height, now, _lastResizeMs, scale, _requested.Scale))
        {
            case ArdResizeDecision.Skip:
                return;
            case ArdResizeDecision.Defer:
                _resizeTimer?.Start();
                return;
        }
        // Recorded before sending, so later decisions compare against what was asked, whatever the
        // Mac does with it.
        _requested = (width, height, scale);
        _lastResizeMs = now;
        Enqueue((s, token) => s.SendDynamicResolutionAsync(width, height, token, scale));
    }

    private void UpdateOverlay()
    {
        if (!_showOverlay) return;
        var session = _session;
        var lines = new List<string> { OnHighPerformance ? "High Performance" : "Standard" };
        // The lease keeps the media session from closing while its counters are read.
        using (var lease = session?.TryUseMedia())
        {
            if (lease is not null && session!.Media is { } media)
            {
                var d = media.Diagnostics;
                lines.Add($"video {d.VideoDatagrams} datagrams, {d.AuthenticatedVideoPackets} packets, {d.DecodedFrameGroups} pictures");
                lines.Add($"audio {d.AudioPackets} packets, {d.AudioFrames} frames, buffered {_audio?.BufferedMs ?? 0} ms");
            }
        }
        if (session?.Control is { } control)
        {
            lines.Add($"{control.Info.Width}×{control.Info.Height} pointer events {control.PointerEventsSent}");
            // Only the last four media stream events are shown.
            lines.AddRange(control.MediaStreamEvents.TakeLast(4));
        }
        _video.SetOverlayText(string.Join("\n", lines));
    }

    /// <summary>
    /// An unbounded channel takes every write until TryComplete. After that the write is dropped.
    /// </summary>
    private void Enqueue(Func<AppleSession, CancellationToken, Task> send) => _sends.Writer.TryWrite(send);

    private async Task SendLoopAsync(AppleSession control)
    {
        try
        {
            // There is a single reader, so each send finishes before the next starts and input
            // order holds.
            await foreach (var send in _sends.Reader.ReadAllAsync(Lifetime).ConfigureAwait(false))
                await send(control, Lifetime).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            AppLog.Write("ard", $"send failed: {error.GetType().Name}: {error.Message}");
            // A failed send ends the session, showing the underlying cause to the user.
            await Dispatcher.InvokeAsync(() => Close(ArdSession.RootCause(error)));
        }
    }

    /// <summary>Ends the session once; raises <see cref="Closed"/> with <paramref name="reason"/>.</summary>
    private void Close(string? reason)
    {
        // Only the first call raises the events. Every later call returns at once.
        if (!Shutdown()) return;
        StatusChanged?.Invoke("disconnected");
        Closed?.Invoke(reason);
    }

    private bool Shutdown()
    {
        // Atomic, so only one caller shuts down even when two threads call at once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return false;
        // Cancelling first stops the read and send loops before the session is disposed.
        _lifetime.Cancel();
        // Completing the writer makes later Enqueue calls drop their sends.
        _sends.Writer.TryComplete();
        _resizeTimer?.Stop();
        _overlayTimer?.Stop();
        _ctrlTimer?.Stop();
        _stage.Visibility = Visibility.Collapsed;
        var session = _session;
        // Cleared so the input handlers, which check _session, stop queuing sends.
        _session = null;
        var audio = _audio;
        _audio = null;
        _deviceWatch?.Dispose();
        _devices?.Dispose();
        // Disposing the session may wait on the network, so it runs off the UI thread. The audio
        // player is closed after it.
        _ = Task.Run(async () =>
        {
            try { if (session is not null) await session.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error) { AppLog.Write("ard", $"close: {error.Message}"); }
            audio?.Dispose();
        });
        return true;
    }

    public void Dispose()
    {
        Shutdown();
        // The video host is disposed only here, never when a session merely ends.
        _video.Dispose();
    }

    /// <summary>
    /// Returns the window with Win32 keyboard focus for this thread, to compare with the video
    /// host's handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetFocus();
}
