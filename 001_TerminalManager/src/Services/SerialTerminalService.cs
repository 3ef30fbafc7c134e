using System.IO.Ports;
using System.Text.RegularExpressions;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>Local serial (COM) terminal: System.IO.Ports bytes ↔ xterm.</summary>
public class SerialTerminalService : IDisposable
{
    private SerialPort? _port;
    private volatile bool _disposed;

    public event Action<string>? DataReceived;

    /// <summary>The port is gone mid-session (unplugged, dropped driver, failing read or write),
    /// or the open port was disposed.</summary>
    public event Action? Disconnected;

    /// <summary>Set once the loss has been reported, so that it is reported only once.</summary>
    private volatile bool _lost;
    public bool IsConnected => _port?.IsOpen == true;

    /// <summary>What a port name may be: COMn on Windows, a device under /dev elsewhere, and
    /// never a terminal or pseudo-terminal.</summary>
    private static string ValidateDevice(string device)
    {
        // A null device is treated like an empty one, so both reach the same error.
        var name = (device ?? "").Trim();
        if (name.Length == 0)
            throw new ArgumentException("No serial port was given for this connection.");

        if (OperatingSystem.IsWindows())
        {
            if (!Regex.IsMatch(name, @"^COM\d+$", RegexOptions.IgnoreCase))
                throw new ArgumentException(string.Format("\"{0}\" is not a serial port name (expected COM1, COM3, …).", name));
            return name;
        }

        // GetFullPath resolves ".." and relative parts before the /dev checks. Without it, a path
        // such as "/dev/../etc/x" would pass the prefix test.
        var path = Path.GetFullPath(name);
        if (!path.StartsWith("/dev/", StringComparison.Ordinal))
            throw new ArgumentException(string.Format("\"{0}\" is not a serial device (it must be under /dev).", name));

        if (path is "/dev/tty" or "/dev/ptmx" or "/dev/console" or "/dev/stdin" or "/dev/stdout" or "/dev/stderr")
            throw new ArgumentException(string.Format("\"{0}\" is a terminal, not a serial port. Refusing to open it.", name));
        if (path.StartsWith("/dev/pts/", StringComparison.Ordinal) || path.StartsWith("/dev/fd/", StringComparison.Ordinal))
            throw new ArgumentException(string.Format("\"{0}\" is a terminal, not a serial port. Refusing to open it.", name));
        // This pattern covers the legacy BSD-style pseudo-terminal names, for example /dev/ttyp0
        // or /dev/ttyea.
        if (Regex.IsMatch(path, @"^/dev/tty[p-za-e][0-9a-f]$"))
            throw new ArgumentException(string.Format("\"{0}\" is a pseudo-terminal, not a serial port. Refusing to open it.", name));

        return path;
    }

    public void Connect(string portName, int baud, SerialOptions opt)
    {
        var hs = ParseHandshake(opt.FlowControl);
        // Under RTS/CTS flow control the handshake owns the control lines, so DTR and RTS are not
        // forced on. DTR/DSR has no handshake in the library, so DTR is held on for it.
        var hwFlow = opt.FlowControl is "rtscts";
        _port = new SerialPort(
            ValidateDevice(portName),
            baud,
            ParseParity(opt.Parity),
            opt.DataBits,
            ParseStopBits(opt.StopBits))
        {
            Handshake = hs,
            Encoding = System.Text.Encoding.UTF8,
            ReadTimeout = -1, // siempre DataReceived
            WriteTimeout = 2000,
            DtrEnable = !hwFlow
        };
        // With RTS handshaking the port drives RTS itself; otherwise it is set by hand.
        if (hs is not (Handshake.RequestToSend or Handshake.RequestToSendXOnXOff))
            _port.RtsEnable = !hwFlow;
        // The handler is attached before Open, so no bytes arriving right after opening are
        // missed.
        _port.DataReceived += OnDataReceived;
#pragma warning disable CA1416
        _port.ErrorReceived += (_, e) => AppLog.Write("serial", $"line error: {e.EventType}");
#pragma warning restore CA1416
        // The removal watch starts only after Open succeeds. A failed Open throws before any timer
        // exists.
        _port.Open();

        // Every two seconds: is the port still there?
        _removalWatch = new System.Threading.Timer(_ =>
        {
            // Once the loss is reported or the object is disposed, later ticks do nothing, so the
            // loss is reported once.
            if (_disposed || _lost) return;
            try
            {
                var name = _port?.PortName;
                if (string.IsNullOrEmpty(name)) return;
                // Only whether the port still exists: GetPortNames on Windows, the device node
                // elsewhere.
                bool present = OperatingSystem.IsWindows()
                    ? SerialPort.GetPortNames().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    : File.Exists(name);
                if (!present) ReportLost();
            }
            catch { /* the next tick answers */ }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        // The connected banner goes through DataReceived, so it appears in the terminal like any
        // port output.
        DataReceived?.Invoke($"\x1b[32m● Connected to {portName} @ {baud} {opt.DataBits}{ParityLabel(opt.Parity)}{StopBitsLabel(opt.StopBits)}\x1b[0m\r\n");
    }

    private static string ParityLabel(string parity) => ParseParity(parity ?? "") switch
    {
        Parity.Odd => "O",
        Parity.Even => "E",
        Parity.Mark => "M",
        Parity.Space => "S",
        _ => "N",
    };

    /// <summary>
    /// One decoder for the whole session, so a multi-byte character split between one read and
    /// the next is decoded whole.
    /// </summary>
    private readonly System.Text.Decoder _decoder = System.Text.Encoding.UTF8.GetDecoder();

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (_disposed || _port == null) return;
        try
        {
            // Only the bytes already waiting are read, so Read returns without blocking even
            // though ReadTimeout is infinite.
            int n = _port.BytesToRead;
            if (n <= 0) return;
            var buf = new byte[n];
            int read = _port.Read(buf, 0, n);
            if (read <= 0) return;
            // The decoder may hold back a trailing partial character, so the count can be less
            // than the number of bytes read, and it can be zero.
            var chars = new char[_decoder.GetCharCount(buf, 0, read)];
            int decoded = _decoder.GetChars(buf, 0, read, chars, 0);
            if (decoded > 0) DataReceived?.Invoke(new string(chars, 0, decoded));
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        catch (Exception)
        {
            // a read that throws means the line is gone (unplugged, a dropped driver)
            ReportLost();
        }
    }

    /// <summary>
    /// Reports the port as lost, once: closes it, writes a note to the terminal and raises
    /// Disconnected.
    /// </summary>
    private void ReportLost()
    {
        // Both the read path and the timer thread can reach this, so the flag ensures Disconnected
        // is raised at most once.
        if (_disposed || _lost) return;
        _lost = true;
        try { _port?.Close(); } catch { }
        DataReceived?.Invoke("\r\n\x1b[31m[Connection lost]\x1b[0m\r\n");
        Disconnected?.Invoke();
    }

    public void SendInput(string text)
    {
        // Sending after a loss or before connecting is silently dropped.
        if (_port == null || !IsConnected || string.IsNullOrEmpty(text)) return;
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            _port.Write(bytes, 0, bytes.Length);
        }
        catch (Exception)
        {
            // a failing write means the line is gone; the loss is reported only once
            ReportLost();
        }
    }

    public void Resize(uint cols, uint rows)
    {
        // Serial has fixed size
    }

    private static Parity ParseParity(string p) => p switch
    {
        "odd" => Parity.Odd,
        "even" => Parity.Even,
        "mark" => Parity.Mark,
        "space" => Parity.Space,
        _ => Parity.None,
    };

    private static StopBits ParseStopBits(string s) => s switch
    {
        "two" => StopBits.Two,
        "onepointfive" => StopBits.OnePointFive,
        _ => StopBits.One,
    };

    private static Handshake ParseHandshake(string f) => f switch
    {
        "xonxoff" => Handshake.XOnXOff,
        "rtscts" => Handshake.RequestToSend,
        "dtrdsr" => Handshake.RequestToSendXOnXOff, // the library has no DTR handshake
        _ => Handshake.None,
    };

    private static string StopBitsLabel(string s) => s switch
    {
        "two" => "2",
        "onepointfive" => "1.5",
        _ => "1",
    };

    /// <summary>
    /// The removal watch, started with the port and stopped before it is closed.
    /// </summary>
    private System.Threading.Timer? _removalWatch;

    public void Dispose()
    {
        // The timer is stopped first, so a tick cannot touch a port that is being closed.
        try { _removalWatch?.Dispose(); } catch { }
        _removalWatch = null;
        _disposed = true;
        // Only a port that was open reports the disconnect.
        bool wasOpen = _port?.IsOpen == true; // capture BEFORE Close clears IsOpen
        try { if (_port != null) _port.DataReceived -= OnDataReceived; } catch { }
        try { _port?.Close(); } catch { }
        try { _port?.Dispose(); } catch { }
        _port = null;
        // Disconnected is raised last, after the port is released, so a handler sees a finished
        // teardown.
        if (wasOpen) Disconnected?.Invoke();
    }
}
