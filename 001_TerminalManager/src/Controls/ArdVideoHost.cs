/*
 * Hosts a Win32 child window inside WPF and shows a remote screen in it with Direct3D 11, turning
 * the window's mouse and keyboard messages into PointerInput, KeyInput and FocusLost events.
 * Frames arrive either as vertically stacked tiles of Y/U/V planes, which a pixel shader converts
 * to RGB, or as a BGRA framebuffer with a dirty rectangle. Both are uploaded into textures that
 * Redraw letterboxes into the swap chain, draws an optional text label over, and presents. Most
 * Direct3D work runs under one lock, and methods named ...Locked expect the caller to already hold
 * it. A failed present or resize rebuilds the device, or marks it lost and retries on later frames
 * at most once per half second, repainting the last framebuffer when one is kept. The remote
 * cursor shape becomes a native cursor that is applied only while the pointer is over the pane.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using WelbeNo.Core;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.D3DCompiler;
using Box = Vortice.Mathematics.Box;
using Color4 = Vortice.Mathematics.Color4;

namespace TerminalManager.Controls;

/// <summary>
/// WPF element that owns one child window of the "static" class and renders into it;
/// BuildWindowCore and DestroyWindowCore bracket the lifetime of both the window and the Direct3D
/// device.
/// </summary>
public sealed class ArdVideoHost : HwndHost
{
    /// <summary>
    /// Win32 window styles, messages and ShowWindow/SetWindowPos flags with the values Win32
    /// defines; SS_NOTIFY lets the static control receive mouse messages instead of passing hit
    /// tests through to its parent.
    /// </summary>
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int SsNotify = 0x00000100;
    private const int WmSize = 0x0005;
    private const int WmWindowPosChanging = 0x0046;
    private const uint SwpShowWindow = 0x0040;
    private const int SwHide = 0;
    private const int SwShowNoActivate = 8;

    private const int WmKillFocus = 0x0008;
    private const int WmSetCursor = 0x0020;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmLButtonDblClk = 0x0203;
    private const int WmRButtonDown = 0x0204;
    private const int WmRButtonUp = 0x0205;
    private const int WmRButtonDblClk = 0x0206;
    private const int WmMButtonDown = 0x0207;
    private const int WmMButtonUp = 0x0208;
    private const int WmMButtonDblClk = 0x0209;
    private const int WmMouseWheel = 0x020A;
    private const int WmMouseHWheel = 0x020E;
    private const int WmCaptureChanged = 0x0215;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    /// <summary>
    /// Button bits in a mouse message's wParam, set for each button still held; AnotherButtonHeld
    /// tests these three.
    /// </summary>
    private const long MkLButton = 0x0001;
    private const long MkRButton = 0x0002;
    private const long MkMButton = 0x0010;
    /// <summary>
    /// Byte offset of the flags field inside WINDOWPOS: two handle-sized fields, then four ints for
    /// x, y, cx and cy. On 64-bit this is 2*8+16 = 32, and on 32-bit it is 2*4+16 = 24.
    /// </summary>
    private static readonly int WindowPosFlagsOffset = 2 * IntPtr.Size + 16;

    /// <summary>
    /// Draws one triangle big enough to cover the viewport, with no vertex buffer: ids 0, 1, 2 give
    /// uv (0,0), (2,0), (0,2) and clip positions (-1,1), (3,1), (-1,-3). Clipping leaves exactly
    /// the viewport, where uv runs 0 to 1 from the top-left, so Draw(3, 0) fills whatever viewport
    /// is set.
    /// </summary>
    private const string VertexShaderSource =
        "void vs(uint id : SV_VertexID, out float4 pos : SV_Position, out float2 uv : TEXCOORD0)\n" +
        "{\n" +
        "    uv = float2((id << 1) & 2, id & 2);\n" +
        "    pos = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);\n" +
        "}";

    /// <summary>
    /// Three single-channel planes sampled at the same uv, so smaller chroma textures are stretched
    /// to luma size by the linear sampler. Luma is used as-is, and chroma is centred by subtracting
    /// 0.5 before the fixed matrix turns it into RGB with alpha 1.
    /// </summary>
    private const string PlanarShaderSource =
        "Texture2D YTex : register(t0);\n" +
        "Texture2D UTex : register(t1);\n" +
        "Texture2D VTex : register(t2);\n" +
        "SamplerState Samp : register(s0);\n" +
        "\n" +
        "float4 ps(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target\n" +
        "{\n" +
        "    float y  = YTex.Sample(Samp, uv).r;\n" +
        "    float cb = UTex.Sample(Samp, uv).r - 0.5;\n" +
        "    float cr = VTex.Sample(Samp, uv).r - 0.5;\n" +
        "    float r = y + 1.5748   * cr;\n" +
        "    float g = y - 0.187324 * cb - 0.468124 * cr;\n" +
        "    float b = y + 1.8556   * cb;\n" +
        "    return float4(r, g, b, 1.0);\n" +
        "}";

    /// <summary>
    /// Same conversion as the planar shader, but Cb and Cr come interleaved from the red and green
    /// channels of one R8G8 texture.
    /// </summary>
    private const string BiplanarShaderSource =
        "Texture2D YTex : register(t0);\n" +
        "Texture2D UVTex : register(t1);\n" +
        "SamplerState Samp : register(s0);\n" +
        "\n" +
        "float4 ps(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target\n" +
        "{\n" +
        "    float y  = YTex.Sample(Samp, uv).r;\n" +
        "    float2 c = UVTex.Sample(Samp, uv).rg;\n" +
        "    float cb = c.r - 0.5;\n" +
        "    float cr = c.g - 0.5;\n" +
        "    float r = y + 1.5748   * cr;\n" +
        "    float g = y - 0.187324 * cb - 0.468124 * cr;\n" +
        "    float b = y + 1.8556   * cb;\n" +
        "    return float4(r, g, b, 1.0);\n" +
        "}";

    /// <summary>
    /// Samples a BGRA texture and forces alpha to 1, so whatever the framebuffer carries in its
    /// fourth byte never shows through.
    /// </summary>
    private const string FramebufferShaderSource =
        "Texture2D FrameTex : register(t0);\n" +
        "SamplerState Samp : register(s0);\n" +
        "\n" +
        "float4 ps(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target\n" +
        "{\n" +
        "    return float4(FrameTex.Sample(Samp, uv).rgb, 1.0);\n" +
        "}";

    /// <summary>
    /// Returns the label texel unchanged; its colours are already premultiplied, which matches the
    /// One / InverseSourceAlpha blend set in DrawOverlay.
    /// </summary>
    private const string OverlayShaderSource =
        "Texture2D OverlayTex : register(t0);\n" +
        "SamplerState Samp : register(s0);\n" +
        "\n" +
        "float4 ps(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target\n" +
        "{\n" +
        "    return OverlayTex.Sample(Samp, uv);\n" +
        "}";

    /// <summary>
    /// Guards the Direct3D objects, textures, canvas fields and label pixels; the frame, resize,
    /// curtain and label paths take it before touching them.
    /// </summary>
    private readonly object _renderLock = new();
    /// <summary>
    /// Shared system arrow, loaded once; unlike _macCursor it is never passed to DestroyCursor.
    /// </summary>
    private readonly nint _arrowCursor = LoadCursor(nint.Zero, IdcArrow);
    /// <summary>
    /// The child window handle, zero before BuildWindowCore and after DestroyWindowCore.
    /// </summary>
    private nint _hwnd;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGISwapChain? _swapChain;
    private ID3D11RenderTargetView? _renderTarget;
    private ID3D11SamplerState? _sampler;
    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _planarShader;
    private ID3D11PixelShader? _biplanarShader;
    private ID3D11PixelShader? _framebufferShader;
    private ID3D11PixelShader? _overlayShader;
    private ID3D11BlendState? _overlayBlend;
    /// <summary>
    /// Label texture and the BGRA pixels it is uploaded from; _overlayDirty tells the next Redraw
    /// that the pixels or their size changed since the last upload.
    /// </summary>
    private ID3D11Texture2D? _overlayTexture;
    private ID3D11ShaderResourceView? _overlaySrv;
    private byte[]? _overlayPixels;
    private int _overlayWidth;
    private int _overlayHeight;
    private bool _overlayDirty;
    /// <summary>
    /// Gap in pixels between the surface's top-left corner and the label.
    /// </summary>
    private const int OverlayMargin = 8;
    /// <summary>
    /// Video textures: Y with U and V, Y with interleaved UV, or a single BGRA framebuffer,
    /// depending on _framebufferMode and _layout. ReleaseTextures frees them all together.
    /// </summary>
    private ID3D11Texture2D? _yTexture;
    private ID3D11Texture2D? _uTexture;
    private ID3D11Texture2D? _vTexture;
    private ID3D11Texture2D? _uvTexture;
    private ID3D11Texture2D? _framebufferTexture;
    private ID3D11ShaderResourceView? _ySrv;
    private ID3D11ShaderResourceView? _uSrv;
    private ID3D11ShaderResourceView? _vSrv;
    private ID3D11ShaderResourceView? _uvSrv;
    private ID3D11ShaderResourceView? _framebufferSrv;
    /// <summary>
    /// Size and kind of the live texture set; the Ensure methods compare against these to decide
    /// whether textures must be rebuilt.
    /// </summary>
    private int _canvasWidth;
    private int _canvasHeight;
    private VideoPixelLayout _layout;
    private bool _framebufferMode;
    /// <summary>
    /// Last client-area pointer position, reused for wheel and capture-lost events.
    /// </summary>
    private int _lastX;
    private int _lastY;
    /// <summary>
    /// Stopwatch ticks, added with Interlocked so the public getters can read them without the
    /// lock.
    /// </summary>
    private long _uploadTicks;
    private long _presentTicks;
    // The remote cursor's shape as a local cursor handle, shown while the pointer is over this pane.
    private nint _macCursor;
    // Set while a click gives the pane keyboard focus.
    private bool _takingFocus;
    // While true the child window is kept hidden.
    private bool _curtained;
    /// <summary>
    /// True only inside the ReleaseCapture call on button-up, so the WM_CAPTURECHANGED it triggers
    /// is not reported as a lost capture.
    /// </summary>
    private bool _releasingOwnCapture;
    /// <summary>
    /// The last full framebuffer array, kept so a rebuilt device can be repainted without waiting
    /// for the next frame.
    /// </summary>
    private byte[]? _framebufferPixels;
    /// <summary>
    /// Set during the redraw that follows a rebuild; a present failure then marks the device lost
    /// instead of rebuilding again.
    /// </summary>
    private bool _redrawingAfterRebuild;
    /// <summary>
    /// _deviceLost means the device objects are released and RetryLostDeviceLocked may rebuild
    /// them; _lastDeviceRetry holds the TickCount64 of the latest rebuild attempt, and attempts are
    /// spaced by DeviceRetryIntervalMs.
    /// </summary>
    private bool _deviceLost;
    private long _lastDeviceRetry;
    private const int DeviceRetryIntervalMs = 500;
    /// <summary>
    /// Back-buffer size last created, so ResizeTarget skips repeated notifications for the same
    /// size; zeroed whenever device resources are released.
    /// </summary>
    private int _targetWidth;
    private int _targetHeight;

    /// <summary>
    /// Win32 and GDI entry points for the child window, focus, capture, and building cursors from
    /// raw pixels.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint cursor);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(CursorPoint point);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadCursor(nint instance, int cursorName);

    [DllImport("user32.dll")]
    private static extern nint CreateIconIndirect(ref ICONINFO iconInfo);

    [DllImport("user32.dll")]
    private static extern bool DestroyCursor(nint cursor);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPV5HEADER header, uint usage,
        out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, nint bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern nint SetCapture(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    // Running totals of time spent uploading planes and presenting the swap chain. Atomic so another
    // thread can read them without the render lock.
    public long UploadTicks => Interlocked.Read(ref _uploadTicks);
    public long PresentTicks => Interlocked.Read(ref _presentTicks);

    // Show the remote cursor's artwork (or, for no shape, the Windows arrow) over this pane's client
    // area. Install the replacement before destroying the previous icon, so the cursor is never
    // momentarily unset while the mouse is still over this pane.
    public void SetCursorShape(AppleCursorShape shape)
    {
        // Keep the old handle so it can be destroyed only after the new one is in place.
        var old = _macCursor;
        // A shape that fails to convert leaves zero here, so the pane falls back to the arrow.
        _macCursor = shape != null ? CreateCursorFromShape(shape) : nint.Zero;
        // Only change the global cursor while the pointer is over this pane.
        if (AppliesCursorNow(PointerWindow(), Handle))
            SetCursor(_macCursor != nint.Zero ? _macCursor : _arrowCursor);
        if (old != nint.Zero) DestroyCursor(old);
    }

    // Cursor shape may change only while the pointer is over this pane.
    internal static bool AppliesCursorNow(nint windowUnderPointer, nint ours) =>
        ours != nint.Zero && windowUnderPointer == ours;

    /// <summary>
    /// Window under the screen pointer; zero when the pointer position can't be read, which never
    /// matches a real handle.
    /// </summary>
    private static nint PointerWindow() =>
        GetCursorPos(out var p) ? WindowFromPoint(p) : nint.Zero;

    // Builds an HCURSOR from a captured cursor's raw BGRA pixels via a top-down 32-bpp DIB section, then
    // a mask-only bitmap, wrapped as an icon with the shape's hotspot. The caller owns the returned
    // cursor and must DestroyCursor it.
    private static nint CreateCursorFromShape(AppleCursorShape shape)
    {
        // Reject empty shapes and buffers too short for width*height BGRA pixels; a 16x16 shape
        // needs at least 1024 bytes.
        if (shape.Width <= 0 || shape.Height <= 0
            || shape.Bgra.Length < shape.Width * shape.Height * 4) return nint.Zero;
        // Negative height makes the DIB top-down, so the first row in Bgra is the cursor's top
        // row.
        var header = new BITMAPV5HEADER
        {
            bV5Size = (uint)Marshal.SizeOf<BITMAPV5HEADER>(),
            bV5Width = shape.Width,
            bV5Height = -shape.Height,
            bV5Planes = 1,
            bV5BitCount = 32,
            bV5Compression = BiBitfields, // BI_BITFIELDS: explicit ARGB masks, the 32-bit layout CreateIconIndirect expects.
            bV5RedMask = 0x00FF0000,
            bV5GreenMask = 0x0000FF00,
            bV5BlueMask = 0x000000FF,
            bV5AlphaMask = 0xFF000000,
        };
        // CreateDIBSection returns a pointer to the bitmap's own pixel memory in bits, and the
        // shape's pixels are copied there.
        var color = CreateDIBSection(nint.Zero, ref header, DibRgbColors, out var bits, nint.Zero, 0);
        if (color == nint.Zero) return nint.Zero;
        // Free the bitmap if its memory pointer is missing, since nothing else would delete it.
        if (bits == nint.Zero) { DeleteObject(color); return nint.Zero; }
        Marshal.Copy(shape.Bgra, 0, bits, shape.Width * shape.Height * 4);
        // The alpha channel carries transparency; this mask is just a black placeholder sized to the icon.
        var mask = CreateBitmap(shape.Width, shape.Height, 1, 1, nint.Zero);
        // Hotspots are clamped into the image: a hotspot at x 40 on a 32-wide shape becomes 31,
        // and a negative one becomes 0.
        var info = new ICONINFO
        {
            fIcon = false,
            xHotspot = (uint)Math.Clamp(shape.HotspotX, 0, shape.Width - 1),
            yHotspot = (uint)Math.Clamp(shape.HotspotY, 0, shape.Height - 1),
            hbmMask = mask,
            hbmColor = color,
        };
        var cursor = CreateIconIndirect(ref info);
        // CreateIconIndirect copies the bitmaps into the cursor, so both GDI objects are deleted
        // here whether or not it succeeded; a zero result falls back to the arrow, like a rejected
        // shape.
        DeleteObject(color);
        DeleteObject(mask);
        return cursor;
    }

    /// <summary>
    /// Raised from WndProc on the thread that owns the child window, in message order.
    /// </summary>
    public event EventHandler<NativePointerEventArgs>? PointerInput;
    public event EventHandler<NativeKeyEventArgs>? KeyInput;
    public event EventHandler? FocusLost;
    // True while a click is giving this pane keyboard focus; see the button-down handling.
    public bool IsTakingFocus => _takingFocus;
    // The pane's client area in pixels.
    public (int Width, int Height) ClientPixelSize =>
        _hwnd != nint.Zero && GetClientRect(_hwnd, out var r) ? (Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top)) : (0, 0);

    // Whether the child window is held hidden. Frames still arrive and are drawn into the swap chain.
    public bool IsCurtained => _curtained;

    /// <summary>
    /// drawn true hides the child window at once; false shows it again only while the WPF element
    /// is visible.
    /// </summary>
    public void SetCurtain(bool drawn)
    {
        if (_curtained == drawn) return;
        _curtained = drawn;
        // Before the window exists only the flag is stored; BuildWindowCore reads it to create the
        // window hidden.
        if (_hwnd == nint.Zero) return;
        if (drawn) { ShowWindow(_hwnd, SwHide); return; }
        if (!IsVisible) return;
        ShowWindow(_hwnd, SwShowNoActivate);
        // Frames kept arriving while the window was hidden, so redraw to show the picture as it is now.
        lock (_renderLock)
            Redraw();
    }

    /// <summary>
    /// The window is at least 1x1, so the swap chain built right after always has a non-empty
    /// target.
    /// </summary>
    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // A curtained pane's child window is created hidden.
        _hwnd = CreateWindowEx(0, "static", "", WsChild | (_curtained ? 0 : WsVisible) | SsNotify,
            0, 0, Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight),
            hwndParent.Handle, nint.Zero, nint.Zero, nint.Zero);
        if (_hwnd == nint.Zero) throw new InvalidOperationException("Unable to create Direct3D child window.");
        // Device creation failure throws out of here, because CreateDeviceResources checks its
        // result and nothing catches on this path.
        CreateDeviceResources();
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Device objects go first, while the window the swap chain presents to still exists; the
        // remote cursor is destroyed along with them.
        ReleaseDeviceResources();
        if (hwnd.Handle != nint.Zero) DestroyWindow(hwnd.Handle);
        _hwnd = nint.Zero;
    }

    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        base.OnWindowPositionChanged(rcBoundingBox);
        // Both this and WM_SIZE call ResizeTarget; its size check makes the second call do
        // nothing.
        ResizeTarget();
    }

    // Whether a mouse button is still reported down. When one remains held this release does not give
    // up ownership of the mouse.
    internal static bool AnotherButtonHeld(nint keyState)
        => (keyState & (MkLButton | MkRButton | MkMButton)) != 0;

    /// <summary>
    /// Messages the pane consumes set handled; the rest (size, position, capture, focus) fall
    /// through to default processing. The return value is zero in every case.
    /// </summary>
    protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WmSetCursor:
                // Replace the static control's default arrow with the remote cursor while the pointer
                // is over the pane, or the arrow until one has arrived.
                SetCursor(_macCursor != nint.Zero ? _macCursor : _arrowCursor);
                handled = true;
                break;
            // lParam points at the WINDOWPOS about to be applied, so editing it in place before
            // default processing changes what the system does.
            case WmWindowPosChanging when _curtained && lParam != nint.Zero:
                // Keep position/size changes, but strip SWP_SHOWWINDOW so a curtained child stays hidden.
                var flags = (uint)Marshal.ReadInt32(lParam, WindowPosFlagsOffset);
                if ((flags & SwpShowWindow) != 0)
                    Marshal.WriteInt32(lParam, WindowPosFlagsOffset, (int)(flags & ~SwpShowWindow));
                break;
            case WmSize:
                ResizeTarget();
                break;
            case WmMouseMove:
            {
                // Client coordinates come from lParam; the position is remembered for later wheel
                // and cancel events.
                var pt = PointFromLParam(lParam);
                _lastX = pt.X;
                _lastY = pt.Y;
                PointerInput?.Invoke(this, new NativePointerEventArgs(NativePointerAction.Move, _lastX, _lastY, 0, 0));
                handled = true;
                break;
            }
            case WmLButtonDown:
            case WmLButtonDblClk:
            case WmRButtonDown:
            case WmRButtonDblClk:
            case WmMButtonDown:
            case WmMButtonDblClk:
            {
                // Take Win32 keyboard focus for this window on every click, so keystrokes reach the
                // remote side, then capture the mouse so the drag and release come here too.
                _takingFocus = true;
                try { SetFocus(hwnd); } finally { _takingFocus = false; }
                // Capture keeps moves and the release coming here after the pointer leaves the
                // pane, with coordinates outside the client area.
                SetCapture(hwnd);
                var pt = PointFromLParam(lParam);
                _lastX = pt.X;
                _lastY = pt.Y;
                // Double-clicks are reported as plain Down events; the button is 1, 2 or 4 from
                // ButtonFromMessage.
                PointerInput?.Invoke(this, new NativePointerEventArgs(NativePointerAction.Down, _lastX, _lastY, ButtonFromMessage(msg), 0));
                handled = true;
                break;
            }
            case WmLButtonUp:
            case WmRButtonUp:
            case WmMButtonUp:
            {
                // ReleaseCapture sends WM_CAPTURECHANGED, so mark only self-initiated releases.
                // Any other loss of capture is reported as CaptureLost.
                if (!AnotherButtonHeld(wParam))
                {
                    // wParam holds the buttons still down after this release, so releasing left
                    // while right is held keeps capture until right comes up.
                    _releasingOwnCapture = true;
                    try { ReleaseCapture(); }
                    finally { _releasingOwnCapture = false; }
                }
                var pt = PointFromLParam(lParam);
                _lastX = pt.X;
                _lastY = pt.Y;
                PointerInput?.Invoke(this, new NativePointerEventArgs(NativePointerAction.Up, _lastX, _lastY, ButtonFromMessage(msg), 0));
                handled = true;
                break;
            }
            // lParam is the window gaining capture; a cancel is sent only when capture moves
            // elsewhere and not because of our own release.
            case WmCaptureChanged:
                // Compare the new capture owner (LPARAM) with our own handle before sending the cancel.
                if (!_releasingOwnCapture && lParam != hwnd)
                    PointerInput?.Invoke(this, new NativePointerEventArgs(NativePointerAction.CaptureLost, _lastX, _lastY, 0, 0));
                break;
            case WmKillFocus:
                // Not consumed, so default focus handling still runs after listeners are told.
                FocusLost?.Invoke(this, EventArgs.Empty);
                break;
            case WmMouseWheel:
            {
                // The delta is the signed high word of wParam, so scrolling down gives a negative
                // value such as -120. A wheel message's lParam holds screen coordinates, so the
                // last client position is sent instead.
                var delta = (short)((long)wParam >> 16);
                PointerInput?.Invoke(this, new NativePointerEventArgs(NativePointerAction.Wheel, _lastX, _lastY, 0, delta));
                handled = true;
                break;
            }
            case WmMouseHWheel:
            {
                var delta = (short)((long)wParam >> 16);
                PointerInput?.Invoke(this, new NativePointerEventArgs(NativePointerAction.HorizontalWheel, _lastX, _lastY, 0, delta));
                handled = true;
                break;
            }
            case WmKeyDown:
            case WmSysKeyDown:
                // wParam is the virtual-key code; system key messages (Alt held, or F10) are
                // reported like ordinary keys, and marking them handled keeps default processing
                // from acting on them.
                KeyInput?.Invoke(this, new NativeKeyEventArgs((int)wParam, true));
                handled = true;
                break;
            case WmKeyUp:
            case WmSysKeyUp:
                KeyInput?.Invoke(this, new NativeKeyEventArgs((int)wParam, false));
                handled = true;
                break;
        }

        return nint.Zero;
    }

    /// <summary>
    /// Builds the device, a two-buffer flip swap chain bound to the child window, the render
    /// target, sampler, shaders and blend state. Called from BuildWindowCore and
    /// RebuildDeviceLocked; any failure throws, and only the rebuild path catches it.
    /// </summary>
    private void CreateDeviceResources()
    {
        var (width, height) = ClientPixelSize;
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        _targetWidth = width;
        _targetHeight = height;
        var swapChainDescription = new SwapChainDescription
        {
            BufferCount = 2,
            BufferDescription = new ModeDescription((uint)width, (uint)height, new Rational(60, 1), Format.B8G8R8A8_UNorm),
            BufferUsage = Usage.RenderTargetOutput,
            OutputWindow = _hwnd,
            SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.FlipDiscard,
            Windowed = true,
        };

        // Only a hardware driver at feature level 11_0 is requested, matching the 5_0 shader
        // profiles compiled below.
        var creation = D3D11.D3D11CreateDeviceAndSwapChain(
            null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 },
            swapChainDescription,
            out _swapChain,
            out _device,
            out _,
            out _context);
        creation.CheckError();

        // Disposing the buffer right away leaves the render target view as the only reference to
        // it, and ResizeTarget drops that view before ResizeBuffers.
        using var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _renderTarget = _device!.CreateRenderTargetView(backBuffer);

        // Linear filtering stretches video and chroma to the viewport; clamping stops edge texels
        // from blending with the opposite edge.
        _sampler = _device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp,
        });

        var vertexShad = Compiler.Compile(VertexShaderSource, "vs", "vs.hlsl", "vs_5_0");
        var planarShad = Compiler.Compile(PlanarShaderSource, "ps", "planar.hlsl", "ps_5_0");
        var biplanarShad = Compiler.Compile(BiplanarShaderSource, "ps", "biplanar.hlsl", "ps_5_0");
        _vertexShader = _device.CreateVertexShader(vertexShad.Span);
        _planarShader = _device.CreatePixelShader(planarShad.Span);
        _biplanarShader = _device.CreatePixelShader(biplanarShad.Span);
        var framebufferShad = Compiler.Compile(FramebufferShaderSource, "ps", "framebuffer.hlsl", "ps_5_0");
        _framebufferShader = _device.CreatePixelShader(framebufferShad.Span);
        var overlayShad = Compiler.Compile(OverlayShaderSource, "ps", "overlay.hlsl", "ps_5_0");
        _overlayShader = _device.CreatePixelShader(overlayShad.Span);
        // Premultiplied-alpha blending: the label's colour is added over the video, which is
        // scaled by one minus the label's alpha.
        _overlayBlend = _device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));
        // A label set while no Direct3D device existed waits to be uploaded by the first
        // SyncOverlayTexture call on this device.
        _overlayDirty = _overlayPixels != null;
    }

    // Shows (or clears, for null/empty text) the informational label in the top-left corner. Callable
    // from any thread: it only stores the pixels under the lock and marks them dirty, so a label set
    // while the device is gone waits for the next device with the rest of the video.
    public void SetOverlayText(string? text)
    {
        // Clearing still goes through the dirty flag, so the next Redraw frees the texture.
        if (string.IsNullOrEmpty(text)) { lock (_renderLock) { _overlayPixels = null; _overlayDirty = true; } return; }
        // Text is laid out at 11 device-independent units on one line, trimmed with an ellipsis;
        // the box leaves 8 units of padding left and right and 3 above and below.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.White, dpi)
        { MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        var width = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace + 16);
        var height = Math.Ceiling(formatted.Height + 6);
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), null,
                new Rect(0, 0, width, height), 6, 6);
            formatted.SetForegroundBrush(new SolidColorBrush(Color.FromRgb(229, 231, 235)));
            drawing.DrawText(formatted, new Point(8, 3));
        }
        // Pixel size is the DIP size times the display scale, rounded up: a 116-unit box at 1.5x
        // gives 174 pixels. Rendering at 96*scale dpi makes the DIP drawing fill exactly that
        // bitmap.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * dpi));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * dpi));
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * dpi, 96 * dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Pbgra32 rows are width*4 bytes with no padding, matching the B8G8R8A8 texture and the
        // row pitch used in SyncOverlayTexture.
        var pixels = new byte[pixelWidth * pixelHeight * 4];
        bitmap.CopyPixels(pixels, pixelWidth * 4, 0);
        lock (_renderLock)
        {
            _overlayPixels = pixels; _overlayWidth = pixelWidth; _overlayHeight = pixelHeight; _overlayDirty = true;
        }
    }

    /// <summary>
    /// Called only from Redraw under the lock; moves the latest label pixels onto the GPU once per
    /// change.
    /// </summary>
    private void SyncOverlayTexture()
    {
        if (!_overlayDirty || _device == null || _context == null) return;
        _overlayDirty = false;
        if (_overlayPixels == null)
        {
            _overlaySrv?.Dispose(); _overlaySrv = null;
            _overlayTexture?.Dispose(); _overlayTexture = null;
            return;
        }
        // A texture of a different size can't take the new pixels, so it is replaced; same-size
        // updates reuse it.
        if (_overlayTexture == null || _overlayTexture.Description.Width != _overlayWidth || _overlayTexture.Description.Height != _overlayHeight)
        {
            _overlaySrv?.Dispose(); _overlaySrv = null;
            _overlayTexture?.Dispose();
            _overlayTexture = CreateTexture(_overlayWidth, _overlayHeight, Format.B8G8R8A8_UNorm);
            _overlaySrv = _device.CreateShaderResourceView(_overlayTexture);
        }
        _context.UpdateSubresource<byte>(_overlayPixels.AsSpan(), _overlayTexture, 0,
            (uint)(_overlayWidth * 4), 0, null);
    }

    // Over the composited surface, ignoring the encode scaling: the label sits in the view's own corner.
    private void DrawOverlay(int surfaceWidth, int surfaceHeight)
    {
        // Relies on the topology, vertex shader and sampler that Redraw bound just before.
        if (_overlayTexture == null || _overlaySrv == null || _context == null) return;
        // The viewport starts at the margin and is cut to fit the surface, and a smaller viewport
        // squeezes the whole label rather than cropping it. On a 100-pixel-wide surface, a
        // 150-pixel label gets w = 92.
        var w = Math.Min(_overlayWidth, Math.Max(0, surfaceWidth - OverlayMargin));
        var h = Math.Min(_overlayHeight, Math.Max(0, surfaceHeight - OverlayMargin));
        if (w <= 0 || h <= 0) return;
        _context.RSSetViewport(OverlayMargin, OverlayMargin, w, h, 0.0f, 1.0f);
        _context.OMSetBlendState(_overlayBlend, new Color4(1f, 1f, 1f, 1f), uint.MaxValue);
        _context.PSSetShader(_overlayShader);
        _context.PSSetShaderResources(0, new[] { _overlaySrv });
        _context.Draw(3, 0);
        // Blending is turned off again so the next frame's video draw stays opaque.
        _context.OMSetBlendState(null, new Color4(1f, 1f, 1f, 1f), uint.MaxValue);
    }

    /// <summary>
    /// Tiles are stacked top to bottom into one canvas as wide as the first tile, whose layout also
    /// picks the textures. changedTiles lists the tile indexes to upload, and an empty collection
    /// uploads all of them.
    /// </summary>
    public void PresentPlanes(IReadOnlyList<DecodedVideoPlanes> tiles, IReadOnlyCollection<int> changedTiles, int canvasWidth, int canvasHeight, int cropHeight = 0)
    {
        if (tiles.Count == 0) return;
        var width = tiles[0].Width;
        // cropHeight trims the stacked height, and 0 keeps all of it: three 400-row tiles with
        // cropHeight 1080 give 1200 rows cut to 1080.
        var height = VisibleRows(0, tiles.Sum(tile => tile.Height), cropHeight);

        if (width <= 0 || height <= 0) return;

        lock (_renderLock)
        {
            // A missing device is either gone with the window or marked lost; only a lost one is
            // retried, at most once per retry interval.
            if (_device == null || _context == null)
            {
                if (!RetryLostDeviceLocked() || _device == null || _context == null) return;
            }

            // New textures start empty, so after a recreation every tile is uploaded regardless of
            // changedTiles.
            var recreated = EnsureTextures(width, height, tiles[0].Layout);
            // HashSet lookup is O(1) per tile; the delta path can name every tile when most
            // merged lines changed, and a linear Contains scan per tile would go quadratic.
            HashSet<int>? changedSet = recreated || changedTiles.Count == 0 ? null : changedTiles.ToHashSet();

            int originY = 0;
            var uploadStart = Stopwatch.GetTimestamp();
            for (int index = 0; index < tiles.Count; index++)
            {
                if (changedSet == null || changedSet.Contains(index))
                {
                    // Continuing the 1080-row example, tile 2 starts at 800 and only 280 of its
                    // 400 rows are uploaded; tiles starting at or below the crop are skipped.
                    if (originY < height) UploadPlane(tiles[index], originY, VisibleRows(originY, tiles[index].Height, height));
                }
                // originY advances for skipped tiles too, so later tiles keep their place.
                originY += tiles[index].Height;
            }
            Interlocked.Add(ref _uploadTicks, Stopwatch.GetTimestamp() - uploadStart);
            Redraw();
        }
    }

    /// <summary>
    /// pixels must hold width*height*4 bytes; checked arithmetic throws OverflowException rather
    /// than wrapping for huge sizes.
    /// </summary>
    public void PresentFramebuffer(byte[] pixels, int width, int height, int dirtyX, int dirtyY, int dirtyWidth, int dirtyHeight)
    {
        if (width <= 0 || height <= 0 || pixels.Length < checked(width * height * 4)) return;
        // The dirty rectangle is clipped to the frame: with width 1920, dirtyX 1900 and dirtyWidth
        // 100 give 20 columns, and an empty result draws nothing.
        dirtyX = Math.Clamp(dirtyX, 0, width);
        dirtyY = Math.Clamp(dirtyY, 0, height);
        dirtyWidth = Math.Clamp(dirtyWidth, 0, width - dirtyX);
        dirtyHeight = Math.Clamp(dirtyHeight, 0, height - dirtyY);
        if (dirtyWidth <= 0 || dirtyHeight <= 0) return;

        lock (_renderLock)
        {
            if (_device == null || _context == null)
            {
                if (!RetryLostDeviceLocked() || _device == null || _context == null) return;
            }

            // Kept before the upload so a device rebuild can re-upload the whole frame.
            _framebufferPixels = pixels;
            var recreated = EnsureFramebufferTexture(width, height);
            if (recreated)
            {
                // A fresh texture has no earlier content, so the whole frame is uploaded.
                dirtyX = 0; dirtyY = 0; dirtyWidth = width; dirtyHeight = height;
            }
            // The source span starts at the dirty rectangle's top-left byte and keeps the
            // full-frame row pitch, so each row of the box reads from the right place.
            var start = (dirtyY * width + dirtyX) * 4;
            var box = new Box(dirtyX, dirtyY, 0, dirtyX + dirtyWidth, dirtyY + dirtyHeight, 1);
            _context.UpdateSubresource<byte>(pixels.AsSpan(start), _framebufferTexture, 0, (uint)(width * 4), 0, box);
            Redraw();
        }
    }

    /// <summary>
    /// Returns true when it creates a new texture, dropping any plane textures; the same size in
    /// framebuffer mode reuses the existing one.
    /// </summary>
    private bool EnsureFramebufferTexture(int width, int height)
    {
        if (_framebufferTexture != null && _framebufferMode && _canvasWidth == width && _canvasHeight == height) return false;
        ReleaseTextures();
        _canvasWidth = width;
        _canvasHeight = height;
        _framebufferMode = true;
        _framebufferTexture = CreateTexture(width, height, Format.B8G8R8A8_UNorm);
        _framebufferSrv = _device!.CreateShaderResourceView(_framebufferTexture);
        return true;
    }

    /// <summary>
    /// Returns true after rebuilding; a new size, a new layout or a switch from framebuffer mode
    /// all force new textures. Biplanar420 gets one two-channel chroma texture, and other layouts
    /// get separate U and V.
    /// </summary>
    private bool EnsureTextures(int width, int height, VideoPixelLayout layout)
    {
        if (!_framebufferMode && _yTexture != null && _canvasWidth == width && _canvasHeight == height && _layout == layout) return false;
        ReleaseTextures();
        _canvasWidth = width;
        _canvasHeight = height;
        _layout = layout;
        _framebufferMode = false;
        var chromaWidth = ChromaExtent(width, layout);
        var chromaHeight = ChromaExtent(height, layout);

        _yTexture = CreateTexture(width, height, Format.R8_UNorm);
        _ySrv = _device!.CreateShaderResourceView(_yTexture);
        if (layout == VideoPixelLayout.Biplanar420)
        {
            _uvTexture = CreateTexture(chromaWidth, chromaHeight, Format.R8G8_UNorm);
            _uvSrv = _device.CreateShaderResourceView(_uvTexture);
        }
        else
        {
            _uTexture = CreateTexture(chromaWidth, chromaHeight, Format.R8_UNorm);
            _vTexture = CreateTexture(chromaWidth, chromaHeight, Format.R8_UNorm);
            _uSrv = _device.CreateShaderResourceView(_uTexture);
            _vSrv = _device.CreateShaderResourceView(_vTexture);
        }
        return true;
    }

    /// <summary>
    /// Every layout other than Planar444 halves chroma in both directions, rounding up. For example, a
    /// 1921x1081 canvas gives 961x541 chroma.
    /// </summary>
    public static int ChromaExtent(int size, VideoPixelLayout layout) =>
        layout != VideoPixelLayout.Planar444 ? (size + 1) / 2 : size;

    /// <summary>
    /// One mip level, one array slice, GPU-only default usage: contents come only from
    /// UpdateSubresource.
    /// </summary>
    private ID3D11Texture2D CreateTexture(int width, int height, Format format) =>
        _device!.CreateTexture2D(format, (uint)width, (uint)height, 1, 1,
            null, BindFlags.ShaderResource, ResourceOptionFlags.None, ResourceUsage.Default, CpuAccessFlags.None);

    /// <summary>
    /// Rows of a strip starting at originY that lie above limit, where limit &lt;= 0 means no
    /// limit: VisibleRows(800, 400, 1080) is 280 and VisibleRows(1200, 400, 1080) is 0.
    /// </summary>
    public static int VisibleRows(int originY, int rows, int limit) => limit > 0 ? Math.Clamp(limit - originY, 0, rows) : rows;

    private void UploadPlane(DecodedVideoPlanes tile, int originY, int rows)
    {
        // Copies the first rows luma rows of a tile into the canvas at originY, plus the matching
        // chroma rows.
        if (rows <= 0) return;
        var context = _context!;
        // Full-resolution layouts keep chroma rows aligned with luma; 4:2:0 chroma rows are
        // half-resolution and start at a chroma-row boundary because the raw cropped canvas height is even.
        var luma = tile.Layout == VideoPixelLayout.Planar444;
        // Subsampled chroma rows round up: 280 luma rows at originY 800 map to 140 chroma rows at
        // chroma row 400, capped by the tile's own chroma height.
        var chromaY = luma ? originY : originY / 2;
        var chromaRows = luma ? rows : Math.Min(tile.ChromaHeight, (rows + 1) / 2);
        UploadRowStrided(context, tile.Y, tile.YStride, _yTexture!, tile.Width, rows, originY);
        if (tile.Biplanar)
            UploadRowStrided(context, tile.U, tile.UStride, _uvTexture!, tile.ChromaWidth, chromaRows, chromaY);
        else
        {
            UploadRowStrided(context, tile.U, tile.UStride, _uTexture!, tile.ChromaWidth, chromaRows, chromaY);
            // A tile without a V plane leaves the V texture unchanged.
            if (tile.V != null)
                UploadRowStrided(context, tile.V, tile.VStride, _vTexture!, tile.ChromaWidth, chromaRows, chromaY);
        }
    }

    private static void UploadRowStrided(ID3D11DeviceContext context, byte[] data, int stride,
        ID3D11Texture2D? texture, int width, int height, int originY)
    {
        // The box covers rows originY to originY+height at full width; the source is read from the
        // start of data, stepping stride bytes per row.
        if (texture == null || data.Length == 0 || width <= 0 || height <= 0) return;
        var box = new Box(0, originY, 0, width, originY + height, 1);
        context.UpdateSubresource<byte>(data.AsSpan(), texture, 0, (uint)stride, 0, box);
    }

    /// <summary>
    /// Callers hold the lock. Clears to the letterbox colour, fits the canvas into the client area
    /// with LetterboxLayout.Fit, draws the active texture set with its matching pixel shader, adds
    /// the label, then presents.
    /// </summary>
    private void Redraw()
    {
        if (_device == null || _context == null || _renderTarget == null || _swapChain == null) return;
        var (width, height) = ClientPixelSize;
        // Nothing is drawn before the first frame has set a canvas size.
        if (width <= 0 || height <= 0 || _canvasWidth <= 0 || _canvasHeight <= 0) return;

        _context.OMSetRenderTargets(_renderTarget);
        _context.ClearRenderTargetView(_renderTarget, new Color4(0.039f, 0.063f, 0.102f, 1.0f)); // #0A1019 letterbox

        LetterboxRect view = LetterboxLayout.Fit(width, height, _canvasWidth, _canvasHeight);
        _context.RSSetViewport((float)view.X, (float)view.Y, (float)view.Width, (float)view.Height, 0f, 1f);

        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertexShader);
        if (_framebufferMode)
        {
            _context.PSSetShader(_framebufferShader);
            _context.PSSetShaderResources(0, new[] { _framebufferSrv! });
        }
        else if (_layout == VideoPixelLayout.Biplanar420)
        {
            _context.PSSetShader(_biplanarShader);
            _context.PSSetShaderResources(0, new[] { _ySrv!, _uvSrv! });
        }
        else
        {
            _context.PSSetShader(_planarShader);
            _context.PSSetShaderResources(0, new[] { _ySrv!, _uSrv!, _vSrv! });
        }
        _context.PSSetSampler(0, _sampler);
        _context.Draw(3, 0);

        // The label belongs to the local view, after the remote surface is drawn.
        SyncOverlayTexture();
        DrawOverlay(width, height);

        var presentStart = Stopwatch.GetTimestamp();
        // Sync interval 0 presents without waiting for the vertical blank.
        var presentResult = _swapChain.Present(0, PresentFlags.None);
        Interlocked.Add(ref _presentTicks, Stopwatch.GetTimestamp() - presentStart);
        if (presentResult.Failure)
        {
            // A failure while redrawing right after a rebuild, or within the retry interval, marks the
            // device lost instead of rebuilding again at once.
            if (_redrawingAfterRebuild || Environment.TickCount64 - _lastDeviceRetry < DeviceRetryIntervalMs)
            {
                ReleaseDeviceResourcesLocked();
                _deviceLost = true;
                return;
            }
            // Otherwise the device is rebuilt immediately, which also repaints a kept framebuffer.
            RebuildDeviceLocked();
        }
    }

    /// <summary>
    /// Exceptions treated as device faults; any other exception propagates.
    /// </summary>
    private static bool IsDeviceError(Exception ex) => ex is SharpGenException or COMException;

    /// <summary>
    /// Returns true only if the device was marked lost, the interval has passed and the rebuild
    /// produced a device; after an attempt at tick 10,000 the next may start at 10,500.
    /// </summary>
    private bool RetryLostDeviceLocked()
    {
        if (!_deviceLost) return false;
        var now = Environment.TickCount64;
        if (now - _lastDeviceRetry < DeviceRetryIntervalMs) return false;
        _lastDeviceRetry = now;
        RebuildDeviceLocked();
        return _device != null && _context != null;
    }

    /// <summary>
    /// Tears everything down and recreates it; on a device error it leaves the device released and
    /// lost for a later retry. In plane mode, textures return with the next frame; in framebuffer
    /// mode, the kept pixels are uploaded and drawn at once.
    /// </summary>
    private void RebuildDeviceLocked()
    {
        _lastDeviceRetry = Environment.TickCount64;
        ReleaseDeviceResourcesLocked();
        try { CreateDeviceResources(); }
        catch (Exception ex) when (IsDeviceError(ex))
        {
            ReleaseDeviceResourcesLocked();
            _deviceLost = true;
            return;
        }
        _deviceLost = false;

        var pixels = _framebufferPixels;
        if (!_framebufferMode || pixels == null || _device == null || _context == null) return;
        // Skip the repaint when the kept array is smaller than the canvas it would fill.
        if (_canvasWidth <= 0 || _canvasHeight <= 0 || pixels.Length < _canvasWidth * _canvasHeight * 4) return;
        EnsureFramebufferTexture(_canvasWidth, _canvasHeight);
        _context.UpdateSubresource<byte>(pixels.AsSpan(), _framebufferTexture, 0, (uint)(_canvasWidth * 4), 0,
            new Box(0, 0, 0, _canvasWidth, _canvasHeight, 1));
        // A failed present inside this redraw must not start another rebuild.
        _redrawingAfterRebuild = true;
        try { Redraw(); }
        finally { _redrawingAfterRebuild = false; }
    }

    /// <summary>
    /// Resizes the swap chain buffers to the client area under the lock; does nothing before the
    /// device exists or while it is lost.
    /// </summary>
    private void ResizeTarget()
    {
        lock (_renderLock)
        {
            if (_swapChain == null || _context == null || _renderTarget == null) return;
            var (width, height) = ClientPixelSize;
            if (width <= 0 || height <= 0) return;
            // Skip resizes that do not change the size.
            if (width == _targetWidth && height == _targetHeight) return;
            _targetWidth = width; _targetHeight = height;
            // The render target view is unbound and disposed first, because ResizeBuffers fails
            // while references to the back buffer remain.
            _context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            _renderTarget.Dispose(); _renderTarget = null;
            try
            {
                var resize = _swapChain.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm);
                resize.CheckError();
                using var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
                _renderTarget = _device!.CreateRenderTargetView(backBuffer);
            }
            // Treat a device fault during resize the same as one during Present.
            catch (Exception ex) when (IsDeviceError(ex))
            {
                RebuildDeviceLocked();
            }
        }
    }

    /// <summary>
    /// Frees each video texture and view; the overlay and device objects are left alone.
    /// </summary>
    private void ReleaseTextures()
    {
        _ySrv?.Dispose(); _ySrv = null;
        _uSrv?.Dispose(); _uSrv = null;
        _vSrv?.Dispose(); _vSrv = null;
        _uvSrv?.Dispose(); _uvSrv = null;
        _framebufferSrv?.Dispose(); _framebufferSrv = null;
        _yTexture?.Dispose(); _yTexture = null;
        _uTexture?.Dispose(); _uTexture = null;
        _vTexture?.Dispose(); _vTexture = null;
        _uvTexture?.Dispose(); _uvTexture = null;
        _framebufferTexture?.Dispose(); _framebufferTexture = null;
    }

    /// <summary>
    /// Releases Direct3D under the lock, then the remote cursor, which belongs to this window
    /// rather than to the device.
    /// </summary>
    private void ReleaseDeviceResources()
    {
        lock (_renderLock)
        {
            ReleaseDeviceResourcesLocked();
        }
        if (_macCursor != nint.Zero)
        {
            DestroyCursor(_macCursor);
            _macCursor = nint.Zero;
        }
    }

    private void ReleaseDeviceResourcesLocked()
    {
        // Forget the back-buffer size along with the back buffer.
        _targetWidth = _targetHeight = 0;
        // ClearState unbinds everything first; errors from a broken or disposed context are
        // swallowed so the release continues.
        try { _context?.ClearState(); } catch (Exception ex) when (ex is NullReferenceException or SharpGenException or COMException or ObjectDisposedException) { }
        ReleaseTextures();
        _overlaySrv?.Dispose(); _overlaySrv = null;
        _overlayTexture?.Dispose(); _overlayTexture = null;
        _overlayBlend?.Dispose(); _overlayBlend = null;
        _overlayShader?.Dispose(); _overlayShader = null;
        _renderTarget?.Dispose(); _renderTarget = null;
        _sampler?.Dispose(); _sampler = null;
        _vertexShader?.Dispose(); _vertexShader = null;
        _planarShader?.Dispose(); _planarShader = null;
        _biplanarShader?.Dispose(); _biplanarShader = null;
        _framebufferShader?.Dispose(); _framebufferShader = null;
        // Views, shaders and states are disposed before the swap chain, context and device that
        // created them.
        _swapChain?.Dispose(); _swapChain = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
    }

    /// <summary>
    /// Coordinates are signed 16-bit words, so a captured drag left of the pane yields a negative
    /// x: a low word of 0xFFF6 gives -10.
    /// </summary>
    private static (int X, int Y) PointFromLParam(nint lParam)
    {
        var raw = unchecked((int)(long)lParam);
        return ((short)(raw & 0xffff), (short)(raw >> 16));
    }

    /// <summary>
    /// Distinct bit values per button; move, wheel and cancel events pass 0 instead.
    /// </summary>
    private static int ButtonFromMessage(int msg) => msg switch
    {
        WmLButtonDown or WmLButtonUp or WmLButtonDblClk => 1,
        WmRButtonDown or WmRButtonUp or WmRButtonDblClk => 2,
        WmMButtonDown or WmMButtonUp or WmMButtonDblClk => 4,
        _ => 0,
    };

    /// <summary>
    /// Mirrors Win32 RECT; for a client rectangle, Left and Top are 0.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Mirrors Win32 POINT, holding screen coordinates here.
    /// </summary>
    private struct CursorPoint { public int X, Y; }

    /// <summary>
    /// Mirrors Win32 ICONINFO; the bool marshals as a 4-byte BOOL by default.
    /// </summary>
    private struct ICONINFO
    {
        public bool fIcon;   // FALSE: a cursor, with its hotspot in xHotspot/yHotspot.
        public uint xHotspot;
        public uint yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    // A 32-bpp top-down DIB header, 124 bytes as GDI defines it; bV5Size tells GDI how much to read.
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPV5HEADER
    {
        public uint bV5Size;
        public int bV5Width;
        public int bV5Height;
        public ushort bV5Planes;
        public ushort bV5BitCount;
        public uint bV5Compression;
        public uint bV5SizeImage;
        public int bV5XPelsPerMeter;
        public int bV5YPelsPerMeter;
        public uint bV5ClrUsed;
        public uint bV5ClrImportant;
        public uint bV5RedMask;
        public uint bV5GreenMask;
        public uint bV5BlueMask;
        public uint bV5AlphaMask;
        public uint bV5CSType;
        public CIEXYZTRIPLE bV5Endpoints;
        public uint bV5GammaRed;
        public uint bV5GammaGreen;
        public uint bV5GammaBlue;
        public uint bV5Intent;
        public uint bV5ProfileData;
        public uint bV5ProfileSize;
        public uint bV5Reserved;
    }

    /// <summary>
    /// Colour-space endpoints of the V5 header, left zero here; present so the struct reaches its
    /// full size.
    /// </summary>
    private struct CIEXYZTRIPLE
    {
        public int rX, rY, rZ, gX, gY, gZ, bX, bY, bZ;
    }

    /// <summary>
    /// BI_BITFIELDS and DIB_RGB_COLORS values from the GDI headers.
    /// </summary>
    private const uint BiBitfields = 3;
    private const uint DibRgbColors = 0;
    // MAKEINTRESOURCEW(32512): the standard arrow.
    private const int IdcArrow = 32512;

    /// <summary>
    /// Nothing to set up here; the window and device come from BuildWindowCore.
    /// </summary>
    public ArdVideoHost()
    {
    }
}
