using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZaltaRix.Rdp;

public sealed class RenlaNiaOptions
{
    public string Host; 
    public int Port; 
    public string Username; 
    public string Password; public string Domain;
    public int Width = 1280; 
    public int Height = 800; 
    public bool IgnoreCertificate; 
    public bool EnableGfx = true;
    public bool EnableClipboard = true;
    public bool EnableAudio;
    public int ColorDepth = 32;
    public bool RedirectDrives;
    public bool RedirectPrinters;
    public bool RedirectSmartcards;
    public bool AudioCapture;

    /// <summary>
    /// Negotiate UDP transport (MS-RDPEUDP).
    /// </summary>
    public bool EnableUdp;

    /// <summary>
    /// Advertise RemoteFX (progressive codec); the server chooses.
    /// </summary>
    public bool RemoteFx;

    // RemoteApp. RemoteAppProgram is either "|alias" for a
    // program the server publishes in the RemoteApp Programs list, or a
    // path to an executable on the server.
    public bool RemoteApp;
    public string RemoteAppProgram;
    public string RemoteAppArgs;
    public string RemoteAppWorkingDir;

    /// <summary>
    /// Connection performance flags bitmask.
    /// </summary>
    public int PerformanceFlags;

    /// <summary>
    /// Span a multi-monitor session across every local monitor.
    /// </summary>
    public bool UseMultimon;

    /// <summary>
    /// Audio endpoint mode, passed through to the native layer.
    /// </summary>
    public int AudioMode;

    // How strictly the server must authenticate itself.
    public int AuthLevel = 2;

    // Pinned server certificate fingerprint.
    public string ExpectedFingerprint;

    // RD Gateway. Empty Host disables it.
    public string GatewayHost;
    public string GatewayExpectedFingerprint;

    /// <summary>
    /// Admin session ("/admin").
    /// </summary>
    public bool AdminSession;

    /// <summary>
    /// Desktop zoom in percent; above 100 the session is opened scaled.
    /// </summary>
    public int DesktopScale = 100;
}

/// <summary>One virtual file on the remote clipboard. Mirrors struct brdp_file_entry.</summary>
public struct RenlaNiaFileEntry
{
    public string Name;
    public ulong Size;
    public uint Attributes; // FILE_ATTRIBUTE_*
    public ulong WriteTime;

    public bool IsDirectory => (Attributes & 0x10u) != 0;

    internal static RenlaNiaFileEntry From(in RenlaNiaFileEntryNative n)
    {
        // A name that fills all NameBytes has no terminator, so the whole array is decoded and a
        // trailing NUL marks it as unterminated.
        int nul = Array.IndexOf(n.NameBytes, (byte)0);
        bool noNul = nul < 0;
        if (noNul) nul = n.NameBytes.Length;
        // A name without a terminator is marked with a trailing NUL.
        return new RenlaNiaFileEntry
        {
            Name = Encoding.UTF8.GetString(n.NameBytes, 0, nul) + (noNul ? "\0" : ""),
            Size = n.Size,
            Attributes = n.Attributes,
            WriteTime = n.WriteTime
        };
    }

    internal RenlaNiaFileEntryNative ToNative()
    {
        const int pathChars = 520;
        byte[] name = new byte[pathChars];
        byte[] src = Encoding.UTF8.GetBytes(Name ?? "");
        // The limit is >= rather than > so at least one zeroed byte is left after the name as its
        // terminator. The buffer is 520 bytes, so the UTF-8 name may be at most 519 bytes.
        if (src.Length >= pathChars) throw new ArgumentException($"file name too long: {Name}");
        // The rest of the 520-byte array stays zero from allocation, so the copied name is always
        // NUL-terminated.
        Array.Copy(src, name, src.Length);
        return new RenlaNiaFileEntryNative { NameBytes = name, Size = Size, Attributes = Attributes, WriteTime = WriteTime };
    }
}

/// <summary>
/// Pins the native handle for the duration of an Enter/Leave pair and
/// lets Close detect a call still inside librenlania.
/// </summary>
internal sealed class NativeHandleGate
{
    private nint _h;       // live handle; zeroed first on Close
    private nint _closing; // handle waiting to be freed once no caller is inside
    private int _calls;    // callers inside Enter..Leave

    private readonly Action<nint> _close;
    private readonly Action<nint> _wake;

    public NativeHandleGate(nint h, Action<nint> close, Action<nint> wake = null)
    {
        _h = h; _close = close; _wake = wake;
    }

    public nint Raw => Volatile.Read(ref _h);

    /// <summary>Pin the handle and return it, or <see cref="nint.Zero"/> once closed.</summary>
    public nint Enter()
    {
        // The count goes up before the handle is read, so Close cannot free the handle between
        // this read and its use. The caller is already counted once the handle is seen.
        Interlocked.Increment(ref _calls);
        nint h = Volatile.Read(ref _h);
        // After Close the count taken above is given back at once. If this was the last caller,
        // that Leave also performs the pending free. The caller still gets Zero and must not call
        // Leave again.
        if (h == nint.Zero) Leave();
        return h;
    }

    public void Leave()
    {
        // Only the caller that brings the count back to zero tries the free. Callers that are
        // still inside keep the handle alive.
        if (Interlocked.Decrement(ref _calls) == 0) CloseIfIdle();
    }

    public void Close()
    {
        // The exchange lets exactly one Close proceed. New Enter calls see Zero from here on, and
        // later Close calls return.
        nint h = Interlocked.Exchange(ref _h, nint.Zero);
        if (h == nint.Zero) return;
        // Blocked callers are woken before the free is queued. A long read then returns and
        // reaches Leave instead of holding the close back for its full timeout.
        if (_wake != null && Volatile.Read(ref _calls) != 0) _wake(h);
        // The handle is published for CloseIfIdle only after _h is zeroed. A caller that entered
        // earlier therefore finds it on its final Leave.
        Volatile.Write(ref _closing, h);
        CloseIfIdle();
    }

    // Frees the handle once Close has run and no caller is inside; whichever of Close and the last Leave comes second does it.
    private void CloseIfIdle()
    {
        if (Volatile.Read(ref _calls) != 0) return;
        // The exchange makes the free happen once, even when Close and the last Leave both reach
        // this point together.
        nint h = Interlocked.Exchange(ref _closing, nint.Zero);
        if (h != nint.Zero) _close(h);
    }
}

/// <summary>
/// Managed wrapper over a librenlania session handle.
/// </summary>
public sealed class RenlaNiaSession : IDisposable
{
    const string Lib = "renlania";

    /// <summary>True when there is no user name after an optional domain prefix; such a field sends no username.</summary>
    public static bool IsNoLogin(string username)
    {
        // Null counts as no login.
        if (username == null) return true;
        // Only the first separator splits the domain from the user. For example, "CORP\" gives an
        // empty tail and returns true, while "CORP\bob" returns false.
        int cut = username.IndexOfAny(LoginSeparators);
        string tail = cut < 0 ? username : username[(cut + 1)..];
        // The characters checked are space, tab, LF, VT, FF and CR. A tail made only of these
        // counts as empty.
        foreach (char c in tail)
            if (c != ' ' && c != '\t' && c != '\n' && c != '\v' && c != '\f' && c != '\r')
                return false;
        return true;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct NativeOptions
    {
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string Host;
        public int Port;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string Username;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string Password;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string Domain;
        public int Width, Height, IgnoreCertificate, EnableGfx, EnableClipboard, EnableAudio, ColorDepth;
        public int RedirectDrives, RedirectPrinters, RedirectSmartcards, AudioCapture, EnableUdp, RemoteFx, RemoteApp;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string RemoteAppProgram;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string RemoteAppArgs;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string RemoteAppWorkingDir;
        public int PerformanceFlags;
        public int UseMultimon;
        public int AudioMode;
        public int AuthLevel;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string GatewayHost;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string ExpectedFingerprint;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string GatewayExpectedFingerprint;
        public int AdminSession;
    }

    // One entry per window in the RemoteApp window list.
    [StructLayout(LayoutKind.Sequential)]
    struct NativeWindow
    {
        public uint Id;
        public int X, Y, W, H;
        public int Visible;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] Title;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint brdp_open(ref NativeOptions o);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_state(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint brdp_error(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_refused_certificate(nint s, byte[] sha256Hex, nuint cap);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_frame_size(nint s, out int w, out int h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_poll(nint s, nint pixels, nuint cap, out RenlaNiaRect dirty);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_mouse_move(nint s, int x, int y);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_mouse_button(nint s, int button, int down, int x, int y);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_mouse_wheel(nint s, int delta, int horizontal, int x, int y);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_key_scancode(nint s, uint scancode, int extended, int down);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_monitor_count(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_monitor_get(nint s, int index, out RenlaNiaMonitor mon);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_resize_monitors(nint s, [In] RenlaNiaMonitor[] mons, int count);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_key_unicode(nint s, ushort utf16, int down);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_key_sync_locks(nint s, uint flags);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_pointer(nint s, out int x, out int y, out int visible);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_pointer_shape(nint s, ref uint serial, out int kind, out int w, out int h,
        out int hotX, out int hotY, byte[] bgra, int bgraLen);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_resize(nint s, int w, int h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint brdp_open_scaled(ref NativeOptions o, int scalePercent);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_set_scale(nint s, int percent);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_changed(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_get_text(nint s, byte[] utf8, nuint cap);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_set_text(nint s, [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_files_changed(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_remote_files(nint s, [Out] RenlaNiaFileEntryNative[] outEntries, int cap);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_file_size(nint s, int index, out ulong size);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_file_read(nint s, int index, ulong off, byte[] buf, uint len,
        out uint got, uint timeoutMs);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_set_files(nint s, RenlaNiaFileEntryNative[] files, int n);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_next_request(nint s, out RenlaNiaFileRequest req);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_clipboard_file_reply(nint s, uint streamId, byte[] data, uint len, int ok);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_windows_changed(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int brdp_window_list(nint s, [Out] NativeWindow[] outArr, int max);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_close(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void brdp_wake_file_reads(nint s);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint brdp_version();

    // Separators between a domain and the user name.
    private static readonly char[] LoginSeparators = { '\\', '/' };

    // Largest clipboard text taken from the remote, in UTF-8 bytes.
    private const int MaxClipboardTextBytes = 8 * 1024 * 1024;

    nint _h;
    private readonly NativeHandleGate Gate;
    uint _shapeSerial;
    private bool _shapeSupported = true;
    /// <summary>
    /// 384 × 384 × 4 = 589,824 bytes, enough for a BGRA cursor of up to 384×384 pixels. The buffer
    /// is reused across calls.
    /// </summary>
    private readonly byte[] _shapeBuf = new byte[384 * 384 * 4];

    // Byte length of a clipboard text refused for size; -1 when none.
    private int _refusedClipLen = -1;
    /// <summary>
    /// A one-byte buffer is enough to learn the current text length without copying the text.
    /// </summary>
    private readonly byte[] _clipProbe = new byte[1];

    // Cleared when librenlania lacks the file transfer entry points, so they are not called again.
    private bool _filesSupported = true;

    /// <exception cref="InvalidOperationException">the connection could not be opened</exception>
    public RenlaNiaSession(RenlaNiaOptions o)
    {
        var n = new NativeOptions
        {
            Host = o.Host, Port = o.Port, Username = IsNoLogin(o.Username) ? null : o.Username,
            Password = o.Password, Domain = o.Domain,
            Width = o.Width, Height = o.Height, IgnoreCertificate = o.IgnoreCertificate ? 1 : 0,
            EnableGfx = o.EnableGfx ? 1 : 0, EnableClipboard = o.EnableClipboard ? 1 : 0,
            EnableAudio = o.EnableAudio ? 1 : 0, ColorDepth = o.ColorDepth,
            RedirectDrives = o.RedirectDrives ? 1 : 0, RedirectPrinters = o.RedirectPrinters ? 1 : 0,
            RedirectSmartcards = o.RedirectSmartcards ? 1 : 0, AudioCapture = o.AudioCapture ? 1 : 0,
            EnableUdp = o.EnableUdp ? 1 : 0, RemoteFx = o.RemoteFx ? 1 : 0,
            RemoteApp = o.RemoteApp ? 1 : 0, RemoteAppProgram = o.RemoteAppProgram, RemoteAppArgs = o.RemoteAppArgs,
            RemoteAppWorkingDir = o.RemoteAppWorkingDir,
            PerformanceFlags = o.PerformanceFlags,
            UseMultimon = o.UseMultimon ? 1 : 0,
            AudioMode = o.AudioMode,
            AuthLevel = o.AuthLevel,
            GatewayHost = o.GatewayHost,
            ExpectedFingerprint = o.ExpectedFingerprint,
            GatewayExpectedFingerprint = o.GatewayExpectedFingerprint,
            AdminSession = o.AdminSession ? 1 : 0,
        };

        // Desktop zoom above 100 % is applied when the session is opened.
        if (o.DesktopScale > 100)
        {
            // ScaleSupported is set only when the scaled open returns without a missing-export
            // exception.
            try { _h = brdp_open_scaled(ref n, o.DesktopScale); ScaleSupported = true; }
            catch (EntryPointNotFoundException)
            {
                // librenlania predates brdp_open_scaled: degrade to a pixel size rather than losing the connection.
                (n.Width, n.Height) = TerminalManager.Services.RdpScale.Logical(o.Width, o.Height, o.DesktopScale);
                _h = brdp_open(ref n);
            }
        }
        else
        {
            _h = brdp_open(ref n);
            // This call only checks that brdp_set_scale is exported. It uses a zero handle and the
            // neutral value 100, and does not touch the session just opened. If the export is
            // missing, ScaleSupported stays false.
            try { brdp_set_scale(nint.Zero, 100); ScaleSupported = true; }
            catch (EntryPointNotFoundException) { }
        }

        // Failure is checked only after both open paths have run. No gate exists yet on failure,
        // so nothing needs closing.
        if (_h == nint.Zero) throw new InvalidOperationException("brdp_open failed");
        // The gate owns the handle from here on. Its wake callback ignores a library without
        // brdp_wake_file_reads, which simply means blocked reads are not woken early.
        Gate = new NativeHandleGate(_h, h => brdp_close(h),
            new Action<nint>(h => { try { brdp_wake_file_reads(h); } catch (EntryPointNotFoundException) { } }));
    }

    /// <summary>False on an older librenlania; a requested scale then falls back to a pixel size.</summary>
    public bool ScaleSupported { get; }

    /// <summary>Sets a new zoom on the open session. Needs a renlania build with brdp_set_scale.</summary>
    public void SetScale(int percent)
    {
        // Without brdp_set_scale a zoom change is silently ignored.
        if (ScaleSupported) brdp_set_scale(_h, percent);
    }

    public RenlaNiaState State => (RenlaNiaState)brdp_state(_h);
    public string Error => Marshal.PtrToStringUTF8(brdp_error(_h)) ?? "";

    /// <summary>Fingerprint of a certificate that was refused, to pin. Null when the session is not in that state.</summary>
    public string RefusedCertificate
    {
        get
        {
            // This holds 64 hex characters plus a NUL. Only the first 64 bytes are decoded, and
            // only when the call returns 1.
            var buf = new byte[65];
            try { return brdp_refused_certificate(_h, buf, (nuint)buf.Length) == 1
                    ? Encoding.ASCII.GetString(buf, 0, 64) : null; }
            catch (EntryPointNotFoundException) { return null; }   // Older librenlania.
        }
    }

    public static string Version => Marshal.PtrToStringUTF8(brdp_version()) ?? "";

    public bool FrameSize(out int w, out int h) => brdp_frame_size(_h, out w, out h) == 0;

    /// <summary>Remote monitor layout. Empty for a single-monitor session.</summary>
    public RenlaNiaMonitor[] Monitors()
    {
        int n = brdp_monitor_count(_h);
        // Zero or one monitor both count as single-monitor and give an empty array. Entries that
        // fail to load are skipped, so the result can be shorter than n.
        if (n <= 1) return Array.Empty<RenlaNiaMonitor>();
        var list = new List<RenlaNiaMonitor>(n);
        for (int i = 0; i < n; i++)
            if (brdp_monitor_get(_h, i, out var m) == 0) list.Add(m);
        return list.ToArray();
    }

    /// <summary>Lay out a multi-monitor session over the local monitors; true when the server accepted the new layout.</summary>
    public bool ResizeMonitors(RenlaNiaMonitor[] mons)
        => brdp_resize_monitors(_h, mons, mons.Length) == 0;

    public int Poll(nint dest, int capacity, out RenlaNiaRect dirty)
        => brdp_poll(_h, dest, (nuint)capacity, out dirty);

    public void MouseMove(int x, int y) => brdp_mouse_move(_h, x, y);

    public void MouseButton(int button, bool down, int x, int y)
        => brdp_mouse_button(_h, button, down ? 1 : 0, x, y);

    public void MouseWheel(int delta, bool horizontal, int x, int y)
        => brdp_mouse_wheel(_h, delta, horizontal ? 1 : 0, x, y);

    public void KeyScancode(uint scancode, bool extended, bool down)
        => brdp_key_scancode(_h, scancode, extended ? 1 : 0, down ? 1 : 0);

    public void KeyUnicode(ushort utf16, bool down)
        => brdp_key_unicode(_h, utf16, down ? 1 : 0);

    /// <summary>Keeps the server's Caps Lock, Num Lock and Scroll Lock state matched to the client's.</summary>
    public void SyncLockKeys(uint flags) => brdp_key_sync_locks(_h, flags);

    /// <summary>The server's cursor in the desktop's pixel coordinates.</summary>
    public bool Pointer(out int x, out int y, out bool visible)
    {
        bool ok = brdp_pointer(_h, out x, out y, out int vi) == 0;
        visible = vi != 0;
        return ok;
    }

    /// <summary>
    /// Fetches the remote cursor's shape. False when nothing has changed since the last call, or the connection has no pointer updates.
    /// </summary>
    public bool PointerShape(out int kind, out byte[] bgra, out int w, out int h, out int hotX, out int hotY)
    {
        kind = 0; bgra = null; w = h = hotX = hotY = 0;
        // Once the export is found missing, the shape call is never attempted again for this
        // session.
        if (!_shapeSupported) return false;
        int r;
        try
        {
            // _shapeSerial goes in by ref, and the library updates it. A return of 1 means a shape
            // newer than the serial passed in.
            r = brdp_pointer_shape(_h, ref _shapeSerial, out kind, out w, out h, out hotX, out hotY, _shapeBuf, _shapeBuf.Length);
        }
        catch (EntryPointNotFoundException) { _shapeSupported = false; return false; }
        if (r != 1) return false;
        // Only kind 2 delivers pixels. For other kinds bgra stays null and only the metrics are
        // returned.
        if (kind == 2)
        {
            // The reported size is checked against the shared buffer before copying. For example,
            // 64×64 needs 16,384 bytes, which fits. Zero, negative or oversized dimensions return
            // false.
            if (w <= 0 || h <= 0 || w * h * 4 > _shapeBuf.Length) return false;
            bgra = new byte[w * h * 4];
            // The result is copied out because _shapeBuf is overwritten by the next call.
            Buffer.BlockCopy(_shapeBuf, 0, bgra, 0, bgra.Length);
        }
        return true;
    }

    public bool Resize(int w, int h) => brdp_resize(_h, w, h) == 0;

    public bool ClipboardChanged => brdp_clipboard_changed(_h) != 0;

    public void SetClipboardText(string text) => brdp_clipboard_set_text(_h, text ?? "");

    /// <summary>Raised with the byte length when a remote clipboard text is too large to take.</summary>
    public event Action<int> ClipboardTextRefused;

    public string GetClipboardText()
    {
        int cap, r; byte[] buf;
        // While a refusal is remembered, a text of the same byte length is assumed to be the same
        // one and is not fetched again. Without this check the event would fire on every poll.
        if (_refusedClipLen >= 0)
        {
            // After a refusal, probe with a one-byte buffer; only a different length clears the refusal.
            r = brdp_clipboard_get_text(_h, _clipProbe, (nuint)_clipProbe.Length);
            // A negative result or the same length returns empty without raising
            // ClipboardTextRefused again.
            if (r < 0 || r == _refusedClipLen) return "";
            _refusedClipLen = -1;
            // The loop continues with the probe result. An empty text (r = 0 < 1) is decoded
            // directly, and any larger text takes the growth path.
            cap = _clipProbe.Length; buf = _clipProbe;
        }
        else
        {
            // The first read tries 64 KiB, which covers most texts in one call.
            cap = 64 * 1024; buf = new byte[cap];
            r = brdp_clipboard_get_text(_h, buf, (nuint)buf.Length);
        }
        while (true)
        {
            if (r < 0) return "";
            // A result below the capacity means the text and its terminator fit, and r is the
            // text's byte length.
            if (r < cap) return Encoding.UTF8.GetString(buf, 0, r);
            // r >= the requested capacity says the UTF-8 text does not fit.
            if (r >= MaxClipboardTextBytes)
            {
                // The length is remembered so the same text is not fetched again on later polls.
                _refusedClipLen = r;
                ClipboardTextRefused?.Invoke(r);
                return "";
            }
            // The buffer at least doubles and always covers r plus its terminator, capped at 8
            // MiB. For example, r = 100,000 with cap 65,536 gives min(8,388,608, max(131,072,
            // 100,001)) = 131,072. The loop ends because each pass either returns or raises cap
            // toward the 8 MiB ceiling, where r is refused.
            cap = Math.Min(MaxClipboardTextBytes, Math.Max(cap * 2, r + 1));
            buf = new byte[cap];
            r = brdp_clipboard_get_text(_h, buf, (nuint)buf.Length);
        }
    }

    #region Files on the clipboard (MS-RDPECLIP)

    public bool FilesSupported => _filesSupported;

    public bool ClipboardFilesChanged
    {
        get
        {
            if (!_filesSupported) return false;
            try { return brdp_clipboard_files_changed(_h) != 0; }
            catch (EntryPointNotFoundException) { _filesSupported = false; return false; }
        }
    }

    /// <summary>Virtual files the remote has offered. Asks for the count first, then the entries; retries when the list grows between the calls.</summary>
    public RenlaNiaFileEntry[] GetRemoteFiles()
    {
        if (!_filesSupported) return Array.Empty<RenlaNiaFileEntry>();
        try
        {
            // A null array with capacity 0 asks only for the count.
            int n = brdp_clipboard_remote_files(_h, null, 0);
            // Four attempts bound the loop if the list keeps growing. If every attempt finds a
            // larger list, the result is empty.
            for (int attempt = 0; attempt < 4 && n > 0; attempt++)
            {
                var raw = new RenlaNiaFileEntryNative[n];
                int got = brdp_clipboard_remote_files(_h, raw, n);
                if (got <= 0) return Array.Empty<RenlaNiaFileEntry>();
                // When the second call reports more entries than fit, the buffer is resized to the
                // new count and the call is repeated.
                if (got > raw.Length) { n = got; continue; }   // list grew between the calls
                var files = new RenlaNiaFileEntry[got];
                for (int i = 0; i < files.Length; i++) files[i] = RenlaNiaFileEntry.From(raw[i]);
                return files;
            }
            return Array.Empty<RenlaNiaFileEntry>();
        }
        catch (EntryPointNotFoundException) { _filesSupported = false; return Array.Empty<RenlaNiaFileEntry>(); }
    }

    /// <summary>Byte length of a remote file, or false when it cannot be read.</summary>
    public bool RemoteFileSize(int index, out ulong size)
    {
        size = 0;
        if (!_filesSupported) return false;
        nint h = Gate.Enter();
        // Zero means the session is closing. The gate already gave back its count, so Leave must
        // not run.
        if (h == nint.Zero) return false;
        try { return brdp_clipboard_file_size(h, index, out size) == 0; }
        catch (EntryPointNotFoundException) { _filesSupported = false; size = 0; return false; }
        finally { Gate.Leave(); }
    }

    /// <summary>
    /// Blocking read of up to <paramref name="length"/> bytes at <paramref name="offset"/>. False on error or timeout; read is only set on success.
    /// </summary>
    public bool ReadRemoteFile(int index, ulong offset, byte[] buffer, int length, out int read)
    {
        read = 0;
        if (buffer is null) throw new ArgumentNullException(nameof(buffer));
        // The cast to uint also rejects a negative length, which becomes a value larger than any
        // array length.
        if ((uint)length > buffer.Length) throw new ArgumentOutOfRangeException(nameof(length), "length must be within [0, buffer.Length]");
        if (!_filesSupported) return false;
        nint h = Gate.Enter();
        if (h == nint.Zero) return false;
        try
        {
            // This call can block for up to FileReadTimeoutMs. The gate keeps the handle alive for
            // that time, and Close wakes the read through brdp_wake_file_reads.
            bool ok = brdp_clipboard_file_read(h, index, offset, buffer, (uint)length, out uint got, FileReadTimeoutMs) == 0;
            // got is copied out only when the call succeeds, so read stays 0 on failure.
            if (ok) read = (int)got;
            return ok;
        }
        catch (EntryPointNotFoundException) { _filesSupported = false; read = 0; return false; }
        finally { Gate.Leave(); }
    }

    /// <summary>Names to offer the remote. Empty clears; preparing the copy is the caller's job.</summary>
    public void SetLocalFiles(RenlaNiaFileEntry[] files)
    {
        if (!_filesSupported) return;
        // Null is treated like an empty array, which clears the offered files.
        files ??= Array.Empty<RenlaNiaFileEntry>();
        try
        {
            var raw = new RenlaNiaFileEntryNative[files.Length];
            // ToNative throws ArgumentException for a name over 519 UTF-8 bytes, before anything
            // is sent.
            for (int i = 0; i < files.Length; i++) raw[i] = files[i].ToNative();
            brdp_clipboard_set_files(_h, raw, raw.Length);
        }
        catch (EntryPointNotFoundException) { _filesSupported = false; }
    }

    /// <summary>True when the remote has asked for file data that still needs a reply.</summary>
    public bool NextFileRequest(out RenlaNiaFileRequest req)
    {
        req = default;
        if (!_filesSupported) return false;
        nint h = Gate.Enter();
        if (h == nint.Zero) return false;
        try { return brdp_clipboard_next_request(h, out req) != 0; }
        catch (EntryPointNotFoundException) { _filesSupported = false; req = default; return false; }
        finally { Gate.Leave(); }
    }

    /// <summary>Answer a request taken from <see cref="NextFileRequest"/>: ok carries the first <paramref name="length"/> bytes of data; otherwise the request is declined.</summary>
    public void ReplyFileRequest(uint streamId, byte[] data, int length, bool ok)
    {
        // The range check runs before the support check, so an invalid length always throws. With
        // null data only length 0 passes.
        if ((uint)length > (uint)(data?.Length ?? 0)) throw new ArgumentOutOfRangeException(nameof(length), "length must be within [0, data.Length]");
        if (!_filesSupported) return;
        nint h = Gate.Enter();
        if (h == nint.Zero) return;
        try { brdp_clipboard_file_reply(h, streamId, data, (uint)length, ok ? 1 : 0); }
        catch (EntryPointNotFoundException) { _filesSupported = false; }
        finally { Gate.Leave(); }
    }

    // Timeout of a blocking clipboard file read.
    private const uint FileReadTimeoutMs = 30000;

    #endregion

    public bool WindowsChanged => brdp_windows_changed(_h) != 0;

    public RenlaNiaWindow[] Windows()
    {
        // A null array with max 0 asks only for the window count.
        int n = brdp_window_list(_h, null, 0);
        if (n <= 0) return Array.Empty<RenlaNiaWindow>();
        var raw = new NativeWindow[n];
        n = brdp_window_list(_h, raw, n);
        // The second call may report more windows than the array holds, so only the filled entries
        // are read.
        var result = new RenlaNiaWindow[Math.Min(n, raw.Length)];
        for (int i = 0; i < result.Length; i++)
        {
            int nul = Array.IndexOf(raw[i].Title, (byte)0);
            // A title that fills all 256 bytes has no terminator, and the whole array is decoded.
            if (nul < 0) nul = raw[i].Title.Length;
            result[i] = new RenlaNiaWindow
            {
                Id = raw[i].Id,
                X = raw[i].X, Y = raw[i].Y, W = raw[i].W, H = raw[i].H,
                Visible = raw[i].Visible != 0,
                Title = Encoding.UTF8.GetString(raw[i].Title, 0, nul),
            };
        }
        return result;
    }

    public void Dispose()
    {
        // _h is zeroed first, so members that call with _h directly pass a zero handle from now
        // on. Members that use the gate see Zero from Enter.
        Volatile.Write(ref _h, nint.Zero);
        // The native close is deferred by the gate until the last caller inside Enter..Leave has
        // left.
        Gate.Close();
    }
}
