using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TerminalManager.Services;

/// <summary>
/// A Telnet session (RFC 854) for a terminal tab — the same surface as
/// <see cref="SerialTerminalService"/> and <see cref="SshTerminalService"/>. Negotiates echo,
/// suppress-go-ahead, terminal type and window size (NAWS), and answers the server's
/// "login:" and "Password:" prompts once each with the saved credentials.
/// </summary>
public class TelnetTerminalService : IDisposable
{
    private const byte Se = 240, Sb = 250, Will = 251, Wont = 252, Do = 253, Dont = 254, Iac = 255;
    private const byte OptEcho = 1, OptSga = 3, OptTtype = 24, OptNaws = 31;
    private const string TerminalType = "XTERM-256COLOR";

    private readonly object _writeGate = new();
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private volatile bool _disposed;
    private int _endReported;
    private bool _nawsAgreed;
    private (uint Cols, uint Rows) _size = (80, 24);

    // Auto-login: what is still to be typed, and the recent output the prompts are looked for in.
    private string? _username;
    private string? _password;
    private string _recent = "";

    /// <summary>Raised on the read thread.</summary>
    public event Action<string>? DataReceived;

    /// <summary>Raised at most once; true when the server closed the session normally.</summary>
    public event Action<bool>? Disconnected;

    public bool IsConnected => _tcp?.Connected == true && !_disposed;

    /// <summary>Connects and starts reading; blocks until the TCP connection stands.</summary>
    public void Connect(string host, int port, string username, string password)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(TelnetTerminalService));
        _username = string.IsNullOrEmpty(username) ? null : username;
        _password = string.IsNullOrEmpty(password) ? null : password;
        var tcp = new TcpClient { NoDelay = true };
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            try { tcp.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException)
            {
                tcp.Dispose();
                throw new TimeoutException($"{host}:{port} did not answer.");
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }
        _tcp = tcp;
        _stream = tcp.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "telnet-read" }.Start();
    }

    private void ReadLoop()
    {
        var buffer = new byte[16384];
        var text = new List<byte>();
        var state = 0; // 0 data, 1 after IAC, 2 after WILL/WONT/DO/DONT, 3 in SB, 4 IAC in SB
        byte verb = 0;
        var sub = new List<byte>();
        bool clean = true;
        var stream = _stream;
        try
        {
            while (!_disposed && stream != null)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0) break;
                text.Clear();
                for (int i = 0; i < n; i++)
                {
                    byte b = buffer[i];
                    switch (state)
                    {
                        case 0:
                            if (b == Iac) state = 1; else text.Add(b);
                            break;
                        case 1:
                            if (b == Iac) { text.Add(Iac); state = 0; }
                            else if (b is Will or Wont or Do or Dont) { verb = b; state = 2; }
                            else if (b == Sb) { sub.Clear(); state = 3; }
                            else state = 0; // NOP, GA and the other one-byte commands
                            break;
                        case 2:
                            Negotiate(verb, b);
                            state = 0;
                            break;
                        case 3:
                            if (b == Iac) state = 4; else sub.Add(b);
                            break;
                        case 4:
                            if (b == Se) { SubNegotiation(sub); state = 0; }
                            else { sub.Add(b); state = 3; }
                            break;
                    }
                }
                if (text.Count == 0) continue;
                var bytes = text.ToArray();
                var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
                int decoded = _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                if (decoded == 0) continue;
                var chunk = new string(chars, 0, decoded);
                DataReceived?.Invoke(chunk);
                AnswerLoginPrompts(chunk);
            }
        }
        catch (Exception) when (!_disposed)
        {
            clean = false;
        }
        catch (Exception)
        {
        }
        ReportEnd(clean);
    }

    /// <summary>Types the saved user name at a login prompt and the password at a password prompt, once each.</summary>
    private void AnswerLoginPrompts(string chunk)
    {
        if (_username is null && _password is null) return;
        _recent = (_recent + chunk) is var all && all.Length > 256 ? all[^256..] : all;
        var tail = _recent.TrimEnd().ToLowerInvariant();
        if (_username != null && (tail.EndsWith("login:") || tail.EndsWith("username:")))
        {
            var user = _username;
            _username = null;
            _recent = "";
            SendInput(user + "\r");
        }
        else if (_password != null && tail.EndsWith("password:"))
        {
            var password = _password;
            _password = null;
            _username = null;
            _recent = "";
            SendInput(password + "\r");
        }
    }

    private void Negotiate(byte verb, byte option)
    {
        switch (verb)
        {
            case Do:
                if (option is OptSga or OptTtype or OptNaws)
                {
                    Send(Iac, Will, option);
                    if (option == OptNaws) { _nawsAgreed = true; SendWindowSize(); }
                }
                else Send(Iac, Wont, option);
                break;
            case Will:
                // The server echoes and runs without go-ahead; everything else is refused.
                Send(Iac, option is OptEcho or OptSga ? Do : Dont, option);
                break;
            case Dont:
                if (option == OptNaws) _nawsAgreed = false;
                Send(Iac, Wont, option);
                break;
            case Wont:
                Send(Iac, Dont, option);
                break;
        }
    }

    private void SubNegotiation(List<byte> sub)
    {
        // TTYPE SEND (1) is answered with TTYPE IS (0) and the terminal's name.
        if (sub.Count >= 2 && sub[0] == OptTtype && sub[1] == 1)
        {
            var reply = new List<byte> { Iac, Sb, OptTtype, 0 };
            reply.AddRange(Encoding.ASCII.GetBytes(TerminalType));
            reply.Add(Iac);
            reply.Add(Se);
            Send(reply.ToArray());
        }
    }

    private void SendWindowSize()
    {
        var (cols, rows) = _size;
        var reply = new List<byte> { Iac, Sb, OptNaws };
        foreach (var v in new[] { (ushort)Math.Min(cols, ushort.MaxValue), (ushort)Math.Min(rows, ushort.MaxValue) })
        {
            // A 255 byte in the size is doubled, like any other IAC in the data.
            foreach (var b in new[] { (byte)(v >> 8), (byte)v })
            {
                reply.Add(b);
                if (b == Iac) reply.Add(Iac);
            }
        }
        reply.Add(Iac);
        reply.Add(Se);
        Send(reply.ToArray());
    }

    public void SendInput(string text)
    {
        if (string.IsNullOrEmpty(text) || !IsConnected) return;
        var data = new List<byte>();
        var bytes = Encoding.UTF8.GetBytes(text);
        for (int i = 0; i < bytes.Length; i++)
        {
            data.Add(bytes[i]);
            if (bytes[i] == Iac) data.Add(Iac);
            // A bare carriage return travels as CR NUL (RFC 854).
            else if (bytes[i] == '\r' && (i + 1 >= bytes.Length || bytes[i + 1] != '\n')) data.Add(0);
        }
        Send(data.ToArray());
    }

    public void Resize(uint cols, uint rows)
    {
        if (cols == 0 || rows == 0) return;
        _size = (cols, rows);
        if (_nawsAgreed && IsConnected) SendWindowSize();
    }

    private void Send(params byte[] data)
    {
        var stream = _stream;
        if (stream is null || _disposed) return;
        try
        {
            lock (_writeGate) stream.Write(data, 0, data.Length);
        }
        catch (Exception)
        {
            // A dead connection is reported by the read loop.
        }
    }

    private void ReportEnd(bool clean)
    {
        if (_disposed || Interlocked.Exchange(ref _endReported, 1) != 0) return;
        DataReceived?.Invoke(clean
            ? "\r\n\x1b[33m[Connection closed]\x1b[0m\r\n"
            : "\r\n\x1b[31m[Connection lost]\x1b[0m\r\n");
        Disconnected?.Invoke(clean);
    }

    public void Dispose()
    {
        _disposed = true;
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _stream = null;
        _tcp = null;
    }
}
