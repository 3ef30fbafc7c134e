using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using TerminalManager.Localization;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Views;

namespace TerminalManager.Services;

/// <summary>
/// Identifies an RDP server before any credentials are sent to it.
///
/// <para><b>Policy.</b> An offered certificate is pinned like an SSH host key, one pin per host. Whether an
/// unknown, changed or missing certificate is accepted, asked about or refused follows the RDP certificate
/// policy (<c>tofu</c>, <c>strict</c> or <c>off</c>); when NLA is not expected, <c>off</c> is treated as
/// <c>tofu</c>.</para>
/// <para><b>Through BURSUlink (<see cref="RdpCertVerifier.BehindGateway"/>).</b> No probe is made there; the
/// verdict reports any pin already kept for the host, and only a pinned host gets its secrets.</para>
/// </summary>
public static class RdpCertVerifier
{
    public readonly record struct RdpCertResult(
        bool Allowed,
        string? ExpectedFingerprintHex,
        bool SecretsAllowed = false,
        bool UnverifiedApproved = false,
        bool Unreachable = false,
        string? ProbeError = null,
        int? RefusedCode = null)
    {
        /// <summary>
        /// Lets callers test the result directly as a bool; only Allowed counts, not
        /// SecretsAllowed.
        /// </summary>
        public static implicit operator bool(RdpCertResult r) => r.Allowed;
    }

    internal static Func<HostKeyPromptInfo, HostKeyDecision>? PromptSeam;


    /// <summary>
    /// Decides what an RDP server's certificate is worth, and whether a session against it may go on.
    ///
    /// <list type="bullet">
    /// <item><term>Allowed, secrets allowed.</term><description>The certificate matches the pin, or the
    /// person trusted it and it was pinned.</description></item>
    /// <item><term>Approved unverified.</term><description>No certificate could be checked and the person
    /// agreed to connect anyway, or the policy is <c>off</c>.</description></item>
    /// <item><term>Unreachable.</term><description>The host gave no answer, or the caller explained why no
    /// certificate is offered; the session may go on and <c>ProbeError</c> says why.</description></item>
    /// <item><term>Refused.</term><description>The server refused the security negotiation and
    /// <paramref name="refusalIsFinal"/> was set; <c>RefusedCode</c> holds its failure code.</description></item>
    /// <item><term>Not allowed.</term><description>The policy or the person declined.</description></item>
    /// </list>
    /// </summary>
    public static async Task<RdpCertResult> VerifyAsync(string host, int port, Window owner,
        bool nlaExpected                = true,
        string? dialHost                = null,
        int? dialPort                   = null,
        Func<string?>? whyNoCertificate = null,
        bool refusalIsFinal             = true,
        Func<bool>? dialOver            = null)  
    {
        // Port 0 or negative means the RDP default 3389. The same default is applied in every
        // entry point, so pins land on one key.
        if (port <= 0) port = 3389;
        var policy = PolicyFor(nlaExpected);

        // The base64 fingerprint is what gets pinned; the hex form is handed back to the caller,
        // so one probe answers both.
        string? presentedFingerprint = null;
        string? presentedHex         = null;
        string? probeError           = null;
        try
        {
            (presentedFingerprint, presentedHex) =
                await GetCertFingerprintAsync(dialHost ?? host, dialPort ?? port, host);
        }
        catch (ProbeUnreachableException ex)
        {
            const string tag = "rdp";
            AppLog.Write(tag, $"cert probe {host}:{port}: unreachable ({ex.InnerException?.Message})");
            // Allowed stays true: an unreachable host fails on its own later. The caller's
            // explanation, when one is given, takes precedence over the socket reason.
            return new RdpCertResult(true, null, Unreachable: true,
                                     ProbeError: whyNoCertificate?.Invoke() ?? DescribeConnectFailure(ex.InnerException));
        }
        catch (RdpNegotiationRefusedException ex)
        {
            AppLog.Write("rdp", $"cert probe {host}:{port}: {ex.Message}");

            // A refusal ends the check only when it is final; otherwise it is handled like a missing
            // certificate, with the refusal's reason shown to the person.
            if (refusalIsFinal) return new RdpCertResult(false, null, RefusedCode: ex.Code);

            // A non-final refusal continues as a missing certificate, and its reason appears in
            // the prompt text.
            presentedFingerprint = null;
            probeError           = DescribeRefusalReason(ex.Code);
        }
        catch (Exception ex)
        {
            AppLog.Write("rdp", $"cert probe {host}:{port} failed: {ex.Message}");
            presentedFingerprint = null;
            probeError           = ex.Message;
        }

        // When the caller can explain the missing certificate (a computer reached through BURSUlink),
        // the session goes on unverified with that explanation.
        if (presentedFingerprint is null && whyNoCertificate?.Invoke() is { } viaGateway)
        {
            AppLog.Write("rdp", $"cert probe {host}:{port} through BURSUlink: {BraromexLinkText.Clean(viaGateway)}");
            return new RdpCertResult(true, null, Unreachable: true, ProbeError: viaGateway);
        }
        if (presentedFingerprint is null)
        {
            // Strict never accepts an unverifiable server. AutoReconnectGate below also refuses
            // rather than open a prompt during a reconnect.
            if (policy == "strict") return new RdpCertResult(false, null);
            if (policy == "off")    return new RdpCertResult(true,  null, UnverifiedApproved: true);

            // No prompt during an automatic reconnect: the session is refused instead.
            if (AutoReconnectGate.RefusePrompt()) return new RdpCertResult(false, null);

            // The dialog must run on the owner's UI thread. A null answer (nobody to ask) or an
            // answer given after the dial ended both become a refusal.
            return owner.Dispatcher.Invoke<bool?>(() =>
            {
                if (DialQuestion.NobodyToAsk(owner, dialOver)) return null;
                var ask = AppDialog.Show(LocalizationService.T("The identity of {0} could not be verified — its certificate is unavailable ({1}).\n\nIf someone is intercepting this connection, that is exactly what it looks like. Connect anyway?",
                                             LinkEndpointResolver.HostOfIdentity(host) ?? host,
                                             probeError ?? LocalizationService.T("no certificate offered")),
                                         LocalizationService.T("Unverified RDP server"),
                                         MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // Consent here only approves an unverified connection once; nothing is pinned and
                // SecretsAllowed stays false.
                return ask == MessageBoxResult.Yes;
            }) is { } consent && !DialQuestion.AnsweredTooLate(owner, dialOver)
                ? new RdpCertResult(consent, null, UnverifiedApproved: true)
                : new RdpCertResult(false, null);
        }
        var presented = presentedFingerprint;

        // The presented fingerprint is passed along with the key. The pin is still compared
        // ordinally below, so only an exact match lets secrets through.
        var known = KnownHostsService.GetFingerprint(RdpStoreKey(host), port, presented);
        // Ordinal comparison matters because base64 is case-sensitive; a case-insensitive match
        // could equate different hashes.
        if (known is not null && string.Equals(known, presented, StringComparison.Ordinal))
            return new RdpCertResult(true, presentedHex, SecretsAllowed: true);

        // Policy off lets an unpinned or changed certificate through without asking, unverified.
        if (policy == "off") return new RdpCertResult(true, null, UnverifiedApproved: true);

        // Strict accepts only the pinned certificate; an unknown or changed one is refused without asking.
        if (policy == "strict") return new RdpCertResult(false, null);

        // Only the "tofu" policy reaches the prompt. Known is passed so the dialog can tell a
        // changed certificate from a new one.
        return Ask(host, port, presented, presentedHex, known, owner, dialOver);
    }

    /// <summary>The verdict for a <b>server behind a gateway</b>, which is not probed.
    ///
    /// <para>Under policy <c>off</c> the session goes on unverified. Otherwise it is allowed, and carries
    /// the pinned certificate (and its secrets) only when a pin is kept for the host.</para></summary>
    public static RdpCertResult BehindGateway(string host, int port, bool nlaExpected)
    {
        // Uses the same NLA-adjusted policy as VerifyAsync, so without NLA "off" does not skip the
        // pin lookup.
        if (PolicyFor(nlaExpected) == "off") return new RdpCertResult(true, null, UnverifiedApproved: true);

        var pinned = KnownHostsService.GetFingerprint(RdpStoreKey(host), port <= 0 ? 3389 : port);
        // Always allowed, since no probe happens; secrets are tied to whether a pin exists. The
        // stored base64 is converted to hex for the caller.
        return new RdpCertResult(true, pinned is null ? null : Base64ToHex(pinned), SecretsAllowed: pinned is not null);
    }

    /// <summary>Asks about a certificate the connection itself refused, given as hex.
    /// Returns <see langword="null"/> under policy <c>off</c> or <c>strict</c>, where nothing is asked.</summary>
    public static RdpCertResult? AskAboutRefused(string host, int port, string refusedHex, Window owner,
        bool nlaExpected, Func<bool>? dialOver = null)
    {
        var policy = PolicyFor(nlaExpected);
        // Under both policies the caller decides without a prompt: "off" accepts and "strict"
        // refuses.
        if (policy is "off" or "strict") return null;

        if (port <= 0) port = 3389;
        // The refused certificate arrives as hex, but pins are unpadded base64, so it is converted
        // to that form before lookup and trust. For example, 32 bytes of SHA-256 give 44 base64
        // characters, and 43 once the trailing '=' is trimmed.
        var fingerprint = Convert.ToBase64String(Convert.FromHexString(refusedHex)).TrimEnd('=');
        return Ask(host, port, fingerprint, refusedHex,
                   KnownHostsService.GetFingerprint(RdpStoreKey(host), port, fingerprint), owner, dialOver);
    }

    /// <summary>Thrown where the server's certificate was not accepted.</summary>
    public sealed class CertificateRejectedException : Exception
    {
        public CertificateRejectedException() : base("The server's certificate was not accepted.") { }
    }

    /// <summary>The probe could not connect to the host at all.</summary>
    private sealed class ProbeUnreachableException : System.IO.IOException
    {
        public ProbeUnreachableException(Exception inner) : base("The probe could not reach the host.", inner) { }
    }

    private static string PolicyFor(bool nlaExpected)
    {
        // The policy is trimmed and lower-cased, so stored values that differ only in case or
        // spacing still match the checks.
        var p = SettingsService.Load().EffectiveRdpCertPolicy.Trim().ToLowerInvariant();
        // Without NLA the credentials go to the server inside the session, so "off" is raised to
        // "tofu" and the certificate is still asked about.
        return !nlaExpected && p == "off" ? "tofu" : p;
    }

    private static RdpCertResult Ask(string host, int port, string fingerprint, string? hex,
        string? known, Window owner, Func<bool>? dialOver)
    {
        var info = new HostKeyPromptInfo(host, port, fingerprint, LocalizationService.T("RDP certificate"), 0, known);

        // Trusting makes the presented certificate the pin from then on; accepting connects once.
        var decision = PromptSeam?.Invoke(info) ?? owner.Dispatcher.Invoke(() =>
        {
            if (DialQuestion.NobodyToAsk(owner, dialOver)) return HostKeyDecision.Reject;

            var dlg = new HostKeyPromptDialog(info, tlsCertificate: true) { Owner = owner };
            dlg.ShowDialog();
            return dlg.Decision;
        });

        // An answer given after the dial was over counts as a rejection.
        if (DialQuestion.AnsweredTooLate(owner, dialOver)) decision = HostKeyDecision.Reject;

        // Trust is stored only after the late-answer check, so an answer that came too late never
        // writes a pin.
        if (decision == HostKeyDecision.TrustAndRemember)
            KnownHostsService.Trust(RdpStoreKey(host), port, fingerprint);

        // A certificate accepted only once is allowed through, but secrets go only with a trusted pin.
        return new RdpCertResult(decision != HostKeyDecision.Reject, hex,
                                 SecretsAllowed: decision == HostKeyDecision.TrustAndRemember);
    }

    /// <summary>Explains a refused security negotiation to the person.</summary>
    public static string DescribeRefusal(string host, int port, int code)
        => LocalizationService.T("{0}:{1} refused the connection.", host, port <= 0 ? 3389 : port) + "\n\n"
         + DescribeRefusalReason(code)
         + (code == 2   // SSL_NOT_ALLOWED_BY_SERVER
            ? " " + LocalizationService.T("FenneNex connects only over TLS: on that computer set the Remote Desktop security layer to Negotiate or SSL.")
            : "");

    private static string DescribeRefusalReason(int code) => code switch
    {
        2 => LocalizationService.T("It allows only the old RDP security layer, without TLS."),   // SSL_NOT_ALLOWED_BY_SERVER
        3 => LocalizationService.T("It has no certificate for TLS — check the Remote Desktop certificate on that computer."),   // SSL_CERT_NOT_ON_SERVER
        _ => LocalizationService.T("It refused the security negotiation (code {0}).", code),
    };

    private static string DescribeConnectFailure(Exception? inner) => inner switch
    {
        OperationCanceledException        => LocalizationService.N("The host did not answer within {0} second.|The host did not answer within {0} seconds.", ConnectTimeoutSeconds),
        System.Net.Sockets.SocketException { SocketErrorCode:
            System.Net.Sockets.SocketError.ConnectionRefused }
                                          => LocalizationService.T("The connection was refused — nothing is listening on that port."),
        System.Net.Sockets.SocketException { SocketErrorCode:
            System.Net.Sockets.SocketError.HostNotFound }
                                          => LocalizationService.T("The host name could not be resolved."),
        System.Net.Sockets.SocketException { SocketErrorCode:
            System.Net.Sockets.SocketError.NetworkUnreachable or
            System.Net.Sockets.SocketError.HostUnreachable }
                                          => LocalizationService.T("There is no route to that host."),
        System.Net.Sockets.SocketException { SocketErrorCode:
            System.Net.Sockets.SocketError.TimedOut }
                                          => LocalizationService.N("The host did not answer within {0} second.|The host did not answer within {0} seconds.", ConnectTimeoutSeconds),
        null                              => LocalizationService.T("The host did not answer."),
        _                                 => inner.Message,
    };

    /// <summary>The probe's connect timeout, read from the settings each time it is needed.</summary>
    private static int ConnectTimeoutSeconds
        => SettingsService.Load().RdpProbeTimeoutSeconds;

    /// <summary>The pin store's key for an RDP server: <c>rdp://HOST</c>. The port is passed to the
    /// store separately.</summary>
    public static string RdpStoreKey(string host)     => $"rdp://{host}";

    /// <summary>The pin store key for an RDP gateway (RD Gateway): <c>rdpgw://HOST</c>, a separate family
    /// from the servers' pins.</summary>
    public static string GatewayStoreKey(string host) => $"rdpgw://{host}";

    /// <summary>The verdict on the gateway leg of a gateway connection.</summary>
    public readonly record struct GatewayVerdict(bool Allowed, string? FingerprintHex);

    /// <summary>Verifies the gateway leg of a gateway connection. The pin is taken on first contact and
    /// checked afterwards: a changed certificate is asked about like any other.</summary>
    public static async Task<GatewayVerdict> VerifyGatewayAsync(string gatewayHost, Window owner, Func<bool>? dialOver = null)
    {
        // The probe goes to the gateway's own port: 443 unless the address names another.
        var (probeHost, gatewayPort) = RdpGatewayAddress.Parse(gatewayHost) ?? (gatewayHost, 443);

        // The gateway reads the raw policy with no NLA adjustment, so "off" here always skips
        // verification.
        var policy = SettingsService.Load().EffectiveRdpCertPolicy.Trim().ToLowerInvariant();
        if (policy == "off")
        {
            AppLog.Write("rdp", $"gateway {gatewayHost}: certificate policy off — the gateway leg is unverified");
            return new GatewayVerdict(true, null);
        }

        // A failed probe leaves no certificate to pin; that case is refused below.
        string? fingerprint = null;
        string? probeError  = null;
        try { fingerprint = await GetTlsFingerprintAsync(probeHost, gatewayPort); }
        catch (ProbeUnreachableException ex)
        {
            const string probeTag = "rdp";
            AppLog.Write(probeTag, $"gateway cert probe {probeHost}:{gatewayPort}: unreachable ({ex.InnerException?.Message})");
            probeError = ex.InnerException?.Message ?? ex.Message;
        }
        catch (Exception ex) { AppLog.Write("rdp", $"gateway cert probe {probeHost}:{gatewayPort} failed: {ex.Message}"); probeError = ex.Message; }

        // Unlike a server, a gateway without a certificate is always refused, because it would
        // receive the same credentials.
        if (fingerprint is null)
        {
            const string tag = "rdp";
            AppLog.Write(tag, $"gateway {gatewayHost}: certificate unavailable ("
                            + $"{probeError ?? "none offered"}) — refusing to open a session whose gateway leg cannot be pinned");

            // No notice during an automatic reconnect; the session is refused either way.
            if (AutoReconnectGate.RefusePrompt()) return new GatewayVerdict(false, null);
            owner.Dispatcher.Invoke(() =>
            {
                if (DialQuestion.NobodyToAsk(owner, dialOver)) return;

                // Only a notice: there is nothing to decide.
                AppDialog.Show(LocalizationService.T("The identity of the gateway {0} could not be verified — its certificate is unavailable ({1}).\n\nThe connection was cancelled: the gateway would see the same username and password as the server behind it.",
                                   gatewayHost, probeError ?? LocalizationService.T("no certificate offered")),
                               LocalizationService.T("Unverified RDP gateway"), MessageBoxButton.OK, MessageBoxImage.Warning);
            });
            return new GatewayVerdict(false, null);
        }

        var hex               = RdpCertVerifier.Base64ToHex(fingerprint);
        var store             = GatewayStoreKey(gatewayHost);
        // The gateway pin is keyed by the host string as given, including any port in it, under
        // the rdpgw family, so it never collides with a server pin.
        var known             = KnownHostsService.GetFingerprint(store, gatewayPort);

        if (known is not null && string.Equals(known, fingerprint, StringComparison.Ordinal))
            return new GatewayVerdict(true, hex);

        // Strict accepts only the pinned certificate; an unknown or changed one is refused without asking.
        if (policy == "strict") return new GatewayVerdict(false, null);

        var info = new HostKeyPromptInfo(probeHost, gatewayPort, fingerprint, LocalizationService.T("RDP gateway certificate"), 0, known);

        var decision = owner.Dispatcher.Invoke(() =>
        {
            if (DialQuestion.NobodyToAsk(owner, dialOver)) return HostKeyDecision.Reject;

            // The accept-once button is hidden: a gateway can only be trusted and pinned, or rejected, and
            // never accepted for a single connection.
            HostKeyPromptDialog dlg = new(info, tlsCertificate: true) { Owner = owner };
            dlg.OnceBtn.Visibility = System.Windows.Visibility.Collapsed;
            dlg.ShowDialog();
            return dlg.Decision;
        });

        // An answer given after the dial was over counts as a rejection.
        if (DialQuestion.AnsweredTooLate(owner, dialOver)) decision = HostKeyDecision.Reject;

        if (decision == HostKeyDecision.TrustAndRemember)
            KnownHostsService.Trust(store, gatewayPort, fingerprint);

        // Anything other than Reject means TrustAndRemember, since accepting once is not offered
        // for a gateway.
        return decision == HostKeyDecision.Reject
            ? new GatewayVerdict(false, null)
            : new GatewayVerdict(true, hex);
    }

    // ---- Certificate acquisition ----

    /// <summary>Base64 with padding removed (the form the pin store uses) → uppercase hex.</summary>
    public static string Base64ToHex(string base64NoPadding)
    {
        // Restores the padding that was trimmed off so Convert accepts the string. A 43-character
        // fingerprint gets (4 - 43 % 4) % 4 = 1 '='; a length already divisible by 4 gets none.
        var padded = base64NoPadding.PadRight(base64NoPadding.Length + (4 - base64NoPadding.Length % 4) % 4, '=');
        return Convert.ToHexString(Convert.FromBase64String(padded));
    }

    /// <summary>Plain TLS handshake against an RD Gateway, returning the server certificate's
    /// SHA-256 as base64 without padding, or <see langword="null"/> when none was presented.</summary>
    private static async Task<string?> GetTlsFingerprintAsync(string host, int port)
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        try
        {
            // The connect timeout comes from the settings. Any connect failure, including
            // cancellation, is wrapped so callers can tell unreachable apart from a handshake
            // failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));
            await tcp.ConnectAsync(host, port, cts.Token);
        }
        catch (Exception ex) { throw new ProbeUnreachableException(ex); }

        string? fingerprint = null;

        using var ssl = new System.Net.Security.SslStream(tcp.GetStream(),
            leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, cert, _, _) =>
            {
                var raw = (cert as X509Certificate2)?.RawData ?? cert?.GetRawCertData();
                if (raw is not null)
                    fingerprint = Convert.ToBase64String(SHA256.HashData(raw)).TrimEnd('=');
                // Returning false aborts the handshake on purpose, so no key exchange goes further
                // than the certificate; the fingerprint is captured before the refusal.
                return false;
            });

        try
        {
            using var authCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
            {
                TargetHost  = host,
                AllowTlsResume = false,
            }, authCts.Token);
        }
        catch
        {
            // The handshake fails by design once the certificate was seen.
            // We still got the bytes, which is what we want.
        }

        return fingerprint;
    }

    /// <summary>Probes an RDP server: sends an X.224 Connection Request asking for TLS or CredSSP, lets
    /// <see cref="RdpNegotiation.ExpectAcceptedAsync"/> check the answer (a refusal surfaces as its exception),
    /// then runs a TLS handshake to read the certificate. Returns its SHA-256 as unpadded base64 and as hex.</summary>
    private static async Task<(string? base64, string hex)> GetCertFingerprintAsync(string connectHost, int port, string targetHost)
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSeconds));
            await tcp.ConnectAsync(connectHost, port, cts.Token);
        }
        catch (Exception ex) { throw new ProbeUnreachableException(ex); }
        var ns = tcp.GetStream();

        // TPKT (version 03, length 19) + X.224 with TPDU code 1110 = ConnectionRequest
        // followed by RDP_NEG_REQ. https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-rdpbcgr/902b090b-968c-42c8-8a8c-fe873e256e5d
        byte[] negReq = [
            0x03, 0x00, 0x00, 0x13,   // TPKT: version 03, length 19
            0x0e,                     // X.224 LI: 14
            0xe0,                     // X.224: Connection Request
            0x00, 0x00, 0x00, 0x00, 0x00,
            0x01, 0x00,               // RDP_NEG_REQ type
            0x08, 0x00,               // length 8
            0x03, 0x00, 0x00, 0x00    // requested: PROTOCOL_SSL | PROTOCOL_CREDSSP
        ];
        // One 15-second budget covers both the write and the reply, separate from the connect
        // timeout taken from the settings.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            await ns.WriteAsync(negReq, cts.Token);
            // Must run before the TLS handshake: the server only switches to TLS after accepting
            // this negotiation, and a refusal surfaces here as RdpNegotiationRefusedException.
            await RdpNegotiation.ExpectAcceptedAsync(ns, cts.Token);
        }

        string? fp = null, fpHex = null;
        using var ssl = new System.Net.Security.SslStream(ns, leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, cert, _, _) =>
            {
                var raw = (cert as X509Certificate2)?.RawData ?? cert?.GetRawCertData();
                // With no certificate both fingerprints stay null, and the caller treats that as a
                // missing certificate.
                if (raw is null) return false;
                var hash = SHA256.HashData(raw);
                fp    = Convert.ToBase64String(hash).TrimEnd('=');
                fpHex = Convert.ToHexString(hash);
                // Refusing here ends the handshake straight after the certificate arrives, so no
                // application data is ever exchanged with the probed server.
                return false;
            });

        try
        {
            using var authCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // TLS resume is disabled so a full handshake always sends the certificate; a resumed
            // session could skip it and leave no fingerprint.
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
            {
                // The target's name, even when the connection goes to another address.
                TargetHost  = targetHost,
                AllowTlsResume = false
            }, authCts.Token);
        }
        catch { /* the handshake fails by design once the certificate was seen */ }
        // fpHex is null whenever fp is null; callers only use the hex once the base64 form has
        // been found non-null.
        return (fp, fpHex!);
    }
}
