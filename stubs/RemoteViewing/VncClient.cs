// Stands in for the RemoteViewing VNC client library: an RFB 3.3/3.7/3.8 client over TCP, with
// None, VNC and VeNCrypt X.509 (None, Vnc, Plain) security, Raw, CopyRect and Zlib rectangles,
// and the DesktopSize / ExtendedDesktopSize pseudo-encodings.
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using WelbeNo.Core;

namespace RemoteViewing.Vnc;

/// <summary>A VNC viewer's connection: handshake, the framebuffer kept up to date on a receive thread, and input.</summary>
public sealed class VncClient : IDisposable
{
    private const byte SecurityNone = 1, SecurityVnc = 2, SecurityVeNCrypt = 19;
    private const uint X509None = 260, X509Vnc = 261, X509Plain = 262;
    private const int EncodingRaw = 0, EncodingCopyRect = 1, EncodingZlib = 6;
    private const int EncodingDesktopSize = -223, EncodingLastRect = -224, EncodingExtendedDesktopSize = -308;

    private readonly object _writeGate = new();
    private TcpClient? _tcp;
    private Stream? _stream;
    private ZlibRectangleDecoder? _zlib;
    private volatile bool _closed;
    private volatile bool _connected;
    private bool _extendedDesktop;
    private uint _screenId;
    private int _minor;

    /// <summary>Where protocol notes go, when set.</summary>
    public static Action<string>? DiagLog { get; set; }

    /// <summary>Most framebuffer update requests per second.</summary>
    public double MaxUpdateRate { get; set; } = 15;

    /// <summary>Ask for the server's ExtendedDesktopSize so <see cref="RequestDesktopSize"/> can work.</summary>
    public bool EnableSetDesktopSize { get; set; }

    /// <summary>"raw", "zlib" or "auto" (zlib, then copy-rect, then raw).</summary>
    public string PreferredEncoding { get; set; } = "auto";

    public VncFramebuffer? Framebuffer { get; private set; }

    public bool IsConnected => _connected && !_closed;

    public event EventHandler<FramebufferChangedEventArgs>? FramebufferChanged;

    /// <summary>The server ended the connection.</summary>
    public event EventHandler? Closed;

    /// <summary>The connection broke after it was made (a read or protocol error).</summary>
    public event EventHandler? ConnectionFailed;

    public event EventHandler<RemoteClipboardChangedEventArgs>? RemoteClipboardChanged;

    /// <summary>Connects and completes the handshake; blocks. Frames then arrive on a receive thread.</summary>
    public void Connect(string host, int port, VncClientConnectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            _tcp = new TcpClient { NoDelay = true };
            _tcp.Connect(host, port);
            _stream = _tcp.GetStream();
            Handshake(host, options);
        }
        catch
        {
            Shut();
            throw;
        }
        _connected = true;
        new Thread(ReceiveLoop) { IsBackground = true, Name = "vnc-receive" }.Start();
    }

    private void Handshake(string host, VncClientConnectOptions options)
    {
        string banner = RfbHandshake.ParseBanner(ReadExact(RfbHandshake.BannerLength));
        int major = int.Parse(banner.AsSpan(4, 3)), minor = int.Parse(banner.AsSpan(8, 3));
        // 3.8 and anything newer (Apple's 3.889) are answered as 3.8.
        _minor = major > 3 || minor >= 8 ? 8 : minor >= 7 ? 7 : 3;
        Log($"server {banner.Trim()}, speaking 3.{_minor}");
        Write(Encoding.ASCII.GetBytes($"RFB 003.00{_minor}\n"));

        IReadOnlyList<byte> offered;
        if (_minor >= 7)
        {
            byte count = ReadByte();
            if (count == 0) throw Refused(ReadString());
            var list = new byte[count + 1];
            list[0] = count;
            ReadExact(count).CopyTo(list, 1);
            offered = RfbHandshake.ParseSecurityTypes(list);
        }
        else
        {
            uint type = ReadU32();
            if (type == 0) throw Refused(ReadString());
            offered = new[] { (byte)type };
        }

        byte chosen = Choose(offered, options);
        Log($"security types [{string.Join(",", offered)}], chose {chosen}");
        if (_minor >= 7) Write(new[] { chosen });
        switch (chosen)
        {
            case SecurityNone:
                if (_minor >= 8) ReadSecurityResult();
                break;
            case SecurityVnc:
                VncAuthenticate(options);
                ReadSecurityResult();
                break;
            default:
                VeNCrypt(host, options);
                ReadSecurityResult();
                break;
        }

        Write(new[] { (byte)(options.ShareDesktop ? 1 : 0) });
        int width = ReadU16(), height = ReadU16();
        ReadExact(16); // the server's pixel format: ours is set below
        ReadString();
        Framebuffer = new VncFramebuffer(width, height);

        // 32 bits per pixel, depth 24, little-endian true colour, red at bit 16: BGRX in memory.
        var format = new byte[20];
        format[4] = 32; format[5] = 24; format[6] = 0; format[7] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(format.AsSpan(8), 255);
        BinaryPrimitives.WriteUInt16BigEndian(format.AsSpan(10), 255);
        BinaryPrimitives.WriteUInt16BigEndian(format.AsSpan(12), 255);
        format[14] = 16; format[15] = 8; format[16] = 0;
        Write(format);

        var encodings = (PreferredEncoding ?? "auto").Trim().ToLowerInvariant() switch
        {
            "raw" => new List<int> { EncodingRaw },
            _ => new List<int> { EncodingZlib, EncodingCopyRect, EncodingRaw },
        };
        encodings.Add(EncodingDesktopSize);
        encodings.Add(EncodingLastRect);
        if (EnableSetDesktopSize) encodings.Add(EncodingExtendedDesktopSize);
        var setEncodings = new byte[4 + 4 * encodings.Count];
        setEncodings[0] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(setEncodings.AsSpan(2), (ushort)encodings.Count);
        for (int i = 0; i < encodings.Count; i++)
            BinaryPrimitives.WriteInt32BigEndian(setEncodings.AsSpan(4 + 4 * i), encodings[i]);
        Write(setEncodings);
        RequestUpdate(incremental: false);
    }

    private static byte Choose(IReadOnlyList<byte> offered, VncClientConnectOptions options)
    {
        bool tlsWanted = options.RequireX509Plain || options.TlsMode != VncTlsMode.NoTls;
        if (tlsWanted && offered.Contains(SecurityVeNCrypt)) return SecurityVeNCrypt;
        // A server that used TLS before is not taken over plain now.
        bool plainAllowed = !options.RequireX509Plain && options.TlsMode != VncTlsMode.RequireTls
            && !(options.TlsMode == VncTlsMode.PreferTls && options.TlsUsedBefore?.Invoke() == true);
        if (plainAllowed)
            foreach (var type in offered)
                if (type is SecurityVnc or SecurityNone) return type;
        var error = new VncException(
            $"This connection cannot use any security type the VNC server offers: {string.Join(", ", offered)}.",
            VncFailureReason.NoUsableAuthenticationMethod, null);
        error.Data["OfferedSecurityTypes"] = string.Join(", ", offered.Select(SecurityTypeName));
        // Apple's own sign-in needs a macOS user name, which a plain VNC connection does not carry.
        if (offered.Any(t => t is 30 or 35 or 36) && options.Username is not { Length: > 0 })
            error.Data["AppleSignInNeedsUserName"] = true;
        throw error;
    }

    private static string SecurityTypeName(byte type) => type switch
    {
        1 => "None",
        2 => "VNC",
        16 => "Tight",
        18 => "TLS",
        19 => "VeNCrypt",
        30 or 35 or 36 => "Apple",
        _ => type.ToString(),
    };

    private void VncAuthenticate(VncClientConnectOptions options)
    {
        var challenge = ReadExact(16);
        // An empty answer is how the caller says it has no password.
        var password = options.Password ?? options.PasswordRequiredCallback?.Invoke(this);
        if (password is null || password.Length == 0)
            throw new VncException("This VNC server requires a password, and this connection has none.",
                VncFailureReason.AuthenticationFailed, null);
        // The key is the first 8 bytes of the password, each byte's bits reversed (RFB 7.2.2).
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        for (int i = 0; i < Math.Min(8, bytes.Length); i++)
        {
            byte b = bytes[i], r = 0;
            for (int bit = 0; bit < 8; bit++) r |= (byte)(((b >> bit) & 1) << (7 - bit));
            key[i] = r;
        }
        if (DesParameters.IsWeakKey(key, 0))
            throw new VncException("Classic VNC authentication cannot use this password: it produces a weak DES key. Change the password on the server.",
                VncFailureReason.AuthenticationFailed, null);
        var des = new DesEngine();
        des.Init(true, new DesParameters(key));
        var response = new byte[16];
        des.ProcessBlock(challenge, 0, response, 0);
        des.ProcessBlock(challenge, 8, response, 8);
        Write(response);
    }

    private void VeNCrypt(string host, VncClientConnectOptions options)
    {
        var version = ReadExact(2);
        if (version[0] != 0 || version[1] < 2) throw Protocol($"VeNCrypt {version[0]}.{version[1]} is not supported.");
        Write(new byte[] { 0, 2 });
        if (ReadByte() != 0) throw Protocol("The server refused VeNCrypt 0.2.");
        int count = ReadByte();
        var subtypes = new uint[count];
        for (int i = 0; i < count; i++) subtypes[i] = ReadU32();
        uint[] wanted = options.RequireX509Plain
            ? new[] { X509Plain }
            : options.Username is { Length: > 0 } ? new[] { X509Plain, X509Vnc, X509None } : new[] { X509Vnc, X509None, X509Plain };
        uint chosen = wanted.FirstOrDefault(subtypes.Contains);
        if (chosen == 0)
        {
            var error = new VncException("The VNC server offers no VeNCrypt type with an X.509 certificate.",
                VncFailureReason.NoUsableAuthenticationMethod, null);
            error.Data["OfferedVeNCryptTypes"] = string.Join(", ", subtypes.Select(VeNCryptName));
            throw error;
        }
        var choice = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(choice, chosen);
        Write(choice);
        if (ReadByte() != 1) throw Protocol("The server did not accept the VeNCrypt type.");

        var tls = new SslStream(_stream!, leaveInnerStreamOpen: false, options.CertificateValidationCallback);
        tls.AuthenticateAsClient(options.TlsHostname ?? host);
        _stream = tls;
        Log($"TLS {tls.SslProtocol} for VeNCrypt {VeNCryptName(chosen)}");

        if (chosen == X509Vnc)
        {
            VncAuthenticate(options);
        }
        else if (chosen == X509Plain)
        {
            var user = Encoding.UTF8.GetBytes(options.Username ?? Array.Empty<char>());
            var password = Encoding.UTF8.GetBytes(options.Password ?? options.PasswordRequiredCallback?.Invoke(this) ?? Array.Empty<char>());
            var head = new byte[8];
            BinaryPrimitives.WriteUInt32BigEndian(head, (uint)user.Length);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(4), (uint)password.Length);
            Write(head.Concat(user).Concat(password).ToArray());
        }
    }

    private static string VeNCryptName(uint type) => type switch
    {
        256 => "Plain",
        257 => "TLSNone",
        258 => "TLSVnc",
        259 => "TLSPlain",
        260 => "X509None",
        261 => "X509Vnc",
        262 => "X509Plain",
        _ => type.ToString(),
    };

    private void ReadSecurityResult()
    {
        if (ReadU32() == 0) return;
        string reason = _minor >= 8 ? ReadString() : "";
        throw new VncException(reason.Length > 0 ? reason : "The VNC server did not accept the credentials.",
            VncFailureReason.AuthenticationFailed, null);
    }

    private void ReceiveLoop()
    {
        var lastRequest = DateTime.UtcNow;
        try
        {
            while (!_closed)
            {
                byte type = ReadByte();
                switch (type)
                {
                    case 0:
                        bool resized = ReadUpdate();
                        // Paced: at most MaxUpdateRate requests a second.
                        var gap = TimeSpan.FromSeconds(1 / Math.Max(0.1, MaxUpdateRate)) - (DateTime.UtcNow - lastRequest);
                        if (gap > TimeSpan.Zero) Thread.Sleep(gap);
                        lastRequest = DateTime.UtcNow;
                        RequestUpdate(incremental: !resized);
                        break;
                    case 1: // SetColourMapEntries: not used with true colour
                        ReadExact(3);
                        ReadExact(6 * ReadU16());
                        break;
                    case 2: // Bell
                        break;
                    case 3:
                        ReadExact(3);
                        var text = Encoding.Latin1.GetString(ReadExact((int)ReadU32()));
                        RemoteClipboardChanged?.Invoke(this, new RemoteClipboardChangedEventArgs(text));
                        break;
                    default:
                        throw Protocol($"Unknown server message {type}.");
                }
            }
        }
        catch (Exception ex) when (!_closed)
        {
            Log("receive ended: " + ex.Message);
            bool clean = ex is EndOfStreamException;
            Shut();
            if (clean) Closed?.Invoke(this, EventArgs.Empty);
            else ConnectionFailed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Closed by this side.
        }
    }

    /// <summary>Reads one FramebufferUpdate into the framebuffer; true when the size changed.</summary>
    private bool ReadUpdate()
    {
        var fb = Framebuffer!;
        ReadByte();
        int count = ReadU16();
        var changed = new List<VncRectangle>();
        bool resized = false;
        for (int i = 0; i < count; i++)
        {
            int x = ReadU16(), y = ReadU16(), w = ReadU16(), h = ReadU16();
            int encoding = ReadS32();
            switch (encoding)
            {
                case EncodingRaw:
                    Blit(fb, x, y, w, h, ReadExact(w * h * 4));
                    break;
                case EncodingZlib:
                    var data = ReadExact((int)ReadU32());
                    _zlib ??= new ZlibRectangleDecoder();
                    Blit(fb, x, y, w, h, _zlib.Decode(data, w * h * 4));
                    break;
                case EncodingCopyRect:
                    CopyRect(fb, ReadU16(), ReadU16(), x, y, w, h);
                    break;
                case EncodingDesktopSize:
                    fb.Resize(w, h);
                    resized = true;
                    break;
                case EncodingExtendedDesktopSize:
                    int screens = ReadByte();
                    ReadExact(3);
                    for (int s = 0; s < screens; s++)
                    {
                        var screen = ReadExact(16);
                        if (s == 0) _screenId = BinaryPrimitives.ReadUInt32BigEndian(screen);
                    }
                    _extendedDesktop = true;
                    if (w != fb.Width || h != fb.Height) { fb.Resize(w, h); resized = true; }
                    break;
                case EncodingLastRect:
                    i = count;
                    continue;
                default:
                    throw Protocol($"The server sent encoding {encoding}, which was not asked for.");
            }
            changed.Add(resized ? new VncRectangle(0, 0, fb.Width, fb.Height) : new VncRectangle(x, y, w, h));
        }
        FramebufferChanged?.Invoke(this, new FramebufferChangedEventArgs(changed.ToArray()));
        return resized;
    }

    private static void Blit(VncFramebuffer fb, int x, int y, int w, int h, byte[] pixels)
    {
        lock (fb.SyncRoot)
        {
            var buffer = fb.GetBuffer();
            int rows = Math.Min(h, fb.Height - y), columns = Math.Min(w, fb.Width - x);
            for (int row = 0; row < rows; row++)
            {
                int src = row * w * 4, dst = ((y + row) * fb.Width + x) * 4;
                Array.Copy(pixels, src, buffer, dst, columns * 4);
                // The unused fourth byte becomes opaque alpha.
                for (int c = 3; c < columns * 4; c += 4) buffer[dst + c] = 0xFF;
            }
        }
    }

    private static void CopyRect(VncFramebuffer fb, int sx, int sy, int x, int y, int w, int h)
    {
        lock (fb.SyncRoot)
        {
            var buffer = fb.GetBuffer();
            int stride = fb.Width * 4;
            w = Math.Min(w, Math.Min(fb.Width - x, fb.Width - sx));
            h = Math.Min(h, Math.Min(fb.Height - y, fb.Height - sy));
            if (w <= 0 || h <= 0) return;
            var area = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
                Array.Copy(buffer, (sy + row) * stride + sx * 4, area, row * w * 4, w * 4);
            for (int row = 0; row < h; row++)
                Array.Copy(area, row * w * 4, buffer, (y + row) * stride + x * 4, w * 4);
        }
    }

    private void RequestUpdate(bool incremental)
    {
        var fb = Framebuffer!;
        var request = new byte[10];
        request[0] = 3;
        request[1] = (byte)(incremental ? 1 : 0);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), (ushort)fb.Width);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), (ushort)fb.Height);
        Write(request);
    }

    public void SendPointerEvent(int x, int y, int buttonMask)
    {
        var message = new byte[6];
        message[0] = 5;
        message[1] = (byte)buttonMask;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)Math.Clamp(x, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)Math.Clamp(y, 0, ushort.MaxValue));
        Write(message);
    }

    public void SendKeyEvent(KeySym keysym, bool pressed)
    {
        var message = new byte[8];
        message[0] = 4;
        message[1] = (byte)(pressed ? 1 : 0);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)keysym);
        Write(message);
    }

    /// <summary>Sends local clipboard text (ClientCutText carries Latin-1).</summary>
    public void SendLocalClipboardChange(string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text ?? "");
        var message = new byte[8 + bytes.Length];
        message[0] = 6;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)bytes.Length);
        bytes.CopyTo(message, 8);
        Write(message);
    }

    /// <summary>Asks the server to change its desktop size (SetDesktopSize); ignored by a server without ExtendedDesktopSize.</summary>
    public void RequestDesktopSize(int width, int height)
    {
        if (!_extendedDesktop) return;
        var message = new byte[8 + 16];
        message[0] = 251;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)height);
        message[6] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(8), _screenId);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(16), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(18), (ushort)height);
        Write(message);
    }

    /// <summary>Ends the connection from this side.</summary>
    public void Close() => Shut();

    public void Dispose() => Shut();

    private void Shut()
    {
        _closed = true;
        _connected = false;
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        try { _zlib?.Dispose(); } catch { }
    }

    private void Write(byte[] data)
    {
        var stream = _stream ?? throw new InvalidOperationException("Not connected.");
        lock (_writeGate)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
    }

    private byte[] ReadExact(int count)
    {
        var data = new byte[count];
        _stream!.ReadExactly(data);
        return data;
    }

    private byte ReadByte() => ReadExact(1)[0];
    private int ReadU16() => BinaryPrimitives.ReadUInt16BigEndian(ReadExact(2));
    private uint ReadU32() => BinaryPrimitives.ReadUInt32BigEndian(ReadExact(4));
    private int ReadS32() => BinaryPrimitives.ReadInt32BigEndian(ReadExact(4));

    private string ReadString()
    {
        uint length = ReadU32();
        if (length > 1 << 20) throw Protocol("The server sent an oversized text.");
        return Encoding.UTF8.GetString(ReadExact((int)length));
    }

    private static VncException Refused(string reason) => new(
        reason.Length > 0 ? reason : "The VNC server refused the connection without giving a reason.",
        VncFailureReason.GatewayRejected, null);

    private static VncException Protocol(string message) => new(message, VncFailureReason.ProtocolError, null);

    private static void Log(string message) => DiagLog?.Invoke(message);
}
