// Stands in for the RemoteViewing VNC client library: the small types its callers name.
using System.Net.Security;

namespace RemoteViewing.Vnc;

/// <summary>Whether the connection must, may or must not run inside TLS (VeNCrypt).</summary>
public enum VncTlsMode
{
    NoTls,
    PreferTls,
    RequireTls,
}

/// <summary>Why a connection failed.</summary>
public enum VncFailureReason
{
    Unknown,
    ProtocolError,
    AuthenticationFailed,
    NoUsableAuthenticationMethod,
    /// <summary>The server turned the connection down before any security type (its reason is the message).</summary>
    GatewayRejected,
    /// <summary>Apple's Diffie-Hellman sign-in sent parameters this client does not accept.</summary>
    AppleDiffieHellmanParametersRefused,
}

/// <summary>A failed VNC connection, with the reason and, for an unusable offer, what the server offered in <see cref="Exception.Data"/>.</summary>
public sealed class VncException : Exception
{
    public VncException(string message, VncFailureReason reason, Exception? inner)
        : base(message, inner) => Reason = reason;

    public VncFailureReason Reason { get; }
}

/// <summary>An X11 keysym, sent as it is in a KeyEvent.</summary>
public enum KeySym
{
    Null = 0,
}

/// <summary>One changed area of the framebuffer.</summary>
public readonly record struct VncRectangle(int X, int Y, int Width, int Height);

/// <summary>The areas one FramebufferUpdate changed.</summary>
public sealed class FramebufferChangedEventArgs : EventArgs
{
    private readonly VncRectangle[] _rectangles;

    public FramebufferChangedEventArgs(VncRectangle[] rectangles) => _rectangles = rectangles;

    public int RectangleCount => _rectangles.Length;

    public VncRectangle GetRectangle(int index) => _rectangles[index];
}

/// <summary>The server's cut text.</summary>
public sealed class RemoteClipboardChangedEventArgs : EventArgs
{
    public RemoteClipboardChangedEventArgs(string contents) => Contents = contents;

    public string Contents { get; }
}

/// <summary>How to connect: credentials, TLS and sharing.</summary>
public sealed class VncClientConnectOptions
{
    public char[]? Username { get; set; }
    public char[]? Password { get; set; }

    /// <summary>Asked for the password when the server wants one and <see cref="Password"/> is null.</summary>
    public Func<VncClient, char[]>? PasswordRequiredCallback { get; set; }

    /// <summary>Leave other viewers connected.</summary>
    public bool ShareDesktop { get; set; } = true;

    public VncTlsMode TlsMode { get; set; }

    /// <summary>The name TLS checks the certificate for (SNI).</summary>
    public string? TlsHostname { get; set; }

    public RemoteCertificateValidationCallback? CertificateValidationCallback { get; set; }

    /// <summary>True when this server used TLS before: then a plain connection is not taken instead.</summary>
    public Func<bool>? TlsUsedBefore { get; set; }

    /// <summary>Only VeNCrypt X509Plain (user name and password inside TLS) is acceptable.</summary>
    public bool RequireX509Plain { get; set; }
}

/// <summary>The remote screen as 32-bit BGRX pixels, row after row.</summary>
public sealed class VncFramebuffer
{
    private byte[] _buffer;

    public VncFramebuffer(int width, int height)
    {
        Width = width;
        Height = height;
        _buffer = new byte[width * height * 4];
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Held while the pixels or the size change.</summary>
    public object SyncRoot { get; } = new();

    public byte[] GetBuffer() => _buffer;

    internal void Resize(int width, int height)
    {
        lock (SyncRoot)
        {
            Width = width;
            Height = height;
            _buffer = new byte[width * height * 4];
        }
    }
}
