using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication.ExtendedProtection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace TerminalManager.Services.WinRm;

/// <summary>The WinRM protocol: the wire, the SOAP envelopes and the NTLM
/// handshake.</summary>
public sealed partial class WinRmProtocol: IDisposable
{
  private static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
  private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
  internal static readonly XNamespace Wsman = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
  internal static readonly XNamespace Rsp = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell";

  private const string CmdShellUri = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/cmd";
  internal const string ShellAction = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/";
  internal const string TransferCreate = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Create";
  internal const string TransferDelete = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete";

  private const int NtlmSignatureLength = 16;
  private const string EncryptedBoundary = "Encrypted Boundary";

  /// <summary>The endpoint requests talk to — derived from the host and port.</summary>
  internal Uri Endpoint => _endpoint;

  private readonly Uri _endpoint;
  private readonly HttpClient _http;
  private readonly SocketsHttpHandler _handler;
  private readonly string _host;
  private readonly System.Net.NetworkCredential _credential;
  private NegotiateAuthentication _auth;
  private ChannelBinding _binding;
  private readonly bool _useTls;
  private readonly int _operationTimeoutSeconds;
  private readonly int _maxEnvelopeSize;
  private readonly long _maxResponseBytes;
  private string _pendingAuthHeader;
  private bool _disposed;

  // Per-stream decoders, carried across Receive bursts: a multi-byte
  // sequence may end at the last byte of one burst and continue in the next.
  private Decoder _stdoutDecoder;
  private Decoder _stderrDecoder;

  /// <summary>The deepest element nesting a parsed document may have.</summary>
  internal const int MaxXmlDepth = 256;

  /// <summary>How many characters of an unparseable server answer a message
  /// may show.</summary>
  private const int MaxShownBodyChars = 300;

  /// <summary>The authority of a host, without the brackets an IPv6 literal
  /// is transported in.</summary>
  private static string BareHost(string host)
  {
    // Brackets are stripped only around a real IPv6 literal. "[x]" with a non-IPv6 inner part is
    // kept as it is and then fails CheckHostName.
    if (host.Length > 1 && host[0] == '[' && host[^1] == ']'
        && Uri.CheckHostName(host[1..^1]) == UriHostNameType.IPv6)
      return host[1..^1];
    return host;
  }

  /// <summary>The request URI for a validated host; IPv6 literals are
  /// written in brackets.</summary>
  private static Uri BuildEndpoint(string bareHost, UriHostNameType kind, int port, bool useTls)
  {
    string authority = kind == UriHostNameType.IPv6 ? $"[{bareHost}]" : bareHost;
    return new UriBuilder(useTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, authority, port, "/wsman").Uri;
  }

  internal static Socket CreateTlsConnectSocket()
  {
    bool dualMode = Socket.OSSupportsIPv6;
    Socket socket = new(dualMode ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
      SocketType.Stream, ProtocolType.Tcp)
    { NoDelay = true };

    // DualMode lets one IPv6 socket reach IPv4 addresses as mapped addresses.
    if (dualMode)
      socket.DualMode = true;

    return socket;
  }

  /// <summary>The URI host of a configured host.  IDN names and other
  /// non-ASCII hosts are returned in their ASCII-compatible form.</summary>
  public static string CanonicalHost(string host)
  {
    if (string.IsNullOrWhiteSpace(host))
      return host;

    string bare = BareHost(host.Trim());
    UriHostNameType kind = Uri.CheckHostName(bare);
    if (kind == UriHostNameType.Unknown)
      return host;

    try
    {
      // Port 1 is a placeholder that only makes the builder accept the authority; IdnHost yields
      // the punycode form. Any failure returns the input unchanged.
      return BuildEndpoint(bare, kind, port: 1, useTls: false).IdnHost;
    }
    catch
    {
      return host;
    }
  }

  /// <summary>The encoding of the remote shell's code page.</summary>
  public Encoding StreamEncoding { get; }

  static WinRmProtocol()
  {
    // Make the legacy console code pages available to .NET.
    try
    { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
    catch (Exception) { }
  }

  /// <summary>The Encoding for a remote code page.  UTF-8 (and code page 0) gets
  /// the BOM-less instance; unknown code pages fall back to UTF-8.</summary>
  private static Encoding EncodingFor(int codepage)
  {
    // Code page 0 and 65001 both map to UTF-8 without a BOM, so no preamble bytes are produced.
    if (codepage == 0 || codepage == 65001)
      return new UTF8Encoding(false);
    try
    { return Encoding.GetEncoding(codepage); }
    catch (Exception) { return new UTF8Encoding(false); }
  }

  /// <summary>The shell the remote side created, or <c>null</c> once there
  /// is none.</summary>
  public string ShellId { get; private set; }

  /// <summary>Whether the NTLM context is authenticated.</summary>
  public bool IsAuthenticated => _auth.IsAuthenticated;

  /// <summary>Attaches this connection to a shell that already exists on the
  /// remote side.</summary>
  public void AttachShell(string shellId)
  {
    ShellId = shellId;
  }

  internal string ResourceUri { get; set; } = CmdShellUri;

  /// <summary>Releases the NTLM context, the HTTP client and its handler.</summary>
  public void Dispose()
  {
    if (_disposed)
      return;
    _disposed = true;

    try
    {
      _auth.Dispose();
    }
    catch
    { }

    try
    {
      _http.Dispose();
    }
    catch
    { }

    try
    {
      _handler.Dispose();
    }
    catch
    { }

    // The semaphore is disposed last. A call still waiting on it would then fail with
    // ObjectDisposedException.
    _wire.Dispose();
  }
  // ------------------------------------------------------------- http exchange

  // One request/response exchange at a time.
  private readonly SemaphoreSlim _wire = new(1, 1);

  /// <param name="certificateValidation">The trust decision for the server's
  /// TLS certificate.  Callers that omit it get the platform's default
  /// evaluation.</param>
  public WinRmProtocol(string host, int port, bool useTls, string username, string password,
    int operationTimeoutSeconds, int maxEnvelopeSize, RemoteCertificateValidationCallback certificateValidation = null,
    int codepage = 65001)
  {
    StreamEncoding = EncodingFor(codepage);
    _useTls = useTls;

    // IPv6 literals travel in brackets in a URI authority; both spellings are
    // accepted and brackets are added here.
    string bareHost = BareHost(host.Trim());
    UriHostNameType kind = Uri.CheckHostName(bareHost);
    if (kind == UriHostNameType.Unknown)
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The host name \"{0}\" is not valid.", ConnectionRoutingPins.SafeForDisplay(host)));
    if (port is < 1 or > 65535)
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("Invalid port number."));

    // UriHostNameType.Basic accepts any token, so `Uri.CheckHostName` alone
    // would admit a host that cannot form an absolute request URI.
    try
    {
      _endpoint = BuildEndpoint(bareHost, kind, port, useTls);
      // Reading IdnHost forces IDN conversion, so an invalid international name throws
      // UriFormatException here rather than on the first request.
      _ = _endpoint.IdnHost;
    }
    catch (UriFormatException)
    {
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The host name \"{0}\" is not valid.", ConnectionRoutingPins.SafeForDisplay(host)));
    }

    _host = host;
    _credential = WinRmNtlm.Credential(username, password);
    // The clamp keeps OperationTimeout between 5 and 3600 s. The HttpClient timeout below adds 30
    // s, so the server's own WS-Man timeout fault normally arrives before the client gives up.
    _operationTimeoutSeconds = Math.Clamp(operationTimeoutSeconds, 5, 3600);
    _maxEnvelopeSize = Math.Clamp(maxEnvelopeSize, 32768, 8388608);
    // The ceiling leaves room for a full envelope after base64 and multipart overhead. With the
    // 8388608 maximum it comes to 16842752 bytes.
    _maxResponseBytes = 2L * _maxEnvelopeSize + 65536;

    _handler = new SocketsHttpHandler
    {
      MaxConnectionsPerServer = 1,
      PooledConnectionLifetime = TimeSpan.FromHours(2),
      PooledConnectionIdleTimeout = TimeSpan.FromHours(2),
      KeepAlivePingDelay = TimeSpan.FromSeconds(30),
      KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
      UseProxy = false,                                             // never silently tunnel management traffic through a proxy
      AllowAutoRedirect = false,
    };

    if (useTls)
    {
      _handler.ConnectCallback = async (context, token) =>
      {
        // The connection's TLS is set up here so its channel binding can be
        // captured for the NTLM context.  A dual-mode socket keeps IPv4
        // targets reachable.
        Socket socket = CreateTlsConnectSocket();

        try
        {
          await socket.ConnectAsync(context.DnsEndPoint, token).ConfigureAwait(false);
          NetworkStream network = new(socket, ownsSocket: true);
          SslStream tls = new(network, leaveInnerStreamOpen: false);
          // TargetHost is the host as configured, not the canonical IDN form used in the URI.
          SslClientAuthenticationOptions options = new() { TargetHost = host };

          if (certificateValidation != null)
            options.RemoteCertificateValidationCallback = certificateValidation;

          await tls.AuthenticateAsClientAsync(options, token).ConfigureAwait(false);
          // The endpoint binding is captured on the connection callback's thread. NewAuth picks it
          // up only when the context is next rebuilt, which is why PrimeChannelBindingAsync
          // exists.
          _binding = tls.TransportContext?.GetChannelBinding(ChannelBindingKind.Endpoint);
          return tls;
        }
        catch
        {
          socket.Dispose();
          throw;
        }
      };
    }

    _http = new HttpClient(_handler)
    {
      Timeout = TimeSpan.FromSeconds(_operationTimeoutSeconds + 30),
    };

    _auth = NewAuth();
  }
  /// <summary>Over TLS, sends one empty request so the connection is
  /// established and its channel binding captured, then replaces the NTLM
  /// context with one that carries the binding.</summary>
  private async Task PrimeChannelBindingAsync(CancellationToken token)
  {
    if (!_useTls)
      return;

    // This request only opens the TLS connection so its binding can be captured. Its response is
    // ignored, and a transport failure leaves the old context unbound.
    try
    {
      using HttpResponseMessage response = await PostAsync(null, null, token).ConfigureAwait(false);
    }
    catch (HttpRequestException)
    {
      return;
    }

    if (_binding == null)
      return;

    // The new context is created before the old one is disposed, so _auth never points at a
    // disposed context.
    NegotiateAuthentication replacement = _auth;
    _auth = NewAuth();

    try
    {
      replacement.Dispose();
    }
    catch { }
  }

  private NegotiateAuthentication NewAuth() =>
    // Kerberos is deliberately off: the package is NTLM.
    new(new NegotiateAuthenticationClientOptions
    {
      Package = "NTLM",
      Credential = _credential,
      TargetName = "HTTP/" + _host,
      RequiredProtectionLevel = ProtectionLevel.EncryptAndSign,
      Binding = _binding,
    });

  /// <summary>Runs the NTLM exchange: NEGOTIATE → CHALLENGE → AUTHENTICATE,
  /// the tokens travelling base64 in the Authorization header.</summary>
  public async Task AuthenticateAsync(CancellationToken token = default)
  {
    await PrimeChannelBindingAsync(token).ConfigureAwait(false);

    // An empty input blob makes the client produce the NEGOTIATE token. That first token is kept,
    // because SignAsWindows needs it later.
    byte[] negotiate = _auth.GetOutgoingBlob([], out NegotiateAuthenticationStatusCode status)
      ?? throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The authentication could not be started ({0}).", status));

    using HttpResponseMessage first = await PostAsync("Negotiate " + Convert.ToBase64String(negotiate), null, token).ConfigureAwait(false);

    string challenge = first.Headers.WwwAuthenticate
      .FirstOrDefault(h => string.Equals(h.Scheme, "Negotiate", StringComparison.OrdinalIgnoreCase))?.Parameter;

    if (challenge == null)
      throw new WinRmException(first.StatusCode == HttpStatusCode.Unauthorized
        ? TerminalManager.Localization.LocalizationService.T("The server did not offer Negotiate authentication. Check that WinRM is enabled and that Negotiate is allowed.")
        : TerminalManager.Localization.LocalizationService.T("The server answered {0} to the authentication request — this may not be a WinRM endpoint.", (int)first.StatusCode));

    // The AUTHENTICATE token isn't sent here. It rides on the first real request, so the handshake
    // doesn't cost an extra round trip.
    _pendingAuthHeader = "Negotiate " + Convert.ToBase64String(AnswerChallenge(negotiate, challenge));
  }

  /// <summary>Answers the server's challenge and returns the AUTHENTICATE
  /// token, adjusted by <see cref="WinRmNtlm.SignAsWindows"/>.</summary>
  private byte[] AnswerChallenge(byte[] negotiate, string challengeText)
  {
    byte[] challenge = Base64(challengeText);
    byte[] authentication;
    NegotiateAuthenticationStatusCode status;

    try
    {
      authentication = _auth.GetOutgoingBlob(challenge, out status);
    }
    catch (Win32Exception)
    {
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The authentication was refused ({0}).", NegotiateAuthenticationStatusCode.GenericFailure));
    }
    catch (Exception)
    {
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server sent a malformed message."));
    }

    // GetOutgoingBlob can return a blob before the context is complete. The context has to report
    // IsAuthenticated here, otherwise sealing would fail later.
    if (authentication == null || !_auth.IsAuthenticated)
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The authentication was refused ({0}).", status));

    WinRmNtlm.SignAsWindows(negotiate, challenge, authentication, _credential);
    return authentication;
  }

  // -------------------------------------------------------------------- shell


  /// <summary>Creates a remote shell and returns its shell ID.
  /// <paramref name="codepage"/> sets the code page of its console.</summary>
  public async Task<string> CreateShellAsync(bool noProfile, int codepage, string workingDirectory, IReadOnlyDictionary<string, string> environment, CancellationToken token = default)
  {
    XElement creationXml = new(Rsp + "Shell",
      new XElement(Rsp + "InputStreams", "stdin"),
      new XElement(Rsp + "OutputStreams", "stdout stderr"));

    if (!string.IsNullOrWhiteSpace(workingDirectory))
      creationXml.Add(new XElement(Rsp + "WorkingDirectory", workingDirectory));

    if (environment is { Count: > 0 })
    {
      creationXml.Add(new XElement(Rsp + "Environment",
        environment.Select(kv => new XElement(Rsp + "Variable", new XAttribute("Name", kv.Key), kv.Value))));
    }

    // The shell options: whether to load the user profile, and the console
    // code page.
    XElement options = new(Wsman + "OptionSet",
      new XElement(Wsman + "Option", new XAttribute("Name", "WINRS_NOPROFILE"), noProfile ? "TRUE" : "FALSE"),
      new XElement(Wsman + "Option", new XAttribute("Name", "WINRS_CODEPAGE"), codepage.ToString()));

    XDocument response = await CallAsync(TransferCreate, null, creationXml, options, token).ConfigureAwait(false);

    // The identifier is carried either as <rsp:ShellId> or as a selector;
    // accept both.
    string shellId = response.Descendants(Rsp + "ShellId").FirstOrDefault()?.Value
      ?? response.Descendants(Wsman + "Selector").FirstOrDefault(x => (string)x.Attribute("Name") == "ShellId")?.Value;

    if (string.IsNullOrEmpty(shellId))
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server created no shell."));

    ShellId = shellId;
    return shellId;
  }

  /// <summary>
  /// Starts a command in the remote shell and returns the command ID the
  /// later calls refer to.  <paramref name="consoleModeStdin"/> and
  /// <paramref name="skipCmdShell"/> set the WINRS_CONSOLEMODE_STDIN and
  /// WINRS_SKIP_CMD_SHELL options.
  /// </summary>
  public async Task<string> RunCommandAsync(string command, IReadOnlyList<string> arguments, bool consoleModeStdin, bool skipCmdShell, CancellationToken token = default)
  {
    XElement body = new(Rsp + "CommandLine", new XElement(Rsp + "Command", command));

    if (arguments is { Count: > 0 })
      body.Add(arguments.Select(a => new XElement(Rsp + "Arguments", a)));

    XElement options = new(Wsman + "OptionSet",
      new XElement(Wsman + "Option", new XAttribute("Name", "WINRS_CONSOLEMODE_STDIN"), consoleModeStdin ? "TRUE" : "FALSE"),
      new XElement(Wsman + "Option", new XAttribute("Name", "WINRS_SKIP_CMD_SHELL"), skipCmdShell ? "TRUE" : "FALSE"));

    XDocument response = await CallAsync(ShellAction + "Command", Selector(), body, options, token).ConfigureAwait(false);
    string commandId = response.Descendants(Rsp + "CommandId").FirstOrDefault()?.Value;

    if (string.IsNullOrEmpty(commandId))
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server started no command."));

    return commandId;
  }

  /// <summary>The output one Receive call delivered.  <para/>
  /// <see cref="Chunks"/> carries the same text in arrival order, each piece
  /// tagged by its stream, so stdout and stderr are not welded into one
  /// string.</summary>
  public readonly record struct ReceiveResult(string Stdout, string Stderr, bool Done, int ExitCode, bool TimedOut)
  {
    public IReadOnlyList<(bool IsError, string Text)> Chunks { get; init; }
  }

  /// <summary>Polls for output.  <c>CommandState/Done</c> appears when the
  /// process has exited; streams may be empty while it is still running, and
  /// empty stream elements are skipped.</summary>
  public async Task<ReceiveResult> ReceiveAsync(string commandId, CancellationToken token = default)
  {
    XDocument document;

    try
    {
      document = await CallAsync(ShellAction + "Receive", Selector(), new XElement(Rsp + "Receive",
        new XElement(Rsp + "DesiredStream", new XAttribute("CommandId", commandId), "stdout stderr")), null, token).ConfigureAwait(false);
    }
    catch (WinRmTimedOutException)
    {
      // OperationTimeout elapsed with nothing to deliver; the command is
      // still running, and the caller simply polls again.
      return new ReceiveResult("", "", Done: false, ExitCode: -1, TimedOut: true);
    }

    // Each stream keeps its own decoder across bursts, so a multi-byte
    // sequence split between two bursts is decoded intact.
    StringBuilder stdout = new();
    StringBuilder stderr = new();
    List<(bool IsError, string Text)> chunks = new();
    bool done;
    int exitCode = -1;

    foreach (XElement stream in document.Descendants(Rsp + "Stream"))
    {
      // Empty elements carry no bytes. Often only the End marker of a stream is present.
      if (stream.Value.Length == 0)
        continue;

      string name = (string)stream.Attribute("Name");
      if (name != "stdout" && name != "stderr")
        continue;

      // A stream without a CommandId attribute is taken to belong to the requested command.
      string commandAttribute = stream.Attribute("CommandId")?.Value;
      if (commandAttribute != null && !string.Equals(commandAttribute, commandId, StringComparison.OrdinalIgnoreCase))
        continue;                   // another command's output delivered alongside ours

      bool error = name == "stderr";
      Decoder decoder = error ? (_stderrDecoder ?? (_stderrDecoder = StreamEncoding.GetDecoder()))
                              : (_stdoutDecoder ?? (_stdoutDecoder = StreamEncoding.GetDecoder()));
      byte[] bytes = Base64(stream.Value);
      char[] decoded = new char[StreamEncoding.GetMaxCharCount(bytes.Length)];
      // flush: false keeps a partial multi-byte sequence inside the decoder for the next burst.
      // The decoders are per instance, so only one command's output should be decoded at a time.
      string text = new(decoded, 0, decoder.GetChars(bytes, 0, bytes.Length, decoded, 0, flush: false));

      if (text.Length == 0)
        continue;

      (error ? stderr : stdout).Append(text);

      // Back-to-back frames of the same stream join into one chunk.
      if (chunks.Count > 0 && chunks[^1].IsError == error)
        chunks[^1] = (error, chunks[^1].Text + text);
      else
        chunks.Add((error, text));
    }

    XElement state = document.Descendants(Rsp + "CommandState").FirstOrDefault();
    // The state is a URI ending in "/Done". A missing CommandState counts as still running.
    done = ((string)state?.Attribute("State"))?.EndsWith("/Done", StringComparison.Ordinal) == true;

    // ExitCode is read only once the command is done; otherwise it stays -1.
    if (done && int.TryParse(state.Descendants(Rsp + "ExitCode").FirstOrDefault()?.Value, out int code))
      exitCode = code;

    return new ReceiveResult(stdout.ToString(), stderr.ToString(), done, exitCode, TimedOut: false) { Chunks = chunks };
  }

  /// <summary>Writes bytes to an open command's stdin.</summary>
  public async Task SendInputAsync(string commandId, byte[] data, bool end = false, CancellationToken token = default)
  {
    XElement stream = new(Rsp + "Stream", new XAttribute("Name", "stdin"), new XAttribute("CommandId", commandId),
      Convert.ToBase64String(data));

    if (end)
      stream.Add(new XAttribute("End", "true"));             // closes the command's stdin

    await CallAsync(ShellAction + "Send", Selector(), new XElement(Rsp + "Send", stream), null, token).ConfigureAwait(false);
  }

  /// <summary>Ctrl‑C (or terminate) an open command.</summary>
  public async Task SignalAsync(string commandId, bool terminate = false, CancellationToken token = default)
  {
    await CallAsync(ShellAction + "Signal", Selector(), new XElement(Rsp + "Signal",
        new XAttribute("CommandId", commandId), new XElement(Rsp + "Code", ShellAction + "signal/" + (terminate ? "terminate" : "ctrl_c"))), null, token).ConfigureAwait(false);
  }

  /// <summary>Removes the remote shell.  Best-effort: failures are
  /// ignored.</summary>
  public async Task DeleteShellAsync(CancellationToken token = default)
  {
    if (ShellId == null)
      return;

    try
    {
      await CallAsync(TransferDelete, Selector(), null, null, token).ConfigureAwait(false);
    }
    catch { }

    // The ID is cleared even when the delete failed, so a later 401 is treated as a credential
    // failure rather than renegotiated.
    ShellId = null;
  }
  // --------------------------------------------------------------- envelopes

  internal XElement Selector() => new(Wsman + "SelectorSet", new XElement(Wsman + "Selector", new XAttribute("Name", "ShellId"), ShellId ?? ""));

  /// <summary>Builds and sends one SOAP envelope, and returns the decoded
  /// answer document.</summary>
  internal async Task<XDocument> CallAsync(string action, XElement selectors = null, XElement body = null, XElement options = null, CancellationToken token = default)
  {
    // Header order: wsa:To, wsman:ResourceURI, wsa:ReplyTo, wsa:Action,
    // wsman:MaxEnvelopeSize, wsa:MessageID, wsman:Locale,
    // wsman:OperationTimeout, then the selector and option sets.
    XElement wsmanHeader = new(S + "Header",
      new XElement(Wsa + "To", _endpoint.ToString()),
      new XElement(Wsman + "ResourceURI", new XAttribute(S + "mustUnderstand", "true"), ResourceUri),
      new XElement(Wsa + "ReplyTo", new XElement(Wsa + "Address", new XAttribute(S + "mustUnderstand", "true"), "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous")),
      new XElement(Wsa + "Action", new XAttribute(S + "mustUnderstand", "true"), action),
      new XElement(Wsman + "MaxEnvelopeSize", new XAttribute(S + "mustUnderstand", "true"), _maxEnvelopeSize.ToString()),
      new XElement(Wsa + "MessageID", "uuid:" + Guid.NewGuid().ToString("D").ToUpperInvariant()),
      new XElement(Wsman + "Locale", new XAttribute(XNamespace.Xml + "lang", "en-US"), new XAttribute(S + "mustUnderstand", "false")),
      new XElement(Wsman + "OperationTimeout", $"PT{_operationTimeoutSeconds}.000S"));

    if (selectors != null)
      wsmanHeader.Add(selectors);

    if (options != null)
      wsmanHeader.Add(options);

    XDocument request = new(
      new XElement(S + "Envelope",
        new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "wsa", Wsa.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "wsman", Wsman.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "rsp", Rsp.NamespaceName),
        wsmanHeader,
        new XElement(S + "Body", body)));

    byte[] payload = Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting));
    return await SendEnvelopeAsync(payload, retried: false, token).ConfigureAwait(false);
  }

  /// <summary>The exchange shared by every call: the wire is held for the
  /// whole request → response span.  A 401 on an established shell is
  /// answered with a fresh NTLM handshake and one retry; any other non-OK
  /// answer is reported from its SOAP fault.</summary>
  private async Task<XDocument> SendEnvelopeAsync(byte[] payload, bool retried, CancellationToken token)
  {
    // The retry decision is recorded inside the lock but acted on after Release.
    // ReauthenticateAsync takes _wire itself, and SemaphoreSlim isn't reentrant.
    bool reauthenticate = false;

    await _wire.WaitAsync(token).ConfigureAwait(false);
    try
    {
      using HttpResponseMessage response = await PostAsync(null, payload, token).ConfigureAwait(false);
      byte[] content = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);

      if (response.StatusCode == HttpStatusCode.OK)
      {
        byte[] unsealed = Unseal(content) ?? throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server's answer could not be decrypted."));

        try
        {
          return ParseXml(Sanitize(Encoding.UTF8.GetString(unsealed)));
        }
        catch (XmlException)
        {
          throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server sent a malformed message."));
        }
      }
      else if (response.StatusCode == HttpStatusCode.Unauthorized)
      {
        // Without a shell, or after the one retry, the credential was
        // refused; otherwise the context is renegotiated and the request
        // sent again.
        if (ShellId == null || retried)
          throw new WinRmAuthenticationException(TerminalManager.Localization.LocalizationService.T("Wrong username or password."));

        reauthenticate = true;
      }
      else
      {
        // The answer itself is the SOAP fault.
        byte[] unsealed = Unseal(content);

        if (unsealed == null)
        {
          // Something other than the WinRM service answered — its body may
          // be an HTML page or binary, so markup is not shown.
          string body = CleanForDisplay(Encoding.UTF8.GetString(content));

          // A body starting with '<' is taken to be markup and is replaced by the status code. Any
          // other text is shown, cut to 300 characters.
          throw new WinRmException(body.Length == 0 || body.StartsWith('<')
            ? TerminalManager.Localization.LocalizationService.T("The server answered {0}.", (int)response.StatusCode)
            : (body.Length > MaxShownBodyChars ? body[..MaxShownBodyChars] : body));
        }

        (string reason, bool timedOut) = ParseFault(Sanitize(Encoding.UTF8.GetString(unsealed)));

        if (timedOut)
          throw new WinRmTimedOutException(reason);

        throw new WinRmException(string.IsNullOrWhiteSpace(reason) ? TerminalManager.Localization.LocalizationService.T("The server answered {0}.", (int)response.StatusCode) : reason);
      }
    }
    finally
    {
      _wire.Release();
    }

    if (reauthenticate)
    {
      await ReauthenticateAsync(token).ConfigureAwait(false);
      return await SendEnvelopeAsync(payload, retried: true, token).ConfigureAwait(false);
    }

    // This point is reached only on paths that neither returned nor threw inside the try.
    throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server's answer could not be decrypted."));
  }

  /// <summary>Replaces the NTLM context with a fresh one and runs the
  /// handshake again.  Disposal of the old context is guarded.</summary>
  private async Task ReauthenticateAsync(CancellationToken token)
  {
    await _wire.WaitAsync(token).ConfigureAwait(false);
    try
    {
      // PrimeChannelBindingAsync calls PostAsync directly, not SendEnvelopeAsync, so it doesn't
      // need _wire and doesn't deadlock with the lock held here.
      await PrimeChannelBindingAsync(token).ConfigureAwait(false);

      NegotiateAuthentication replacement = NewAuth();
      NegotiateAuthentication disposable = _auth;
      _auth = replacement;

      try { disposable.Dispose(); } catch { }

      byte[] negotiate = _auth.GetOutgoingBlob([], out NegotiateAuthenticationStatusCode status)
        ?? throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The authentication could not be started ({0}).", status));

      using HttpResponseMessage first = await PostAsync("Negotiate " + Convert.ToBase64String(negotiate), null, token).ConfigureAwait(false);

      string challenge = first.Headers.WwwAuthenticate
        .FirstOrDefault(h => string.Equals(h.Scheme, "Negotiate", StringComparison.OrdinalIgnoreCase))?.Parameter
        ?? throw new WinRmAuthenticationException(TerminalManager.Localization.LocalizationService.T("Wrong username or password."));

      _pendingAuthHeader = "Negotiate " + Convert.ToBase64String(AnswerChallenge(negotiate, challenge));
    }
    finally
    {
      _wire.Release();
    }
  }
  /// <summary>Removes the control characters XML 1.0 does not allow in
  /// character data, so a server document parses instead of being discarded
  /// as malformed.</summary>
  internal static string Sanitize(string xml)
  {
    // A first scan stops at the first disallowed character; clean payloads
    // are returned as they are.
    bool dirty = false;
    // Only C0 controls other than tab, LF and CR are invalid. Surrogates and U+FFFE/U+FFFF are
    // handled in ParseXml, because CheckCharacters is off.
    foreach (char c in xml)
      if (c < 0x20 && c != 0x9 && c != 0xA && c != 0xD)
      {
        dirty = true;
        break;
      }

    if (!dirty)
      return xml;

    StringBuilder cleaned = new(xml.Length);
    foreach (char c in xml)
      if (c >= 0x20 || c == 0x9 || c == 0xA || c == 0xD)
        cleaned.Append(c);

    return cleaned.ToString();
  }

  /// <summary>Parses a document with no DTD processing, no external entity
  /// resolution and bounded nesting.</summary>
  internal static XDocument ParseXml(string xml)
  {
    XmlReaderSettings settings = new()
    {
      DtdProcessing = DtdProcessing.Prohibit,
      XmlResolver = null,
      IgnoreWhitespace = true,
      CheckCharacters = false,
    };

    // The noncharacters U+FFFE and U+FFFF become replacement characters.
    xml = xml.Replace('\uFFFE', '\uFFFD').Replace('\uFFFF', '\uFFFD');

    // The depth limit runs as a validation pass over its own reader before
    // the document is materialised.
    using (XmlReader guard = XmlReader.Create(new StringReader(xml), settings))
      while (guard.Read())
      {
        if (guard.Depth > MaxXmlDepth)
          throw new XmlException("The document is nested too deeply.");
      }

    using XmlReader reader = XmlReader.Create(new StringReader(xml), settings);

    return XDocument.Load(reader);
  }

  /// <summary>Reads a SOAP fault into a reason and whether it is the
  /// protocol's operation timeout.  The distinct Text and Message values go
  /// through the display filter and are joined; an unparseable document is
  /// shown filtered and shortened.</summary>
  internal static (string Reason, bool TimedOut) ParseFault(string xml)
  {
    try
    {
      XDocument fault = ParseXml(xml);

      // The match goes by local name and suffix, so the timeout is recognised whatever prefix the
      // server binds to the WS-Man fault namespace.
      bool timedOut = fault.Descendants()
        .Any(x => x.Name.LocalName == "Value" && x.Value.Trim().EndsWith(":TimedOut", StringComparison.Ordinal));

      string[] messages = fault.Descendants()
        .Where(x => x.Name.LocalName is "Text" or "Message")
        .Select(x => CleanForDisplay(x.Value.Trim()))
        .Where(v => v.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

      // A null reason makes the caller fall back to the HTTP status message.
      return (messages.Length > 0 ? string.Join(" | ", messages) : null, timedOut);
    }
    catch (XmlException)
    {
      string body = CleanForDisplay(xml);
      return (body.Length > MaxShownBodyChars ? body[..MaxShownBodyChars] : body, false);
    }
  }

  private static string CleanForDisplay(string text)
  {
    // A server-chosen string may carry control characters or bidirectional
    // overrides; expose none raw.  Controls and the bidi embedding, override
    // and isolate characters are dropped; tabs and line breaks become a
    // single space.
    StringBuilder clean = new(text.Length);

    foreach (char c in text)
    {
      // char.IsControl covers the C0 and C1 ranges. Bidi format characters aren't controls, so
      // they are listed explicitly.
      if (c is not ((>= '\u202A' and <= '\u202E')      // bidi embedding/override controls
                    or (>= '\u2066' and <= '\u2069'))  // bidi isolate controls
          && !char.IsControl(c))
        clean.Append(c);
      else if (c is '\t' or '\n' or '\r' && clean.Length > 0 && clean[^1] != ' ')
        clean.Append(' ');        // line breaks become spaces: one message line
    }

    return clean.ToString().TrimEnd();
  }

  internal static byte[] Base64(string value)
  {
    try
    {
      return Convert.FromBase64String(value);
    }
    catch (FormatException)
    {
      throw new WinRmException(TerminalManager.Localization.LocalizationService.T("The server sent a malformed message."));
    }
  }

  private async Task<HttpResponseMessage> PostAsync(string authorization, byte[] payload, CancellationToken token)
  {
    HttpRequestMessage request = new(HttpMethod.Post, _endpoint);

    // A pending AUTHENTICATE token goes out with the next request only.
    string pendingAuthorization = authorization ?? Interlocked.Exchange(ref _pendingAuthHeader, null);
    if (pendingAuthorization != null)
      request.Headers.TryAddWithoutValidation("Authorization", pendingAuthorization);

    if (payload == null)
    {
      // The empty body goes out unsealed: it carries the NEGOTIATE token, or it only opens the
      // connection before any context exists.
      request.Content = new StringContent("", Encoding.UTF8, "application/soap+xml");
    }
    else
    {
      // Every SOAP payload is sealed with the current NTLM context, so a request can't be built
      // before AuthenticateAsync has completed.
      request.Content = new ByteArrayContent(Seal(payload));
      request.Content.Headers.TryAddWithoutValidation("Content-Type",
        "multipart/encrypted;protocol=\"application/HTTP-SPNEGO-session-encrypted\";boundary=\"" + EncryptedBoundary + "\"");
    }

    // With ResponseHeadersRead, HttpClient doesn't buffer the body itself. BufferedAsync then
    // reads it under the _maxResponseBytes ceiling.
    HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
    return await BufferedAsync(response, token).ConfigureAwait(false);
  }

  /// <summary>Buffers the body under a hard ceiling, so a faulty server
  /// cannot make this process allocate without bound.  On any failure the
  /// response is disposed.</summary>
  private async Task<HttpResponseMessage> BufferedAsync(HttpResponseMessage response, CancellationToken token)
  {
    try
    {
      // A declared length that is too large is rejected before any read. A missing or false
      // Content-Length is caught by the running check in the read loop.
      if (response.Content.Headers.ContentLength is long length && length > _maxResponseBytes)
        throw TooLarge();

      // The body read is bounded by the same budget as the request.
      using CancellationTokenSource bodyTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
      // CancelAfter uses the HttpClient timeout (operation timeout + 30 s). Reading the body is
      // otherwise outside that timeout once the headers have arrived.
      bodyTimeout.CancelAfter(_http.Timeout);

      using Stream body = await response.Content.ReadAsStreamAsync(bodyTimeout.Token).ConfigureAwait(false);
      MemoryStream buffer = new();
      byte[] chunk = ArrayPool<byte>.Shared.Rent(65536);

      try
      {
        int read;
        while ((read = await body.ReadAsync(chunk, bodyTimeout.Token).ConfigureAwait(false)) > 0)
        {
          // The check runs before the write, so the buffer never holds more than the ceiling. For
          // example, with maxEnvelopeSize 32768 the limit is 2*32768+65536 = 131072 bytes.
          if (buffer.Length + read > _maxResponseBytes)
            throw TooLarge();

          buffer.Write(chunk, 0, read);
        }
      }
      finally
      {
        ArrayPool<byte>.Shared.Return(chunk);
      }

      // Re-materialise the buffer as a plain content so the response stays
      // usable after this call returns; headers are carried over verbatim.
      ByteArrayContent buffered = new(buffer.ToArray());
      foreach (var header in response.Content.Headers)
        buffered.Headers.TryAddWithoutValidation(header.Key, header.Value);

      response.Content = buffered;
      return response;
    }
    catch
    {
      response.Dispose();
      throw;
    }
  }

  private static WinRmException TooLarge() =>
    new(TerminalManager.Localization.LocalizationService.T("The server's answer is larger than this session allows."));

  // The response body is a multipart wrapper:
  //   --Encrypted Boundary
  //   Content-Type: application/HTTP-SPNEGO-session-encrypted
  //   OriginalContent: type=application/soap+xml;charset=UTF-8;Length=N
  //   --Encrypted Boundary
  //   Content-Type: application/octet-stream
  //   <4-byte LE signature length><signature><ciphertext>
  //   --Encrypted Boundary--
  internal byte[] Unseal(byte[] multipart)
  {
    byte[] header = "application/octet-stream\r\n"u8.ToArray();
    // A missing header means the body isn't the encrypted multipart form, for example an HTML
    // error page. The null return lets SendEnvelopeAsync tell a foreign answer apart from a WinRM
    // fault.
    int streamStart = IndexOf(multipart, header);

    if (streamStart < 0)
      return null;

    streamStart += header.Length;

    // The closing boundary is searched for only after the octet-stream header, so a boundary
    // string in the first part can't cut the ciphertext short.
    int boundary = IndexOf(multipart, Encoding.ASCII.GetBytes("--" + EncryptedBoundary + "--"), streamStart);

    if (boundary < 0)
      return null;

    Span<byte> stream = multipart.AsSpan(streamStart, boundary - streamStart);

    // The 4-byte signature-length prefix must be present and give the NTLM
    // signature length.
    if (stream.Length < 4)
      return null;

    // The prefix has to equal the NTLM signature length (16); anything else means the part isn't
    // an NTLM-sealed message, so null is returned and the caller reports the answer as
    // undecryptable or falls back to showing the raw body.
    if (BinaryPrimitives.ReadInt32LittleEndian(stream) != NtlmSignatureLength)
    {
      return null;
    }

    ArrayBufferWriter<byte> unwrapped = new();

    // Unwrap checks the signature and decrypts with the current context's sequence state, so
    // answers have to be unsealed in the order they arrive. That order holds because _wire
    // serialises every exchange.
    if (_auth.Unwrap(stream[4..].ToArray(), unwrapped, out _) != NegotiateAuthenticationStatusCode.Completed)
    {
      return null;
    }

    return unwrapped.WrittenSpan.ToArray();
  }
  internal static int IndexOf(byte[] haystack, byte[] needle, int from = 0)
  {
    for (int start = from; start <= haystack.Length - needle.Length; start++)
    {
      bool match = true;
      for (int i = 0; i < needle.Length; i++)
      {
        if (haystack[start + i] != needle[i])
        {
          match = false;
          break;
        }
      }
      if (match)
        return start;
    }

    return -1;
  }
}
