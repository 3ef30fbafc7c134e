using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using TerminalManager.Models;
using TerminalManager.Services;
using WpfControl = System.Windows.Controls.UserControl;
using WpfClipboard = System.Windows.Clipboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Cursors = System.Windows.Input.Cursors;

namespace TerminalManager.Controls;

public sealed class VncControl : WpfControl, IDisposable
{
    private readonly System.Windows.Controls.Image _image;
    private VncSession? _session;
    private WriteableBitmap? _bmp;
    private int _fw, _fh;
    private int _buttons;
    private volatile bool _dirty;
    private bool _renderHooked;
    private bool _disposed;
    private bool _dirtyRegion;   // SettingsService.VncDirtyRegionRendering, loaded in ConnectAsync
    private volatile bool _forceFullBlit;

    private bool _viewOnly;
    private int _lastX, _lastY, _lastButtons;

    public event Action<string>? StatusChanged;      // connecting / connected / disconnected
    public event Action<string?>? Closed;

    // --- configured behaviour ---
    private bool _remoteResize;
    private bool _emulateMiddle;
    private System.Windows.Threading.DispatcherTimer? _resizeDebounce;
    private bool _sendClipboard;
    private string? _lastServerClip;

    // --- clipboard: push to the server on WM_CLIPBOARDUPDATE (scoped to visible + focused) ---
    private System.Windows.Interop.HwndSource? _clipSource;
    private bool _secretsToRemoteAllowed;                // false = a clipboard holding a secret is never sent out
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private readonly ArdKeyboard _keyboard;              // layout interpretation (fallbacks, dead keys, sides, X11 codes)
    private System.Windows.Threading.DispatcherTimer? _ctrlTimer;
    private const int MaxAcceptedClipboardChars = 262144;
    private static readonly bool KeyLog = Environment.GetEnvironmentVariable("FENNENEX_VNC_KEYLOG") == "1";
    private string? _lastSentClip;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    public VncControl()
    {
        _image = new System.Windows.Controls.Image { Stretch = Stretch.None, SnapsToDevicePixels = true };
        _dirtyRegion = true;
        // -1 = nothing sent yet: the first move MUST reach the server even when it is at (0,0).
        _lastX = -1; _lastY = -1; _lastButtons = -1;
        _keyboard = new ArdKeyboard(
            ArdKeyboardOs.Read,
            ArdKeyboardOs.Compose,
            ArdKeyboardOs.Sides,
            ArdKeyboardOs.HasAltGr,
            null,
            RfbKeyTable.X11);
        Background = System.Windows.Media.Brushes.Black;
        Focusable = true;
        GotKeyboardFocus += (_, _) => SendCurrentClipboard();

        _image.MouseMove += OnMouseMove;
        _image.MouseDown += OnMouseDown;
        _image.MouseUp += OnMouseUp;
        _image.MouseWheel += OnMouseWheel;
        PreviewKeyDown += (s, e) =>
        {
            // Alt and F10 arrive as Key.System, so the real key is read from SystemKey.
            if (SendKeyEvent(e.Key == Key.System ? e.SystemKey : e.Key, true)) e.Handled = true;
        };
        PreviewKeyUp += (s, e) =>
        {
            if (SendKeyEvent(e.Key == Key.System ? e.SystemKey : e.Key, false)) e.Handled = true;
        };
        LostKeyboardFocus += (_, e) =>
        {
            // Losing focus to an element inside this control is NOT "the remote screen wasn't used":
            // only focus leaving the control releases the keys the remote still thinks are held.
            var target = e.NewFocus as Visual;
            // A null target means focus has left WPF altogether, and the held keys are released
            // then too.
            if (!(target != null && (target == this || IsAncestorOf(target))))
                ReleaseHeldKeys();
        };
    }

    /// <summary>Connect; raises StatusChanged("connected") once negotiated and streaming.</summary>
    public async Task ConnectAsync(string host, int port, string? password, VncOptions options,
        string? dialHost = null, int? dialPort = null, PamVncCredentials? pam = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _viewOnly = options.ViewOnly;
        Content = options.FitToWindow ? new System.Windows.Controls.Viewbox { Child = _image, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
                                      : new System.Windows.Controls.ScrollViewer { HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.Black, Content = _image };
        _emulateMiddle = options.EmulateMiddleButton;
        _sendClipboard = options.SendClipboard;
        // The dirty-region setting is a process-wide switch, read once here at session start;
        // a change in Settings applies to the next session.
        _dirtyRegion = TerminalManager.Services.SettingsService.Load().VncDirtyRegionRendering;
        RenderOptions.SetBitmapScalingMode(_image, options.ScalingQuality == "crisp"
            ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);

        _remoteResize = options.RemoteResize;
        if (_remoteResize)
        {
            // Resize requests wait until the size has been still for 400 ms, so dragging a window
            // edge sends one request instead of a stream of them.
            _resizeDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _resizeDebounce.Tick += (_, _) => { _resizeDebounce?.Stop(); PushRemoteSize(); };
            SizeChanged += (_, _) => { _resizeDebounce?.Stop(); _resizeDebounce?.Start(); };
        }

        if (options.HideLocalCursor && !_viewOnly)
        {
            _image.Cursor = Cursors.None;
            Cursor = Cursors.None;
        }

        StatusChanged?.Invoke("connecting");
        if (!_renderHooked)
        {
            CompositionTarget.Rendering += OnRender;
            _renderHooked = true;
        }

        _session = new VncSession(password) { ViewOnly = _viewOnly };
        _session.SizeChanged += OnSizeChanged;
        _session.FrameArrived += OnFrameArrived;
        _session.Closed += reason => Dispatcher.InvokeAsync(() => { StatusChanged?.Invoke("disconnected"); Closed?.Invoke(reason); });
        if (options.AcceptClipboard)
            _session.RemoteClipboardChanged += text => Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Text from the server is applied only while this panel is visible and
                    // focused, so a background session cannot replace the local clipboard.
                    if (string.IsNullOrEmpty(text)) return;
                    if (!IsVisible || !IsKeyboardFocusWithin) return;
                    if (text.Length > MaxAcceptedClipboardChars)
                        text = text[..MaxAcceptedClipboardChars];
                    if (!ClipboardHelper.SetText(text, false)) return;
                    // This is saved so the clipboard update that the SetText causes is seen as an
                    // echo and not sent back.
                    _lastServerClip = text;
                    // Remember what the server put on the clipboard under its sequence number, so
                    // the update it causes is not offered back to a remote as a local copy.
                    ServerClipboardLedger.Shared.Remember(text, ClipboardHelper.SequenceNumber());
                }
                catch { }
            });

        try
        {
            // A PAM login always forces "require", whatever encryption was configured.
            string enc = pam != null ? "require" : (options.Encryption ?? "off").Trim().ToLowerInvariant();
            VncCertVerifier.VncCertOutcome certOutcome = new VncCertVerifier.VncCertOutcome();
            // The certificate check reads _disposed, so a dialog that comes up after the panel
            // closed can see that the panel is gone.
            var validation = enc == "off" || pam != null
                ? null
                : VncCertVerifier.MakeValidationCallback(host, port <= 0 ? 5900 : port,
                    Window.GetWindow(this), certOutcome, () => _disposed);
            await _session.ConnectAsync(host, port, _viewOnly,
                TimeSpan.FromSeconds(Math.Clamp(options.ConnectTimeoutSeconds, 1, 120)),
                options.MaxUpdateRate, options.ShareDesktop, options.RemoteResize, options.PreferredEncoding, enc, validation,
                dialHost, dialPort, pam);
            // If the panel was disposed while the connection was being made, this throws into the
            // catch below. That catch then raises no events.
            ObjectDisposedException.ThrowIf(_disposed, this);
            StatusChanged?.Invoke("connected");
            Focus();                                        // receive keyboard from the start
            if (_remoteResize) PushRemoteSize();            // advertise the local size if it differs
            // The clipboard hook is installed only after SecretsAllowed has been set from the
            // certificate outcome, so no send can happen before it is known.
            _secretsToRemoteAllowed = certOutcome.SecretsAllowed;
            if (_sendClipboard) HookClipboard();            // push local clipboard changes
        }
        catch (Exception ex)
        {
            if (!_disposed) { StatusChanged?.Invoke("disconnected"); Closed?.Invoke(ex.Message); }
            // Closed has already been raised here, and the exception is rethrown so the caller
            // still sees the failure.
            throw;
        }
    }

    private void OnSizeChanged(int w, int h)
    {
        Dispatcher.InvokeAsync(() =>
        {
            _fw = w; _fh = h;
            // The pixel format is Bgr32 at 96 DPI, so one framebuffer pixel maps to one unit of the
            // image's own space, and FbPoint can use image coordinates as they are.
            _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
            _image.Source = _bmp;
            _image.Width = w; _image.Height = h;
            ScaleToDevicePixels(VisualTreeHelper.GetDpi(this));
            _dirty = true;
            _forceFullBlit = true;   // new buffer; the first blit must copy the whole frame
            // A new server size starts the resize timer again, so the local size is offered once
            // more if it still differs.
            if (_remoteResize) { _resizeDebounce?.Stop(); _resizeDebounce?.Start(); }
        });
    }

    private void OnFrameArrived() => _dirty = true;

    protected override void OnDpiChanged(System.Windows.DpiScale oldDpi, System.Windows.DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ScaleToDevicePixels(newDpi);
        if (_resizeDebounce != null) { _resizeDebounce.Stop(); _resizeDebounce.Start(); }   // DPI change → new pixel size
    }

    /// <summary>With remote resize the server is asked for device pixels, so the image is scaled back
    /// by the DPI and one framebuffer pixel lands on one device pixel.</summary>
    private void ScaleToDevicePixels(DpiScale dpi)
    {
        if (_remoteResize) _image.LayoutTransform = new ScaleTransform(1 / dpi.DpiScaleX, 1 / dpi.DpiScaleY);
    }

    /// <summary>Ask the server to resize to our current pixel size (DesktopSize).</summary>
    private void PushRemoteSize()
    {
        var session = _session;
        if (session == null || !_remoteResize) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts the DIP size to device pixels so the request matches the screen. Example:
        // 800x600 DIPs at 150% scaling gives 1200x900.
        int w = (int)Math.Round(ActualWidth * dpi.DpiScaleX), h = (int)Math.Round(ActualHeight * dpi.DpiScaleY);
        // Sizes under 16 pixels come from a collapsed or hidden panel, and sending them would
        // shrink the remote to nothing.
        if (w < 16 || h < 16) return;
        // A tolerance of 2 pixels absorbs rounding, so a server that answers with almost the same
        // size does not start another resize round.
        if (Math.Abs(w - _fw) > 2 || Math.Abs(h - _fh) > 2) session.RequestDesktopSize(w, h);
    }

    private void OnRender(object? sender, EventArgs e)
    {
        // When the panel is collapsed or hidden, _dirty stays set, so the frame is drawn once it
        // becomes visible again.
        if (!_dirty || Visibility != Visibility.Visible) return;
        // _dirty is cleared before copying. A frame that arrives during the copy sets it again and
        // is drawn on the next render.
        _dirty = false;
        var session = _session; var bmp = _bmp;
        if (session == null || bmp == null) return;

        // After a new buffer has been made, a partial copy would leave the rest of it blank. Until
        // one full copy succeeds, only whole frames are copied.
        bool useRegion = _dirtyRegion && !_forceFullBlit;

        try
        {
            bmp.Lock();
            // Lock is taken before either copy path, and the finally block always unlocks it, even
            // if a copy throws.
            if (useRegion && session.TakeDirty(out int x, out int y, out int rw, out int rh))
            {
                // Partial repaint: copy only the bounding rectangle of the changed blocks.
                if (session.CopyRegionTo(bmp.BackBuffer, bmp.BackBufferStride,
                    bmp.BackBufferStride * bmp.PixelHeight, x, y, rw, rh,
                    out int outW, out int outH) && outW == _fw && outH == _fh)
                {
                    // The changed rectangle is clipped to the bitmap. Example: x=1900, rw=40 on a
                    // 1920-wide frame gives a width of 20.
                    int copiedW = Math.Min(rw, _fw - x), copiedH = Math.Min(rh, _fh - y);
                    if (x >= 0 && y >= 0 && copiedW > 0 && copiedH > 0)
                        bmp.AddDirtyRect(new Int32Rect(x, y, copiedW, copiedH));
                }
            }
            else if (session.CopyFrameTo(bmp.BackBuffer, bmp.BackBufferStride * bmp.PixelHeight, out int w, out int h)
                && w == _fw && h == _fh)
            {
                bmp.AddDirtyRect(new Int32Rect(0, 0, w, h));
                _forceFullBlit = false;
                // The whole frame is now on screen, so whatever blocks were pending are covered.
                session.TakeDirty(out _, out _, out _, out _);
            }
        }
        catch { }
        finally { try { bmp.Unlock(); } catch { } }
    }

    private void OnMouseMove(object sender, MouseEventArgs e) => SendPointer(e);
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        // a modifier still held back must reach the remote before the click does
        SendKeys(_keyboard.Flush(true));
        _buttons |= ToButton(e.ChangedButton);
        _image.CaptureMouse();
        SendPointer(e);
    }
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        _buttons &= ~ToButton(e.ChangedButton);
        SendPointer(e);
        if (_buttons == 0) _image.ReleaseMouseCapture();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_viewOnly || _session == null) return;
        // one click = press+release of a wheel bit (8 = up, 16 = down) at the cursor
        var (x, y) = FbPoint(e.GetPosition(_image));
        // Only the sign of Delta is used, so each event is sent as one wheel step, however far the
        // wheel turned.
        int wheel = e.Delta > 0 ? 0x08 : 0x10;
        int b = EffectiveButtons();
        _session.SendPointer(x, y, b | wheel);
        // The release is sent with the same buttons, so buttons that are held down stay down on
        // the remote.
        _session.SendPointer(x, y, b);
    }

    private void SendPointer(MouseEventArgs e)
    {
        if (_viewOnly || _session == null) return;
        var (x, y) = FbPoint(e.GetPosition(_image));
        int b = EffectiveButtons();
        // The -1 start values make sure the first event is never dropped here. After that, a move
        // that lands on the same pixel with the same buttons is not sent again.
        if (x == _lastX && y == _lastY && b == _lastButtons) return;   // dedupe
        _lastX = x; _lastY = y; _lastButtons = b;
        _session.SendPointer(x, y, b);
    }
    private int EffectiveButtons()
    {
        // - when the mouse does not have a middle button
        if (_emulateMiddle && (_buttons & 1) != 0 && (_buttons & 4) != 0)
            return (_buttons & ~5) | 2;   // left+right → middle
        return _buttons;
    }

    // map a control-space point to clamped framebuffer pixel coordinates
    private (int X, int Y) FbPoint(System.Windows.Point p) => (
        Math.Clamp((int)Math.Round(p.X), 0, Math.Max(0, _fw - 1)),
        Math.Clamp((int)Math.Round(p.Y), 0, Math.Max(0, _fh - 1)));

    private static int ToButton(MouseButton b) => b switch
    {
        MouseButton.Left => 1, MouseButton.Middle => 2, MouseButton.Right => 4, _ => 0,
    };

    private bool SendKeyEvent(Key key, bool down)
    {
        if (_viewOnly || _session == null)
            return false;
        var events = _keyboard.FromWpf(key, down, out bool accepted);
        if (!accepted) return false;
        SendKeys(events, key);
        WatchHeldBackCtrl();
        return true;
    }

    /// <summary>
    /// Ctrl is held back by the keyboard for a short while. If nothing else follows (the next event
    /// flushes it immediately), the timer flushes it as a lone Ctrl.
    /// </summary>
    private void WatchHeldBackCtrl()
    {
        if (!_keyboard.HasUnconfirmedCtrl) return;

        // The Input priority lets the flush run ahead of normal rendering work, so a lone Ctrl
        // reaches the remote about 60 ms after it was pressed.
        _ctrlTimer ??= new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Input, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(60) };

        // One handler only: this is re-entered for every key event while the window stays open.
        _ctrlTimer.Tick -= OnCtrlTimer;
        _ctrlTimer.Tick += OnCtrlTimer;
        // Stopping and then starting restarts the full 60 ms on every key event.
        _ctrlTimer.Stop();
        _ctrlTimer.Start();
    }

    private void OnCtrlTimer(object? sender, EventArgs e)
    {
        _ctrlTimer?.Stop();
        SendKeys(_keyboard.Flush(false));
    }

    /// <summary>
    /// Send events to the remote, in order. Every platform-specific key code comes from
    /// <see cref="RfbKeyTable"/>; this loop stays mechanical on purpose.
    /// </summary>
    private void SendKeys(IReadOnlyList<ArdKeyEvent> events, Key key = Key.None)
    {
        var session = _session;
        if (session == null) return;
        foreach (var ev in events)
        {
            if (KeyLog)
                AppLog.Write("vnc", $"key {(ev.Down ? "down" : "up")} 0x{ev.Keysym:X4} ({key})");
            session.SendKey((int)ev.Keysym, ev.Down);
        }
    }

    /// <summary>
    /// Release any key still held down (a Key.Down without its Key.Up because focus moved away).
    /// Otherwise it stays held and every later key is read as its shortcut.
    /// </summary>
    private void ReleaseHeldKeys()
    {
        var released = _keyboard.ReleaseAll();
        var session = _session;
        if (session == null) return;
        foreach (var ks in released)
        {
            if (KeyLog) AppLog.Write("vnc", $"key up 0x{ks:X4} (focus lost)");
            session.SendKey((int)ks, false);
        }
    }

    // --- clipboard helpers ---
    private static readonly Dictionary<IntPtr, int> _clipListenerRefs = new();

    /// <summary>
    /// Watch the local clipboard: hook this control's (or its window's) HwndSource and register it as a
    /// clipboard format listener. Registrations are counted per window, so several sessions in the same
    /// window share one listener.
    /// </summary>
    private void HookClipboard()
    {
        if (_clipSource != null) return;
        var src = PresentationSource.FromVisual(this) as HwndSource;
        // An element that is not yet in a window has no source of its own, so the window's source
        // is tried. If neither exists, the clipboard is not watched.
        if (src == null && Window.GetWindow(this) is { } w) src = (HwndSource?)PresentationSource.FromVisual(w);
        if (src == null) return;

        _clipSource = src;
        src.AddHook(ClipWndProc);

        lock (_clipListenerRefs)
        {
            // A missing entry or a count of zero or less is the first registration for this window
            // handle.
            if (!_clipListenerRefs.TryGetValue(src.Handle, out int refs) || refs <= 0)
            {
                try { AddClipboardFormatListener(src.Handle); } catch { }
                _clipListenerRefs[src.Handle] = 1;
            }
            else _clipListenerRefs[src.Handle] = refs + 1;
        }
    }

    /// <summary>
    /// The clipboard is offered to the remote only while this control is <i>visible and focused</i>.
    /// WM_CLIPBOARDUPDATE is delivered for <b>any</b> process's change, so with several remote sessions
    /// open every one of them would otherwise send it.
    /// </summary>
    private bool ClipboardSendAllowed() =>
        IsVisible && IsKeyboardFocusWithin && ClipboardContentSendable();

    /// <summary>
    /// Look at the clipboard the moment focus arrives, so a copy made while another window had
    /// focus still reaches the remote.
    /// </summary>
    private void SendCurrentClipboard()
    {
        if (!_sendClipboard || _session == null) return;
        try
        {
            if (!ClipboardContentSendable()) return;
            string text = WpfClipboard.ContainsText() ? WpfClipboard.GetText() : "";
            // A text that matches the last one sent or received is skipped, so each focus change
            // does not resend the same clipboard.
            if (string.IsNullOrEmpty(text) || text == _lastServerClip || text == _lastSentClip) return;
            _lastSentClip = text;
            _session.SendClipboard(text);
        }
        catch (Exception ex) { AppLog.Write("vnc", "clipboard focus send error: " + ex.Message); }
    }

    /// <summary>
    /// Whether the current clipboard may be offered to the remote. Never throws: a busy clipboard
    /// simply counts as not sendable.
    /// </summary>
    private bool ClipboardContentSendable()
    {
        try
        {
            uint seq = ClipboardHelper.SequenceNumber();
            string? text = WpfClipboard.ContainsText() ? WpfClipboard.GetText() : null;
            // Reading the sequence number before and after the text read catches a change made
            // between them. A zero sequence number counts as unknown and is never sent.
            if (seq == 0 || ClipboardHelper.SequenceNumber() != seq) return false;  // changed between the two reads
            // A server's text that is still the newest clipboard content is not offered back, even
            // to a different session.
            if (ServerClipboardLedger.Shared.Contains(text, seq)) return false;     // what a server put there

            // A clipboard with no data object is not sendable.
            if (WpfClipboard.GetDataObject() == null) return false; // usually an empty clipboard
            // A clipboard holding a secret is sent only when the session allows it.
            return _secretsToRemoteAllowed || !ClipboardHelper.HoldsSecret();
        }
        catch { return false; }
    }

    /// <summary>WndProc for this control's (or its window's) HwndSource hook: on WM_CLIPBOARDUPDATE,
    /// read whatever text is now on the clipboard and send it to the server — scoped to <b>this</b>
    /// control being visible and focused.</summary>
    private IntPtr ClipWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE && _sendClipboard && _session != null && ClipboardSendAllowed())
        {
            try
            {
                string text = WpfClipboard.ContainsText() ? WpfClipboard.GetText() : "";
                bool isEcho = text == _lastServerClip;
                if (!string.IsNullOrEmpty(text) && !isEcho)
                {
                    _lastSentClip = text;
                    _session.SendClipboard(text);
                }
            }
            catch (Exception ex) { AppLog.Write("vnc", "clipboard read error: " + ex.Message); }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // _disposed is set first, so a ConnectAsync still running sees it once its await finishes.
        _disposed = true;
        if (_clipSource != null)
        {
            IntPtr hwnd = _clipSource.Handle;
            try { _clipSource.RemoveHook(ClipWndProc); } catch { }
            lock (_clipListenerRefs)
            {
                // only the last session on this window removes the system listener
                if (_clipListenerRefs.TryGetValue(hwnd, out int refs))
                {
                    // Counts of one or less both remove the listener, so a lost increment cannot
                    // leave it registered forever.
                    if (refs <= 1)
                    {
                        try { RemoveClipboardFormatListener(hwnd); } catch { }
                        _clipListenerRefs.Remove(hwnd);
                    }
                    else _clipListenerRefs[hwnd] = refs - 1;
                }
            }
            _clipSource = null;
        }
        try { _resizeDebounce?.Stop(); } catch { }
        _resizeDebounce = null;
        try { _ctrlTimer?.Stop(); } catch { }
        _ctrlTimer = null;
        // The render handler is removed here. A static event that still holds it would otherwise
        // keep this control alive.
        if (_renderHooked) { try { CompositionTarget.Rendering -= OnRender; } catch { } _renderHooked = false; }
        try { _session?.Dispose(); } catch { }
        _session = null;
    }
}
