using System.Text;
using System.Xml.Linq;

namespace TerminalManager.Services.WinRm.Psrp;

/// <summary>
/// A PowerShell remoting runspace pool on one WinRM shell: opens the pool, runs
/// scripts in it as pipelines, receives their output, answers host calls and
/// stops pipelines.
/// </summary>
public sealed class PsrpRunspace : IDisposable
{
    private static readonly XNamespace Rsp = WinRmProtocol.Rsp;
    private static readonly XNamespace Wsman = WinRmProtocol.Wsman;
    private const string PowerShellUri = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";

    // The shell's creationXml element is in the PowerShell namespace.
    private static readonly XNamespace PowerShellNs = "http://schemas.microsoft.com/powershell";

    private readonly WinRmProtocol _protocol;
    // Urgent Sends (a host call's response, Stop's Signal) go on a second
    // connection when one can be opened, so they are not held behind a pending
    // Receive on the first. Without it, both run on the one connection.
    private WinRmProtocol? _control;
    /// <summary>
    /// Each outgoing message takes the next object id; ids start at 1 and are never reused within
    /// the session.
    /// </summary>
    private long _objectId;
    private readonly int _maxFragment;

    /// <summary>The most text one <see cref="RunAsync"/> collects.</summary>
    internal const int MaxRunChars = 65536;

    private const string SessionCapabilityXml =
        "<Obj RefId=\"0\"><MS><Version N=\"PSVersion\">2.0</Version><Version N=\"protocolversion\">2.3</Version><Version N=\"SerializationVersion\">1.1.0.1</Version></MS></Obj>";

    private const string InteractiveHostInfo =
        "<Obj RefId=\"3\" N=\"HostInfo\"><MS><B N=\"_isHostNull\">false</B><B N=\"_isHostUINull\">false</B><B N=\"_isHostRawUINull\">true</B><B N=\"_useRunspaceHost\">false</B></MS></Obj>";

    private const string NullHostInfo =
        "<Obj RefId=\"3\" N=\"HostInfo\"><MS><B N=\"_isHostNull\">true</B><B N=\"_isHostUINull\">true</B><B N=\"_isHostRawUINull\">true</B><B N=\"_useRunspaceHost\">true</B></MS></Obj>";

    private const string InitRunspacePoolXml =
        "<Obj RefId=\"0\"><MS><I32 N=\"MinRunspaces\">1</I32><I32 N=\"MaxRunspaces\">1</I32>" +
        "<Obj RefId=\"1\" N=\"PSThreadOptions\"><I32>0</I32><TN RefId=\"0\"><T>System.Management.Automation.Runspaces.PSThreadOptions</T><T>System.Enum</T><T>System.ValueType</T><T>System.Object</T></TN><ToString>Default</ToString></Obj>" +
        "<Obj RefId=\"2\" N=\"ApartmentState\"><I32>2</I32><TN RefId=\"1\"><T>System.Threading.ApartmentState</T><T>System.Enum</T><T>System.ValueType</T><T>System.Object</T></TN><ToString>Unknown</ToString></Obj>" +
        NullHostInfo +
        "<Obj RefId=\"4\" N=\"ApplicationArguments\"><TN RefId=\"2\"><T>System.Management.Automation.PSPrimitiveDictionary</T><T>System.Collections.Hashtable</T><T>System.Object</T></TN><DCT /></Obj></MS></Obj>";

    /// <summary>
    /// Incoming messages are capped at 64 MiB; the 16 is passed as the defragmenter's second limit.
    /// </summary>
    private readonly PsrpWire.Defragmenter _incoming = new(maxMessage: 64 * 1024 * 1024, 16);

    /// <summary>The session's runspace-pool id.</summary>
    public Guid RunspacePoolId { get; } = Guid.NewGuid();

    /// <summary>
    /// How long the server keeps an idle shell before releasing it, in seconds.
    /// </summary>
    public int IdleTimeoutSeconds { get; init; } = 7200;

    /// <summary>
    /// How long a pipeline may run on the server before it is abandoned. A
    /// machine can hang without the connection breaking.
    /// </summary>
    internal TimeSpan RunDeadline { get; init; } = TimeSpan.FromSeconds(30);

    public PsrpRunspace(WinRmProtocol protocol, int maxFragmentBytes = 32768)
    {
        _protocol = protocol;
        // The resource URI is set on the shared protocol here, so every call this runspace makes
        // targets the PowerShell plugin.
        _protocol.ResourceUri = PowerShellUri;
        _maxFragment = maxFragmentBytes;
    }

    /// <summary>
    /// Runs <paramref name="script"/> until its pipeline finishes, <paramref name="stop"/>
    /// is signalled, <see cref="RunDeadline"/> passes, a Receive times out or
    /// <see cref="MaxRunChars"/> characters have been collected. In every case but the
    /// first the pipeline is abandoned and the state returned is Running.
    /// </summary>
    public async Task<(string Text, PsrpClixml.State State, string? Error)> RunAsync(
                                string script, CancellationToken token = default,
                                CancellationToken stop = default)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var pipeline = await StartAsync(script, format: false, token).ConfigureAwait(false);
        // Stop triggers AbandonAsync from the token's callback without waiting on it; the loop
        // below notices the cancellation on its next check, after the current Receive returns.
        using var registration = stop.Register(() => _ = AbandonAsync(pipeline));
        var text = new System.Text.StringBuilder();
        while (!stop.IsCancellationRequested
            && System.Diagnostics.Stopwatch.GetElapsedTime(started) < RunDeadline)
        {
            Round round;
            try
            {
                round = await ReceiveAsync(pipeline, token).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed Receive leaves the pipeline running, so it is abandoned.
                _ = AbandonAsync(pipeline);
                throw;
            }
            // A timeout ends the run with the text gathered so far and state Running, not with an
            // error.
            if (round.TimedOut)
            {
                // A pipeline that produced nothing for a whole Receive is abandoned.
                _ = AbandonAsync(pipeline);
                return (text.ToString(), PsrpClixml.State.Running, null);
            }
            foreach (var message in round.Messages)
            {
                if (message.Type == PsrpMessageType.PipelineOutput)
                {
                    var chunk = PsrpClixml.OutputText(message.Clixml);
                    if (chunk is not null)
                    {
                        // Appends at most the room left under MaxRunChars, so text never grows
                        // past the cap. Example: with 65,000 collected and a 2,000-character
                        // chunk, only 536 are kept and the run ends here.
                        text.Append(chunk, 0, Math.Min(chunk.Length, MaxRunChars - text.Length));
                        if (text.Length == MaxRunChars)
                        {
                            // The cap is on all text collected for this run.
                            _ = AbandonAsync(pipeline);
                            return (text.ToString(), PsrpClixml.State.Running, null);
                        }
                    }
                }
                if (message.Type == PsrpMessageType.PipelineState)
                {
                    var (state, error) = PsrpClixml.PipelineState(message.Clixml);
                    // Only a finished state ends the run; other states, such as Stopping, keep the
                    // loop receiving.
                    if (PsrpClixml.IsFinished(state))
                    {
                        return (text.ToString(), state, error);
                    }
                }
            }
        }

        // Reached when stop was signalled or RunDeadline passed; the deadline is checked only
        // between Receives, so a run can last up to one Receive past it.
        _ = AbandonAsync(pipeline);
        return (text.ToString(), PsrpClixml.State.Running, null);
    }

    /// <summary>
    /// Stops a pipeline that will not be read through. Best effort: the stop signal
    /// is given three seconds, and any failure is ignored.
    /// </summary>
    private async Task AbandonAsync(Guid pipelineId)
    {
        try
        {
            // The three-second limit is separate from the run's tokens, so stopping still gets its
            // time after the caller has cancelled.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await StopAsync(pipelineId, limit.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Dead or ignoring the signal: the pipeline is left abandoned.
        }
    }

    /// <summary>
    /// Whether the pool is opened with a host that has a UI instead of a null host,
    /// so the server sends host calls to this client.
    /// </summary>
    public bool InteractiveHost { get; init; }

    /// <summary>
    /// Opens the second connection for urgent Sends; if it cannot be opened, they
    /// go on the main connection.
    /// </summary>
    public Func<WinRmProtocol>? Control { get; init; }
    private WinRmProtocol Urgent => _control ?? _protocol;

    /// <summary>The shell's id, while this session owns one.</summary>
    public string? ShellId { get; private set; }

    /// <summary>
    /// Creates the shell with SESSION_CAPABILITY and INIT_RUNSPACEPOOL in its
    /// creationXml, then opens the urgent-route connection if one is configured.
    /// </summary>
    public async Task OpenAsync(CancellationToken token = default)
    {
        var fragments = new List<byte>();
        foreach (var clixml in new[] { SessionCapabilityXml, InitRunspacePoolXml })
        {
            // Only INIT_RUNSPACEPOOL carries host info; the ordinal replace swaps the whole
            // null-host object for the UI host, which works only while InitRunspacePoolXml
            // contains NullHostInfo verbatim.
            var host = clixml == InitRunspacePoolXml && InteractiveHost
                ? clixml.Replace(NullHostInfo, InteractiveHostInfo, StringComparison.Ordinal)
                : clixml;
            var message = PsrpWire.Message(clixml == SessionCapabilityXml
                ? PsrpMessageType.SessionCapability : PsrpMessageType.InitRunspacePool,
                RunspacePoolId, null, host);
            // Both messages share the one object-id counter, each getting the next id, and their
            // fragments are joined in order into a single creationXml payload.
            foreach (var fragment in PsrpWire.Fragments(++_objectId, message, _maxFragment))
            {
                fragments.AddRange(fragment);
            }
        }

        var shell = new XElement(Rsp + "Shell",
            new XAttribute("Name", "FenneNex"),
            // the shell id is the runspace-pool id
            new XAttribute("ShellId", RunspacePoolId.ToString("D").ToUpperInvariant()),
            new XElement(Rsp + "InputStreams", "stdin pr"),
            new XElement(Rsp + "OutputStreams", "stdout"),
            new XElement(Rsp + "IdleTimeOut", $"PT{IdleTimeoutSeconds}.000S"),
            new XElement(PowerShellNs + "creationXml", Convert.ToBase64String(fragments.ToArray())));
        var options = new XElement(Wsman + "OptionSet",
            new XElement(Wsman + "Option", new XAttribute("Name", "protocolversion"), "2.3"));
        var created = await _protocol
            .CallAsync("http://schemas.xmlsoap.org/ws/2004/09/transfer/Create",
                       body: shell, options: options, token: token).ConfigureAwait(false);
        // The shell id is read from the Shell body when the reply has one, otherwise from the
        // ShellId selector of the returned reference.
        var shellId = created.Descendants(Rsp + "ShellId").FirstOrDefault()?.Value
                      ?? created.Descendants(Wsman + "Selector")
                         .FirstOrDefault(x => (string?)x.Attribute("Name") == "ShellId")?.Value;
        if (string.IsNullOrEmpty(shellId))
        {
            throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server created no shell."));
        }

        ShellId = shellId;
        // The shell must be attached before any Command, Send, Receive or Signal, since those
        // calls take their selectors from the attached shell.
        _protocol.AttachShell(shellId);
        // Failure anywhere in opening the second connection is swallowed: it is disposed and
        // Urgent falls back to the main connection.
        if (Control is not null)
        {
            WinRmProtocol? candidate = null;
            try
            {
                candidate = Control();
                candidate.ResourceUri = PowerShellUri;
                await candidate.AuthenticateAsync(token).ConfigureAwait(false);
                candidate.AttachShell(shellId);
                // _control is set only after authentication and attachment succeed, so Urgent
                // never returns a half-opened connection.
                _control = candidate;
            }
            catch
            {
                _control = null;
                try
                {
                    candidate?.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Sends a pipeline's CREATE_PIPELINE and returns its id; its output is read
    /// with <see cref="ReceiveAsync"/>.
    /// </summary>
    /// <param name="format">Pipe the script through Out-String, so its output comes
    /// back as text. Off when the script outputs objects rather than text.</param>
    public async Task<Guid> StartAsync(string script, bool format = true,
                                                 CancellationToken token = default)
    {
        var pipelineId = Guid.NewGuid();
        var pipelineXml = CreatePipelineXml(script, format);
        var message = PsrpWire.Message(PsrpMessageType.CreatePipeline,
            RunspacePoolId, pipelineId, pipelineXml);
        var pipeline = pipelineId.ToString("D").ToUpperInvariant();
        // The first fragment goes with the Command as its arguments; the rest follow
        // as Sends on the pipeline's stdin.
        var fragments = PsrpWire.Fragments(++_objectId, message, _maxFragment).ToList();
        var create = new XElement(Rsp + "CommandLine",
            new XAttribute("CommandId", pipeline),
            new XElement(Rsp + "Command", ""),
            new XElement(Rsp + "Arguments", Convert.ToBase64String(fragments[0])));
        await _protocol.CallAsync(
            "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Command",
            selectors: _protocol.Selector(), body: create, token: token).ConfigureAwait(false);
        // Later fragments must arrive after the Command and in order, so they are sent one at a
        // time on the main connection and each Send is awaited.
        foreach (var fragment in fragments.Skip(1))
        {
            await _protocol.CallAsync(
                "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Send",
                selectors: _protocol.Selector(),
                body: new XElement(Rsp + "Send",
                    new XElement(Rsp + "Stream",
                        new XAttribute("Name", "stdin"),
                        new XAttribute("CommandId", pipeline),
                        Convert.ToBase64String(fragment))),
                token: token).ConfigureAwait(false);
        }
        return pipelineId;
    }

    /// <summary>
    /// Wraps a script in a CreatePipeline clixml, optionally followed by Out-String -Stream.
    /// </summary>
    private static string CreatePipelineXml(string script, bool format)
    {
        // The script is escaped once and used twice, as the command text and as its ToString.
        var escaped = PsrpClixml.EscapeText(script);
        return
            "<Obj RefId=\"0\"><TN RefId=\"0\"><T>System.Object</T></TN><MS>" +
            "<B N=\"NoInput\">true</B>" +
            "<Obj RefId=\"1\" N=\"ApartmentState\"><I32>2</I32><TN RefId=\"1\"><T>System.Threading.ApartmentState</T><T>System.Enum</T><T>System.ValueType</T><T>System.Object</T></TN><ToString>Unknown</ToString></Obj>" +
            "<Obj RefId=\"2\" N=\"RemoteStreamOptions\"><I32>0</I32><TN RefId=\"2\"><T>System.Management.Automation.RemoteStreamOptions</T><T>System.Enum</T><T>System.ValueType</T><T>System.Object</T></TN><ToString>None</ToString></Obj>" +
            "<B N=\"AddToHistory\">false</B>" +
            "<Obj RefId=\"3\" N=\"HostInfo\"><MS><B N=\"_isHostNull\">true</B><B N=\"_isHostUINull\">true</B><B N=\"_isHostRawUINull\">true</B><B N=\"_useRunspaceHost\">true</B></MS></Obj>" +
            "<Obj RefId=\"4\" N=\"PowerShell\"><MS><Obj RefId=\"5\" N=\"Cmds\"><TN RefId=\"3\"><T>System.Collections.ArrayList</T><T>System.Object</T></TN><LST>" +
            "<Obj RefId=\"6\"><MS><S N=\"Cmd\">" + escaped + "</S><Obj RefId=\"7\" N=\"Args\"><TNRef RefId=\"3\" /><LST /></Obj><B N=\"IsScript\">true</B><Nil N=\"UseLocalScope\" /><Obj RefId=\"8\" N=\"MergeMyResult\"><I32>0</I32><TN RefId=\"4\"><T>System.Management.Automation.Runspaces.PipelineResultTypes</T><T>System.Enum</T><T>System.ValueType</T><T>System.Object</T></TN><ToString>None</ToString></Obj><Ref RefId=\"8\" N=\"MergeToResult\" /><Ref RefId=\"8\" N=\"MergePreviousResults\" /></MS><ToString>" + escaped + "</ToString></Obj>" +
            (format
                ? "<Obj RefId=\"9\"><MS><S N=\"Cmd\">Out-String</S><Obj RefId=\"10\" N=\"Args\"><TNRef RefId=\"3\" /><LST><Obj RefId=\"11\"><MS><S N=\"N\">Stream</S><B N=\"V\">true</B></MS></Obj></LST></Obj><B N=\"IsScript\">false</B><Nil N=\"UseLocalScope\" /><Ref RefId=\"8\" N=\"MergeMyResult\" /><Ref RefId=\"8\" N=\"MergeToResult\" /><Ref RefId=\"8\" N=\"MergePreviousResults\" /></MS><ToString>Out-String</ToString></Obj>"
                : "") +
            "</LST></Obj><B N=\"IsNested\">false</B><Nil N=\"History\" /><B N=\"RedirectShellErrorOutputPipe\">true</B></MS></Obj>" +
            "<B N=\"IsNested\">false</B></MS></Obj>";
    }

    public async Task<Round> ReceiveAsync(Guid? pipelineId, CancellationToken token = default)
    {
        XElement stream = new XElement(Rsp + "DesiredStream", "stdout");
        if (pipelineId is Guid id)
        {
            // With a CommandId, only that pipeline's output is requested; without one, the pool's
            // own stream is read.
            stream.Add(new XAttribute("CommandId", id.ToString("D").ToUpperInvariant()));
        }

        XDocument reply;
        try
        {
            reply = await _protocol.CallAsync(
                "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Receive",
                selectors: _protocol.Selector(),
                body: new XElement(Rsp + "Receive", stream),
                token: token).ConfigureAwait(false);
        }
        catch (WinRmTimedOutException)
        {
            // The server held the Receive for its whole operation timeout
            // without any output.
            return new Round(Array.Empty<PsrpWire.Incoming>(), TimedOut: true);
        }

        var done = new List<PsrpWire.Incoming>();
        foreach (var streamElement in reply.Descendants(Rsp + "Stream"))
        {
            // Empty stream elements carry no bytes, only markers such as the end of a stream, so
            // they are skipped and never reach the defragmenter.
            if (streamElement.Value.Length == 0)
            {
                continue;
            }

            // The defragmenter keeps partial messages across calls, so a message split over
            // several Receives is returned only once its last fragment arrives; Feed may yield
            // none, one or many.
            done.AddRange(_incoming.Feed(WinRmProtocol.Base64(streamElement.Value)));
        }

        return new Round(done, TimedOut: false);
    }

    /// <summary>
    /// Sends this client's public key to the pool (PUBLIC_KEY message).
    /// </summary>
    public async Task SendPublicKeyAsync(string publicKeyBlob, CancellationToken token = default)
    {
        // The key blob is inserted without escaping, so it must contain no XML markup characters.
        var clixml = "<Obj RefId=\"0\"><MS><S N=\"PublicKey\">" + publicKeyBlob + "</S></MS></Obj>";
        var message = PsrpWire.Message(PsrpMessageType.PublicKey, RunspacePoolId, null, clixml);
        foreach (var fragment in PsrpWire.Fragments(++_objectId, message, _maxFragment))
        {
            await _protocol.CallAsync(
                "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Send",
                selectors: _protocol.Selector(),
                body: new XElement(Rsp + "Send",
                    new XElement(Rsp + "Stream",
                        new XAttribute("Name", "stdin"),
                        Convert.ToBase64String(fragment))),
                token: token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends the answer to a host call, on the urgent-route connection: to the pool
    /// when <paramref name="pipelineId"/> is null, otherwise to that pipeline.
    /// </summary>
    public async Task RespondAsync(Guid? pipelineId, string responseClixml,
                                             CancellationToken token = default)
    {
        // A pool's answer is a runspace-pool message; a pipeline's answer is
        // addressed to that pipeline.
        var message = PsrpWire.Message(
            pipelineId is null ? PsrpMessageType.RunspacePoolHostResponse
                               : PsrpMessageType.PipelineHostResponse,
            RunspacePoolId, pipelineId, responseClixml);
        // The connection is chosen once, so all fragments of one answer go on the same connection
        // even if _control changes while they are being sent.
        var connection = Urgent;
        foreach (var fragment in PsrpWire.Fragments(++_objectId, message, _maxFragment))
        {
            var stream = new XElement(Rsp + "Stream",
                new XAttribute("Name", "stdin"),
                Convert.ToBase64String(fragment));
            // Without CommandId the Send is addressed to the pool itself, which matches
            // RunspaceHostResponse.
            if (pipelineId is Guid id)
            {
                stream.Add(new XAttribute("CommandId", id.ToString("D").ToUpperInvariant()));
            }

            await connection.CallAsync(
                "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Send",
                selectors: connection.Selector(),
                body: new XElement(Rsp + "Send", stream),
                token: token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks the server to stop a pipeline (ps_ctrl_c signal) on the urgent-route connection.
    /// </summary>
    public async Task StopAsync(Guid pipelineId, CancellationToken token = default)
    {
        // Stop goes on the urgent connection, so it is not held behind a Receive pending on the
        // main one.
        var connection = Urgent;
        await connection.CallAsync(
            "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Signal",
            selectors: connection.Selector(),
            body: new XElement(Rsp + "Signal",
                new XAttribute("CommandId", pipelineId.ToString("D").ToUpperInvariant()),
                new XElement(Rsp + "Code",
                    "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/signal/ps_ctrl_c")),
            token: token).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the shell on the server, waiting at most five seconds and ignoring
    /// failures, then closes both connections.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Delete is tried only when the shell was created; it blocks up to five seconds and
            // any failure is ignored so the connections are still closed.
            if (ShellId is not null)
            {
                _protocol.CallAsync(
                "http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete",
                selectors: _protocol.Selector(), token: new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token)
                    .GetAwaiter().GetResult();
            }
        }
        catch
        {
        }

        // The control connection is disposed before the main one, and its failure never prevents
        // the main connection from closing.
        try { _control?.Dispose(); } catch { }
        _control = null;
        _protocol.Dispose();
    }

    /// <summary>The messages one Receive brought, or that it timed out without any.</summary>
    public readonly record struct Round(IReadOnlyList<PsrpWire.Incoming> Messages, bool TimedOut);
}
