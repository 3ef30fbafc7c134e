using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WelbeNo.Core;

/// <summary>
/// The UDP half of a High Performance session: one socket to the Mac's media port carrying SRTP
/// video and audio and their SRTCP, opened before the offer that names its keys goes out. Video is
/// reassembled per tile, decoded with FFmpeg and handed on as plane updates; audio is decoded to
/// PCM when the AAC-ELD decoder is present. A silent stream is restarted through the control
/// session unless the Mac is holding it.
/// </summary>
public sealed class AppleAdaptiveMediaSession : IAsyncDisposable
{
    private const int FirewallPunches = 5;
    private static readonly TimeSpan PunchInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan SilenceBeforeRestart = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReceiverReportInterval = TimeSpan.FromSeconds(1);

    private readonly UdpClient _socket;
    private readonly IPEndPoint _mac;
    private readonly AppleMediaOffer _offer;
    private readonly AppleVideoCodec _codec;
    private readonly int _tileCount;
    private readonly AppleSrtpReceiver _videoReceiver;
    private readonly AppleSrtpReceiver _audioReceiver;
    private readonly AppleSrtcpSender _feedback;
    private readonly AppleSrtcpReceiver _feedbackReceiver;
    private readonly AppleHevcTileAssembler? _hevc;
    private readonly AppleAvcTileAssembler? _avc;
    private readonly FfmpegVideoDecoder?[] _decoders;
    private readonly PlaneTileGroup _tiles;
    private readonly Action<ProtocolType, int>? _forgetLocalPort;
    private readonly int _declaredPort;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource _stop = new();
    private readonly object _decodeGate = new();
    private (byte[] Sps, byte[] Pps)? _avcParameters;
    private FdkAacEldDecoder? _audioDecoder;
    private bool _audioUnavailable;
    private Task? _receive;
    private Task? _watch;
    private long _lastRtpClockMs = -1;
    private long _videoDatagrams, _videoPackets, _accessUnits, _decodedTiles, _decodedGroups, _audioPackets,
        _audioFrames, _rtcpPackets, _reportsSent, _transientErrors, _videoBytes;
    private DateTimeOffset? _lastVideoUtc;
    private string? _feedbackError;
    private string? _macModel;
    private int _disposed;

    private AppleAdaptiveMediaSession(UdpClient socket, IPEndPoint mac, AppleMediaOffer offer, AppleVideoCodec codec,
        Action<ProtocolType, int>? forgetLocalPort, int declaredPort)
    {
        _socket = socket;
        _mac = mac;
        _offer = offer;
        _codec = codec;
        _forgetLocalPort = forgetLocalPort;
        _declaredPort = declaredPort;
        _tileCount = codec == AppleVideoCodec.Avc420 ? 1 : 4;
        _videoReceiver = new AppleSrtpReceiver(offer.Keys.VideoReceive);
        _audioReceiver = new AppleSrtpReceiver(offer.Keys.AudioReceive);
        _feedback = new AppleSrtcpSender(offer.Keys.VideoSend, offer.VideoSsrc);
        _feedbackReceiver = new AppleSrtcpReceiver(offer.Keys.VideoReceive);
        if (codec == AppleVideoCodec.Avc420) _avc = new AppleAvcTileAssembler(_tileCount);
        else _hevc = new AppleHevcTileAssembler(_tileCount);
        _decoders = new FfmpegVideoDecoder?[_tileCount];
        _tiles = new PlaneTileGroup(_tileCount);
    }

    /// <summary>
    /// Opens the media socket toward <paramref name="address"/>:<paramref name="port"/> and builds the
    /// offer that names this session's keys; receiving starts at once.
    /// </summary>
    public static Task<(AppleAdaptiveMediaSession, AppleMediaOffer)> CreateAsync(
        IPAddress address,
        int port,
        AppleVideoCodec codec,
        bool audio,
        CancellationToken cancellationToken,
        AppleClientIdentity? client,
        bool endpointGiven,
        Func<ProtocolType, int, bool>? declareLocalPort,
        Action<ProtocolType, int>? forgetLocalPort,
        bool separateSession,
        bool macDrawsCursor,
        double? maxBitrateMbps)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A given endpoint is a local tunnel, reached over IPv4 loopback like the control connection.
        var socket = endpointGiven || address.AddressFamily == AddressFamily.InterNetwork
            ? new UdpClient(new IPEndPoint(IPAddress.Any, 0))
            : new UdpClient(new IPEndPoint(IPAddress.IPv6Any, 0));
        try
        {
            var declared = LocalPortDeclaration.DeclareUdp(declareLocalPort, socket);
            var offer = AppleMediaOfferBuilder.Create(audio, codec, null, client, separateSession, macDrawsCursor, maxBitrateMbps);
            var session = new AppleAdaptiveMediaSession(socket, new IPEndPoint(address, port), offer, codec,
                forgetLocalPort, declared);
            session._receive = Task.Run(() => session.ReceiveLoopAsync(session._stop.Token));
            session._watch = Task.Run(() => session.WatchAsync(session._stop.Token));
            return Task.FromResult((session, offer));
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Raised on the receive thread with each complete set of decoded tiles.</summary>
    public event Action<DecodedPlanesUpdate>? PlanesDecoded;

    /// <summary>Raised on the receive thread with each decoded block of interleaved float PCM.</summary>
    public event Action<float[]>? AudioDecoded;

    /// <summary>Called for every RTCP datagram and every datagram that is not audio.</summary>
    public Action<VideoDatagramSummary>? DatagramObserver { get; set; }

    /// <summary>Asks the control session to offer the stream again; false when it declined.</summary>
    public Func<CancellationToken, Task<bool>>? RestartStream { get; set; }

    internal Func<MediaStreamHold>? StreamHold { get; set; }

    public Func<bool>? AtLoginWindow { get; set; }

    public Action<string>? Note { get; set; }

    /// <summary>Milliseconds since the session opened.</summary>
    public long ClockMs => _clock.ElapsedMilliseconds;

    /// <summary><see cref="ClockMs"/> at the last authenticated RTP packet, -1 before the first.</summary>
    public long LastRtpClockMs => Interlocked.Read(ref _lastRtpClockMs);

    /// <summary>The Mac's model identifier, once a 1110 record named it.</summary>
    public string? MacModel => Volatile.Read(ref _macModel);

    public AdaptiveMediaDiagnostics Diagnostics => new(
        Interlocked.Read(ref _videoDatagrams), Interlocked.Read(ref _videoPackets), Interlocked.Read(ref _accessUnits),
        Interlocked.Read(ref _decodedTiles), Interlocked.Read(ref _decodedGroups), 0, [], 0,
        Interlocked.Read(ref _reportsSent), 0, _hevc?.DroppedIncompleteAccessUnits ?? _avc?.DroppedIncompleteAccessUnits ?? 0,
        0, 0, _lastVideoUtc, _feedbackError,
        AudioPackets: Interlocked.Read(ref _audioPackets), AudioFrames: Interlocked.Read(ref _audioFrames),
        VideoRtcpPackets: Interlocked.Read(ref _rtcpPackets), TransientSocketErrors: Interlocked.Read(ref _transientErrors),
        VideoBytes: Interlocked.Read(ref _videoBytes));

    /// <summary>
    /// Sends a few receiver reports toward the Mac so a NAT or firewall on the way lets its stream in.
    /// </summary>
    public void StartFirewallPunch()
    {
        _ = Task.Run(async () =>
        {
            for (var i = 0; i < FirewallPunches && !_stop.IsCancellationRequested; i++)
            {
                SendReceiverReport();
                try { await Task.Delay(PunchInterval, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        });
    }

    public void NoteMacModel(string model)
    {
        if (Interlocked.Exchange(ref _macModel, model) == model) return;
        Note?.Invoke($"Mac model {model}{(AppleMacModel.IsIntel(model) ? " (Intel)" : "")}");
    }

    /// <summary>The display changed shape: tiles of the old layout no longer fit together.</summary>
    public void NotifyDisplayLayoutChanged()
    {
        lock (_decodeGate)
        {
            _tiles.Reset();
            _hevc?.Reset();
            _avc?.Reset();
        }
        Note?.Invoke("display layout changed");
    }

    /// <summary>Someone signed in or out at the Mac: the stream restarts from a key frame.</summary>
    public void NoteUserSessionChanged()
    {
        lock (_decodeGate)
        {
            for (var i = 0; i < _decoders.Length; i++)
            {
                _decoders[i]?.Dispose();
                _decoders[i] = null;
            }
            _tiles.Reset();
        }
        Note?.Invoke("user session changed");
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await _socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException)
            {
                // An ICMP unreachable from an early send shows up as a receive error; it is not fatal.
                Interlocked.Increment(ref _transientErrors);
                continue;
            }
            try
            {
                Handle(datagram.Buffer);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                _feedbackError = error.Message;
                Note?.Invoke("media packet dropped: " + error.Message);
            }
        }
    }

    private void Handle(byte[] datagram)
    {
        if (AppleRtcpMessages.IsRtcp(datagram))
        {
            var rtcp = _feedbackReceiver.Unprotect(datagram);
            if (rtcp is not null) Interlocked.Increment(ref _rtcpPackets);
            DatagramObserver?.Invoke(new VideoDatagramSummary(datagram.Length, datagram.Length > 1 ? datagram[1] : (byte)0, true, rtcp is not null));
            return;
        }
        // Audio and video travel under different keys, so the key that authenticates a packet says
        // which stream it belongs to.
        var payloadType = datagram.Length > 1 ? (byte)(datagram[1] & 0x7F) : (byte)0;
        var packet = _videoReceiver.TryUnprotect(datagram);
        if (packet is null && _audioReceiver.TryUnprotect(datagram) is { } audio)
        {
            Interlocked.Increment(ref _audioPackets);
            Interlocked.Exchange(ref _lastRtpClockMs, ClockMs);
            DecodeAudio(audio.Payload);
            return;
        }

        Interlocked.Increment(ref _videoDatagrams);
        DatagramObserver?.Invoke(new VideoDatagramSummary(datagram.Length, payloadType, false, packet is not null));
        if (packet is null) return;
        Interlocked.Increment(ref _videoPackets);
        Interlocked.Add(ref _videoBytes, packet.Payload.Length);
        Interlocked.Exchange(ref _lastRtpClockMs, ClockMs);
        _lastVideoUtc = DateTimeOffset.UtcNow;
        lock (_decodeGate)
        {
            if (_hevc is not null)
            {
                if (_hevc.Push(packet) is { } unit) DecodeHevc(unit);
                while (_hevc.TryTakeReady(out var ready)) DecodeHevc(ready);
            }
            else if (_avc is not null)
            {
                if (packet.Payload.Length > 0 && packet.Payload[0] == AppleAvcConfig.Marker)
                {
                    // A configuration packet carries the parameter sets key frames are decoded with;
                    // the SPS is rewritten to promise no reordering, so pictures come out at once.
                    if (AppleAvcConfig.Parse(packet.Payload) is { } config)
                        _avcParameters = (AvcSpsPatcher.PatchForLowDelay(config.Sps), config.Pps);
                    _avc.SkipConfigPacket(packet);
                }
                else if (_avc.Push(packet) is { } unit)
                {
                    DecodeAvc(unit);
                }
                while (_avc.TryTakeReady(out var ready)) DecodeAvc(ready);
            }
        }
    }

    private void DecodeHevc(HevcAccessUnit unit)
    {
        using var annexB = new MemoryStream();
        foreach (var nal in unit.Units)
        {
            annexB.Write([0, 0, 0, 1]);
            annexB.Write(nal.Data);
        }
        DecodeTile(unit.TileIndex, annexB.ToArray());
    }

    private void DecodeAvc(AvcAccessUnit unit) =>
        DecodeTile(unit.TileIndex, AvcAnnexB.Build(unit.Units, _avcParameters?.Sps, _avcParameters?.Pps, AvcAnnexB.IsKey(unit.Units)));

    private void DecodeTile(int tile, byte[] annexB)
    {
        if ((uint)tile >= (uint)_decoders.Length) return;
        Interlocked.Increment(ref _accessUnits);
        var decoder = _decoders[tile] ??= new FfmpegVideoDecoder(_codec);
        var planes = decoder.Decode(annexB);
        if (planes is null) return;
        Interlocked.Increment(ref _decodedTiles);
        // A tile arriving for a slot already changed begins the next picture: the one gathered so far
        // goes out first.
        if (_tiles.StartsNewFrame(tile) && _tiles.Take() is { } earlier) Publish(earlier);
        _tiles.Add(tile, planes.Snapshot());
        if (_tiles.Take() is { } update) Publish(update);
    }

    private void Publish(DecodedPlanesUpdate update)
    {
        Interlocked.Increment(ref _decodedGroups);
        PlanesDecoded?.Invoke(update);
    }

    private void DecodeAudio(byte[] accessUnit)
    {
        if (_audioUnavailable) return;
        try
        {
            _audioDecoder ??= new FdkAacEldDecoder();
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            _audioUnavailable = true;
            Note?.Invoke("audio decoder unavailable: " + error.Message);
            return;
        }
        if (_audioDecoder.Decode(accessUnit) is { } pcm)
        {
            Interlocked.Increment(ref _audioFrames);
            AudioDecoded?.Invoke(pcm);
        }
    }

    private void SendReceiverReport()
    {
        try
        {
            var report = _feedback.Protect(AppleRtcpMessages.ReceiverReport(_offer.VideoSsrc));
            _socket.Send(report, report.Length, _mac);
            Interlocked.Increment(ref _reportsSent);
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            _feedbackError = error.Message;
        }
    }

    /// <summary>
    /// Reports to the Mac once a second, and asks for the stream again when it fell silent while
    /// nothing on the Mac holds it.
    /// </summary>
    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(ReceiverReportInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                SendReceiverReport();
                var last = LastRtpClockMs;
                if (last < 0 || ClockMs - last < SilenceBeforeRestart.TotalMilliseconds) continue;
                var hold = StreamHold?.Invoke() ?? MediaStreamHold.None;
                if (hold == MediaStreamHold.End)
                {
                    Note?.Invoke("stream ended by the Mac");
                    return;
                }
                if (hold == MediaStreamHold.Hold || AtLoginWindow?.Invoke() == true) continue;
                if (RestartStream is { } restart && await restart(cancellationToken).ConfigureAwait(false))
                {
                    Note?.Invoke("stream restarted after a silence");
                    Interlocked.Exchange(ref _lastRtpClockMs, ClockMs);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Note?.Invoke("stream watch stopped: " + error.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        _socket.Dispose();
        foreach (var task in new[] { _receive, _watch })
        {
            if (task is null) continue;
            try { await task.ConfigureAwait(false); }
            catch (Exception) { }
        }
        lock (_decodeGate)
        {
            foreach (var decoder in _decoders) decoder?.Dispose();
            _audioDecoder?.Dispose();
        }
        LocalPortDeclaration.ForgetUdp(_forgetLocalPort, _declaredPort);
        _videoReceiver.Dispose();
        _audioReceiver.Dispose();
        _feedback.Dispose();
        _feedbackReceiver.Dispose();
        _offer.Keys.Dispose();
        _stop.Dispose();
    }
}
