using System.Reflection;
using System.Runtime.InteropServices;
using TerminalManager.Models;
using TerminalManager.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysWinHost = System.Windows.Forms.Integration.WindowsFormsHost;
using SysWinPanel = System.Windows.Forms.Panel;

namespace TerminalManager.Controls;

public sealed class RdpControl : UserControl, IRemoteDisplaySession, IDisposable
{
    /// <summary>
    /// CLSIDs are tried newest first, and the first one that instantiates wins. If none
    /// instantiates, CreateBestRdpHost throws, so the constructor fails.
    /// </summary>
    private static readonly string[] RdpControlClsids =
    [
        "1DF7C823-B2D4-4B54-975A-F2AC5D7CF8B8", // Remote Desktop ActiveX Control 9.x
        "A0C63C30-F08D-4AB4-907C-34905D770C7D", // Remote Desktop ActiveX Control 8.x
        "8B918B82-7985-4C24-89DF-C33AD2BBFBCD", // Remote Desktop ActiveX Control 7.x
        "301B94BA-5D25-4A12-BFFE-3B6E7A616585"  // Remote Desktop ActiveX Control 6.x
    ];

    private readonly System.Windows.Controls.Grid _root;
    private readonly SysWinHost _host;
    private readonly SysWinPanel _panel;
    private readonly NativeRdpHost _rdpHost;
    private bool _disposed;
    private bool _connected;
    private bool _resizeQueued;
    private int _lastHostWidth;
    private int _lastHostHeight;
    // True once UpdateSessionDisplaySettings has succeeded, so resize logging
    // shows whether live resize is working or the control is silently rejecting it.
    private bool _liveResizeConfirmed;
    // Polls the active ActiveX until it reports "connected", then applies the
    // host size to set the real desktop resolution. Driven by activity rather
    // than the ActiveX OnConnected event (AxImp does not wire that event when the
    // control raises it on another thread) so there is no extra delayed
    // reconnect.
    private System.Windows.Threading.DispatcherTimer _connectWatch;
    private System.Windows.Threading.DispatcherTimer _disconnectWatch;
    private bool _sawConnected;

    // Raised when the session ends, whether through Disconnect() or from the
    // remote side, so a host can dispose automatically.
    public event EventHandler? Disconnected;
    public bool LastDisconnectWasClean => true;
    // The ActiveX gives no reason of its own; a host may always try again.
    public bool LastDisconnectRetryable => true;
    public string? LastDisconnectReason => null;

    // Raised once per session, the first time the ActiveX reports connected —
    // even for a session that returns to a login screen rather than a logged-in
    // desktop.
    public event EventHandler? Established;

    // When true, keep resolution/scaling at Windows' own settings.
    private bool _hiDpi = true;

    public RdpControl()
    {
        // WinForms has to be initialised before the AxHost is constructed in CreateBestRdpHost.
        App.EnsureWindowsFormsInitialized();
        _rdpHost = CreateBestRdpHost();
        _rdpHost.Dock = System.Windows.Forms.DockStyle.Fill;
        _rdpHost.Margin = System.Windows.Forms.Padding.Empty;
        _rdpHost.Padding = System.Windows.Forms.Padding.Empty;
        _rdpHost.BeginInit();
        _rdpHost.EndInit();
        _panel = new SysWinPanel { Dock = System.Windows.Forms.DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty, BorderStyle = System.Windows.Forms.BorderStyle.None };
        _panel.Controls.Add(_rdpHost);
        _host = new SysWinHost { Child = _panel, Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _root = new System.Windows.Controls.Grid { Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _root.Children.Add(_host);
        Content = _root;
        Margin = new Thickness(0);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Focusable = true;
        Loaded += (_, _) => QueueResize();
        SizeChanged += (_, _) => QueueResize();
        // Re-sync the session as soon as the AX host itself changes size. The
        // WinForms-hosted control only learns about pane/window resizes through
        // the WPF layout pass.
        _host.SizeChanged += (_, _) => QueueResize();
    }

    public async Task ConnectAsync(string host, int port, string username, string password, RdpOptions? options = null, string? expectedFingerprint = null, bool secretsToRemoteAllowed = false, bool unverifiedApproved = false, string? gatewayExpectedFingerprint = null)
    {
        options ??= new RdpOptions();
        // High-DPI scaling is not combined with multi-monitor mode.
        _hiDpi = options.HiDpiScaling && !options.UseMultimon;
        Log($"ConnectAsync started to {host}:{port} user={username}");

        // The AX control inside the page's layout container is not measured in
        // a consistent order against its parent, so the size has to be confirmed
        // across a short settle window rather than guessed from a single reading
        // at one moment.
        await WaitForLayoutSizeAsync();

        await Dispatcher.InvokeAsync(() =>
        {
            // The control may be disposed while the layout wait is in progress. In that case no
            // connection is attempted.
            if (_disposed) return;

            try
            {
                // CreateControl instantiates the ActiveX so that ClientSize and the Rdp object are
                // available to GetRdpSize and ConfigureConnection.
                _rdpHost.CreateControl();

                var size = GetRdpSize();
                Log($"ConnectAsync: layout size host={size.HostWidth}x{size.HostHeight}, desktop={size.DesktopWidth}x{size.DesktopHeight} scale={size.ScalePercent}%");

                // Record the host bounds before connecting so the first resize
                // check compares against the size the session starts with.
                _lastHostWidth = 0;
                _lastHostHeight = 0;
                ApplyHostBounds(size.HostWidth, size.HostHeight);

                dynamic rdp = _rdpHost.Rdp;
                // Null credentials are passed as empty strings. ConfigureConnection skips the
                // password properties when the password is empty.
                ConfigureConnection(rdp, host, port, username ?? "", password ?? "", options, size.DesktopWidth, size.DesktopHeight, size.ScalePercent);
                Log("ConnectAsync: ConfigureConnection finished. Calling Connect()...");
                rdp.Connect();
                Log("ConnectAsync: Connect() called.");
                _connected = true;

                // Apply the real desktop resolution from the confirmed host size
                // the moment the control reports connected. Drive this off the
                // control's own Connected property (polled) instead of AxImp's
                // OnConnected C# event, which does not fire reliably for this
                // ActiveX when it is raised on a non-UI thread. A retry timer
                // covers the narrow window where Connected flips true a beat
                // before the session actually accepts a resize. No teardown or
                // reconnect: UpdateSessionDisplaySettings applies live.
                QueueResize();
                StartConnectWatch();
                StartDisconnectWatch();
            }
            catch (Exception ex)
            {
                Log($"ConnectAsync EXCEPTION: {ex.Message}\n{ex.StackTrace}");
                // The exception is rethrown inside the dispatcher call and reaches the caller of
                // ConnectAsync through the awaited operation.
                throw;
            }
        }, System.Windows.Threading.DispatcherPriority.Send);
    }

    private void StartConnectWatch()
    {
        _connectWatch?.Stop();
        _connectWatch = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        var ticks = 0;
        _connectWatch.Tick += (_, _) =>
        {
            ticks++;
            // _connected is cleared by Disconnect, so the watch ends as soon as the session is
            // closed from this side.
            if (_disposed || !_connected) { _connectWatch?.Stop(); return; }

            short state = 0;
            try { state = _rdpHost.Rdp.Connected; } catch { }
            if (state == 1)
            {
                Log("StartConnectWatch: connected, applying resolution to current size.");
                ForceResize();
                // The watch stops only after a live resize has succeeded. If
                // UpdateSessionDisplaySettings throws, the next tick tries again.
                if (_liveResizeConfirmed)
                {
                    Log("StartConnectWatch: resolution applied, stopping watch.");
                    _connectWatch?.Stop();
                    return;
                }
            }
            // ticks counts every tick, connected or not. The watch therefore runs at most 21
            // ticks, about 21 s, and then leaves the resolution as last applied.
            if (ticks > 20) _connectWatch?.Stop(); // give up after ~20s
        };
        _connectWatch.Start();
    }

    private void StartDisconnectWatch()
    {
        _disconnectWatch?.Stop();
        _sawConnected = false;
        _disconnectWatch = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        _disconnectWatch.Tick += (_, _) =>
        {
            // State 1 means connected and 2 means connecting. Any other value, or a failed read,
            // counts as ended, but only after state 1 has been seen once.
            if (_disposed) { _disconnectWatch?.Stop(); return; }
            short state;
            try { state = _rdpHost.Rdp.Connected; }
            catch { state = 0; }
            if (state == 1)
            {
                // Fire Established once when the session is actually up, whether or
                // not there's an authenticated Windows desktop yet.
                if (!_sawConnected)
                {
                    _sawConnected = true;
                    Established?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            if (state == 2) return; // connecting, keep waiting
            // Zero readings before the first connected state are ignored, so a session that is
            // still starting is never reported as ended.
            if (!_sawConnected) return; // never became connected; ignore
            _disconnectWatch?.Stop();
            // If Disconnect() already ran, it has raised Disconnected and cleared _connected.
            // Returning here prevents a second Disconnected for the same session.
            if (!_connected) return;
            _connected = false;
            Log("Native RDP session ended (Connected==0) — raising Disconnected.");
            Disconnected?.Invoke(this, EventArgs.Empty);
        };
        _disconnectWatch.Start();
    }

    private void ForceResize()
    {
        // Zeroing the last size defeats the dead band, so the current size is sent to the session
        // even if it has not changed.
        _lastHostWidth = 0;
        _lastHostHeight = 0;
        ResizeSession();
    }

    public void RefreshDisplay()
    {
        // Repaint by resyncing the remote desktop with the current control size
        // — the same mechanism window/pane resizes use.
        QueueResize();
    }

    /// <summary>
    /// Does nothing when disposed or not connected, so calling it twice raises Disconnected only
    /// once.
    /// </summary>
    public void Disconnect()
    {
        if (_disposed || !_connected) return;
        try { _rdpHost.Rdp.Disconnect(); }
        catch { }
        finally
        {
            // The flag is cleared and the event raised even if the control's Disconnect throws, so
            // a host still gets its cleanup signal.
            _connected = false;
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _connectWatch?.Stop();
        _connectWatch = null;
        _disconnectWatch?.Stop();
        _disconnectWatch = null;
        // Disconnect runs before _disposed is set because it returns early once _disposed is true.
        // In the other order, Disconnected would never be raised on dispose.
        Disconnect();
        _disposed = true;
        // Disposing the WPF host also tears down the panel it owns. The AxHost is disposed
        // explicitly afterwards.
        _host.Dispose();
        _rdpHost.Dispose();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Force the next resize to re-send the remote session's settings.
        _lastHostWidth = 0;
        QueueResize();
    }

    private void QueueResize()
    {
        // At most one resize is pending at a time. Bursts of Loaded, SizeChanged and DPI events
        // collapse into a single ResizeSession about 180 ms after the first event.
        if (_resizeQueued) return;
        _resizeQueued = true;

        Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(180);
            // The flag is cleared before ResizeSession runs, so a size change raised during that
            // call queues another pass instead of being lost.
            _resizeQueued = false;
            ResizeSession();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ResizeSession()
    {
        if (_disposed || !_rdpHost.Created) return;
        UpdateLayout();
        _host.UpdateLayout();

        // Fit exactly what is visible (the live RDP container), keeping Windows'
        // native scale — never enlarging past the logical resolution.
        var size = GetRdpSize();
        Log($"ResizeSession check: host size={size.HostWidth}x{size.HostHeight}, last host={_lastHostWidth}x{_lastHostHeight}");

        // Hysteresis: layout recalculations from keyboard focus or DPI
        // reporting can shift the logical size by a few DIPs without any real
        // resize.
        if (Math.Abs(size.HostWidth - _lastHostWidth) < 8 &&
            Math.Abs(size.HostHeight - _lastHostHeight) < 8)
        {
            return;
        }

        ApplyHostBounds(size.HostWidth, size.HostHeight);

        // The bounds are recorded even before the session is connected. A size seen during
        // connecting is therefore not re-sent by a later queued resize, which is why the connect
        // watch calls ForceResize.
        if (!_connected) return;

        dynamic rdp = _rdpHost.Rdp;
        // Only touch the live session once it's actually connected.
        // UpdateSessionDisplaySettings only exists while connected.
        short connectionState = 0;
        // Reading Connected can throw while the ActiveX is in transition. A failed read is treated
        // as state 0 and skips the resize.
        try { connectionState = (short)rdp.Connected; } catch { }
        if (connectionState != 1)
        {
            Log($"ResizeSession: not fully connected yet (state={connectionState}).");
            return;
        }

        try
        {
            // Live resize only changes Resolution/Scaling — safe to call
            // continuously. Multi-monitor (UseMultimon) is NOT passed here: it
            // is applied once at connect (ConfigureConnection) instead, so
            // changing it always means a deliberate reconnect.
            uint desktopW = (uint)((size.DesktopWidth) & ~1);
            // Masking with ~1 rounds the desktop size down to an even number, e.g. 1367x769
            // becomes 1366x768. ConfigureConnection applies the same rounding at connect time.
            uint desktopH = (uint)((size.DesktopHeight) & ~1);
            uint scale = (uint)size.ScalePercent;
            Log($"ResizeSession: UpdateSessionDisplaySettings({desktopW}x{desktopH}, scale {scale}%)");
            // The three zeros are passed for orientation-related parameters and the device scale
            // is fixed at 100. Only resolution and desktop scale vary with the window.
            rdp.UpdateSessionDisplaySettings(desktopW, desktopH, 0u, 0u, 0u, scale, 100u);
            _liveResizeConfirmed = true;
            Log("ResizeSession: UpdateSessionDisplaySettings OK.");
        }
        catch (Exception ex)
        {
            // A resize has to wait until the ActiveX is fully connected.
            Log("ResizeSession: UpdateSessionDisplaySettings failed (will retry): " + ex.Message);
        }
    }

    private RdpSize GetRdpSize()
    {
        // Taking the largest of the three WPF sizes covers the case where one of them has not been
        // updated yet. Max returns 0 if all three are 0.
        var width = Max(_host.ActualWidth, ActualWidth, RenderSize.Width);
        var height = Max(_host.ActualHeight, ActualHeight, RenderSize.Height);
        var dpi = VisualTreeHelper.GetDpi(this);

        // In per-monitor-v2 WPF apps, ActualWidth and ActualHeight are in DIPs.
        // Convert to physical pixels so we resize the remote session based on
        // the actual physical size available on screen.
        var clientW = (int)RdpScale.Px(width * dpi.DpiScaleX);
        var clientH = (int)RdpScale.Px(height * dpi.DpiScaleY);

        // The AX control's own client pixel size is the source of truth for what the
        // ActiveX can physically render; fall back to the converted layout size
        // until it reports one.
        var ocxClient = _rdpHost.ClientSize;
        // A ClientSize of 0 or 1 means the AxHost has not been laid out yet. The converted WPF
        // size is used instead, with a minimum of 320x240.
        var physicalW = ocxClient.Width > 1 ? ocxClient.Width : Math.Max(320, clientW);
        var physicalH = ocxClient.Height > 1 ? ocxClient.Height : Math.Max(240, clientH);
        Log($"GetRdpSize: ocxClient={ocxClient.Width}x{ocxClient.Height}, dipScaled={clientW}x{clientH}, dpi={dpi.DpiScaleX}");
        // The floor applies to the ClientSize value as well, so a small pane still yields at least
        // a 320x240 session.
        physicalW = Math.Max(320, physicalW);
        physicalH = Math.Max(240, physicalH);
        var size = RdpScale.FromPhysical(physicalW, physicalH, dpi.DpiScaleX, _hiDpi);
        return new RdpSize(physicalW, physicalH, size.W, size.H, size.Scale);
    }

    private readonly record struct RdpSize(int HostWidth, int HostHeight, int DesktopWidth, int DesktopHeight, int ScalePercent);

    private static double Max(params double[] values)
    {
        double max = 0;
        foreach (var value in values)
            if (value > max)
                max = value;
        return max;
    }

    private void ApplyHostBounds(int width, int height)
    {
        _lastHostWidth = width;
        _lastHostHeight = height;
    }

    // A single synchronous size read can catch the control before it has
    // settled into its final bounds, so poll across a short window until the
    // host reports a usable size.
    private async Task WaitForLayoutSizeAsync()
    {
        // The initial 300 ms delay plus up to 12 polls of 50 ms caps the wait at roughly 1 s.
        // After the last attempt the method returns even if the size is still under 150 DIPs, and
        // the connect proceeds with the 320x240 floor.
        await Task.Delay(300);
        for (var attempt = 0; attempt < 12; attempt++)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                UpdateLayout();
                _root.UpdateLayout();
                _host.UpdateLayout();
            }, System.Windows.Threading.DispatcherPriority.Send);

            // 150 DIPs is the threshold for a usable layout. Smaller values are taken to mean the
            // pane has not been measured yet.
            if (_host.ActualWidth > 150 && _host.ActualHeight > 150)
                return;

            await Task.Delay(50);
        }
    }

    private static NativeRdpHost CreateBestRdpHost()
    {
        foreach (var clsid in RdpControlClsids)
        {
            try
            {
                var host = new NativeRdpHost(clsid);
                Log($"CreateBestRdpHost: Successfully created CLSID={clsid}");
                return host;
            }
            catch (Exception ex)
            {
                Log($"CreateBestRdpHost: Failed for CLSID={clsid}: {ex.Message}");
            }
        }
        throw new InvalidOperationException("Microsoft Remote Desktop ActiveX control is not installed on this Windows system.");
    }

    private static dynamic GetAdvancedSettings(dynamic rdp)
    {
        // Interfaces are tried newest first, so the richest settings object the installed control
        // exposes is used. If every lookup fails, the base AdvancedSettings is read directly, and
        // that can throw.
        string[] properties = ["AdvancedSettings9", "AdvancedSettings8", "AdvancedSettings7", "AdvancedSettings6", "AdvancedSettings5", "AdvancedSettings4", "AdvancedSettings3", "AdvancedSettings2", "AdvancedSettings"];
        foreach (var property in properties)
        {
            try
            {
                return Microsoft.VisualBasic.Interaction.CallByName(rdp, property, Microsoft.VisualBasic.CallType.Get);
            }
            catch
            {
                try
                {
                    return rdp.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, rdp, null);
                }
                catch { }
            }
        }
        return rdp.AdvancedSettings;
    }

    private static dynamic GetTransportSettings(dynamic rdp)
    {
        string[] properties = ["TransportSettings4", "TransportSettings3", "TransportSettings2"];
        foreach (var property in properties)
        {
            try
            {
                return Microsoft.VisualBasic.Interaction.CallByName(rdp, property, Microsoft.VisualBasic.CallType.Get);
            }
            catch { }
        }
        // When no versioned transport settings are available, the base property is read. Any
        // failure there propagates out of ConfigureConnection and aborts the connect.
        return rdp.TransportSettings;
    }

    private void ConfigureConnection(dynamic rdp, string server, int port, string username, string password, RdpOptions opt, int width, int height, int scalePercent)
    {
        rdp.Server = server;
        rdp.UserName = username;
        rdp.DesktopWidth = width & ~1;
        rdp.DesktopHeight = height & ~1;
        // The scale properties are set only above 100%. At 100% the control's defaults apply.
        if (scalePercent > 100)
        {
            // DesktopScaleFactor is exposed as ExtendedProperty on
            // IMsRdpExtendedSettings, not as a wrapped .NET property.
            SetExtendedProperty(rdp, "DesktopScaleFactor", (uint)scalePercent);
            SetExtendedProperty(rdp, "DeviceScaleFactor", 100u);
        }
        TrySet(rdp, "ColorDepth", opt.ColorDepth);
        var logonDomain = opt.LogonDomain(username);
        if (logonDomain != null)
            rdp.Domain = logonDomain;

        var settings = GetAdvancedSettings(rdp);
        TrySet(settings, "RDPPort", port);
        TrySet(settings, "EnableCredSspSupport", true);
        TrySet(settings, "AuthenticationLevel", opt.AuthLevel);
        if (opt.AdminSession)
            TrySet(settings, "ConnectToAdministerServer", true);
        TrySet(settings, "RedirectClipboard", opt.RedirectClipboard);
        TrySet(settings, "RedirectDrives", opt.RedirectDrives);
        TrySet(settings, "RedirectPrinters", opt.RedirectPrinters);
        TrySet(settings, "AudioRedirectionMode", opt.AudioModeValue);
        TrySet(settings, "AudioCaptureRedirectionMode", opt.CaptureAudio);
        // Multi-monitor must be decided BEFORE Connect. Toggling it on a
        // live session only makes the server start/tear down its multi-
        // monitor mode, which kicks the client back to the login screen.
        if (opt.UseMultimon)
            TrySet(settings, "UseMultimon", true);
        // The gateway reuses the session's username and password. The gateway domain comes from
        // opt.Domain, not from the logon domain derived from the username.
        if (!string.IsNullOrWhiteSpace(opt.GatewayHost))
        {
            var transport = GetTransportSettings(rdp);
            TrySet(transport, "GatewayHostname", opt.GatewayHost.Trim());
            TrySet(transport, "GatewayUsageMethod", 1); // explicit always
            TrySet(transport, "GatewayProfileUsageMethod", 1);
            TrySet(transport, "GatewayCredsSource", 0);
            TrySet(transport, "GatewayCredSharing", 0);
            TrySet(transport, "GatewayUsername", username);
            if (!string.IsNullOrWhiteSpace(opt.Domain))
                TrySet(transport, "GatewayDomain", opt.Domain);
            if (!string.IsNullOrEmpty(password))
                TrySet(transport, "GatewayPassword", password);
        }
        TrySet(settings, "SmartSizing", true);
        TrySet(settings, "DisplayConnectionBar", false);
        TrySet(settings, "ContainerHandledFullScreen", 1);
        TrySet(settings, "BitmapPersistence", 1);
        TrySet(settings, "PerformanceFlags", opt.PerformanceFlags);
        // The password is set last, after all other settings. It is skipped when empty, so the
        // control can prompt for it.
        if (!string.IsNullOrEmpty(password))
            TrySet(settings, "ClearTextPassword", password);
    }

    /// <summary>
    /// The property is set through a VB Let, then a VB Set, then reflection. A failure is only
    /// logged and never thrown, so any single unsupported setting does not stop the connection.
    /// </summary>
    private static void TrySet(object target, string propertyName, object value)
    {
        var safeValue = SafeLogValue(propertyName, value);
        try
        {
            Microsoft.VisualBasic.Interaction.CallByName(target, propertyName, Microsoft.VisualBasic.CallType.Let, value);
            Log($"TrySet: CallByName Let OK for {propertyName}={safeValue}");
        }
        catch (Exception letEx)
        {
            try
            {
                Microsoft.VisualBasic.Interaction.CallByName(target, propertyName, Microsoft.VisualBasic.CallType.Set, value);
                Log($"TrySet: CallByName Set OK for {propertyName}={safeValue}");
            }
            catch (Exception setEx)
            {
                // Use reflection fallback for interface properties not exposed as .NET CoClass wrappers
                try
                {
                    target.GetType().InvokeMember(
                        propertyName,
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        target,
                        [value]);
                    Log($"TrySet: InvokeMember OK for {propertyName}={safeValue}");
                }
                catch (Exception invokeEx)
                {
                    Log($"TrySet: FAILED for {propertyName}={safeValue}. Errors:\n  Let: {letEx.Message}\n  Set: {setEx.Message}\n  InvokeMember: {invokeEx.Message}");
                }
            }
        }
    }

    private static string SafeLogValue(string propertyName, object value)
    {
        // Any property whose name contains "Password", compared case-insensitively, is logged as
        // <redacted>, which covers both ClearTextPassword and GatewayPassword.
        return propertyName.Contains("Password", StringComparison.OrdinalIgnoreCase) ? "<redacted>" : Convert.ToString(value) ?? "";
    }

    private static void Log(string message)
    {
        AppLog.Write("rdp", message);
    }

    private static void SetExtendedProperty(object ocx, string name, object value)
    {
        try
        {
            ((IMsRdpExtendedSettings)ocx).set_Property(name, ref value);
            Log($"SetExtendedProperty: {name}={value} OK");
        }
        catch (Exception ex)
        {
            Log($"SetExtendedProperty: {name}={value} FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// The method order must match the COM vtable: set_Property first, then get_Property.
    /// </summary>
    [ComImport, Guid("302D8188-0052-4807-806A-362B628F9AC5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMsRdpExtendedSettings
    {
        void set_Property([MarshalAs(UnmanagedType.BStr)] string name, ref object value);
        object get_Property([MarshalAs(UnmanagedType.BStr)] string name);
    }

    private sealed class NativeRdpHost : System.Windows.Forms.AxHost
    {
        public NativeRdpHost(string clsid) : base(clsid) { }
        /// <summary>
        /// Reading Rdp before CreateControl throws. Callers that may run earlier wrap the read in
        /// try/catch or check Created first.
        /// </summary>
        public dynamic Rdp => GetOcx() ?? throw new InvalidOperationException("The RDP ActiveX control has not been created yet.");
    }

}
