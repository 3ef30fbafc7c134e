/*
 * Wraps the exports of the native BURSUlink client library behind IBraromexLinkNative. Each call
 * allocates its own byte buffer, lets the library fill it with NUL-terminated UTF-8 and decodes it
 * with Utf8, so no buffer is shared between calls. ClientNew yields a client handle that the
 * node-id and tunnel-open calls take. A tunnel handle from an open call feeds TunnelLastError and
 * TunnelClose, and ClientFree releases the client. Whether the library can be used at all is
 * probed once, on the first read of UnavailableReason.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// P/Invoke boundary for the BURSUlink client library.
///
/// All strings cross the boundary as null-terminated UTF-8, which is why every string
/// parameter is marshalled as LPUTF8Str explicitly.
/// </summary>
public sealed class BraromexLinkNative : IBraromexLinkNative
{
    public const string DllName = "bursulink_client.dll";

    private const string Lib = DllName;
    /// <summary>
    /// Capacity handed to the library for error text; Utf8 never reads past it.
    /// </summary>
    private const int ErrorCap = 1024;
    /// <summary>
    /// Room for exactly 64 characters plus the terminating NUL. The secret and node-id calls accept
    /// only a result of exactly 64 bytes.
    /// </summary>
    private const int HexCap = 65;

    private readonly string _directory;
    /// <summary>
    /// Holds the cached result of Probe. In Lazy's default thread-safe mode, Probe runs at most
    /// once per instance, so a library replaced later is only seen by a new instance.
    /// </summary>
    private readonly Lazy<string?> _unavailable;

    [DllImport(Lib, EntryPoint = "bl_generate_secret", CallingConvention = CallingConvention.Cdecl)]
    private static extern int bl_generate_secret(byte[] output, int cap);

    [DllImport(Lib, EntryPoint = "bl_client_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint bl_client_new(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string secretHex,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string relayUrlsJson,
        byte[] err, int cap);

    [DllImport(Lib, EntryPoint = "bl_client_node_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern int bl_client_node_id(nint client, byte[] output, int cap);

    [DllImport(Lib, EntryPoint = "bl_tunnel_open", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint bl_tunnel_open(nint client,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string agentIdHex,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string homeRelay,
        BraromexLinkPassCallback callback, nint ctx, int timeoutMs, out ushort port, byte[] err, int cap);

    /// <summary>
    /// Takes the same arguments as bl_tunnel_open plus a mode. TunnelOpenSocks and TunnelOpenUdp
    /// pass the BraromexLinkTunnelMode value cast to int, and otherwise follow TunnelOpen's
    /// zero-handle rule.
    /// </summary>
    [DllImport(Lib, EntryPoint = "bl_tunnel_open2", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint bl_tunnel_open2(nint client,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string agentIdHex,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string homeRelay,
        BraromexLinkPassCallback callback, nint ctx, int timeoutMs, int mode, out ushort port, byte[] err, int cap);

    [DllImport(Lib, EntryPoint = "bl_tunnel_last_error", CallingConvention = CallingConvention.Cdecl)]
    private static extern int bl_tunnel_last_error(nint tunnel, byte[] output, int cap);

    [DllImport(Lib, EntryPoint = "bl_tunnel_close", CallingConvention = CallingConvention.Cdecl)]
    private static extern void bl_tunnel_close(nint tunnel);

    [DllImport(Lib, EntryPoint = "bl_client_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void bl_client_free(nint client);

    public BraromexLinkNative() : this(AppContext.BaseDirectory)
    {
    }

    public BraromexLinkNative(string directory)
    {
        _directory = directory;
        _unavailable = new Lazy<string?>(Probe);
    }

    /// <summary>
    /// Why the library is not usable here, or null when it is. The message says what is
    /// missing, never a bare refusal.
    /// </summary>
    public string? UnavailableReason => _unavailable.Value;

    /// <summary>
    /// Checks, in order, that the file is in the given directory, that it loads, and that it has
    /// every name in Exports. The first failing check decides the message; null means all passed.
    /// </summary>
    private string? Probe()
    {
        var path = Path.Combine(_directory, DllName);
        if (!File.Exists(path))
            return $"{DllName} is not shipped for this architecture ({RuntimeInformation.ProcessArchitecture}).";

        try
        {
            // TryLoad reports failure through its return value. The catch below turns thrown
            // exceptions into a message naming only the exception type.
            if (!NativeLibrary.TryLoad(path, out var handle))
                return $"{DllName} could not be loaded.";

            // An older library loads but lacks newer exports; one missing here would surface as
            // an entry-point exception on the first call instead of a readable message. Listing
            // every contract export keeps this probe exhaustive by construction.
            foreach (var export in Exports)
            {
                if (!NativeLibrary.TryGetExport(handle, export, out _))
                    return $"{DllName} is too old: it has no {export}.";
            }

            return null;
        }
        catch (Exception ex)
        {
            return $"{DllName} could not be loaded: {ex.GetType().Name}.";
        }
    }

    public string GenerateSecret()
    {
        var output = new byte[HexCap];
        var written = bl_generate_secret(output, output.Length);
        // Anything but exactly 64 bytes written, including a negative return, is raised as a
        // Native failure carrying the count.
        if (written != HexCap - 1)
            throw new BraromexLinkException(BraromexLinkFailure.Native, $"bl_generate_secret returned {written}.");
        return Utf8(output, written);
    }

    public nint ClientNew(string secretHex, string relayUrlsJson, out string? error)
    {
        var errorBuffer = new byte[ErrorCap];
        var handle = bl_client_new(secretHex, relayUrlsJson, errorBuffer, errorBuffer.Length);
        // Error text is read only when the handle is zero; a non-zero handle means success, and
        // error stays null.
        error = handle == nint.Zero ? Utf8(errorBuffer) : null;
        return handle;
    }

    public string? ClientNodeId(nint client)
    {
        var buffer = new byte[HexCap];
        var length = bl_client_node_id(client, buffer, buffer.Length);
        // A node id of any other length, including an error return, comes back as null rather than
        // throwing.
        return length == HexCap - 1 ? Utf8(buffer, length) : null;
    }

    public nint TunnelOpen(nint client, string agentIdHex, string homeRelay, BraromexLinkPassCallback callback, nint ctx, int timeoutMs,
        out ushort port, out string? error)
    {
        var errorBuffer = new byte[ErrorCap];
        var tunnel = bl_tunnel_open(client, agentIdHex, homeRelay, callback, ctx, timeoutMs, out port, errorBuffer, errorBuffer.Length);
        error = tunnel == nint.Zero ? Utf8(errorBuffer) : null;
        return tunnel;
    }

    public nint TunnelOpenSocks(nint client, string agentIdHex, string homeRelay, BraromexLinkPassCallback callback, nint ctx, int timeoutMs,
        out ushort port, out string? error)
    {
        var errorBuffer = new byte[ErrorCap];
        var tunnel = bl_tunnel_open2(client, agentIdHex, homeRelay, callback, ctx, timeoutMs,
            (int)BraromexLinkTunnelMode.Socks, out port, errorBuffer, errorBuffer.Length);
        error = tunnel == nint.Zero ? Utf8(errorBuffer) : null;
        return tunnel;
    }

    public nint TunnelOpenUdp(nint client, string agentIdHex, string homeRelay, BraromexLinkPassCallback callback, nint ctx, int timeoutMs,
        out ushort port, out string? error)
    {
        var errorBuffer = new byte[ErrorCap];
        var tunnel = bl_tunnel_open2(client, agentIdHex, homeRelay, callback, ctx, timeoutMs,
            (int)BraromexLinkTunnelMode.Udp, out port, errorBuffer, errorBuffer.Length);
        error = tunnel == nint.Zero ? Utf8(errorBuffer) : null;
        return tunnel;
    }

    public string? TunnelLastError(nint tunnel)
    {
        var buffer = new byte[ErrorCap];
        var length = bl_tunnel_last_error(tunnel, buffer, buffer.Length);
        // A zero or negative length means there is no error and yields null, not an empty string.
        return length > 0 ? Utf8(buffer, length) : null;
    }

    public void TunnelClose(nint tunnel) => bl_tunnel_close(tunnel);
    public void ClientFree(nint client) => bl_client_free(client);

    /// <summary>
    /// Decodes a null-terminated UTF-8 buffer filled by the library, reading at most
    /// <paramref name="length"/> bytes.
    /// </summary>
    private static string Utf8(byte[] buffer, int length = int.MaxValue)
    {
        // Clamping keeps the scan inside the buffer. The default int.MaxValue becomes
        // buffer.Length, and a negative length becomes 0, which gives an empty string. Decoding
        // stops at the first NUL in range: for the bytes "ok\0x" with length 4, the result is
        // "ok". Without a NUL, all count bytes are decoded.
        var count = Math.Clamp(length, 0, buffer.Length);
        var nul = Array.IndexOf(buffer, (byte)0, 0, count);
        return Encoding.UTF8.GetString(buffer, 0, nul >= 0 ? nul : count);
    }

    /// <summary>
    /// Every DllImport entry point above is listed here. A new import needs a matching entry, or a
    /// library lacking that export passes the probe.
    /// </summary>
    private static readonly string[] Exports =
    [
        "bl_generate_secret",
        "bl_client_new",
        "bl_client_node_id",
        "bl_tunnel_open",
        "bl_tunnel_open2",
        "bl_tunnel_last_error",
        "bl_tunnel_close",
        "bl_client_free",
    ];
}
