/*
 * Runs one encrypted screen-sharing session with a Mac over an already authenticated TCP stream.
 * StartSecureTransportAsync sends the plain opening messages, reads the rekey rectangle and builds
 * the record cipher; after that, records are encrypted and decrypted through that cipher. Incoming
 * records become framebuffer updates through a reader that can pull in continuation records, and
 * the control loop routes clipboard, status and layout records and re-requests frames in pull
 * mode. Adaptive media negotiation queues every record it reads, so the control loop can replay
 * them later, and it hands restart, hold and logging callbacks to the media session. Record writes
 * share one send lock, and a read abandoned on timeout is kept for the next read.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WelbeNo.Core;

public sealed class AppleSession : IAsyncDisposable
{
    /// <summary>
    /// Cap on the event log: once it holds this many lines, NoteMediaStream drops the oldest before
    /// adding a new one.
    /// </summary>
    private const int MaximumMediaStreamEvents = 64;
    /// <summary>
    /// Rectangles with this encoding carry a screen layout after a 2-byte length prefix; their
    /// arrival triggers layout admission, re-arming of the sender and the layout observer.
    /// </summary>
    private const int AppleDisplayLayoutEncoding = 1105;
    /// <summary>
    /// Upper bound of 32 MiB (33,554,432 bytes) on a declared compressed zlib length, checked for
    /// both the first framebuffer and every later encoding-6 rectangle.
    /// </summary>
    private const uint MaximumZlibChunkBytes = 33_554_432u;
    /// <summary>
    /// Bound of 1 MiB on a pseudo-encoding payload read before encryption starts; a larger declared
    /// length aborts the handshake.
    /// </summary>
    private const int MaximumPlainPseudoEncodingBytes = 1_048_576;
    /// <summary>
    /// Legacy wheel pulses press this button bit when dy is negative and WheelDownBit otherwise,
    /// each press followed by a release block with mask 0.
    /// </summary>
    private const byte WheelUpBit = 8;
    private const byte WheelDownBit = 16;
    /// <summary>
    /// KeepEarly throws once this many records are queued during negotiation, so a Mac that never
    /// answers cannot grow the queue without limit.
    /// </summary>
    private const int MaximumEarlyRecords = 64;

    /// <summary>
    /// The three waits used by NegotiationReader.AwaitAsync: up to 3 s for message 1, 3 s for the
    /// first answer, then 1 s for each of up to 16 fallback re-offers.
    /// </summary>
    internal static readonly TimeSpan MediaPortsWait = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan MediaAnswerWait = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan MediaAnswerRetryWait = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The TCP client and its stream are owned by the session and are closed and disposed in
    /// DisposeAsync.
    /// </summary>
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    /// <summary>
    /// Held by every encrypted write so that records from concurrent callers are written whole and
    /// in the order they are encrypted; DisposeAsync also takes it before disposing the cipher.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Key passed to AppleRecordCipher.FromRekey; StartSecureTransportAsync clears it as soon as
    /// the cipher is built, and DisposeAsync clears it again.
    /// </summary>
    private readonly byte[] _wrapKey;
    /// <summary>
    /// Null until the rekey payload has been processed; every send and read checks it and throws
    /// InvalidOperationException when it is still null.
    /// </summary>
    private AppleRecordCipher? _records;
    /// <summary>
    /// Set by StartFramebufferAsync. It changes the budget mode, enables clipping to _pullDesktop,
    /// selects the re-arm messages, makes the control loop request a frame after each update and
    /// keeps the display watch from starting.
    /// </summary>
    private bool _framebufferPullMode;
    /// <summary>
    /// Size of the first framebuffer in pull mode; while Width is positive, every parsed rectangle
    /// is clipped to this desktop.
    /// </summary>
    private (int Width, int Height) _pullDesktop;
    private long _pointerEventsSent;
    private bool _disposed;
    private ZlibRectangleDecoder? _zlib;
    /// <summary>
    /// Offer bytes kept after a successful negotiation for re-offers by the display watch and for
    /// RestartMediaStreamAsync; cleared and dropped on dispose.
    /// </summary>
    private byte[]? _adaptiveOfferMessage;
    private int _userSessionChanges;
    /// <summary>
    /// Set when message 1 shows up before encryption, so StartAdaptiveMediaAsync skips its wait for
    /// message 1.
    /// </summary>
    private bool _plainMessage1Seen;
    /// <summary>
    /// A read left unfinished when TryReadRecordWithinAsync timed out; the next read of either kind
    /// takes it over instead of starting a new one.
    /// </summary>
    private Task<byte[]>? _inFlightRead;
    private HighPerformanceDisplayWatch? _displayWatch;
    private AppleAdaptiveMediaSession? _media;
    private int _lastButtonMask;
    /// <summary>
    /// Updates, compared by reference, that carried a layout AdmitLayout refused; the control loop
    /// removes each one and skips its layout handling.
    /// </summary>
    private readonly HashSet<FramebufferUpdate> _layoutsNotOurs = new(ReferenceEqualityComparer.Instance);
    private readonly object _displayWatchLock = new();
    private readonly ScrollAccumulator _scroll = new();
    /// <summary>
    /// Framebuffer updates already parsed during negotiation, keyed by their record array reference
    /// together with the layout that was current before parsing, so the control loop can replay
    /// them without parsing twice.
    /// </summary>
    private readonly Dictionary<byte[], (FramebufferUpdate Update, AppleDisplayLayout? PreviousLayout)> _earlyUpdates =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Negotiation records that carried message 1 while an answer was awaited; on replay their
    /// message 1 is still fed to the display watch.
    /// </summary>
    private readonly HashSet<byte[]> _earlyFreshMessage1 = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Record bodies read during negotiation, in arrival order; the control loop drains this queue
    /// before it reads from the stream again.
    /// </summary>
    private readonly Queue<byte[]> _earlyRecords = new();

    /// <summary>
    /// Stores the connection, the authentication result and the wrap key without any I/O; the
    /// session stays inactive until StartSecureTransportAsync or StartRecordsForTest builds the
    /// cipher.
    /// </summary>
    internal AppleSession(
        TcpClient client,
        NetworkStream stream,
        AuthenticationResult info,
        byte[] wrapKey)
    {
        _client = client;
        _stream = stream;
        Info = info;
        _wrapKey = wrapKey;
    }

    public AuthenticationResult Info { get; }

    public bool IsSecureTransportActive => _records is not null;

    public bool SeparateSession { get; internal set; }

    public bool SharedByConsoleUser { get; internal set; }

    /// <summary>
    /// Builds the cipher straight from a given rekey payload with no network handshake, and sets up
    /// the virtual display fields and a display watch as a live negotiation would.
    /// </summary>
    internal void StartRecordsForTest(ReadOnlySpan<byte> rekeyPayload, byte[]? adaptiveOffer,
        bool virtualDisplay = false, int advertiseWidth = 0, int advertiseHeight = 0, int refreshRate = 60)
    {
        _refreshRate = refreshRate;
        _records = AppleRecordCipher.FromRekey(_wrapKey, rekeyPayload);
        _adaptiveOfferMessage = adaptiveOffer;
        VirtualDisplay = virtualDisplay;
        if (virtualDisplay)
        {
            AdvertisedWidth = advertiseWidth;
            AdvertisedHeight = advertiseHeight;
        }
        // A display watch exists only when an offer is given, mirroring StartAdaptiveMediaAsync,
        // which creates one when media starts.
        if (adaptiveOffer is not null)
            _displayWatch = new HighPerformanceDisplayWatch();
    }

    /// <summary>Controller and lifecycle events from the adaptive stream,
    /// most recent last.</summary>
    public IReadOnlyList<string> MediaStreamEvents
    {
        // Returns a copy taken under the lock, so callers can enumerate it while new events keep
        // arriving.
        get { lock (_mediaStreamEvents) return _mediaStreamEvents.ToArray(); }
    }

    private readonly Queue<string> _mediaStreamEvents = new();

    /// <summary>Called for every media-stream event as it is noted.</summary>
    public Action<string>? MediaStreamLog { get; set; }

    private int _mediaOffersSent;

    public int MediaOffersSent => Volatile.Read(ref _mediaOffersSent);
    /// <summary>
    /// Prefixes each line with UTC time to the millisecond, keeps it in the bounded queue and then
    /// passes it to MediaStreamLog outside the lock; any exception from the callback is swallowed
    /// so logging cannot fail the caller.
    /// </summary>
    private void NoteMediaStream(string text)
    {
        var line = $"{DateTimeOffset.UtcNow:HH:mm:ss.fff} {text}";
        lock (_mediaStreamEvents)
        {
            if (_mediaStreamEvents.Count == MaximumMediaStreamEvents)
                _mediaStreamEvents.Dequeue();
            _mediaStreamEvents.Enqueue(line);
        }
        try { MediaStreamLog?.Invoke(line); }
        catch (Exception) { }
    }

    /// <summary>
    /// The offer is counted only after its record has been written; a failed send throws before
    /// CountMediaOffer runs.
    /// </summary>
    private async Task SendMediaOfferAsync(
        byte[] offer, string reason, CancellationToken cancellationToken)
    {
        await SendRecordAsync(offer, cancellationToken).ConfigureAwait(false);
        CountMediaOffer(reason);
    }

    private void CountMediaOffer(string reason)
    {
        // Incremented atomically because offers are counted from negotiation, from the display
        // watch timer task and from restarts; MediaOffersSent reads it with Volatile.Read.
        Interlocked.Increment(ref _mediaOffersSent);
        NoteMediaStream("offer sent (" + reason + ")");
    }

    public long PointerEventsSent => Interlocked.Read(ref _pointerEventsSent);

    /// <summary>Tear the transport down from outside: a stop that makes an
    /// in-flight read fail, which a cancellation token cannot do.</summary>
    public void StopTransport()
    {
        ResetOnClose();
        try
        {
            _client.Client?.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        _client.Close();
    }

    /// <summary>True when the Mac has been asked for a virtual display of
    /// its own rather than sharing its physical screen.</summary>
    public bool VirtualDisplay { get; private set; }

    /// <summary>The width asked for the virtual display.</summary>
    public int AdvertisedWidth { get; private set; }

    /// <summary>The Mac's screen layout from its own announcements. Null
    /// until one has come.</summary>
    public AppleDisplayLayout? DisplayLayout { get; private set; }

    internal bool AtLoginWindow => _atLoginWindow;
    internal int UserSessionChanges => Volatile.Read(ref _userSessionChanges);

    public int AdvertisedHeight { get; private set; }

    /// <summary>
    /// Scale used by every display configuration sent after the handshake;
    /// SendDynamicResolutionAsync replaces it only with a finite value of at least 1.
    /// </summary>
    private double _hidpiScale = 1.0;
    private int _refreshRate = 60;

    /// <summary>
    /// Runs the plain part of the handshake. It sends viewer info and encryption start; in
    /// high-performance mode it may ask for a virtual display and then sends the opening encodings.
    /// It then reads the rekey update, builds the cipher, sends the finishing messages and returns
    /// the generation read from the first four bytes of the rekey payload.
    /// </summary>
    public async Task<SecureTransportResult> StartSecureTransportAsync(
        bool highPerformance = false,
        CancellationToken cancellationToken = default,
        bool curtain = true,
        int advertiseWidth = 0,
        int advertiseHeight = 0,
        double hidpiScale = 1.0,
        bool intelMac = false,
        int refreshRate = 60)
    {
        ThrowIfDisposed();
        // A second call throws instead of rekeying an active transport.
        if (_records is not null)
            throw new InvalidOperationException("Secure transport is already active.");
        _hidpiScale = hidpiScale;
        _refreshRate = refreshRate;

        await _stream.WriteAsync(AppleMessages.ViewerInfo(), cancellationToken).ConfigureAwait(false);
        await _stream.WriteAsync(AppleMessages.SetEncryptionStart(), cancellationToken).ConfigureAwait(false);

        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        if (highPerformance)
        {
            // Give the server a beat to process the encryption-start
            // message before the display configuration arrives.
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
            // Since && binds tighter than ||, a virtual display is asked for when the intelMac
            // flag is off, both sizes are positive, and either curtain is on while the screen is
            // not shared by the console user, or a separate session is in use.
            if (!intelMac && (curtain && !SharedByConsoleUser || SeparateSession) && advertiseWidth > 0 && advertiseHeight > 0)
            {
                // The clamped size, not the requested one, is sent and recorded in AdvertisedWidth
                // and AdvertisedHeight.
                var (w, h) = AppleMessages.ClampDisplaySize(
                    advertiseWidth, advertiseHeight);
                advertiseWidth = w;
                advertiseHeight = h;
                await _stream.WriteAsync(AppleMessages.SetDisplayConfiguration(
                    advertiseWidth, advertiseHeight, hidpiScale, false, "OblaVia Virtual Display",
                    5, refreshRate),
                    cancellationToken).ConfigureAwait(false);
                VirtualDisplay = true;
                AdvertisedWidth = advertiseWidth;
                AdvertisedHeight = advertiseHeight;
            }
            await _stream.WriteAsync(
                AppleMessages.SetEncodings(AppleMessages.HighPerformanceOpeningEncodings()),
                cancellationToken).ConfigureAwait(false);
        }
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        var header = await ReadRekeyUpdateHeaderAsync(_stream, cancellationToken).ConfigureAwait(false);
        // Bytes 2 and 3 of the update header hold the big-endian rectangle count; a count of 0 or
        // more than 16 is rejected.
        var rectangleCount = BigEndian.ReadUInt16(header.AsSpan(2));
        if (rectangleCount is 0 or > 16)
            throw new RfbProtocolException("Rekey update rectangle count is invalid.");

        byte[]? rekeyPayload = null;
        for (var i = 0; i < rectangleCount; i++)
        {
            // Each rectangle header is 12 bytes: x, y, width and height as big-endian 16-bit
            // values, then a signed 32-bit encoding at offset 8.
            var rectangle = new byte[12];
            await _stream.ReadExactlyAsync(rectangle, cancellationToken).ConfigureAwait(false);
            var encoding = BinaryPrimitives.ReadInt32BigEndian(rectangle.AsSpan(8));
            // Pseudo-encodings 1010 and 1011 may come before the rekey; their payloads are read
            // and discarded so the stream stays aligned.
            if (encoding is 1010 or 1011)
            {
                await SkipPlainPseudoEncodingAsync(encoding, cancellationToken).ConfigureAwait(false);
                continue;
            }
            if (encoding != 1103) throw new RfbProtocolException(
                $"Unexpected pre-encryption rectangle encoding 0x{encoding:X8}.");
            // The rekey rectangle must have x, y, width and height all zero.
            if (rectangle.Take(8).Any(value => value != 0)) throw new RfbProtocolException(
                "Rekey rectangle geometry must be zero.");
            // The rekey payload is 36 bytes; if several 1103 rectangles arrive, the last one read
            // is used.
            rekeyPayload = new byte[36];
            await _stream.ReadExactlyAsync(rekeyPayload, cancellationToken).ConfigureAwait(false);
        }
        // With no rekey rectangle the Mac refused encryption: in high-performance mode this is
        // reported as HighPerformanceInUseException, otherwise as a protocol error.
        if (rekeyPayload is null)
        {
            throw highPerformance
                ? new HighPerformanceInUseException()
                : new RfbProtocolException("The Mac did not provide a rekey payload.");
        }
        var generation = BigEndian.ReadUInt32(rekeyPayload);
        _records = AppleRecordCipher.FromRekey(_wrapKey, rekeyPayload);
        // The wrap key is cleared as soon as the cipher has been built from it.
        CryptographicOperations.ZeroMemory(_wrapKey);

        // SetMode(false) is sent only on the standard route; both routes then send encryption
        // finish and flush.
        if (!highPerformance)
            await _stream.WriteAsync(AppleMessages.SetMode(false), cancellationToken).ConfigureAwait(false);
        await _stream.WriteAsync(AppleMessages.SetEncryptionFinish(), cancellationToken).ConfigureAwait(false);
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // In high-performance mode the method pauses 200 ms after the finish message before
        // returning.
        if (highPerformance)
            await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);

        return new SecureTransportResult(generation);
    }

    /// <summary>Reads one pseudo-encoding's pre-encryption payload (a
    /// 2-byte length, or a 4-byte one for 1011) and discards it. A
    /// message 1 at the start of a 1010 payload is remembered.</summary>
    private async Task SkipPlainPseudoEncodingAsync(int encoding, CancellationToken cancellationToken)
    {
        var lengthBytes = new byte[encoding == 1011 ? 4 : 2];
        await _stream.ReadExactlyAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        long length = lengthBytes.Length == 4
            ? BigEndian.ReadUInt32(lengthBytes)
            : BigEndian.ReadUInt16(lengthBytes);
        if (length > MaximumPlainPseudoEncodingBytes)
            throw new RfbProtocolException($"Pre-encryption 0x{encoding:X} payload is unreasonable.");
        // The buffer is never larger than the payload; a zero length gives an empty buffer and the
        // loop does not run.
        var discard = new byte[Math.Min(length, 65_536)];
        var first = true;
        while (length > 0)
        {
            var chunk = (int)Math.Min(length, discard.Length);
            await _stream.ReadExactlyAsync(discard.AsMemory(0, chunk), cancellationToken).ConfigureAwait(false);
            // Only the first chunk of a 1010 payload is checked for message 1; a 2-byte length
            // caps 1010 at 65,535 bytes, so that chunk is always the whole payload.
            if (first && encoding == 1010)
            {
                if (AppleMediaStreamMessage.TryParse(discard.AsSpan(0, chunk)) is { Kind: 1 } plainMessage1)
                {
                    _plainMessage1Seen = true;
                    NoteMediaStream($"{plainMessage1} in the plain stream");
                }
            }
            first = false;
            length -= chunk;
        }
    }

    /// <summary>Reads the header of the rekey FramebufferUpdate, skipping
    /// up to 64 plain server messages of type 20 that come before it.</summary>
    internal static async Task<byte[]> ReadRekeyUpdateHeaderAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        const int maximumPlainUpdatesBeforeRekey = 64;
        for (var skipped = 0; skipped <= maximumPlainUpdatesBeforeRekey; skipped++)
        {
            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            if (header[0] is 0) return header;
            if (header[0] is not 20) throw new RfbProtocolException(
                $"Expected rekey FramebufferUpdate, received server message 0x{header[0]:X2}.");
            // 8 minus the 4 header bytes already read leaves the 4 remaining bytes of a type-20
            // message.
            await stream.ReadExactlyAsync(new byte[8 - header.Length], cancellationToken)
                .ConfigureAwait(false);
        }
        throw new RfbProtocolException("The Mac never sent the rekey FramebufferUpdate — only pasteboard announcements.");
    }

    /// <summary>
    /// Starts the standard pull route. It checks the pixel format, switches to pull mode, sends
    /// encodings and the first requests, waits for the first type-0 record and then assembles
    /// exactly one Raw or zlib rectangle, which may span several records, into 32-bit pixels.
    /// </summary>
    public async Task<FramebufferStartResult> StartFramebufferAsync(
        CancellationToken cancellationToken = default,
        bool cursorShapes = false)
    {
        ThrowIfDisposed();
        if (_records is null) throw new InvalidOperationException("Secure transport is not active.");
        var pixelFormat = Info.PixelFormat;
        if (pixelFormat is not null && !pixelFormat.IsReadableByTheStandardRoute)
            throw new RfbProtocolException(
                $"The Mac's screen is {pixelFormat.BitsPerPixel} bits per pixel" +
                $"{(pixelFormat.TrueColour ? "" : " with a colour map")}; " +
                "the standard route reads 32-bit true colour only.");
        // Pull mode is set before the first request, so every later parse uses the pull budget and
        // clipping.
        _framebufferPullMode = true;

        // 0x450 is 1104, the cursor encoding that ParseFramebufferUpdateAsync handles; it is added
        // only when cursor shapes are wanted.
        await SendRecordAsync(cursorShapes
            ? AppleMessages.SetEncodings(new[] { 6, 1, 0, 0x450 })
            : AppleMessages.SetEncodings(new[] { 6, 1, 0 }), cancellationToken).ConfigureAwait(false);
        await SendRecordAsync(
            AppleMessages.FramebufferUpdateRequest(Info.Width, Info.Height, false), cancellationToken).ConfigureAwait(false);
        await SendRecordAsync(AppleMessages.AutoFramebufferUpdate(Info.Width, Info.Height), cancellationToken)
            .ConfigureAwait(false);

        const int maximumPlainUpdatesBeforeFirstImage = 64;
        var skipped = 0;
        byte[] firstBody;
        do
        {
            firstBody = await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
            // Any record that is empty or not type 0 counts as skipped; once 65 have been skipped
            // the method gives up.
            if (firstBody.Length > 0 && firstBody[0] is 0) break;
            if (++skipped > maximumPlainUpdatesBeforeFirstImage)
                throw new RfbProtocolException(
                "The Mac sent only control records and never the first framebuffer.");
        } while (true);
        // 16 bytes are the 4-byte update header plus one 12-byte rectangle header, which holds the
        // width at 8, the height at 10 and the encoding at 12.
        if (firstBody.Length < 16)
            throw new RfbProtocolException("The first encrypted server record is not a complete FramebufferUpdate header.");
        var rectangleCount = BigEndian.ReadUInt16(firstBody.AsSpan(2));
        ushort firstWidth = BigEndian.ReadUInt16(firstBody.AsSpan(8));
        ushort firstHeight = BigEndian.ReadUInt16(firstBody.AsSpan(10));
        var firstEncoding = BinaryPrimitives.ReadInt32BigEndian(firstBody.AsSpan(12));
        if (rectangleCount != 1 || firstEncoding is not (0 or 6))
            throw new RfbProtocolException("Initial framebuffer requires one Raw or standard-zlib rectangle.");
        if (firstWidth is 0 or > 8192 || firstHeight is 0 or > 8192)
            throw new RfbProtocolException("Initial framebuffer geometry is unreasonable.");
        _pullDesktop = (firstWidth, firstHeight);

        // Four bytes per pixel; for example, 1920 by 1080 gives 8,294,400 bytes. The 8192 bound
        // above keeps the product within int range.
        var expectedPixels = checked(firstWidth * firstHeight * 4);
        // For Raw, the bytes after offset 16 start the pixel data and the rest comes from
        // following records; a record that would run past the declared size aborts.
        if (firstEncoding == 0)
        {
            if (firstBody.Length - 16 > expectedPixels)
                throw new RfbProtocolException("Raw first record carries bytes beyond the declared rectangle geometry.");
            var pixels = new byte[expectedPixels];
            var initial = Math.Min(expectedPixels, firstBody.Length - 16);
            firstBody.AsSpan(16, initial).CopyTo(pixels);
            var offset = initial;
            while (offset < pixels.Length)
            {
                var next = await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
                if (next.Length > pixels.Length - offset)
                    throw new RfbProtocolException("Raw continuation exceeds the declared rectangle geometry.");
                next.CopyTo(pixels, offset);
                offset += next.Length;
            }
            return new FramebufferStartResult(
                firstBody[0], firstBody.Length, rectangleCount, firstEncoding, firstWidth, firstHeight, pixels);
        }

        // For zlib, a 4-byte compressed length sits at offset 16 and compressed data starts at 20;
        // further records are appended until that length is reached exactly.
        if (firstBody.Length < 20)
            throw new RfbProtocolException("Zlib rectangle header is truncated.");
        var compressedLength = BigEndian.ReadUInt32(firstBody.AsSpan(16));
        if (compressedLength is 0 or > MaximumZlibChunkBytes)
            throw new RfbProtocolException("Zlib framebuffer payload length is invalid.");
        if (firstBody.Length - 20 > compressedLength)
            throw new RfbProtocolException("Zlib first record contains bytes beyond the declared rectangle payload.");
        // The capacity is preset to the declared length, and GetBuffer is sliced by Length so that
        // unused capacity is never decoded.
        using var compressed = new MemoryStream(checked((int)compressedLength));
        var copied = Math.Min((int)compressedLength, firstBody.Length - 20);
        compressed.Write(firstBody, 20, copied);
        while (compressed.Length < compressedLength)
        {
            var next = await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
            var remaining = checked((int)(compressedLength - compressed.Length));
            if (next.Length > remaining)
                throw new RfbProtocolException("Zlib continuation contains bytes beyond the declared rectangle payload.");
            compressed.Write(next);
        }
        // The decoder is created lazily and the same instance is reused for later encoding-6
        // rectangles in ParseFramebufferUpdateAsync.
        var pixelsFromZlib = (_zlib ??= new ZlibRectangleDecoder())
            .Decode(compressed.GetBuffer().AsSpan(0, (int)compressed.Length), expectedPixels);
        return new FramebufferStartResult(
            firstBody[0], firstBody.Length, rectangleCount, firstEncoding, firstWidth, firstHeight, pixelsFromZlib);
    }

    /// <summary>
    /// Encrypts and writes one record under the send lock and flushes it. The dispose check is
    /// repeated after the wait because DisposeAsync can run while a caller is queued on the lock.
    /// </summary>
    public async Task SendRecordAsync(ReadOnlyMemory<byte> body, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            var records = _records ?? throw new InvalidOperationException("Secure transport is not active.");
            var encrypted = records.Encrypt(body.Span);
            await _stream.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Splits a message into record bodies with the clipboard codec, encrypts each one under the
    /// lock and writes them all in one write, so no other record can come between them; an empty
    /// message sends nothing.
    /// </summary>
    public async Task SendMessageAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (message.IsEmpty)
            return;

        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            var records = _records
                ?? throw new InvalidOperationException("Secure transport is not active.");
            var output = new MemoryStream(message.Length + 64);
            foreach (var body in AppleClipboardCodec.SplitIntoRecordBodies(message))
                output.Write(records.Encrypt(body.Span));
            await _stream.WriteAsync(output.GetBuffer().AsMemory(0, checked((int)output.Length)), cancellationToken)
                .ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Reads one complete encrypted server record, taking over a
    /// read that an earlier attempt left pending.</summary>
    public async Task<byte[]> ReadRecordAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (_inFlightRead is { } pending)
        {
            var settled = await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
            _inFlightRead = null;
            return settled;
        }
        return await ReadRecordCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A read that waits up to <paramref name="wait"/> without
    /// abandoning the read itself: an unfinished read is kept and handed to
    /// the next read, so no record is lost to a timeout.</summary>
    private async Task<byte[]?> TryReadRecordWithinAsync(
        TimeSpan wait, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (_inFlightRead is null)
        {
            var read = ReadRecordCoreAsync(CancellationToken.None);
            // A read that faults after its attempt abandons it must not
            // fault unobserved.
            read.ContinueWith(task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            _inFlightRead = read;
        }
        var attempt = _inFlightRead!;
        if (!attempt.IsCompleted)
        {
            // The linked source cancels the delay as soon as either task finishes, so the timer
            // does not outlive the wait.
            using var give_up = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var deadline = Task.Delay(wait, give_up.Token);
            var settled = await Task.WhenAny(attempt, deadline).ConfigureAwait(false);
            give_up.Cancel();
            // Caller cancellation throws even when the read has finished; _inFlightRead is still
            // set in that case, so the next read returns that record.
            cancellationToken.ThrowIfCancellationRequested();
            // A timeout returns null and leaves the read pending; NegotiationReader takes null as
            // no record within the time left.
            if (!ReferenceEquals(settled, attempt))
                return null;
        }
        // Cleared before awaiting, so a completed read, even a faulted one, is handed out only
        // once.
        _inFlightRead = null;
        return await attempt.ConfigureAwait(false);
    }

    /// <summary>One record read: a big-endian ciphertext length, then the
    /// ciphertext, decrypted together.</summary>
    private async Task<byte[]> ReadRecordCoreAsync(CancellationToken cancellationToken)
    {
        var records = _records
            ?? throw new InvalidOperationException("Secure transport is not active.");

        var prefix = new byte[2];
        await _stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);
        var ciphertextLength = BigEndian.ReadUInt16(prefix);
        if (ciphertextLength == 0 || ciphertextLength % 16 != 0 || ciphertextLength > 65_520)
            throw new RfbProtocolException("The Mac returned an invalid encrypted-record length.");
        var wire = new byte[ciphertextLength + 2];
        prefix.CopyTo(wire, 0);
        await _stream.ReadExactlyAsync(wire.AsMemory(2), cancellationToken).ConfigureAwait(false);
        return records.Decrypt(wire);
    }

    /// <summary>
    /// Reads one record and parses it; the parser may pull more records when the update continues
    /// past it.
    /// </summary>
    public async Task<FramebufferUpdate> ReadFramebufferUpdateAsync(CancellationToken cancellationToken = default)
    {
        var first = await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
        return await ParseFramebufferUpdateAsync(first, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses one update, which may span several records, through RecordBodyReader. It checks the
    /// type and count, charges each rectangle to the budget, reads each payload by encoding,
    /// requires the update to end on a record boundary, clips in pull mode, admits layouts and,
    /// when rearm is true, re-arms the sender after a layout.
    /// </summary>
    private async Task<FramebufferUpdate> ParseFramebufferUpdateAsync(
        byte[] first, CancellationToken cancellationToken, bool rearm = true)
    {
        var reader = new RecordBodyReader(this, first);
        var messageType = (await reader.ReadExactlyAsync(1, cancellationToken).ConfigureAwait(false))[0];
        if (messageType != 0)
            throw new RfbProtocolException(
                $"Unsupported encrypted server message 0x{messageType:X2} while awaiting framebuffer update.");
        // The byte after the message type is read and ignored.
        await reader.ReadExactlyAsync(1, cancellationToken).ConfigureAwait(false);
        var count = BigEndian.ReadUInt16(await reader.ReadExactlyAsync(2, cancellationToken).ConfigureAwait(false));
        if (count > 4_096)
            throw new RfbProtocolException("Framebuffer rectangle count is unreasonable.");
        var rectangles = new List<FramebufferRectangle>(count);
        // The budget is built from the session size and pull mode, and each rectangle is passed to
        // it before its payload is read.
        var budget = new FramebufferUpdateBudget(Info.Width, Info.Height, _framebufferPullMode);
        for (var i = 0; i < count; i++)
        {
            var geometry = await reader.ReadExactlyAsync(12, cancellationToken).ConfigureAwait(false);
            var x = BigEndian.ReadUInt16(geometry);
            var y = BigEndian.ReadUInt16(geometry.AsSpan(2));
            var width = BigEndian.ReadUInt16(geometry.AsSpan(4));
            var height = BigEndian.ReadUInt16(geometry.AsSpan(6));
            var encoding = BinaryPrimitives.ReadInt32BigEndian(geometry.AsSpan(8));
            budget.Account(encoding, x, y, width, height);
            switch (encoding)
            {
                // A desktop-size rectangle is counted by the budget but is not added to the
                // result.
                case -223:
                    // Desktop size: no payload.
                    break;
                case 0:
                    {
                        var byteCount = checked(width * height * 4);
                        rectangles.Add(
                            new FramebufferRectangle(x, y, width, height, encoding,
                                await reader.ReadExactlyAsync(byteCount, cancellationToken).ConfigureAwait(false),
                                0, 0, byteCount));
                        break;
                    }
                // Encoding 1 is the RFB CopyRect encoding: a 4-byte source x and y with no pixel
                // data, stored with a wire payload size of 4.
                case 1:
                    {
                        var source = await reader.ReadExactlyAsync(4, cancellationToken).ConfigureAwait(false);
                        rectangles.Add(new FramebufferRectangle(
                            x, y, width, height, encoding, Array.Empty<byte>(),
                            BigEndian.ReadUInt16(source),
                            BigEndian.ReadUInt16(source.AsSpan(2)), 4));
                        break;
                    }
                // The zlib data is decoded on the spot and stored as a Raw rectangle (encoding 0),
                // with 4 plus the compressed length recorded as its wire size.
                case 6:
                    {
                        var lengthBytes = await reader.ReadExactlyAsync(4, cancellationToken).ConfigureAwait(false);
                        var chunkLength = BigEndian.ReadUInt32(lengthBytes);
                        if (chunkLength is 0 or > MaximumZlibChunkBytes)
                            throw new RfbProtocolException("Zlib rectangle chunk length is invalid.");
                        var compressed = await reader.ReadExactlyAsync((int)chunkLength, cancellationToken)
                            .ConfigureAwait(false);
                        var pixels = (_zlib ??= new ZlibRectangleDecoder())
                            .Decode(compressed, checked(width * height * 4));
                        // Decoded to Raw pixels.
                        rectangles.Add(checked(new FramebufferRectangle(
                            x, y, width, height, 0, pixels, 0, 0, 4 + (int)chunkLength)));
                        break;
                    }
                case 1104:
                    {
                        // The 8-byte cursor header holds a 32-bit payload byte count in its second
                        // half; the stored payload keeps those 8 bytes in front of the compressed
                        // data.
                        var cursorGeometry = await reader.ReadExactlyAsync(8, cancellationToken).ConfigureAwait(false);
                        var cursorBytes = BigEndian.ReadUInt32(cursorGeometry.AsSpan(4));
                        // An empty cursor comes as 0x0 with zero bytes, so
                        // the geometry bound applies only when there is a
                        // payload to decode.
                        if (cursorBytes > 0 && (width > 1024 || height > 1024))
                            throw new RfbProtocolException("Cursor rectangle geometry is unreasonable.");
                        if (cursorBytes > AppleCursorCodec.MaximumCompressedBytes(width, height))
                            throw new RfbProtocolException("Apple cursor payload is unreasonable.");
                        budget.AccountPayload(cursorBytes);
                        var payload = new byte[checked(8 + (int)cursorBytes)];
                        cursorGeometry.AsSpan().CopyTo(payload);
                        if (cursorBytes > 0)
                            (await reader.ReadExactlyAsync((int)cursorBytes, cancellationToken)
                                .ConfigureAwait(false)).CopyTo(payload.AsMemory(8));
                        rectangles.Add(new FramebufferRectangle(x, y, width, height, encoding, payload));
                        break;
                    }
                case 1002 or 1010 or 1011 or AppleDisplayLayoutEncoding or 1107 or 1109 or 1110:
                    {
                        // The stored data includes the length prefix (2 bytes, or 4 for 1011),
                        // which is why layout parsing below starts at offset 2.
                        var data = await reader.ReadPseudoEncodingPayloadAsync(encoding, budget, cancellationToken)
                            .ConfigureAwait(false);
                        rectangles.Add(new FramebufferRectangle(x, y, width, height, encoding, data));
                        break;
                    }
                default:
                    // An unknown encoding aborts the whole update, since the length of its payload
                    // cannot be known and the rest of the stream could not be read in line.
                    throw new RfbProtocolException($"Unsupported framebuffer encoding 0x{encoding:X8}.");
            }
        }
        // Bytes left over in the last record after the final rectangle abort the update.
        reader.RequireConsumed();
        if (_pullDesktop.Width > 0)
        {
            // In pull mode each rectangle is clipped to the first framebuffer's size, and OfType
            // drops any null result.
            rectangles = rectangles
                .Select(rectangle => FramebufferClip.ToDesktop(rectangle, _pullDesktop.Width, _pullDesktop.Height))
                .OfType<FramebufferRectangle>().ToList();
        }
        var notOurs = false;
        foreach (var rectangle in rectangles)
        {
            // Only layout rectangles with at least their 2-byte prefix and data that parses as a
            // layout are considered.
            if (rectangle.Encoding != AppleDisplayLayoutEncoding || rectangle.Data.Length < 2)
                continue;
            if (AppleDisplayLayout.TryParse(rectangle.Data.AsSpan(2))
                is not { } layout)
                continue;
            // An admitted layout becomes DisplayLayout, so with several in one update the last
            // admitted wins; a refused one marks the update as not ours.
            if (AdmitLayout(layout))
                DisplayLayout = layout;
            else notOurs = true;
        }

        // Negotiation parses with rearm false; the control loop re-arms when it replays such an
        // update.
        if (rearm && rectangles.Any(rectangle => rectangle.Encoding == AppleDisplayLayoutEncoding))
            await ReArmFramebufferSenderAsync(cancellationToken).ConfigureAwait(false);

        var result = new FramebufferUpdate(rectangles);
        // Locked because negotiation and the control loop both touch this set.
        if (notOurs) lock (_layoutsNotOurs) _layoutsNotOurs.Add(result);
        return result;
    }

    /// <summary>True for a layout announcement that may drive the
    /// session's state; with no display watch every layout is
    /// admitted.</summary>
    private bool AdmitLayout(AppleDisplayLayout layout)
    {
        var loginState = layout.AtLoginWindow.GetValueOrDefault();
        if (loginState != _atLoginWindow)
        {
            _atLoginWindow = loginState;
            NoteMediaStream(
                $"layout flags 0x{layout.Flags:x}: {(loginState ? "at the login window" : "left the login window")}");
        }
        bool? before;
        bool admitted;
        lock (_displayWatchLock)
        {
            if (_displayWatch is null)
                return true;
            before = _displayWatch.OnVirtualDisplay;
            admitted = _displayWatch.Layout(layout.OnVirtualDisplay,
                Environment.TickCount64, ReturnsToVirtualDisplay);
        }
        if (!admitted
            || layout.OnVirtualDisplay is { } after && before is { } previous && previous != after)
        {
            NoteMediaStream(
                $"layout {layout.BackingWidth}x{layout.BackingHeight} flags 0x{layout.Flags:x}" +
                (admitted ? "" : ": off the virtual display, not applied"));
        }
        return admitted;
    }

    /// <summary>
    /// The session returns to the virtual display only when one was asked for, no separate session
    /// is in use and the screen is not shared by the console user.
    /// </summary>
    private bool ReturnsToVirtualDisplay =>
        VirtualDisplay && !SeparateSession && !SharedByConsoleUser;

    /// <summary>
    /// Outside pull mode one full request at the largest 16-bit size is sent; in pull mode each
    /// request from FramebufferSenderRearm is sent in order for the session size.
    /// </summary>
    private async Task ReArmFramebufferSenderAsync(CancellationToken cancellationToken)
    {
        if (!_framebufferPullMode)
        {
            await SendRecordAsync(
                AppleMessages.FramebufferUpdateRequest(65_535, 65_535, false),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        foreach (var request in AppleMessages.FramebufferSenderRearm(Info.Width, Info.Height))
            await SendRecordAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Last size asked for by SendDynamicResolutionAsync; the display watch asks for it again,
    /// falling back to the advertised size.
    /// </summary>
    private (int Width, int Height)? _lastDisplayRequest;
    /// <summary>
    /// Set to 1 by SendDynamicResolutionAsync; the next layout update clears it atomically and
    /// treats the resize as answered.
    /// </summary>
    private int _dynamicResolutionPending;

    /// <summary>
    /// Volatile because the parser writes it and the media session reads it through the
    /// AtLoginWindow callback.
    /// </summary>
    private volatile bool _atLoginWindow;

    /// <summary>Reads framebuffer updates for as long as the connection is
    /// up, handing each to <paramref name="updateObserver"/> as it
    /// arrives, and clipboard text to <paramref name="clipboardObserver"/>.</summary>
    public async Task RunAdaptiveControlLoopAsync(
        Action<FramebufferUpdate>? updateObserver = null,
        Action<string>? clipboardObserver = null,
        CancellationToken cancellationToken = default,
        Action? displayLayoutObserver = null)
    {
        ThrowIfDisposed();
        var clipboard = new ClipboardReassembler(null);
        // The probe sends an incremental full-size request through its token; it is armed only
        // while a pull-mode clipboard transfer is in progress.
        using var stallProbe = new PushStallProbe(
            token => SendRecordAsync(AppleMessages.FramebufferUpdateRequest(Info.Width, Info.Height, true), token),
            10_250);
        // Pull mode starts the loop with a full repaint request.
        if (_framebufferPullMode)
            await RequestFullRepaintAsync(cancellationToken).ConfigureAwait(false);
        // The watch task lives as long as the loop; disposing the returned object cancels it, and
        // null is returned when there is no watch.
        using var displayWatch = StartDisplayWatch(cancellationToken);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var body = _earlyRecords.Count > 0
                ? _earlyRecords.Dequeue()
                : await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
            if (body.Length == 0)
                continue;

            // Type 31 starts a clipboard transfer, and while one is in progress every record is
            // offered to the reassembler first; TryFeed returning true means the record was
            // consumed.
            if (body[0] == 31 || clipboard.InProgress)
            {
                if (clipboard.TryFeed(body, out var announcement))
                {
                    if (announcement is not null)
                    {
                        // The first 16 bytes of a finished announcement are skipped, and the rest
                        // is decompressed, split into items and searched for text; empty text is
                        // not reported.
                        var text = AppleClipboardCodec.TryExtractText(
                            AppleClipboardCodec.ParseItems(
                                AppleClipboardCodec.Decompress(announcement.AsSpan(16))));
                        if (!string.IsNullOrEmpty(text))
                            clipboardObserver?.Invoke(text);
                    }
                    if (_framebufferPullMode && clipboard.InProgress)
                        stallProbe.Arm(cancellationToken);
                    else
                        stallProbe.Disarm();
                    continue;
                }
                // A record the reassembler refuses disarms the probe and is handled like any other
                // record below.
                stallProbe.Disarm();
            }

            if (body[0] == 20)
            {
                // Status command 2 triggers a clipboard request and command 17 a session change;
                // other commands are ignored.
                var command = AppleClipboardCodec.TryReadMiscStatusCommand(body);
                if (command == 2)
                    await RequestClipboardAsync(false, cancellationToken).ConfigureAwait(false);
                else if (command == 17)
                    NoteUserSessionChanged();
                continue;
            }

            if (body[0] != 0)
                continue;

            // A queued update is removed by reference and reused with the layout recorded before
            // it was parsed; anything else is parsed now with re-arming on.
            var replayed = _earlyUpdates.Remove(body, out var early);
            var previousLayout = replayed ? early.PreviousLayout : DisplayLayout;
            var update = replayed
                ? early.Update
                : await ParseFramebufferUpdateAsync(body, cancellationToken, true).ConfigureAwait(false);
            // A replayed update was parsed with rearm off, so the re-arm for its layout is sent
            // here.
            if (replayed && update.Rectangles.Any(rectangle => rectangle.Encoding == AppleDisplayLayoutEncoding))
                await ReArmFramebufferSenderAsync(cancellationToken).ConfigureAwait(false);

            updateObserver?.Invoke(update);
            // A live update logs and feeds all its media messages; a replayed one feeds only a
            // message 1 that arrived while an answer was awaited.
            NoteMediaStreamMessages(update, replayed, replayed && _earlyFreshMessage1.Remove(body));

            // In push mode each cursor rectangle is followed by a request for the next cursor
            // update.
            if (!_framebufferPullMode && update.Rectangles.Any(rectangle => rectangle.Encoding == 1104))
                await RequestCursorUpdateAsync(cancellationToken).ConfigureAwait(false);

            if (update.Rectangles.Any(rectangle => rectangle.Encoding == AppleDisplayLayoutEncoding))
            {
                // The pending-resize flag is cleared even when the layout turns out not to be
                // ours.
                var resolutionAnswered = Interlocked.Exchange(ref _dynamicResolutionPending, 0) == 1;
                bool notOurs;
                lock (_layoutsNotOurs) notOurs = _layoutsNotOurs.Remove(update);
                if (notOurs)
                    continue;
                // True only when both layouts exist and the backing size differs; for example,
                // 2880x1800 to 1920x1200 counts, while a change only in flags does not.
                var geometryChanged = previousLayout is not null
                    && DisplayLayout is { } current
                    && (current.BackingWidth != previousLayout.BackingWidth
                        || current.BackingHeight != previousLayout.BackingHeight);
                // The watch hears of a geometry change only once an offer exists to re-send.
                if ((resolutionAnswered || geometryChanged) && _adaptiveOfferMessage is not null)
                {
                    lock (_displayWatchLock)
                        _displayWatch?.GeometryChanged(Environment.TickCount64);
                }
                // After a layout update no frame request follows, since re-arming was already sent
                // for it.
                displayLayoutObserver?.Invoke();
                continue;
            }

            // In pull mode every other update is followed by an incremental request for the next
            // frame.
            if (_framebufferPullMode)
                await RequestFramebufferUpdateAsync(true, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For a replay with freshMessage1 false, every message is skipped, because negotiation already
    /// logged and handled them. Kind 1 passes the current tick to the watch, kinds 2 and 3 tell it
    /// the offer was answered, and with no watch nothing is fed.
    /// </summary>
    private void NoteMediaStreamMessages(FramebufferUpdate update, bool replayed, bool freshMessage1 = false)
    {
        foreach (var (message, _) in AppleMediaStreamMessage.In(update))
        {
            if (replayed && !(freshMessage1 && message.Kind == 1))
                continue;
            if (!replayed)
                NoteMediaStream(message.ToString());
            lock (_displayWatchLock)
            {
                var watch = _displayWatch;
                if (watch is null)
                    continue;
                if (message.Kind == 1)
                    watch.Message1(Environment.TickCount64);
                else if (message.Kind is 2 or 3)
                    watch.Answered();
            }
        }
    }

    /// <summary>
    /// No watch task is started when there is no watch or in pull mode; otherwise the task runs on
    /// a linked token that the returned object cancels.
    /// </summary>
    private CancelOnDispose? StartDisplayWatch(CancellationToken cancellationToken)
    {
        if (_displayWatch is null || _framebufferPullMode)
            return null;
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = DriveDisplayWatchAsync(source.Token);
        return new CancelOnDispose(source);
    }

    /// <summary>
    /// On each tick the watch is asked, under the lock, which actions are due, and the sends happen
    /// after the lock is released. Its own cancellation ends the loop quietly; any other exception
    /// ends it and is logged.
    /// </summary>
    private async Task DriveDisplayWatchAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(HighPerformanceDisplayWatch.TickInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                DisplayWatchAction due;
                lock (_displayWatchLock)
                {
                    due = _displayWatch?.Tick(Environment.TickCount64, StreamingRecently())
                        ?? DisplayWatchAction.None;
                }
                // A due offer first tells the media session the layout changed, then re-sends the
                // stored offer.
                if (due.HasFlag(DisplayWatchAction.Offer) && _adaptiveOfferMessage is { } offer)
                {
                    _media?.NotifyDisplayLayoutChanged();
                    await SendMediaOfferAsync(offer, "re-offer", cancellationToken).ConfigureAwait(false);
                }
                if (due.HasFlag(DisplayWatchAction.DisplayRequest) && ReturnsToVirtualDisplay)
                {
                    // The last requested size is used, falling back to the advertised size; if
                    // either dimension is zero, nothing is sent.
                    var (width, height) = _lastDisplayRequest ?? (AdvertisedWidth, AdvertisedHeight);
                    if (width > 0 && height > 0)
                    {
                        NoteMediaStream($"asking for the virtual display again at {width}x{height}");
                        await SendDynamicResolutionAsync(width, height, cancellationToken).ConfigureAwait(false);
                    }
                }
                if (due.HasFlag(DisplayWatchAction.GaveUp))
                    NoteMediaStream(
                        $"no virtual display within {HighPerformanceDisplayWatch.VirtualDisplayDeadline.TotalSeconds:0} s of the switch; ending the stream");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            NoteMediaStream("display watch stopped: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void NoteUserSessionChanged()
    {
        // The watch is told of the change with ReturnsToVirtualDisplay, then the counter, the
        // media session and the log are updated.
        lock (_displayWatchLock)
            _displayWatch?.SessionChanged(Environment.TickCount64, ReturnsToVirtualDisplay);
        Interlocked.Increment(ref _userSessionChanges);
        _media?.NoteUserSessionChanged();
        NoteMediaStream("MiscStatus 17: the Mac's user session changed (a login or a logout)");
    }

    /// <summary>
    /// Passed to the media session as its StreamHold callback; with no watch it reports
    /// MediaStreamHold.None.
    /// </summary>
    private MediaStreamHold MediaHold()
    {
        lock (_displayWatchLock)
            return _displayWatch?.Hold(Environment.TickCount64) ?? MediaStreamHold.None;
    }

    /// <summary>
    /// True when an RTP packet arrived within StreamingRecent by the media clock; a LastRtpClockMs
    /// of zero means none has arrived yet and gives false.
    /// </summary>
    private bool StreamingRecently()
    {
        var media = _media;
        if (media is null)
            return false;
        var lastRtp = media.LastRtpClockMs;
        return lastRtp != 0
            && media.ClockMs - lastRtp < HighPerformanceDisplayWatch.StreamingRecent.TotalMilliseconds;
    }

    public Task SendClipboardEnableAsync(CancellationToken cancellationToken = default) =>
        SendRecordAsync(AppleClipboardCodec.BuildAutoPasteboard(), cancellationToken);

    public Task RequestClipboardAsync(
        bool promiseOnly = false, CancellationToken cancellationToken = default) =>
        SendRecordAsync(AppleClipboardCodec.BuildRequest(promiseOnly), cancellationToken);

    /// <summary>Sends text to the Mac's pasteboard; text past the codec's
    /// send limit is not sent.</summary>
    public async Task SendClipboardTextAsync(
        string text, CancellationToken cancellationToken = default)
    {
        var record = AppleClipboardCodec.BuildSendText(text);
        if (!AppleClipboardCodec.WithinSendLimit(record))
            return;
        await SendMessageAsync(record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Asks the virtual display for a new size. Only a virtual
    /// display can be resized: in mirror mode the request would blank the
    /// Mac's physical screen.</summary>
    public async Task SendDynamicResolutionAsync(
        int width, int height, CancellationToken cancellationToken = default,
        double? hidpiScale = null)
    {
        if (!VirtualDisplay)
            throw new InvalidOperationException(
                "Dynamic resolution is unavailable in mirror mode: the Mac shares its physical screen, and a " +
                "display-configuration request would blank it.");
        if (hidpiScale is { } requested && double.IsFinite(requested) && requested >= 1)
            _hidpiScale = requested;
        _lastDisplayRequest = (width, height);
        Interlocked.Exchange(ref _dynamicResolutionPending, 1);
        await SendRecordAsync(AppleMessages.SetDisplayConfiguration(
            width, height, _hidpiScale, false, "OblaVia Virtual Display",
            5, _refreshRate), cancellationToken).ConfigureAwait(false);
        await SendRecordAsync(
            AppleMessages.FramebufferUpdateRequest(65_535, 65_535, false), cancellationToken).ConfigureAwait(false);
    }

    public async Task SendPointerAsync(
        byte buttonMask,
        ushort x,
        ushort y,
        CancellationToken cancellationToken = default)
    {
        // The mask is stored before sending; SendScrollAsync reads it to hold back wheel pulses
        // while a button is down.
        Volatile.Write(ref _lastButtonMask, buttonMask);
        await SendEncryptedInputAsync(
            AppleMessages.PointerInputBlock(buttonMask, x, y), cancellationToken).ConfigureAwait(false);
        // The counter rises only after the send completes.
        Interlocked.Increment(ref _pointerEventsSent);
    }

    public Task SendKeyAsync(
        uint keysym, bool down, CancellationToken cancellationToken = default) =>
        SendRecordAsync(AppleMessages.KeyEvent(keysym, down), cancellationToken);

    /// <summary>
    /// A null capability set means no message type is supported.
    /// </summary>
    public bool SupportsMessage(byte type) => Info.Capabilities?.Accepts(type) == true;

    public bool SupportsPreciseScroll => SupportsMessage(23);

    /// <summary>
    /// The accumulator returns the whole steps for this call. Precise scroll sends one record
    /// unless both steps are zero. Otherwise only vertical steps are sent, as press and release
    /// pulses, and none while a button is held.
    /// </summary>
    public async Task SendScrollAsync(
        double dxPoints, double dyPoints, ushort x, ushort y,
        CancellationToken cancellationToken = default,
        byte heldButtons = 0)
    {
        var precise = SupportsPreciseScroll;
        var (dx, dy) = _scroll.Take(dxPoints, dyPoints, precise);
        if (precise)
        {
            if (dx != 0 || dy != 0)
                await SendRecordAsync(
                    AppleMessages.ScrollWheel(dx, dy, x, y), cancellationToken)
                    .ConfigureAwait(false);
            return;
        }
        // Wheel pulses are not sent while a button is held.
        if (dy == 0 || heldButtons != 0
            || Volatile.Read(ref _lastButtonMask) != 0) return;
        var records = _records
            ?? throw new InvalidOperationException("Secure transport is not active.");
        var button = dy < 0 ? WheelUpBit : WheelDownBit;
        // Each step is a press block followed by a release block; for example, dy = -3 gives six
        // blocks (up, 0, up, 0, up, 0) and adds 6 to the event counter.
        var pulses = new byte[2 * Math.Abs(dy)][];
        for (var i = 0; i < pulses.Length; i++)
        {
            var block = AppleMessages.PointerInputBlock(
                i % 2 == 0 ? button : (byte)0, x, y);
            // Each pulse is encrypted as an input event and its plaintext cleared before the batch
            // goes out.
            pulses[i] = records.EncryptInputEvent(block);
            CryptographicOperations.ZeroMemory(block);
        }
        await SendRecordsAsync(pulses, cancellationToken).ConfigureAwait(false);
        Interlocked.Add(ref _pointerEventsSent, pulses.Length);
    }

    /// <summary>Sends a batch of record bodies under one hold of the send
    /// lock.</summary>
    private async Task SendRecordsAsync(
        IReadOnlyList<byte[]> bodies, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            var records = _records
                ?? throw new InvalidOperationException("Secure transport is not active.");
            foreach (var body in bodies)
                await _stream.WriteAsync(records.Encrypt(body), cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Encrypts one input event and clears its plaintext block
    /// before sending it.</summary>
    private Task SendEncryptedInputAsync(
        byte[] plaintextBlock, CancellationToken cancellationToken)
    {
        // The block is encrypted as an input event, its plaintext is cleared, and the result goes
        // out through SendRecordAsync.
        var encrypted = (_records
            ?? throw new InvalidOperationException(
                "Secure transport is not active."))
            .EncryptInputEvent(plaintextBlock);
        CryptographicOperations.ZeroMemory(plaintextBlock);
        return SendRecordAsync(encrypted, cancellationToken);
    }

    public Task RequestFullRepaintAsync(CancellationToken cancellationToken = default) =>
        RequestFramebufferUpdateAsync(incremental: false, cancellationToken);

    public Task RequestFramebufferUpdateAsync(
        bool incremental = true,
        CancellationToken cancellationToken = default) =>
        SendRecordAsync(AppleMessages.FramebufferUpdateRequest(
            Info.Width, Info.Height, incremental), cancellationToken);

    /// <summary>A one-pixel incremental request that asks for cursor
    /// updates.</summary>
    public Task RequestCursorUpdateAsync(CancellationToken cancellationToken = default) =>
        SendRecordAsync(AppleMessages.FramebufferUpdateRequest(1, 1, true), cancellationToken);

    /// <summary>
    /// Negotiates the adaptive stream. It creates the media session and offer, sends the
    /// high-performance encodings, waits for message 1 unless one was seen in plain, sends the
    /// offer and a full request, then waits for an answer with up to 16 re-offers. It wires the
    /// callbacks and returns the session with the answer and canvas; on failure the media session
    /// is disposed and the exception rethrown.
    /// </summary>
    public async Task<(AppleAdaptiveMediaSession, AdaptiveMediaStartResult)> StartAdaptiveMediaAsync(
        CancellationToken cancellationToken = default,
        Action<AdaptiveControlRecordSummary>? recordObserver = null,
        AppleVideoCodec codec = AppleVideoCodec.Hevc444,
        bool audio = false,
        AppleClientIdentity? client = null,
        IPEndPoint? mediaEndpoint = null,
        Func<ProtocolType, int, bool>? declareLocalPort = null,
        Action<ProtocolType, int>? forgetLocalPort = null,
        bool macDrawsCursor = false,
        double? maxBitrateMbps = null)
    {
        ThrowIfDisposed();
        if (_records is null)
            throw new InvalidOperationException("Secure transport is not active.");
        // An explicit media endpoint wins; otherwise the socket's remote endpoint is used.
        var endpoint = mediaEndpoint
            ?? _client.Client.RemoteEndPoint as IPEndPoint
            ?? throw new InvalidOperationException("The Mac endpoint is unavailable.");
        var (media, offer) = await AppleAdaptiveMediaSession.CreateAsync(
            endpoint.Address, endpoint.Port, codec, audio, cancellationToken, client,
            mediaEndpoint is not null, declareLocalPort, forgetLocalPort, SeparateSession,
            macDrawsCursor, maxBitrateMbps).ConfigureAwait(false);
        media.StartFirewallPunch();
        var observer = recordObserver;
        // The caller's observer is wrapped so that any device identifier found in a record reaches
        // the media session first.
        recordObserver = summary =>
        {
            if (summary.DeviceIdentifier is { } model)
                media.NoteMacModel(model);
            observer?.Invoke(summary);
        };
        try
        {
            _media = media;
            _displayWatch ??= new HighPerformanceDisplayWatch();
            await SendRecordAsync(
                AppleMessages.SetEncodings(AppleMessages.HighPerformanceEncodings()), cancellationToken)
                .ConfigureAwait(false);
            var reader = new NegotiationReader(this, recordObserver);
            // When message 1 was already seen before encryption, the short-circuit skips this wait
            // entirely.
            var noMessage1 = !_plainMessage1Seen
                && await reader.AwaitAsync(false, MediaPortsWait, cancellationToken).ConfigureAwait(false) is null;
            if (noMessage1)
                NoteMediaStream($"no message 1 within {MediaPortsWait.TotalSeconds:0.#} s; offering anyway");
            await SendMediaOfferAsync(offer.Message, "negotiation", cancellationToken).ConfigureAwait(false);
            await SendRecordAsync(
                AppleMessages.FramebufferUpdateRequest(65_535, 65_535, false), cancellationToken)
                .ConfigureAwait(false);
            var answer = await reader.AwaitAsync(true, MediaAnswerWait, cancellationToken).ConfigureAwait(false);
            var canvas = AnswerCanvas(answer, codec);
            try
            {
                // Each retry waits 200 ms, re-offers and waits 1 s, keeping the earlier answer
                // when none comes. Worst case, the waits in this method add up to 3 + 3 + 16 x 1.2
                // = 25.2 s.
                for (var attempt = 0; !canvas.IsReady && attempt < 16; attempt++)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
                    await SendMediaOfferAsync(offer.Message, $"fallback {attempt + 1}/16", cancellationToken)
                        .ConfigureAwait(false);
                    answer = await reader.AwaitAsync(true, MediaAnswerRetryWait, cancellationToken)
                        .ConfigureAwait(false) ?? answer;
                    canvas = AnswerCanvas(answer, codec);
                }
            }
            catch (OperationCanceledException) { }
            lock (_displayWatchLock)
                _displayWatch!.Answered();
            // The offer is stored and the callbacks wired only after negotiation, so re-offers and
            // restarts cannot begin earlier.
            _adaptiveOfferMessage = offer.Message;
            media.RestartStream = RestartMediaStreamAsync;
            media.StreamHold = MediaHold;
            media.AtLoginWindow = () => AtLoginWindow;
            media.Note = NoteMediaStream;
            return (media, new AdaptiveMediaStartResult(
                answer?.Payload ?? Array.Empty<byte>(), offer.SessionId, canvas));
        }
        catch (Exception)
        {
            _media = null;
            await media.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// With no answer the canvas is all zeros; otherwise the parser decides using the current
    /// layout and codec, and any note it returns is logged.
    /// </summary>
    private AdaptiveCanvasInfo AnswerCanvas(MediaAnswer? answer, AppleVideoCodec codec)
    {
        if (answer is null)
            return new AdaptiveCanvasInfo(0, 0, 0);
        var canvas = AppleMediaAnswerParser.NegotiatedCanvas(
            answer.Payload, answer.IsMessage2, DisplayLayout, codec, out var note);
        if (note is not null)
            NoteMediaStream(note);
        return canvas;
    }

    /// <summary>
    /// Queues a record for the control loop, and when it was parsed also records its update and
    /// prior layout, keyed by the same array reference that the loop later looks up.
    /// </summary>
    private void KeepEarly(byte[] candidate, (FramebufferUpdate, AppleDisplayLayout?)? parsed = null)
    {
        if (_earlyRecords.Count >= MaximumEarlyRecords)
            throw new RfbProtocolException(
                $"More than {MaximumEarlyRecords} records arrived during the High Performance negotiation.");
        _earlyRecords.Enqueue(candidate);
        if (parsed is { } update)
            _earlyUpdates[candidate] = update;
    }

    internal async Task<bool> RestartMediaStreamAsync(CancellationToken cancellationToken)
    {
        var offer = _adaptiveOfferMessage;
        // Returns false with no stored offer or after dispose. With no watch the comparison is
        // null == false, which is false, so the restart goes ahead.
        if (offer is null || _disposed)
            return false;
        lock (_displayWatchLock)
        {
            if (_displayWatch?.TryClaimRestartOffer(Environment.TickCount64) == false)
                return false;
        }
        // The order is: notify the media session, re-arm, resend the encodings, resend the offer,
        // then ask for a full frame.
        _media?.NotifyDisplayLayoutChanged();
        await ReArmFramebufferSenderAsync(cancellationToken).ConfigureAwait(false);
        await SendRecordAsync(
            AppleMessages.SetEncodings(AppleMessages.HighPerformanceEncodings()), cancellationToken)
            .ConfigureAwait(false);
        await SendRecordAsync(offer, cancellationToken).ConfigureAwait(false);
        CountMediaOffer("restart after a silence");
        await SendRecordAsync(
            AppleMessages.FramebufferUpdateRequest(65_535, 65_535, false), cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Records that are not type 0, or shorter than 4 bytes, are summarised by type and length
    /// only. A single 1110 rectangle in a body of at least 34 bytes (16 header plus 18 payload
    /// bytes) may yield a device identifier.
    /// </summary>
    private static AdaptiveControlRecordSummary SummarizeAdaptiveRecord(byte[] body)
    {
        if (body.Length < 4 || body[0] != 0)
            return new AdaptiveControlRecordSummary(body.FirstOrDefault(), body.Length, 0, null, null);
        var rectangleCount = BigEndian.ReadUInt16(body.AsSpan(2));
        int? firstEncoding = body.Length < 16
            ? null
            : BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(12));
        string? deviceIdentifier = null;
        if (rectangleCount == 1 && firstEncoding == 1110 && body.Length >= 34)
        {
            // The payload holds its own 16-bit length at offset 0 and a name length at offset 12,
            // with the name starting at offset 18; the checks keep the name inside both the
            // declared payload and the record.
            var payload = body.AsSpan(16);
            var payloadLength = BigEndian.ReadUInt16(payload);
            var nameLength = BigEndian.ReadUInt16(payload.Slice(12));
            if (payloadLength <= payload.Length && nameLength > 0 && nameLength <= 256
                && 18 + nameLength <= payloadLength)
            {
                // The name is cut at the first zero byte, control characters are removed, and an
                // empty result becomes null.
                var name = payload.Slice(18, nameLength);
                var end = name.IndexOf((byte)0);
                if (end >= 0)
                    name = name.Slice(0, end);
                deviceIdentifier = new string(
                    Encoding.UTF8.GetString(name).Where(c => !char.IsControl(c)).ToArray());
                if (deviceIdentifier.Length == 0)
                    deviceIdentifier = null;
            }
        }
        return new AdaptiveControlRecordSummary(body[0], body.Length, rectangleCount, firstEncoding, deviceIdentifier);
    }

    /// <summary>
    /// Runs once. The media session reference is dropped here, not disposed. The send lock is taken
    /// so the cipher is not disposed in the middle of a write; then the keys are cleared, the
    /// linger is reset and the socket, stream and client are closed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        _media = null;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _records?.Dispose();
        }
        finally
        {
            _sendLock.Release();
        }
        CryptographicOperations.ZeroMemory(_wrapKey);
        if (_adaptiveOfferMessage is not null)
            CryptographicOperations.ZeroMemory(_adaptiveOfferMessage);
        _adaptiveOfferMessage = null;
        ResetOnClose();
        try
        {
            _client.Client?.Close();
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
        await _stream.DisposeAsync().ConfigureAwait(false);
        _client.Dispose();
    }

    /// <summary>
    /// LingerOption(true, 0) makes a later close reset the connection instead of lingering; errors
    /// from an already closed socket are ignored.
    /// </summary>
    private void ResetOnClose()
    {
        var socket = _client.Client;
        if (socket is null)
            return;
        try
        {
            socket.LingerState = new LingerOption(true, 0);
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Ties the display watch task's token source to a using block: dispose cancels it, then
    /// disposes the source.
    /// </summary>
    private sealed class CancelOnDispose : IDisposable
    {
        private readonly CancellationTokenSource _source;

        public CancelOnDispose(CancellationTokenSource source)
        {
            _source = source;
        }

        public void Dispose()
        {
            _source.Cancel();
            _source.Dispose();
        }
    }

    /// <summary>
    /// IsMessage2 is true only for an answer taken from a kind-2 media message.
    /// </summary>
    private sealed record MediaAnswer(byte[] Payload, bool IsMessage2);

    /// <summary>
    /// Reads records during negotiation until it finds what it waits for or time runs out, queueing
    /// every other record through KeepEarly for the control loop; it keeps its own clipboard
    /// reassembler, separate from the control loop's.
    /// </summary>
    private sealed class NegotiationReader
    {
        private readonly AppleSession _session;
        private readonly Action<AdaptiveControlRecordSummary>? _recordObserver;
        private readonly ClipboardReassembler _clipboard;

        public NegotiationReader(AppleSession session, Action<AdaptiveControlRecordSummary>? recordObserver)
        {
            _session = session;
            _recordObserver = recordObserver;
            _clipboard = new ClipboardReassembler(null);
        }

        /// <summary>
        /// With answer false it looks for message 1. With answer true it accepts a type-28 record,
        /// a kind-2 or kind-3 message, or any rectangle whose data parses as a ready canvas. The
        /// deadline is measured with TickCount64 and shrinks with each record read.
        /// </summary>
        public async Task<MediaAnswer?> AwaitAsync(bool answer, TimeSpan wait, CancellationToken cancellationToken)
        {
            var deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
            while (true)
            {
                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0)
                    return null;
                var candidate = await _session.TryReadRecordWithinAsync(
                    TimeSpan.FromMilliseconds(remaining), cancellationToken).ConfigureAwait(false);
                if (candidate is null)
                    return null;
                // Every record read is summarised for the observer, including the ones kept for
                // later.
                _recordObserver?.Invoke(SummarizeAdaptiveRecord(candidate));
                if (candidate.Length == 0)
                    continue;
                // Clipboard records are queued unparsed; the control loop feeds them again to its
                // own reassembler.
                if ((candidate[0] == 31 || _clipboard.InProgress) && _clipboard.TryFeed(candidate, out _))
                {
                    _session.KeepEarly(candidate);
                    continue;
                }
                // A type-28 record is returned as the answer itself and is not queued.
                if (answer && candidate[0] == 28)
                    return new MediaAnswer(candidate, false);
                if (candidate[0] != 0)
                {
                    _session.KeepEarly(candidate);
                    continue;
                }

                var previousLayout = _session.DisplayLayout;
                // Parsing here may pull continuation records through ReadRecordAsync; they become
                // part of this update and are not queued on their own. Re-arming is left to the
                // control loop's replay.
                var update = await _session.ParseFramebufferUpdateAsync(candidate, cancellationToken, false)
                    .ConfigureAwait(false);
                _session.KeepEarly(candidate, (update, previousLayout));
                MediaAnswer? found = null;
                foreach (var (message, payload) in AppleMediaStreamMessage.In(update))
                {
                    _session.NoteMediaStream($"{message} (negotiation)");
                    // The first matching message wins. A message 1 seen while an answer is awaited
                    // is not an answer, but it is marked so the replay still feeds it to the
                    // display watch.
                    if (!answer && message.Kind == 1)
                        found ??= new MediaAnswer(payload, false);
                    else if (answer && message.Kind == 1)
                        _session._earlyFreshMessage1.Add(candidate);
                    else if (answer && message.Kind == 2)
                        found ??= new MediaAnswer(payload, true);
                    else if (answer && message.Kind == 3)
                        found ??= new MediaAnswer(payload, false);
                }
                if (answer && found is null)
                {
                    foreach (var rectangle in update.Rectangles)
                    {
                        if (rectangle.Data.Length != 0
                            && AppleMediaAnswerParser.ParseCanvas(rectangle.Data).IsReady)
                        {
                            found = new MediaAnswer(rectangle.Data, false);
                            break;
                        }
                    }
                }
                if (found is not null)
                    return found;
            }
        }
    }

    /// <summary>
    /// Reads fields out of an update that may span records: when the current record is used up it
    /// reads the next one and skips empty ones. RequireConsumed then checks that the last record
    /// was used exactly.
    /// </summary>
    internal sealed class RecordBodyReader
    {
        private readonly AppleSession _session;
        private byte[] _body;
        private int _offset;

        public RecordBodyReader(AppleSession session, byte[] firstBody)
        {
            _session = session;
            _body = firstBody;
        }

        public async Task<byte[]> ReadExactlyAsync(int count, CancellationToken cancellationToken)
        {
            // A single field larger than 64 MiB, or a negative size, aborts the parse.
            if (count < 0 || count > 67_108_864)
                throw new RfbProtocolException("Requested framebuffer field is too large.");
            var result = new byte[count];
            var written = 0;
            while (written < count)
            {
                if (_offset == _body.Length)
                {
                    _body = await _session.ReadRecordAsync(cancellationToken).ConfigureAwait(false);
                    _offset = 0;
                    if (_body.Length == 0)
                        continue;
                }
                var chunk = Math.Min(count - written, _body.Length - _offset);
                _body.AsSpan(_offset, chunk).CopyTo(result.AsSpan(written));
                _offset += chunk;
                written += chunk;
            }
            return result;
        }

        /// <summary>
        /// Returns the 2-byte prefix followed by its data; for example, a length of 5 gives a
        /// 7-byte array, and a length of 0 gives just the prefix.
        /// </summary>
        public async Task<byte[]> ReadLengthPrefixedAsync(CancellationToken cancellationToken)
        {
            var lengthBytes = await ReadExactlyAsync(2, cancellationToken).ConfigureAwait(false);
            var length = BigEndian.ReadUInt16(lengthBytes);
            var result = new byte[length + 2];
            lengthBytes.CopyTo(result, 0);
            if (length > 0)
                (await ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false)).CopyTo(result, 2);
            return result;
        }

        /// <summary>
        /// Encoding 1011 uses a 4-byte length and every other pseudo-encoding a 2-byte one; the
        /// budget is charged with prefix plus data before the data is read.
        /// </summary>
        public async Task<byte[]> ReadPseudoEncodingPayloadAsync(
            int encoding, FramebufferUpdateBudget budget, CancellationToken cancellationToken)
        {
            if (encoding != 1011)
            {
                var payload = await ReadLengthPrefixedAsync(cancellationToken).ConfigureAwait(false);
                budget.AccountPayload(payload.Length);
                return payload;
            }
            var lengthBytes = await ReadExactlyAsync(4, cancellationToken).ConfigureAwait(false);
            var length = BigEndian.ReadUInt32(lengthBytes);
            budget.AccountPayload(4L + length);
            var result = new byte[4 + (int)length];
            lengthBytes.CopyTo(result, 0);
            if (length > 0)
                (await ReadExactlyAsync((int)length, cancellationToken).ConfigureAwait(false)).CopyTo(result, 4);
            return result;
        }

        /// <summary>
        /// Throws when the final record still has unread bytes.
        /// </summary>
        public void RequireConsumed()
        {
            if (_offset != _body.Length)
                throw new RfbProtocolException("Framebuffer message shares a record with unexpected trailing data.");
        }
    }
}
