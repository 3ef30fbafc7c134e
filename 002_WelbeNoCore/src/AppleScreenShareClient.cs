using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WelbeNo.Core;

/// <summary>
/// Opens connections to a Mac's screen sharing: probes what it offers, discovers its RSA identity,
/// signs in with SRP under that identity and hands back the session, on the standard route or with
/// the High Performance media stream.
/// </summary>
public sealed class AppleScreenShareClient
{
    private const int ClientRandomLength = 16;
    private const byte Shared = 1;

    // Learned from the Mac's model record on an earlier attempt: an Intel Mac gets no virtual
    // display and serves a separate session only on the standard route.
    private bool _intelMac;

    /// <summary>Reads the Mac's banner and security types and hangs up.</summary>
    public async Task<ProbeResult> ProbeAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        using var client = LocalPortDeclaration.NewTcpClient(options);
        using var timeout = Deadline(options, cancellationToken);
        await LocalPortDeclaration.ConnectAsync(client, options, timeout.Token).ConfigureAwait(false);
        var stream = client.GetStream();
        return await ReadOfferAsync(stream, timeout.Token).ConfigureAwait(false);
    }

    /// <summary>Asks the Mac for its RSA public key over the RSA-SRP type, sending nothing secret.</summary>
    public async Task<DiscoveryResult> DiscoverRsaKeyAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        using var client = LocalPortDeclaration.NewTcpClient(options);
        using var timeout = Deadline(options, cancellationToken);
        await LocalPortDeclaration.ConnectAsync(client, options, timeout.Token).ConfigureAwait(false);
        var stream = client.GetStream();
        var probe = await ReadOfferAsync(stream, timeout.Token).ConfigureAwait(false);
        RequireRsaSrp(probe);
        var key = await ReadServerKeyAsync(stream, timeout.Token).ConfigureAwait(false);
        return new DiscoveryResult(probe, key);
    }

    /// <summary>
    /// Signs in on the standard route and returns the session before its encrypted transport starts.
    /// A failure after the TCP connect is an <see cref="AppleAuthenticationException"/> naming the stage.
    /// </summary>
    public async Task<AppleSession> ConnectAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        var client = LocalPortDeclaration.NewTcpClient(options);
        try
        {
            using (var timeout = Deadline(options, cancellationToken))
                await LocalPortDeclaration.ConnectAsync(client, options, timeout.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            var stage = "Probe";
            try
            {
                ProbeResult probe;
                RsaServerKey key;
                using (var timeout = Deadline(options, cancellationToken))
                {
                    probe = await ReadOfferAsync(stream, timeout.Token).ConfigureAwait(false);
                    RequireRsaSrp(probe);
                    stage = "RsaKey";
                    key = await ReadServerKeyAsync(stream, timeout.Token).ConfigureAwait(false);
                }
                // The pinned key is checked before anything derived from the password is sent.
                if (options.ExpectedServerFingerprint is { } pinned
                    && !string.Equals(pinned, key.Sha256Fingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new AppleHostKeyMismatchException(
                        $"The Mac's RSA key {key.Sha256Fingerprint} is not the verified key {pinned}.");

                byte[] wrapKey;
                using (var timeout = Deadline(options, cancellationToken))
                {
                    stage = "Identity";
                    await WriteAsync(stream, AppleAuthCodec.CreateIdentityPacket(options.Username, key.SubjectPublicKeyInfo), timeout.Token)
                        .ConfigureAwait(false);
                    stage = "Srp";
                    var challenge = AppleAuthCodec.ParseChallenge(await ReadFrameAsync(stream, timeout.Token).ConfigureAwait(false));
                    var parameters = challenge.Parameters;
                    if (!AppleSrpGroups.IsAcceptable(parameters.Modulus, parameters.Generator, timeout.Token))
                        throw new RfbProtocolException("The Mac offered an SRP group that is not a safe prime group.");
                    var srp = AppleSrp.Compute(options.Username, options.Password, parameters);
                    var clientRandom = RandomNumberGenerator.GetBytes(ClientRandomLength);
                    await WriteAsync(stream, AppleAuthCodec.CreateProofPacket(srp, challenge.RawOptions, clientRandom), timeout.Token)
                        .ConfigureAwait(false);
                    var serverProof = AppleAuthCodec.ParseServerProof(await ReadFrameAsync(stream, timeout.Token).ConfigureAwait(false));
                    stage = "SecurityResult";
                    await ReadSecurityResultAsync(stream, timeout.Token).ConfigureAwait(false);
                    // Only a Mac that knows the password's verifier can produce this proof.
                    if (!CryptographicOperations.FixedTimeEquals(serverProof.Proof, srp.ExpectedServerProof))
                        throw new RfbProtocolException("The Mac's SRP proof does not match: it does not hold this account's verifier.");
                    wrapKey = AppleSrp.WrapKey(srp.SessionKey, clientRandom, serverProof.ServerRandom);
                    CryptographicOperations.ZeroMemory(srp.SessionKey);
                }

                stage = "ServerInit";
                AuthenticationResult info;
                using (var timeout = Deadline(options, cancellationToken))
                {
                    await WriteAsync(stream, [Shared], timeout.Token).ConfigureAwait(false);
                    info = await ReadServerInitAsync(stream, probe, key, timeout.Token).ConfigureAwait(false);
                }
                var session = new AppleSession(client, stream, info, wrapKey);
                if (info.Capabilities?.SessionSelectFollows == true)
                {
                    stage = "SessionSelect";
                    var granted = await AppleSessionSelect.RunAsync(stream, options, cancellationToken).ConfigureAwait(false);
                    session.SeparateSession = granted == SessionSelectChoice.SeparateSession;
                    session.SharedByConsoleUser = granted == SessionSelectChoice.AskToShare;
                }
                return session;
            }
            catch (Exception error) when (error is not AppleHostKeyMismatchException
                                          && !(error is OperationCanceledException && cancellationToken.IsCancellationRequested && stage != "SessionSelect"))
            {
                throw new AppleAuthenticationException(stage, $"The Mac sign-in failed at {stage}: {error.Message}", error);
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Signs in and starts the High Performance transport and media stream, trying up to
    /// <paramref name="maximumAttempts"/> times while the Mac does not start streaming.
    /// </summary>
    public async Task<AppleAdaptiveConnection> ConnectAdaptiveAsync(
        ConnectionOptions options,
        int maximumAttempts,
        IProgress<AdaptiveConnectionProgress>? progress,
        Action<AdaptiveControlRecordSummary>? recordObserver,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (maximumAttempts < 1) throw new ArgumentOutOfRangeException(nameof(maximumAttempts));
        for (var attempt = 1; ; attempt++)
        {
            progress?.Report(new AdaptiveConnectionProgress(attempt, maximumAttempts, "sign-in"));
            var control = await ConnectAsync(options, cancellationToken).ConfigureAwait(false);
            try
            {
                var intelMac = options.IntelMac || _intelMac;
                if (control.SeparateSession && intelMac)
                    throw new SeparateSessionNeedsStandardRouteException();
                progress?.Report(new AdaptiveConnectionProgress(attempt, maximumAttempts, "secure transport"));
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    deadline.CancelAfter(ArdRouting.TransportStartTimeoutFor(control));
                    try
                    {
                        await control.StartSecureTransportAsync(true, deadline.Token, options.Curtain,
                            options.AdvertiseWidth, options.AdvertiseHeight, options.HidpiScale, intelMac,
                            options.RefreshRate).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        throw new HighPerformanceNotStartedException("The Mac did not start the encrypted High Performance session.");
                    }
                }
                progress?.Report(new AdaptiveConnectionProgress(attempt, maximumAttempts, "media"));
                var (media, negotiation) = await control.StartAdaptiveMediaAsync(cancellationToken, recordObserver,
                    options.VideoCodec, options.Audio, options.Client, options.MediaEndpoint,
                    options.DeclareLocalPort, options.ForgetLocalPort, false, options.MaxBitrateMbps).ConfigureAwait(false);
                if (AppleMacModel.IsIntel(media.MacModel))
                {
                    _intelMac = true;
                    if (control.SeparateSession)
                    {
                        await media.DisposeAsync().ConfigureAwait(false);
                        throw new SeparateSessionNeedsStandardRouteException();
                    }
                }
                if (!negotiation.Canvas.IsReady)
                {
                    await media.DisposeAsync().ConfigureAwait(false);
                    throw new HighPerformanceNotStartedException("The Mac did not answer the High Performance offer with a usable canvas.");
                }
                return new AppleAdaptiveConnection(control, media, negotiation, attempt);
            }
            catch (HighPerformanceNotStartedException) when (attempt < maximumAttempts && !cancellationToken.IsCancellationRequested)
            {
                await control.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                await control.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
    }

    private static CancellationTokenSource Deadline(ConnectionOptions options, CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(options.ConnectTimeout);
        return source;
    }

    /// <summary>Reads the banner, answers with the Apple version and reads the offered types.</summary>
    private static async Task<ProbeResult> ReadOfferAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var banner = new byte[RfbHandshake.BannerLength];
        await stream.ReadExactlyAsync(banner, cancellationToken).ConfigureAwait(false);
        var version = RfbHandshake.ParseBanner(banner);
        await WriteAsync(stream, Encoding.ASCII.GetBytes(RfbHandshake.AppleProtocolVersion), cancellationToken).ConfigureAwait(false);
        var count = new byte[1];
        await stream.ReadExactlyAsync(count, cancellationToken).ConfigureAwait(false);
        if (count[0] == 0)
        {
            // A refusal carries its reason.
            var length = new byte[4];
            await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
            var reason = new byte[Math.Min(BigEndian.ReadUInt32(length), 4096u)];
            await stream.ReadExactlyAsync(reason, cancellationToken).ConfigureAwait(false);
            throw new RfbProtocolException("The server refused the connection: " + Encoding.UTF8.GetString(reason));
        }
        var payload = new byte[1 + count[0]];
        payload[0] = count[0];
        await stream.ReadExactlyAsync(payload.AsMemory(1), cancellationToken).ConfigureAwait(false);
        var offered = RfbHandshake.ParseSecurityTypes(payload);
        return new ProbeResult(version, offered, RfbHandshake.GetAppleSecurityTypes(offered));
    }

    private static void RequireRsaSrp(ProbeResult probe)
    {
        if (!probe.AppleSecurityTypes.Contains(AppleSecurityType.RsaSrp))
            throw new RfbProtocolException("The Mac does not offer the RSA-SRP login.");
    }

    /// <summary>Chooses the RSA-SRP type and asks for the Mac's key.</summary>
    private static async Task<RsaServerKey> ReadServerKeyAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        await WriteAsync(stream, [(byte)AppleSecurityType.RsaSrp], cancellationToken).ConfigureAwait(false);
        await WriteAsync(stream, RsaKeyDiscovery.CreateRequest(), cancellationToken).ConfigureAwait(false);
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
        var total = BigEndian.ReadUInt32(length);
        if (total > RsaKeyDiscovery.MaximumDerLength + 7)
            throw new RfbProtocolException("The RSA public-key response is too long.");
        var response = new byte[4 + total];
        length.CopyTo(response, 0);
        await stream.ReadExactlyAsync(response.AsMemory(4), cancellationToken).ConfigureAwait(false);
        return RsaKeyDiscovery.ParseResponse(response);
    }

    /// <summary>One length-prefixed authentication frame, prefix included.</summary>
    private static async Task<byte[]> ReadFrameAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
        var total = BigEndian.ReadUInt32(length);
        if (total < 10 || total > AppleAuthCodec.MaximumAuthFrame)
            throw new RfbProtocolException("Authentication frame length is invalid.");
        var frame = new byte[4 + total];
        length.CopyTo(frame, 0);
        await stream.ReadExactlyAsync(frame.AsMemory(4), cancellationToken).ConfigureAwait(false);
        return frame;
    }

    private static async Task ReadSecurityResultAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var result = new byte[4];
        await stream.ReadExactlyAsync(result, cancellationToken).ConfigureAwait(false);
        if (BigEndian.ReadUInt32(result) == 0) return;
        var length = new byte[4];
        var reason = "The user name or the password is wrong.";
        try
        {
            await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
            var text = new byte[Math.Min(BigEndian.ReadUInt32(length), 4096u)];
            await stream.ReadExactlyAsync(text, cancellationToken).ConfigureAwait(false);
            if (text.Length > 0) reason = Encoding.UTF8.GetString(text);
        }
        catch (EndOfStreamException)
        {
        }
        throw new UnauthorizedAccessException(reason);
    }

    private static async Task<AuthenticationResult> ReadServerInitAsync(
        NetworkStream stream, ProbeResult probe, RsaServerKey key, CancellationToken cancellationToken)
    {
        var header = new byte[24];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var width = BigEndian.ReadUInt16(header);
        var height = BigEndian.ReadUInt16(header.AsSpan(2));
        var format = ServerPixelFormat.Parse(header.AsSpan(4, 16));
        var nameLength = BigEndian.ReadUInt32(header.AsSpan(20));
        if (nameLength > 4096) throw new RfbProtocolException("The Mac's desktop name is unreasonable.");
        var name = new byte[nameLength];
        await stream.ReadExactlyAsync(name, cancellationToken).ConfigureAwait(false);
        var (desktopName, capabilities) = AppleServerInitName.Parse(name);
        return new AuthenticationResult(probe, key, width, height, desktopName, capabilities) { PixelFormat = format };
    }

    private static async Task WriteAsync(NetworkStream stream, byte[] data, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
