using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.WinRm.Psrp;

/// <summary>
/// A PowerShell remoting session (MS-PSRP over WinRM): one runspace pool with an interactive host,
/// each line the operator enters run as its own pipeline, its output and host writes shown, and
/// the host's questions (Read-Host, prompts, choices, credentials) answered from the next line.
/// </summary>
public sealed class PsrpSession : IWinRmTerminalSession
{
    /// <summary>
    /// Cancelled by Dispose. Every network call here takes its token, so pending reads and loops
    /// stop.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Guards _line, _pipeline and _question. Events are raised outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly StringBuilder _line = new();
    /// <summary>
    /// Keeps a record from being drawn again when a host write already drew the same text, and the
    /// reverse.
    /// </summary>
    private readonly HostLinePairs _pairs = new();
    private PsrpRunspace? _runspace;
    private Guid? _pipeline;
    /// <summary>
    /// The host call waiting for the next typed line, with its pipeline (null for a pool-level
    /// call).
    /// </summary>
    private (Guid? Pipeline, PsrpHostCall Call)? _question;
    /// <summary>
    /// The user name typed for a credential prompt, kept until the password line comes.
    /// </summary>
    private string? _credentialUser;
    private RSA? _exchangeKey;
    private byte[]? _sessionKey;
    private volatile bool _connected;
    /// <summary>
    /// Set to 1 once by End or Dispose, so Disconnected is raised at most once.
    /// </summary>
    private int _ended;

    public event Action<string>? DataReceived;
    public event Action<bool>? Disconnected;
    public event Action<int>? CommandFinished;

    /// <summary>The host asks for a secret (the prompt text): the terminal hides what is typed.</summary>
    public event Action<string>? SecretExpected;

    /// <summary>The host asks for a plain answer (the prompt text).</summary>
    public event Action<string>? AnswerExpected;

    public bool IsConnected => _connected;

    public bool AwaitingContinuation { get { lock (_gate) return _question != null; } }

    public async Task ConnectAsync(WinRmConnectOptions options, CancellationToken token = default)
    {
        // The same factory goes to the runspace as Control; each call builds a new protocol with
        // these settings.
        WinRmProtocol Open() => new(options.Host, options.Port, options.UseTls, options.Username, options.Password,
            options.OperationTimeoutSeconds, options.MaxEnvelopeSizeKb * 1024, options.CertificateValidation, options.Codepage);
        var protocol = Open();
        var runspace = new PsrpRunspace(protocol) { InteractiveHost = true, Control = Open };
        try
        {
            await protocol.AuthenticateAsync(token).ConfigureAwait(false);
            await runspace.OpenAsync(token).ConfigureAwait(false);
            // The pool is usable once it reports Opened; Broken or Closed is a refusal.
            while (true)
            {
                var round = await runspace.ReceiveAsync(null, token).ConfigureAwait(false);
                // Only the last pool state in each round is looked at.
                var state = round.Messages.Where(m => m.Type == PsrpMessageType.RunspacePoolState)
                    .Select(m => PsrpClixml.PoolState(m.Clixml)).LastOrDefault();
                if (state.State == PsrpClixml.PoolOpened) break;
                if (state.State is PsrpClixml.PoolBroken or PsrpClixml.PoolClosed)
                    throw new WinRmException(state.Error ?? TerminalManager.Localization.LocalizationService.T("The server closed the PowerShell session."));
            }
        }
        catch
        {
            // On failure _runspace stays null and _connected false, so input is ignored.
            runspace.Dispose();
            throw;
        }
        // Set only after the pool reports Opened; SendInput drops everything before this.
        _runspace = runspace;
        _connected = true;
        if (!string.IsNullOrWhiteSpace(options.WorkingDirectory))
            await RunQuietAsync("Set-Location -LiteralPath '" + options.WorkingDirectory.Replace("'", "''") + "'").ConfigureAwait(false);
        await ShowPromptAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Typed text: collected up to Enter, then run or given as the waiting answer. At the prompt
    /// the line is echoed here, since the server echoes nothing; a waiting question's answer is
    /// edited and shown by the tab's line editor.
    /// </summary>
    public void SendInput(string text)
    {
        if (!_connected || string.IsNullOrEmpty(text)) return;
        var echo = new StringBuilder();
        foreach (char ch in text)
        {
            // The echo gathered so far goes out first, so "^C" follows it.
            if (ch == '\u0003') { Echo(echo); SendCtrlC(); continue; }
            if (ch is '\r' or '\n')
            {
                string line;
                lock (_gate)
                {
                    line = _line.ToString();
                    _line.Clear();
                }
                // A '\n' on an empty line is skipped, so "\r\n" submits once. An empty '\r' still
                // submits, which redraws the prompt.
                if (ch == '\n' && line.Length == 0) continue;
                echo.Append("\r\n");
                Echo(echo);
                Submit(line);
                continue;
            }
            lock (_gate)
            {
                // Backspace erases on screen with "\b \b", and does nothing at the line start.
                // Other control characters are dropped.
                if (ch is '\b' or '\u007f') { if (_line.Length > 0) { _line.Length--; echo.Append("\b \b"); } }
                else if (!char.IsControl(ch)) { _line.Append(ch); echo.Append(ch); }
            }
        }
        Echo(echo);
    }

    private void Echo(StringBuilder echo)
    {
        bool asked;
        lock (_gate) asked = _question != null;
        // Nothing is echoed while a question waits. The tab's editor shows the answer, which keeps
        // a secret hidden.
        if (echo.Length > 0 && !asked) DataReceived?.Invoke(echo.ToString());
        echo.Clear();
    }

    private void Submit(string line)
    {
        (Guid? Pipeline, PsrpHostCall Call)? question;
        lock (_gate) question = _question;
        if (question is { } q)
        {
            // An answer goes to the waiting question even while a pipeline runs.
            _ = Task.Run(() => AnswerAsync(q.Pipeline, q.Call, line));
            return;
        }
        lock (_gate)
        {
            // A line typed while a command runs, with no question waiting, is dropped.
            if (_pipeline != null) return; // one command at a time
        }
        _ = Task.Run(() => RunAsync(line));
    }

    private async Task RunAsync(string script)
    {
        var runspace = _runspace!;
        try
        {
            // A blank line runs nothing and only shows the prompt again.
            if (script.Trim().Length > 0)
            {
                var pipeline = await runspace.StartAsync(script, format: true, _life.Token).ConfigureAwait(false);
                lock (_gate) _pipeline = pipeline;
                int exit = await PumpAsync(pipeline).ConfigureAwait(false);
                lock (_gate) _pipeline = null;
                CommandFinished?.Invoke(exit);
            }
            await ShowPromptAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (!_life.IsCancellationRequested)
        {
            lock (_gate) _pipeline = null;
            // A WinRM error while still connected is shown in red and the session goes on. Any
            // other error ends it as lost.
            if (ex is WinRmException && _connected)
            {
                DataReceived?.Invoke("\u001b[91m" + ex.Message + "\u001b[0m\r\n");
                await ShowPromptAsync().ConfigureAwait(false);
                return;
            }
            End(lost: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Reads a pipeline through to its end; returns 0 for Completed, 1 otherwise.</summary>
    private async Task<int> PumpAsync(Guid pipeline)
    {
        while (!_life.IsCancellationRequested)
        {
            var round = await _runspace!.ReceiveAsync(pipeline, _life.Token).ConfigureAwait(false);
            foreach (var message in round.Messages)
            {
                if (message.Type is PsrpMessageType.PipelineHostCall or PsrpMessageType.RunspacePoolHostCall)
                {
                    await HostCallAsync(message).ConfigureAwait(false);
                    continue;
                }
                if (message.Type == PsrpMessageType.EncryptedSessionKey)
                {
                    TakeSessionKey(message.Clixml);
                    continue;
                }
                if (message.Type == PsrpMessageType.PipelineState)
                {
                    var (state, error) = PsrpClixml.PipelineState(message.Clixml);
                    if (error is { Length: > 0 }) DataReceived?.Invoke("\u001b[91m" + Display(error) + "\u001b[0m\r\n");
                    if (PsrpClixml.IsFinished(state)) return state == PsrpClixml.State.Completed ? 0 : 1;
                    continue;
                }
                if (PsrpClixml.Display(message.Type, message.Clixml) is { } shown
                    && !(message.Type != PsrpMessageType.PipelineOutput && _pairs.AlreadyDrawn(shown.Stream, shown.Text, isRecord: true)))
                {
                    DataReceived?.Invoke(Colour(shown.Stream, Display(shown.Text)));
                }
            }
        }
        // Cancellation ends the read as not completed.
        return 1;
    }

    private async Task HostCallAsync(PsrpWire.Incoming message)
    {
        if (PsrpHostCall.Parse(message.Clixml) is not { } call) return;
        if (call.IsHostWrite)
        {
            if (call.StreamLine is not { } line || !_pairs.AlreadyDrawn(line.Stream, line.Text, isRecord: false))
                DataReceived?.Invoke(call.RenderWrite());
            // A host write that expects a reply gets an empty one so the pipeline can continue.
            if (call.NeedsAnswer) await _runspace!.RespondAsync(message.PipelineId, call.VoidAnswer(), _life.Token).ConfigureAwait(false);
            return;
        }
        if (call.Method is not (PsrpHostCall.ReadLineMethod or PsrpHostCall.ReadLineAsSecureStringMethod
            or PsrpHostCall.PromptMethod or PsrpHostCall.PromptForCredentialMethod
            or PsrpHostCall.PromptForCredential2Method or PsrpHostCall.PromptForChoiceMethod))
        {
            // A host call this client does not serve (window size, cursor, ...) gets an empty answer.
            if (call.NeedsAnswer) await _runspace!.RespondAsync(message.PipelineId, call.Refusal(), _life.Token).ConfigureAwait(false);
            return;
        }
        AskNext(message.PipelineId, call);
    }

    /// <summary>Shows the question and waits for the next line as its answer.</summary>
    private void AskNext(Guid? pipeline, PsrpHostCall call)
    {
        lock (_gate) _question = (pipeline, call);
        string text = call.QuestionText();
        if (text.Length > 0) DataReceived?.Invoke(Display(text));
        // When no user name is known, a credential prompt first asks for the user name in plain
        // text. Only the second round is hidden.
        bool secret = call.AsksForSecret() && !(call.AsksForCredential() && _credentialUser == null && call.SuppliedUserName().Length == 0);
        if (secret) SecretExpected?.Invoke(text);
        else AnswerExpected?.Invoke(text);
    }

    private async Task AnswerAsync(Guid? pipeline, PsrpHostCall call, string line)
    {
        try
        {
            DataReceived?.Invoke("\r\n");
            string answer;
            if (call.AsksForCredential())
            {
                string user = call.SuppliedUserName();
                if (user.Length == 0 && _credentialUser == null)
                {
                    // The user name first, then the same call is asked again for the password.
                    _credentialUser = line;
                    AskNext(pipeline, call);
                    return;
                }
                // The stored user name is cleared once used, so the next credential prompt starts
                // over.
                answer = call.CredentialAnswer(user.Length > 0 ? user : _credentialUser!, await ProtectAsync(line).ConfigureAwait(false));
                _credentialUser = null;
            }
            else if (call.AsksForSecret())
            {
                var protectedText = await ProtectAsync(line).ConfigureAwait(false);
                // The empty string "mr" value of the plain line answer is replaced by a
                // SecureString element holding the encrypted text.
                answer = call.Method == PsrpHostCall.ReadLineAsSecureStringMethod
                    ? call.LineAnswer("").Replace("<S N=\"mr\"></S>", $"<SS N=\"mr\">{protectedText}</SS>", StringComparison.Ordinal)
                    : call.SecretAnswer(call.FieldName(), protectedText);
            }
            else if (call.Method == PsrpHostCall.PromptForChoiceMethod)
            {
                var labels = call.Labels().Select(l => l.Replace("&", "", StringComparison.Ordinal)).ToList();
                // Labels are matched with '&' removed, ignoring case and spaces: "&Yes" matches
                // "yes". A single character is then tried against the letter after '&'. With no
                // match, the default choice is sent.
                int index = labels.FindIndex(l => l.Equals(line.Trim(), StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    index = call.Labels().ToList().FindIndex(l => l.IndexOf('&') is var at and >= 0 && at + 1 < l.Length
                        && line.Trim().Length == 1 && char.ToUpperInvariant(l[at + 1]) == char.ToUpperInvariant(line.Trim()[0]));
                answer = call.ChoiceAnswer(index >= 0 ? index : call.DefaultChoice());
            }
            else if (call.Method == PsrpHostCall.PromptMethod)
            {
                answer = call.PromptAnswer(call.FieldName(), line);
            }
            else
            {
                answer = call.LineAnswer(line);
            }
            // Cleared before responding, so the next line is not taken as another answer. The
            // empty prompt ends the tab's answer mode.
            lock (_gate) _question = null;
            AnswerExpected?.Invoke("");
            await _runspace!.RespondAsync(pipeline, answer, _life.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!_life.IsCancellationRequested)
        {
            // The pipeline gets no answer here; the question is only dropped and the error shown.
            lock (_gate) _question = null;
            DataReceived?.Invoke("\u001b[91m" + ex.Message + "\u001b[0m\r\n");
        }
    }

    /// <summary>
    /// A SecureString as PSRP carries it: UTF-16 text encrypted with the session key (AES-256-CBC,
    /// zero IV), base64. The key is asked for once, with this client's RSA key (PUBLIC_KEY).
    /// </summary>
    private async Task<string> ProtectAsync(string secret)
    {
        // The session key is fetched once and reused for every later secret.
        if (_sessionKey == null)
        {
            _exchangeKey ??= RSA.Create(2048);
            var p = _exchangeKey.ExportParameters(false);
            // A CAPI PUBLICKEYBLOB: header, RSA1 magic, bit length, exponent, modulus little-endian.
            var blob = new byte[20 + p.Modulus!.Length];
            new byte[] { 0x06, 0x02, 0x00, 0x00, 0x00, 0xA4, 0x00, 0x00, 0x52, 0x53, 0x41, 0x31 }.CopyTo(blob, 0);
            // The bit length of the modulus: a 256-byte modulus gives 2048.
            BitConverter.GetBytes(p.Modulus.Length * 8).CopyTo(blob, 12);
            var exponent = new byte[4];
            // RSAParameters holds the exponent big-endian. Reversed into 4 bytes it becomes
            // little-endian, zero-padded: 01 00 01 becomes 01 00 01 00.
            p.Exponent!.Reverse().ToArray().CopyTo(exponent, 0);
            exponent.CopyTo(blob, 16);
            p.Modulus.Reverse().ToArray().CopyTo(blob, 20);
            await _runspace!.SendPublicKeyAsync(Convert.ToBase64String(blob), _life.Token).ConfigureAwait(false);
            // The key comes back on the pool (ENCRYPTED_SESSION_KEY).
            var until = DateTime.UtcNow.AddSeconds(30);
            // Waits up to 30 seconds. A key that arrives through PumpAsync also sets _sessionKey
            // and ends the wait.
            while (_sessionKey == null && DateTime.UtcNow < until)
            {
                var round = await _runspace.ReceiveAsync(null, _life.Token).ConfigureAwait(false);
                foreach (var m in round.Messages.Where(m => m.Type == PsrpMessageType.EncryptedSessionKey))
                    TakeSessionKey(m.Clixml);
            }
            if (_sessionKey == null)
                throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server sent no session key, so the secret was not sent."));
        }
        using var aes = Aes.Create();
        aes.Key = _sessionKey;
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.Unicode.GetBytes(secret), new byte[16]));
    }

    /// <summary>Reads the session key from its CAPI SIMPLEBLOB (12-byte header, then the RSA-encrypted key little-endian).</summary>
    private void TakeSessionKey(string clixml)
    {
        // A key message that arrives before this client's RSA key exists is ignored.
        if (_exchangeKey == null) return;
        var text = System.Xml.Linq.XElement.Parse(clixml).Descendants().FirstOrDefault(x => (string?)x.Attribute("N") == "EncryptedSessionKey")?.Value;
        if (text == null) return;
        var blob = Convert.FromBase64String(text);
        // The 12-byte header is dropped and the ciphertext reversed into the big-endian order
        // RSA.Decrypt takes.
        var encrypted = blob.Skip(12).Reverse().ToArray();
        _sessionKey = _exchangeKey.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1);
    }

    private async Task ShowPromptAsync()
    {
        if (!_connected) return;
        try
        {
            var (text, _, _) = await _runspace!.RunAsync("prompt", _life.Token).ConfigureAwait(false);
            // No newline is added, so typed text follows on the prompt's line. An empty prompt
            // result falls back to "PS> ".
            DataReceived?.Invoke(text.TrimEnd('\r', '\n').Length > 0 ? text.TrimEnd('\r', '\n') : "PS> ");
        }
        catch (Exception) when (!_life.IsCancellationRequested)
        {
            DataReceived?.Invoke("PS> ");
        }
    }

    private async Task RunQuietAsync(string script)
    {
        try { await _runspace!.RunAsync(script, _life.Token).ConfigureAwait(false); }
        catch (WinRmException) { }
    }

    private static string Display(string text)
    {
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);
        // Newlines become CRLF and the text ends with one: "a\nb" gives "a\r\nb\r\n". Empty text
        // stays empty.
        return lines.EndsWith("\r\n", StringComparison.Ordinal) || lines.Length == 0 ? lines : lines + "\r\n";
    }

    private static string Colour(PsrpClixml.Stream stream, string text) => stream switch
    {
        PsrpClixml.Stream.Error => "\u001b[91m" + text + "\u001b[0m",
        PsrpClixml.Stream.Warning => "\u001b[93m" + text + "\u001b[0m",
        PsrpClixml.Stream.Verbose => "\u001b[96m" + text + "\u001b[0m",
        PsrpClixml.Stream.Debug => "\u001b[95m" + text + "\u001b[0m",
        _ => text,
    };

    /// <summary>Drops the waiting question (answered with its refusal) and the typed-ahead line.</summary>
    public void CancelInput(bool discardedLocalInput = false)
    {
        (Guid? Pipeline, PsrpHostCall Call)? question;
        lock (_gate)
        {
            question = _question;
            _question = null;
            _line.Clear();
        }
        // Reset so the next credential prompt asks for the user name again.
        _credentialUser = null;
        if (question is { } q && _runspace is { } runspace)
            _ = Task.Run(async () =>
            {
                // The refusal is sent in the background. Errors are ignored because the input is
                // already gone.
                try { await runspace.RespondAsync(q.Pipeline, q.Call.Refusal(), _life.Token).ConfigureAwait(false); }
                catch (Exception) { }
            });
    }

    /// <summary>Stops the running pipeline; at the prompt it only drops the typed line.</summary>
    public void SendCtrlC()
    {
        Guid? pipeline;
        lock (_gate) pipeline = _pipeline;
        // Runs before the stop, so a question raised inside the pipeline is refused and the typed
        // line cleared.
        CancelInput();
        if (pipeline is Guid id && _runspace is { } runspace)
            _ = Task.Run(async () =>
            {
                try { await runspace.StopAsync(id, _life.Token).ConfigureAwait(false); }
                catch (Exception) { }
            });
        else
        {
            // At the prompt the typed line is dropped and a fresh prompt follows, as in a console.
            DataReceived?.Invoke("^C\r\n");
            _ = Task.Run(ShowPromptAsync);
        }
    }

    /// <summary>The remote host's window size is not followed; the call is dropped.</summary>
    public void Resize(uint columns, uint rows)
    {
    }

    private void End(bool lost)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        _connected = false;
        Disconnected?.Invoke(lost);
    }

    public void Dispose()
    {
        _connected = false;
        // Marks the session ended without raising Disconnected.
        Interlocked.Exchange(ref _ended, 1);
        _life.Cancel();
        var runspace = _runspace;
        _runspace = null;
        // The runspace is disposed on the thread pool, so Dispose does not wait on the network.
        if (runspace != null) _ = Task.Run(runspace.Dispose);
        _exchangeKey?.Dispose();
    }
}
