// Stands in for a Windows WinRM service on 127.0.0.1: WS-Management over HTTP with NTLM and
// multipart/encrypted bodies, answering transfer Create/Delete and shell Command, Send, Receive and
// Signal for a cmd-like shell whose input lines run through /bin/sh.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace WinRmStandIn;

/// <summary>An in-process WinRM endpoint for tests: one user, plain HTTP, NTLM per connection.</summary>
public sealed class WinRmStandInServer : IAsyncDisposable
{
    private static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private static readonly XNamespace Wsman = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
    private static readonly XNamespace Rsp = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell";
    private const string Boundary = "Encrypted Boundary";

    private readonly string _user, _password;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, Shell> _shells = new();
    private readonly ConcurrentDictionary<string, PsrpShell> _psrp = new();
    private static readonly XNamespace PowerShell = "http://schemas.microsoft.com/powershell";

    public WinRmStandInServer(string user, string password)
    {
        _user = user;
        _password = password;
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private sealed class Shell
    {
        public readonly StringBuilder Output = new();
        public readonly SemaphoreSlim Changed = new(0);
        public string? CommandId;
        public bool Done;
        public int ExitCode;
        public Process? Running;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await ServeAsync(client.GetStream()); }
                    catch (Exception) { }
            });
        }
    }

    private async Task ServeAsync(NetworkStream stream)
    {
        // NTLM is bound to the connection, as with the real service.
        var ntlm = new NtlmServer(_user, _password, "STANDIN");
        while (true)
        {
            var (headers, body) = await ReadRequestAsync(stream);
            if (headers is null) return;
            headers.TryGetValue("authorization", out var authorization);
            if (authorization?.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase) == true)
            {
                var token = Convert.FromBase64String(authorization[10..].Trim());
                int type = token.Length >= 12 ? BinaryPrimitives.ReadInt32LittleEndian(token.AsSpan(8)) : 0;
                if (type == 1)
                {
                    ntlm = new NtlmServer(_user, _password, "STANDIN");
                    await WriteAsync(stream, 401, "Negotiate " + Convert.ToBase64String(ntlm.Challenge(token)), null);
                    continue;
                }
                if (type == 3 && !ntlm.Authenticate(token))
                {
                    await WriteAsync(stream, 401, "Negotiate", null);
                    continue;
                }
            }
            if (!ntlm.Authenticated || body.Length == 0)
            {
                await WriteAsync(stream, 401, "Negotiate", null);
                continue;
            }
            var soap = Unseal(ntlm, body);
            if (soap is null)
            {
                await WriteAsync(stream, 400, null, null);
                continue;
            }
            var (status, reply) = await AnswerAsync(XDocument.Parse(Encoding.UTF8.GetString(soap)));
            await WriteAsync(stream, status, null, SealBody(ntlm, Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting))));
        }
    }

    private async Task<(int Status, XDocument Reply)> AnswerAsync(XDocument request)
    {
        string action = request.Descendants(Wsa + "Action").FirstOrDefault()?.Value ?? "";
        string? shellId = request.Descendants(Wsman + "Selector").FirstOrDefault(s => (string?)s.Attribute("Name") == "ShellId")?.Value;
        var body = request.Descendants(S + "Body").First();
        string resource = request.Descendants(Wsman + "ResourceURI").FirstOrDefault()?.Value ?? "";
        if (resource.EndsWith("Microsoft.PowerShell", StringComparison.OrdinalIgnoreCase))
            return await AnswerPowerShellAsync(action, shellId, body);
        switch (action[(action.LastIndexOf('/') + 1)..])
        {
            case "Create":
            {
                string id = Guid.NewGuid().ToString().ToUpperInvariant();
                _shells[id] = new Shell();
                return (200, Envelope(action + "Response", new XElement(Rsp + "Shell", new XElement(Rsp + "ShellId", id))));
            }
            case "Command":
            {
                if (shellId is null || !_shells.TryGetValue(shellId, out var shell)) return Fault("The shell was not found.", false);
                shell.CommandId = Guid.NewGuid().ToString().ToUpperInvariant();
                lock (shell.Output) shell.Output.Append("Stand-in shell\r\n> ");
                shell.Changed.Release();
                return (200, Envelope(action + "Response", new XElement(Rsp + "CommandResponse", new XElement(Rsp + "CommandId", shell.CommandId))));
            }
            case "Send":
            {
                if (shellId is null || !_shells.TryGetValue(shellId, out var shell)) return Fault("The shell was not found.", false);
                foreach (var input in body.Descendants(Rsp + "Stream"))
                    foreach (var line in Encoding.UTF8.GetString(Convert.FromBase64String(input.Value)).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                        _ = Task.Run(() => RunLine(shell, line.Trim()));
                return (200, Envelope(action + "Response", new XElement(Rsp + "SendResponse")));
            }
            case "Receive":
            {
                if (shellId is null || !_shells.TryGetValue(shellId, out var shell)) return Fault("The shell was not found.", false);
                // This is a fixed two-second wait, and the request's OperationTimeout is ignored.
                await shell.Changed.WaitAsync(TimeSpan.FromSeconds(2));
                string text;
                lock (shell.Output) { text = shell.Output.ToString(); shell.Output.Clear(); }
                if (text.Length == 0 && !shell.Done) return Fault("The WS-Management service cannot complete the operation within the time specified in OperationTimeout.", true);
                var response = new XElement(Rsp + "ReceiveResponse");
                if (text.Length > 0)
                    response.Add(new XElement(Rsp + "Stream", new XAttribute("Name", "stdout"), new XAttribute("CommandId", shell.CommandId!),
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
                var state = new XElement(Rsp + "CommandState", new XAttribute("CommandId", shell.CommandId!),
                    new XAttribute("State", Rsp.NamespaceName + "/CommandState/" + (shell.Done ? "Done" : "Running")));
                if (shell.Done) state.Add(new XElement(Rsp + "ExitCode", shell.ExitCode));
                response.Add(state);
                return (200, Envelope(action + "Response", response));
            }
            case "Signal":
            {
                if (shellId is null || !_shells.TryGetValue(shellId, out var shell)) return Fault("The shell was not found.", false);
                string code = body.Descendants(Rsp + "Code").FirstOrDefault()?.Value ?? "";
                try { shell.Running?.Kill(entireProcessTree: true); } catch (Exception) { }
                if (code.EndsWith("terminate", StringComparison.Ordinal)) { shell.Done = true; shell.ExitCode = 1; }
                else lock (shell.Output) shell.Output.Append("^C\r\n> ");
                shell.Changed.Release();
                return (200, Envelope(action + "Response", new XElement(Rsp + "SignalResponse")));
            }
            case "Delete":
                if (shellId != null) _shells.TryRemove(shellId, out _);
                return (200, Envelope(action + "Response"));
            default:
                return Fault("The action is not supported: " + action, false);
        }
    }

    private async Task<(int Status, XDocument Reply)> AnswerPowerShellAsync(string action, string? shellId, XElement body)
    {
        PsrpShell? shell = null;
        string verb = action[(action.LastIndexOf('/') + 1)..];
        if (verb != "Create" && (shellId is null || !_psrp.TryGetValue(shellId, out shell))) return Fault("The shell was not found.", false);
        switch (verb)
        {
            case "Create":
            {
                string id = Guid.NewGuid().ToString().ToUpperInvariant();
                var creation = Convert.FromBase64String(body.Descendants(PowerShell + "creationXml").First().Value);
                _psrp[id] = new PsrpShell(creation);
                return (200, Envelope(action + "Response", new XElement(Rsp + "Shell", new XElement(Rsp + "ShellId", id))));
            }
            case "Command":
            {
                var line = body.Descendants(Rsp + "CommandLine").First();
                string pipeline = (string?)line.Attribute("CommandId") ?? Guid.NewGuid().ToString().ToUpperInvariant();
                shell!.Start(pipeline, Convert.FromBase64String(line.Element(Rsp + "Arguments")!.Value));
                return (200, Envelope(action + "Response", new XElement(Rsp + "CommandResponse", new XElement(Rsp + "CommandId", pipeline))));
            }
            case "Receive":
            {
                string? pipeline = (string?)body.Descendants(Rsp + "DesiredStream").First().Attribute("CommandId");
                var (data, done) = shell!.Take(pipeline);
                if (data.Length == 0 && !done)
                {
                    await shell.Changed.WaitAsync(TimeSpan.FromSeconds(2));
                    (data, done) = shell.Take(pipeline);
                }
                if (data.Length == 0 && !done) return Fault("The WS-Management service cannot complete the operation within the time specified in OperationTimeout.", true);
                var stream = new XElement(Rsp + "Stream", new XAttribute("Name", "stdout"), Convert.ToBase64String(data));
                if (pipeline != null) stream.Add(new XAttribute("CommandId", pipeline));
                var response = new XElement(Rsp + "ReceiveResponse", stream);
                if (pipeline != null && done)
                    response.Add(new XElement(Rsp + "CommandState", new XAttribute("CommandId", pipeline),
                        new XAttribute("State", Rsp.NamespaceName + "/CommandState/Done")));
                return (200, Envelope(action + "Response", response));
            }
            case "Signal":
                try { shell!.Running?.Kill(entireProcessTree: true); } catch (Exception) { }
                return (200, Envelope(action + "Response", new XElement(Rsp + "SignalResponse")));
            // Sent data is discarded here, whereas the real service passes it on to the pool or
            // pipeline.
            case "Send":
                return (200, Envelope(action + "Response", new XElement(Rsp + "SendResponse")));
            case "Delete":
                _psrp.TryRemove(shellId!, out _);
                return (200, Envelope(action + "Response"));
            default:
                return Fault("The action is not supported: " + action, false);
        }
    }

    /// <summary>Runs one input line: "exit [n]" ends the command; anything else runs through /bin/sh.</summary>
    private static async Task RunLine(Shell shell, string line)
    {
        if (line == "exit" || line.StartsWith("exit ", StringComparison.Ordinal))
        {
            shell.ExitCode = int.TryParse(line[4..].Trim(), out int code) ? code : 0;
            shell.Done = true;
            shell.Changed.Release();
            return;
        }
        var info = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(line);
        using var process = Process.Start(info)!;
        shell.Running = process;
        string output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        shell.Running = null;
        // Standard error is appended to standard output, so everything arrives on the stdout
        // stream. The real service also sends a separate stderr stream.
        lock (shell.Output) shell.Output.Append(output.Replace("\n", "\r\n")).Append("> ");
        shell.Changed.Release();
    }

    private static XDocument Envelope(string action, XElement? body = null)
        => new(new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "rsp", Rsp),
            new XElement(S + "Header", new XElement(Wsa + "Action", action)),
            new XElement(S + "Body", body)));

    private static (int, XDocument) Fault(string text, bool timedOut)
        => (500, new XDocument(new XElement(S + "Envelope",
            new XElement(S + "Body", new XElement(S + "Fault",
                new XElement(S + "Code", new XElement(S + "Value", "s:Receiver"),
                    new XElement(S + "Subcode", new XElement(S + "Value", timedOut ? "w:TimedOut" : "w:InternalError"))),
                new XElement(S + "Reason", new XElement(S + "Text", text)))))));

    private static byte[]? Unseal(NtlmServer ntlm, byte[] body)
    {
        byte[] header = "application/octet-stream\r\n"u8.ToArray();
        int start = IndexOf(body, header, 0);
        int end = start < 0 ? -1 : IndexOf(body, Encoding.ASCII.GetBytes("--" + Boundary + "--"), start);
        if (end < 0) return null;
        start += header.Length;
        var part = body.AsSpan(start, end - start);
        if (part.Length < 20 || BinaryPrimitives.ReadInt32LittleEndian(part) != 16) return null;
        return ntlm.Unwrap(part.Slice(4, 16).ToArray(), part[20..].ToArray());
    }

    private static byte[] SealBody(NtlmServer ntlm, byte[] soap)
    {
        var (signature, sealedData) = ntlm.Wrap(soap);
        var head = Encoding.ASCII.GetBytes($"--{Boundary}\r\n\tContent-Type: application/HTTP-SPNEGO-session-encrypted\r\n" +
            $"\tOriginalContent: type=application/soap+xml;charset=UTF-8;Length={soap.Length}\r\n--{Boundary}\r\n\tContent-Type: application/octet-stream\r\n");
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, 16);
        return [.. head, .. length, .. signature, .. sealedData, .. Encoding.ASCII.GetBytes($"--{Boundary}--\r\n")];
    }

    private static int IndexOf(byte[] data, byte[] what, int from)
    {
        for (int i = from; i <= data.Length - what.Length; i++)
            if (data.AsSpan(i, what.Length).SequenceEqual(what)) return i;
        return -1;
    }

    private static async Task<(Dictionary<string, string>? Headers, byte[] Body)> ReadRequestAsync(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 4 || !(head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0) return (null, []);
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
            if (line.IndexOf(':') is var at and > 0) headers[line[..at].Trim()] = line[(at + 1)..].Trim();
        // Only Content-Length bodies are read here. Unlike the real service, a chunked request
        // body is not supported.
        int length = headers.TryGetValue("content-length", out var l) ? int.Parse(l) : 0;
        var body = new byte[length];
        await stream.ReadExactlyAsync(body);
        return (headers, body);
    }

    private static async Task WriteAsync(NetworkStream stream, int status, string? authenticate, byte[]? body)
    {
        var text = new StringBuilder($"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Error")}\r\n");
        if (authenticate != null) text.Append("WWW-Authenticate: ").Append(authenticate).Append("\r\n");
        if (body != null)
            text.Append("Content-Type: multipart/encrypted;protocol=\"application/HTTP-SPNEGO-session-encrypted\";boundary=\"")
                .Append(Boundary).Append("\"\r\n");
        text.Append("Content-Length: ").Append(body?.Length ?? 0).Append("\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text.ToString()));
        if (body != null) await stream.WriteAsync(body);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var shell in _shells.Values) try { shell.Running?.Kill(true); } catch (Exception) { }
        await Task.CompletedTask;
    }
}
